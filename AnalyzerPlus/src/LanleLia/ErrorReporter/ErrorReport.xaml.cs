using System;
using System.Windows;
using System.Windows.Threading;

namespace LanleLia.ErrorReporter
{
    /// <summary>
    /// Asks the user whether to send the diagnostics log, with an optional name, e-mail address
    /// and comment, after a crash or when the user reports a problem (Help → Report Error).
    /// </summary>
    public partial class ErrorReport : Window
    {
        private DispatcherTimer sendTimer;

        public ErrorReport()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets the user send the log of the running session.
        /// </summary>
        public static void ReportError()
        {
            ErrorReport report = new ErrorReport();
            report.Owner = Application.Current != null ? Application.Current.MainWindow : null;
            if (report.Owner != null)
            {
                report.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            report.ShowDialog();
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            btnSend.IsEnabled = false;
            btnCancel.IsEnabled = false;
            lblSending.Visibility = Visibility.Visible;
            ErrorLogger.Information("ErrorReport", "User report", txtComment.Text);
            ErrorLogger.UploadLoupeFile(true, txtName.Text, txtEmail.Text, txtComment.Text);

            // The upload runs on a pool thread; the window closes once it is done.
            sendTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            sendTimer.Tick += delegate
            {
                if (!ErrorLogger.SendingErrors)
                {
                    sendTimer.Stop();
                    DialogResult = true;
                }
            };
            sendTimer.Start();
        }
    }
}
