/*
 * Previews and then imports measurements from a file through an MTP2File importer. The constructor
 * localizes the controls and passes the database, file name and audio path to the importer. On
 * load, a BackgroundWorker reads the preview list into the measurements field. When it completes,
 * the list is bound to the grid and Import is enabled. Import starts the import with Finish as its
 * callback, and a one-second timer polls the importer's status and progress until the window
 * closes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Media;
using System.Drawing;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using System.Threading;
using Telerik.Windows.Controls;
using LanleLia.Squid;
using LanleLia.Squid.Resources;
using LanleLia.Squid.Languages;
using System.Windows;
using LanleLia.Data.ImportExport;
using LanleLia.Goldfish.Data;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Documents;


namespace LanleLia.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for Import.xaml
	/// </summary>
	public partial class Import : Window
	{
		private GoldfishCore core;
		private System.Timers.Timer timer;
		private IDataImport import;
		private List<MeasurementPreview> measurements;

        public Import(GoldfishCore core, String filename)
		{
			InitializeComponent();
            this.core = core;
            timer = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so timer_Elapsed must
            // marshal to the Dispatcher before touching controls.
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Interval = 1000;

            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = LanleLia.Squid.Languages.Language.Import;
            
            btnClose.Content = LanleLia.Squid.Languages.Language.Close;
            btnImport.Content = LanleLia.Squid.Languages.Language.Import;
            lstMeasurements.Columns[0].Header = LanleLia.Squid.Languages.Language.Time;
            lstMeasurements.Columns[1].Header = LanleLia.Squid.Languages.Language.Duration;
            lstMeasurements.Columns[2].Header = LanleLia.Squid.Languages.Language.Name;
            lstMeasurements.Columns[3].Header = LanleLia.Squid.Languages.Language.Instrument;

			import = new MTP2File();
			// Settings are handed to SetupImport as string-keyed entries.
			System.Collections.Hashtable data = new System.Collections.Hashtable();
			data.Add("Database", core.MainDatabase);
			data.Add("FileName", filename);
			data.Add("AudioPath", core.AudioPath);
			import.SetupImport(data);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.RunWorkerAsync();

            proStatus.IsIndeterminate = true;
            lblStatus.Text = LanleLia.Squid.Languages.Language.Loading;
            proStatus.Visibility = Visibility.Visible;
            viewStatus.Visibility = Visibility.Visible;

            // Import stays disabled until bw_RunWorkerCompleted has filled the list.
            btnImport.IsEnabled = false;
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker was started from the UI thread, so this handler runs there and can bind
            // the field written by bw_DoWork.
            lstMeasurements.ItemsSource = measurements;
            
            proStatus.Visibility = Visibility.Collapsed;
            viewStatus.Visibility = Visibility.Collapsed;
            proStatus.IsIndeterminate = false;
            lblStatus.Text = "";

            btnImport.IsEnabled = true;
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread and only assigns the field, touching no controls.
            measurements = ((MTP2File)import).ReadPreviewInfo();
        }

		private void btnImport_Click(object sender, RoutedEventArgs e)
		{
			import.DoImport(new ImportExportCallback(Finish));
			// Once an import starts, this window never re-enables the button.
			btnImport.IsEnabled = false;
			proStatus.Visibility = Visibility.Visible;
			viewStatus.Visibility = Visibility.Visible;
			// Polling starts only here, so Update refreshes Status and Progress once every second
			// after the import begins.
			timer.Start();
		}

		private void Finish()
		{
			// Finish is the import callback and may run off the UI thread, so Close is marshalled
			// through the Dispatcher.
			this.Dispatcher.Invoke(new CloseDelegate(Close));
		}
		
		private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Dispatcher.Invoke(new UpdateDelegate(Update));
        }

        private void Update()
        {
            lblStatus.Text = import.Status;
            proStatus.Value = import.Progress;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops polling so that no further Update calls are dispatched to a closing window.
            timer.Stop();
        }
        
        /// <summary>
        /// Parameterless delegates wrap Close and Update for Dispatcher.Invoke.
        /// </summary>
        private delegate void CloseDelegate();
		private delegate void UpdateDelegate();
	}
}
