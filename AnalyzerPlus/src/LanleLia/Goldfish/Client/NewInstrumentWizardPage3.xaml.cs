/*
 * Drives the interface options page, mapping its controls onto the shared wizard data: screen
 * brightness, idle dim time and two colour levels. Page_Loaded copies the stored values into the
 * controls, and after that each slider, text box, checkbox and list handler writes its control's
 * value back. Brightness is stored one higher than the slider shows, with 0 reserved for automatic
 * brightness. Dim time is stored in seconds for four fixed choices, and the two level sliders are
 * pushed against each other so the first level does not stay above the second.
 */
using System.Windows;
using System.Windows.Controls;
using LanleLia.Squid.Languages;

namespace LanleLia.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for NewInstrumentWizardPage3.xaml
	/// </summary>
	public partial class NewInstrumentWizardPage3 : Page
	{
		NewInstrumentWizard.NIWizardData data;

		public NewInstrumentWizardPage3(NewInstrumentWizard.NIWizardData data)
		{
			InitializeComponent();

			this.data = data;

            // Entries correspond, in order, to 60, 300 and 600 seconds and 0 for never, as mapped
            // in Page_Loaded and lstDimTime_SelectionChanged.
            lstDimTime.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinute, "1"));
            lstDimTime.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "5"));
            lstDimTime.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "10"));
            lstDimTime.Items.Add(LanleLia.Squid.Languages.Language.Never);

            this.Title = LanleLia.Squid.Languages.Language.InterfaceOptions;
            label7.Text = LanleLia.Squid.Languages.Language.ChooseLowerColourLevel;
            label1.Text = LanleLia.Squid.Languages.Language.ChooseUpperColourLevel;
            chkAutoBright.Content = LanleLia.Squid.Languages.Language.UseAutoBrightness;
            label2.Text = LanleLia.Squid.Languages.Language.SelectBrightness;
            lblDim.Text = LanleLia.Squid.Languages.Language.DimScreenIfIdle;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
            // A stored 0 means automatic brightness, and the slider is then parked at 6 for
            // display. Otherwise the slider shows one less than the stored value; for example, a
            // stored 5 shows as 4.
            if (data.screenBrightness == 0)
            {
                chkAutoBright.IsChecked = true;
                sldBrightness.Value = 6;
            }
            else
            {
                chkAutoBright.IsChecked = false;
                sldBrightness.Value = data.screenBrightness - 1;
            }

            // Any stored dim time other than 60, 300, 600 or 0 is shown as 5 minutes (index 1).
            if (data.screenDim == 60)
            {
                lstDimTime.SelectedIndex = 0;
            }
            else if (data.screenDim == 300)
            {
                lstDimTime.SelectedIndex = 1;
            }
            else if (data.screenDim == 600)
            {
                lstDimTime.SelectedIndex = 2;
            }
            else if (data.screenDim == 0)
            {
                lstDimTime.SelectedIndex = 3;
            }
            else
            {
                lstDimTime.SelectedIndex = 1;
            }

            // Setting these raises the level handlers, which fill the text boxes and move the
            // other slider if level1 is above level2.
            sldLevel1.Value = data.level1;
            sldLevel2.Value = data.level2;
		}

		private void chkAutoBright_Checked(object sender, RoutedEventArgs e)
		{
            // Reads IsChecked, so it handles both states. Unchecking stores the slider value plus
            // one; for example, slider 3 gives 4.
            sldBrightness.IsEnabled = !chkAutoBright.IsChecked.Value;
            txtBrightness.IsEnabled = !chkAutoBright.IsChecked.Value;

            if (chkAutoBright.IsChecked.Value)
            {
                data.screenBrightness = 0;
            }
            else
            {
                data.screenBrightness = (int)sldBrightness.Value + 1;
            }
		}

		private void lstDimTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
            // Any other index, including -1 when nothing is selected, stores the 300-second value.
            if (lstDimTime.SelectedIndex == 0)
            {
                data.screenDim = 60;
            }
            else if (lstDimTime.SelectedIndex == 1)
            {
                data.screenDim = 300;
            }
            else if (lstDimTime.SelectedIndex == 2)
            {
                data.screenDim = 600;
            }
            else if (lstDimTime.SelectedIndex == 3)
            {
                data.screenDim = 0;
            }
            else
            {
                data.screenDim = 300;
            }
		}

		private void sldBrightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
            // The catch absorbs a null reference if this runs before data or the other controls
            // are assigned, as can happen while InitializeComponent runs before the constructor
            // sets data. While automatic brightness is on, slider moves leave the stored 0 alone.
            try
            {
                if (!chkAutoBright.IsChecked.Value)
                {
                    data.screenBrightness = (int)sldBrightness.Value + 1;

                    txtBrightness.Text = (data.screenBrightness - 1).ToString();
                }
            }
            catch (System.NullReferenceException) { }
		}

		private void txtBrightness_TextChanged(object sender, TextChangedEventArgs e)
		{
		    try
            {
                if (!chkAutoBright.IsChecked.Value)
                {
                    try
                    {
                        // Text that is not an integer, or that overflows, leaves the stored value
                        // unchanged. The slider is then reset to that stored value minus one.
                        data.screenBrightness = int.Parse(txtBrightness.Text) + 1;
                    }
                    catch (System.FormatException) { }
                    catch (System.OverflowException) { }
                    sldBrightness.Value = data.screenBrightness - 1;
                }
            }
            catch (System.NullReferenceException) { }
        }

		private void sldLevel1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
            try
            {
                // For example, with level2 at 40 and this slider at 55, level1 becomes 55. Slider
                // two is then moved to 55, and its handler raises level2 to 55.
                data.level1 = (int)sldLevel1.Value;

                if (data.level1 > data.level2)
                {
                    sldLevel2.Value = data.level1;
                }
                txtAction1.Text = data.level1.ToString();
            }
            catch (System.NullReferenceException) { }
		}

		private void txtAction1_TextChanged(object sender, TextChangedEventArgs e)
		{
            try
            {            
                try
                {
                    // Unparsable text keeps the previous level1. Moving the slider can then apply
                    // the ordering rule through sldLevel1_ValueChanged.
                    data.level1 = int.Parse(txtAction1.Text);
                }
                catch (System.FormatException) { }
                catch (System.OverflowException) { }
                sldLevel1.Value = data.level1;
            }
            catch (System.NullReferenceException) { }
        }

		private void sldLevel2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
            try
            {
                // Mirrors sldLevel1_ValueChanged: lowering level2 below level1 drags slider one
                // down with it.
                data.level2 = (int)sldLevel2.Value;

                if (data.level1 > data.level2)
                {
                    sldLevel1.Value = data.level2;
                }
                txtAction2.Text = data.level2.ToString();
            }
            catch (System.NullReferenceException) { }
		}

		private void txtAction2_TextChanged(object sender, TextChangedEventArgs e)
		{
            try
            {            
                try
                {
                    // Unparsable text keeps the previous level2, and the slider is reset to it.
                    data.level2 = int.Parse(txtAction2.Text);
                }
                catch (System.FormatException) { }
                catch (System.OverflowException) { }
                sldLevel2.Value = data.level2;
            }
            catch (System.NullReferenceException) { }
        }
	}
}
