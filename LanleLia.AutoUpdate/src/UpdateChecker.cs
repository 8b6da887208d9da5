using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace LanleLia.AutoUpdate
{
    /// <summary>
    /// Asks the update server for newer versions of the product, downloads them into
    /// <see cref="Updater.UPDATE_PATH"/> and installs them.
    /// </summary>
    /// <remarks>
    /// The server's index.txt has a line "SW,&lt;file&gt;,&lt;md5&gt;" per update CUP (the firmware
    /// lines "FW,..." of the same index are for <see cref="PellefenFirmwareUpdater"/>); a CUP is named
    /// "&lt;product&gt;_&lt;version&gt;.cup".
    /// </remarks>
    public class UpdateChecker : Form
    {
        /// <summary>
        /// The address of the update server (setting "UpdateServer").
        /// </summary>
        public static string ServerAddress = Updater.ServerAddress("UpdateServer");

        /// <summary>
        /// The type of the index lines that name update CUPs.
        /// </summary>
        internal const string SOFTWARE = "SW";

        /// <summary>
        /// The index file on the update server.
        /// </summary>
        internal const string INDEX_FILE = "index.txt";

        private UpdateInstallInfo install;
        private List<string[]> updates = new List<string[]>();

        private Label lblStatus;
        private ListView lstUpdates;
        private Button btnInstall;
        private Button btnClose;
        private BackgroundWorker worker;

        /// <summary>
        /// Creates the window; the check starts once it is shown.
        /// </summary>
        public UpdateChecker()
        {
            install = Updater.LoadInstallInfo(Updater.UPDATE_PATH);

            Text = "Check for updates - " + install.productName;
            ClientSize = new Size(420, 260);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            lblStatus = new Label() { Location = new Point(12, 12), Size = new Size(396, 20), Text = "Checking for updates..." };
            lstUpdates = new ListView() { Location = new Point(12, 36), Size = new Size(396, 170), View = View.Details, FullRowSelect = true };
            lstUpdates.Columns.Add("Update", 280);
            lstUpdates.Columns.Add("Version", 100);
            btnInstall = new Button() { Location = new Point(212, 220), Size = new Size(110, 26), Text = "Install", Enabled = false };
            btnClose = new Button() { Location = new Point(328, 220), Size = new Size(80, 26), Text = "Close", DialogResult = DialogResult.Cancel };
            btnInstall.Click += new EventHandler(btnInstall_Click);
            btnClose.Click += new EventHandler(btnClose_Click);
            Controls.AddRange(new Control[] { lblStatus, lstUpdates, btnInstall, btnClose });
            CancelButton = btnClose;

            worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            Shown += new EventHandler(UpdateChecker_Shown);
        }

        /// <summary>
        /// Reads the server's index: [file, md5] of each update CUP of the product newer than the given version.
        /// </summary>
        internal static List<string[]> GetAvailableUpdates(string server, string productName, Version currentVersion)
        {
            List<string[]> available = new List<string[]>();
            using (WebClient web = new WebClient())
            {
                web.BaseAddress = server;
                foreach (string line in web.DownloadString(INDEX_FILE).Split('\n'))
                {
                    string[] fileInfo = line.Trim().Split(','); // without the '\r' of an index written on Windows
                    if (fileInfo.Length < 3)
                    {
                        break;
                    }
                    if (fileInfo[0] == SOFTWARE && GetProduct(fileInfo[1]) == productName
                        && PellefenFirmwareUpdater.GetVersion(fileInfo[1]).CompareTo(currentVersion) > 0)
                    {
                        available.Add(new string[] { fileInfo[1], fileInfo[2] });
                    }
                }
            }
            return available;
        }

        /// <summary>
        /// Downloads the given CUPs into the folder; a file whose MD5 hash does not match is fetched
        /// again, up to 5 times, and is not saved.
        /// </summary>
        /// <returns>The number of CUPs saved.</returns>
        internal static int Download(string server, List<string[]> files, string folder)
        {
            int saved = 0;
            Directory.CreateDirectory(folder);
            using (WebClient web = new WebClient())
            {
                web.BaseAddress = server;
                foreach (string[] file in files)
                {
                    for (int hashErrorCount = 0; hashErrorCount <= 5; hashErrorCount++)
                    {
                        byte[] data = web.DownloadData(file[0]);
                        if (Updater.Md5Hash(data) == file[1])
                        {
                            File.WriteAllBytes(folder + Path.GetFileName(file[0]), data);
                            saved++;
                            break;
                        }
                    }
                }
            }
            return saved;
        }

        /// <summary>
        /// Gets the product of a CUP named "&lt;product&gt;_&lt;version&gt;.cup".
        /// </summary>
        internal static string GetProduct(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            int split = name.LastIndexOf('_');
            return split < 0 ? name : name.Substring(0, split);
        }

        private void UpdateChecker_Shown(object sender, EventArgs e)
        {
            worker.RunWorkerAsync(false);
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            btnInstall.Enabled = false;
            lblStatus.Text = "Downloading updates...";
            worker.RunWorkerAsync(true);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks the server (argument false) or downloads the updates found (argument true).
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            if ((bool)e.Argument)
            {
                e.Result = Download(ServerAddress, updates, Updater.UPDATE_PATH);
            }
            else
            {
                e.Result = GetAvailableUpdates(ServerAddress, install.productName, Updater.ProductVersion(install.installPath));
            }
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lblStatus.Text = "The update server could not be reached.";
            }
            else if (e.Result is List<string[]>)
            {
                updates = (List<string[]>)e.Result;
                lstUpdates.Items.Clear();
                foreach (string[] update in updates)
                {
                    lstUpdates.Items.Add(new ListViewItem(new string[] { GetProduct(update[0]), PellefenFirmwareUpdater.GetVersion(update[0]).ToString() }));
                }
                lblStatus.Text = updates.Count == 0 ? install.productName + " is up to date." : updates.Count + " update(s) available.";
                btnInstall.Enabled = updates.Count > 0;
            }
            else
            {
                if ((int)e.Result < updates.Count)
                {
                    lblStatus.Text = "Some updates could not be downloaded.";
                }
                else
                {
                    lblStatus.Text = Updater.InstallUpdates(false) ? install.productName + " is up to date." : "The updates could not be installed.";
                }
                lstUpdates.Items.Clear();
                updates.Clear();
            }
        }
    }
}
