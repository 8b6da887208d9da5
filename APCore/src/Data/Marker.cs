using System;
using System.Collections.Generic;
using System.Drawing;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Data;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

namespace LanleLia.Data
{
    /// <summary>
    /// Contains info about a Marker.
    /// It is comparable to other markers where Data markers come first in order of DataSubType enum.
    /// All other markers come after, sorted by their name (alphabetical, case sensitive).
    /// The Id is not compared, so if these are the same, then the above rules apply.
    /// </summary>
    [Serializable]
    public class Marker : IComparable
    {
        public enum Type
        {
            //This units MarkerType is not saved, and cannot be saved to the database.
            Data = 1, //One of the following sub types
            //This and the following 5 are saved, but are reserved.
            Event,
            Flight,
            Trigger,
            Audio,
            //The following types can be in storage
            User,
            Other
        }
        /// <summary>
        /// Sub types for Marker.Type.Data
        /// </summary>
        public enum SubType
        {
            None = 0,
            Overload = 1,
            Pause = 2,
            BackErase = 3,
            Tamper = 4
        }

        private int id;
        private DateTime start;
        private DateTime end;
        private String name;
        private String description;
        private Colour colour;
        private Type markerType;
        private SubType markerSubType;
        private bool exclude;

        /// <summary>
        /// The start time of this marker.
        /// </summary>
        public DateTime Start
        {
            get { return start; }
            set { start = value; }
        }

        /// <summary>
        /// The end time of this marker.
        /// </summary>
        public DateTime End
        {
            get { return end; }
            set { end = value; }
        }

        /// <summary>
        /// The duration of this marker.
        /// </summary>
        public TimeSpan Duration
        {
            get { return End.Subtract(Start); }
        }

        /// <summary>
        /// The name of this marker.
        /// </summary>
        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// The description of this marker.
        /// </summary>
        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// The colour of this marker.
        /// </summary>
        public Colour Colour
        {
            get { return colour; }
            set { colour = value; }
        }

        /// <summary>
        /// The type of this marker.
        /// </summary>
        public Type MarkerType
        {
            get { return markerType; }
            set { markerType = value; }
        }

        /// <summary>
        /// If MarkerType is equal to Data,
        /// then this is the subtype.
        /// </summary>
        public SubType MarkerSubType
        {
            get { return markerSubType; }
            set { markerSubType = value; }
        }

        /// <summary>
        /// The MarkerType.Data + SubType in string format
        /// Or MarkerType.User + ColourID in string format
        /// Or just the markertype in string format (i.e. for predefined)
        /// </summary>
        public string StoredTypeString
        {
            get
            {
                if (markerType == Type.Data)
                {
                    // Gives text such as "Data:Pause", which the setter reads back.
                    return markerType.ToString() + ":" + markerSubType.ToString();
                }
                else if (markerType == Type.User)
                {
                    // User markers store their colour as an int, e.g. "User:" and a number; other
                    // types store the name only.
                    return markerType.ToString() + ":" + colour.ToInt().ToString();
                }
                return markerType.ToString();
            }
            set
            {
                // A string with no colon, or one starting with a colon, goes to the plain enum
                // parse, which throws for the latter.
                int n = value.IndexOf(":");
                if (n > 0)
                {
                    // Enum.Parse throws for an unknown name, and int.Parse for a bad colour
                    // number.
                    markerType = (Type)Enum.Parse(typeof(Type), value.Substring(0, n));
                    if (markerType == Type.Data)
                    {
                        markerSubType = (SubType)Enum.Parse(typeof(SubType), value.Substring(n + 1));
                    }
                    else if (markerType == Type.User)
                    {
                        colour = Colour.FromInt(int.Parse(value.Substring(n + 1)));
                    }
                }
                else
                {
                    markerType = (Type)Enum.Parse(typeof(Type), value);
                }
            }
        }

        /// <summary>
        /// If this is excluded. Note that generated data marks, such as
        /// pause markers, cannot be excluded.
        /// </summary>
        public bool Exclude
        {
            get
            {
                return exclude;
            }
            set
            {
                exclude = value;
            }
        }

        /// <summary>
        /// The marker ID.
        /// </summary>
        public int ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        /// <summary>
        /// Create an empty marker.
        /// </summary>
        public Marker()
        {
        }

        /// <summary>
        /// Make a clone of a marker.
        /// </summary>
        /// <param name="copyFrom">The marker to copy from.</param>
        public Marker(Marker copyFrom)
        {
            // The ID is not copied, so the clone starts with ID 0.
            start = copyFrom.Start;
            end = copyFrom.End;
            name = copyFrom.Name;
            description = copyFrom.Description;
            colour = copyFrom.Colour;
            markerType = copyFrom.MarkerType;
            markerSubType = copyFrom.MarkerSubType;
            exclude = copyFrom.exclude;
        }

