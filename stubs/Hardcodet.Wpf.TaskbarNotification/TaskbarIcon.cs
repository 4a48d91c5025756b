// Stand-in for Hardcodet.Wpf.TaskbarNotification's TaskbarIcon, as far as its custom balloons go:
// ShowCustomBalloon shows a control in a popup at the bottom right of the work area and raises
// BalloonShowing on it; the balloon finds its icon through ParentTaskbarIcon. On timeout or
// CloseBalloon, BalloonClosing is raised on the balloon; if no handler marks it handled the popup
// closes at once, otherwise the balloon closes its popup itself.
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        public static readonly RoutedEvent BalloonShowingEvent = EventManager.RegisterRoutedEvent(
            "BalloonShowing", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly RoutedEvent BalloonClosingEvent = EventManager.RegisterRoutedEvent(
            "BalloonClosing", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly DependencyProperty ParentTaskbarIconProperty = DependencyProperty.RegisterAttached(
            "ParentTaskbarIcon", typeof(TaskbarIcon), typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        private readonly DispatcherTimer _balloonCloseTimer;
        private Popup _balloonPopup;

        public TaskbarIcon()
        {
            _balloonCloseTimer = new DispatcherTimer();
            _balloonCloseTimer.Tick += (s, e) => CloseBalloon();
        }

        public static void AddBalloonClosingHandler(DependencyObject element, RoutedEventHandler handler)
        {
            ((UIElement)element).AddHandler(BalloonClosingEvent, handler);
        }

        public static TaskbarIcon GetParentTaskbarIcon(DependencyObject element)
        {
            return (TaskbarIcon)element.GetValue(ParentTaskbarIconProperty);
        }

        public static void SetParentTaskbarIcon(DependencyObject element, TaskbarIcon value)
        {
            element.SetValue(ParentTaskbarIconProperty, value);
        }

        /// <summary>
        /// Shows the balloon, replacing one still open. A null timeout keeps it open until
        /// CloseBalloon.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            if (_balloonPopup != null)
            {
                ClosePopup();
            }

            balloon.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Rect workArea = SystemParameters.WorkArea;
            _balloonPopup = new Popup
            {
                Child = balloon,
                AllowsTransparency = true,
                PopupAnimation = animation,
                StaysOpen = true,
                Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = workArea.Right - balloon.DesiredSize.Width - 2,
                VerticalOffset = workArea.Bottom - balloon.DesiredSize.Height - 2
            };
            SetParentTaskbarIcon(balloon, this);
            _balloonPopup.IsOpen = true;
            balloon.RaiseEvent(new RoutedEventArgs(BalloonShowingEvent, this));

            if (timeout.HasValue)
            {
                _balloonCloseTimer.Interval = TimeSpan.FromMilliseconds(timeout.Value);
                _balloonCloseTimer.Start();
            }
        }

        public void ResetBalloonCloseTimer()
        {
            if (_balloonCloseTimer.IsEnabled)
            {
                _balloonCloseTimer.Stop();
                _balloonCloseTimer.Start();
            }
        }

        public void CloseBalloon()
        {
            _balloonCloseTimer.Stop();
            if (_balloonPopup == null)
            {
                return;
            }
            var closing = new RoutedEventArgs(BalloonClosingEvent, this);
            _balloonPopup.Child.RaiseEvent(closing);
            if (closing.Handled)
            {
                // The balloon closes its popup once its own closing work is done.
                _balloonPopup = null;
                return;
            }
            ClosePopup();
        }

        private void ClosePopup()
        {
            _balloonPopup.IsOpen = false;
            _balloonPopup.Child = null;
            _balloonPopup = null;
        }
    }
}
