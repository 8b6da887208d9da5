using System;
using System.Collections.Generic;
using System.Linq;

using SquidData = LanleLia.Squid.Data;

namespace LanleLia.Data
{
    /// <summary>
    /// Represents a group of markers.
    /// </summary>
    public class MarkerGroup : IComparable
    {
        #region Fields
        /// <summary>
        /// The first marker of the group; name, type, sub-type, colour and sort order are all read
        /// from it.
        /// </summary>
        Marker group;
        /// <summary>
        /// Null on an instance built with the parameterless constructor until Set is called;
        /// Exclude then falls back to the local flag.
        /// </summary>
        IList<Marker> markers;
        TimeSpan duration;
        IList<SquidData.AcousticValue> values;
        bool exclude;
        #endregion        

        #region Properties
        /// <summary>
        /// Gets the type of the markers in the group.
        /// </summary>
        public Marker.Type MarkerType 
        { 
            get  { return group.MarkerType; } 
        }
        /// <summary>
        /// Gets the sub-type of the markers in the group.
        /// </summary>
        public Marker.SubType MarkerSubType 
        { 
            get { return group.MarkerSubType; } 
        }
        /// <summary>
        /// Gets the name of the markers in the group.
        /// </summary>
        public string Name 
        { 
            get { return group.Name; } 
        }
        /// <summary>
        /// Gets the duration of the longest marker in the group.
        /// </summary>
        public TimeSpan Duration 
        { 
            get { return duration; } 
        }
        /// <summary>
        /// Gets the colour of the markers in the group.
        /// </summary>
        public Colour Colour 
        { 
            get { return group.Colour; } 
        }
        /// <summary>
        /// Gets the number of markers in the group.
        /// </summary>
        public int Count 
        { 
            get { return markers.Count; } 
        }
        /// <summary>
        /// Gets or sets whether to exclude the markers in the group from any calculations. 
        /// Getting returns null if the markers in the group are mixed.
        /// </summary>
        public bool? Exclude
        {
            get
            {
                // Without a marker list there is nothing to aggregate, so the stored flag stands
                // in for the whole group.
                if (markers == null)
                {
                    return exclude;
                }

                // Both flags start true, so an empty list reports true (all excluded) rather than
                // null.
                bool exAll = true, exNone = true;
                foreach (Marker m in markers)
                {
                    if (m.Exclude)
                    {
                        exNone = false;
                    }
                    else
                    {
                        exAll = false;
                    }
                }

                if (exAll)
                {
                    return true;
                }
                else if (exNone)
                {
                    return false;
                }
                else
                    return null;
            }
            set
            {
                // Setting null is ignored, so a mixed group stays mixed until a definite value is
                // given.
                if (value.HasValue)
                {
                    if (markers == null)
                    {
                        exclude = value.Value;
                    }
                    else
                    {
                        foreach (Marker m in markers)
                        {
                            m.Exclude = value.Value;
                        }
                    }
                }
            }
        }
        #endregion

