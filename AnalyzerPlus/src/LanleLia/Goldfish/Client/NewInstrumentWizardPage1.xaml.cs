/*
 * Sets up the welcome page of the new-instrument wizard. It fills in the localized title and two
 * instruction lines. For the Model 41 to 46 instrument types it also swaps in a different
 * thank-you message and logo image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;

namespace LanleLia.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for NewInstrumentWizardPage1.xaml
	/// </summary>
	public partial class NewInstrumentWizardPage1 : Page
	{
		NewInstrumentWizard.NIWizardData data;

       public NewInstrumentWizardPage1(NewInstrumentWizard.NIWizardData data, string instrumentType)
		{
			InitializeComponent();
            this.data = data;
            Title = LanleLia.Squid.Languages.Language.Welcome;
            lblInstructions.Text = LanleLia.Squid.Languages.Language.UseSetupWizardToCustomise;
            lblInstructions2.Text = LanleLia.Squid.Languages.Language.AllSettingsHaveDefaults;

            // Twelve exact, case-sensitive strings are accepted: the underscore and space
            // spellings of models 41 to 46. Any other instrumentType, null included, leaves the
            // page's existing thank-you text and image unchanged.
            if (instrumentType == "Model_41" || instrumentType == "Model_42" || instrumentType == "Model_43" ||
                instrumentType == "Model_44" || instrumentType == "Model_45" || instrumentType == "Model_46" ||
                instrumentType == "Model 41" || instrumentType == "Model 42" || instrumentType == "Model 43" ||
                instrumentType == "Model 44" || instrumentType == "Model 45" || instrumentType == "Model 46")
            {
                    lblThankyou.Text = LanleLia.Squid.Languages.Language.ThankyouNova;
                    imgInstrument.Source = new BitmapImage(new Uri(ImageManager.GetPath("nova_logo")));

            }
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
		}
	}
}
