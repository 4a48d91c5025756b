using System;
using System.Windows;
using priteZaCommon;

namespace quateRo.View
{
    /// <summary>
    /// The background service's connection and licence state; its DataContext is the service's
    /// PriteZaServerStatus.
    /// </summary>
    public partial class ServiceStatus
    {
        private ConnectionWizardMode? _connectModeOnExit;

        public ServiceStatus()
        {
            InitializeComponent();
            Owner = App.Mw;
            ShowStatus();
        }

        /// <summary>
        /// The connection wizard cannot open over this modal window, so it opens once this one has
        /// closed.
        /// </summary>
        public void ShowConnectSqlWindowOnExit(ConnectionWizardMode mode)
        {
            _connectModeOnExit = mode;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (_connectModeOnExit.HasValue)
            {
                var mode = _connectModeOnExit.Value;
                App.Mw.Dispatcher.BeginInvoke((Action)(() => App.Mw.ShowConnectionWizard(mode)));
            }
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ShowStatus();
        }

        private void ShowStatus()
        {
            ConnectionText.Text = App.IsConnectedToPriteZaService
                ? "Connected to the " + App.AppTitleShort + " service."
                : "Not connected to the " + App.AppTitleShort + " service.";

            if (!(DataContext is PriteZaServerStatus status))
            {
                LicenseText.Text = "The service's licence state is not known.";
                ExpiryText.Text = "";
                return;
            }

            // DateTime.MinValue means the licence has no end date.
            var expiry = status.IsDemoLicense ? status.DemoExpiryDt : status.LicenseExpiryDt;
            LicenseText.Text = status.IsDemoLicense ? "The service runs on a demo licence." : "The service runs on a full licence.";
            if (expiry == DateTime.MinValue)
            {
                ExpiryText.Text = "The licence does not expire.";
            }
            else if (expiry < DateTime.Now)
            {
                ExpiryText.Text = "The licence expired on " + expiry.ToString("D") + ".";
            }
            else
            {
                ExpiryText.Text = "The licence expires on " + expiry.ToString("D") + ".";
            }
        }
    }
}
