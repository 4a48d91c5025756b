// Stand-in for Visiblox.Charts' Chart: draws its series against an X axis (a DateTimeAxis unless
// set) and a Y axis (a LinearAxis unless set), with the bounds and a middle value labelled on each
// axis, and draws again whenever a series, its data or an axis changes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Visiblox.Charts
{
    public class Chart : Control
    {
        private const double LeftMargin = 52;
        private const double BottomMargin = 20;
        private const double EdgeMargin = 6;

        private static readonly Brush[] Palette =
        {
            Brushes.SteelBlue, Brushes.DarkOrange, Brushes.SeaGreen, Brushes.Crimson, Brushes.MediumPurple, Brushes.SaddleBrown
        };

        private IAxis _xAxis;
        private IAxis _yAxis;
        private BehaviourBase _behaviour;

        public Chart()
        {
            Background = Brushes.Transparent;
            Series = new ObservableCollection<Series>();
            Series.CollectionChanged += OnSeriesChanged;
            XAxis = new DateTimeAxis();
            YAxis = new LinearAxis();
        }

        public ObservableCollection<Series> Series { get; }

        public IAxis XAxis
        {
            get { return _xAxis; }
            set { SetAxis(ref _xAxis, value); }
        }

        public IAxis YAxis
        {
            get { return _yAxis; }
            set { SetAxis(ref _yAxis, value); }
        }

        public BehaviourBase Behaviour
        {
            get { return _behaviour; }
            set
            {
                _behaviour?.Detach(this);
                _behaviour = value;
                _behaviour?.Attach(this);
            }
        }

        internal Rect PlotArea
        {
            get
            {
                return new Rect(LeftMargin, EdgeMargin,
                    Math.Max(1, ActualWidth - LeftMargin - EdgeMargin), Math.Max(1, ActualHeight - BottomMargin - EdgeMargin));
            }
        }

        internal void SetAxisZoom(IAxis axis, Func<Zoom, Zoom> change)
        {
            if (axis is IChartAxis chartAxis)
            {
                chartAxis.Zoom = change(chartAxis.Zoom ?? new Zoom(0, 1));
            }
        }

        internal void Redraw()
        {
            if (Dispatcher.CheckAccess())
            {
                InvalidateVisual();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
            }
        }

        private void SetAxis(ref IAxis field, IAxis value)
        {
            if (field is IChartAxis oldAxis)
            {
                oldAxis.Owner = null;
            }
            field = value;
            if (field is IChartAxis newAxis)
            {
                newAxis.Owner = this;
            }
            Redraw();
        }

        private void OnSeriesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (Series series in e.OldItems)
                {
                    series.Owner = null;
                }
            }
            if (e.NewItems != null)
            {
                foreach (Series series in e.NewItems)
                {
                    series.Owner = this;
                }
            }
            Redraw();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (Background != null)
            {
                drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
            }
            var xAxis = _xAxis as IChartAxis;
            var yAxis = _yAxis as IChartAxis;
            if (xAxis == null || yAxis == null || ActualWidth <= LeftMargin || ActualHeight <= BottomMargin)
            {
                return;
            }

            xAxis.BeginRender();
            yAxis.BeginRender();
            var values = new List<List<Point>>();
            double xMin = double.MaxValue, xMax = double.MinValue, yMin = 0, yMax = double.MinValue;
            foreach (Series series in Series)
            {
                var seriesValues = new List<Point>();
                if (series.DataSeries != null)
                {
                    foreach (IDataPoint point in series.DataSeries.Points)
                    {
                        if (point.X == null || point.Y == null)
                        {
                            continue;
                        }
                        var value = new Point(xAxis.ToDouble(point.X), yAxis.ToDouble(point.Y));
                        seriesValues.Add(value);
                        xMin = Math.Min(xMin, value.X);
                        xMax = Math.Max(xMax, value.X);
                        yMin = Math.Min(yMin, value.Y);
                        yMax = Math.Max(yMax, value.Y);
                    }
                }
                values.Add(seriesValues);
            }
            if (xMin > xMax)
            {
                xMin = xMax = 0;
            }
            if (yMax < yMin)
            {
                yMax = yMin;
            }
            xAxis.GetVisibleBounds(xMin, xMax, out double xFrom, out double xTo);
            yAxis.GetVisibleBounds(yMin, yMax, out double yFrom, out double yTo);

            Rect plot = PlotArea;
            var axisPen = new Pen(Foreground ?? Brushes.Gray, 1);
            drawingContext.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);
            drawingContext.DrawLine(axisPen, plot.BottomLeft, plot.TopLeft);
            if (xAxis.Visibility == Visibility.Visible)
            {
                DrawLabel(drawingContext, xAxis.Format(xFrom), new Point(plot.Left, plot.Bottom + 2), 0);
                DrawLabel(drawingContext, xAxis.Format((xFrom + xTo) / 2), new Point(plot.Left + plot.Width / 2, plot.Bottom + 2), 0.5);
                DrawLabel(drawingContext, xAxis.Format(xTo), new Point(plot.Right, plot.Bottom + 2), 1);
            }
            if (yAxis.Visibility == Visibility.Visible)
            {
                DrawLabel(drawingContext, yAxis.Format(yTo), new Point(plot.Left - 3, plot.Top), 1);
                DrawLabel(drawingContext, yAxis.Format((yFrom + yTo) / 2), new Point(plot.Left - 3, plot.Top + plot.Height / 2 - 6), 1);
                DrawLabel(drawingContext, yAxis.Format(yFrom), new Point(plot.Left - 3, plot.Bottom - 12), 1);
            }

            double baseline = plot.Bottom - (Math.Max(yFrom, Math.Min(yTo, 0)) - yFrom) / (yTo - yFrom) * plot.Height;
            drawingContext.PushClip(new RectangleGeometry(plot));
            for (int i = 0; i < values.Count; i++)
            {
                var points = new List<Point>(values[i].Count);
                foreach (Point value in values[i])
                {
                    points.Add(new Point(plot.Left + (value.X - xFrom) / (xTo - xFrom) * plot.Width,
                        plot.Bottom - (value.Y - yFrom) / (yTo - yFrom) * plot.Height));
                }
                Series[i].Render(drawingContext, points, Palette[i % Palette.Length], baseline);
            }
            drawingContext.Pop();
        }

        /// <summary>
        /// Draws text with its top at the point, aligned by 0 (left) to 1 (right) of its width.
        /// </summary>
        private void DrawLabel(DrawingContext drawingContext, string text, Point at, double align)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), 10, Foreground ?? Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(formatted, new Point(at.X - formatted.Width * align, at.Y));
        }
    }
}
