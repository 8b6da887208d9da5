/*
 * Converts a bound value to a Visibility for WPF bindings, showing the element only when the value
 * is a non-empty string.
 */
using System;
using System.Windows.Data;

namespace LanleLia.Goldfish.Client
{
    public class ApprovalStringToVisibility : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string)
            {
                string approval = value as string;
                if (approval != null && approval.Length > 0)
                    return System.Windows.Visibility.Visible;                
            }
            // Null, an empty string and any non-string value all end here; Hidden keeps the
            // element's layout space, unlike Collapsed.
            return System.Windows.Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: any attempt to convert back throws.
            throw new NotSupportedException();
        }

        #endregion
    }
}