        /// <summary>
        /// Make a marker out of parameters.
        /// </summary>
        /// <param name="start">The start time of the marker.</param>
        /// <param name="end">The end time of the marker.</param>
        /// <param name="name">The name of the marker.</param>
        /// <param name="colour">The colour of the marker.</param>
        /// <param name="markerType">The type of the marker.</param>
        public Marker(DateTime start, DateTime end, String name, Colour colour, Type markerType)
        {
            this.start = start;
            this.end = end;
            this.name = name;
            this.colour = colour;
            this.markerType = markerType;
        }

        /// <summary>
        /// Make a marker out of parameters.
        /// </summary>
        /// <param name="start">The start time of the marker.</param>
        /// <param name="end">The end time of the marker.</param>
        /// <param name="name">The name of the marker.</param>
        /// <param name="colour">The colour of the marker.</param>
        /// <param name="markerType">The type of the marker.</param>
        /// <param name="exclude">If the marker should be excluded.</param>
        public Marker(DateTime start, DateTime end, String name, Colour colour, Type markerType, bool exclude)
        {
            this.start = start;
            this.end = end;
            this.name = name;
            this.colour = colour;
            this.markerType = markerType;
            this.exclude = exclude;
        }

        /// <summary>
        /// Construct a marker for a data message based on its subtype.
        /// </summary>
        /// <param name="start">The start time of the marker.</param>
        /// <param name="end">The end time of the marker.</param>
        /// <param name="name">The name of the marker.</param>
        /// <param name="markerType">The type of the marker.</param>
        /// <param name="markerSubType">The sub type of the marker.</param>
        public Marker(DateTime start, DateTime end, String name, Type markerType, SubType markerSubType)
        {
            this.start = start;
            this.end = end;
            this.name = name;
            this.markerType = markerType;
            this.markerSubType = markerSubType;
        }

        /// <summary>
        /// Returns a string representation of the marker.
        /// </summary>
        /// <returns>The Name of the marker.</returns>
        public override String ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            String t = Name;
            return t;
        }

        /// <summary>
        /// Checks of two markers have the same settings
        /// (i.e. the ones from "New marker")
        /// </summary>
        /// <param name="m">The marker to compare settings with</param>
        /// <returns>true if the settings are the same, false otherwise.</returns>
        public bool CompareSettingsTo(Marker m)
        {
            // Start, end, description and exclusion are not compared.
            return m.MarkerType == MarkerType &&
                 m.Name == Name &&
                 m.Colour == Colour;
        }

        /// <summary>
        /// Given a list of markers (that can overlap), invert their
        /// time usage by fitting in Markers with the start and end times
        /// so that all of the time is accounted for.
        /// </summary>
        /// <param name="markers">The list of markers to invert.</param>
        /// <param name="start">The start time</param>
        /// <param name="end">The end time</param>
        /// <returns>The new marker list containing the inverted, empty segments.</returns>
        public static List<Marker> InvertMarkers(List<Marker> markers, DateTime start, DateTime end)
        {
            List<Marker> result = new List<Marker>();
            // With no markers the whole span is one gap.
            if (markers.Count == 0)
            {
                // Gap markers have no name, are white, and are of type Other.
                result.Add(new Marker(start, end, null, System.Drawing.Color.White, Type.Other));
                return result;
            }
            // Sorts the caller's list in place by start time.
            markers.Sort(delegate(Marker m1, Marker m2)
            {
                return m1.Start.CompareTo(m2.Start);
            });

            // Copy from one list to another, combining overlapping regions into one.
            int i = 0;

            List<Marker> copy = new List<Marker>();
            for (; i < markers.Count; i++)
            {
                DateTime rangeStart = markers[i].Start;
                DateTime rangeEnd = markers[i].End;

                // Merges each following marker that starts before the current range ends, e.g.
                // 10-20 and 15-30 become 10-30. A marker that starts exactly at rangeEnd is kept
                // as a separate range.
                for (; i < (markers.Count - 1) &&
                    markers[i + 1].Start < rangeEnd;
                    i++)
                {
                    if (markers[i + 1].End > rangeEnd)
                    {
                        rangeEnd = markers[i + 1].End;
                    }
                }
                // The outer loop's i++ then moves past the last marker merged here.
                copy.Add(new Marker(rangeStart, rangeEnd, null, System.Drawing.Color.White, Type.Other));
            }

            //At this point, all of the ranges covered by markers is stored in the 'copy' list,
            //and they do not overlap.
            //Now, we need to fill up the holes in the copy list.

            DateTime time = start;
            for (int r = 0; r < copy.Count; r++)
            {
                // Emits the gap before each merged range, e.g. in 0-60 with ranges 10-30 and 40-50
                // this gives 0-10 and 30-40, and then 50-60 after the loop.
                if (time < copy[r].Start)
                {
                    result.Add(new Marker(time, copy[r].Start, null, System.Drawing.Color.White, Type.Other));
                }
                // Ranges that end before start still move time, so gaps are only produced from
                // start onward.
                time = copy[r].End;
            }
            if (time < end)
            {
                result.Add(new Marker(time, end, null, System.Drawing.Color.White, Type.Other));
            }

            return result;
        }

