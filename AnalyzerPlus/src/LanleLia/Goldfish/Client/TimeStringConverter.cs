/*
 * One-way WPF converter that formats a TimeSpan through DisplayHelper.TimeSpanToString.
 * ConvertBack throws, so bindings must not write back through it.
 */
using System;
using System.Windows.Data;

namespace LanleLia.Goldfish.Client
{
    public class TimeStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value throws NullReferenceException when unboxed.
            return DisplayHelper.TimeSpanToString((TimeSpan)value);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
