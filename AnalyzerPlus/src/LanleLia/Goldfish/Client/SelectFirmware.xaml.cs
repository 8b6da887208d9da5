/*
 * Dialog that works out which firmware update packs fit the connected instrument and lets the user
 * pick one. The constructor extracts each pack into a folder named after it under FIRMWARE_PATH
 * and reads that folder's update.xml. It keeps the pack only if the instrument type pattern, a
 * board revision and the minimum and maximum versions all match. On load, no match shows a message
 * and closes with false, while exactly one match is selected and closes with true. SelectedPack
 * then gives the chosen pack's file name, and closing deletes the extracted folders of the listed
 * packs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.Xml.Serialization;
using LanleLia.Goldfish.Data;
using System.Windows.Forms;
using LanleLia.AutoUpdate;
using LanleLia.Squid.Languages;
using LanleLia.ErrorReporter;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for SelectFirmware.xaml
    /// </summary>
    public partial class SelectFirmware : Window
    {
        public SelectFirmware(string[] availablePacks, string instrumentSubType, string boardRev, Version appVersion, Version sharcVersion, Version backupVersion)
        {
            InitializeComponent();

            // Must exist before Window_Loaded, which reads its Count.
            updatePackList = new List<UpdatePack>();
            
            this.instrumentSubType = instrumentSubType;

            // Look for updates that are meant for this instrument type.
            foreach (string pack in availablePacks)
            {
                try
                {
                    // Pack names are appended directly to FIRMWARE_PATH, so they are names
                    // relative to that folder.
                    string packPath = PellefenFirmwareUpdater.FIRMWARE_PATH + pack;
                    // For a pack "fw1.gz" this is FIRMWARE_PATH + "fw1" + separator, the same
                    // folder that lblRelNotes_MouseUp and Window_Closed rebuild.
                    string tempPath = PellefenFirmwareUpdater.FIRMWARE_PATH + System.IO.Path.GetFileNameWithoutExtension(packPath) + System.IO.Path.DirectorySeparatorChar;

                    if (System.IO.Directory.Exists(tempPath))
                    {
                        // Removes any earlier extraction so old files don't mix with the new ones.
                        System.IO.Directory.Delete(tempPath, true);
                    }
                    GzCompression.Extract(tempPath, packPath);

                    update up;
                    XmlSerializer xml = new XmlSerializer(typeof(update));
                    StreamReader sr = new StreamReader(tempPath + "update.xml");
                    // XmlSerializer reports malformed XML as InvalidOperationException, which the
                    // handler below catches so the pack is skipped.
                    up = (update)xml.Deserialize(sr);
                    sr.Close();
                    sr.Dispose();

                    // Only uppercase X becomes a wildcard, and IsMatch is unanchored: the type
                    // "12X" becomes "12.*", which matches "A12:3" as well as "12:3".
                    string pattern = up.info.InstrumentType.Replace("X", ".*");

                    if (System.Text.RegularExpressions.Regex.IsMatch(instrumentSubType, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // Does the board revision match?
                        bool hWOK = false;
                        // Any one listed revision is enough, compared as an exact, case-sensitive
                        // string.
                        foreach (string hW in up.info.BoardRevision)
                        {
                            if (boardRev == hW)
                            {
                                hWOK = true;
                                break;
                            }
                        }
                        if (hWOK)
                        {
                            // Match min versions.
                            bool versionOk = true;
                            // Targets A, S and B are checked against the app, SHARC and backup
                            // versions; other targets are ignored. For example, A "2.1" against
                            // app version 2.0 rejects the pack, because 2.1 > 2.0.
                            for (int i = 0; i < up.info.MinVersion.Length; i++)
                            {
                                if (up.info.MinVersion[i].target == "A" && new Version(up.info.MinVersion[i].Value) > appVersion)
                                {
                                    versionOk = false;
                                    break;
                                }
                                if (up.info.MinVersion[i].target == "S" && new Version(up.info.MinVersion[i].Value) > sharcVersion)
                                {
                                    versionOk = false;
                                    break;
                                }
                                if (up.info.MinVersion[i].target == "B" && new Version(up.info.MinVersion[i].Value) > backupVersion)
                                {
                                    versionOk = false;
                                    break;
                                }
                            }
                            // Match max version
                            if (up.info.MaxVersion != null && appVersion > new Version(up.info.MaxVersion))
                            {
                                versionOk = false;
                            }

                            if (versionOk)
                            {
                                updatePackList.Add(new UpdatePack() { FileName = pack, Info = up.info });
                            }
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // A pack whose update.xml can't be deserialized is logged and skipped; the
                    // loop goes on with the next pack.
                    ErrorLogger.Exception(ex);
                    // No update. Ignore.
                }
                catch (System.IO.IOException ex)
                {
                    // Covers a missing update.xml and other file errors, since
                    // FileNotFoundException and DirectoryNotFoundException derive from
                    // IOException.
                    ErrorLogger.Exception(ex);
                    // Wrong update. Ignore
                }
            }

            lstFirmware.ItemsSource = updatePackList;

            // Localize the GUI
            Title = LanleLia.Squid.Languages.Language.SelectFirmware;
            btnSelect.Content = LanleLia.Squid.Languages.Language.Select;
        }

        /// <summary>
        /// Read only after the dialog returns true; with no selection the cast yields null and
        /// FileName throws.
        /// </summary>
        public string SelectedPack
        {
            get
            {
                return ((UpdatePack)lstFirmware.SelectedItem).FileName;
            }
        }

        /// <summary>
        /// One list row: the pack's file name as given, plus its parsed update info for the list's
        /// bindings.
        /// </summary>
        class UpdatePack
        {
            #region Properties

            private string fileName;
            public string FileName
            {
                get { return fileName; }
                set { fileName = value; }
            }

            private updateInfo info;
            public updateInfo Info
            {
                get { return info; }
                set { info = value; }
            }

            #endregion
        }

        private List<UpdatePack> updatePackList;
        private string instrumentSubType;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (updatePackList.Count == 0)
            {
                // Setting DialogResult closes a window shown with ShowDialog, so the dialog ends
                // here without the user choosing.
                System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.NoUpdatesForInstrument, "AnalyzerPlus", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.DialogResult = false;
                return;
            }
            if (updatePackList.Count == 1)
            {
                // With a single fitting pack, the user never picks; it is selected and the dialog
                // closes at once.
                lstFirmware.SelectedItem = updatePackList[0];
                this.DialogResult = true;
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Returning true tells the caller that SelectedPack can be read.
            this.DialogResult = true;
        }

        private void lblRelNotes_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The clicked label's DataContext is its row's UpdatePack.
            UpdatePack up = (UpdatePack)((FrameworkElement)sender).DataContext;
            string relNotes = up.Info.ReleaseNotes;
            if (!relNotes.StartsWith("http"))
            {
                // A relative release-notes name points into the pack's extracted folder, so
                // "notes.html" becomes FIRMWARE_PATH + "fw1" + separator + "notes.html".
                relNotes = PellefenFirmwareUpdater.FIRMWARE_PATH + System.IO.Path.GetFileNameWithoutExtension(up.FileName) + System.IO.Path.DirectorySeparatorChar + relNotes;
            }
            // The subtype with its colons removed is added as an anchor, so "AB:12" gives "#AB12".
            Helper.WebPopup.ShowDialog(LanleLia.Squid.Languages.Language.ReleaseNotes, relNotes + "#" + instrumentSubType.Replace(":", ""));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Only folders of packs that passed the filter are removed; those of rejected packs
            // stay until the next constructor run deletes and re-extracts them.
            foreach (UpdatePack pack in updatePackList)
            {
                string tempPath = PellefenFirmwareUpdater.FIRMWARE_PATH + System.IO.Path.GetFileNameWithoutExtension(pack.FileName) + System.IO.Path.DirectorySeparatorChar;
                try
                {
                    // Errors are swallowed so that closing the window never fails over a folder
                    // that can't be deleted.
                    System.IO.Directory.Delete(tempPath, true);
                }
                catch(Exception)
                { 
                }
            }
        }

        private void lstFirmware_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnSelect.IsEnabled = lstFirmware.SelectedItem != null;
        }
    }
}
