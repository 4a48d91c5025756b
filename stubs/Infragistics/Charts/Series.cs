// Stands in for the series of Infragistics.Controls.Charts.XamDataChart (line, area, step area,
// column, point and stacked series, stacked fragments) and for Legend: each series draws its
// items on the plot area through its X and Y axes and the chart's zoom window.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Infragistics.Controls.Charts
{
    /// <summary>
    /// Only None and Circle exist in this stub, unlike the library's MarkerType, which also offers
    /// other shapes such as Square, Triangle and Diamond. Markers here are always drawn as circles
    /// of a fixed 3-pixel radius.
    /// </summary>
    public enum MarkerType
    {
        None,
        Circle
    }

    public abstract class Series : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(Series),
            new PropertyMetadata(null, (o, e) => ((Series)o).OnItemsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable)));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(object), typeof(Series),
            new PropertyMetadata(null, (o, e) => ((Series)o).Legend?.UpdateEntry((Series)o)));

        public static readonly DependencyProperty LegendProperty = DependencyProperty.Register("Legend", typeof(Legend), typeof(Series),
            new PropertyMetadata(null, (o, e) => ((Series)o).OnLegendChanged(e.OldValue as Legend, e.NewValue as Legend)));

        public static readonly DependencyProperty BrushProperty = DependencyProperty.Register("Brush", typeof(Brush), typeof(Series),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (o, e) => ((Series)o).Legend?.UpdateEntry((Series)o)));

        public static readonly DependencyProperty OutlineProperty = DependencyProperty.Register("Outline", typeof(Brush), typeof(Series),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register("Thickness", typeof(double), typeof(Series),
            new FrameworkPropertyMetadata(1.5, FrameworkPropertyMetadataOptions.AffectsRender));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        /// <summary>
        /// The legend that lists this series.
        /// </summary>
        public Legend Legend
        {
            get => (Legend)GetValue(LegendProperty);
            set => SetValue(LegendProperty, value);
        }

        /// <summary>
        /// Fill (or line) brush; when unset the chart's palette gives one.
        /// </summary>
        public Brush Brush
        {
            get => (Brush)GetValue(BrushProperty);
            set => SetValue(BrushProperty, value);
        }

        public Brush Outline
        {
            get => (Brush)GetValue(OutlineProperty);
            set => SetValue(OutlineProperty, value);
        }

        /// <summary>
        /// Line or outline thickness.
        /// </summary>
        public double Thickness
        {
            get => (double)GetValue(ThicknessProperty);
            set => SetValue(ThicknessProperty, value);
        }

        /// <summary>
        /// The chart whose Series holds this series.
        /// </summary>
        public XamDataChart Chart { get; internal set; }

        internal Brush ActualBrush => Brush ?? Chart?.GetPaletteBrush(Math.Max(0, Chart.Series.IndexOf(this))) ?? Brushes.SteelBlue;

        internal IList<object> Items
        {
            get
            {
                var source = ItemsSource ?? Chart?.ItemsSource;
                return source == null ? new List<object>() : source.Cast<object>().ToList();
            }
        }

        /// <summary>
        /// The values this series plots, for axes that size themselves to the data.
        /// </summary>
        internal abstract IEnumerable<double> GetValues();

        internal abstract bool UsesAxis(Axis axis);

        internal void Refresh()
        {
            if (Chart != null) Chart.Refresh();
            else InvalidateVisual();
        }

        private void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= Items_CollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection) newCollection.CollectionChanged += Items_CollectionChanged;
            Refresh();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }

        private void OnLegendChanged(Legend oldValue, Legend newValue)
        {
            oldValue?.RemoveEntry(this);
            newValue?.AddEntry(this);
        }
    }

    /// <summary>
    /// A series over a category (or date-time) X axis and a numeric Y axis. The value of an item
    /// is read from ValueMemberPath, else DisplayMemberPath, else its Value member, else the item.
    /// </summary>
    public abstract class CategorySeries : Series
    {
        public static readonly DependencyProperty ValueMemberPathProperty = DependencyProperty.Register("ValueMemberPath", typeof(string), typeof(CategorySeries),
            new PropertyMetadata(null, (o, e) => ((Series)o).Refresh()));

        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(CategorySeries),
            new PropertyMetadata(null, (o, e) => ((Series)o).Refresh()));

        public static readonly DependencyProperty XAxisProperty = DependencyProperty.Register("XAxis", typeof(CategoryAxisBase), typeof(CategorySeries),
            new PropertyMetadata(null, (o, e) => ((Series)o).Refresh()));

        public static readonly DependencyProperty YAxisProperty = DependencyProperty.Register("YAxis", typeof(NumericYAxis), typeof(CategorySeries),
            new PropertyMetadata(null, (o, e) => ((Series)o).Refresh()));

        public static readonly DependencyProperty MarkerTypeProperty = DependencyProperty.Register("MarkerType", typeof(MarkerType), typeof(CategorySeries),
            new FrameworkPropertyMetadata(MarkerType.None, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MarkerBrushProperty = DependencyProperty.Register("MarkerBrush", typeof(Brush), typeof(CategorySeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MarkerOutlineProperty = DependencyProperty.Register("MarkerOutline", typeof(Brush), typeof(CategorySeries),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MarkerThicknessProperty = DependencyProperty.Register("MarkerThickness", typeof(double), typeof(CategorySeries),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        private const double MarkerRadius = 3;

        public string ValueMemberPath
        {
            get => (string)GetValue(ValueMemberPathProperty);
            set => SetValue(ValueMemberPathProperty, value);
        }

        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        public CategoryAxisBase XAxis
        {
            get => (CategoryAxisBase)GetValue(XAxisProperty);
            set => SetValue(XAxisProperty, value);
        }

        public NumericYAxis YAxis
        {
            get => (NumericYAxis)GetValue(YAxisProperty);
            set => SetValue(YAxisProperty, value);
        }

        public MarkerType MarkerType
        {
            get => (MarkerType)GetValue(MarkerTypeProperty);
            set => SetValue(MarkerTypeProperty, value);
        }

        public Brush MarkerBrush
        {
            get => (Brush)GetValue(MarkerBrushProperty);
            set => SetValue(MarkerBrushProperty, value);
        }

        public Brush MarkerOutline
        {
            get => (Brush)GetValue(MarkerOutlineProperty);
            set => SetValue(MarkerOutlineProperty, value);
        }

        public double MarkerThickness
        {
            get => (double)GetValue(MarkerThicknessProperty);
            set => SetValue(MarkerThicknessProperty, value);
        }

        internal override bool UsesAxis(Axis axis) => XAxis == axis || YAxis == axis;

        internal override IEnumerable<double> GetValues()
        {
            return Items.Select(item => ReadValue(item, ValueMemberPath ?? DisplayMemberPath));
        }

        internal static double ReadValue(object item, string path)
        {
            if (path == null && item != null && item.GetType().GetProperty("Value") != null) path = "Value";
            return MemberPath.GetDouble(item, path);
        }

        /// <summary>
        /// The pixel points of the given values, one per item; NaN where an item has no value.
        /// </summary>
        internal List<Point> ToPoints(IList<object> items, IList<double> values)
        {
            var points = new List<Point>();
            var window = Chart?.ActualWindowRect ?? new Rect(0, 0, 1, 1);
            for (int i = 0; i < items.Count; i++)
            {
                var fraction = XAxis.FractionOf(items[i], i, items.Count);
                if (double.IsNaN(fraction) || double.IsNaN(values[i]))
                {
                    points.Add(new Point(double.NaN, double.NaN));
                    continue;
                }
                points.Add(new Point(XAxis.Scale(fraction, window, ActualWidth), YAxis.Scale(YAxis.FractionOf(values[i]), window, ActualHeight)));
            }
            return points;
        }

        /// <summary>
        /// The pixel row of value zero (or of the axis minimum above zero).
        /// </summary>
        internal double BaselineY()
        {
            var window = Chart?.ActualWindowRect ?? new Rect(0, 0, 1, 1);
            return YAxis.Scale(MathUtil.Clamp(YAxis.FractionOf(0), 0, 1), window, ActualHeight);
        }

        /// <summary>
        /// Width of one column: the category slot less the axis gap.
        /// </summary>
        internal double ColumnWidth(int count)
        {
            var window = Chart?.ActualWindowRect ?? new Rect(0, 0, 1, 1);
            return ActualWidth / window.Width / Math.Max(1, XAxis.SlotCount(count)) * (1 - MathUtil.Clamp(XAxis.Gap, 0, 1));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (XAxis == null || YAxis == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            var items = Items;
            if (items.Count == 0) return;
            RenderSeries(drawingContext, items);
        }

        internal abstract void RenderSeries(DrawingContext drawingContext, IList<object> items);

        /// <summary>
        /// The pixel points of the items' own values.
        /// </summary>
        internal List<Point> ValuePoints(IList<object> items)
        {
            var path = ValueMemberPath ?? DisplayMemberPath;
            return ToPoints(items, items.Select(item => ReadValue(item, path)).ToList());
        }

        internal void DrawLine(DrawingContext drawingContext, IList<Point> points, Pen pen)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                bool started = false;
                foreach (var point in points)
                {
                    if (double.IsNaN(point.X))
                    {
                        started = false;
                        continue;
                    }
                    if (!started) context.BeginFigure(point, false, false);
                    else context.LineTo(point, true, false);
                    started = true;
                }
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// Fills the band between top and bottom points (skipping items without a value).
        /// </summary>
        internal static void DrawBand(DrawingContext drawingContext, IList<Point> top, IList<Point> bottom, Brush fill, Pen pen)
        {
            var valid = Enumerable.Range(0, top.Count).Where(i => !double.IsNaN(top[i].X) && !double.IsNaN(bottom[i].X)).ToList();
            if (valid.Count == 0) return;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(top[valid[0]], true, true);
                foreach (var i in valid.Skip(1)) context.LineTo(top[i], true, false);
                foreach (var i in Enumerable.Reverse(valid)) context.LineTo(bottom[i], false, false);
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(fill, pen, geometry);
        }

        internal static void DrawColumns(DrawingContext drawingContext, IList<Point> top, IList<Point> bottom, double width, Brush fill, Pen pen)
        {
            for (int i = 0; i < top.Count; i++)
            {
                if (double.IsNaN(top[i].X) || double.IsNaN(bottom[i].X)) continue;
                drawingContext.DrawRectangle(fill, pen, new Rect(new Point(top[i].X - width / 2, top[i].Y), new Point(top[i].X + width / 2, bottom[i].Y)));
            }
        }

        internal void DrawMarkers(DrawingContext drawingContext, IList<Point> points, Brush fill, Brush outline)
        {
            var pen = outline == null ? null : new Pen(outline, MarkerThickness);
            foreach (var point in points.Where(p => !double.IsNaN(p.X)))
            {
                drawingContext.DrawEllipse(fill, pen, point, MarkerRadius, MarkerRadius);
            }
        }

        internal List<Point> Baseline(List<Point> points)
        {
            var y = BaselineY();
            return points.Select(p => new Point(p.X, double.IsNaN(p.X) ? double.NaN : y)).ToList();
        }
    }

    public class LineSeries : CategorySeries
    {
        internal override void RenderSeries(DrawingContext drawingContext, IList<object> items)
        {
            var points = ValuePoints(items);
            DrawLine(drawingContext, points, new Pen(ActualBrush, Thickness));
            if (MarkerType != MarkerType.None) DrawMarkers(drawingContext, points, MarkerBrush ?? ActualBrush, MarkerOutline);
        }
    }

    public class AreaSeries : CategorySeries
    {
        internal override void RenderSeries(DrawingContext drawingContext, IList<object> items)
        {
            var points = ValuePoints(items);
            DrawBand(drawingContext, points, Baseline(points), ActualBrush, new Pen(Outline ?? ActualBrush, Thickness));
        }
    }

    public class StepAreaSeries : CategorySeries
    {
        /// <summary>
        /// Each value holds level until the next item.
        /// </summary>
        internal override void RenderSeries(DrawingContext drawingContext, IList<object> items)
        {
            var points = ValuePoints(items);
            var steps = new List<Point>();
            for (int i = 0; i < points.Count; i++)
            {
                if (double.IsNaN(points[i].X)) continue;
                if (steps.Count > 0) steps.Add(new Point(points[i].X, steps[steps.Count - 1].Y));
                steps.Add(points[i]);
            }
            DrawBand(drawingContext, steps, Baseline(steps), ActualBrush, new Pen(Outline ?? ActualBrush, Thickness));
        }
    }

    public class ColumnSeries : CategorySeries
    {
        internal override void RenderSeries(DrawingContext drawingContext, IList<object> items)
        {
            var points = ValuePoints(items);
            var pen = Outline == null ? null : new Pen(Outline, Thickness);
            DrawColumns(drawingContext, points, Baseline(points), ColumnWidth(items.Count), ActualBrush, pen);
        }
    }

    public class PointSeries : CategorySeries
    {
        internal override void RenderSeries(DrawingContext drawingContext, IList<object> items)
        {
            var points = ValuePoints(items);
            DrawMarkers(drawingContext, points, MarkerBrush ?? ActualBrush, MarkerOutline ?? Outline);
        }
    }

    /// <summary>
    /// One layer of a stacked series: its values are stacked on the layers before it.
    /// </summary>
    public class StackedFragmentSeries : Control
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(object), typeof(StackedFragmentSeries),
            new PropertyMetadata(null));

        public static readonly DependencyProperty ValueMemberPathProperty = DependencyProperty.Register("ValueMemberPath", typeof(string), typeof(StackedFragmentSeries),
            new PropertyMetadata(null, (o, e) => ((StackedFragmentSeries)o).Owner?.Refresh()));

        public static readonly DependencyProperty BrushProperty = DependencyProperty.Register("Brush", typeof(Brush), typeof(StackedFragmentSeries),
            new PropertyMetadata(null, (o, e) => ((StackedFragmentSeries)o).Owner?.Refresh()));

        public static readonly DependencyProperty OutlineProperty = DependencyProperty.Register("Outline", typeof(Brush), typeof(StackedFragmentSeries),
            new PropertyMetadata(null, (o, e) => ((StackedFragmentSeries)o).Owner?.Refresh()));

        public object Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string ValueMemberPath
        {
            get => (string)GetValue(ValueMemberPathProperty);
            set => SetValue(ValueMemberPathProperty, value);
        }

        public Brush Brush
        {
            get => (Brush)GetValue(BrushProperty);
            set => SetValue(BrushProperty, value);
        }

        public Brush Outline
        {
            get => (Brush)GetValue(OutlineProperty);
            set => SetValue(OutlineProperty, value);
        }

        internal StackedSeriesBase Owner { get; set; }
    }

    public class StackedSeriesCollection : ObservableCollection<StackedFragmentSeries>
    {
    }

    public abstract class StackedSeriesBase : CategorySeries
    {
        protected StackedSeriesBase()
        {
            Series = new StackedSeriesCollection();
            Series.CollectionChanged += (s, e) =>
            {
                foreach (var fragment in Series) fragment.Owner = this;
                Refresh();
            };
        }

        public StackedSeriesCollection Series { get; }

        /// <summary>
        /// Running totals per item: row k holds the sum of fragments 0..k.
        /// </summary>
        internal List<List<double>> StackedValues(IList<object> items)
        {
            var totals = new List<List<double>>();
            var running = items.Select(i => 0.0).ToList();
            foreach (var fragment in Series)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var value = ReadValue(items[i], fragment.ValueMemberPath);
                    if (!double.IsNaN(value)) running[i] += value;
                }
                totals.Add(running.ToList());
            }
            return totals;
        }

        internal override IEnumerable<double> GetValues()
        {
            var stacked = StackedValues(Items);
            return stacked.Count == 0 ? Enumerable.Empty<double>() : stacked[stacked.Count - 1];
        }

        internal override void RenderSeries(DrawingContext drawingContext, IList<object> items)
        {
            var stacked = StackedValues(items);
            List<Point> below = null;
            for (int k = 0; k < stacked.Count; k++)
            {
                var points = ToPoints(items, stacked[k]);
                var fragment = Series[k];
                var fill = fragment.Brush ?? Chart?.GetPaletteBrush(k) ?? Brushes.SteelBlue;
                DrawFragment(drawingContext, items, points, below ?? Baseline(points), fill, new Pen(fragment.Outline ?? Outline ?? fill, Thickness));
                below = points;
            }
        }

        internal abstract void DrawFragment(DrawingContext drawingContext, IList<object> items, List<Point> top, List<Point> bottom, Brush fill, Pen pen);
    }

    public class StackedAreaSeries : StackedSeriesBase
    {
        internal override void DrawFragment(DrawingContext drawingContext, IList<object> items, List<Point> top, List<Point> bottom, Brush fill, Pen pen)
        {
            DrawBand(drawingContext, top, bottom, fill, pen);
        }
    }

    public class StackedColumnSeries : StackedSeriesBase
    {
        internal override void DrawFragment(DrawingContext drawingContext, IList<object> items, List<Point> top, List<Point> bottom, Brush fill, Pen pen)
        {
            DrawColumns(drawingContext, top, bottom, ColumnWidth(items.Count), fill, pen);
        }
    }

    /// <summary>
    /// Lists the series that name it as their Legend: a swatch of the series brush and its title.
    /// </summary>
    public class Legend : ContentControl
    {
        private readonly StackPanel _entries = new StackPanel();
        private readonly Dictionary<Series, StackPanel> _entryOf = new Dictionary<Series, StackPanel>();

        public Legend()
        {
            Content = _entries;
        }

        internal void AddEntry(Series series)
        {
            if (_entryOf.ContainsKey(series)) return;
            var entry = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
            entry.Children.Add(new Rectangle { Width = 12, Height = 12, Margin = new Thickness(0, 0, 4, 0) });
            entry.Children.Add(new TextBlock());
            _entryOf[series] = entry;
            _entries.Children.Add(entry);
            UpdateEntry(series);
        }

        internal void RemoveEntry(Series series)
        {
            if (!_entryOf.TryGetValue(series, out var entry)) return;
            _entries.Children.Remove(entry);
            _entryOf.Remove(series);
        }

        internal void UpdateEntry(Series series)
        {
            if (!_entryOf.TryGetValue(series, out var entry)) return;
            ((Rectangle)entry.Children[0]).Fill = series.ActualBrush;
            ((TextBlock)entry.Children[1]).Text = Convert.ToString(series.Title, CultureInfo.CurrentCulture);
        }
    }
}
