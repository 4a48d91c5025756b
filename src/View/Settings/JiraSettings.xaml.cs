/*
 * Shows and saves the issue-tracker connection settings. When the app is connected to the service,
 * the values come from the service options; otherwise they come from the local user settings.
 * LoadOptions runs every time the control becomes visible. While it fills the controls it sets
 * both loading flags, so change handlers that fire during the fill reach Save and return without
 * writing. Save uses the same connection test as LoadOptions to pick where to write, then shows
 * the container's save indicator. The lookup button queries the server with the entered
 * credentials and fills the issue type list.
 */
using Infragistics.Controls.Interactions;
using priteZaCommon.DTO;
using quateRo.Properties;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View.Settings;
using Settings = quateRo.Properties.Settings;


/// <summary>
/// Interaction logic for JiraSettings.xaml
/// </summary>
public partial class JiraSettings : UserControl, IDisposable
{
    /// <summary>
    /// Static, so the flag is shared by every instance of this control; Save returns at once while
    /// it is true.
    /// </summary>
    static bool _loadingControls = false;
    /// <summary>
    /// Per-instance guard: a call that arrives while an earlier LoadOptions is still awaiting the
    /// server returns immediately.
    /// </summary>
    bool _isLoadingOptions = false;
    
    public JiraSettings()
    {
        InitializeComponent();
    }

    /// <summary>
    /// In the connected path the server options are refreshed before they are read, and if they are
    /// still null the fields keep whatever they held before.
    /// </summary>
    public async Task LoadOptions()
    {
        if (_isLoadingOptions)
        {
            return;
        }
    
        _isLoadingOptions = true;
        _loadingControls = true;
        try {
            if (App.IsConnectedToPriteZaService)
            {
                await App.Mw.GetServerOptions();
                if (null != App.ServiceOptionsData)
                {
                    JiraServerUrl.Text = App.ServiceOptionsData.JiraServerUrl;
                    JiraProject.Text = App.ServiceOptionsData.JiraProject;
                    JiraUser.Text = App.ServiceOptionsData.JiraUser;
                    JiraKey.Text = App.ServiceOptionsData.JiraKey;
                    // The combo is reduced to a single selected item holding the stored type; the
                    // full list of types appears only after a lookup.
                    JiraIssueTypeCombo.Items.Clear();
                    ComboBoxItem item = new ComboBoxItem() { Content = App.ServiceOptionsData.JiraIssueType, IsSelected = true };
                    JiraIssueTypeCombo.Items.Add(item);
                    JiraAutoCompleteCheckbox.IsChecked = App.ServiceOptionsData.JiraAutoComplete;
                }
                else
                {
                    Debug.WriteLine("ServiceOptionsData is null");
                }
            }
            else
            {
                JiraServerUrl.Text = Settings.Default.JiraServerUrl;
                JiraProject.Text = Settings.Default.JiraProject;
                JiraUser.Text = Settings.Default.JiraUser;
                JiraKey.Text = Settings.Default.JiraKey;
                JiraIssueTypeCombo.Items.Clear();
                ComboBoxItem item = new ComboBoxItem() { Content = Settings.Default.JiraIssueType, IsSelected = true };
                JiraIssueTypeCombo.Items.Add(item);
                JiraAutoCompleteCheckbox.IsChecked = Settings.Default.JiraAutoComplete;
            }
            _loadingControls = false;
        }
        catch (Exception ex)
        {
            logger.Error(ex);
        }

        // Both flags are reset after the catch as well, so a load that throws does not leave Save
        // disabled.
        _isLoadingOptions = false;
        _loadingControls = false;
    }

    /// <summary>
    /// Connected: writes into the shared App.ServiceOptionsData object in place and sends that
    /// object to the service. Offline: writes to the user settings and persists them.
    /// </summary>
    private void Save()
    {
        if (_loadingControls)
        {
            return;
        }

            
        App.AddFeatureUse("SlackSetngsSve");
        if (App.IsConnectedToPriteZaService)
        {
            ServiceOptions options = App.ServiceOptionsData;
            if (null == options)
            {
                Debug.WriteLine("ServiceOptionsData is null");
                return;
            }
            options.JiraKey = JiraKey.Text;
            options.JiraProject = JiraProject.Text;
            options.JiraServerUrl = JiraServerUrl.Text;
            options.JiraUser = JiraUser.Text;
            options.JiraIssueType = JiraIssueTypeCombo.Text;
            options.JiraAutoComplete = JiraAutoCompleteCheckbox.IsChecked.Value;
            App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
        }
        else
        {
            Settings.Default.JiraKey = JiraKey.Text;
            Settings.Default.JiraProject = JiraProject.Text;
            Settings.Default.JiraServerUrl = JiraServerUrl.Text;
            Settings.Default.JiraUser = JiraUser.Text;
            Settings.Default.JiraIssueType = JiraIssueTypeCombo.Text;
            Settings.Default.JiraAutoComplete = JiraAutoCompleteCheckbox.IsChecked.Value;
            Settings.Default.Save();
        }
        
        App.Mw.SettingsContainer1.ShowSaveUi();
    }

    /// <summary>
    /// Saves on every check; the loading flag stops this during LoadOptions.
    /// </summary>
    private void Check_Checked(object sender, RoutedEventArgs e)
    {
        Save();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        Save();
    }

    private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public void Dispose()
    {

    }

    /// <summary>
    /// Reads the control's Visibility rather than the event value, and reloads on each show so that
    /// values changed elsewhere appear.
    /// </summary>
    private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (this.Visibility == Visibility.Visible)
        {
            await LoadOptions();
        }
    }

    private void JiraTokensButton_Click(object sender, RoutedEventArgs e)
    {
        App.AddFeatureUse("OpenJiraKeysUrl");
        System.Diagnostics.Process.Start(new ProcessStartInfo("https://id.atlassian.com/manage-profile/security/api-tokens"));
    }

    /// <summary>
    /// Builds the client from the text currently in the fields, including unsaved edits, fetches
    /// all projects, and picks the first whose Key equals the project text exactly (== is
    /// case-sensitive). If no project matches, the combo stays empty and no error is shown.
    /// </summary>
    private async void JiraIssueLookupButton_Click(object sender, RoutedEventArgs e)
    {

        App.AddFeatureUse("JiraIssueLookup");
        
        try {
            ErrorText.Visibility = Visibility.Hidden;
            // Cleared before the request, so a failed lookup leaves the list empty.
            JiraIssueTypeCombo.Items.Clear();
            Atlassian.Jira.Jira jira = Atlassian.Jira.Jira.CreateRestClient(JiraServerUrl.Text, JiraUser.Text, JiraKey.Text);
            var projects = await jira.Projects.GetProjectsAsync();

            var project = projects.FirstOrDefault( x => x.Key == JiraProject.Text);
            if (null != project)
            { 
                var issues = await project.GetIssueTypesAsync();
                // Types are added as items sorted by Name.
                foreach (var issue in issues.OrderBy(x => x.Name))
                {
                    ComboBoxItem item = new ComboBoxItem() { Content = issue };
                    JiraIssueTypeCombo.Items.Add(item);
                }
            }
        }
        catch (Exception ex)
        {
            string error = ex.Message;
            // When there is an inner exception, its message replaces the outer message in both the
            // error text and the tooltip.
            if (null != ex.InnerException)
            {
                error = ex.InnerException.Message;
            }

            ErrorText.Visibility = Visibility.Visible;
            ErrorText.Text = error;
            ErrorText.ToolTip = error;
            logger.Error(ex);

        }


    }
} 
