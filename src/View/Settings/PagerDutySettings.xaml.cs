/*
 * Edits a single PagerDuty integration key. The key is kept in the connected service's options, or
 * in the local user settings when there is no service connection. LoadOptions is async and runs
 * each time the control becomes visible: it fetches the server options first and then shows the
 * key. Save writes the text box back to the same place the key was loaded from and reports the
 * save. Two static flags govern the order: _isLoadingOptions drops overlapping loads, and
 * _loadingControls keeps Save from running until a load has completed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using priteZaCommon;
using System.Diagnostics;
using quateRo.Properties;
using priteZaCommon.DTO;
using static System.Int32;
using System.DirectoryServices.ActiveDirectory;
using priteZaCommon.Models;
using Xceed.Wpf.Toolkit;
using priteZaCommon.Sql;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security;
using System.Security.Cryptography;
using UserControl = System.Windows.Controls.UserControl;

namespace quateRo.View.Settings
{
    public partial class PagerDutySettings
    {
        static private bool _loadingControls = true;
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so a load in progress in one instance makes a load in any other instance return
        /// at once.
        /// </summary>
        private static bool _isLoadingOptions;

        public PagerDutySettings()
        {
            InitializeComponent();
        }

        public async Task LoadOptions()
        {
            if (_isLoadingOptions)
            {
                return;
            }
            // Set before the first await so that a second call arriving while GetServerOptions is
            // pending returns instead of starting a second fetch.
            _isLoadingOptions = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    await App.Mw.GetServerOptions();
                    if (App.ServiceOptionsData != null)
                    {
                        PagerDutyIntegrationKey.Text = App.ServiceOptionsData.PagerDutyIntegrationKey;
                    }
                    else
                    {
                        Debug.WriteLine("ServiceOptionsData is null");
                    }
                }
                else
                {
                    // without a service connection the key comes from the local application settings
                    PagerDutyIntegrationKey.Text = Properties.Settings.Default.PagerDutyIntegrationKey;
                }
                // Reached only if nothing above threw, so a failed first load leaves Save disabled
                // until a later load succeeds.
                _loadingControls = false;
            }
            catch (Exception err)
            {
                logger.Error(err);
            }
            // Reset after the catch rather than inside the try, so a failed load does not block
            // later loads.
            _isLoadingOptions = false;
        }

        private void Save()
        {
            if (_loadingControls)
            {
                return;
            }
            App.AddFeatureUse("SlackSetngsSve");
            if (App.IsConnectedToPriteZaService)
            {
                var options = App.ServiceOptionsData;
                if (options == null)
                {
                    logger.Error("ServiceOptionsData is null");
                    return;
                }
                // The key is written into the App.ServiceOptionsData object itself, and the whole
                // options object, with its other fields, is sent to the service.
                options.PagerDutyIntegrationKey = PagerDutyIntegrationKey.Text;
                App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
            }
            else
            {
                Properties.Settings.Default.PagerDutyIntegrationKey = PagerDutyIntegrationKey.Text;
                Properties.Settings.Default.Save();
            }
            App.Mw.SettingsContainer1.ShowSaveUi();
        }

        private void Check_Checked(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                // Not awaited: the handler returns while the load continues, and exceptions inside
                // LoadOptions are logged there.
                LoadOptions();
            }
        }
    }
}
