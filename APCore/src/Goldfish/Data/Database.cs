/*
 * Describes one database file that the program can search. Path and Enabled are the settings that
 * get saved, while Priority and the cached ID are kept out of both binary and XML serialization.
 * The read-only properties check the file each time they are read: Size and SizeNumber use its
 * length on disk, and ID and Version open a DBConnection on Path. Each of them turns any failure
 * into an empty string or zero instead of throwing.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using LanleLia.Squid.Resources;
using LanleLia.Squid.Database;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// Represents a database source, storing the location of the database file.
    /// </summary>
    [Serializable]
    public class Database
    {
        private string path;
        private bool enabled;
        /// <summary>
        /// Priority of searching this database for assignments
        /// </summary>
        [NonSerialized]
        private int priority;

        [NonSerialized]
        private string id;

        public string Path { get { return path; } set { path = value; } }
        public bool Enabled { get { return enabled; } set { enabled = value; } }
        [XmlIgnore()]
        public int Priority { get { return priority; } set { priority = value; } }
        
        [XmlIgnore()]
        public string Size
        {
            get
            {
                try
                {
                    // The length in bytes is divided by 1024 × 1024 to give megabytes, which
                    // SizeToString then formats.
                    return SizeToString(((double)new FileInfo(path).Length) / 1048576.0);
                }
                catch (Exception)
                {
                    // A missing file or a null path (the parameterless constructor leaves it null)
                    // ends here, so callers get "" instead of an exception.
                    return "";
                }
            }
        }

        [XmlIgnore()]
        public double SizeNumber
        {
            get
            {
                try
                {
                    return ((double)new FileInfo(path).Length) / 1048576.0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        [XmlIgnore()]
        public string ID
        {
            get
            {
                // After one successful read the id is reused without opening the file again. A
                // failed read caches nothing, so the next access tries again.
                if (id != null)
                    return id;
                DBConnection conn = null;
                try
                {
                    conn = new DBConnection(path, true);
                    id = conn.GetId();
                    return id;
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    // conn is still null when the DBConnection constructor itself threw, which is
                    // why it is checked before disposing.
                    if (conn != null)
                        conn.Dispose();
                }
            }
        }

        [XmlIgnore()]
        public string Version
        {
            get
            {
                DBConnection conn = null;
                try
                {
                    // Unlike ID, the version is not cached, so every read opens and disposes a new
                    // connection.
                    conn = new DBConnection(path, true);
                    return conn.GetVersion();
                }
                catch (Exception)
                {
                    return "";
                }
                finally
                {
                    if (conn != null)
                        conn.Dispose();
                }
            }
        }

        public static string SizeToString(double size)
        {
            // Sizes above 999 MB switch to gigabytes with two decimals. For example, 1536 MB gives
            // "1.5 GB", while 999 MB stays "999 MB".
            if (size > 999)
                return string.Format("{0} GB", Math.Round(size / 1024.0, 2));
            else
                return string.Format("{0} MB", Math.Round(size));
        }

        public Database()
        {

        }

        /// <summary>
        /// Databases added by path start enabled; the parameterless constructor leaves Enabled
        /// false.
        /// </summary>
        public Database(string path)
        {
            this.path = path;
            this.enabled = true;
        }
    }
}
