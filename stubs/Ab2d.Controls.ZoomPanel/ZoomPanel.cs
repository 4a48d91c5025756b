// Stand-in for Ab2d.Controls.ZoomPanel's ZoomPanel: shows its content at its natural size, zoomed
// and panned. The mouse wheel zooms around the pointer; dragging pans (ZoomMode Move) or zooms
// into the dragged rectangle (ZoomMode Rectangle). Viewbox is the part of the content in view, in
// content-relative units ((0,0,1,1) is all of it, fitted into the panel); with IsViewboxLimited
// the view stays inside the content.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Ab2d.Controls
{
    public class ZoomPanel : Panel
    {
        public enum ZoomModeType
        {
            Move,
            Rectangle
        }

        public static readonly DependencyProperty ZoomModeProperty = DependencyProperty.Register(
            nameof(ZoomMode), typeof(ZoomModeType), typeof(ZoomPanel),
            new FrameworkPropertyMetadata(ZoomModeType.Move, FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty IsViewboxLimitedProperty = DependencyProperty.Register(
            nameof(IsViewboxLimited), typeof(bool), typeof(ZoomPanel),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsArrange));

        private const double WheelZoomFactor = 1.2;

        private readonly MatrixTransform _transform = new MatrixTransform();
        private Rect? _pendingViewbox = new Rect(0, 0, 1, 1);
        private Point? _dragStart;
        private Point _dragCurrent;
        private RectangleAdorner _rectangleAdorner;

        public ZoomPanel()
        {
            Background = Brushes.Transparent;
            ClipToBounds = true;
        }

        public ZoomModeType ZoomMode
        {
            get { return (ZoomModeType)GetValue(ZoomModeProperty); }
            set { SetValue(ZoomModeProperty, value); }
        }

        public bool IsViewboxLimited
        {
            get { return (bool)GetValue(IsViewboxLimitedProperty); }
            set { SetValue(IsViewboxLimitedProperty, value); }
        }

        public Rect Viewbox
        {
            get
            {
                if (_pendingViewbox.HasValue)
                {
                    return _pendingViewbox.Value;
                }
                Size content = ContentSize;
                Matrix m = _transform.Matrix;
                if (content.Width <= 0 || content.Height <= 0 || m.M11 <= 0)
                {
                    return new Rect(0, 0, 1, 1);
                }
                return new Rect(-m.OffsetX / m.M11 / content.Width, -m.OffsetY / m.M22 / content.Height,
                    ActualWidth / m.M11 / content.Width, ActualHeight / m.M22 / content.Height);
            }
            set
            {
                _pendingViewbox = value;
                InvalidateArrange();
            }
        }

        /// <summary>
        /// Shows the whole content again.
        /// </summary>
        public void ResetNow()
        {
            Viewbox = new Rect(0, 0, 1, 1);
        }

        internal void ZoomAround(Point center, double factor)
        {
            Matrix m = _transform.Matrix;
            m.ScaleAt(factor, factor, center.X, center.Y);
            SetMatrix(m);
        }

        private Size ContentSize
        {
            get
            {
                var size = new Size();
                foreach (UIElement child in InternalChildren)
                {
                    size.Width = Math.Max(size.Width, child.DesiredSize.Width);
                    size.Height = Math.Max(size.Height, child.DesiredSize.Height);
                }
                return size;
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            Size content = ContentSize;
            return new Size(double.IsInfinity(availableSize.Width) ? content.Width : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? content.Height : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(new Rect(child.DesiredSize));
                child.RenderTransform = _transform;
            }
            Size content = ContentSize;
            if (_pendingViewbox.HasValue && content.Width > 0 && content.Height > 0 && finalSize.Width > 0 && finalSize.Height > 0)
            {
                Rect box = _pendingViewbox.Value;
                _pendingViewbox = null;
                double scale = Math.Min(finalSize.Width / (box.Width * content.Width), finalSize.Height / (box.Height * content.Height));
                _transform.Matrix = new Matrix(scale, 0, 0, scale, -box.X * content.Width * scale, -box.Y * content.Height * scale);
            }
            SetMatrix(_transform.Matrix, finalSize);
            return finalSize;
        }

        private void SetMatrix(Matrix m)
        {
            SetMatrix(m, RenderSize);
        }

        /// <summary>
        /// With IsViewboxLimited the content can't shrink below fitting the panel and its edges
        /// can't move inside the panel's edges.
        /// </summary>
        private void SetMatrix(Matrix m, Size panel)
        {
            Size content = ContentSize;
            if (IsViewboxLimited && content.Width > 0 && content.Height > 0)
            {
                double fit = Math.Min(panel.Width / content.Width, panel.Height / content.Height);
                if (m.M11 < fit)
                {
                    m = new Matrix(fit, 0, 0, fit, m.OffsetX, m.OffsetY);
                }
                m.OffsetX = Clamp(m.OffsetX, panel.Width - content.Width * m.M11);
                m.OffsetY = Clamp(m.OffsetY, panel.Height - content.Height * m.M22);
            }
            _transform.Matrix = m;
        }

        private static double Clamp(double offset, double lowest)
        {
            return lowest >= 0 ? lowest / 2 : Math.Max(lowest, Math.Min(0, offset));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            ZoomAround(e.GetPosition(this), Math.Pow(WheelZoomFactor, e.Delta / 120.0));
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (CaptureMouse())
            {
                _dragStart = _dragCurrent = e.GetPosition(this);
                if (ZoomMode == ZoomModeType.Rectangle && AdornerLayer.GetAdornerLayer(this) is AdornerLayer layer)
                {
                    _rectangleAdorner = new RectangleAdorner(this);
                    layer.Add(_rectangleAdorner);
                }
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragStart.HasValue)
            {
                return;
            }
            Point position = e.GetPosition(this);
            if (ZoomMode == ZoomModeType.Move)
            {
                Matrix m = _transform.Matrix;
                m.Translate(position.X - _dragCurrent.X, position.Y - _dragCurrent.Y);
                SetMatrix(m);
            }
            _dragCurrent = position;
            _rectangleAdorner?.Show(new Rect(_dragStart.Value, _dragCurrent));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_dragStart.HasValue)
            {
                return;
            }
            var dragged = new Rect(_dragStart.Value, e.GetPosition(this));
            _dragStart = null;
            ReleaseMouseCapture();
            if (_rectangleAdorner != null)
            {
                AdornerLayer.GetAdornerLayer(this)?.Remove(_rectangleAdorner);
                _rectangleAdorner = null;
            }
            if (ZoomMode == ZoomModeType.Rectangle && dragged.Width > 2 && dragged.Height > 2)
            {
                double factor = Math.Min(RenderSize.Width / dragged.Width, RenderSize.Height / dragged.Height);
                Matrix m = _transform.Matrix;
                m.Translate(-dragged.X, -dragged.Y);
                m.Scale(factor, factor);
                SetMatrix(m);
            }
            e.Handled = true;
        }

        private sealed class RectangleAdorner : Adorner
        {
            private static readonly Pen Outline = new Pen(Brushes.DodgerBlue, 1);
            private static readonly Brush Fill = new SolidColorBrush(Color.FromArgb(0x30, 0x1E, 0x90, 0xFF));
            private Rect _rect;

            public RectangleAdorner(UIElement element) : base(element)
            {
                IsHitTestVisible = false;
            }

            public void Show(Rect rect)
            {
                _rect = rect;
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                drawingContext.DrawRectangle(Fill, Outline, _rect);
            }
        }
    }
}
