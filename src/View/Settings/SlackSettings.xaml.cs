/*
 * Edits the Slack notification settings: channel, user name, URL and two switches. They are kept
 * in the service's options when connected and in local user settings otherwise. Each time the
 * control becomes visible, LoadOptions refreshes the server options and fills the fields, and Save
 * writes all five values back and plays the save animation. Text edits save nothing on their own;
 * only a check box change or the save button calls Save, and Save does nothing until a load has
 * completed.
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
    /// Interaction logic for SlackSettings.xaml
    /// </summary>
    public partial class SlackSettings : UserControl
    {
        /// <summary>
        /// Keeps Save inactive while LoadOptions assigns IsChecked, which can raise the Checked
        /// handler. It is set to false only after a load completes without an exception.
        /// </summary>
        bool _loadingControls = true;
        bool _isLoadingOptions = false;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public SlackSettings()
        {
            InitializeComponent();
        }

        public async Task LoadOptions()
        {
            // Prevents a second load from starting while the first is awaiting GetServerOptions.
            // The flag is cleared after the catch, so a failed load does not block later ones.
            if (_isLoadingOptions) return;
            _isLoadingOptions = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    await App.Mw.GetServerOptions();
                    if (App.ServiceOptionsData != null)
                    {
                        SlackChannel.Text = App.ServiceOptionsData.SlackChannel;
                        SlackUserName.Text = App.ServiceOptionsData.SlackUserName;
                        SlackUrl.Text = App.ServiceOptionsData.SlackUrl;
                        SlackIncludeMinorCheck.IsChecked = App.ServiceOptionsData.SlackIncludeMinor;
                        SlackSendSummary.IsChecked = App.ServiceOptionsData.SlackSendSummary;
                    }
                    else
                    {
                        Debug.WriteLine("ServiceOptionsData is null");
                    }
                }
                else
                {
                    SlackChannel.Text = Properties.Settings.Default.SlackChannel;
                    SlackUserName.Text = Properties.Settings.Default.SlackUserName;
                    SlackUrl.Text = Properties.Settings.Default.SlackUrl;
                    SlackIncludeMinorCheck.IsChecked = Properties.Settings.Default.SlackIncludeMinor;
                    SlackSendSummary.IsChecked = Properties.Settings.Default.SlackSendSummary;
                }
                // Also reached when connected but the options data was null, which leaves the
                // fields unchanged. Save then logs an error and stops.
                _loadingControls = false;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            _isLoadingOptions = false;
        }

        void Save()
        {
            if (_loadingControls) return;
            App.AddFeatureUse("SlackSetngsSve");
            if (App.IsConnectedToPriteZaService)
            {
                var data = App.ServiceOptionsData;
                if (data == null)
                {
                    logger.Error("ServiceOptionsData is null");
                    return;
                }
                data.SlackChannel = SlackChannel.Text;
                data.SlackUrl = SlackUrl.Text;
                data.SlackUserName = SlackUserName.Text;
                // IsChecked is a nullable bool, so reading .Value relies on each check box holding
                // true or false.
                data.SlackIncludeMinor = SlackIncludeMinorCheck.IsChecked.Value;
                data.SlackSendSummary = SlackSendSummary.IsChecked.Value;
                App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
            }
            else
            {
                Properties.Settings.Default.SlackChannel = SlackChannel.Text;
                Properties.Settings.Default.SlackUserName = SlackUserName.Text;
                Properties.Settings.Default.SlackUrl = SlackUrl.Text;
                Properties.Settings.Default.SlackIncludeMinor = SlackIncludeMinorCheck.IsChecked.Value;
                Properties.Settings.Default.SlackSendSummary = SlackSendSummary.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            // Runs on both the service path and the local path, after the values are written.
            App.Mw.SettingsContainer1.ShowSaveUi();
        }

        private void SlackUrl_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void SlackChannel_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void SlackUserName_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void Check_Checked(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This checks the control's own Visibility property rather than the new IsVisible
            // value. A load therefore runs on any IsVisible change while Visibility is Visible,
            // including when a parent is hidden.
            if (this.Visibility == Visibility.Visible)
            {
                await LoadOptions();
            }
        }
    }
}
