/*
 * Turns a country code into a lowercased image path under ../Resources, e.g. "KR" becomes
 * ../Resources/kr.png; null, empty or non-string values give null, and converting back is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZenteTia.Converters
{
    public class CountryCodeToFlagConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string country_code = value as string;
            if (string.IsNullOrEmpty(country_code))
                return null;
            return $@"../Resources/{country_code.ToLower()}.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
