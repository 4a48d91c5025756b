/*
 * Code behind an email settings pane that shows, saves and tests SMTP and SendGrid settings.
 * Values come from the connected service's options (App.ServiceOptionsData) or, when no service is
 * connected, from the local application settings, and Save writes them back to the same place. The
 * test button checks the fields, copies them into a TestEmailArgs snapshot and starts a
 * BackgroundWorker. TestEmail runs on that worker and records any failure in _emailTestError,
 * which the completion handler reads on the UI thread to show the outcome. When connected, the
 * form values are first copied into App.ServiceOptionsData so the service sends with what is on
 * screen.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Interactions;
using priteZaCommon;

namespace quateRo.View.Settings
{
    public partial class DesktopEmail
    {
        /// <summary>
        /// Shared between TestEmail on the worker thread and the completion handler on the UI
        /// thread; an empty value means the test succeeded, and it is cleared before each run.
        /// </summary>
        private string _emailTestError = string.Empty;
        /// <summary>
        /// Stops a second LoadOptions from starting while one is still awaiting the service, since
        /// both the constructor and the visibility handler call it.
        /// </summary>
        private bool isGettingOptions;
        /// <summary>
        /// Set only when a load finishes without an exception or missing service options, so the
        /// visibility handler keeps retrying until then.
        /// </summary>
        private bool _hasLoadedOptions;
        private BackgroundWorker _bwTestEmail;

        public DesktopEmail()
        {
            _bwTestEmail = new BackgroundWorker();
            InitializeComponent();
            _bwTestEmail.DoWork += BwTestEmailOnDoWork;
            _bwTestEmail.RunWorkerCompleted += BwTestEmailOnRunWorkerCompleted;
            // Not awaited, so the constructor returns while service options may still be loading.
            LoadOptions();
        }


        /// <summary>
        /// Runs on the worker thread, so it reads only the args snapshot and App state, never the
        /// controls; it reports failure by writing _emailTestError and leaves it empty on success.
        /// </summary>
        private void TestEmail(TestEmailArgs args)
        {
            if (string.IsNullOrEmpty(args.EmailFrom))
            {
                // A blank sender falls back to a fixed address so that MailAddress and SendGrid
                // get a non-empty sender.
                args.EmailFrom = "minidba@yourcompany.com";
            }
            if (App.IsConnectedToPriteZaService)
            {
                try
                {
                    // The options sent with the test are first persisted on the service, so
                    // testing also saves the current form values there.
                    SaveServerOptions();
                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 0, 25));
                    Debug.WriteLine("calling service TestEmail");
                    // The service returns error text, and a null or empty reply counts as success
                    // in the completion handler.
                    _emailTestError = App.PriteZaServerProxy.Service.RequestTestEmail(App.ServiceOptionsData);
                    Debug.WriteLine("Received msg back from server TestEmail!!");
                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
                }
                catch (Exception ex)
                {
                    _emailTestError = "Error communicating with service for email test. \n" + ex.Message;
                }
            }
            else
            {
                // Without a service, SMTP and SendGrid are each tried when their field is filled,
                // so both can run in one test.
                if (!string.IsNullOrEmpty(args.SMTPServer))
                {
                    try
                    {
                        var mailMessage = new MailMessage();
                        mailMessage.From = new MailAddress(args.EmailFrom);
                        var smtpClient = new SmtpClient();
                        // Timeout is in milliseconds, so the send may block the worker for up to
                        // 40 seconds.
                        smtpClient.Timeout = 40000;
                        // An empty port keeps SmtpClient's default port. A non-numeric value would
                        // throw here and be reported by the general catch, but the click handler
                        // already rejects it.
                        if (args.SMTPPort != string.Empty)
                        {
                            smtpClient.Port = int.Parse(args.SMTPPort);
                        }
                        smtpClient.EnableSsl = args.SslIsChecked;
                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                        smtpClient.UseDefaultCredentials = false;
                        smtpClient.Credentials = new NetworkCredential(args.UserName, args.Password);
                        smtpClient.Host = args.SMTPServer;
                        // MailAddressCollection.Add also accepts several comma-separated addresses
                        // in one string.
                        mailMessage.To.Add(args.ToField);
                        if (args.CCField.Length > 0)
                        {
                            mailMessage.CC.Add(args.CCField);
                        }
                        mailMessage.IsBodyHtml = true;
                        mailMessage.Body = "Testing " + App.AppTitleShort + " email setup";
                        mailMessage.Subject = "Testing " + App.AppTitleShort + " email setup";
                        smtpClient.Send(mailMessage);
                    }
                    catch (SmtpException ex)
                    {
                        // The inner exception is appended because SmtpException's own message is
                        // often generic.
                        _emailTestError = ex.Message;
                        if (ex.InnerException != null)
                        {
                            _emailTestError += "\n\n" + ex.InnerException.Message;
                        }
                    }
                    catch (Exception ex)
                    {
                        _emailTestError = ex.GetType() + "\n\n" + ex.Message;
                    }
                }
                if (!string.IsNullOrEmpty(args.SendGridKey))
                {
                    try
                    {
                        // Reading Result blocks this worker thread until SendGrid answers. A
                        // failure there surfaces as an AggregateException, which is the type the
                        // catch below shows.
                        Task<SendGrid.Response> mailResult = AlertSender.SendEmailSendGrid(args.SendGridKey, args.ToField,
                            args.CCField, "Testing " + App.AppTitleShort + " email setup",
                            "Testing " + App.AppTitleShort + " email setup", args.EmailFrom);
                        if (!AlertSender.IsSendGridResponseOk(mailResult.Result))
                        {
                            // Appended with +=, so an SMTP error recorded above is kept alongside
                            // the HTTP status.
                            _emailTestError += "\nSendGrid error, HTTP result = " + mailResult.Result.StatusCode;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Uses =, so this replaces any SMTP error recorded above.
                        _emailTestError = ex.GetType() + "\n\n" + ex.Message;
                    }
                }
            }
        }

        #region Test Email
        /// <summary>
        /// Runs on the UI thread after TestEmail returns; it undoes the busy state set in the click
        /// handler and shows success or the collected error text.
        /// </summary>
        private void BwTestEmailOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            EmailBusyIndicator.IsBusy = false;
            TestButton.IsEnabled = true;
            if (string.IsNullOrEmpty(_emailTestError))
            {
                App.AddFeatureUse("TestEmailOK");
                EmailSendResultText.Text = "Email sent OK!";
                TickIcon.Visibility = Visibility.Visible;
            }
            else
            {
                App.AddFeatureUse("TestEmailFailed");
                string strResult = "Email sending failed!" + Environment.NewLine + _emailTestError;
                EmailSendResultText.Text = strResult;
            }
            // Restores the wait cursor set when the test started.
            Cursor = Cursors.Arrow;
        }

        private void BwTestEmailOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            // The arguments were captured on the UI thread because WPF controls cannot be read
            // from this thread.
            var args = (TestEmailArgs)doWorkEventArgs.Argument;
            TestEmail(args);

        }
        #endregion

        /// <summary>
        /// Fills the form from the service's options when connected, otherwise from local settings.
        /// A stored port of "0" is treated as unset and leaves the port box unchanged.
        /// </summary>
        public async Task LoadOptions()
        {
            if (isGettingOptions) { return; }
            isGettingOptions = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // need to copy server options
                    await App.Mw.GetServerOptions();
                    // Leaves _hasLoadedOptions false so the next time the pane becomes visible the
                    // load is tried again.
                    if (App.ServiceOptionsData == null)
                    {
                        _logger.Info("Failed to GetServiceOptions for email settings");
                        isGettingOptions = false;
                        return;
                    }
                    SMTPServer.Text = App.ServiceOptionsData.SmtpServer;
                    if (App.ServiceOptionsData.SmtpPort != "0")
                    {
                        SMTPPort.Text = App.ServiceOptionsData.SmtpPort;
                    }
                    UserName.Text = App.ServiceOptionsData.SmtpUser;
                    Password.Password = App.ServiceOptionsData.SmtpPassword;
                    ToField.Text = App.ServiceOptionsData.SmtpTo;
                    CCField.Text = App.ServiceOptionsData.SmtpCc;
                    SSL.IsChecked = App.ServiceOptionsData.EnableSsl;
                    EmailFrom.Text = App.ServiceOptionsData.EmailFrom;
                    SendGridKey.Text = App.ServiceOptionsData.SendGridKey;
                }
                else
                {
                    SMTPServer.Text = Properties.Settings.Default.SMTPServer;
                    if (Properties.Settings.Default.SMTPPort != "0")
                    {
                        SMTPPort.Text = Properties.Settings.Default.SMTPPort;
                    }
                    UserName.Text = Properties.Settings.Default.SMTPUser;
                    Password.Password = Properties.Settings.Default.SMTPPassword;
                    ToField.Text = Properties.Settings.Default.SMTPTo;
                    CCField.Text = Properties.Settings.Default.SMTPCc;
                    SSL.IsChecked = Properties.Settings.Default.EnableSSL;
                    EmailFrom.Text = Properties.Settings.Default.EmailFrom;
                    SendGridKey.Text = Properties.Settings.Default.SendGridApiKey;
                }
                _hasLoadedOptions = true;
            }
            catch (Exception ex)
            {
                // After an exception _hasLoadedOptions stays false, so the load is retried on the
                // next visibility change.
                _logger.Error(ex);
            }
            isGettingOptions = false;
        }

        /// <summary>
        /// Validates the form, collecting every problem into one message, and starts the background
        /// test only when there are none.
        /// </summary>
        private void ButtonTestEmail_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("TestEmail");
            // The service test sends the service's options, so without them there is nothing to
            // send, as in Save_Click.
            if (App.IsConnectedToPriteZaService && App.ServiceOptionsData == null)
            {
                _logger.Error("ServiceOptionsData is null");
                return;
            }
            string strError = string.Empty;
            EmailSendResultText.Text = "";

            // One transport is enough; the port check below applies only when an SMTP server is
            // given, so a SendGrid-only setup skips it.
            if (string.IsNullOrEmpty(SMTPServer.Text) && string.IsNullOrEmpty(SendGridKey.Text))
            {
                strError += "SMTP server or SendGrid Key required to send email" + Environment.NewLine;
            }
            else if (SMTPServer.Text.Length > 0)
            {
                if (UserName.Text.Length == 0)
                {
                    UserName.Text = string.Empty;
                }
                if (Password.Password.Length == 0)
                {
                    Password.Password = string.Empty;
                }
                int oInt;
                // An empty port is allowed and means the default port; only a non-empty,
                // non-integer value is rejected.
                if (SMTPPort.Text.Length > 0 && !int.TryParse(SMTPPort.Text, out oInt))
                {
                    strError += "Port is non numeric" + Environment.NewLine;
                }
            }

            if (ToField.Text.Length == 0)
            {
                strError += "Email 'To' Address has no value" + Environment.NewLine;
            }
            // IsBusy keeps a second test from starting on the same worker while one is running.
            if (strError == string.Empty && !_bwTestEmail.IsBusy)
            {
                EmailBusyIndicator.Style = (Style)FindResource("BusyIndicatorAzureStyle");
                EmailBusyIndicator.BusyContent = "Sending Email...";
                EmailBusyIndicator.Animation = new AzureBusyAnimation();
                EmailBusyIndicator.IsBusy = true;
                TestButton.IsEnabled = false;
                _emailTestError = string.Empty;
                Cursor = Cursors.Wait;
                TickIcon.Visibility = Visibility.Hidden;
                TestEmailArgs args = new TestEmailArgs();
                args.CCField = CCField.Text;
                args.Password = Password.Password;
                args.SMTPPort = SMTPPort.Text;
                args.SMTPServer = SMTPServer.Text;
                args.SslIsChecked = SSL.IsChecked.Value;
                args.ToField = ToField.Text;
                args.UserName = UserName.Text;
                args.EmailFrom = EmailFrom.Text;
                args.SendGridKey = SendGridKey.Text;
                // Must happen before the worker starts, because TestEmail's service path sends
                // App.ServiceOptionsData rather than the args.
                CopyOptionsToApp();
                _bwTestEmail.RunWorkerAsync(args);
            }
            else
            {
                MessageBox.Show(strError, "miniDBA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ErrorButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only updates the in-memory service options; nothing is sent to the service here, and it
        /// does nothing when no service is connected.
        /// </summary>
        private void CopyOptionsToApp()
        {
            if (!App.IsConnectedToPriteZaService)
            {
                return;
            }
            App.ServiceOptionsData.SmtpServer = SMTPServer.Text;
            App.ServiceOptionsData.SmtpPort = SMTPPort.Text;
            App.ServiceOptionsData.SmtpUser = UserName.Text;
            App.ServiceOptionsData.SmtpPassword = Password.Password;
            App.ServiceOptionsData.SmtpTo = ToField.Text;
            App.ServiceOptionsData.SmtpCc = CCField.Text;
            App.ServiceOptionsData.EnableSsl = SSL.IsChecked.Value;
            App.ServiceOptionsData.EmailFrom = EmailFrom.Text;
            App.ServiceOptionsData.SendGridKey = SendGridKey.Text;
        }

        /// <summary>
        /// Called from the worker thread during a test and from Task.Run in Save_Click. Failures
        /// are only written to the console, so callers carry on as if the save worked.
        /// </summary>
        private void SaveServerOptions()
        {
            try
            {

                App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Couldnt save options back to server: " + ex.Message);
            }
            
        }

        /// <summary>
        /// When connected, the form values go to the service on a thread-pool thread so the UI is
        /// not blocked; otherwise they are stored in the local settings and saved to disk.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailSetngsSve");
            if (App.IsConnectedToPriteZaService)
            {
                if (App.ServiceOptionsData == null)
                {
                    _logger.Error("ServiceOptionsData is null");
                    return;
                }
                CopyOptionsToApp();
                await Task.Run(() => SaveServerOptions());
            }
            else
            {
                Properties.Settings.Default.SMTPServer = SMTPServer.Text;
                Properties.Settings.Default.SMTPPort = SMTPPort.Text;
                Properties.Settings.Default.SMTPUser = UserName.Text;
                Properties.Settings.Default.SMTPPassword = Password.Password;
                Properties.Settings.Default.SMTPTo = ToField.Text;
                Properties.Settings.Default.SMTPCc = CCField.Text;
                Properties.Settings.Default.EnableSSL = SSL.IsChecked.Value;
                Properties.Settings.Default.EmailFrom = EmailFrom.Text;
                Properties.Settings.Default.SendGridApiKey = SendGridKey.Text;
                Properties.Settings.Default.Save();
            }
            // Shown after either save path; on the service path a save failure is swallowed, so
            // this appears anyway.
            App.Mw.SettingsContainer1.ShowSaveUi();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Retries a load that failed or returned early; a load still in progress is left alone
            // by the isGettingOptions guard.
            if (IsVisible && !_hasLoadedOptions)
            {
                LoadOptions();
            }
        }

        private protected static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Snapshot of the form values taken on the UI thread and passed to the worker through
        /// RunWorkerAsync.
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
            public string SendGridKey;
        }
    }
}
