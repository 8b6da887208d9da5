using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanleLia.GUILibrary
{
    /// <summary>
    /// Marks input fields of a WPF window as invalid: the field gets a red border and the message
    /// as its tooltip, until <see cref="ClearAll"/> gives every marked field its look back.
    /// </summary>
    public class ErrorProvider
    {
        /// <summary>
        /// The local BorderBrush and ToolTip values each marked control had before (UnsetValue
        /// where it had none).
        /// </summary>
        private readonly Dictionary<Control, object[]> marked = new Dictionary<Control, object[]>();

        /// <summary>
        /// Shows the error on the control.
        /// </summary>
        /// <param name="control">The invalid field.</param>
        /// <param name="message">The error, shown as the field's tooltip.</param>
        public void DisplayError(Control control, string message)
        {
            if (!this.marked.ContainsKey(control))
            {
                this.marked.Add(control, new object[]
                {
                    control.ReadLocalValue(Control.BorderBrushProperty),
                    control.ReadLocalValue(FrameworkElement.ToolTipProperty)
                });
            }

            control.BorderBrush = Brushes.Red;
            control.ToolTip = message;
        }

        /// <summary>
        /// Removes every error shown so far.
        /// </summary>
        public void ClearAll()
        {
            foreach (KeyValuePair<Control, object[]> pair in this.marked)
            {
                Restore(pair.Key, Control.BorderBrushProperty, pair.Value[0]);
                Restore(pair.Key, FrameworkElement.ToolTipProperty, pair.Value[1]);
            }

            this.marked.Clear();
        }

        private static void Restore(Control control, DependencyProperty property, object value)
        {
            if (value == DependencyProperty.UnsetValue)
            {
                control.ClearValue(property);
            }
            else
            {
                control.SetValue(property, value);
            }
        }
    }
}
