/*
 * Returns true only when the bound value is a non-empty string, so null, "" and any non-string
 * value give false; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZenteTia.Converters
{    
    public class IsStringNullOrEmpty : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