        /// <summary>
        /// Compare this marker to an object. Must be another marker.
        /// </summary>
        /// <param name="obj">The object to compare to, must be a Marker type</param>
        /// <returns>a negative integer, zero, or a positive integer as this object is less than, equal to, or greater than the specified object.</returns>
        public int CompareTo(object obj)
        {
            if (obj is Marker)
            {
                Marker m = (Marker)obj;
                if (this.MarkerType == m.MarkerType)
                {
                    if (this.MarkerType == Type.Data)
                    {
                        // Data markers order by subtype number, e.g. Pause (2) before Tamper (4).
                        return (int)(this.MarkerSubType) - (int)(m.MarkerSubType);
                    }
                    else
                    {
                        // Other same-type markers order by name, with the culture rules of
                        // string.CompareTo. A null Name on this marker throws.
                        return this.Name.CompareTo(m.Name);
                    }
                }
                else
                {
                    // Different types order by enum value, so Data (1) comes before User and
                    // Other.
                    return (int)(this.MarkerType) - (int)(m.MarkerType);
                }
            }
            // Anything that is not a Marker sorts after this marker rather than throwing.
            return -1;
        }
    }

    /// <summary>
    /// A structure that contains the marker and its values.
    /// </summary>
    public class MarkerDetail
    {
        private Marker marker;
        private IList<AcousticValue> values;

        /// <summary>
        /// The marker.
        /// </summary>
        public Marker Marker
        {
            get { return marker; }
        }

        /// <summary>
        /// The marker's start time.
        /// </summary>
        public DateTime Start
        {
            get { return marker.Start; }
        }

        /// <summary>
        /// The marker's end time.
        /// </summary>
        public DateTime End
        {
            get { return marker.End; }
        }

        /// <summary>
        /// The marker's name.
        /// </summary>
        public String Name
        {
            get { return marker.Name; }
        }

        /// <summary>
        /// The marker's colour.
        /// </summary>
        public Colour Colour
        {
            get { return marker.Colour; }
        }

        /// <summary>
        /// If the marker is excluded.
        /// </summary>
        public bool Exclude
        {
            // Writes through to the shared marker, so every holder of that marker sees the change.
            get { return marker.Exclude; }
            set { marker.Exclude = value; }
        }

        /// <summary>
        /// Indexer that holds the short values only. 
        /// However, more values than the 8 needed are stored.
        /// </summary>
        /// <param name="index">The index (0 - 7 since we only have 8 outputs).</param>
        /// <returns>The value, or Single.NaN if invalid.</returns>
        public float this[int index]
        {
            get
            {
                // An index past the end gives NaN, e.g. with 3 values index 3 returns NaN.
                if (values.Count < index + 1)
                {
                    return Single.NaN;
                }
                else
                {
                    return ValueHelper.ToSingle(values[index]);
                }
            }
        }

        /// <summary>
        /// Creates an empty MarkerDetail.
        /// </summary>
        public MarkerDetail()
        {
        }

        /// <summary>
        /// Creates a MarkerDetail with the specified values.
        /// </summary>
        /// <param name="marker">A marker.</param>
        /// <param name="values">A list of all acoustic values.</param>
        public MarkerDetail(Marker marker, IList<AcousticValue> values)
        {
            Set(marker, values);
        }

        /// <summary>
        /// Sets the variables of this MarkerDetail.
        /// </summary>
        /// <param name="marker">A marker.</param>
        /// <param name="values">A list of all acoustic values.</param>
        internal void Set(Marker marker, IList<AcousticValue> values)
        {
            // Stores the references as given; later changes to the list show through the indexer.
            this.marker = marker;
            this.values = values;
        }
    }
}
