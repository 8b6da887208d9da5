using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace LanleLia.AutoUpdate
{
    /// <summary>
    /// Installs the downloaded update CUPs into the install folder of the product, as the actions of
    /// their update.xml (<see cref="UpdateInfo"/>) say.
    /// </summary>
    /// <remarks>
    /// An update CUP holds ".version" (the product version after the update), "update.xml" and the files
    /// it brings. For each <see cref="UpdateFile"/> whose fromVersion is empty or equals the installed
    /// version of its file, the actions run in this order: remove deletes a file of the install folder,
    /// add puts the CUP's file under the same name into the install folder, copy puts the CUP's file of
    /// the same file name at the path given (where the path differs from the file name), execute runs
    /// a file of the install folder and waits for it. Versions compare with missing parts counted as 0.
    /// </remarks>
    public static class Updater
    {
        /// <summary>
        /// Stores the path where downloaded update CUPs wait to be installed.
        /// </summary>
        public static readonly string UPDATE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + Path.DirectorySeparatorChar + "Sample Vendor" + Path.DirectorySeparatorChar
            + "Updates" + Path.DirectorySeparatorChar;

        /// <summary>
        /// The update description inside an update CUP.
        /// </summary>
        internal const string UPDATE_FILE = "update.xml";

        /// <summary>
        /// The product version, in a CUP and in the install folder.
        /// </summary>
        internal const string VERSION_FILE = ".version";

        /// <summary>
        /// The <see cref="UpdateInstallInfo"/> kept in the update folder.
        /// </summary>
        internal const string INSTALL_FILE = "install.xml";

        /// <summary>
        /// The product updated where install.xml names none.
        /// </summary>
        internal const string DEFAULT_PRODUCT = "AnalyzerPlus";

        /// <summary>
        /// Installs the update CUPs waiting in <see cref="UPDATE_PATH"/>.
        /// </summary>
        /// <param name="service">True when run as a service: nothing is shown.</param>
        /// <returns>True, if updates were installed.</returns>
        public static bool InstallUpdates(bool service)
        {
            return InstallUpdates(UPDATE_PATH, service);
        }

        /// <summary>
        /// Installs the update CUPs of the product waiting in the given folder, oldest version first.
        /// A CUP that fails stays for the next run, and so do the ones after it; a CUP none of whose
        /// files applies stays too.
        /// </summary>
        /// <param name="updatePath">The folder holding the CUPs and install.xml.</param>
        /// <param name="service">True when run as a service: nothing is shown.</param>
        /// <returns>True, if updates were installed.</returns>
        internal static bool InstallUpdates(string updatePath, bool service)
        {
            if (!Directory.Exists(updatePath))
            {
                return false;
            }

            UpdateInstallInfo install = LoadInstallInfo(updatePath);
            List<string> pending = new List<string>();

            // Files that could not be removed last time...
            if (install.removeFiles != null)
            {
                foreach (string file in install.removeFiles)
                {
                    RemoveFile(install.installPath, file, pending);
                }
            }

            List<string> cups = new List<string>();
            foreach (string cup in Directory.GetFiles(updatePath, "*.cup"))
            {
                if (UpdateChecker.GetProduct(cup) == install.productName)
                {
                    cups.Add(cup);
                }
            }
            cups.Sort((a, b) => PellefenFirmwareUpdater.GetVersion(a).CompareTo(PellefenFirmwareUpdater.GetVersion(b)));

            bool installed = false;
            foreach (string cup in cups)
            {
                try
                {
                    if (Install(cup, install.installPath, pending))
                    {
                        File.Delete(cup);
                        installed = true;
                    }
                }
                catch (IOException)
                {
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    // Not a readable update.xml.
                    break;
                }
                catch (InvalidDataException)
                {
                    // Not a readable CUP.
                    break;
                }
            }

            install.removeFiles = pending.Count > 0 ? pending.ToArray() : null;
            SaveInstallInfo(updatePath, install);

            if (installed && !service)
            {
                MessageBox.Show("The updates of " + install.productName + " were installed.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return installed;
        }

        /// <summary>
        /// Waits until the given program has ended, then installs the waiting updates (it can replace
        /// the program's files only once it no longer runs).
        /// </summary>
        /// <param name="process">The process id or the process name of the program.</param>
        /// <returns>True, if updates were installed.</returns>
        public static bool Monitor(string process)
        {
            return Monitor(process, UPDATE_PATH);
        }

        /// <summary>
        /// Waits until the given program has ended, then installs the updates waiting in the given folder.
        /// </summary>
        /// <param name="process">The process id or the process name of the program.</param>
        /// <param name="updatePath">The folder holding the CUPs and install.xml.</param>
        /// <returns>True, if updates were installed.</returns>
        internal static bool Monitor(string process, string updatePath)
        {
            List<Process> running = new List<Process>();
            int id;
            if (int.TryParse(process, out id))
            {
                try
                {
                    running.Add(Process.GetProcessById(id));
                }
                catch (ArgumentException)
                {
                    // Already ended.
                }
            }
            else
            {
                running.AddRange(Process.GetProcessesByName(process));
            }

            foreach (Process p in running)
            {
                try
                {
                    // WaitForExit does not wait for a process this tool did not start (Mono): poll.
                    while (!p.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                p.Dispose();
            }

            return InstallUpdates(updatePath, true);
        }

        /// <summary>
        /// Gets the MD5 hash of the data as lower-case hex, as the server indexes list it.
        /// </summary>
        internal static string Md5Hash(byte[] data)
        {
            return PellefenFirmwareUpdater.Md5Hash(data);
        }

        /// <summary>
        /// Gets the address of a server from the setting of that name (appSettings in the program's
        /// .config): a URL, or a local folder (rooted, or relative to the program's folder) given as a
        /// file:// address. Without the setting, the folder of that name beside the program.
        /// </summary>
        internal static string ServerAddress(string setting)
        {
            string value = ConfigurationManager.AppSettings[setting];
            if (string.IsNullOrEmpty(value))
            {
                value = setting;
            }

            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
                value = new Uri(folder + Path.DirectorySeparatorChar).AbsoluteUri;
            }

            return value.EndsWith("/") ? value : value + "/";
        }

        /// <summary>
        /// Reads install.xml of the update folder; the product and install folder default to
        /// <see cref="DEFAULT_PRODUCT"/> and the program's own folder.
        /// </summary>
        internal static UpdateInstallInfo LoadInstallInfo(string updatePath)
        {
            UpdateInstallInfo install = null;
            string file = updatePath + INSTALL_FILE;
            if (File.Exists(file))
            {
                try
                {
                    XmlSerializer xml = new XmlSerializer(typeof(UpdateInstallInfo));
                    using (StreamReader reader = new StreamReader(file))
                    {
                        install = (UpdateInstallInfo)xml.Deserialize(reader);
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            if (install == null)
            {
                install = new UpdateInstallInfo();
            }
            if (string.IsNullOrEmpty(install.productName))
            {
                install.productName = DEFAULT_PRODUCT;
            }
            if (string.IsNullOrEmpty(install.installPath))
            {
                install.installPath = AppDomain.CurrentDomain.BaseDirectory;
            }
            if (!install.installPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                install.installPath += Path.DirectorySeparatorChar;
            }

            return install;
        }

        /// <summary>
        /// Gets the installed version of the product: the text of .version in the install folder.
        /// </summary>
        internal static Version ProductVersion(string installPath)
        {
            Version version;
            string file = installPath + VERSION_FILE;
            if (File.Exists(file) && Version.TryParse(File.ReadAllText(file).Trim(), out version))
            {
                return version;
            }
            return new Version();
        }

        /// <summary>
        /// Gets the installed version of a file: its file version where it carries one, else the
        /// product version.
        /// </summary>
        private static Version InstalledVersion(string installPath, string name)
        {
            Version version;
            string file = installPath + name;
            if (File.Exists(file)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(file).FileVersion ?? "", out version))
            {
                return version;
            }
            return ProductVersion(installPath);
        }

        /// <summary>
        /// Extracts one CUP and applies the actions of its files to the install folder; the product
        /// version of the CUP is recorded only where a file of it applied.
        /// </summary>
        /// <returns>True, if a file of the CUP applied.</returns>
        private static bool Install(string cup, string installPath, List<string> pending)
        {
            string temp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(cup)) + Path.DirectorySeparatorChar;
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, true);
            }
            GzCompression.Extract(temp, cup);

            UpdateInfo info;
            XmlSerializer xml = new XmlSerializer(typeof(UpdateInfo));
            using (StreamReader reader = new StreamReader(temp + UPDATE_FILE))
            {
                info = (UpdateInfo)xml.Deserialize(reader);
            }

            bool applied = false;
            foreach (UpdateFile file in info.files ?? new UpdateFile[0])
            {
                UpdateFileActions actions = file.actions;
                if (actions == null
                    || (!string.IsNullOrEmpty(file.fromVersion) && !SameVersion(InstalledVersion(installPath, file.name), new Version(file.fromVersion))))
                {
                    continue;
                }
                applied = true;

                foreach (string remove in actions.removeFiles ?? new string[0])
                {
                    RemoveFile(installPath, remove, pending);
                }
                foreach (string add in actions.addFiles ?? new string[0])
                {
                    CopyFile(temp + add, installPath + add);
                }
                foreach (string copy in actions.copyFiles ?? new string[0])
                {
                    CopyFile(temp + Path.GetFileName(copy), installPath + copy);
                }
                foreach (string execute in actions.executeFiles ?? new string[0])
                {
                    using (Process p = Process.Start(new ProcessStartInfo(installPath + execute) { WorkingDirectory = installPath, UseShellExecute = false }))
                    {
                        p.WaitForExit();
                    }
                }
            }

            if (applied && File.Exists(temp + VERSION_FILE))
            {
                File.Copy(temp + VERSION_FILE, installPath + VERSION_FILE, true);
            }
            Directory.Delete(temp, true);
            return applied;
        }

        /// <summary>
        /// Compares two versions with their missing parts counted as 0 ("1.0" is 1.0.0.0).
        /// </summary>
        private static bool SameVersion(Version a, Version b)
        {
            return a.Major == b.Major && a.Minor == b.Minor
                && Math.Max(a.Build, 0) == Math.Max(b.Build, 0) && Math.Max(a.Revision, 0) == Math.Max(b.Revision, 0);
        }

        /// <summary>
        /// Copies a file, making its folder.
        /// </summary>
        private static void CopyFile(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(from, to, true);
        }

        /// <summary>
        /// Deletes a file of the install folder; one that cannot be deleted now goes to the pending list.
        /// </summary>
        private static void RemoveFile(string installPath, string name, List<string> pending)
        {
            try
            {
                if (File.Exists(installPath + name))
                {
                    File.Delete(installPath + name);
                }
            }
            catch (IOException)
            {
                pending.Add(name);
            }
            catch (UnauthorizedAccessException)
            {
                pending.Add(name);
            }
        }

        /// <summary>
        /// Writes install.xml of the update folder.
        /// </summary>
        private static void SaveInstallInfo(string updatePath, UpdateInstallInfo install)
        {
            XmlSerializer xml = new XmlSerializer(typeof(UpdateInstallInfo));
            using (StreamWriter writer = new StreamWriter(updatePath + INSTALL_FILE))
            {
                xml.Serialize(writer, install);
            }
        }
    }
}
