/*
 * Loads the shared App.ServiceOptionsData into this window's controls, writes edits back and saves
 * them to the service, and sends a test email in the background. SetUi casts Owner to MainWindow
 * and fills the controls only while connected to the service. Save and email test both call
 * PopulateOptionsObject, which copies control values into the shared options object before the
 * service call. The test runs on a BackgroundWorker and hands its result through _emailError to
 * TestEmailComplete. That handler either reports success or leaves the busy indicator showing the
 * error until ErrorButton_Click clears it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using priteZaCommon;
using priteZaCommon.DTO;

using NLog;

namespace quateRo.View.Popups
{
    /// <summary>
    /// Interaction logic for ServiceOptions.xaml
    /// </summary>
    public partial class ServiceOptions : MetroWindow
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private MainWindow _mw;
        /// <summary>
        /// Holds the result of the last email test: empty means the service reported success,
        /// anything else is the text shown in the busy indicator. It is set on the worker thread
        /// and read on the UI thread after completion.
        /// </summary>
        private string _emailError;
        private BackgroundWorker _backgroundWorker;



        public ServiceOptions()
        {
            // Starts empty so the Length check in TestEmailComplete never meets null.
            _emailError = string.Empty;
            InitializeComponent();
            // One worker is created and wired once for the window's life. ButtonTest_Click checks
            // IsBusy because RunWorkerAsync throws InvalidOperationException while a run is in
            // progress.
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.DoWork += TestEmail;
            _backgroundWorker.RunWorkerCompleted += TestEmailComplete;
        }

        public void ShowEmailTab()
        {
            TabEmail.IsSelected = true;
        }

        public void ShowSlackTab()
        {
            TabSlack.IsSelected = true;
        }

        public async Task SetUi()
        {
            _mw = (MainWindow) Owner;


            var so = App.ServiceOptionsData;

            // Without a connection the controls keep their XAML defaults.
            if (App.IsConnectedToPriteZaService)
            {
                try
                {
                    await App.Mw.GetServerOptions();

                    // A null options object ends the fill early and leaves every control
                    // unchanged.
                    if (so == null)
                    {
                        return;
                    }

                    refreshIntervalSeconds.Value = so.DefaultSampleInterval;

                    queryTimeoutSecondsPicker.Value = so.DefaultQueryTimeout;

                    retryConnectionMinutes.Value = so.DefaultRetryConnectionMinutes;

                    errorReporting.IsChecked = so.ReportErrors;

                    exePlanQuerySecondsPicker.Value = so.LogExePlanThresholdSeconds;

                    SMTPServer.Text = so.SmtpServer;
                    
                    // A stored port of "0" leaves the box as it was, so an unset port is not shown
                    // as 0.
                    if (so.SmtpPort != "0")
                    {
                        SMTPPort.Text = so.SmtpPort;
                    }

                    UserName.Text = so.SmtpUser;

                    Password.Password = so.SmtpPassword;

                    ToField.Text = so.SmtpTo;

                    CCField.Text = so.SmtpCc;

                    SSL.IsChecked = so.EnableSsl;

                    EmailFrom.Text = so.EmailFrom;

                    SlackChannel.Text = so.SlackChannel;

                    SlackUrl.Text = so.SlackUrl;

                    SlackUserName.Text = so.SlackUserName;

                    SlackIncludeMinorCheck.IsChecked = so.SlackIncludeMinor;

                    SlackSendSummary.IsChecked = so.SlackSendSummary;

                    maxTotalLogsMbPicker.Value = so.TotalLogsMaxSizeMb;

                    LogFolder.Text = so.LogFolder;
                }
                catch (Exception exc)
                {
                    // Any failure, even part-way through the fill, is only written to debug
                    // output, and fields already set keep their new values.
                    Debug.WriteLine("Error getting service options: " + exc.Message);
                }
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("Service Options Save");

            string err = string.Empty;

            int test;
            // This is the only validation: a non-empty port must parse as an int, so "25" and an
            // empty box pass while "25a" adds an error line.
            if (SMTPPort.Text.Length > 0 && !int.TryParse(SMTPPort.Text, out test))
            {
                err += "SMTP Port is non numeric" + Environment.NewLine;
            }

            if (err == string.Empty)
            {
                try
                {
                    // Options that never arrived are null, so filling them throws into the catch.
                    PopulateOptionsObject();
                    App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
                    // The window is hidden rather than closed, and only after the save call
                    // returns, so a failed save keeps it open with the edits intact.
                    this.Visibility = Visibility.Hidden;
                }
                catch (Exception exc)
                {
                    Console.WriteLine(@"Couldnt save options back to server: " + exc.Message);
                }
            }
            else
            {
                MessageBox.Show(err, "priteZa", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }


        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel also only hides the window, and values already copied into
            // App.ServiceOptionsData by an earlier email test stay in that shared object.
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Writes into the shared App.ServiceOptionsData object in place. Every checkbox must hold
        /// a value, or .Value throws; an empty picker keeps the stored option.
        /// </summary>
        private void PopulateOptionsObject()
        {
            
            
                var o = App.ServiceOptionsData;
                o.DefaultSampleInterval = refreshIntervalSeconds.Value ?? o.DefaultSampleInterval;
                o.ReportErrors = errorReporting.IsChecked.Value;
                o.DefaultQueryTimeout = queryTimeoutSecondsPicker.Value ?? o.DefaultQueryTimeout;
                o.DefaultRetryConnectionMinutes = retryConnectionMinutes.Value ?? o.DefaultRetryConnectionMinutes;
                o.LogExePlanThresholdSeconds = exePlanQuerySecondsPicker.Value ?? o.LogExePlanThresholdSeconds;
                o.SmtpServer = SMTPServer.Text;
                // The port is copied as text, so an empty box stores an empty string, while SetUi
                // treats "0" as no port.
                o.SmtpPort = SMTPPort.Text;
                o.SmtpUser = UserName.Text;
                o.SmtpPassword = Password.Password;
                o.SmtpTo = ToField.Text;
                o.SmtpCc = CCField.Text;
                o.EnableSsl = SSL.IsChecked.Value;
                o.EmailFrom = EmailFrom.Text;
                o.SlackChannel = SlackChannel.Text;
                o.SlackUrl = SlackUrl.Text;
                o.SlackUserName = SlackUserName.Text;
                o.SlackIncludeMinor = SlackIncludeMinorCheck.IsChecked.Value;
                o.SlackSendSummary = SlackSendSummary.IsChecked.Value;
                o.TotalLogsMaxSizeMb = maxTotalLogsMbPicker.Value ?? o.TotalLogsMaxSizeMb;
                o.LogFolder = LogFolder.Text;
            


        }


        private void ButtonTest_Click(object sender, RoutedEventArgs e)
        {
            if (!_backgroundWorker.IsBusy)
            {
                TestEmailButton.IsEnabled = false;

                // Style and animation are reset on each run because an earlier error may have left
                // the indicator in the error style with no animation.
                EmailBusyIndicator.Style = (Style) FindResource("BusyIndicatorAzureStyle");
                EmailBusyIndicator.BusyContent = "Sending Email...";
                EmailBusyIndicator.Animation = new Infragistics.Controls.Interactions.AzureBusyAnimation();
                EmailBusyIndicator.IsBusy = true;
                Cursor = Cursors.Wait;
                // Control values are copied on the UI thread before the worker starts, because
                // TestEmail reads only App.ServiceOptionsData.
                PopulateOptionsObject();
                Debug.WriteLine("starting new email thread");
                _backgroundWorker.RunWorkerAsync();
            }
        }

        private void TestEmail(object o, DoWorkEventArgs e)
        {
            try
            {
                // The proxy timeout is narrowed to 25 seconds for the test call and set to one
                // minute once the reply arrives.
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 0, 25));
                Debug.WriteLine("calling service TestEmail");
                // The service's reply string becomes _emailError, and an exception instead yields
                // a message built from it, so every run overwrites the previous result.
                _emailError = App.PriteZaServerProxy.Service.RequestTestEmail(App.ServiceOptionsData);

                Debug.WriteLine("Received msg back from server TestEmail!!");
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
            }
            catch (Exception ex)
            {
                _emailError = "Error communicating with service for email test. \n" + ex.Message;
            }
        }

        private void TestEmailComplete(object o, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread, so it may touch controls.
            Cursor = Cursors.Arrow;
            // On error the indicator stays busy and the test button stays disabled, with the error
            // text as busy content, until ErrorButton_Click resets both.
            if (_emailError.Length > 0)
            {
                App.AddFeatureUse("ServiceTestEmailError");
                logger.Error(_emailError);
                //Show error
                Debug.WriteLine("Returned email error: " + _emailError);
                EmailBusyIndicator.Style = null;
                EmailBusyIndicator.Style = (Style) EmailGrid.FindResource("BusyIndicatorErrorStyle");
                EmailBusyIndicator.Animation = null;
                EmailBusyIndicator.BusyContent = _emailError;
                return;
            }

            App.AddFeatureUse("ServiceTestEmailOK");
            EmailBusyIndicator.IsBusy = false;
            TestEmailButton.IsEnabled = true;
            MessageBox.Show("Email sent OK!", "priteZa", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ErrorButton_Click(object sender, RoutedEventArgs e)
        {
            // Dismisses an error left showing by TestEmailComplete and re-enables the test button.
            EmailBusyIndicator.IsBusy = false;
            TestEmailButton.IsEnabled = true;
        }
    }
}
