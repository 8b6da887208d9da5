using System;
using System.Net;
using System.IO;
using System.Collections.Generic;

namespace LanleLia.AutoUpdate
{
    /// <summary>
    /// Class for downloading firmware via the updater.
    /// </summary>
    public class FirmwareUpdater
    {
        /// <summary>
        /// Stores the path where firmware files are/will be stored.
        /// </summary>
        public static readonly string FIRMWARE_PATH 
            = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) 
                + Path.DirectorySeparatorChar + "Sample Acoustics" + Path.DirectorySeparatorChar
                + "Firmware" + Path.DirectorySeparatorChar;

        /// <summary>
        /// Stores the file type for firmware CUP archives.
        /// </summary>
        internal const string FILE_NAME = "*.cup";

        /// <summary>
        /// The address of the firmware server (setting "FirmwareServer4"; a URL or a local folder).
        /// </summary>
        public static string ServerAddress = Updater.ServerAddress("FirmwareServer4");

        /// <summary>
        /// Stores a collection of [File Path, MD5 Hash]. 
        /// </summary>
        private static List<string[]> downloadFiles;

        /// <summary>
        /// Counts the number of tries for a file in which the cached MD5 hash does not match.
        /// </summary>
        private static int hashErrorCount = 0;

        /// <summary>
        /// Gets a value indicating if there are updates of the specified version available.
        /// </summary>
        /// <param name="currentVersion">The current version.</param>
        /// <returns>True, if there are updates available.</returns>
        public static bool UpdatesAvailable(Version currentVersion)
        {
            // Only the local firmware folder is checked here. The server is not contacted, so this
            // reflects the last Download() run.
            return GetAvailableUpdates(currentVersion).Length != 0;
        }

        /// <summary>
        /// Gets all the versions available that are later than the current version.
        /// </summary>
        /// <param name="currentVersion">The current version.</param>
        /// <returns>An array of file names that are later than the current version.</returns>
        public static string[] GetAvailableUpdates(Version currentVersion)
        {
            return GetAvailableUpdates(FIRMWARE_PATH, currentVersion);
        }

        /// <summary>
        /// Gets all the versions available that are later than the current version.
        /// </summary>
        /// <param name="path">The path to search for firmware.</param>
        /// <param name="currentVersion">The current version.</param>
        /// <returns>An array of file names that are later than the current version.</returns>
        private static string[] GetAvailableUpdates(string path, Version currentVersion)
        {
            List<string> newerFiles = new List<string>();

            // A missing folder yields an empty array rather than an exception.
            if (!Directory.Exists(path))
            {
                return newerFiles.ToArray();
            }

            foreach (string @file in Directory.GetFiles(path, FILE_NAME))
            {
                // Names that don't parse give version 0.0. These are never newer unless
                // currentVersion is below 0.0 or null, since Version.CompareTo(null) returns 1.
                if (FirmwareUpdater.GetVersion(@file).CompareTo(currentVersion) > 0)
                {
                    // Only the bare file name is returned, not the full path.
                    newerFiles.Add(Path.GetFileName(@file));
                }
            }

            return newerFiles.ToArray();
        }

