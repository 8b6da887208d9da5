/*
 * Uploads a chosen .bin firmware file to an instrument and shows its progress. The Upgrade button
 * stores the file path and starts a BackgroundWorker, which issues the command and polls the
 * instrument's upgrade percentage into the progress bar. The outcome is kept in a flag shared
 * between the worker and the UI handlers. On success the window shows completion and re-enables
 * Close; otherwise it closes itself. Any close without success shows a warning that the device may
 * be left without valid firmware.
 */
using System.Windows;
using LanleLia.Squid.Instrument;
using System.ComponentModel;
using System.Windows.Controls;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Languages;

namespace Analyzer
{
    public partial class FirmwareInstall : Window
    {
        /// <summary>
        /// Written on the worker thread and read in RunWorkerCompleted and Window_Closing.
        /// </summary>
        private bool successfulFirmwareUpload = false;
        private SLM instrument;
        private string filepath;

        public FirmwareInstall(SLM instrument)
        {
            InitializeComponent();
            this.instrument = instrument;
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.DefaultExt = ".bin";
            dlg.Filter = "Binary Files (*.bin)|*.bin";
            dlg.Title = "Select Application firmware";

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                filepath = dlg.FileName;
                // filepath must be set before this call because the worker reads it; the buttons
                // are disabled only after the worker has started.
                updgradeFirmware();
                btnUpgrade.IsEnabled = false;
                btnClose.IsEnabled = false;
            }
        }

        private void updgradeFirmware()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += (object sender, DoWorkEventArgs e) =>
            {
                // 60 polls at 500 ms allow about 30 seconds for the percentage to reach 100.
                var timeout = 60;
                instrument.CustomCommand(filepath, null);
                try
                {
                    // Polling also stops as soon as the connection reports it is not connected.
                    while (instrument.UpgradePercentage < 100 && timeout > 0 && instrument.Connection.IsConnected)
                    {
                        worker.ReportProgress(instrument.UpgradePercentage);
                        System.Threading.Thread.Sleep(500);
                        timeout--;
                    }
                }
                catch (CommunicationException)
                {
                    // A communication failure forces timeout to 0, so the upload is treated as
                    // failed.
                    timeout = 0;
                }
                // Success is judged only by whether polls remained when the loop ended, whichever
                // condition ended it.
                if (timeout != 0)
                {
                    successfulFirmwareUpload = true;
                }
            };
            worker.ProgressChanged += (object sender, ProgressChangedEventArgs e) =>
            {
                prgPercentage.Value = e.ProgressPercentage;
            };
            // BackgroundWorker raises this on the thread that started it, here the UI thread, so
            // controls are touched directly.
            worker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
            {
                if (successfulFirmwareUpload)
                {
                    prgPercentage.Value = 100;
                    txtDescription.Text = "Completed";
                    btnClose.IsEnabled = true;
                }
                else
                {
                    // Closing here runs Window_Closing, which shows the failure warning.
                    Close();
                }
            };
            worker.RunWorkerAsync();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The warning does not cancel the close; the window still shuts afterwards.
            if(!successfulFirmwareUpload)
                System.Windows.Forms.MessageBox.Show("Warning: Firmware update has not been successful. Exiting now will mean no valid firmware will be on the device", LanleLia.Squid.Languages.Language.AnalyzerPlus, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }
}
