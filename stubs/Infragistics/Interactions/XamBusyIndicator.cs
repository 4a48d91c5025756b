// Stand-in for Infragistics.Controls.Interactions.XamBusyIndicator (Infragistics): a ContentControl that,
// while IsBusy (after DisplayAfter), covers its content with a progress animation and BusyContent.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace Infragistics.Controls.Interactions
{
    public class XamBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(XamBusyIndicator), new PropertyMetadata(false, OnIsBusyChanged));

        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(
            nameof(BusyContent), typeof(object), typeof(XamBusyIndicator), new PropertyMetadata("Please wait..."));

        public static readonly DependencyProperty BusyContentTemplateProperty = DependencyProperty.Register(
            nameof(BusyContentTemplate), typeof(DataTemplate), typeof(XamBusyIndicator));

        public static readonly DependencyProperty DisplayAfterProperty = DependencyProperty.Register(
            nameof(DisplayAfter), typeof(TimeSpan), typeof(XamBusyIndicator), new PropertyMetadata(TimeSpan.FromMilliseconds(100)));

        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
            nameof(IsIndeterminate), typeof(bool), typeof(XamBusyIndicator), new PropertyMetadata(true));

        public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register(
            nameof(ProgressValue), typeof(double), typeof(XamBusyIndicator), new PropertyMetadata(0.0));

        public static readonly DependencyProperty AnimationProperty = DependencyProperty.Register(
            nameof(Animation), typeof(BusyAnimation), typeof(XamBusyIndicator), new PropertyMetadata(new AzureBusyAnimation()));

        private static readonly DependencyPropertyKey IsIndicatorVisiblePropertyKey = DependencyProperty.RegisterReadOnly(
            "IsIndicatorVisible", typeof(Visibility), typeof(XamBusyIndicator), new PropertyMetadata(Visibility.Collapsed));

        private static readonly DependencyProperty IsIndicatorVisibleProperty = IsIndicatorVisiblePropertyKey.DependencyProperty;

        private DispatcherTimer delay;

        static XamBusyIndicator()
        {
            TemplateProperty.OverrideMetadata(typeof(XamBusyIndicator), new FrameworkPropertyMetadata(CreateTemplate()));
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }

        public DataTemplate BusyContentTemplate
        {
            get { return (DataTemplate)GetValue(BusyContentTemplateProperty); }
            set { SetValue(BusyContentTemplateProperty, value); }
        }

        /// <summary>How long IsBusy must last before the indicator shows.</summary>
        public TimeSpan DisplayAfter
        {
            get { return (TimeSpan)GetValue(DisplayAfterProperty); }
            set { SetValue(DisplayAfterProperty, value); }
        }

        public bool IsIndeterminate
        {
            get { return (bool)GetValue(IsIndeterminateProperty); }
            set { SetValue(IsIndeterminateProperty, value); }
        }

        /// <summary>Progress from 0 to 1, shown when IsIndeterminate is false.</summary>
        public double ProgressValue
        {
            get { return (double)GetValue(ProgressValueProperty); }
            set { SetValue(ProgressValueProperty, value); }
        }

        /// <summary>The progress animation; null shows only the busy content.</summary>
        public BusyAnimation Animation
        {
            get { return (BusyAnimation)GetValue(AnimationProperty); }
            set { SetValue(AnimationProperty, value); }
        }

        private static void OnIsBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var indicator = (XamBusyIndicator)d;
            indicator.delay?.Stop();
            if (!(bool)e.NewValue)
            {
                indicator.SetValue(IsIndicatorVisiblePropertyKey, Visibility.Collapsed);
                return;
            }
            if (indicator.DisplayAfter <= TimeSpan.Zero)
            {
                indicator.SetValue(IsIndicatorVisiblePropertyKey, Visibility.Visible);
                return;
            }
            indicator.delay = new DispatcherTimer { Interval = indicator.DisplayAfter };
            indicator.delay.Tick += (s, a) =>
            {
                indicator.delay.Stop();
                if (indicator.IsBusy)
                {
                    indicator.SetValue(IsIndicatorVisiblePropertyKey, Visibility.Visible);
                }
            };
            indicator.delay.Start();
        }

        private static ControlTemplate CreateTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Grid));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
            content.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentTemplateProperty));
            content.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));
            root.AppendChild(content);

            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)));
            overlay.SetValue(VisibilityProperty, new TemplateBindingExtension(IsIndicatorVisibleProperty));

            var box = new FrameworkElementFactory(typeof(StackPanel));
            box.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            box.SetValue(StackPanel.BackgroundProperty, Brushes.White);

            var progress = new FrameworkElementFactory(typeof(ProgressBar));
            progress.SetValue(WidthProperty, 150.0);
            progress.SetValue(HeightProperty, 12.0);
            progress.SetValue(MarginProperty, new Thickness(8));
            progress.SetValue(ProgressBar.MaximumProperty, 1.0);
            progress.SetValue(ProgressBar.IsIndeterminateProperty, new TemplateBindingExtension(IsIndeterminateProperty));
            progress.SetValue(ProgressBar.ValueProperty, new TemplateBindingExtension(ProgressValueProperty));
            progress.SetBinding(VisibilityProperty, new Binding(nameof(Animation))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new NullToCollapsedConverter()
            });
            box.AppendChild(progress);

            var busyContent = new FrameworkElementFactory(typeof(ContentPresenter));
            busyContent.SetValue(MarginProperty, new Thickness(8, 0, 8, 8));
            busyContent.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busyContent.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BusyContentProperty));
            busyContent.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(BusyContentTemplateProperty));
            box.AppendChild(busyContent);

            overlay.AppendChild(box);
            root.AppendChild(overlay);
            return new ControlTemplate(typeof(XamBusyIndicator)) { VisualTree = root };
        }

        private sealed class NullToCollapsedConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return value == null ? Visibility.Collapsed : Visibility.Visible;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }
    }

    /// <summary>The progress animation of a busy indicator.</summary>
    public abstract class BusyAnimation
    {
    }

    public class AzureBusyAnimation : BusyAnimation
    {
    }
}
