/*
 * Wizard page for measurement options that reads and writes fields of the NIWizardData object it
 * shares with the other wizard pages. The constructor fills the integrator and storage-rate combo
 * boxes, sets localized texts and hides the controls whose data flags are false. Page_Loaded then
 * selects the entries that match the current data, and the change handlers write each new
 * selection back into data.
 */
using LanleLia.Goldfish.Stream;
using LanleLia.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LanleLia.Goldfish.Client
{
    public partial class NewInstrumentWizardPage4 : Page
    {
        private NewInstrumentWizard.NIWizardData data;

        public NewInstrumentWizardPage4(NewInstrumentWizard.NIWizardData data)
        {
            // Required to initialize variables
            InitializeComponent();
            this.data = data;


            List<string> list = new List<string>(Enum.GetNames(typeof(LanleLia.Goldfish.Stream.QuickSetting)));

            #region Licensing
            // Drops the last QuickSetting name so it is never offered; if data.quickset holds that
            // value, Page_Loaded finds no matching entry and nothing is selected.
            list.RemoveAt(list.Count - 1);
            #endregion
            cmbQuickSetting.ItemsSource = list;

            // The order of these entries is the index mapping that Page_Loaded and
            // cmbTimeHistRate_SelectionChanged both use: index 0 is 2 seconds, stored as 2000,
            // down to index 6, 1/100 second, stored as 10, so storage is the interval in
            // milliseconds. Reordering the entries breaks both methods.
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSeconds, "2"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/2"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/4"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/8"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/16"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/100"));

            this.Title = LanleLia.Squid.Languages.Language.MeasurementOptions;
            lblquick.Text = LanleLia.Squid.Languages.Language.SelectIntegrators;
            label1.Text = LanleLia.Squid.Languages.Language.CustomIntegratorsAvailable;
            lbltimehistrate.Text = LanleLia.Squid.Languages.Language.SelectStorageRate;
            chkVoiceTag.Content = LanleLia.Squid.Languages.Language.EnableVoiceTag;

            #region Licensing
            if (!data.hasIntegrating)
            {
                // Hidden, unlike Collapsed, keeps the controls' layout space, so the page layout
                // stays the same whichever flags are set.
                cmbQuickSetting.Visibility = System.Windows.Visibility.Hidden;
                lblquick.Visibility = System.Windows.Visibility.Hidden;
                label1.Visibility = System.Windows.Visibility.Hidden;
                
            }
            if (!data.hasVoiceTag)
            {
                chkVoiceTag.Visibility = System.Windows.Visibility.Hidden; ;
            }
            if (!data.hasStorage)
            {
                cmbTimeHistRate.Visibility = System.Windows.Visibility.Hidden;
                lbltimehistrate.Visibility = System.Windows.Visibility.Hidden;
            }

            #endregion
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Matches by enum name, the same strings placed in ItemsSource.
            cmbQuickSetting.SelectedItem = data.quickset.ToString();

            // 62.5 is exact in binary, so this equality test matches the 62.5f stored for index 5.
            if (data.storage == 2000)                
                cmbTimeHistRate.SelectedIndex = 0;
            else if (data.storage == 1000)
                cmbTimeHistRate.SelectedIndex = 1;
            else if (data.storage == 500)
                cmbTimeHistRate.SelectedIndex = 2;
            else if (data.storage == 250)
                cmbTimeHistRate.SelectedIndex = 3;
            else if (data.storage == 125)
                cmbTimeHistRate.SelectedIndex = 4;
            else if (data.storage == 62.5)
                cmbTimeHistRate.SelectedIndex = 5;
            else if(data.storage == 10)
                cmbTimeHistRate.SelectedIndex = 6;
            else
            {
                // Any other storage value falls back to the 1 second entry.
                cmbTimeHistRate.SelectedIndex = 1;
            }

            chkVoiceTag.IsChecked = data.voiceTag;
        }

        private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A name that does not parse leaves data.quickset unchanged, because the
                // ArgumentException from Enum.Parse is swallowed.
                data.quickset = (LanleLia.Goldfish.Stream.QuickSetting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.QuickSetting), cmbQuickSetting.SelectedItem.ToString());
            }
            catch (ArgumentException)
            { }
        }

        private void chkVoiceTag_Checked(object sender, RoutedEventArgs e)
        {
            // Copies the check state into the shared data; IsChecked.Value assumes the checkbox is
            // never in its null state.
            data.voiceTag = chkVoiceTag.IsChecked.Value;
        }

        private void cmbTimeHistRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Maps the index back to milliseconds; for example, index 5 (1/16 second) gives 62.5,
            // and an index of -1 from a cleared selection gets the 1000 default.
            if (cmbTimeHistRate.SelectedIndex == 0)
                data.storage = 2000f;
            else if (cmbTimeHistRate.SelectedIndex == 1)
                data.storage = 1000f;
            else if (cmbTimeHistRate.SelectedIndex == 2)
                data.storage = 500f;
            else if (cmbTimeHistRate.SelectedIndex == 3)
                data.storage = 250f;
            else if (cmbTimeHistRate.SelectedIndex == 4)
                data.storage = 125f;
            else if (cmbTimeHistRate.SelectedIndex == 5)
                data.storage = 62.5f;
            else if(cmbTimeHistRate.SelectedIndex == 6)
                data.storage = 10f;
            else
                data.storage = 1000;
        }
    }
}
