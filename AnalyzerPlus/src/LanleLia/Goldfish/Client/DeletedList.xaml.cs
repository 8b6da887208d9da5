/*
 * Lists measurements marked as deleted and lets the user restore selected ones or permanently
 * remove all of them. Window_Loaded copies the core's deleted measurements into a local list bound
 * to lstMeasurements. Restoring passes each selected item to core.DeleteMeasurement with false and
 * drops it from that list. The restored flag links this window back to the main window: on
 * closing, it triggers one refresh of the main window's measurement lists if restore was clicked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;

using LanleLia.Goldfish.Data;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for DeletedList.xaml
    /// </summary>
    public partial class DeletedList : Window
    {
        private GoldfishCore core;
        private Main mainWindow;
        private List<GoldfishMeasurement> measurements;
        /// <summary>
        /// Set by any click on restore, even with nothing selected, and read only when the window
        /// closes.
        /// </summary>
        private bool restored;

        public DeletedList(GoldfishCore core, Main mainWindow)
        {
            InitializeComponent();
            this.core = core;
            this.mainWindow = mainWindow;
            restored = false;

            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = LanleLia.Squid.Languages.Language.DeletedMeasurements;

            lstMeasurements.Columns[0].Header = LanleLia.Squid.Languages.Language.Date;
            lstMeasurements.Columns[1].Header = LanleLia.Squid.Languages.Language.Name;
            lstMeasurements.Columns[2].Header = LanleLia.Squid.Languages.Language.Duration;
            lstMeasurements.Columns[3].Header = LanleLia.Squid.Languages.Language.Instrument;
            button1.Content = LanleLia.Squid.Languages.Language.RestoreSelected;
            button2.Content = LanleLia.Squid.Languages.Language.Close;
            button3.Content = LanleLia.Squid.Languages.Language.DeleteAllMeasurements;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Copied into a List so restored items can be removed locally without asking the core
            // again.
            measurements = new List<GoldfishMeasurement>(core.GetDeletedMeasurements());

            lstMeasurements.ItemsSource = measurements;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // OnSourceInitialized is the first point at which the window's native handle exists.
            GlassHelper.ExtendGlassFrame(this, new Thickness(10, 10, 10,    50));
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            //restore
            restored = true;
            foreach (GoldfishMeasurement m in lstMeasurements.SelectedItems)
            {
                core.DeleteMeasurement(m, false);
                measurements.Remove(m);
            }
            // measurements is a plain List, which raises no change events, so the control is
            // rebound once after the loop.
            lstMeasurements.Rebind();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (restored)
            {
                // Refreshing once here, instead of after each restore, updates the main window
                // only when a restore was attempted.
                mainWindow.RefreshMeasurementLists();
            }
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            // Button2 as the default makes No the preselected answer, so pressing Enter does not
            // delete.
            DialogResult dr = System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.DeleteMeasurementsWarning, LanleLia.Squid.Languages.Language.Delete,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

            // Deleting all does not set restored, so closing afterwards causes no main-window
            // refresh.
            if (dr == System.Windows.Forms.DialogResult.Yes)
            {
                LanleLia.Squid.Database.DBConnection connection = core.MainDatabase;
                try
                {
                    connection.Open();

                    LanleLia.Squid.Database.DBCommand com = new LanleLia.Squid.Database.DBCommand();
                    // Removes from the database every measurement whose Deleted column is TRUE,
                    // not only the rows shown. A DBException is swallowed and the list is reloaded
                    // anyway.
                    com.CommandText = "DELETE FROM Measurement WHERE Deleted = TRUE";

                    connection.Execute(com);
                }
                catch (LanleLia.Squid.Database.DBException)
                { }
                finally
                {
                    connection.Close();
                    connection.Dispose();
                }
                // Reloaded from the core rather than cleared, so if the delete failed the view
                // still shows the surviving rows.
                measurements = new List<GoldfishMeasurement>(core.GetDeletedMeasurements());
                lstMeasurements.ItemsSource = measurements;
                lstMeasurements.Rebind();
            }
        }
    }
}
