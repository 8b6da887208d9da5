using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.IO;
using LanleLia.Squid.Database;
using LanleLia.Squid.Resources;
using System.Linq;
using System.Text;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls.GridView;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// A group is a collection of measurements.
    /// </summary>
    public class Group : IComparable, INotifyPropertyChanged
    {
        private int id;
        private string name;
        private string notes;

        /// <summary>
        /// OldLinkFile is built from this value.
        /// </summary>
        private string oldName; //Used to delete old ntlink file if name changes
        private bool favourite;
        private double maxTabWidth = 200;
        private int previous;

        /// <summary>
        /// Constructor for a new group.
        /// </summary>
        public Group()
        {
            id = 0;
            name = "";
            notes = "";
        }

        /// <summary>
        /// Constructor for a group that exists.
        /// </summary>
        /// <param name="id">The ID of the group</param>
        /// <param name="name">The name of the group</param>
        /// <param name="notes">The notes for the group</param>
        public Group(int id, string name, string notes)
        {
            this.id = id;
            this.name = name;
            this.notes = notes;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="group">Group to be copied.</param>
        public Group(Group group)
        {
            // Only id, name and notes are copied; the favourite flag, Previous and the tab width
            // start at their defaults.
            this.id = group.id;
            this.name = group.name;
            this.notes = group.notes;
        }

        public int Id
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

        public string Name
        {
            get
            {
                // Callers such as TabHeader and CompareTo rely on this never returning null.
                if (name == null)
                {
                    return "";
                }
                return name;
            }
            set
            {
                name = value;
                this.InvokePropertyChanged("Name");
                // Bound tab titles refresh only through this notification.
                this.InvokePropertyChanged("TabHeader"); //TabHeader is a function of Name
            }
        }
        public string OldName
        {
            get
            {
                return oldName;
            }
            set
            {
                oldName = value;
            }
        }
        public string Notes
        {
            get
            {
                return notes;
            }
            set
            {
                notes = value;
            }
        }

        /// <summary>
        /// Whether the group is marked as a favourite.
        /// </summary>
        public bool Favourite
        {
            get
            {
                return favourite;
            }
            set
            {
                favourite = value;
            }
        }

        public String LinkFile
        {
            get
            {
                string result = name;
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    // Characters not allowed in file names become spaces, and the ends are then
                    // trimmed, so "A/B" gives "A B.ntlink".
                    result = result.Replace(c, ' ');
                }

                return result.Trim() + ".ntlink";
            }
        }

        //Used when renaming group to delete off linkfile write the new one.
        public String OldLinkFile
        {
            get
            {
                return oldName + ".ntlink";
            }
        }

        /// <summary>
        /// String that can be used as the tab header. 
        /// Adds elipsis if too long, using MaxTabWidth to determine how many characters are allowed.
        /// </summary>
        public String TabHeader
        {
            get
            {
                // Width is divided by 8 pixels per character, with a floor of 16. The default 200
                // gives 25, so a 30-character name shows its first 22 characters plus "…".
                int maxTabChars = (int)(this.MaxTabWidth / 8);
                if (maxTabChars < 16)
                {
                    maxTabChars = 16;
                }
                String sTmp = this.Name;
                if (sTmp.Length <= maxTabChars)
                {
                    return sTmp;
                }
                // The three reserved characters leave room for the ellipsis, so the result never
                // exceeds maxTabChars.
                return sTmp.Substring(0, maxTabChars - 3) + "…";
            }
        }

        /// <summary>
        /// The maximum width (in pixels) that the tab header string may display in
        /// </summary>
        public double MaxTabWidth
        {
            get
            {
                return maxTabWidth;
            }
            set
            {
                maxTabWidth = value;
                // A new width changes the character limit, so the tab title must be re-read.
                this.InvokePropertyChanged("TabHeader"); //TabHeader is a function of MaxTabWidth
            }
        }

        //Used to store preivous group to support back button.
        public int Previous
        {
            get
            {
                return previous;
            }
            set
            {
                previous = value;
            }
        }

        /// <summary>
        /// Generates a string representation of the name of the group.
        /// </summary>
        /// <returns>String representation of the group.</returns>
        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            return this.name;
        }

        /// <summary>
        /// Compares group with other groups for quick sorting.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns>True if equal.</returns>
        public override bool Equals(object obj)
        {
            // Equality uses only the id, so all new groups (id 0) are equal to each other.
            // GetHashCode below matches this.
            return obj is Group && this.id.Equals(((Group)obj).id);
        }

        /// <summary>
        /// Helper function to work out a HashCode for the group.
        /// </summary>
        /// <returns>The hashcode.</returns>
        public override int GetHashCode()
        {
            return this.id.GetHashCode(); //Don't need any special calculation given it just the ID of an instance..
        }

        /// <summary>
        /// Gets the path to the picture of the group.
        /// </summary>
        public string ImagePath
        {
            get
            {
                //The picture of the group.
                return ImageManager.GetPath("group");
            }
        }

        /// <summary>
        /// Used to sort the group based on string name.
        /// </summary>
        /// <param name="obj">Group to compare against.</param>
        /// <returns>A CompareTo matching strings names.</returns>
        public int CompareTo(object obj)
        {
            if (obj is Group)
            {
                // Sorting uses Name, which maps null to "", so a null name never throws here.
                return this.Name.CompareTo(((Group)obj).Name);
            }
            else
            {
                // Any other argument, null included, throws.
                throw new ArgumentException("Object is not a Group");
            }

        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void InvokePropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public void LoadDetails(DBConnection connection, GoldfishMeasurement[] measurements) 
        {
            try
            {
                // This method owns the connection from here on: the finally block closes and
                // disposes it on every path, including the early return, so callers cannot reuse
                // it.
                connection.Open();

                Dictionary<int, GoldfishMeasurement> ids = new Dictionary<int, GoldfishMeasurement>();

                foreach (GoldfishMeasurement measurement in measurements)
                {
                    // Only measurements not yet loaded are queried, and a measurement listed twice
                    // is added once.
                    if (!measurement.IsDetailLoaded && !ids.ContainsKey(measurement.Id))
                        ids.Add(measurement.Id, measurement);
                }

                if (ids.Count == 0)
                    return;

                StringBuilder idList = new StringBuilder();
                foreach (int id in ids.Keys)
                {
                    idList.Append(id.ToString());
                    idList.Append(',');
                }
                // Drops the trailing comma, so ids 4, 7 and 9 give "4,7,9". This is only reached
                // when at least one id was added.
                idList.Length--;

                string sIdList = idList.ToString
                    
                    ();

                //dictionary with Key = measurement and Bool = loadParameterStorage
                Dictionary<GoldfishMeasurement, bool> summaryLoading = new Dictionary<GoldfishMeasurement, bool>();

                DBCommand command = new DBCommand("SELECT ID, LastFactoryCal, CalibrationBefore, CalibrationAfter, Picture, ParameterData, Latitude, Longitude, Defender, SequenceNum FROM Measurement WHERE ID IN (" + sIdList + ")");
                DBReader reader = connection.ExecuteReader(command);
                while (reader.Read())
                {
                    // Every returned ID came from the IN list, so the lookup finds a key.
                    GoldfishMeasurement measurement = ids[reader.GetInt(0)];
                    //pass in the reader to read data from.
                    summaryLoading.Add(measurement, measurement.ReadMeasurementValues(reader));
                }
                reader.Close();
                reader.Dispose();

                // This query must follow the first one, because each value row reads the flag that
                // the first query stored in summaryLoading.
                command = new DBCommand("SELECT Measurement, Name, Value, Units, ParameterData FROM MeasurementValue WHERE Measurement IN (" + sIdList + ")");
                reader = connection.ExecuteReader(command);
                while (reader.Read())
                {
                    GoldfishMeasurement measurement = ids[reader.GetInt(0)];
                    string name = reader.GetString(1);
                    string value = reader.GetString(2);
                    string units = reader.GetString(3);
                    string paramData = reader.GetString(4);
                    measurement.ReadDetailValue(summaryLoading[measurement], name, value, units, paramData);
                }
                reader.Close();
                reader.Dispose();

                // Runs once per measurement, after both its summary and its values are read.
                foreach (GoldfishMeasurement measurement in ids.Values)
                    measurement.GetLns();

                // Measurements with no audio rows return no row here, so SetSnippletCount is not
                // called for them.
                command = new DBCommand("SELECT Measurement, COUNT(StartTime)FROM Audio WHERE Measurement IN (" + sIdList + ") Group By Measurement");
                reader = connection.ExecuteReader(command);
                while (reader.Read())
                {
                    ids[reader.GetInt(0)].SetSnippletCount(reader.GetInt(1));
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
                // A database error ends loading without rethrowing; measurements read before the
                // error keep their data.
                return;
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }
    }
}
