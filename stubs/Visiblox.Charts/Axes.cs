// Stand-in for Visiblox.Charts' axes: an axis maps values to positions along the chart. Its Range
// fixes the bounds (without one the data's bounds are used) and its Zoom shows part of them.
using System;
using System.Collections.Generic;
using System.Globalization;
using Visiblox.Charts.Primitives;

namespace Visiblox.Charts
{
    public interface IAxis
    {
        IRange Range { get; set; }

        IRange CreateRange();
    }

    /// <summary>
    /// What the chart needs of any axis, whatever its value type.
    /// </summary>
    internal interface IChartAxis
    {
        Chart Owner { get; set; }

        System.Windows.Visibility Visibility { get; }

        Zoom Zoom { get; set; }

        void BeginRender();

        double ToDouble(object value);

        string Format(double value);

        void GetVisibleBounds(double dataMin, double dataMax, out double min, out double max);
    }

    /// <summary>
    /// The part of an axis' bounds in view: from Offset (a fraction of the bounds) over Scale (a
    /// fraction of the bounds); Offset 0 and Scale 1 is all of it.
    /// </summary>
    public class Zoom
    {
        public Zoom(double offset, double scale)
        {
            Offset = offset;
            Scale = scale;
        }

        public double Offset { get; }

        public double Scale { get; }
    }

    public class LinearAxis : AxisBase<double>
    {
        public override IRange CreateRange()
        {
            return new DoubleRange();
        }

        internal override double ToDouble(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        internal override string Format(double value)
        {
            return value.ToString("G4", CultureInfo.CurrentCulture);
        }
    }

    public class DateTimeAxis : AxisBase<DateTime>
    {
        public override IRange CreateRange()
        {
            return new DateTimeRange();
        }

        internal override double ToDouble(object value)
        {
            return Convert.ToDateTime(value, CultureInfo.InvariantCulture).Ticks;
        }

        internal override string Format(double value)
        {
            return new DateTime((long)value).ToString("t", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Places each distinct value in turn, in the order the chart meets them.
    /// </summary>
    public class CategoryAxis : AxisBase<object>
    {
        private readonly List<object> _categories = new List<object>();

        public override IRange CreateRange()
        {
            return new DoubleRange();
        }

        internal override void BeginRender()
        {
            _categories.Clear();
        }

        internal override double ToDouble(object value)
        {
            int index = _categories.IndexOf(value);
            if (index < 0)
            {
                _categories.Add(value);
                index = _categories.Count - 1;
            }
            return index;
        }

        internal override string Format(double value)
        {
            int index = (int)Math.Round(value);
            return index >= 0 && index < _categories.Count ? Convert.ToString(_categories[index], CultureInfo.CurrentCulture) : string.Empty;
        }
    }
}

namespace Visiblox.Charts.Primitives
{
    using System.Windows;
    using System.Windows.Controls;

    public abstract class AxisBase<T> : Control, IAxis, IChartAxis
    {
        public static readonly DependencyProperty RangeProperty = DependencyProperty.Register(
            nameof(Range), typeof(IRange), typeof(AxisBase<T>), new PropertyMetadata(null, OnAxisChanged));

        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            nameof(Zoom), typeof(Zoom), typeof(AxisBase<T>), new PropertyMetadata(null, OnAxisChanged));

        public IRange Range
        {
            get { return (IRange)GetValue(RangeProperty); }
            set { SetValue(RangeProperty, value); }
        }

        public Zoom Zoom
        {
            get { return (Zoom)GetValue(ZoomProperty); }
            set { SetValue(ZoomProperty, value); }
        }

        /// <summary>
        /// The chart this axis belongs to, drawn again when the axis changes.
        /// </summary>
        private Chart _owner;

        Chart IChartAxis.Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        public abstract IRange CreateRange();

        void IChartAxis.BeginRender()
        {
            BeginRender();
        }

        double IChartAxis.ToDouble(object value)
        {
            return ToDouble(value);
        }

        string IChartAxis.Format(double value)
        {
            return Format(value);
        }

        internal virtual void BeginRender()
        {
        }

        internal abstract double ToDouble(object value);

        internal abstract string Format(double value);

        /// <summary>
        /// The bounds in view: the Range if set, else the data's, narrowed by the Zoom.
        /// </summary>
        void IChartAxis.GetVisibleBounds(double dataMin, double dataMax, out double min, out double max)
        {
            if (Range != null)
            {
                min = ToDouble(Range.Minimum);
                max = ToDouble(Range.Maximum);
            }
            else
            {
                min = dataMin;
                max = dataMax;
            }
            if (!(max > min))
            {
                max = min + 1;
            }
            Zoom zoom = Zoom;
            if (zoom != null && zoom.Scale > 0)
            {
                double span = max - min;
                min += zoom.Offset * span;
                max = min + zoom.Scale * span;
            }
        }

        private static void OnAxisChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AxisBase<T>)d)._owner?.Redraw();
        }
    }
}
