using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace LanleLia.AutoUpdate
{
    /// <summary>
    /// Keeps a local cache of firmware files in FIRMWARE_PATH, filled from the index on
    /// ServerAddress and read back by version.
    /// </summary>
    public class PellefenFirmwareUpdater
    {
        /// <summary>
        /// Plat form specific Firmware path
        /// </summary>
        public static readonly string FIRMWARE_PATH = "" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Sample Vendor" + Path.DirectorySeparatorChar + "Firmware" + Path.DirectorySeparatorChar;

        /// <summary>
        /// Both the version scan and the cache cleanup use this pattern, so files with other
        /// extensions are never listed or deleted.
        /// </summary>
        internal const string FILE_NAME = "*.cup";

        /// <summary>
        /// The address of the firmware server (setting "FirmwareServer"; a URL or a local folder).
        /// </summary>
        public static string ServerAddress = Updater.ServerAddress("FirmwareServer");

        /// <summary>
        /// Entries are { fileName, md5 hex }; the completion handler finds an entry by the list
        /// index it gets as user state.
        /// </summary>
        private static List<string[]> downloadFiles;
        /// <summary>
        /// Counts hash mismatches of the file being fetched; it is reset only when moving on to the
        /// next file.
        /// </summary>
        private static int hashErrorCount = 0;

        /// <summary>
        /// Returns true if there are updates files available for the currnet firmware version.
        /// </summary>
        /// <param name="currentVersion">Current firmware version, that is running on the system. This should be parsed from the ident, or the setup UID.</param>
        public static bool UpdatesAvailable(System.Version currentVersion)
        {
            return GetAvailableUpdates(currentVersion).Length != 0 ? true : false;
        }

        /// <summary>
        /// Interrogates the downloaded update files and returns a list of the filenames for those files that are to be used,
        /// calls GetAvailableUpdates with current path and versions
        /// </summary>
        /// <returns>Names of the cached update files that are newer than the current version</returns>
        public static string[] GetAvailableUpdates(System.Version currentVersion)
        {
            return GetAvailableUpdates(FIRMWARE_PATH, currentVersion);
        }

        /// <summary>
        /// Interrogates the downloaded update files and returns a list of the filenames for those files that are to be used 
        /// for the given path, version combination
        /// </summary>
        /// <param name="path">The folder, where the update files are saved for the given current version</param>
        /// <param name="currentVersion">Version for which the update files are required</param>
        private static string[] GetAvailableUpdates(string path, System.Version currentVersion)
        {
            List<string> availableUpdates = new List<string>();

            if (!Directory.Exists(path))
                return availableUpdates.ToArray();

            string[] updates = Directory.GetFiles(path, FILE_NAME);
            foreach (string update in updates)
            {
                // Components compare numerically, so "Board_1.4.2.cup" is newer than 1.4 and 1.10
                // is newer than 1.9. An unparsable name gives 0.0 and never counts as newer.
                if (GetVersion(update).CompareTo(currentVersion) > 0)
                {
                    availableUpdates.Add(Path.GetFileName(update));
                }
            }

            return availableUpdates.ToArray();
        }

        /// <summary>
        /// Downloads available update files.
        /// The file list is fetched synchronously; the update files themselves are downloaded asynchronously.
        /// </summary>
        public static void Download()
        {
            try
            {
                Directory.CreateDirectory(FIRMWARE_PATH);
                List<string[]> updateFiles = new List<string[]>();

                WebClient client = new WebClient();
                client.BaseAddress = ServerAddress;

                downloadFiles = new List<string[]>();
                client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(web_DownloadDataCompleted);

                // Download file list
                string index = client.DownloadString("index.txt");
                // Index format is one "type,fileName,md5" entry per line.
                string[] lines = index.Split('\n');
                foreach (string l in lines)
                {
                    string[] p = l.Trim().Split(','); // without the '\r' of an index written on Windows
                    // The first line with fewer than three fields, such as a blank line, ends
                    // parsing. Later lines are ignored.
                    if (p.Length < 3)
                        break;

                    string type = p[0]; // only download firmware
                    string fileName = p[1];
                    // Compared as a string with Md5Hash output, so the index must list lowercase
                    // hex.
                    string fileHash = p[2];
                    if (type == "FW")
                    {
                        updateFiles.Add(new string[] { fileName, fileHash });
                    }
                }

                // Cleanup runs only when the index listed at least one FW file, so an empty or
                // unreadable index leaves the cache as it is.
                if (updateFiles.Count > 0)
                {
                    // Clean up unused files in the update cache folder
                    string[] fwFiles = Directory.GetFiles(FIRMWARE_PATH, FILE_NAME);
                    foreach (string f in fwFiles)
                    {
                        string fileName = Path.GetFileName(f);
                        bool isInUse = false;
                        foreach (string[] u in updateFiles)
                        {
                            if (fileName == u[0])
                            {
                                isInUse = true;
                                break;
                            }
                        }

                        // Delete files not in use anymore
                        if (!isInUse)
                        {
                            // A file that cannot be deleted is left in place, and cleanup goes on
                            // with the rest.
                            try
                            {
                                File.Delete(f);
                            }
                            catch (ArgumentException)
                            {
                            }
                            catch (IOException)
                            {
                            }
                            catch (UnauthorizedAccessException)
                            {
                            }
                        }
                    }

                    // Download files if not in cache yet or outdated
                    foreach (string[] u in updateFiles)
                    {
                        if (File.Exists(FIRMWARE_PATH + u[0]))
                        {
                            // Verify files
                            byte[] bytes = File.ReadAllBytes(FIRMWARE_PATH + u[0]);
                            if (Md5Hash(bytes) != u[1])
                            {
                                downloadFiles.Add(u);
                            }
                        }
                        else
                        {
                            downloadFiles.Add(u);
                        }
                    }
                }

                if (downloadFiles.Count > 0)
                {
                    // Only the first file is started here. The handler chains the rest one at a
                    // time, because a WebClient runs one operation at a time.
                    client.DownloadDataAsync(new Uri(downloadFiles[0][0], UriKind.Relative), 0);
                }
            }
            catch (WebException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        static void web_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                WebClient client = (WebClient)sender;
                int i = (int)e.UserState;

                // After an error or cancellation the file is skipped without a retry, and the next
                // one is started below.
                if (e.Error == null && !e.Cancelled)
                {
                    byte[] data = e.Result;

                    if (Md5Hash(data) == downloadFiles[i][1] || downloadFiles[i][1] == null)
                    {
                        string filePath = FIRMWARE_PATH + downloadFiles[i][0];
                        // The file name may hold a subfolder. File.Create overwrites an existing
                        // file.
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        FileStream stream = File.Create(filePath);
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                        stream.Dispose();
                    }
                    else
                    {
                        hashErrorCount++;
                        // The sixth mismatch of one file gives up (one attempt plus five retries)
                        // and also leaves the remaining files undownloaded.
                        if (hashErrorCount > 5)
                        {
                            return;
                        }

                        // retry - file downloaded has is not matching
                        client.DownloadDataAsync(new Uri(downloadFiles[i][0], UriKind.Relative), i);
                        // Return so the next file is not started while the retry is running.
                        return;
                    }
                }

                // Download next file
                i++;
                if (i < downloadFiles.Count)
                {
                    // Each file gets its own retry budget.
                    hashErrorCount = 0;
                    client.DownloadDataAsync(new Uri(downloadFiles[i][0], UriKind.Relative), i);
                }
            }
            catch (IOException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (WebException)
            {
            }
        }

        #region Helper Functions

        public static Version GetVersion(string file)
        {
            try
            {
                string version = Path.GetFileNameWithoutExtension(file);

                // This is -1 when there is no underscore; Substring then throws, and the result is
                // 0.0. "Board_A_2.1.0" parses as 2.1.0.
                int splitIndex = version.LastIndexOf('_');
                string name = version.Substring(0, splitIndex);

                return new Version(version.Substring(splitIndex + 1));
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }

            return new System.Version();
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, two per byte of the 16-byte digest.
        /// </summary>
        internal static string Md5Hash(byte[] data)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(data);

            StringBuilder sb = new StringBuilder(32);
            for (byte i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));

            return sb.ToString();
        }
        #endregion
    }
}
