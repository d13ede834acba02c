/*
 * Inverts boolean values for WPF bindings in both directions, so true becomes false and false
 * becomes true; any value that is not a bool, including null, passes through unchanged.
 */
using System;
using System.Windows.Data;

namespace JalreTor.Infrastructure.Converters
{
    public class NotTrueConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
                return !(bool)value;
            else
                return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
                return !(bool)value;
            else
                return value;
        }

        #endregion
    }
}
