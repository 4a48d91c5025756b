using quateRo.View;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for NotifyIconPopupBalloon.xaml
    /// </summary>
    public partial class NotifyIconPopupBalloon : UserControl
    {
        private bool isClosing;
        /// <summary>
        /// Must be assigned by whoever creates the balloon before the body is clicked on the
        /// enterprise path. The warning path uses App.Mw instead.
        /// </summary>
        public MainWindow Mw;

        public NotifyIconPopupBalloon()
        {
            InitializeComponent();

            // Gets BalloonClosing first so the close can be held back while the XAML FadeOut
            // trigger runs. OnFadeOutCompleted then closes the popup.
            Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.AddBalloonClosingHandler(this, this.OnBalloonClosing);
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses the popup from being closed immediately
            // Read by grid_MouseEnter, so hovering during the fade-out no longer resets the close
            // timer.
            this.isClosing = true;
        }

        /// <summary>
        /// Resolves the <see cref="TaskbarIcon"/> that displayed
        /// the balloon and requests a close action.
        /// </summary>
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            //the tray icon assigned this attached property to simplify access
            Hardcodet.Wpf.TaskbarNotification.TaskbarIcon taskbarIcon = Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }

        /// <summary>
        /// If the users hovers over the balloon, we don't close it.
        /// </summary>
        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            //if we're already running the fade-out animation, do not interrupt anymore
            //(makes things totally messy that way)
            if (this.isClosing)
            {
                return;
            }

            //the tray icon assigned this attached property to simplify access
            Hardcodet.Wpf.TaskbarNotification.TaskbarIcon taskbarIcon = Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.ResetBalloonCloseTimer();
        }

        /// <summary>
        /// Closes the popup once the fade-out animation completed.
        /// </summary>
        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // The balloon's Parent must be the hosting Popup; the cast throws otherwise.
            System.Windows.Controls.Primitives.Popup pp = (System.Windows.Controls.Primitives.Popup)this.Parent;
            pp.IsOpen = false;
        }

        private async void BodyText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
           var taskbarIcon = Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.GetParentTaskbarIcon(this);
            // Closed before the license check, so the balloon goes away on both paths.
            taskbarIcon.CloseBalloon();
            if (!App.IsEnterpriseEnabled())
            {
                App.AddFeatureUse("BalloonClkNonEntWarning");
                App.Mw.ShowEnterpriseLicenseWarning();
                return;
            }
            App.AddFeatureUse("OpenDesktopFromBalloon");
            Mw.ShowActivated = true;
            Mw.Show();
            Mw.WindowState = System.Windows.WindowState.Normal;
            // Setting Topmost and then clearing it brings the window to the front without leaving
            // it always on top.
            Mw.Topmost = true;
            Mw.Topmost = false;
            // Alerts appear only after the live-server view has finished loading, and background
            // sampling is switched off only after both.
            await Mw.ShowLiveServers();
            Mw.ShowEnterpriseAlerts();
            App.BackgroundSamplingMode = false;
        }

        private void DisableText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("DisablePoppupsFromBalloon");
            Properties.Settings.Default.DisplayPopupNotifications = false;
            // Saving keeps popups off after a restart, not just for this session.
            Properties.Settings.Default.Save();
            var taskbarIcon = Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }
    }
}
