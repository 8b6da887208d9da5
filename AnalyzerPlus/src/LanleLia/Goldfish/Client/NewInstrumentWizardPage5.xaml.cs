/*
 * Final wizard page that lets the user enter a description and revise the integrator choice, both
 * written into the NIWizardData shared with the other pages, and then asks the wizard to save and
 * close. Page_Loaded shows the current description and quick setting, so values chosen on earlier
 * pages appear here.
 */
using LanleLia.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LanleLia.Goldfish.Client
{
    public partial class NewInstrumentWizardPage5 : Page
    {
        private NewInstrumentWizard.NIWizardData data;
        private NewInstrumentWizard wizard;

        public NewInstrumentWizardPage5(NewInstrumentWizard.NIWizardData data, NewInstrumentWizard wizard)
        {
            // Required to initialize variables
            InitializeComponent();

            this.data = data;
            this.wizard = wizard;

            List<string> list = new List<string>(Enum.GetNames(typeof(LanleLia.Goldfish.Stream.QuickSetting)));

            #region Licensing
            // Removes the last QuickSetting name, matching the list built on page 4.
            list.RemoveAt(list.Count - 1);
            #endregion
            cmbQuickSetting.ItemsSource = list;

            this.Title = LanleLia.Squid.Languages.Language.Finished;

            lblDescription.Text = LanleLia.Squid.Languages.Language.EnterDescription;
            label2.Text = LanleLia.Squid.Languages.Language.InstrumentSetupComplete;
            btnSave.Content = LanleLia.Squid.Languages.Language.SaveInstrumentClose;

            lblquick.Text = LanleLia.Squid.Languages.Language.SelectIntegrators;
            label1.Text = LanleLia.Squid.Languages.Language.CustomIntegratorsAvailable;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            txtDescription.Text = data.description;
            cmbQuickSetting.SelectedItem = data.quickset.ToString();
        }

        private void txtDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            data.description = txtDescription.Text;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // This page only edits data; the saving and closing happen in the wizard's SaveClose.
            wizard.SaveClose();
        }

        private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // If parsing fails, data.quickset keeps its earlier value.
                data.quickset = (LanleLia.Goldfish.Stream.QuickSetting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.QuickSetting), cmbQuickSetting.SelectedItem.ToString());
            }
            catch (ArgumentException)
            { }
        }
    }
}
