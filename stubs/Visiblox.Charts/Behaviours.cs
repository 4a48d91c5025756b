// Stand-in for Visiblox.Charts' behaviours: mouse handling added to a chart. ZoomBehaviour with
// ZoomMode MouseDragAndWheel zooms both axes with the wheel around the pointer and pans them by
// dragging; it sets the axes' Zoom, so axes bound to them follow.
using System;
using System.Windows;
using System.Windows.Input;

namespace Visiblox.Charts
{
    public enum ZoomMode
    {
        MouseDragAndWheel
    }

    public abstract class BehaviourBase
    {
        internal abstract void Attach(Chart chart);

        internal abstract void Detach(Chart chart);
    }

    public class ZoomBehaviour : BehaviourBase
    {
        private const double WheelZoomFactor = 1.25;
        private Point? _dragLast;

        public ZoomMode ZoomMode { get; set; }

        internal override void Attach(Chart chart)
        {
            chart.MouseWheel += OnMouseWheel;
            chart.MouseLeftButtonDown += OnMouseLeftButtonDown;
            chart.MouseMove += OnMouseMove;
            chart.MouseLeftButtonUp += OnMouseLeftButtonUp;
        }

        internal override void Detach(Chart chart)
        {
            chart.MouseWheel -= OnMouseWheel;
            chart.MouseLeftButtonDown -= OnMouseLeftButtonDown;
            chart.MouseMove -= OnMouseMove;
            chart.MouseLeftButtonUp -= OnMouseLeftButtonUp;
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var chart = (Chart)sender;
            Rect plot = chart.PlotArea;
            Point position = e.GetPosition(chart);
            double factor = e.Delta > 0 ? 1 / WheelZoomFactor : WheelZoomFactor;
            double atX = (position.X - plot.Left) / plot.Width;
            double atY = (plot.Bottom - position.Y) / plot.Height;
            chart.SetAxisZoom(chart.XAxis, z => ZoomAt(z, atX, factor));
            chart.SetAxisZoom(chart.YAxis, z => ZoomAt(z, atY, factor));
            e.Handled = true;
        }

        private static Zoom ZoomAt(Zoom zoom, double at, double factor)
        {
            at = Math.Max(0, Math.Min(1, at));
            double scale = Math.Min(1, zoom.Scale * factor);
            double offset = zoom.Offset + at * (zoom.Scale - scale);
            return Clamp(offset, scale);
        }

        private static Zoom Clamp(double offset, double scale)
        {
            return new Zoom(Math.Max(0, Math.Min(1 - scale, offset)), scale);
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var chart = (Chart)sender;
            if (chart.CaptureMouse())
            {
                _dragLast = e.GetPosition(chart);
                e.Handled = true;
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragLast.HasValue)
            {
                return;
            }
            var chart = (Chart)sender;
            Rect plot = chart.PlotArea;
            Point position = e.GetPosition(chart);
            double dx = (position.X - _dragLast.Value.X) / plot.Width;
            double dy = (position.Y - _dragLast.Value.Y) / plot.Height;
            chart.SetAxisZoom(chart.XAxis, z => Clamp(z.Offset - dx * z.Scale, z.Scale));
            chart.SetAxisZoom(chart.YAxis, z => Clamp(z.Offset + dy * z.Scale, z.Scale));
            _dragLast = position;
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragLast.HasValue)
            {
                _dragLast = null;
                ((Chart)sender).ReleaseMouseCapture();
            }
        }
    }
}
