// Stand-in for Hardcodet.Wpf.TaskbarNotification's TaskbarIcon, as far as its custom balloons go:
// ShowCustomBalloon shows a control in a popup at the bottom right of the work area and raises
// BalloonShowing on it; the balloon finds its icon through ParentTaskbarIcon. On timeout or
// CloseBalloon, BalloonClosing is raised on the balloon; if no handler marks it handled the popup
// closes at once, otherwise the balloon closes its popup itself. While visible with an IconSource,
// it shows that image in the notification area (a Windows Forms NotifyIcon), with ToolTip as its
// text and its ContextMenu opened by a right click.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            "IconSource", typeof(ImageSource), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).IconSourceChanged()));

        private readonly DispatcherTimer _balloonCloseTimer;
        private Popup _balloonPopup;
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private System.Drawing.Icon _icon;

        public TaskbarIcon()
        {
            _balloonCloseTimer = new DispatcherTimer();
            _balloonCloseTimer.Tick += (s, e) => CloseBalloon();
        }

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty || e.Property == ToolTipProperty)
            {
                UpdateTrayIcon();
            }
        }

        /// <summary>
        /// The image as an icon, made once for each IconSource.
        /// </summary>
        private void IconSourceChanged()
        {
            _icon = null;
            if (IconSource is BitmapSource image)
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    using (var bitmap = new System.Drawing.Bitmap(stream))
                    {
                        _icon = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
                    }
                }
            }
            UpdateTrayIcon();
        }

        private void UpdateTrayIcon()
        {
            if (_icon == null || Visibility != Visibility.Visible)
            {
                if (_notifyIcon != null) _notifyIcon.Visible = false;
                return;
            }
            if (_notifyIcon == null)
            {
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                _notifyIcon.MouseUp += (s, e) =>
                {
                    if (e.Button == System.Windows.Forms.MouseButtons.Right && ContextMenu != null)
                    {
                        ContextMenu.Placement = PlacementMode.MousePoint;
                        ContextMenu.IsOpen = true;
                    }
                };
                Dispatcher.ShutdownStarted += (s, e) => _notifyIcon.Dispose();
            }
            _notifyIcon.Icon = _icon;
            _notifyIcon.Text = ToolTip as string ?? "";
            _notifyIcon.Visible = true;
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
