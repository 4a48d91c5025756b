/*
 * Edits the program's persisted settings (Settings.Default) and sends a test email. LoadOptions
 * copies the stored settings into the window's controls. The OK handler checks the SMTP port,
 * writes every control back and saves, then hides the window. The test button checks the email
 * fields and copies them into a TestEmailArgs on the UI thread, then runs TestEmail on a
 * BackgroundWorker. TestEmail reports failure only through _emailTestError, which the completion
 * handler reads to choose between a success message and an error state on the busy indicator.
 */
using quateRo.Properties;
using Infragistics.Controls.Interactions;
using MahApps.Metro.Controls;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;

namespace quateRo.View.Sql
{
    using Settings = quateRo.Properties.Settings;
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options : MetroWindow
    {
        /// <summary>
        /// Its DoWork and RunWorkerCompleted handlers are attached once, in the constructor, and
        /// the same worker is reused for every test send.
        /// </summary>
        private readonly BackgroundWorker _bwTestEmail = new BackgroundWorker();
        /// <summary>
        /// Empty means the last test succeeded. Button_Click clears it before each run, the worker
        /// thread sets it on failure, and the completion handler reads it.
        /// </summary>
        string _emailTestError = string.Empty;
        public Options()
        {
            InitializeComponent();

            // ServerWarningRow stays visible only while App.IsConnectedToPriteZaService is true.
            if (!App.IsConnectedToPriteZaService)
            {
                ServerWarningRow.Visibility = Visibility.Collapsed;
            }

            // Attaching the handlers here rather than per test keeps repeated tests from stacking
            // duplicate handlers.
            _bwTestEmail.DoWork += BwTestEmailOnDoWork;
            _bwTestEmail.RunWorkerCompleted += BwTestEmailOnRunWorkerCompleted;
        }

        public void ShowEmailTab()
        {
            TabEmail.IsSelected = true;
        }

        public void ShowSlackTab()
        {
            TabSlack.IsSelected = true;
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, here the WPF UI thread, so
        /// it can touch controls. After a failure the indicator stays busy and the test button
        /// stays disabled until ErrorButton_Click dismisses them.
        /// </summary>
        private void BwTestEmailOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            if (string.IsNullOrEmpty(_emailTestError))
            {
                App.AddFeatureUse("TestEmailOK");

                EmailBusyIndicator.IsBusy = false;
                TestButton.IsEnabled = true;

                MessageBox.Show("Email sent OK!", "miniDBA", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                App.AddFeatureUse("TestEmailFailed");

                string msg = "Email sending failed!" + Environment.NewLine + _emailTestError;

                // FindResource throws if no resource with this key is found from EmailGrid upward.
                EmailBusyIndicator.Style = null;
                EmailBusyIndicator.Style = (Style)EmailGrid.FindResource("BusyIndicatorErrorStyle");
                EmailBusyIndicator.Animation = null;
                EmailBusyIndicator.BusyContent = msg;
            }

            // The wait cursor set in Button_Click is restored on both outcomes.
            Cursor = Cursors.Arrow;
        }

        private void BwTestEmailOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            // The worker reads only this snapshot, because WPF controls can't be read from the
            // worker thread.
            var arg = (TestEmailArgs)doWorkEventArgs.Argument;
            TestEmail(arg);
        }

        /// <summary>
        /// The only check is the SMTP port. An empty port passes, so the settings can be saved with
        /// no port.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            string err = string.Empty;

            // validate port as int

            if (SMTPPort.Text.Length > 0)
            {
                int port;
                // For example "587" parses and passes, "58x" adds an error, and an empty box skips
                // this check.
                if (!int.TryParse(SMTPPort.Text, out port))
                {
                    err += "SMTP Port is non numeric" + Environment.NewLine;
                }
            }

            // Nothing in Settings.Default changes unless every check passed.
            if (err == string.Empty)
            {
                // Every check box is read through .Value, so each must hold a value when OK is
                // pressed. An empty numeric picker keeps its stored setting.
                Settings.Default.DefaultRefreshInterval = refreshIntervalSeconds.Value ?? Settings.Default.DefaultRefreshInterval;
                Settings.Default.DisplayPopupNotifications = popups.IsChecked.Value;
                Settings.Default.ShowStartupTipsBox = tips.IsChecked.Value;
                Settings.Default.CheckForProgramUpdates = checkForUpdates.IsChecked.Value;
                Settings.Default.QueryTimeoutSeconds = queryTimeoutSecondsPicker.Value ?? Settings.Default.QueryTimeoutSeconds;
                Settings.Default.RetryConnectionMinutes = retryConnectionMinutes.Value ?? Settings.Default.RetryConnectionMinutes;
                Settings.Default.ExcelOutputFolder = ExcelOutputFolder.Text;
                Settings.Default.LogExePlanThresholdSeconds = exePlanQuerySecondsPicker.Value ?? Settings.Default.LogExePlanThresholdSeconds;
                Settings.Default.PersistGridUi = persistUi.IsChecked.Value;

                Settings.Default.SMTPServer = SMTPServer.Text;
                Settings.Default.SMTPPort = SMTPPort.Text;
                Settings.Default.SMTPUser = UserName.Text;
                Settings.Default.SMTPPassword = Password.Password;
                Settings.Default.SMTPTo = ToField.Text;
                Settings.Default.SMTPCc = CCField.Text;
                Settings.Default.EnableSSL = SSL.IsChecked.Value;
                Settings.Default.EmailFrom = EmailFrom.Text;

                Settings.Default.SlackChannel = SlackChannel.Text;
                Settings.Default.SlackUserName = SlackUserName.Text;
                Settings.Default.SlackUrl = SlackUrl.Text;
                Settings.Default.SlackIncludeMinor = SlackIncludeMinorCheck.IsChecked.Value;
                Settings.Default.SlackSendSummary = SlackSendSummary.IsChecked.Value;
                
                Settings.Default.WebProxyUrl = WebProxyUrl.Text;
                Settings.Default.WebProxyUserName = WebProxyUserName.Text;
                Settings.Default.WebProxyPassword = WebProxyPassword.Password;

                Settings.Default.TotalLogsMaxSizeMb = maxTotalLogsMbPicker.Value ?? Settings.Default.TotalLogsMaxSizeMb;
                Settings.Default.LogFolder = LogFolder.Text;
                // App.LogFolder is updated alongside the setting. LoadOptions fills the log folder
                // box from App.LogFolder, not from the setting.
                App.LogFolder = LogFolder.Text;

                // The assignments above change the in-memory settings only. Save writes them to
                // storage.
                Settings.Default.Save();

                // The window is hidden, not closed, so the same instance and its worker can be
                // shown again.
                Visibility = Visibility.Hidden;
            }
            else
            {
                MessageBox.Show(err, "miniDBA", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Settings are left untouched, but the edited controls keep their values until
            // LoadOptions refills them.
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Refills every control from the stored settings, undoing unsaved edits.
        /// </summary>
        public void LoadOptions()
        {
            refreshIntervalSeconds.Value = Settings.Default.DefaultRefreshInterval;
            queryTimeoutSecondsPicker.Value = Settings.Default.QueryTimeoutSeconds;
            exePlanQuerySecondsPicker.Value = Settings.Default.LogExePlanThresholdSeconds;
            retryConnectionMinutes.Value = Settings.Default.RetryConnectionMinutes;

            tips.IsChecked = Settings.Default.ShowStartupTipsBox;
            checkForUpdates.IsChecked = Settings.Default.CheckForProgramUpdates;
            popups.IsChecked = Settings.Default.DisplayPopupNotifications;
            ExcelOutputFolder.Text = Settings.Default.ExcelOutputFolder;

            persistUi.IsChecked = Settings.Default.PersistGridUi;

            SMTPServer.Text = Settings.Default.SMTPServer;

            // A stored port of "0" counts as unset. The box is left as it is rather than showing
            // 0, so the OK handler's empty-port rule applies to it.
            if (Settings.Default.SMTPPort != "0")
            {
                SMTPPort.Text = Settings.Default.SMTPPort;
            }

            UserName.Text = Settings.Default.SMTPUser;
            Password.Password = Settings.Default.SMTPPassword;
            ToField.Text = Settings.Default.SMTPTo;
            CCField.Text = Settings.Default.SMTPCc;
            SSL.IsChecked = Settings.Default.EnableSSL;
            EmailFrom.Text = Settings.Default.EmailFrom;

            SlackChannel.Text = Settings.Default.SlackChannel;
            SlackUserName.Text = Settings.Default.SlackUserName;
            SlackUrl.Text = Settings.Default.SlackUrl;
            SlackIncludeMinorCheck.IsChecked = Settings.Default.SlackIncludeMinor;
            SlackSendSummary.IsChecked = Settings.Default.SlackSendSummary;

            WebProxyUrl.Text = Settings.Default.WebProxyUrl;
            WebProxyUserName.Text = Settings.Default.WebProxyUserName;
            WebProxyPassword.Password = Settings.Default.WebProxyPassword;

            LogFolder.Text = App.LogFolder;
            maxTotalLogsMbPicker.Value = Settings.Default.TotalLogsMaxSizeMb;

            // Nothing here re-enables these controls, so once disabled they stay disabled for the
            // life of this window instance.
            if (App.IsEnterpriseEnabled())
            {
                LogFolder.IsEnabled = false;
                maxTotalLogsMbPicker.IsEnabled = false;

                TabEmail.IsEnabled = false;
                TabEmail.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// A plain copy of the email fields, taken on the UI thread so the worker never reads
        /// controls.
        /// </summary>
        private class TestEmailArgs
        {
            public string SMTPPort;
            public bool SslIsChecked;
            public string UserName;
            public string Password;
            public string SMTPServer;
            public string ToField;

            public string CCField;

            public string EmailFrom;
        }

        /// <summary>
        /// Runs on the worker thread. Every exception is caught and turned into _emailTestError
        /// text, so none reaches the completion handler's event args.
        /// </summary>
        private void TestEmail(TestEmailArgs args)
        {
            try
            {
                MailMessage mail = new MailMessage();

                mail.From = new MailAddress(args.EmailFrom);

                SmtpClient client = new SmtpClient();
                // SmtpClient.Timeout is in milliseconds, so a send that doesn't finish within 4
                // seconds fails.
                client.Timeout = 4000;

                // An empty port keeps SmtpClient's default port. Button_Click has already checked
                // that any other text parses as an int.
                if (args.SMTPPort != string.Empty)
                {
                    client.Port = int.Parse(args.SMTPPort);
                }
                client.EnableSsl = args.SslIsChecked;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;

                client.Credentials = new NetworkCredential(args.UserName, args.Password);
                client.Host = args.SMTPServer;
                // To and CC are each treated as one address. An empty or malformed value throws
                // here and ends up in the general catch below.
                mail.To.Add(new MailAddress(args.ToField));

                if (args.CCField.Length > 0)
                {
                    mail.CC.Add(new MailAddress(args.CCField));
                }

                mail.IsBodyHtml = true;
                mail.Body = "Testing " + App.AppTitleShort + " email setup";
                mail.Subject = "Testing " + App.AppTitleShort + " email setup";

                client.Send(mail);
            }
            catch (SmtpException emailEx)
            {
                // Builds the message from the SMTP error, plus the inner exception's message after
                // a blank line when one exists.
                _emailTestError = emailEx.Message;

                if (emailEx.InnerException != null)
                {
                    _emailTestError += "\n\n" + emailEx.InnerException.Message;
                }
            }
            catch (Exception ex)
            {
                // Other exceptions, such as a bad From address, are reported as the exception type
                // name, a blank line, then the message.
                _emailTestError = ex.GetType() + "\n\n" + ex.Message;
            }
        }

        /// <summary>
        /// Handles the test-email button. It needs a server and a To address, and the port must be
        /// empty or numeric.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("OptionsSave");

            string err = string.Empty;
            if (SMTPServer.Text.Length == 0)
            {
                err += "Server has no value" + Environment.NewLine;
            }

            if (ToField.Text.Length == 0)
            {
                err += "ToField has no value" + Environment.NewLine;
            }

            // validate port as int

            if (SMTPPort.Text.Length > 0)
            {
                int port;
                if (!int.TryParse(SMTPPort.Text, out port))
                {
                    err += "Port is non numeric" + Environment.NewLine;
                }
            }

            // A test starts only when the checks passed and no earlier test is still running.
            if (err == string.Empty && (!_bwTestEmail.IsBusy))
            {
                // Resets the indicator to its normal style and animation, since a failed test left
                // it in the error style.
                EmailBusyIndicator.Style = (Style)FindResource("BusyIndicatorAzureStyle");
                EmailBusyIndicator.BusyContent = "Sending Email...";
                EmailBusyIndicator.Animation = new AzureBusyAnimation();

                EmailBusyIndicator.IsBusy = true;
                TestButton.IsEnabled = false;
                // Cleared before starting so an earlier failure isn't reported for this run.
                _emailTestError = string.Empty;

                Cursor = Cursors.Wait;

                var emailArgs = new TestEmailArgs();

                emailArgs.CCField = CCField.Text;
                emailArgs.Password = Password.Password;
                emailArgs.SMTPPort = SMTPPort.Text;
                emailArgs.SMTPServer = SMTPServer.Text;
                emailArgs.SslIsChecked = SSL.IsChecked.Value;
                emailArgs.ToField = ToField.Text;
                emailArgs.UserName = UserName.Text;
                emailArgs.EmailFrom = EmailFrom.Text;

                // Runs BwTestEmailOnDoWork on a pool thread, passing the snapshot as
                // DoWorkEventArgs.Argument.
                _bwTestEmail.RunWorkerAsync(emailArgs);
            }
            else
            {
                MessageBox.Show(err, "miniDBA", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Dismisses the error shown on the busy indicator after a failed test. It is the only path
        /// here that re-enables the test button after a failure.
        /// </summary>
        private void ErrorButton_Click(object sender, RoutedEventArgs e)
        {
            EmailBusyIndicator.IsBusy = false;
            TestButton.IsEnabled = true;
        }
    }
}
