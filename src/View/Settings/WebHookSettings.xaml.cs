/*
 * Shows and saves the two alert webhook URLs, major and minor. They are read from the service
 * options when the app is connected and from the local user settings otherwise. LoadOptions runs
 * whenever the control becomes visible and clears _loadingControls when it finishes. Save does
 * nothing until that happens, then writes back to the same source it read from and shows the
 * container's save indicator.
 */
using quateRo.Properties;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View.Settings;
using Settings = quateRo.Properties.Settings;


/// <summary>
/// Interaction logic for WebHookSettings.xaml
/// </summary>
public partial class WebHookSettings : UserControl
{
    /// <summary>
    /// Starts true for each instance and is cleared only by a load that finishes without an
    /// exception; until then Save does nothing.
    /// </summary>
    bool _loadingControls = true;
    /// <summary>
    /// A LoadOptions call made while another is still awaiting the server returns immediately.
    /// </summary>
    bool _isLoadingOptions = false;

    public WebHookSettings()
    {
        InitializeComponent();
    }

    public async Task LoadOptions()
    {
        if (_isLoadingOptions)
        {
            return;
        }
    
        _isLoadingOptions = true;
        try {
            if (App.IsConnectedToPriteZaService)
            {
                await App.Mw.GetServerOptions();
                if (null != App.ServiceOptionsData)
                {
                    MajorAlertWebHookUrl.Text = App.ServiceOptionsData.TeamsMajorAlertWebHookUrl;
                    MinorAlertWebHookUrl.Text = App.ServiceOptionsData.TeamsMinorAlertWebHookUrl;
                }
                else
                {
                    Debug.WriteLine("ServiceOptionsData is null");
                }
            }
            else
            {

                MajorAlertWebHookUrl.Text = Settings.Default.TeamsMajorAlertWebHookUrl;
                MinorAlertWebHookUrl.Text = Settings.Default.TeamsMinorAlertWebHookUrl;
            }
            // This line runs only when no exception occurred, so a failed load leaves saving
            // disabled.
            _loadingControls = false;
        }
        catch (Exception ex)
        {
            logger.Error(ex);
        }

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

            
            // The shared options object is changed in place, and that same object is sent to the
            // service.
            var opts = App.ServiceOptionsData;
            if (null == opts)
            {
                logger.Error("ServiceOptionsData is null");
                return;
            }
            opts.TeamsMajorAlertWebHookUrl = MajorAlertWebHookUrl.Text;
            opts.TeamsMinorAlertWebHookUrl = MinorAlertWebHookUrl.Text;
            App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
        }
        else
        {
            Settings.Default.TeamsMajorAlertWebHookUrl = MajorAlertWebHookUrl.Text;
            Settings.Default.TeamsMinorAlertWebHookUrl = MinorAlertWebHookUrl.Text;
            Settings.Default.Save();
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

    private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (this.Visibility == Visibility.Visible)
        {
            // The returned task is not awaited, so the handler returns before loading finishes;
            // exceptions are caught inside LoadOptions.
            LoadOptions();
        }
    }
 
}
