// Stand-in for Xceed.Wpf.Toolkit's BusyIndicator: shows its content, and while IsBusy is true
// covers it with a "Please wait..." overlay and blocks input to it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Here the text is fixed and the overlay appears as soon as IsBusy is true, while the
    /// toolkit's BusyIndicator takes its text from BusyContent and shows the overlay only after its
    /// DisplayAfter delay.
    /// </summary>
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

        private static readonly ControlTemplate OverlayTemplate = CreateTemplate();

        public BusyIndicator()
        {
            Template = OverlayTemplate;
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        private static ControlTemplate CreateTemplate()
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter), "Content");

            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextProperty, "Please wait...");
            text.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetValue(TextBlock.PaddingProperty, new Thickness(16, 8, 16, 8));
            text.SetValue(TextBlock.BackgroundProperty, SystemColors.WindowBrush);

            var overlay = new FrameworkElementFactory(typeof(Grid), "Overlay");
            overlay.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)));
            overlay.SetValue(VisibilityProperty, Visibility.Collapsed);
            overlay.AppendChild(text);

            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(content);
            root.AppendChild(overlay);

            var template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = root };
            var busy = new Trigger { Property = IsBusyProperty, Value = true };
            busy.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, "Overlay"));
            busy.Setters.Add(new Setter(IsEnabledProperty, false, "Content"));
            template.Triggers.Add(busy);
            return template;
        }
    }
}
