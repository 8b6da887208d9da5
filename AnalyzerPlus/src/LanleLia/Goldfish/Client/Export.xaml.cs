/*
 * Window that lets the user review a list of measurements and export them to an .apmf file. The
 * user can add rows by drag-and-drop and remove them with Delete. Clicking Export asks for a file
 * name, packs the settings into a Hashtable for an MTP2File exporter, and calls SetupExport and
 * then DoExport with Finish as the callback. A one-second timer then copies the exporter's Status
 * and Progress onto the UI thread. When Finish runs, it closes the window, and closing stops the
 * timer.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using Telerik.Windows.Controls;
using LanleLia.Squid;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;
using LanleLia.Squid.Database;
using LanleLia.Data.ImportExport;
using LanleLia.Goldfish.Data;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for Export.xaml
    /// </summary>
    public partial class Export : Window
    {
        private GoldfishCore core;
        /// <summary>
        /// Copied from the constructor's array, so adding or removing rows never changes the
        /// caller's array.
        /// </summary>
        private List<GoldfishMeasurement> measurements;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why timer_Elapsed
        /// goes through the Dispatcher before touching controls.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Null until btnExport_Click runs; Update reads it, but the timer is only started after it
        /// is assigned.
        /// </summary>
        private IDataExport export;

        public Export(GoldfishCore core, GoldfishMeasurement[] measurements)
        {
            this.InitializeComponent();

            this.core = core;
            this.measurements = new List<GoldfishMeasurement>(measurements);

            timer = new Timer();
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // 1000 ms gives one status refresh per second; the timer is not started until an
            // export begins.
            timer.Interval = 1000f;

            // This binds the constructor's array parameter, not the field list; the drop and
            // delete handlers later rebind to the field list.
            lstMeasurements.ItemsSource = measurements;

            // Set the language for the GUI
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            Title = LanleLia.Squid.Languages.Language.Export;
            btnClose.Content = LanleLia.Squid.Languages.Language.Close;
            btnExport.Content = LanleLia.Squid.Languages.Language.Export;
            grpOptions.Header = LanleLia.Squid.Languages.Language.ExportOptions;
            chkOrgs.Content = LanleLia.Squid.Languages.Language.IncludePeoplePlacesProjects;
            chkAudio.Content = LanleLia.Squid.Languages.Language.IncludeAudio;

            // Localize the MeasurementGridView
            lstMeasurements.Columns[0].Header = LanleLia.Squid.Languages.Language.Time;
            // The column indices assume the XAML grid defines at least eight columns in this
            // order.
            lstMeasurements.Columns[1].Header = LanleLia.Squid.Languages.Language.Name;
            lstMeasurements.Columns[2].Header = LanleLia.Squid.Languages.Language.Type;
            lstMeasurements.Columns[3].Header = LanleLia.Squid.Languages.Language.Instrument;
            lstMeasurements.Columns[4].Header = LanleLia.Squid.Languages.Language.Group;
            lstMeasurements.Columns[5].Header = LanleLia.Squid.Languages.Language.Place;
            lstMeasurements.Columns[6].Header = LanleLia.Squid.Languages.Language.Person;
            lstMeasurements.Columns[7].Header = LanleLia.Squid.Languages.Language.Project;
        }
	
		private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // A fresh exporter for each export; the button is disabled once one starts, so this
            // field is not replaced while the timer polls it.
            export = new MTP2File();
            
            System.Windows.Forms.SaveFileDialog saveFile = new System.Windows.Forms.SaveFileDialog();
            saveFile.DefaultExt = "apmf";
            saveFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            saveFile.OverwritePrompt = true;
            saveFile.FileName = LanleLia.Squid.Languages.Language.Export;
            saveFile.Filter = "AnalyzerPlus Measurement Files|*.apmf";

            System.Windows.Forms.DialogResult res = saveFile.ShowDialog();

            // Cancelling the dialog leaves the window unchanged and the timer stopped.
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                proStatus.Visibility = Visibility.Visible;
                viewStatus.Visibility = Visibility.Visible;

                // These keys are what SetupExport receives; the two IsChecked values are nullable
                // bools, boxed as they are.
                System.Collections.Hashtable exp = new System.Collections.Hashtable();
                exp.Add("Database", core.MainDatabaseReadOnly);
                exp.Add("Measurements", measurements.ToArray());
                exp.Add("FileName", saveFile.FileName);
                exp.Add("IncludeOrg", chkOrgs.IsChecked);
                exp.Add("IncludeAudio", chkAudio.IsChecked);
                exp.Add("AudioPath",core.AudioPath);
                
                // SetupExport must come before DoExport, which is handed Finish to call when the
                // export ends.
                export.SetupExport(exp);                
                export.DoExport(new ImportExportCallback(Finish));
                btnExport.IsEnabled = false;
                timer.Start();
            }            
        }

        /// <summary>
        /// Occurs when operations done by the exporter finishes.
        /// </summary>
        private void Finish()
        {
            // Dispatcher.Invoke runs Close on the UI thread whatever thread calls Finish; closing
            // raises Window_Closing, which stops the timer.
            this.Dispatcher.Invoke(new CloseDelegate(Close));
        }

        delegate void CloseDelegate();

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Invoke blocks this timer thread until Update has run on the UI thread.
            this.Dispatcher.Invoke(new UpdateDelegate(Update));
        }

        private void Update()
        {
            lblStatus.Text = export.Status;
            proStatus.Value = export.Progress;
        }

        delegate void UpdateDelegate();

        private void Window_Closing(object sender, CancelEventArgs e)
        {           
            // Stops polling so Update never runs against a closed window.
            timer.Stop();
        }

        private void lstMeasurements_Drop(object sender, DragEventArgs e)
        {
            // GetData returns null when the dropped data has no list of measurements; that case
            // and an empty list are ignored.
            List<GoldfishMeasurement> addedMeasurements = (List<GoldfishMeasurement>)e.Data.GetData(typeof(List<GoldfishMeasurement>));
            if (addedMeasurements == null || addedMeasurements.Count <= 0)
                return;

            // Duplicates are not filtered, so dropping a measurement that is already listed shows
            // it twice.
            measurements.AddRange(addedMeasurements);

            lstMeasurements.ItemsSource = measurements;
            // List<T> raises no change notifications, so Rebind makes the grid re-read the list.
            lstMeasurements.Rebind();
            e.Handled=true;
        }

        private void lstMeasurements_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Delete && lstMeasurements.SelectedItem != null)
            {
                // Only the single selected item is removed, and only its first occurrence in the
                // list.
                measurements.Remove((GoldfishMeasurement)lstMeasurements.SelectedItem);
                lstMeasurements.ItemsSource = measurements;
                lstMeasurements.Rebind();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
