/*
 * WPF value converter that shows a bool as Language.Yes or Language.No. It works one way only,
 * because ConvertBack throws NotSupportedException.
 */
using System;
using System.Windows.Data;

using LanleLia.Squid.Languages;

namespace LanleLia.Goldfish.Client
{
    public class BoolToStringConverter : IValueConverter
    {

        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing accepts only a bool: null throws NullReferenceException, and any other type
            // throws InvalidCastException.
            if (!(bool)value)
            {
                return Language.No;
            }
            else
            {
                return Language.Yes;
            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture) 
        {
            throw new System.NotSupportedException();
        }
    }
}
