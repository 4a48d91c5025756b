// Stand-in for MahApps.Metro's MetroAnimatedSingleRowTabControl: a tab control whose tab headers
// stay on one row (or column, for TabStripPlacement Left/Right) and scroll instead of wrapping.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroAnimatedSingleRowTabControl : TabControl
    {
        private static readonly ControlTemplate SingleRowTemplate = CreateTemplate();

        public MetroAnimatedSingleRowTabControl()
        {
            Template = SingleRowTemplate;
        }

        private static ControlTemplate CreateTemplate()
        {
            var headers = new FrameworkElementFactory(typeof(StackPanel), "HeaderPanel");
            headers.SetValue(Panel.IsItemsHostProperty, true);
            headers.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var scroller = new FrameworkElementFactory(typeof(ScrollViewer), "HeaderScroller");
            scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scroller.SetValue(DockPanel.DockProperty, new TemplateBindingExtension(TabStripPlacementProperty));
            scroller.AppendChild(headers);

            // This stub shows the selected tab's content in a plain ContentPresenter with no
            // transition. MahApps' animated tab control animates the content when the selected tab
            // changes.
            var content = new FrameworkElementFactory(typeof(ContentPresenter), "PART_SelectedContentHost");
            content.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
            content.SetValue(MarginProperty, new TemplateBindingExtension(PaddingProperty));

            var root = new FrameworkElementFactory(typeof(DockPanel));
            root.SetValue(BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            root.AppendChild(scroller);
            root.AppendChild(content);

            var template = new ControlTemplate(typeof(MetroAnimatedSingleRowTabControl)) { VisualTree = root };
            foreach (var side in new[] { Dock.Left, Dock.Right })
            {
                var vertical = new Trigger { Property = TabStripPlacementProperty, Value = side };
                vertical.Setters.Add(new Setter(StackPanel.OrientationProperty, Orientation.Vertical, "HeaderPanel"));
                vertical.Setters.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, "HeaderScroller"));
                vertical.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto, "HeaderScroller"));
                template.Triggers.Add(vertical);
            }
            return template;
        }
    }
}
