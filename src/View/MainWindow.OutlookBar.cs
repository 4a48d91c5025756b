/*
 * Drives the main window's navigation bar. Bar group changes, tree events, context menus and
 * command bindings route to Show* methods. Each creates its dashboard or settings control on first
 * use, adds it to the window, hides the other dashboards and makes the chosen one visible. The
 * shared field liveControlToHide is set by SetLiveControlToHide and cleared when the dashboard
 * being shown is that same control. Gated features return early after a license warning when the
 * engine is Lite with no service connection. Settings panels share one SettingsContainer whose
 * content grid holds one control at a time, swapped by AddSettingControlToContainer.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Infragistics.Controls.Menus;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors.Events;
using Infragistics.Windows.OutlookBar;
using Infragistics.Windows.OutlookBar.Events;
using priteZaCommon;
using priteZaCommon.Models;
using priteZaCommon.Vm;
using quateRo;
using quateRo.View.Alerts;
using quateRo.View.Azure;
using quateRo.View.Settings;
using quateRo.View.Sql;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.Sql;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;
using MahApps.Metro.Controls;
using CommunityToolkit.Mvvm.Messaging;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Shows the index maintenance dashboard, creating and adding it on first use. This method
        /// has no Lite check of its own; ShowIndexMaintIfAllowed wraps it for the bar-change path.
        /// The grid's ItemsSource is reassigned to the view model's CurrentDetailsList on every
        /// call and the defragment tab is reselected, so returning here always lands on that tab.
        /// The schema refresh is awaited last, after the dashboard is already visible.
        /// </summary>
        public async Task ShowIndexDashboard()
        {
            App.AddFeatureUse(nameof(ShowIndexDashboard));
            if (IndexDash1 == null)
            {
                IndexDash1 = new IndexMaintenanceDash();
                AddControlToMainWindow(IndexDash1);
            }
            SetLiveControlToHide();
            // Clearing liveControlToHide when it already is the index dashboard stops the field
            // from pointing at the control about to be shown.
            if (liveControlToHide is IndexMaintenanceDash) liveControlToHide = null;

            // Hide every dashboard first, then set this one visible; the show methods below all
            // keep this order so the target is the one left showing.
            HideDashboards();
            IndexDash1.Visibility = Visibility.Visible;
            Debug.WriteLine("IndexDash1.Visibility = Visibility.Visible;");
            IndexDash1.dataGridPendingIndexes.ItemsSource = IndexDash1.Vm.CurrentDetailsList;
            IndexDash1.tabDefragment.IsSelected = true;
            await IndexDash1.RefreshSchemasIfEmpty();
        }

        /// <summary>
        /// Shows the performance tuning dashboard and, when optionalNodeVm is given, selects the
        /// matching node in its tree. The bar-changing handler passes isReplacingLiveControl as
        /// true, and only then is SetLiveControlToHide called here. Any exception, including a
        /// failed cast of a tree item to PerfTuningNodeVM, is logged and not rethrown.
        /// </summary>
        public void ShowPerfTuningDashboard(bool isReplacingLiveControl = false, TreeViewItemVM optionalNodeVm = null)
        {
            // Lite engine with no service connection: the license warning is shown and nothing
            // else changes, not even the bar selection.
            if (CheckIsLiteNoService(true))
            {
                return;
            }

            App.AddFeatureUse(nameof(ShowPerfTuningDashboard));
            try
            {
                // Selecting the bar group here keeps the navigation bar in step when the dashboard
                // is opened by a call rather than by a bar click.
                PerformanceTuningBar.IsSelected = true;
                if (PerfTuningDash1 == null)
                {
                    PerfTuningDash1 = new PerfTuningDash();
                    AddControlToMainWindow(PerfTuningDash1);
                }

                if (isReplacingLiveControl)
                {
                    SetLiveControlToHide();
                }

                if (liveControlToHide is PerfTuningDash)
                {
                    liveControlToHide = null;
                }

                HideDashboards();
                PerfTuningDash1.Visibility = Visibility.Visible;
                PerfTuningDash1.TabSuggestions.IsSelected = true;
                // if we're connecting to a node from another section, we should set the focus on that one
                if (optionalNodeVm != null)
                {
                    // are we looking at a server node?
                    if (optionalNodeVm is SqlServerVMDt || optionalNodeVm is DesktopAzureServerVM)
                    {
                        // Server view models sit at the root of the tuning tree, so only root
                        // nodes are compared; every root whose SchemaObject == the passed node is
                        // selected.
                        foreach (PerfTuningNodeVM nodeVm in TreeViewPerfObjects.ItemsSource)
                        {
                            if (nodeVm.SchemaObject == optionalNodeVm)
                            {
                                nodeVm.IsSelected = true;
                            }
                        }
                    }

                    // Database view models are children of server nodes, so the search goes one
                    // level down. On a match the child is selected and its parent expanded so the
                    // selection is visible. Example: a SqlDbVM under a server's root node selects
                    // that child and expands that root. Deeper levels are not searched.
                    bool isAnyInstance = optionalNodeVm is DesktopAzureDbVM || optionalNodeVm is SqlDbVM;
                    if (isAnyInstance)
                    {
                        foreach (PerfTuningNodeVM nodeVm in TreeViewPerfObjects.ItemsSource)
                        {
                            foreach (PerfTuningNodeVM child in nodeVm.Children)
                            {
                                if (child.SchemaObject == optionalNodeVm)
                                {
                                    child.IsSelected = true;
                                    nodeVm.IsExpanded = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Shows the global metrics hub behind the same Lite check. On first use the hub is built
        /// around GlobalMetricsVm, and the metrics grid gets that view model as its DataContext.
        /// SyncSqlServersToGlobalMetrics runs on every call, before the hub is shown, not only at
        /// creation.
        /// </summary>
        public void ShowGlobalMetrics(TreeViewItemVM optionalNodeVm = null)
        {
            if (CheckIsLiteNoService(true))
            {
                return;
            }

            App.AddFeatureUse(nameof(ShowGlobalMetrics));
            try
            {
                GlobalMetricsBar.IsSelected = true;
                if (MetricsHub1 == null)
                {
                    MetricsHub1 = new MetricsHub(GlobalMetricsVm);
                    GlobalMetricsGrid.DataContext = GlobalMetricsVm;
                    AddControlToMainWindow(MetricsHub1);
                }
                SyncSqlServersToGlobalMetrics();
                SetLiveControlToHide();
                if (liveControlToHide is MetricsHub) liveControlToHide = null;
                HideDashboards();
                MetricsHub1.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Shows the Azure costs view with the same create-once, hide-others, show sequence; it has
        /// no Lite check. Exceptions are logged rather than surfaced.
        /// </summary>
        public async Task ShowAzureCosts(TreeViewItemVM optionalNodeVm = null)
        {
            App.AddFeatureUse(nameof(ShowAzureCosts));
            try
            {
                if (AzureCosts1 == null)
                {
                    AzureCosts1 = new AzureCosts();
                    AddControlToMainWindow(AzureCosts1);
                }
                SetLiveControlToHide();
                if (liveControlToHide is AzureCosts) liveControlToHide = null;
                HideDashboards();
                AzureCosts1.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Reloads schemas unconditionally, unlike the if-empty refresh in ShowIndexDashboard.
        /// IndexDash1 must already exist; this handler does not create it.
        /// </summary>
        private async void RefreshIndexStructureButton_Click(object sender, RoutedEventArgs e)
        {
            await IndexDash1.RefreshSchemas();
        }

        /// <summary>
        /// The cast requires the selected item to be a TreeViewItemVM; a null selection is stored
        /// as null.
        /// </summary>
        private async void IndexServerVmTreeGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IndexDash1.Vm.CurrentSelectedIndexTreeNode = (TreeViewItemVM)TreeViewIndexMaintenance.SelectedItem; // need to set this since double click might be opening a new window
            await ShowIndexDashboard();
        }

        private async void TreeViewIndexMaintenance_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            App.AddFeatureUse("IndexsTreeViewClick");
            var tree = (TreeView)sender;
            // SelectedItem becomes null when the selection is cleared, and binding is skipped
            // then.
            if (tree.SelectedItem != null)
            {
                await BindIndexTreeNode((TreeViewItemVM)TreeViewIndexMaintenance.SelectedItem);
            }
        }

        /// <summary>
        /// Shows the wait cursor while the dashboard binds the node. An exception from the bind is
        /// logged rather than rethrown, so the cursor returns to the arrow in both outcomes.
        /// </summary>
        private async Task BindIndexTreeNode(TreeViewItemVM tvi)
        {
            Cursor = Cursors.Wait;
            try
            {
                await IndexDash1.BindTreeNode(tvi);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            Cursor = Cursors.Arrow;
        }

        private void IndexCompleteListItem_Selected(object sender, RoutedEventArgs e)
        {
        }

        private async void RefreshIndexNodeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await IndexDash1.RefreshSchemas();
        }

        private async void IndexRefresh_DB_SchemaMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the tree node it was opened on. Selecting that node
            // first keeps the tree highlight matching the node being reloaded.
            var sc = (MenuItem)sender;
            var nodeVm = (TreeViewItemVM)sc.DataContext;
            nodeVm.IsSelected = true;
            await BindIndexTreeNode(nodeVm);
        }

        private async void AnalyzeIndexNodeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var sc = (MenuItem)sender;
            // Order matters here. The node is made current on the view model before the dashboard
            // is shown. The analysis starts only after ShowIndexDashboard, including its schema
            // refresh, has completed.
            var nodeVm = (TreeViewItemVM)sc.DataContext;
            nodeVm.IsSelected = true;
            IndexDash1.Vm.SetCurrentTreeNode(nodeVm);
            await ShowIndexDashboard();
            await IndexDash1.ExecuteAnal(true);
        }

        private void JobIndexTree_Checked(object sender, RoutedEventArgs e)
        {
            // Check and uncheck both call the same recompute, so the job selection is rederived
            // from the tree's state after either change.
            UpdateIndexJobSelections();
        }

        private void JobIndexTree_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateIndexJobSelections();
        }

        private void UpdateIndexJobSelections()
        {
            IndexDash1.UpdateCurrentIndexJobSelectionFromTree();
        }

        private async void xamOutlookBar_SelectedGroupChanged(object sender, RoutedEventArgs e)
        {
            // Handles the live servers and settings groups. It also handles alerts, which the
            // changing handler below shows as well. The branches are exclusive and tested in this
            // order.
            Debug.WriteLine("xamOutlookBar_SelectedGroupChanged");

            if (LiveServersBar.IsSelected)
            {
                await ShowLiveServers();
            }
            else if (SettingsBar.IsSelected)
            {
                ShowSettings();
            }
            else if (AlertsBar.IsSelected)
            {
                ShowAlertsScreenIfAllowed();
            }
        }

        /// <summary>
        /// Returns true only when both conditions hold: the engine is Lite and there is no
        /// connection to the service. Example: Lite but connected returns false, so the features
        /// work through the service. showWarning decides whether the license warning is shown
        /// before returning true.
        /// </summary>
        bool CheckIsLiteNoService(bool showWarning = true)
        {
            if (App.EngineVersion == App.EngineVersionEnum.Lite && !App.IsConnectedToPriteZaService)
            {
                if (showWarning) ShowEnterpriseLicenseWarning();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each *IfAllowed wrapper stops after the warning in the Lite-without-service case;
        /// otherwise it shows its feature.
        /// </summary>
        void ShowAlertsScreenIfAllowed()
        {
            if (CheckIsLiteNoService(true))
            {
                return;
            }
            ShowEnterpriseAlerts();
        }

        void ShowPerfHistoryIfAllowed()
        {
            if (CheckIsLiteNoService(true))
            {
                return;
            }
            ShowHistory();
        }

        async Task ShowIndexMaintIfAllowed()
        {
            if (CheckIsLiteNoService(true))
            {
                return;
            }
            await ShowIndexDashboard();
        }

        /// <summary>
        /// The first call creates the application settings control and loads it through
        /// AddSettingControlToContainer, which also shows the container. Later calls only bring the
        /// container back, keeping whichever panel was loaded last. In both cases the server and
        /// local warnings are recomputed. If the recipients control exists, it is repopulated.
        /// </summary>
        public void ShowSettings()
        {
            SetLiveControlToHide();
            if (DesktopApp1 == null)
            {
                DesktopApp1 = new DesktopApplication();
                AddSettingControlToContainer(DesktopApp1, "Application");
            }
            else
            {
                HideDashboards();
                SettingsContainer1.Visibility = Visibility.Visible;
            }

            UpdateSettingServerWarning();

            // Email users control
            EmailUsers1?.PopulateData();
        }

        /// <summary>
        /// Switches the settings tree between its server and local sections based on the service
        /// connection. When connected, the not-connected warning hides, the local panel collapses
        /// and SettingsLocalServerWarning shows. When not connected, the reader and local warnings
        /// hide, the server warning and local panel show, and the server panel collapses.
        /// </summary>
        public void UpdateSettingServerWarning()
        {
            try
            {
                if (SettingsServerWarning == null) return; // protect from not seeing it on load
                if (App.IsConnectedToPriteZaService)
                {
                    SettingsServerWarning.Visibility = Visibility.Collapsed;
                    SettingsServerPanel.Visibility = Visibility.Visible;
                    SettingsLocalServerWarning.Visibility = Visibility.Visible;
                    SettingsLocalPanel.Visibility = Visibility.Collapsed;
                    // Example: connected with the reader role ends with SettingsServerPanel
                    // collapsed and the reader warning visible, even though the panel was made
                    // visible just above.
                    if (App.ServiceRoleIsReader)
                    {
                        SettingsServerReaderWarning.Visibility = Visibility.Visible;
                        SettingsServerPanel.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        SettingsServerReaderWarning.Visibility = Visibility.Collapsed;
                        SettingsServerPanel.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    SettingsServerReaderWarning.Visibility = Visibility.Collapsed;
                    SettingsServerWarning.Visibility = Visibility.Visible;
                    SettingsServerPanel.Visibility = Visibility.Collapsed;
                    SettingsLocalServerWarning.Visibility = Visibility.Collapsed;
                    SettingsLocalPanel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private void TreeViewIndexMaintenance_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        private async void IndexMaintenance_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // This command path calls ShowIndexDashboard directly, so the Lite check in
            // ShowIndexMaintIfAllowed is not part of it; IndexMaintenance_CanExecute gates the
            // command instead.
            await ShowIndexDashboard();
            IndexesBar.IsSelected = true;
        }

        private void IndexMaintenance_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is enabled only when App.IsEnterpriseEnabled() returns true. WPF
            // requeries this to enable or disable the controls bound to the command.
            if (App.IsEnterpriseEnabled())
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        private void GiveFeedback_Click(object sender, EventArgs e)
        {

            // Reuses the exit dialog as a feedback form. The demo thank-you part is hidden and the
            // title replaced before the dialog opens modally, so the handler blocks until it
            // closes.
            var ed = new ExitDialog();
            ed.HideDemoThanks();
            ed.Title = "Give Feedback";
            ed.ShowDialog();
        }

        private void SettingDesktopApp_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each settings entry creates its control once and keeps it in a field, so a panel's
            // state survives switching to other panels and back.
            if (DesktopApp1 == null) DesktopApp1 = new DesktopApplication();
            AddSettingControlToContainer(DesktopApp1, "Desktop Preferences");
        }

        private void SettingDesktopLogging_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (PerfDataLogging1 == null) PerfDataLogging1 = new PerfDataLogging();
            AddSettingControlToContainer(PerfDataLogging1, "Performance Data Logging");
        }

        private void SettingDesktopTimings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DefaultSqlOptions1 == null) DefaultSqlOptions1 = new DefaultSqlOptions();
            AddSettingControlToContainer(DefaultSqlOptions1, "Default SQL Connection Options");
        }

        void CheckSettingContainerExists()
        {
            // Creates the shared container on first use and adds it to the window; every settings
            // panel is shown through it.
            if (SettingsContainer1 == null)
            {
                SettingsContainer1 = new SettingsContainer();
                AddControlToMainWindow(SettingsContainer1);
            }
        }

        /// <summary>
        /// Replaces whatever is in the container's content grid with ct and sets the heading.
        /// Clearing the children first is required: a WPF element can have only one parent, and
        /// desktop and server entries reuse the same control instance. The grid's DataContext is
        /// set to null before the swap, so the new control does not inherit a context left on the
        /// grid for an earlier panel.
        /// </summary>
        void AddSettingControlToContainer(UserControl ct, string title)
        {
            CheckSettingContainerExists();
            SettingsContainer1.SettingsContentGrid.DataContext = null;
            SettingsContainer1.SettingsContentGrid.Children.Clear();
            SettingsContainer1.SettingsContentGrid.Children.Add(ct);
            SettingsContainer1.SettingsTitle.Text = title;
            HideDashboards();
            SettingsContainer1.Visibility = Visibility.Visible;
        }

        private void SettingDesktopEmail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DesktopEmail1 == null) DesktopEmail1 = new DesktopEmail();
            AddSettingControlToContainer(DesktopEmail1, "Email");
        }

        private void SettingDesktopEmailUsers_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowEmailRecipientsSettings();
        }

        /// <summary>
        /// A new EmailUsers is not populated here; an existing one is refreshed. The control is
        /// switched to user mode before it is placed in the container.
        /// </summary>
        public void ShowEmailRecipientsSettings()
        {
            if (EmailUsers1 == null)
            {
                EmailUsers1 = new EmailUsers();
            }
            else
            {
                EmailUsers1.PopulateData(); // performance hit!
            }

            EmailUsers1.SetUserMode();
            AddSettingControlToContainer(EmailUsers1, "Alert Recipients");
        }

        public void ShowSlackSettings()
        {
            if (SlackSettings1 == null) SlackSettings1 = new SlackSettings();
            AddSettingControlToContainer(SlackSettings1, "Slack");
        }

        public void ShowCloudProviderSettings()
        {
            if (CloudProvidersSettings1 == null) CloudProvidersSettings1 = new CloudProviders();
            AddSettingControlToContainer(CloudProvidersSettings1, "Cloud Providers");
        }


        /// <summary>
        /// Opens the settings section, then loads the server groups panel. ShowSettings runs both
        /// before and after SettingsBar is selected, and selecting that group can raise the
        /// group-changed handler, which calls ShowSettings too. AddSettingControlToContainer runs
        /// after all of these, so server groups is the panel left in the container. The tree is
        /// then expanded for server connection status.
        /// </summary>
        public void ShowServerGroupSettings()
        {
            if (ServerGroups1 == null) ServerGroups1 = new ServerGroups();
            ShowSettings();
            App.Mw.SettingsBar.IsSelected = true;
            App.Mw.ShowSettings();
            AddSettingControlToContainer(ServerGroups1, "Server Groups");

            // Expand the tree for server connections
            App.Mw.ExpandSettingsForServerConnectionStatus();
        }

        public void ShowWebHookSettings()
        {
            if (WebHookSettings1 == null) WebHookSettings1 = new WebHookSettings();
            AddSettingControlToContainer(WebHookSettings1, "Teams");
        }

        public void ShowEmailSettings()
        {
            if (DesktopEmail1 == null) DesktopEmail1 = new DesktopEmail();
            AddSettingControlToContainer(DesktopEmail1, "Email");
        }

        private void SettingDesktopEmailGroups_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Group mode here: the control is placed first, then switched to group mode and
            // populated. The recipients paths set user mode before placing it.
            if (EmailUsers1 == null) EmailUsers1 = new EmailUsers();
            AddSettingControlToContainer(EmailUsers1, "Alert Groups");
            EmailUsers1.SetGroupMode();
            EmailUsers1.PopulateData();
        }

        private void SettingDesktopSlack_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowSlackSettings();
        }

        private void SettingDesktopWebHook_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowWebHookSettings();
        }

        private void SettingDesktopPagerDuty_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (PagerDutySettings1 == null) PagerDutySettings1 = new PagerDutySettings();
            AddSettingControlToContainer(PagerDutySettings1, "Pager Duty");
        }

        private void SettingDesktopJira_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (JiraSettings1 == null) JiraSettings1 = new JiraSettings();
            AddSettingControlToContainer(JiraSettings1, "Jira");
        }

        private void SettingDesktopProxy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (WebProxySettings1 == null) WebProxySettings1 = new WebProxySettings();
            AddSettingControlToContainer(WebProxySettings1, "Web Proxy");
        }

        private void SettingServerLogging_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (PerfDataLogging1 == null) PerfDataLogging1 = new PerfDataLogging();
            // Server entries reuse the desktop entries' control instances. They differ only in the
            // heading, which appends the short application title followed by Server.
            AddSettingControlToContainer(PerfDataLogging1, $"Performance Data Logging ({App.AppTitleShort} Server)");
        }

        private void SettingServerTimings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DefaultSqlOptions1 == null) DefaultSqlOptions1 = new DefaultSqlOptions();
            AddSettingControlToContainer(DefaultSqlOptions1, $"Default SQL Connection Options ({App.AppTitleShort} Server)");
        }

        private void SettingServerEmail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DesktopEmail1 == null) DesktopEmail1 = new DesktopEmail();
            AddSettingControlToContainer(DesktopEmail1, $"Email ({App.AppTitleShort} Server)");
        }

        private void SettingServerSlack_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (SlackSettings1 == null) SlackSettings1 = new SlackSettings();
            AddSettingControlToContainer(SlackSettings1, $"Slack ({App.AppTitleShort} Server)");
        }

        private void SettingServerWebHook_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (WebHookSettings1 == null) WebHookSettings1 = new WebHookSettings();
            AddSettingControlToContainer(WebHookSettings1, $"Teams ({App.AppTitleShort} Server)");
        }

        private void SettingServerPagerDuty_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (PagerDutySettings1 == null) PagerDutySettings1 = new PagerDutySettings();
            AddSettingControlToContainer(PagerDutySettings1, $"Pager Duty ({App.AppTitleShort} Server)");
        }

        private void SettingServerJira_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (JiraSettings1 == null) JiraSettings1 = new JiraSettings();
            AddSettingControlToContainer(JiraSettings1, $"Jira ({App.AppTitleShort} Server)");
        }

        private void SettingServerProxy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (WebProxySettings1 == null) WebProxySettings1 = new WebProxySettings();
            AddSettingControlToContainer(WebProxySettings1, $"Web Proxy ({App.AppTitleShort} Server)");
        }

        private void SettingServerSecurity_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ServerSecuritySettings1 == null) ServerSecuritySettings1 = new ServerSecuritySettings();
            AddSettingControlToContainer(ServerSecuritySettings1, $"Security ({App.AppTitleShort} Server)");
        }

        private void SettingServerEmailUsers_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (EmailUsers1 == null) EmailUsers1 = new EmailUsers();
            // Unlike the desktop recipients entry, this one populates on every click, including on
            // a newly created control.
            EmailUsers1.SetUserMode();
            EmailUsers1.PopulateData();
            AddSettingControlToContainer(EmailUsers1, $"Alert Recipients ({App.AppTitleShort} Server)");
        }

        private void SettingServerEmailGroups_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (EmailUsers1 == null) EmailUsers1 = new EmailUsers();
            AddSettingControlToContainer(EmailUsers1, $"Alert Groups ({App.AppTitleShort} Server)");
            EmailUsers1.SetGroupMode();
            EmailUsers1.PopulateData();
        }

        private void SettingServerGroups_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ServerGroups1 == null) ServerGroups1 = new ServerGroups();
            AddSettingControlToContainer(ServerGroups1, $"Server Groups ({App.AppTitleShort} Server)");
        }

        private void SettingDesktopCoudProviders_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CloudProvidersSettings1 == null) CloudProvidersSettings1 = new CloudProviders();
            AddSettingControlToContainer(CloudProvidersSettings1, "Cloud Providers");
        }

        private void SettingServerCoudProviders_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CloudProvidersSettings1 == null) CloudProvidersSettings1 = new CloudProviders();
            AddSettingControlToContainer(CloudProvidersSettings1, $"Cloud Providers ({App.AppTitleShort} Server)");
        }

        private void AlertsBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Reentrancy flag for the async changing handler below, set while a group change is being
        /// routed.
        /// </summary>
        bool _processingShowHistory;

        /// <summary>
        /// Routes a pending group change to the matching Show method by the new group's Name. The
        /// handler awaits the index path, so a second change raised during that await sees the flag
        /// and returns without routing anything. The finally block clears the flag even if a show
        /// method throws.
        /// </summary>
        private async void XamOutlookBar_SelectedGroupChanging(object sender, SelectedGroupChangingEventArgs e)
        {
            if (_processingShowHistory) return;
            _processingShowHistory = true;
            try
            {
            // A null group becomes the text "null", which matches none of the names below, so
            // nothing is shown for it.
            string selGroup = e.CurrentSelectedOutlookBarGroup == null ? "null" : e.CurrentSelectedOutlookBarGroup.Name;
            string newGroup = e.NewSelectedOutlookBarGroup == null ? "null" : e.NewSelectedOutlookBarGroup.Name;
            // get out of live mode
            if (selGroup == "LiveServersBar")
            {
                SetLiveControlToHide();
            }

            if (newGroup == "AlertsBar")
            {
                ShowAlertsScreenIfAllowed();
            }
            else if (newGroup == "PerformanceHistoryBar")
            {
                ShowPerfHistoryIfAllowed();
            }
            else if (newGroup == "IndexesBar")
            {
                await ShowIndexMaintIfAllowed();
            }
            else if (newGroup == "GlobalMetricsBar")
            {
                ShowGlobalMetrics();
            }
            else if (newGroup == "AzureCostsBar")
            {
                ShowAzureCosts();
            }
            else if (newGroup == "PerformanceTuningBar")
            {
                // Passing true makes the tuning dashboard call SetLiveControlToHide as well.
                ShowPerfTuningDashboard(true);
            }
            }
            finally
            {
                _processingShowHistory = false;
            }
        }

        private void DataSourceComboContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LiteEditionTest();
        }

        private void BrowseLicenses_Click(object sender, EventArgs e)
        {
            Process.Start(App.CompanyUrl);
        }

        private void TreeViewItemDbExplorer_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the routed request handled stops enclosing scroll viewers from scrolling the
            // tree to the item when it is focused or selected.
            e.Handled = true;
        }

        InstanceType GetLogTypeFromServer(IHistoryLogger server)
        {
            // The log type is the node's own InstanceType, so server and database nodes each pass
            // their own kind to ShowHistory.
            return server.InstanceType;
        }

        /// <summary>
        /// Opens history for the first selected explorer node over the last hour. Example: clicked
        /// at 14:00, the range is 13:00 to 14:00. With nothing selected it logs and returns. A
        /// selected item that does not implement IHistoryLogger fails the cast, and that failure is
        /// logged.
        /// </summary>
        private void MenuItemHistoryHour_Click(object sender, EventArgs e)
        {
            Debug.WriteLine("MenuItemHistoryHour_Click");
            try
            {
                if (TreeViewDbExplorer.SelectedItems.Count == 0)
                {
                    logger.Info("No item selected in tree view for history, returning");
                    return;
                }

                var server = (IHistoryLogger)TreeViewDbExplorer.SelectedItems[0]; // it can be a db
                App.Mw.ShowHistory(server.UniqueLoggingName, DateTime.Now.AddHours(-1), DateTime.Now, GetLogTypeFromServer(server));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

        }

        private void MenuItemHistory12_Click(object sender, EventArgs e)
        {
            // The 12-hour, day and week items follow the same shape with start offsets of 12
            // hours, 1 day and 7 days; each ends at DateTime.Now.
            var server = (IHistoryLogger)TreeViewDbExplorer.SelectedItems[0]; // it can be a db
            App.Mw.ShowHistory(server.UniqueLoggingName, DateTime.Now.AddHours(-12), DateTime.Now, GetLogTypeFromServer(server));
        }

        private void MenuItemHistoryDay_Click(object sender, EventArgs e)
        {
            var server = (IHistoryLogger)TreeViewDbExplorer.SelectedItems[0]; // it can be a db
            App.Mw.ShowHistory(server.UniqueLoggingName, DateTime.Now.AddDays(-1), DateTime.Now, GetLogTypeFromServer(server));
        }

        private void MenuItemHistoryWeek_Click(object sender, EventArgs e)
        {
            var server = (IHistoryLogger)TreeViewDbExplorer.SelectedItems[0]; // it can be a db
            App.Mw.ShowHistory(server.UniqueLoggingName, DateTime.Now.AddDays(-7), DateTime.Now, GetLogTypeFromServer(server));
        }

        private void Explorer_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // VisualUpwardSearch walks up from the element under the cursor to its containing tree
            // item; a click outside any item returns early. The first selected node is deselected
            // before the clicked one is selected. Nothing changes when no item is selected yet.
            try
            {
                // when right clicking and it sets selected == true, the other item forces it to be selected false,
                // so get this one set first on mouse down
                var tvi = VisualUpwardSearch<MultiSelectTreeViewItem>(e.OriginalSource as DependencyObject) as MultiSelectTreeViewItem;
                if (tvi == null)
                {
                    Debug.WriteLine("Right click preview couldnt find tvi! weird?");
                    return;
                }

                var node = (TreeViewItemVM)tvi.DataContext;
                if (node != null && TreeViewDbExplorer.SelectedItems.Count > 0)
                {
                    if (TreeViewDbExplorer.SelectedItems[0] != null)
                    {
                        ((TreeViewItemVM)TreeViewDbExplorer.SelectedItems[0]).IsSelected = false;
                    }

                    node.IsSelected = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

        }

        private void XamContextMenu_MouseLeave(object sender, MouseEventArgs e)
        {
            var cm = (XamContextMenu)sender;
            // The context menu closes as soon as the pointer leaves it.
            cm.IsOpen = false;
        }

        private void LoginAccount_Click(object sender, EventArgs e)
        {
            Process.Start("https://vendor.example/Account/Login");
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            FirstFlyout.IsOpen = true;
        }

        private void MenuItemExecutionPlanViewer_Click(object sender, EventArgs e)
        {
            ShowEstPlanPopoutWindow("");
        }

        private async void DumpMem_Click(object sender, EventArgs e)
        {
            // The memory figure is read before the dump so the log records usage as it was before
            // the reconnect.
            var mb = Helper.GetCurrentMb();
            logger.Info($"Debug dumping memory (using {mb}Mb) - reconnecting all servers to reduce memory footprint");
            await App.DumpMemoryAndReconnect();
        }

        private void ServerGroupVMNode_DragEnter(object sender, DragEventArgs e)
        {
            // Only drags carrying ServerVMFormat are considered; any other data gets no drop
            // effect. For a server drag whose source is the node being entered, the drop is
            // refused. Other targets keep the effects already set on the event.
            if (e.Data.GetDataPresent("ServerVMFormat"))
            {
                if (sender == e.Source)
                {
                    e.Effects = DragDropEffects.None; // keep the user from dragging and dropping on same parent. check handles same node
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }
    }
}
