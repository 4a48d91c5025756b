/*
 * A dialog collects a service address, role and password, prefilled from saved settings, and
 * starts a connection through the owning main window's ConnectToWcf. ConnectionAttemtComplete
 * reads the owner's WcfConnectionError to decide the result. An empty error shows live servers and
 * hides the dialog; otherwise the error panel appears. IsTryingToConnect and
 * ConnectAttemptIsCancelled are shared between Connect, Cancel and that completion handler, so a
 * cancelled attempt shows no error. In reconnecting mode a timer repeats Reset and Connect until
 * the window is hidden.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using priteZaCommon;
using NLog;

namespace quateRo.View
{
    /// <summary>
    ///     Interaction logic for ConnectService.xaml
    /// </summary>
    public partial class ConnectService
    {
        #region Fields

        private MainWindow mw;

        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public bool IsTryingToConnect;

        public bool ConnectAttemptIsCancelled;

        private DispatcherTimer connectRetryTimer;
        private bool isConnecting = false;

        #endregion

        #region Constructors
        /// <summary>
        /// Loads saved connect info for wcf miniDbaService and puts up a popup for reconnect
        /// </summary>
        public ConnectService(bool reconnectingMode = false)
        {
            InitializeComponent();

           

            this.mw = (MainWindow)this.Owner;
            // Methods below re-read mw from Owner right before use, so they pick up this
            // assignment.
            this.Owner = App.Mw;
            this.Title = "Connect to Service";
            this.Title1.Text = "Connect to an instance of a " + App.AppTitleShort + " Server.";
            this.IpAddress.Text = Properties.Settings.Default.ServiceIpAddress;

            // Default to localhost if nothing set
            if (string.IsNullOrEmpty(Properties.Settings.Default.ServiceIpAddress))
            {
                this.IpAddress.Text = "localhost:50050";
            }

            this.ServiceRole.Text = Properties.Settings.Default.ServiceRole;

            // The stored value goes into the box as is; GetConvertedPw converts it only at connect
            // time.
            this.Password.Password = Properties.Settings.Default.ServicePw;

            this.IpAddress.Focus();

            // Initialize the reconnect timer if neccessary
            if (reconnectingMode)
            {
                logger.Info("Service connect popup in reconnecting mode");
                this.connectRetryTimer = new DispatcherTimer();
                this.connectRetryTimer.Tick += ReconnectTimer_Tick;
                // Ten minutes (hours, minutes, seconds); the DispatcherTimer ticks on the UI
                // thread and repeats until it is stopped on hide.
                this.connectRetryTimer.Interval = new TimeSpan(0, 10, 0);
                this.connectRetryTimer.Start();
            }
            else
            {
                logger.Info("Service connect popup **NOT** in reconnecting mode");
            }
        }

        #endregion

        private async void ReconnectTimer_Tick(object sender, EventArgs e)
        {
            logger.Info("Service connect popup retrying connect on timer");
            // Reset clears any shown error and restores the connect panel before retrying; if an
            // attempt is still running, Connect returns at once.
            this.Reset();

            this.mw = (MainWindow)this.Owner;
            await this.Connect();

        }

        /// <summary>
        /// Has an event-handler signature and judges success only by the owner's
        /// WcfConnectionError: an empty error means connected.
        /// </summary>
        public async void ConnectionAttemtComplete(object sender, EventArgs e)
        {
            this.IsTryingToConnect = false;
            this.BusyIndicator1.IsBusy = false;
            mw = (MainWindow)this.Owner;

            if (string.IsNullOrEmpty(this.mw.WcfConnectionError))
            {
                await mw.ShowLiveServers();
                this.mw.Activate();
                this.Hide();
            }
            else
            {
                // The attempt was cancelled, so don't let the error get shown
                if (!this.ConnectAttemptIsCancelled)
                {
                    this.DisplayError(this.mw.WcfConnectionError);
                }
            }


            this.Cursor = Cursors.Arrow;
            this.Activate();

        }

        /// <summary>
        ///     Connect to the service
        /// </summary>
        private async Task Connect()
        {
            // Clicks, the Enter key and the reconnect timer all reach this method, so the flag
            // stops overlapping attempts.
            if (isConnecting)
            {
                logger.Info("Already connecting, returning");
                return;
            }

            isConnecting = true;
            try
            {
                App.AddFeatureUse("ServiceConnectClick");
                this.Cursor = Cursors.Wait;
                this.BusyIndicator1.IsBusy = true;


                this.mw = (MainWindow)this.Owner;
                this.IsTryingToConnect = true;
                // Cleared here so a cancel from an earlier attempt cannot suppress this attempt's
                // error.
                this.ConnectAttemptIsCancelled = false;                    // Attempt a wcf connect

                await this.mw.ConnectToWcf(this.IpAddress.Text, this.ServiceRole.Text, this.GetConvertedPw());
            }
            finally
            {
                // The finally block clears the flag even if ConnectToWcf throws; without it every
                // later attempt would return early.
                isConnecting = false;
            }

           
        }

        /// <summary>
        ///     Ok button clicked
        /// </summary>
        private async void Connect_OnClick(object sender, RoutedEventArgs e)
        {
            await Connect();
        }

        /// <summary>
        /// Return a string with the simple encrypted password (encrypt or decrypt, depending on how the class is built)
        /// </summary>
        /// <returns></returns>
        private string GetConvertedPw()
        {
            // An empty password yields an empty string without calling StringEncode.
            string ret = "";

            if (!string.IsNullOrEmpty(this.Password.Password))
            {
                ret = priteZaCommon.Helper.StringEncode(this.Password.Password);
            }

            return ret;
        }
        /// <summary>
        /// Swaps the connect panel for the error panel; Reset swaps them back.
        /// </summary>
        public void DisplayError(string errorString)
        {
            this.ErrorGrid.Visibility = Visibility.Visible;
            this.ConnectGrid.Visibility = Visibility.Hidden;
            this.Error.Text = errorString;
            Debug.WriteLine(errorString);
            logger.Info(errorString);


        }

        /// <summary>
        /// Hide the popup without changing the base form
        /// </summary>
        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ServiceConnectCancelClick");
            this.IsTryingToConnect = false;
            // Lets ConnectionAttemtComplete skip the error display for an attempt still in flight.
            this.ConnectAttemptIsCancelled = true;

            this.mw = (MainWindow)this.Owner;
            // Switches the main window's mode selector back to its first entry, since the
            // connection is being abandoned.
            this.mw.ConnectionModeCombo.SelectedIndex = 0;
            this.mw.Activate();
            this.Hide();



        }
        /// <summary>
        ///     Handle keyboard events - simulate clicking the proper button
        /// </summary>
        /// <param name="e"></param>
        private void pressFinishButton(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.Ok.Focus();
                // Raising Click on Ok runs Connect_OnClick just as a mouse click would.
                this.Ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, this.Ok));
            }
        }

        private void ConnectService_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.pressFinishButton(e);
            }
            else
            {
                if (e.Key == Key.Escape)
                {
                    // Escape only hides the window; unlike Cancel it neither sets the cancel flag
                    // nor resets the main window's mode selector.
                    this.Hide();
                }

            }
        }

        private void TryAgain_OnClick(object sender, RoutedEventArgs e)
        {
            this.Reset();

        }

        public void Reset()
        {
            this.BusyIndicator1.IsBusy = false;
            this.ConnectGrid.Visibility = Visibility.Visible;
            this.ErrorGrid.Visibility = Visibility.Hidden;
            this.Error.Text = "";
        }

        private void MetroWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Debug.WriteLine("MetroWindow_IsVisibleChanged");

            // The timer is created only in the constructor, so once the window is hidden this
            // instance stops retrying, even if it is shown again.
            if ((bool)e.NewValue == false)
            {
                // Stop the reconnect timer
                if (this.connectRetryTimer != null)
                {
                    this.connectRetryTimer.Stop();
                    this.connectRetryTimer = null;
                }
            }


        }
    }
}
