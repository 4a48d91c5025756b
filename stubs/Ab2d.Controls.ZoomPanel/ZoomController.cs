// Stand-in for Ab2d.Controls.ZoomPanel's ZoomController: a small tool bar that drives the
// ZoomPanel beside it (the first ZoomPanel among its parent panel's children): zoom in, zoom out,
// show all, and choose between moving and rectangle zoom.
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Ab2d.Controls
{
    public class ZoomController : ToolBar
    {
        public ZoomController()
        {
            Items.Add(CreateButton("+", "Zoom in", panel => panel.ZoomAround(Centre(panel), 1.2)));
            Items.Add(CreateButton("\u2212", "Zoom out", panel => panel.ZoomAround(Centre(panel), 1 / 1.2)));
            Items.Add(CreateButton("\u2610", "Show all", panel => panel.ResetNow()));
            Items.Add(CreateButton("\u2725", "Move", panel => panel.ZoomMode = ZoomPanel.ZoomModeType.Move));
            Items.Add(CreateButton("\u2B1A", "Zoom to a rectangle", panel => panel.ZoomMode = ZoomPanel.ZoomModeType.Rectangle));
        }

        private ZoomPanel TargetPanel
        {
            get { return (Parent as Panel)?.Children.OfType<ZoomPanel>().FirstOrDefault(); }
        }

        private static Point Centre(ZoomPanel panel)
        {
            return new Point(panel.ActualWidth / 2, panel.ActualHeight / 2);
        }

        private Button CreateButton(string text, string toolTip, System.Action<ZoomPanel> action)
        {
            var button = new Button { Content = text, ToolTip = toolTip, MinWidth = 24 };
            button.Click += (s, e) =>
            {
                ZoomPanel panel = TargetPanel;
                if (panel != null)
                {
                    action(panel);
                }
            };
            return button;
        }
    }
}
