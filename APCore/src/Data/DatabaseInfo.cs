using System;
using System.IO;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Database;
using LanleLia.Goldfish.Data;
using System.Diagnostics.Contracts;
using static LanleLia.Audio.AudioManager;
using LanleLia.Audio;

namespace LanleLia.Data
{
    /// <summary>
    /// A struct containing information for the database viewer.
    /// The Priority variable has changed so that now the local database has a priority of 0
    /// (it was previously -1, since public is priority zero), and public has 
    /// a priority of 1 (previously it was zero).
    /// </summary>
    public class DatabaseInfo
    {
        string path;
        private bool enabled;

        /// <summary>
        /// NonSerialized applies to fields only and this class is not marked Serializable, so these
        /// marks do not affect the other fields.
        /// </summary>
        [NonSerialized]
        private int priority;

        [NonSerialized]
        private string id;

        [NonSerialized]
        private string version;

        [NonSerialized]
        private AMSettings audio;

        /// <summary>
        /// Path of the database
        /// </summary>
        public String Path
        {
            set { path = value; }
            get { return path; }
        }

        /// <summary>
        /// If the database is enabled or not.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        /// <summary>
        /// The priority (only greater than zero will popup in upload/download)
        /// </summary>
        public int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        /// <summary>
        /// The filesize in units of MB or GB
        /// </summary>
        public string Size
        {
            get
            {
                try
                {
                    // Any failure, such as a missing file or a null path, shows as an empty string
                    // instead of throwing.
                    return SizeToString((new FileInfo(path)).Length / 1024.0 / 1024.0);
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// The size in MB 
        /// </summary>
        /// <remarks>
        /// Needed for sorting numerically.
        /// </remarks>
        public double SizeNumber
        {
            get
            {
                try
                {
                    // Returns 0 on failure, so a missing database sorts with the empty ones.
                    return (new FileInfo(path)).Length / 1024.0 / 1024.0;
                }
                catch (Exception)
                {
                    return 0.0;
                }
            }
        }

        /// <summary>
        /// The database ID
        /// </summary>
        public string ID
        {
            get
            {
                if (id == null)
                {
                    PopulateExtraInfo();
                }
                return id;
            }
        }

        /// <summary>
        /// The database's software version
        /// </summary>
        public string Version
        {
            get
            {
                if (version == null)
                {
                    PopulateExtraInfo();
                }
                return version;
            }
        }

        /// <summary>
        /// The path to the audio folder.
        /// </summary>
        public String Audio
        {
            get
            {
                if (audio == null)
                {
                    PopulateExtraInfo();
                }
                if (audio != null)
                {
                    if (audio.Mode == AudioStorageMode.SharedFolder)
                    {
                        return Language.SharedFolder;
                    }
                    else if (audio.Mode == AudioStorageMode.LocalPath)
                    {
                        // For a local path only the last name in the path is shown, not the full
                        // path.
                        return System.IO.Path.GetFileName(audio.Path);
                    }
                    else
                    {
                        return audio.Path;
                    }
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Get the database extra info
        /// </summary>
        private void PopulateExtraInfo()
        {
            // Sets empty strings before connecting, so after any failure ID and Version stay ""
            // and later reads do not try the database again.
            id = "";
            version = "";
            audio = null;
            try
            {
                using (DBConnection dbConn = new DBConnection(path, true))
                {
                    id = dbConn.GetId();
                    version = dbConn.GetVersion();
                    // Audio stays null if parsing or the connection fails, so the Audio getter
                    // tries the database again on each read.
                    audio = AMSettings.Parse(dbConn.GetInfo("AudioStorage"), "", dbConn.DatabaseFile);
                }
            }
            catch (Exception)
            {
                //just don't worry about it for now.
            }
        }

        /// <summary>
        /// Clear the database extra info
        /// </summary>
        public void ClearExtraInfo()
        {
            // ID and Version become "" rather than null and are not reloaded on read. Audio is
            // null, so the next Audio read repopulates all three.
            id = "";
            version = "";
            audio = null;
        }

        /// <summary>
        /// Converts a size (in MB) to a string, handling conversion to MB or GB
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        public static string SizeToString(double size)
        {
            // Switches to GB above 999 MB, e.g. 1500 gives 1500 / 1024 = 1.46 GB, while 999 gives
            // "999 MB".
            if (size > 999)
            {
                return String.Format("{0} {1}", Math.Round(size / 1024.0, 2), Language.GigaByte);
            }
            else
            {
                return String.Format("{0} {1}", Math.Round(size), Language.MegaByte);
            }
        }

        /// <summary>
        /// Create an 'empty' database info stuct
        /// </summary>
        public DatabaseInfo()
        {
        }

        /// <summary>
        /// Make a new database info. Enabled
        /// is always true by default, and priority is zero.
        /// </summary>
        /// <param name="path">The database's file path</param>
        public DatabaseInfo(String path)
        {
            this.path = path;
            // Priority keeps its default of zero.
            this.enabled = true;
        }
    }
}
