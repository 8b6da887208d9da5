/*
 * Computes a reduced sound level for one measurement by subtracting either a single SNR value or a
 * value derived from high, medium and low ratings. On load it fills localized captions and shows
 * the measurement's LCeq and LAeq, then closes at once if LCeq is not positive. Each Calculate
 * button parses its text boxes and computes a level and the same level plus 4 dB. It colours each
 * result green inside 70 to 84 dB and red outside it. Preview input handlers limit keystrokes in
 * the rating boxes to digits, dots and minus signs.
 */
using System.Windows;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Analyzer
{
    public partial class Calculator : Window
    {
        private GoldfishCore core;
        private GoldfishMeasurement measurement;
        private TextBlock lceq, lceqcopy, laeq, calculatedLvl, calculatedLvlPlus, calculatedHML, calculatedHMLPlus;

        public Calculator(GoldfishCore core, GoldfishMeasurement measurement)
        {
            InitializeComponent();
            this.core = core;
            this.measurement = measurement;
        }

        private void Calculator_Loaded(object sender, RoutedEventArgs e)
        {
            lblSNR.Content = "SNR " + LanleLia.Squid.Languages.Language.Value;
            lblCalculatedLevel.Content = LanleLia.Squid.Languages.Language.CalculatedLevel;
            lblCalculatedLevelPlus.Content = LanleLia.Squid.Languages.Language.CalculatedLevel + " + 4db";
            lblHSEinfo.Content = "(HSE " + LanleLia.Squid.Languages.Language.Recommended + ")";
            lblHSEinfo_Copy.Content = "(HSE " + LanleLia.Squid.Languages.Language.Recommended + ")";
            btnCalculate.Content = LanleLia.Squid.Languages.Language.Calculate;
            btnCalculateHML.Content = LanleLia.Squid.Languages.Language.Calculate;
            Title = LanleLia.Squid.Languages.Language.Calculator;
            
            lceq = tbLCeqValue;
            lceq.Text = measurement.LCeq.ToString() + " dB";
            lceqcopy = tbLCeqCopy;
            lceqcopy.Text = measurement.LCeq.ToString() + " dB";
            laeq = tbLAeq;
            laeq.Text = measurement.LAeq.ToString() + " dB";

            // The check runs after the captions and values are set, so they are filled even when
            // the window then closes; a zero or negative LCeq is treated as unusable.
            if (measurement.LCeq <= 0)
            {
                MessageBox.Show("You cannot use the calculator on this measurement", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            lceq = sender as TextBlock;
            lceqcopy = sender as TextBlock;
            laeq = sender as TextBlock;
            calculatedLvl = sender as TextBlock;
            calculatedLvlPlus = sender as TextBlock;
            calculatedHML = sender as TextBlock;
            calculatedHMLPlus = sender as TextBlock;
        }

        private void btnCalculate_Click(object sender, RoutedEventArgs e)
        {
            SolidColorBrush scb;
            double snr = 0;
            // The keystroke filter still lets through text such as "1.2.3" or "--", which fails
            // here and reaches the warning branch.
            var parsecheck = double.TryParse(txtSNRValue.Text, out snr);
            calculatedLvl = tbCalculatedValue;
            calculatedLvlPlus = tbCalculatedValuePlus;
            if (parsecheck)
            {
                // Example: LCeq 95 and SNR 20 give 75, which lies between 70 and 84 and is shown
                // green; the plus value 79 is also green.
                var c = measurement.LCeq - snr;
                // The "##.##" format rounds to at most two decimals and drops trailing zeros, so
                // 75.456 shows as "75.46" and 75.0 as "75".
                calculatedLvl.Text = c.ToString("##.##") + " dB";
                Color colorRed = Colors.Red;
                Color colorGreen = Colors.LimeGreen;
                // Both bounds count as green: exactly 70 or exactly 84 does not turn red.
                if (c > 84 || c < 70)
                {
                    scb = new SolidColorBrush(colorRed);
                }
                else
                {
                    scb = new SolidColorBrush(colorGreen);
                }
                calculatedLvl.Background = scb;
                // The second result is the same level with 4 dB added, checked against the same 70
                // to 84 band.
                var cp = c + 4;
                calculatedLvlPlus.Text = cp.ToString("##.##") + " dB";
                if (cp > 84 || cp < 70)
                {
                    scb = new SolidColorBrush(colorRed);
                }
                else
                {
                    scb = new SolidColorBrush(colorGreen);
                }
                calculatedLvlPlus.Background = scb;
            }
            else
            {
                // The SNR text box keeps its content here, unlike the HML path, which clears its
                // inputs.
                MessageBox.Show("You have inserted an incorrect SNR value", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                calculatedLvl.Text = "";
                calculatedLvlPlus.Text = "";
                scb = new SolidColorBrush(Colors.Transparent);
                calculatedLvl.Background = scb;
                calculatedLvlPlus.Background = scb;
            }
        }

        private void btnCalculateHML_Click(object sender, RoutedEventArgs e)
        {
            calculatedHML = tbHMLCalculated;
            calculatedHMLPlus = tbHMLCalculatedPlus;
            SolidColorBrush scb;
            
            double high, medium, low;
            var highcheck = double.TryParse(txtHighValue.Text, out high); //High
            var mediumCheck = double.TryParse(txtMediumValue.Text, out medium); //Medium
            var lowCheck = double.TryParse(txtLowValue.Text, out low); //Low

            if (highcheck && mediumCheck && lowCheck)
            {
                double result;
                // The LCeq minus LAeq difference picks the slope: above 2 dB the medium-to-low gap
                // is used, otherwise the high-to-medium gap; at exactly 2 the correction is zero
                // and result equals the medium rating.
                if (measurement.LCeq - measurement.LAeq > 2)
                {
                    // Example: H 30, M 25, L 20, LCeq 92, LAeq 88 give a difference of 4, so
                    // result is 25 - (5/8)*2 = 23.75 and the level shown is 88 - 23.75 = 64.25 dB,
                    // red because it is below 70.
                    result = medium - ((medium - low) / 8 * (measurement.LCeq - measurement.LAeq - 2));
                }
                else
                {
                    // Below a difference of 2 the last factor is negative, so result rises above
                    // the medium rating: difference 1 with H 30 and M 25 gives 25 + 5/4 = 26.25.
                    result = medium - ((high - medium) / 4 * (measurement.LCeq - measurement.LAeq - 2));
                }
                // The level is LAeq minus the derived value, whereas the SNR path starts from
                // LCeq.
                calculatedHML.Text = (measurement.LAeq - result).ToString("##.##") + " dB";
                calculatedHMLPlus.Text = (measurement.LAeq - result + 4).ToString("##.##") + " dB";
                Color colorRed = Colors.Red;
                Color colorGreen = Colors.LimeGreen;
                if (measurement.LAeq - result > 84 || measurement.LAeq - result < 70)
                {
                    scb = new SolidColorBrush(colorRed);
                }
                else
                {
                    scb = new SolidColorBrush(colorGreen);
                }
                calculatedHML.Background = scb;
                if ((measurement.LAeq - result + 4) > 84 || (measurement.LAeq - result + 4) < 70)
                {
                    scb = new SolidColorBrush(colorRed);
                }
                else
                {
                    scb = new SolidColorBrush(colorGreen);
                }
                calculatedHMLPlus.Background = scb;
            }
            else
            {
                // A single failed parse clears all three inputs and both results.
                MessageBox.Show("You have inserted one or more incorrect HML values, please try again", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                calculatedHML.Text = "";
                calculatedHMLPlus.Text = "";
                txtHighValue.Text = "";
                txtMediumValue.Text = "";
                txtLowValue.Text = "";
                scb = new SolidColorBrush(Colors.Transparent);
                calculatedHML.Background = scb;
                calculatedHMLPlus.Background = scb;
            }
        }

        private void previewSNRTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true discards the typed text, so only keystrokes that pass
            // IsValueValid reach the box.
            e.Handled = !IsValueValid(e.Text);
        }

        private static bool IsValueValid(string text)
        {
            // The pattern matches any run of characters other than digits, '.' and '-', so a match
            // means something disallowed was typed; an empty string has no match and is accepted.
            Regex regex = new Regex("[^0-9.-]+");
            regex.IsMatch(text);
            return !regex.IsMatch(text);
        }

        private void previewHMLTextInput(object sender, TextCompositionEventArgs e)
        {
            // Uses the same filter as the SNR box, so the high, medium and low boxes accept the
            // same characters.
            e.Handled = !IsValueValid(e.Text);
        }
    }
}
