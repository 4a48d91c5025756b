/*
 * Edits the web proxy URL, user name and password. They are stored in the service's options when
 * connected and in local user settings otherwise. LoadOptions runs when the control becomes
 * visible and fills the fields. Only the save button calls Save, which copies all three fields
 * back and plays the save animation, and Save stays inactive until a load succeeds.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View.Settings
{
    /// <summary>
    /// Interaction logic for WebProxySettings.xaml
    /// </summary>
    public partial class WebProxySettings : UserControl
    {
        static string bgwMode = "loading";
        bool _loadingControls = true;
        /// <summary>
        /// Prevents overlapping loads while GetServerOptions is being awaited; a repeated call
        /// returns immediately.
        /// </summary>
        bool _isLoadingOptions = false;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public WebProxySettings()
        {
            InitializeComponent();
        }

        public async Task LoadOptions()
        {
            if (_isLoadingOptions) return;
            _isLoadingOptions = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    await App.Mw.GetServerOptions();
                    if (App.ServiceOptionsData != null)
                    {
                        WebProxyUrl.Text = App.ServiceOptionsData.WebProxyUrl;
                        WebProxyUserName.Text = App.ServiceOptionsData.WebProxyUserName;
                        WebProxyPassword.Password = App.ServiceOptionsData.WebProxyPassword;
                    }
                    else
                    {
                        Debug.WriteLine("ServiceOptionsData is null");
                    }
                }
                else
                {
                    WebProxyUrl.Text = Properties.Settings.Default.WebProxyUrl;
                    WebProxyUserName.Text = Properties.Settings.Default.WebProxyUserName;
                    WebProxyPassword.Password = Properties.Settings.Default.WebProxyPassword;
                }
                // Save stays a no-op until a load reaches this point without an exception
                // and with options data available when connected.
                _loadingControls = App.IsConnectedToPriteZaService && App.ServiceOptionsData == null;
            }
            catch (Exception ex)
            {
                // An exception leaves _loadingControls at its previous value. Save stays off if
                // the first load failed, but stays on if an earlier load had succeeded.
                logger.Error(ex);
            }
            // Cleared after the catch so that a failing load does not block the next one.
            _isLoadingOptions = false;
        }

        void Save()
        {
            // For example, a load while offline sets the flag to false, so the save button writes
            // to local settings. A connected load with no options data leaves it true, and the
            // button then does nothing.
            if (_loadingControls) return;
            App.AddFeatureUse("ProxySetngsSve");
            if (App.IsConnectedToPriteZaService)
            {
                var data = App.ServiceOptionsData;
                data.WebProxyUrl = WebProxyUrl.Text;
                data.WebProxyUserName = WebProxyUserName.Text;
                data.WebProxyPassword = WebProxyPassword.Password;
                App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
            }
            else
            {
                Properties.Settings.Default.WebProxyUrl = WebProxyUrl.Text;
                Properties.Settings.Default.WebProxyUserName = WebProxyUserName.Text;
                Properties.Settings.Default.WebProxyPassword = WebProxyPassword.Password;
                Properties.Settings.Default.Save();
            }
            App.Mw.SettingsContainer1.ShowSaveUi();
        }

        /// <summary>
        /// Text and password changes do nothing here; edits reach storage only through the save
        /// button.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void WebProxyPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This checks the control's own Visibility, so a load also runs when IsVisible turns
            // false because a parent is hidden.
            if (this.Visibility == Visibility.Visible)
            {
                await LoadOptions();
            }
        }
    }
}
