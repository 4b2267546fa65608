/*
 * Maps a bool binding to opacity: true gives 1.0, anything else 0.5; converting back is
 * unsupported.
 */
using System;
using System.Windows.Data;


namespace TelraNor
{
        public class BoolToOpacityConverter : IValueConverter
    {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
            // A null or non-bool value falls through to the dimmed 0.5.
            if (value is bool boolValue) 
                return boolValue ? 1.0 : 0.5;
            return 0.5;
        }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
            throw new NotSupportedException();
        }
    }
}
