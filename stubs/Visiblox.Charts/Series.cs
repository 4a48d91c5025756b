// Stand-in for Visiblox.Charts' series: one set of data drawn on a chart, as a line (LineSeries)
// or as columns (ColumnSeries).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;

namespace Visiblox.Charts
{
    public abstract class Series : DependencyObject
    {
        public static readonly DependencyProperty DataSeriesProperty = DependencyProperty.Register(
            nameof(DataSeries), typeof(IDataSeries), typeof(Series), new PropertyMetadata(null, OnDataSeriesChanged));

        public IDataSeries DataSeries
        {
            get { return (IDataSeries)GetValue(DataSeriesProperty); }
            set { SetValue(DataSeriesProperty, value); }
        }

        internal Chart Owner { get; set; }

        /// <summary>
        /// Draws the points, already placed in the plot area, in the brush; baseline is the Y of
        /// the value 0 (or the plot's bottom).
        /// </summary>
        internal abstract void Render(DrawingContext drawingContext, IList<Point> points, Brush brush, double baseline);

        private static void OnDataSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (Series)d;
            if (e.OldValue is IDataSeries oldData)
            {
                oldData.CollectionChanged -= series.OnDataChanged;
            }
            if (e.NewValue is IDataSeries newData)
            {
                newData.CollectionChanged += series.OnDataChanged;
            }
            series.Owner?.Redraw();
        }

        private void OnDataChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Owner?.Redraw();
        }
    }

    public class LineSeries : Series
    {
        internal override void Render(DrawingContext drawingContext, IList<Point> points, Brush brush, double baseline)
        {
            if (points.Count == 0)
            {
                return;
            }
            var line = new StreamGeometry();
            using (StreamGeometryContext context = line.Open())
            {
                context.BeginFigure(points[0], false, false);
                for (int i = 1; i < points.Count; i++)
                {
                    context.LineTo(points[i], true, true);
                }
            }
            line.Freeze();
            drawingContext.DrawGeometry(null, new Pen(brush, 1.5), line);
        }
    }

    public class ColumnSeries : Series
    {
        internal override void Render(DrawingContext drawingContext, IList<Point> points, Brush brush, double baseline)
        {
            double width = 8;
            for (int i = 1; i < points.Count; i++)
            {
                width = System.Math.Min(width, System.Math.Abs(points[i].X - points[i - 1].X) * 0.8);
            }
            foreach (Point point in points)
            {
                drawingContext.DrawRectangle(brush, null,
                    new Rect(new Point(point.X - width / 2, point.Y), new Point(point.X + width / 2, baseline)));
            }
        }
    }
}
