// Stands in for the axes of Infragistics.Controls.Charts (Axis, CategoryXAxis,
// CategoryDateTimeXAxis, NumericYAxis, their label settings and label panel): each axis knows its
// data range, maps values to pixels for the series and back (GetUnscaledValue), and shows labels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Infragistics.Controls.Charts
{
    /// <summary>
    /// Infragistics axes have Stroke, StrokeThickness and MajorStroke; this stub has none of them,
    /// so its line is always gray and no gridlines are drawn across the plot.
    /// </summary>
    public abstract class Axis : Control
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(object), typeof(Axis),
            new PropertyMetadata(null, (o, e) => ((Axis)o).OnAxisChanged()));

        public static readonly DependencyProperty LabelSettingsProperty = DependencyProperty.Register("LabelSettings", typeof(AxisLabelSettings), typeof(Axis),
            new PropertyMetadata(null, (o, e) => ((Axis)o).OnLabelSettingsChanged(e.OldValue as AxisLabelSettings, e.NewValue as AxisLabelSettings)));

        public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register("Thickness", typeof(double), typeof(Axis),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsInvertedProperty = DependencyProperty.Register("IsInverted", typeof(bool), typeof(Axis),
            new PropertyMetadata(false, (o, e) => ((Axis)o).OnAxisChanged()));

        protected Axis()
        {
            LabelSettings = new AxisLabelSettings();
        }

        /// <summary>
        /// A format such as "{Key:HH:mm}" (member path and format of the data item), a DataTemplate
        /// whose DataContext is an AxisItemDataContext, or plain text.
        /// </summary>
        public object Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public AxisLabelSettings LabelSettings
        {
            get => (AxisLabelSettings)GetValue(LabelSettingsProperty);
            set => SetValue(LabelSettingsProperty, value);
        }

        /// <summary>
        /// Thickness of the axis line.
        /// </summary>
        public double Thickness
        {
            get => (double)GetValue(ThicknessProperty);
            set => SetValue(ThicknessProperty, value);
        }

        public bool IsInverted
        {
            get => (bool)GetValue(IsInvertedProperty);
            set => SetValue(IsInvertedProperty, value);
        }

        internal XamDataChart Chart { get; set; }

        internal abstract bool IsVertical { get; }

        /// <summary>
        /// Maps a pixel position in the viewport to the axis value there, through the zoom window.
        /// A date-time axis gives DateTime ticks.
        /// </summary>
        public double GetUnscaledValue(double scaledValue, Rect windowRect, Rect viewportRect)
        {
            return GetUnscaledValue(scaledValue, new ScalerParams(windowRect, viewportRect, IsInverted));
        }

        /// <summary>
        /// Only the unscaling direction is public here; Infragistics axes also offer GetScaledValue
        /// with a ScalerParams, while this stub maps values to pixels through the internal Scale,
        /// which works on fractions of the range.
        /// </summary>
        public double GetUnscaledValue(double scaledValue, ScalerParams p)
        {
            double fraction;
            if (IsVertical)
            {
                fraction = 1 - (p.WindowRect.Top + p.WindowRect.Height * (scaledValue - p.ViewportRect.Top) / p.ViewportRect.Height);
            }
            else
            {
                fraction = p.WindowRect.Left + p.WindowRect.Width * (scaledValue - p.ViewportRect.Left) / p.ViewportRect.Width;
            }
            if (p.IsInverted) fraction = 1 - fraction;
            return ValueAt(fraction);
        }

        /// <summary>
        /// The axis value at a fraction of the whole range (0 = start, 1 = end).
        /// </summary>
        internal abstract double ValueAt(double fraction);

        /// <summary>
        /// The pixel position of a fraction of the range in a viewport of the given length.
        /// </summary>
        internal double Scale(double fraction, Rect window, double length)
        {
            if (IsInverted) fraction = 1 - fraction;
            if (IsVertical) return ((1 - fraction) - window.Top) / window.Height * length;
            return (fraction - window.Left) / window.Width * length;
        }

        internal Rect ChartWindow => Chart?.ActualWindowRect ?? new Rect(0, 0, 1, 1);

        internal virtual void Update()
        {
            ResetData();
            InvalidateVisual();
        }

        /// <summary>
        /// Drops what was worked out from the data, so the next use reads it again.
        /// </summary>
        internal abstract void ResetData();

        internal void OnAxisChanged()
        {
            ResetData();
            if (Chart != null) Chart.Refresh();
            else Update();
        }

        private void OnLabelSettingsChanged(AxisLabelSettings oldValue, AxisLabelSettings newValue)
        {
            if (oldValue != null) oldValue.Owner = null;
            if (newValue != null) newValue.Owner = this;
            OnAxisChanged();
        }
    }

    /// <summary>
    /// Only Visibility is supported; Infragistics' AxisLabelSettings also has Angle, Extent,
    /// Location and other layout settings that this stub lacks.
    /// </summary>
    public class AxisLabelSettings : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), typeof(AxisLabelSettings),
            new PropertyMetadata(Visibility.Visible, (o, e) => ((AxisLabelSettings)o).Owner?.OnAxisChanged()));

        public Visibility Visibility
        {
            get => (Visibility)GetValue(VisibilityProperty);
            set => SetValue(VisibilityProperty, value);
        }

        internal Axis Owner { get; set; }
    }

    /// <summary>
    /// The DataContext of a label made from a DataTemplate Label: the data item it stands for.
    /// </summary>
    public class AxisItemDataContext
    {
        internal AxisItemDataContext(object item, Axis axis)
        {
            Item = item;
            Axis = axis;
        }

        public object Item { get; }

        public Axis Axis { get; }
    }

    /// <summary>
    /// Holds the labels of a horizontal axis, each centred on its data position.
    /// </summary>
    public class HorizontalAxisLabelPanel : Panel
    {
        private readonly List<double> _positions = new List<double>();

        internal void ClearLabels()
        {
            Children.Clear();
            _positions.Clear();
        }

        internal void AddLabel(UIElement label, double position)
        {
            Children.Add(label);
            _positions.Add(position);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double height = 0;
            foreach (UIElement child in Children)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                height = Math.Max(height, child.DesiredSize.Height);
            }
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                var width = child.DesiredSize.Width;
                var left = Math.Max(0, Math.Min(finalSize.Width - width, _positions[i] - width / 2));
                child.Arrange(new Rect(left, 0, width, child.DesiredSize.Height));
            }
            return finalSize;
        }
    }

    /// <summary>
    /// Has Gap but no Overlap or label Interval, both of which Infragistics' category axes provide;
    /// here Update thins the labels by the axis width alone.
    /// </summary>
    public abstract class CategoryAxisBase : Axis
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CategoryAxisBase),
            new PropertyMetadata(null, (o, e) => ((CategoryAxisBase)o).OnItemsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable)));

        public static readonly DependencyProperty GapProperty = DependencyProperty.Register("Gap", typeof(double), typeof(CategoryAxisBase),
            new PropertyMetadata(0.2, (o, e) => ((Axis)o).OnAxisChanged()));

        private static readonly Regex LabelFormat = new Regex(@"\{([^{}:]*)(?::([^{}]*))?\}");
        private const double LabelSpacing = 80;

        private readonly HorizontalAxisLabelPanel _labelPanel = new HorizontalAxisLabelPanel();
        private IList<object> _items;

        protected CategoryAxisBase()
        {
            AddVisualChild(_labelPanel);
            SizeChanged += (s, e) => Update();
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Share of each category's slot left empty between columns (0..1).
        /// </summary>
        public double Gap
        {
            get => (double)GetValue(GapProperty);
            set => SetValue(GapProperty, value);
        }

        internal override bool IsVertical => false;

        /// <summary>
        /// The axis' items: its own ItemsSource, else the chart's.
        /// </summary>
        internal IList<object> Items
        {
            get
            {
                if (_items == null)
                {
                    var source = ItemsSource ?? Chart?.ItemsSource;
                    _items = source == null ? new List<object>() : source.Cast<object>().ToList();
                }
                return _items;
            }
        }

        internal override void ResetData()
        {
            _items = null;
        }

        /// <summary>
        /// Where the index-th of count series items sits along the axis (0..1).
        /// </summary>
        internal abstract double FractionOf(object item, int index, int count);

        /// <summary>
        /// The number of category slots, for column widths.
        /// </summary>
        internal int SlotCount(int seriesCount)
        {
            var count = Items.Count;
            return count > 0 ? count : seriesCount;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _labelPanel;

        protected override Size MeasureOverride(Size constraint)
        {
            _labelPanel.Measure(constraint);
            return new Size(0, _labelPanel.DesiredSize.Height + 4);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _labelPanel.Arrange(new Rect(0, 4, arrangeBounds.Width, Math.Max(0, arrangeBounds.Height - 4)));
            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawLine(new Pen(Brushes.Gray, Thickness), new Point(0, 0), new Point(ActualWidth, 0));
        }

        internal override void Update()
        {
            ResetData();
            _labelPanel.ClearLabels();
            _labelPanel.Visibility = LabelSettings?.Visibility ?? Visibility.Visible;
            var items = Items;
            var width = ActualWidth;
            if (_labelPanel.Visibility == Visibility.Visible && items.Count > 0 && width > 0)
            {
                var window = ChartWindow;
                var visible = new List<KeyValuePair<int, double>>();
                for (int i = 0; i < items.Count; i++)
                {
                    var x = Scale(FractionOf(items[i], i, items.Count), window, width);
                    if (x >= 0 && x <= width) visible.Add(new KeyValuePair<int, double>(i, x));
                }
                // About one label fits per 80 pixels: with 20 visible items on a 400-pixel axis,
                // 400 / 80 = 5 labels fit, so step = ceil(20 / 5) = 4 and items 0, 4, 8, 12 and 16
                // are labelled.
                var step = (int)Math.Ceiling(visible.Count / Math.Max(1, width / LabelSpacing));
                foreach (var index in PickLabels(items, visible.Select(v => v.Key).ToList(), Math.Max(1, step)))
                {
                    _labelPanel.AddLabel(CreateLabel(items[index]), visible.First(v => v.Key == index).Value);
                }
            }
            InvalidateMeasure();
            InvalidateVisual();
        }

        /// <summary>
        /// Which of the visible items get a label: every step-th one.
        /// </summary>
        internal virtual IEnumerable<int> PickLabels(IList<object> items, IList<int> visible, int step)
        {
            for (int i = 0; i < visible.Count; i += step)
            {
                yield return visible[i];
            }
        }

        /// <summary>
        /// The item's value for a label member path that it lacks, e.g. "Date" on a date axis.
        /// </summary>
        internal virtual object DefaultLabelValue(object item) => item;

        private UIElement CreateLabel(object item)
        {
            var label = new ContentControl { FontSize = FontSize };
            if (Label is DataTemplate template)
            {
                label.ContentTemplate = template;
                label.Content = new AxisItemDataContext(item, this);
                return label;
            }
            var text = Label as string;
            if (text == null)
            {
                label.Content = Convert.ToString(DefaultLabelValue(item), CultureInfo.CurrentCulture);
                return label;
            }
            label.Content = LabelFormat.Replace(text, m =>
            {
                var path = m.Groups[1].Value.Trim();
                var value = MemberPath.GetValue(item, path) ?? DefaultLabelValue(item);
                var format = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;
                return value is IFormattable formattable && format != null
                    ? formattable.ToString(format, CultureInfo.CurrentCulture)
                    : Convert.ToString(value, CultureInfo.CurrentCulture);
            });
            return label;
        }

        private void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= Items_CollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection) newCollection.CollectionChanged += Items_CollectionChanged;
            OnAxisChanged();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnAxisChanged();
        }
    }

    /// <summary>
    /// One slot per item, in item order.
    /// </summary>
    public class CategoryXAxis : CategoryAxisBase
    {
        internal override double FractionOf(object item, int index, int count)
        {
            return (index + 0.5) / SlotCount(count);
        }

        /// <summary>
        /// The (fractional) item index.
        /// </summary>
        internal override double ValueAt(double fraction)
        {
            return fraction * SlotCount(0) - 0.5;
        }
    }

    /// <summary>
    /// Items placed by their date (DateTimeMemberPath) between the earliest and the latest.
    /// </summary>
    public class CategoryDateTimeXAxis : CategoryAxisBase
    {
        /// <summary>
        /// There is no DisplayType here, so items are always placed in proportion to their dates;
        /// Infragistics' CategoryDateTimeXAxis can also be set to a discrete display that spaces
        /// items evenly.
        /// </summary>
        public static readonly DependencyProperty DateTimeMemberPathProperty = DependencyProperty.Register("DateTimeMemberPath", typeof(string), typeof(CategoryDateTimeXAxis),
            new PropertyMetadata(null, (o, e) => ((Axis)o).OnAxisChanged()));

        public static readonly DependencyProperty IntervalProperty = DependencyProperty.Register("Interval", typeof(TimeSpan), typeof(CategoryDateTimeXAxis),
            new PropertyMetadata(TimeSpan.Zero, (o, e) => ((Axis)o).OnAxisChanged()));

        public string DateTimeMemberPath
        {
            get => (string)GetValue(DateTimeMemberPathProperty);
            set => SetValue(DateTimeMemberPathProperty, value);
        }

        /// <summary>
        /// Least time between two labels; zero spaces labels by width only.
        /// </summary>
        public TimeSpan Interval
        {
            get => (TimeSpan)GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        public static readonly DependencyProperty MinimumValueProperty = DependencyProperty.Register("MinimumValue", typeof(DateTime?), typeof(CategoryDateTimeXAxis),
            new PropertyMetadata(null, (o, e) => ((Axis)o).OnAxisChanged()));

        public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register("MaximumValue", typeof(DateTime?), typeof(CategoryDateTimeXAxis),
            new PropertyMetadata(null, (o, e) => ((Axis)o).OnAxisChanged()));

        /// <summary>
        /// When set, the axis starts here instead of at the earliest date of its items.
        /// </summary>
        public DateTime? MinimumValue
        {
            get => (DateTime?)GetValue(MinimumValueProperty);
            set => SetValue(MinimumValueProperty, value);
        }

        /// <summary>
        /// When set, the axis ends here instead of at the latest date of its items.
        /// </summary>
        public DateTime? MaximumValue
        {
            get => (DateTime?)GetValue(MaximumValueProperty);
            set => SetValue(MaximumValueProperty, value);
        }

        private Tuple<DateTime, DateTime> _range;

        public DateTime ActualMinimumValue => GetRange().Item1;

        public DateTime ActualMaximumValue => GetRange().Item2;

        internal override void ResetData()
        {
            base.ResetData();
            _range = null;
        }

        internal DateTime? GetDate(object item)
        {
            var value = MemberPath.GetValue(item, DateTimeMemberPath);
            return value is DateTime date ? date : (DateTime?)null;
        }

        internal override double FractionOf(object item, int index, int count)
        {
            var date = GetDate(item);
            if (date == null) return double.NaN;
            long min = ActualMinimumValue.Ticks, max = ActualMaximumValue.Ticks;
            return max > min ? (double)(date.Value.Ticks - min) / (max - min) : 0.5;
        }

        internal override double ValueAt(double fraction)
        {
            long min = ActualMinimumValue.Ticks, max = ActualMaximumValue.Ticks;
            return min + fraction * (max - min);
        }

        internal override IEnumerable<int> PickLabels(IList<object> items, IList<int> visible, int step)
        {
            if (Interval <= TimeSpan.Zero) return base.PickLabels(items, visible, step);
            var picked = new List<int>();
            DateTime? last = null;
            foreach (var index in visible)
            {
                var date = GetDate(items[index]);
                if (date == null || (last != null && date.Value - last.Value < Interval)) continue;
                picked.Add(index);
                last = date;
            }
            return picked;
        }

        internal override object DefaultLabelValue(object item)
        {
            return (object)GetDate(item) ?? item;
        }

        private Tuple<DateTime, DateTime> GetRange()
        {
            if (_range == null)
            {
                var dates = Items.Select(GetDate).Where(d => d.HasValue).Select(d => d.Value).DefaultIfEmpty(DateTime.MinValue).ToList();
                _range = Tuple.Create(MinimumValue ?? dates.Min(), MaximumValue ?? dates.Max());
            }
            return _range;
        }
    }

    /// <summary>
    /// A value axis; without MinimumValue/MaximumValue it spans the values of the series that
    /// use it (and zero).
    /// </summary>
    public class NumericYAxis : Axis
    {
        /// <summary>
        /// Lacks the Interval, IsLogarithmic and ReferenceValue properties of Infragistics' numeric
        /// axes, so the scale here is always linear and its ticks are fixed.
        /// </summary>
        public static readonly DependencyProperty MinimumValueProperty = DependencyProperty.Register("MinimumValue", typeof(double), typeof(NumericYAxis),
            new PropertyMetadata(double.NaN, (o, e) => ((Axis)o).OnAxisChanged()));

        public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register("MaximumValue", typeof(double), typeof(NumericYAxis),
            new PropertyMetadata(double.NaN, (o, e) => ((Axis)o).OnAxisChanged()));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(object), typeof(NumericYAxis),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        private const int TickCount = 5;
        private const double LabelWidth = 48;

        private Tuple<double, double> _range;

        public double MinimumValue
        {
            get => (double)GetValue(MinimumValueProperty);
            set => SetValue(MinimumValueProperty, value);
        }

        public double MaximumValue
        {
            get => (double)GetValue(MaximumValueProperty);
            set => SetValue(MaximumValueProperty, value);
        }

        public object Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        internal override bool IsVertical => true;

        internal double FractionOf(double value)
        {
            var range = GetRange();
            return (value - range.Item1) / (range.Item2 - range.Item1);
        }

        internal override double ValueAt(double fraction)
        {
            var range = GetRange();
            return range.Item1 + fraction * (range.Item2 - range.Item1);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(LabelWidth, 0);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var height = ActualHeight;
            var width = ActualWidth;
            drawingContext.DrawLine(new Pen(Brushes.Gray, Thickness), new Point(width, 0), new Point(width, height));
            if (height <= 0) return;
            var window = ChartWindow;
            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Labels sit at six evenly spaced heights and show whatever values fall there, not the
            // round steps Infragistics' numeric axes choose: on a 0..7 range with the full window
            // they read 7, 5.6, 4.2, 2.8, 1.4 and 0.
            for (int i = 0; i <= TickCount; i++)
            {
                var y = height * i / TickCount;
                var value = GetUnscaledValue(y, window, new Rect(0, 0, width, height));
                var text = new FormattedText(value.ToString("#,0.##", CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, FontSize, Foreground ?? Brushes.Black, dpi);
                var top = Math.Max(0, Math.Min(height - text.Height, y - text.Height / 2));
                drawingContext.DrawText(text, new Point(Math.Max(0, width - text.Width - 4), top));
            }
            if (Title != null)
            {
                var title = new FormattedText(Convert.ToString(Title, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, FontSize, Foreground ?? Brushes.Black, dpi);
                drawingContext.PushTransform(new RotateTransform(-90, 0, height / 2));
                drawingContext.DrawText(title, new Point(-title.Width / 2, height / 2));
                drawingContext.Pop();
            }
        }

        internal override void ResetData()
        {
            _range = null;
        }

        private Tuple<double, double> GetRange()
        {
            if (_range != null) return _range;
            double min = MinimumValue, max = MaximumValue;
            if (double.IsNaN(min) || double.IsNaN(max))
            {
                var values = Chart == null
                    ? new List<double>()
                    : Chart.Series.Where(s => s.UsesAxis(this)).SelectMany(s => s.GetValues()).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
                if (double.IsNaN(min)) min = Math.Min(0, values.DefaultIfEmpty(0).Min());
                if (double.IsNaN(max)) max = values.DefaultIfEmpty(min + 1).Max();
            }
            if (max <= min) max = min + 1;
            _range = Tuple.Create(min, max);
            return _range;
        }
    }
}
