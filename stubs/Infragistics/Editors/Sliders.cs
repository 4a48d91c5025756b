// Stand-in for Infragistics.Controls.Editors.XamNumericRangeSlider and XamSliderNumericThumb (Infragistics):
// a WPF Slider whose thumb reports value changes.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Infragistics.Controls.Editors
{
    [ContentProperty(nameof(Thumbs))]
    public class XamNumericRangeSlider : Slider
    {
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            nameof(MinValue), typeof(double), typeof(XamNumericRangeSlider),
            new PropertyMetadata(0.0, (d, e) => ((Slider)d).Minimum = (double)e.NewValue));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            nameof(MaxValue), typeof(double), typeof(XamNumericRangeSlider),
            new PropertyMetadata(10.0, (d, e) => ((Slider)d).Maximum = (double)e.NewValue));

        public XamNumericRangeSlider()
        {
            Thumbs = new ObservableCollection<XamSliderNumericThumb>();
        }

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public ObservableCollection<XamSliderNumericThumb> Thumbs { get; }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            if (Thumbs.Count > 0)
            {
                // Only the first thumb follows the slider in this stub. Setting a thumb's Value
                // never moves the slider, unlike Infragistics, where every thumb keeps its own
                // value.
                Thumbs[0].Value = newValue;
            }
        }
    }

    public class XamSliderNumericThumb : DependencyObject
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(XamSliderNumericThumb), new PropertyMetadata(0.0, OnValueChanged));

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var thumb = (XamSliderNumericThumb)d;
            thumb.ValueChanged?.Invoke(thumb, new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
        }
    }
}
