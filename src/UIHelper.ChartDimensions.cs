using System.Diagnostics;
using System.Windows;

namespace quateRo
{
    public static partial class UIHelper
    {
        /// <summary>
        /// The chart's laid-out size, or null while it has none yet (not measured, or collapsed).
        /// The name only labels the debug output.
        /// </summary>
        public static Size? GetChartDimensions(FrameworkElement chart, string name)
        {
            if (chart == null || chart.ActualWidth <= 0 || chart.ActualHeight <= 0)
            {
                return null;
            }
            Debug.WriteLineIf(Inspector.InspectCharts, name + " chart: " + chart.ActualWidth + " x " + chart.ActualHeight);
            return new Size(chart.ActualWidth, chart.ActualHeight);
        }
    }

    /// <summary>
    /// Switches for diagnostic output: chart layout traces are written while a debugger is attached.
    /// </summary>
    public static class Inspector
    {
        public static bool InspectCharts => Debugger.IsAttached;
    }
}
