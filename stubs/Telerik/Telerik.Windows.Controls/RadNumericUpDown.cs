// Stand-in for Telerik UI for WPF: a numeric text box. Enter or leaving the box parses the text, the
// up/down keys step by one; the value is kept within Minimum..Maximum and rounded to
// NumberDecimalDigits.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A <see cref="TextBox"/> that edits a nullable number.
    /// </summary>
    public class RadNumericUpDown : TextBox
    {
        /// <summary>
        /// This stub is a plain text box with no spin buttons, unlike Telerik's RadNumericUpDown,
        /// which shows increase and decrease buttons. Here only the Up and Down keys step the
        /// value.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double?), typeof(RadNumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(double.MinValue, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(RadNumericUpDown), new PropertyMetadata(double.MaxValue, OnRangeChanged));

        public static readonly DependencyProperty NumberDecimalDigitsProperty =
            DependencyProperty.Register("NumberDecimalDigits", typeof(int), typeof(RadNumericUpDown), new PropertyMetadata(-1, OnRangeChanged));

        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(EventHandler<RadRangeBaseValueChangedEventArgs>), typeof(RadNumericUpDown));

        public event EventHandler<RadRangeBaseValueChangedEventArgs> ValueChanged
        {
            add { this.AddHandler(ValueChangedEvent, value); }
            remove { this.RemoveHandler(ValueChangedEvent, value); }
        }

        public double? Value
        {
            get { return (double?)this.GetValue(ValueProperty); }
            set { this.SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)this.GetValue(MinimumProperty); }
            set { this.SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)this.GetValue(MaximumProperty); }
            set { this.SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// Digits after the decimal point; -1 keeps the number as it is.
        /// </summary>
        public int NumberDecimalDigits
        {
            get { return (int)this.GetValue(NumberDecimalDigitsProperty); }
            set { this.SetValue(NumberDecimalDigitsProperty, value); }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            RadNumericUpDown box = (RadNumericUpDown)d;
            double? value = (double?)baseValue;
            if (!value.HasValue)
            {
                return null;
            }
            double v = Math.Max(box.Minimum, Math.Min(box.Maximum, value.Value));
            if (box.NumberDecimalDigits >= 0)
            {
                v = Math.Round(v, box.NumberDecimalDigits);
            }
            return v;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadNumericUpDown box = (RadNumericUpDown)d;
            box.CoerceValue(ValueProperty);
            box.ShowValue();
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadNumericUpDown box = (RadNumericUpDown)d;
            box.ShowValue();
            box.RaiseEvent(new RadRangeBaseValueChangedEventArgs(ValueChangedEvent, box, (double?)e.NewValue));
        }

        private void ShowValue()
        {
            double? value = this.Value;
            string format = this.NumberDecimalDigits >= 0 ? "F" + this.NumberDecimalDigits : "G";
            this.Text = value.HasValue ? value.Value.ToString(format, CultureInfo.CurrentCulture) : string.Empty;
        }

        private void ParseText()
        {
            double parsed;
            if (string.IsNullOrWhiteSpace(this.Text))
            {
                this.Value = null;
            }
            else if (double.TryParse(this.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
            {
                this.Value = parsed;
            }
            this.ShowValue();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            this.ParseText();
            base.OnLostKeyboardFocus(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ParseText();
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                this.ParseText();
                this.Value = (this.Value ?? Math.Max(this.Minimum, 0)) + (e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }

    /// <summary>
    /// The new value of a <see cref="RadNumericUpDown"/>.
    /// </summary>
    public class RadRangeBaseValueChangedEventArgs : RadRoutedEventArgs
    {
        public RadRangeBaseValueChangedEventArgs(RoutedEvent routedEvent, object source, double? newValue)
            : base(routedEvent, source)
        {
            this.NewValue = newValue;
        }

        /// <summary>
        /// Only the new value is carried here. Telerik's RadRangeBaseValueChangedEventArgs also
        /// gives OldValue.
        /// </summary>
        public double? NewValue { get; private set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            EventHandler<RadRangeBaseValueChangedEventArgs> handler = genericHandler as EventHandler<RadRangeBaseValueChangedEventArgs>;
            if (handler != null)
            {
                handler(genericTarget, this);
            }
            else
            {
                base.InvokeEventHandler(genericHandler, genericTarget);
            }
        }
    }
}