        /// <summary>
        /// Downloads firmware from the update server.
        /// </summary>
        public static void Download()
        {
            try
            {
                // Create the local directory if it doesn't already exist...
                Directory.CreateDirectory(FirmwareUpdater.FIRMWARE_PATH);

                // Delete all bin files in the directory...
                foreach (string file in Directory.GetFiles(FirmwareUpdater.FIRMWARE_PATH, "*.bin", SearchOption.TopDirectoryOnly))
                {
                    // The read-only attribute is cleared first so File.Delete can remove the file.
                    // Failures on either step are ignored, and the file is left in place.
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        File.Delete(file);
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

                // Create a list of files to be downloaded...
                List<string[]> remoteFiles = new List<string[]>();
                // This is reset on every call. The completion handler reads this shared list by
                // index, so it must be fully built before the first download starts.
                FirmwareUpdater.downloadFiles = new List<string[]>();

                WebClient web = new WebClient();
                web.BaseAddress = ServerAddress;
                // The handler is attached before any async call, so every completion in the chain
                // reaches it.
                web.DownloadDataCompleted += new DownloadDataCompletedEventHandler(web_DownloadDataCompleted);

                // This is resolved against BaseAddress. Each line is expected as "type,path,hash".
                string[] remoteIndex = web.DownloadString("index.php").Split('\n');
                foreach (string line in remoteIndex)
                {
                    string[] fileInfo = line.Split(',');
                    // Parsing stops at the first line with fewer than three fields, such as a
                    // trailing empty line. Entries after it are not read.
                    if (fileInfo.Length < 3)
                    {
                        break;
                    }
                    string type = fileInfo[0];
                    string path = fileInfo[1];
                    string hash = fileInfo[2];

                    if (type == "FW")
                    {
                        remoteFiles.Add(new string[2] { path, hash });
                    }
                }

                // With no FW entries in the index, nothing local is deleted or downloaded. An
                // empty or failed index therefore leaves the cache intact.
                if (remoteFiles.Count > 0)
                {
                    // Remove any local files which don't exist on the remote machine...
                    foreach (string localFile in Directory.GetFiles(FirmwareUpdater.FIRMWARE_PATH, FirmwareUpdater.FILE_NAME))
                    {
                        string fileName = Path.GetFileName(localFile);
                        bool found = false;

                        foreach (string[] remoteFile in remoteFiles)
                        {
                            // The local file name must exactly match the remote path text,
                            // including case.
                            if (fileName == remoteFile[0])
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            try
                            {
                                File.Delete(localFile);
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

                    // Add files to be downloaded to this list..
                    foreach (string[] remoteFile in remoteFiles)
                    {
                        // The remote path is appended to FIRMWARE_PATH as is. Subfolders in it map
                        // to local subfolders.
                        if (File.Exists(FirmwareUpdater.FIRMWARE_PATH + remoteFile[0]))
                        {
                            // Check Hash...
                            if (Updater.Md5Hash(File.ReadAllBytes(FirmwareUpdater.FIRMWARE_PATH + remoteFile[0])) != remoteFile[1])
                            {
                                downloadFiles.Add(remoteFile);
                            }
                        }
                        else
                        {
                            // Doesn't exist so download it.. 
                            downloadFiles.Add(remoteFile);
                        }
                    }
                }

                //Download the firmware...
                if (downloadFiles.Count > 0)
                {
                    // Only the first file is requested here. Each completion starts the next one,
                    // so downloads run one at a time. The list index is passed as UserState.
                    web.DownloadDataAsync(new Uri(downloadFiles[0][0], UriKind.Relative), 0);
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

        /// <summary>
        /// Saves the downloaded file to local cache.
        /// </summary>
        private static void web_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                WebClient web = (WebClient)sender;
                // This is the index into downloadFiles set by the request that just finished.
                int counter = (int) e.UserState;

                // On error or cancellation the file is skipped and the chain moves on to the next
                // one.
                if (e.Error == null && !e.Cancelled)
                {
                    // Checks that the hash matches...
                    byte[] data = e.Result;
                    if (Updater.Md5Hash(data) == downloadFiles[counter][1] || downloadFiles[counter][1] == null)
                    {
                        string localPath = FirmwareUpdater.FIRMWARE_PATH + downloadFiles[counter][0];
                        // This creates any subfolder named in the remote path.
                        Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                        FileStream fs = File.Create(localPath);
                        fs.Write(data, 0, data.Length);
                        fs.Close();
                        fs.Dispose();
                    }
                    else
                    {
                        // Up to 5 retries are allowed, which makes 6 attempts in total for one
                        // file.
                        hashErrorCount++;
                        if (hashErrorCount <= 5) //Retry.. 
                        {
                            web.DownloadDataAsync(new Uri(downloadFiles[counter][0], UriKind.Relative), counter);
                            return;
                        }
                        else
                        {
                            // Past the retry limit the handler returns without starting the next
                            // file. Any remaining queued files are not downloaded in this run.
                            return;
                        }
                    }
                }

                //go to the next file...
                counter++;
                if (counter < downloadFiles.Count)
                {
                    // The retry count applies per file, so it is reset before each new file.
                    hashErrorCount =0; 
                    web.DownloadDataAsync(new Uri(downloadFiles[counter][0], UriKind.Relative), counter);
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

        /// <summary>
        /// Gets the version of the given firmware files
        /// </summary>
        /// <param name="file">The file name</param>
        /// <returns>Version</returns>
        public static Version GetVersion(string file)
        {
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                // For example, "Amp_1.4.2.cup" gives "Amp_1.4.2" and then version 1.4.2. With no
                // '_', split is -1 and Substring throws ArgumentOutOfRangeException, which is
                // caught below.
                int split = fileName.LastIndexOf('_');
                string type = fileName.Substring(0, split);
                return new Version(fileName.Substring(split + 1));
            }
            catch (ArgumentException) { }
            catch (FormatException) { }

            // Version() is 0.0. It is the fallback for any name that fails to parse.
            return new Version();
        }
    }
}
