/*
 * Turns a bound boolean into a background brush: true gives BlanchedAlmond and false gives White.
 * Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace quateRo.View.Sql
{
    public class ConvertToBrush : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // The cast throws if the bound value is null or not a bool, so bind only boolean
            // properties here.
            bool flag = (bool)value;
            string colorString = "White";
            if (flag)
            {
                colorString = "BlanchedAlmond";
            }
            SolidColorBrush brush = new SolidColorBrush();
            BrushConverter bc = new BrushConverter();
            brush = bc.ConvertFromString(colorString) as SolidColorBrush;
            return brush;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
