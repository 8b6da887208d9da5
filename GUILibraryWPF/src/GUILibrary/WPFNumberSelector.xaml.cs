/*
 * A numeric input built from a slider, a text box and up/down buttons, with the slider holding the
 * value. Setting Value writes to the slider and raises ValueChanged. The slider's change handler
 * writes the value, rounded to Rounding digits, into the text box. The text box's change handler
 * parses that text back into Value, so the text and the value stay in step in both directions.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LanleLia.GUILibrary
{
    /// <summary>
    /// Interaction logic for WPFNumberSelector.xaml
    /// </summary>
    public partial class WPFNumberSelector : UserControl
    {
        /// <summary>
        /// Raised on every assignment through the Value setter, including button presses and parsed
        /// text, even when the value does not change.
        /// </summary>
        public event EventHandler ValueChanged;
        /// <summary>
        /// Number of decimal places shown in the text box. It starts at 2 and is never negative.
        /// </summary>
        private int rounding;

        public WPFNumberSelector()
        {
            InitializeComponent();
            this.rounding = 2;
        }


        #region Properties

        public double Value
        {
            get
            {
                return this.slider.Value;
            }

            set
            {
                try
                {
                    // The slider coerces the value into Minimum..Maximum, so typing 500 with
                    // Maximum 100 stores 100.
                    this.slider.Value = value;
                    InvokeValueChanged();
                }
                catch (NullReferenceException)
                { }
            }
        }

        public double Maximum
        {
            get
            {
                return this.slider.Maximum;
            }
            set
            {

                this.slider.Maximum = value;
            }
        }

        public double Minimum
        {
            get
            {
                return this.slider.Minimum;
            }
            set
            {
                this.slider.Minimum = value;
            }
        }

        public double SmallChange
        {
            get
            {
                return this.slider.SmallChange;
            }
            set
            {
                this.slider.SmallChange = value;
            }
        }

        public double LargeChange
        {
            get
            {
                return this.slider.LargeChange;
            }
            set
            {
                this.slider.LargeChange = value;
                // Ties the tick spacing to the large step, so each tick marks one LargeChange.
                this.slider.TickFrequency = value;

            }
        }

        public int Rounding
        {
            get
            {
                return this.rounding;
            }
            set
            {
                // Negative values are ignored because Math.Round throws for a negative digit
                // count.
                if (value >= 0)
                {
                    this.rounding = value;
                }
            }
        }

        #endregion

        #region Private methods

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // At Minimum the slider clamps the result, so the value stays put but ValueChanged is
            // still raised.
            this.Value -= this.SmallChange;
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            this.Value += this.SmallChange;
        }


        #endregion

        private void txtValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (e.Changes.Count > 0)
                {
                    // Text that cannot be parsed, such as "" or "-", throws FormatException. That
                    // exception is caught, so the previous value is kept while typing.
                    this.Value = Double.Parse(this.txtValue.Text);
                }
            }
            catch (FormatException)
            { }
            catch (OverflowException)
            { }
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // With Rounding 2, a slider value of 3.14159 shows "3.14". This text then goes back
            // through txtValue_TextChanged and sets Value to 3.14.
            this.txtValue.Text = Math.Round(this.slider.Value, this.rounding).ToString();
        }

        private void InvokeValueChanged()
        {
            if (this.ValueChanged != null)
            {
                this.ValueChanged(this, EventArgs.Empty);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
