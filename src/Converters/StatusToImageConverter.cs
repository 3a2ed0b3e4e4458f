/*
 * Maps a status string to a lowercased image path under ../Resources, e.g. "Active" gives
 * ../Resources/active.png; null, empty or non-string values give null, and converting back is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZenteTia.Converters
{
    public class StatusToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string status = value as string;
            if (string.IsNullOrEmpty(status))
                return null;
            return $@"../Resources/{status.ToLower()}.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
