/*
 * Picks a label format string from the date span visible on a CategoryDateTimeXAxis under the
 * chart's current zoom window. values[0] must be the axis and values[1] the chart. Any exception,
 * such as a missing input or no NumericYAxis, falls back to "{Date:T}".
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Infragistics.Controls.Charts;
using System.Diagnostics;

namespace quateRo.View
{
    public class RectWidthToLabelFormatConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                var xaxis = values[0] as CategoryDateTimeXAxis;
                var chart = values[1] as XamDataChart;

                var availableRect = new Rect(0, 0, xaxis.ActualWidth, chart.Axes.OfType<NumericYAxis>().First().ActualHeight);
                var windowRect = ((XamDataChart)chart).WindowRect;
                // The axis edges, pixel 0 and ActualWidth, are unscaled into tick values.
                var start = xaxis.GetUnscaledValue(0, new ScalerParams(windowRect, availableRect, xaxis.IsInverted));
                var end = xaxis.GetUnscaledValue(xaxis.ActualWidth, new ScalerParams(windowRect, availableRect, xaxis.IsInverted));
                // Ticks outside DateTime's range would make the constructors throw.
                if (end < DateTime.MaxValue.Ticks && start > DateTime.MinValue.Ticks)
                {
                    var startTime = new DateTime((long)start);
                    var endTime = new DateTime((long)end);
                    var t = endTime - startTime;
                    var days = (endTime - startTime).TotalDays;
                    // Examples: a span of 3.5 days gives "{Date:ddd dd}", 1.5 days gives
                    // "{Date:ddd HH:mm}", and 3 hours gives "{Date:HH:mm}".
                    if (days > 2)
                        return "{Date:ddd dd}";
                    if (days >= 1 && days <= 2)
                        return "{Date:ddd HH:mm}";
                    if (t.Days == 0 && t.Hours > 0)
                        return "{Date:HH:mm}";
                    if (t.Days == 0 && t.Hours == 0 && t.Minutes > 5)
                        return "{Date:HH:mm}";
                    if (t.TotalMinutes > 1 && t.TotalMinutes <= 5)
                        return "{Date:mm:ss}";
                    if (t.TotalMinutes == 0)
                        return "{Date:mm:ss}";
                    return "{Date:HH-mm-dd}";
                }
                return "{Date:HH-mm-dd}";
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
            return "{Date:T}";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only source-to-target conversion is supported.
            throw new NotImplementedException();
        }
    }
}
