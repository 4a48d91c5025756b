using System;
using System.Globalization;
using System.Windows;

namespace quateRo.View
{
    /// <summary>
    /// A window's saved position: "left,top,width,height,state" (invariant culture).
    /// </summary>
    public static class WindowPlacement
    {
        /// <summary>
        /// The window's placement as SetPlacement reads it; a maximized or minimized window gives
        /// its normal bounds.
        /// </summary>
        public static string GetPlacement(Window window)
        {
            var r = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.Width, window.Height)
                : window.RestoreBounds;
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}", r.Left, r.Top, r.Width, r.Height, window.WindowState);
        }

        /// <summary>
        /// Puts the window where the placement says, if it is one and still lies on the screen;
        /// otherwise the window keeps its own position.
        /// </summary>
        public static void SetPlacement(Window window, string placement)
        {
            if (string.IsNullOrEmpty(placement)) return;
            var parts = placement.Split(',');
            if (parts.Length != 5) return;
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var left)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var height)
                || !Enum.TryParse(parts[4], out WindowState state))
            {
                return;
            }

            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (width <= 0 || height <= 0 || !screen.IntersectsWith(new Rect(left, top, width, height))) return;

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
            window.Width = width;
            window.Height = height;
            window.WindowState = state == WindowState.Minimized ? WindowState.Normal : state;
        }
    }
}
