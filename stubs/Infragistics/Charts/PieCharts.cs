// Stands in for Infragistics.Controls.Charts' XamPieChart and XamDoughnutChart with RingSeries:
// slices sized by each item's value, small items merged into an "Others" slice, labels placed
// inside a slice when they fit and outside otherwise; a pie slice click raises SliceClick.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Infragistics.Controls.Charts
{
    /// <summary>
    /// Only BestFit is defined in this stub, while the library's LabelsPosition also offers other
    /// placements such as None, Center, InsideEnd and OutsideEnd.
    /// </summary>
    public enum LabelsPosition
    {
        BestFit
    }

    public enum OthersCategoryType
    {
        Number,
        Percent
    }

    /// <summary>
    /// This stub's event args carry only the clicked item. The library's SliceClickEventArgs also
    /// reports more about the slice, such as whether it is selected or exploded.
    /// </summary>
    public class SliceClickEventArgs : EventArgs
    {
        internal SliceClickEventArgs(object dataContext)
        {
            DataContext = dataContext;
        }

        /// <summary>
        /// The clicked slice's data item; for the Others slice, the list of merged items.
        /// </summary>
        public object DataContext { get; }
    }

    internal class Slice
    {
        public object DataContext;
        public string Label;
        public double StartAngle;
        public double SweepAngle;
    }

    internal static class PieDrawing
    {
        public static List<Slice> BuildSlices(IEnumerable items, string valuePath, string labelPath, OthersCategoryType othersType, double othersThreshold)
        {
            var entries = (items?.Cast<object>() ?? Enumerable.Empty<object>())
                .Select(item => new { Item = item, Value = MemberPath.GetDouble(item, valuePath) })
                .Where(e => !double.IsNaN(e.Value) && e.Value > 0).ToList();
            var total = entries.Sum(e => e.Value);
            var slices = new List<Slice>();
            if (total <= 0) return slices;
            var others = entries.Where(e => (othersType == OthersCategoryType.Number ? e.Value : e.Value * 100 / total) < othersThreshold).ToList();
            double angle = -90;
            foreach (var entry in entries.Except(others))
            {
                var sweep = entry.Value / total * 360;
                slices.Add(new Slice { DataContext = entry.Item, Label = Convert.ToString(MemberPath.GetValue(entry.Item, labelPath), CultureInfo.CurrentCulture), StartAngle = angle, SweepAngle = sweep });
                angle += sweep;
            }
            if (others.Count > 0)
            {
                slices.Add(new Slice { DataContext = others.Select(e => e.Item).ToList(), Label = "Others", StartAngle = angle, SweepAngle = others.Sum(e => e.Value) / total * 360 });
            }
            return slices;
        }

        public static void Draw(DrawingContext drawingContext, FrameworkElement host, Control textSource, Point center, double outerRadius, double innerRadius,
            IList<Slice> slices, Func<int, Brush> brushOf, double labelExtent)
        {
            var typeface = new Typeface(textSource.FontFamily, textSource.FontStyle, textSource.FontWeight, textSource.FontStretch);
            var dpi = VisualTreeHelper.GetDpi(host).PixelsPerDip;
            for (int i = 0; i < slices.Count; i++)
            {
                drawingContext.DrawGeometry(brushOf(i), new Pen(Brushes.White, 1), SliceGeometry(center, outerRadius, innerRadius, slices[i]));
            }
            foreach (var slice in slices)
            {
                if (string.IsNullOrEmpty(slice.Label)) continue;
                var text = new FormattedText(slice.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, textSource.FontSize,
                    textSource.Foreground ?? Brushes.Black, dpi);
                var middle = (slice.StartAngle + slice.SweepAngle / 2) * Math.PI / 180;
                var midRadius = (outerRadius + innerRadius) / 2;
                var fitsInside = text.Width < slice.SweepAngle * Math.PI / 180 * midRadius && text.Height < outerRadius - innerRadius;
                var radius = fitsInside ? midRadius : outerRadius + labelExtent;
                var anchor = new Point(center.X + radius * Math.Cos(middle), center.Y + radius * Math.Sin(middle));
                var left = fitsInside ? anchor.X - text.Width / 2 : (Math.Cos(middle) >= 0 ? anchor.X : anchor.X - text.Width);
                drawingContext.DrawText(text, new Point(left, anchor.Y - text.Height / 2));
            }
        }

        public static Slice HitTest(IList<Slice> slices, Point center, double outerRadius, double innerRadius, Point point)
        {
            var dx = point.X - center.X;
            var dy = point.Y - center.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance > outerRadius || distance < innerRadius) return null;
            var angle = Math.Atan2(dy, dx) * 180 / Math.PI;
            foreach (var slice in slices)
            {
                var relative = ((angle - slice.StartAngle) % 360 + 360) % 360;
                if (relative <= slice.SweepAngle) return slice;
            }
            return null;
        }

        private static Geometry SliceGeometry(Point center, double outerRadius, double innerRadius, Slice slice)
        {
            if (slice.SweepAngle >= 359.999)
            {
                var ring = new GeometryGroup { FillRule = FillRule.EvenOdd };
                ring.Children.Add(new EllipseGeometry(center, outerRadius, outerRadius));
                if (innerRadius > 0) ring.Children.Add(new EllipseGeometry(center, innerRadius, innerRadius));
                return ring;
            }
            Func<double, double, Point> at = (r, a) => new Point(center.X + r * Math.Cos(a * Math.PI / 180), center.Y + r * Math.Sin(a * Math.PI / 180));
            var end = slice.StartAngle + slice.SweepAngle;
            var large = slice.SweepAngle > 180;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(at(innerRadius, slice.StartAngle), true, true);
                context.LineTo(at(outerRadius, slice.StartAngle), true, false);
                context.ArcTo(at(outerRadius, end), new Size(outerRadius, outerRadius), 0, large, SweepDirection.Clockwise, true, false);
                context.LineTo(at(innerRadius, end), true, false);
                if (innerRadius > 0) context.ArcTo(at(innerRadius, slice.StartAngle), new Size(innerRadius, innerRadius), 0, large, SweepDirection.Counterclockwise, true, false);
            }
            geometry.Freeze();
            return geometry;
        }
    }

    public class XamPieChart : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(XamPieChart),
            new PropertyMetadata(null, (o, e) => ((XamPieChart)o).OnItemsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable)));

        public static readonly DependencyProperty LabelMemberPathProperty = DependencyProperty.Register("LabelMemberPath", typeof(string), typeof(XamPieChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ValueMemberPathProperty = DependencyProperty.Register("ValueMemberPath", typeof(string), typeof(XamPieChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty OthersCategoryThresholdProperty = DependencyProperty.Register("OthersCategoryThreshold", typeof(double), typeof(XamPieChart),
            new FrameworkPropertyMetadata(3.0, FrameworkPropertyMetadataOptions.AffectsRender));

        private const double LabelExtent = 10;
        private readonly BrushCollection _brushes = BrushCollection.CreateDefault();
        private List<Slice> _slices = new List<Slice>();

        public event EventHandler<SliceClickEventArgs> SliceClick;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string LabelMemberPath
        {
            get => (string)GetValue(LabelMemberPathProperty);
            set => SetValue(LabelMemberPathProperty, value);
        }

        public string ValueMemberPath
        {
            get => (string)GetValue(ValueMemberPathProperty);
            set => SetValue(ValueMemberPathProperty, value);
        }

        /// <summary>
        /// Items below this percentage of the total are merged into one "Others" slice.
        /// </summary>
        public double OthersCategoryThreshold
        {
            get => (double)GetValue(OthersCategoryThresholdProperty);
            set => SetValue(OthersCategoryThresholdProperty, value);
        }

        private Point Center => new Point(ActualWidth / 2, ActualHeight / 2);

        private double Radius => Math.Max(0, Math.Min(ActualWidth, ActualHeight) / 2 * 0.7);

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            // The merge rule is fixed to Percent here, because this stub's pie chart has no
            // OthersCategoryType property. The library's XamPieChart exposes that property.
            _slices = PieDrawing.BuildSlices(ItemsSource, ValueMemberPath, LabelMemberPath, OthersCategoryType.Percent, OthersCategoryThreshold);
            PieDrawing.Draw(drawingContext, this, this, Center, Radius, 0, _slices, i => _brushes[i % _brushes.Count], LabelExtent);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var slice = PieDrawing.HitTest(_slices, Center, Radius, 0, e.GetPosition(this));
            if (slice != null) SliceClick?.Invoke(this, new SliceClickEventArgs(slice.DataContext));
        }

        private void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= Items_CollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection) newCollection.CollectionChanged += Items_CollectionChanged;
            InvalidateVisual();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Draws its ring series as concentric rings around a hole; it has no surface interaction.
    /// </summary>
    public class XamDoughnutChart : Control
    {
        /// <summary>
        /// The hole is fixed at 0.4 of the outer radius in this stub. The library's doughnut chart
        /// sets the hole size through its InnerExtent property.
        /// </summary>
        private const double HoleFactor = 0.4;

        public XamDoughnutChart()
        {
            Series = new ObservableCollection<RingSeries>();
            Series.CollectionChanged += (s, e) =>
            {
                foreach (var series in Series) series.Owner = this;
                InvalidateVisual();
            };
        }

        public ObservableCollection<RingSeries> Series { get; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (Series.Count == 0) return;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var outer = Math.Max(0, Math.Min(ActualWidth, ActualHeight) / 2 * Series[0].RadiusFactor);
            var hole = outer * HoleFactor;
            var ringWidth = (outer - hole) / Series.Count;
            for (int j = 0; j < Series.Count; j++)
            {
                var ring = Series[j];
                var slices = PieDrawing.BuildSlices(ring.ItemsSource, ring.ValueMemberPath, ring.LabelMemberPath, ring.OthersCategoryType, ring.OthersCategoryThreshold);
                var brushes = ring.Brushes != null && ring.Brushes.Count > 0 ? ring.Brushes : BrushCollection.CreateDefault();
                drawingContext.PushOpacity(ring.Opacity);
                PieDrawing.Draw(drawingContext, this, ring, center, hole + (j + 1) * ringWidth, hole + j * ringWidth, slices, i => brushes[i % brushes.Count], ring.LabelExtent);
                drawingContext.Pop();
            }
        }
    }

    public class RingSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(RingSeries),
            new PropertyMetadata(null, (o, e) => ((RingSeries)o).OnItemsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable)));

        public static readonly DependencyProperty LabelMemberPathProperty = DependencyProperty.Register("LabelMemberPath", typeof(string), typeof(RingSeries),
            new PropertyMetadata(null, OnRingChanged));

        public static readonly DependencyProperty ValueMemberPathProperty = DependencyProperty.Register("ValueMemberPath", typeof(string), typeof(RingSeries),
            new PropertyMetadata(null, OnRingChanged));

        /// <summary>
        /// The value is stored and triggers a redraw, but drawing never reads it. Labels are
        /// therefore always placed best-fit here, unlike the library, which honours each position.
        /// </summary>
        public static readonly DependencyProperty LabelsPositionProperty = DependencyProperty.Register("LabelsPosition", typeof(LabelsPosition), typeof(RingSeries),
            new PropertyMetadata(LabelsPosition.BestFit, OnRingChanged));

        public static readonly DependencyProperty LabelExtentProperty = DependencyProperty.Register("LabelExtent", typeof(double), typeof(RingSeries),
            new PropertyMetadata(10.0, OnRingChanged));

        public static readonly DependencyProperty OthersCategoryTypeProperty = DependencyProperty.Register("OthersCategoryType", typeof(OthersCategoryType), typeof(RingSeries),
            new PropertyMetadata(OthersCategoryType.Percent, OnRingChanged));

        public static readonly DependencyProperty OthersCategoryThresholdProperty = DependencyProperty.Register("OthersCategoryThreshold", typeof(double), typeof(RingSeries),
            new PropertyMetadata(3.0, OnRingChanged));

        public static readonly DependencyProperty RadiusFactorProperty = DependencyProperty.Register("RadiusFactor", typeof(double), typeof(RingSeries),
            new PropertyMetadata(0.9, OnRingChanged));

        public static readonly DependencyProperty BrushesProperty = DependencyProperty.Register("Brushes", typeof(BrushCollection), typeof(RingSeries),
            new PropertyMetadata(null, OnRingChanged));

        /// <summary>
        /// The value is stored but has no effect, since this stub's doughnut chart takes no mouse
        /// input at all. The library's doughnut chart handles clicks on slices and raises
        /// SliceClick.
        /// </summary>
        public static readonly DependencyProperty IsSurfaceInteractionDisabledProperty = DependencyProperty.Register("IsSurfaceInteractionDisabled", typeof(bool), typeof(RingSeries),
            new PropertyMetadata(false));

        static RingSeries()
        {
            OpacityProperty.OverrideMetadata(typeof(RingSeries), new FrameworkPropertyMetadata(1.0, OnRingChanged));
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string LabelMemberPath
        {
            get => (string)GetValue(LabelMemberPathProperty);
            set => SetValue(LabelMemberPathProperty, value);
        }

        public string ValueMemberPath
        {
            get => (string)GetValue(ValueMemberPathProperty);
            set => SetValue(ValueMemberPathProperty, value);
        }

        /// <summary>
        /// BestFit puts a label inside its slice when it fits, else LabelExtent outside the ring.
        /// </summary>
        public LabelsPosition LabelsPosition
        {
            get => (LabelsPosition)GetValue(LabelsPositionProperty);
            set => SetValue(LabelsPositionProperty, value);
        }

        public double LabelExtent
        {
            get => (double)GetValue(LabelExtentProperty);
            set => SetValue(LabelExtentProperty, value);
        }

        public OthersCategoryType OthersCategoryType
        {
            get => (OthersCategoryType)GetValue(OthersCategoryTypeProperty);
            set => SetValue(OthersCategoryTypeProperty, value);
        }

        /// <summary>
        /// Items below this value (Number) or percentage (Percent) are merged into "Others".
        /// </summary>
        public double OthersCategoryThreshold
        {
            get => (double)GetValue(OthersCategoryThresholdProperty);
            set => SetValue(OthersCategoryThresholdProperty, value);
        }

        /// <summary>
        /// Outer radius as a share of half the chart's smaller side.
        /// </summary>
        public double RadiusFactor
        {
            get => (double)GetValue(RadiusFactorProperty);
            set => SetValue(RadiusFactorProperty, value);
        }

        /// <summary>
        /// Slice brushes, taken in item order.
        /// </summary>
        public BrushCollection Brushes
        {
            get => (BrushCollection)GetValue(BrushesProperty);
            set => SetValue(BrushesProperty, value);
        }

        public bool IsSurfaceInteractionDisabled
        {
            get => (bool)GetValue(IsSurfaceInteractionDisabledProperty);
            set => SetValue(IsSurfaceInteractionDisabledProperty, value);
        }

        internal XamDoughnutChart Owner { get; set; }

        private static void OnRingChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((RingSeries)o).Owner?.InvalidateVisual();
        }

        private void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= Items_CollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection) newCollection.CollectionChanged += Items_CollectionChanged;
            Owner?.InvalidateVisual();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Owner?.InvalidateVisual();
        }
    }
}
