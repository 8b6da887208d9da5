/*
 * Downloads the application's setup executable from the update server into an Updates folder under
 * the user's application data, runs it and ends the current process. The constructor starts
 * Download on a task so the transfer runs off the UI thread. A HEAD request checks the remote file
 * before the full download. Exceptions from either network step are caught on the worker and
 * rethrown inside Dispatcher.Invoke, so they are raised on the window's thread; launching and
 * exiting also run there.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Diagnostics;
using LanleLia.ErrorReporter;
using System.Threading.Tasks;
using LanleLia.Squid.Languages;

namespace Analyzer
{
    public partial class DownloadInstaller : Window
    {
        public DownloadInstaller()
        {
            InitializeComponent();
            Title = LanleLia.Squid.Languages.Language.Downloading;
            Task t = new Task(() => Download());
            t.Start();
        }

        private void Download()
        {
            var urlUpdateCheck = LanleLia.AutoUpdate.UpdateChecker.ServerAddress + "AnalyzerPlusSetup.exe";
            // The installer is saved under a fixed file name, so each download overwrites the
            // previous one.
            var localFileAnalyzerPlusInstaller = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northwind Meters"), "Updates"), "AnalyzerPlusInstaller.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(localFileAnalyzerPlusInstaller));

            try
            {
                //First checking if the file exists
                var request = WebRequest.Create(urlUpdateCheck);
                request.Method = "HEAD";
                var response = request.GetResponse();
                response.Close();
            }
            catch (Exception e)
            {
                Exception exception = e;
                Dispatcher.Invoke(new Action(() => { throw exception; }));
            }

            try
            {
                using (WebClient wbC = new WebClient())
                {
                    wbC.DownloadFile(urlUpdateCheck, localFileAnalyzerPlusInstaller);
                }
            }
            catch (Exception e)
            {
                Exception exception = e;
                Dispatcher.Invoke(new Action(() => { throw exception; }));
            }

            Dispatcher.Invoke(new Action(() =>
            {
                try { Process.Start(localFileAnalyzerPlusInstaller); }
                catch (Exception e) { ErrorLogger.Exception(e); }
                // The process exits with code 0 whether or not the installer started; a failed
                // start is only logged.
                Environment.Exit(0);
            }));
        }
    }
}