        #region Indexer
        /// <summary>
        /// Gets the value at given index, using one of the parameters and calculations in the marker group.
        /// If no value exist a NaN is returned.
        /// </summary>
        public float this[int index]
        {
            get
            {
                // Any index past the end gives NaN instead of throwing; a negative index is not
                // caught here and reaches the list.
                if (values.Count < (index + 1))
                {
                    return float.NaN;
                }
                return Goldfish.Data.ValueHelper.ToSingle(values[index]);
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates an unconfigured instance (set later with Set()).
        /// </summary>
        public MarkerGroup()
        {
        }
        /// <summary>
        /// Creates a instance and configures it with data from the provided values.
        /// </summary>
        public MarkerGroup(Marker marker, IList<Marker> groupedMarkers, TimeSpan duration, IList<SquidData.AcousticValue> values)
        {
            Set(marker, groupedMarkers, duration, values);

            if (marker.MarkerType == Marker.Type.Data)
            {
                // Data markers start excluded so they do not enter calculations unless the user
                // includes them.
                Exclude = true;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Replaces every field without checks; the lists are stored by reference, not copied.
        /// </summary>
        internal void Set(Marker marker, IList<Marker> groupedMarkers, TimeSpan duration, IList<SquidData.AcousticValue> values)
        {
            group = marker;
            markers = groupedMarkers;
            this.values = values;
            this.duration = duration;
        }

        /// <summary>
        /// Finds the set of unique marker settings in the list of markers (no repetition), and creates a marker group 
        /// reference marker for each unique group.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static IList<Marker> GetMarkerGroups(IList<Marker> list)
        {
            List<Marker> group = new List<Marker>();
            foreach (Marker m in list)
            {
                // Only user markers form groups in this overload; the first marker seen with a
                // given type, name and colour becomes the group's reference.
                if (m.MarkerType == Marker.Type.User &&
                    !group.Exists(new Predicate<Marker>(
                        delegate(Marker p)
                        {
                            return p.MarkerType == m.MarkerType && p.Name == m.Name && p.Colour == m.Colour;
                        }
                    )))
                {
                    group.Add(m);
                }

            }
            return group.ToArray();
        }
        /// <summary>
        /// Finds the set of unique marker settings in the list of markers (no repetition), and creates a marker group 
        /// reference marker for each unique group.
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static IList<Marker> GetMarkerGroups(IList<Marker> list, bool showUser, bool showAudio, bool showTrigger, bool showOverloadPause)
        {
            List<Marker> group = new List<Marker>();
            foreach (Marker m in list)
            {
                // && binds tighter than ||, so each marker type is tested only against its own
                // show flag.
                if (m.MarkerType == Marker.Type.Audio && showAudio ||
                    m.MarkerType == Marker.Type.Trigger && showTrigger ||
                    m.MarkerType == Marker.Type.User && showUser ||
                    m.MarkerType == Marker.Type.Data && showOverloadPause)
                {
                    if (!group.Exists(new Predicate<Marker>(
                            delegate(Marker p)
                            {
                                return p.MarkerType == m.MarkerType && p.Name == m.Name && p.Colour == m.Colour;
                            }
                        )))
                    {
                        group.Add(m);
                    }
                }
            }
            return group.ToArray();
        }

        /// <summary>
        /// Creates a group of lists containing marker templates. Only user markers are grouped.
        /// </summary>
        /// <param name="list">The list of markers to group on. </param>
        /// <returns></returns>
        public static List<List<Marker>> GetGroupedMarkerList(IList<Marker> list)
        {
            List<List<Marker>> result = new List<List<Marker>>();

            List<Marker> temp = new List<Marker>();
            foreach (Marker m in list)
            {
                if (m.MarkerType == Marker.Type.User)
                {
                    bool exists = true;
                    foreach (Marker p in temp)
                    {
                        // Despite its name, exists is cleared when a template with the same
                        // settings is already held, so only new settings are added.
                        if (p.CompareSettingsTo(m))
                        {
                            exists = false;
                            break;
                        }
                    }
                    if (exists)
                    {
                        temp.Add(m);
                    }
                }
            }

            foreach (Marker template in temp)
            {
                List<Marker> markers = new List<Marker>();
                foreach (Marker m in list)
                {
                    // Contains keeps a marker that appears twice in the input from being added to
                    // one group twice.
                    if (m.CompareSettingsTo(template) && !markers.Contains(m))
                    {
                        markers.Add(m);
                    }
                }
                result.Add(markers);
            }

            // Callers get null, not an empty list, when no markers matched.
            if (result.Count > 0)
            {
                return result;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Creates a group of lists containing marker templates.
        /// </summary>
        /// <param name="list">The list of markers to group on. </param>
        /// <returns></returns>
        public static List<List<Marker>> GetGroupedMarkerList(IList<Marker> list, bool showUser, bool showAudio, bool showTrigger)
        {
            List<List<Marker>> result = new List<List<Marker>>();

            List<Marker> temp = new List<Marker>();
            foreach (Marker m in list)
            {
                // Unlike the matching GetMarkerGroups overload, data markers are never grouped
                // here.
                if (m.MarkerType == Marker.Type.Audio && showAudio ||
                    m.MarkerType == Marker.Type.Trigger && showTrigger ||
                    m.MarkerType == Marker.Type.User && showUser)
                {
                    bool exists = true;
                    foreach (Marker p in temp)
                    {
                        if (p.CompareSettingsTo(m))
                        {
                            exists = false;
                            break;
                        }
                    }
                    if(exists)
                    {
                        temp.Add(m);
                    }
                }
            }

            foreach (Marker template in temp)
            {
                List<Marker> markers = new List<Marker>();
                foreach (Marker m in list)
                {
                    // Every marker in the input is tested, not just the shown types, so a group
                    // holds whatever matches its template by settings.
                    if (m.CompareSettingsTo(template) && !markers.Contains(m))
                    {
                        markers.Add(m);
                    }
                }
                result.Add(markers);
            }

            if (result.Count > 0)
            {
                return result;
            }
            else
            {
                return null;
            }
        }
        #endregion

        #region IComparable Members

        public int CompareTo(object obj)
        {
            if (obj is MarkerGroup)
            {
                // Groups sort by their reference markers; any object that is not a MarkerGroup
                // sorts after this one.
                return group.CompareTo((obj as MarkerGroup).group);
            }
            else
            {
                return -1;
            }
        }

        #endregion
    }
}
