/*
 * Carries out the main window's menu commands. Each routed command has a CanExecute handler that
 * decides whether it is enabled and an Executed handler that does the work. Many handlers branch
 * on App.IsConnectedToPriteZaService. When connected, start and stop requests go to the service
 * through App.PriteZaServerProxy; otherwise the window acts directly on the server view models in
 * EnvVm.ServerVmsMasterList. Dashboards for reports, alerts, health checks and indexes are created
 * on first use, and most are rebound and refreshed only when their view model changes or has not
 * loaded yet. Disconnecting closes the WCF proxy first, then returns the window to direct SQL mode
 * and rebuilds its managers and tree.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;
using Infragistics.Controls.Menus;
using Infragistics.Windows.Editors;
using MahApps.Metro.Controls;
using NLog;
using priteZaCommon;
using priteZaCommon.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using quateRo.View.Alerts;
using quateRo.View.Azure;
using quateRo.View.MySql;
using quateRo.View.Sql;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Sql;
using Microsoft.ApplicationInsights.Extensibility;
using Process = System.Diagnostics.Process;
using Task = System.Threading.Tasks.Task;

namespace quateRo.View
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        #region "menu commands"
        /// <summary>
        /// Starts monitoring for the listed servers. With the service, each SqlServerVMDt entry
        /// gets its own BackgroundWorker that calls RequestStartServer off the UI thread, so the
        /// handler returns without waiting for the service. In direct mode, SQL Server and Azure
        /// server view models restart their own refreshing on the UI thread.
        /// </summary>
        private void StartAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The busy indicator covers the loop and is cleared further down on every path,
            // because the catch only logs and execution continues past it.
            ConnectingIndicator.IsBusy = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    foreach (TreeViewItemVM vm in EnvVm.ServerVmsMasterList)
                    {
                        if (vm is SqlServerVMDt sqlServerVm)
                        {
                            var bw = new BackgroundWorker();
                            // The lambda uses the captured loop variable and ignores
                            // args.Argument. Since C# 5 a foreach variable is fresh on each
                            // iteration, so every worker sends its own server's name.
                            bw.DoWork += (s, args) =>
                            {
                                var temVm = vm as SqlServerVMDt;
                                App.PriteZaServerProxy.Service.RequestStartServer(temVm.Name, InstanceType.SqlServer);
                            };
                            bw.RunWorkerAsync(vm);
                        }
                    }
                }
                else
                {
                    foreach (TreeViewItemVM folder in EnvVm.ServerVmsMasterList)
                    {
                        if (folder is SqlServerVMDt vm)
                        {
                            vm.UserRequestStartRefreshing();
                        }

                        if (folder is DesktopAzureServerVM azureServerVm)
                        {
                            azureServerVm.UserRequestStartRefreshing();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            // After the loop, the dashboards are reset and the first one is rebound.
            // InvalidateRequerySuggested then makes WPF re-run the CanExecute handlers so commands
            // such as Stop All reflect the new server states.
            HideDashboards(); BindFirstDashboard();
            ConnectingIndicator.IsBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Enables Stop All only when at least one SQL Server or Azure server model reports
        /// IsConnected. A null ServerModel or AzureServer counts as not running. With the service,
        /// a reader role disables the command regardless of server state.
        /// </summary>
        private void StopAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Returning without setting CanExecute leaves the event argument's default of false,
            // so the command stays disabled until EnvVm exists.
            if (EnvVm == null)
                return;

            if (App.IsConnectedToPriteZaService)
            {
                if (App.ServiceRoleIsReader)
                {
                    e.CanExecute = false;
                    return;
                }

                // For example, with two stopped SQL Servers and one connected Azure server the
                // flag ends true and the command is enabled. With an empty master list it stays
                // false.
                bool at_least_one_running_service = false;
                foreach (TreeViewItemVM vm in EnvVm.ServerVmsMasterList)
                {
                    if (vm is SqlServerVMDt serverVm)
                    {
                        if (serverVm.ServerModel != null)
                        {
                            if (serverVm.ServerModel.IsConnected) at_least_one_running_service = true;
                        }
                    }

                    if (vm is DesktopAzureServerVM azurevm)
                    {
                        if (azurevm.AzureServer != null)
                        {
                            if (azurevm.AzureServer.IsConnected) at_least_one_running_service = true;
                        }
                    }
                }

                if (at_least_one_running_service) e.CanExecute = true;
                else
                {
                    e.CanExecute = false;
                }
            }
            else
            {
                bool at_least_one_running = false;
                foreach (TreeViewItemVM vm in EnvVm.ServerVmsMasterList)
                {
                    if (vm is SqlServerVMDt serverVm)
                    {
                        if (serverVm.ServerModel != null)
                        {
                            if (serverVm.ServerModel.IsConnected) at_least_one_running = true;
                        }
                    }

                    if (vm is DesktopAzureServerVM azurevm)
                    {
                        if (azurevm.AzureServer != null)
                        {
                            if (azurevm.AzureServer.IsConnected) at_least_one_running = true;
                        }
                    }
                }
                if (at_least_one_running) e.CanExecute = true;
                else
                {
                    e.CanExecute = false;
                }
            }
        }

        /// <summary>
        /// Stops monitoring for the listed servers. With the service, each SQL Server entry is sent
        /// RequestStopServer on its own background worker, as in Start All. In direct mode, SQL
        /// Server, Azure and MySQL view models disconnect synchronously on the UI thread.
        /// </summary>
        private void StopAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (App.IsConnectedToPriteZaService)
            {
                foreach (TreeViewItemVM folder in EnvVm.ServerVmsMasterList)
                {
                    if (folder is SqlServerVMDt vm)
                    {
                        var bw = new BackgroundWorker();
                        bw.DoWork += (s, args) =>
                        {
                            var temVm = vm as SqlServerVMDt;
                            App.PriteZaServerProxy.Service.RequestStopServer(temVm.Name, InstanceType.SqlServer);
                        };
                        bw.RunWorkerAsync(vm);
                    }
                }
            }
            else
            {
                foreach (TreeViewItemVM folder in EnvVm.ServerVmsMasterList)
                {
                    if (folder is SqlServerVMDt vm)
                    {
                        vm.Disconnect();
                    }

                    if (folder is DesktopAzureServerVM azureServerVm)
                    {
                        azureServerVm.Disconnect();
                    }

                    if (folder is MySqlServerVmDt mySqlServerVm)
                    {
                        mySqlServerVm.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Always enabled, because the toggle itself decides which way to go.
        /// </summary>
        private void DisAndConnectService_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// This handler and ConnectService_CanExecute are exact complements, so exactly one of
        /// Disconnect and Connect is enabled at a time.
        /// </summary>
        private void DisConnectService_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (App.IsConnectedToPriteZaService)
            {
                e.CanExecute = true;
                return;
            }
            e.CanExecute = false;
        }

        private void ConnectService_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (App.IsConnectedToPriteZaService)
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        /// <summary>
        /// Goes through the menu toggle, so it disconnects if a service connection already exists.
        /// </summary>
        private void ConnectService_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ConnectServiceFromMenuEvent();
        }

        /// <summary>
        /// Tears the proxy down in three separately guarded steps so that a failure in one does not
        /// skip the rest. First it sets IsClosingDown and detaches the window's fault, stopped and
        /// started handlers, so the service's normal close raises nothing here. Next it
        /// unsubscribes from service callbacks, then it closes the channel.
        /// </summary>
        public async Task DisconnectWcfProxy()
        {
            logger.Info("Disconnecting proxy @ " + DateTime.Now.ToShortTimeString());
            // The early return happens before the try, so the finally block below only ever runs
            // when a proxy exists.
            if (App.PriteZaServerProxy == null) return;
            try
            {
                try
                {
                    App.PriteZaServerProxy.IsClosingDown = true; //supress any warnings when server nornally closes connection
                    App.PriteZaServerProxy.InternalProxy.Faulted -= HandleServiceFaulted;
                    App.PriteZaServerProxy.SqlServerStopped -= HandleServiceSqlServerStopped;
                    App.PriteZaServerProxy.SqlServerStarted -= HandleServiceSqlServerStarted;
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }

                try
                {
                    // Unsubscribe is attempted only on an opened channel, because calling a closed
                    // or faulted WCF channel throws.
                    if (App.PriteZaServerProxy?.InternalProxy?.State == CommunicationState.Opened)
                        App.PriteZaServerProxy.Service.Unsubscribe();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }

                try
                {
                    // Close shuts down an opened channel gracefully. If Close throws, the catch
                    // calls Abort, which drops the channel at once and cannot itself fail on a
                    // faulted channel.
                    if (App.PriteZaServerProxy.InternalProxy.State == CommunicationState.Opened)
                        App.PriteZaServerProxy.InternalProxy.Close();
                }
                catch (Exception ex)
                {
                    App.PriteZaServerProxy.InternalProxy.Abort();
                    logger.Error(ex);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // The label passed with the exception identifies this teardown in the queued
                // report.
                App.EnqueueException(ex, "MiniDbaServerProxy.Service.Unsubscribe()");
            }
            finally
            {
                // Runs on every path, so App.PriteZaServerProxy is always disposed and null when
                // this method returns, even if closing threw.
                App.PriteZaServerProxy.Dispose();
                App.PriteZaServerProxy = null;
            }
        }

        /// <summary>
        /// Returns the window to direct SQL mode. It closes any proxy, marks the app disconnected,
        /// retitles the window, disables service logs and resets the mode combo to its first entry.
        /// It then shows the live servers and replaces the index, trigger, extended event and query
        /// store managers. Last, it rebuilds the tree from local XML. Because the method is async
        /// void, callers cannot await it and regain control at its first await.
        /// </summary>
        public async void DisConnectMiniDbAServer()
        {
            if (App.PriteZaServerProxy != null)
                await DisconnectWcfProxy();
            // Application state is switched only after the proxy teardown has finished, and the
            // rest of this method runs in that state.
            App.SetDisconnectedFromPritezaServer(null);
            SetTitle("DIRECT SQL");
            ServiceLogsMenuItem.IsEnabled = false;
            ConnectionModeCombo.SelectedIndex = 0;
            await ShowLiveServers();
            // The index manager is recreated to keep its jobs in an Index Jobs folder under
            // App.LocalAppDataFolder. The trigger manager is the shared TriggerManager.Instance,
            // not a new object.
            App.IndexManager = new IndexManager(App.LocalAppDataFolder + "\\Index Jobs\\", App.AITelemetry);
            App.TriggerManager = TriggerManager.Instance;
            App.ExEventManager = new ExEventManager();
            App.QueryStoreManager = new QueryStoreManager();
            ClearTreeView();
            PopulateTreeViewFromLocalXml();
            // If the rebuilt tree has no servers and no service connection exists, RegisterServer
            // is called.
            if (EnvVm.ServerVmsMasterList.Count == 0 && !App.IsConnectedToPriteZaService) RegisterServer();
            UpdateNonLiteEditionUi();
            // IndexDash1 exists only if the index dashboard was ever created, so the reload is
            // skipped otherwise.
            if (IndexDash1 != null)
                IndexDash1.ReloadUi();
        }

        /// <summary>
        /// Works as a toggle: it disconnects when connected and opens the connect dialog when not.
        /// </summary>
        private void ConnectServiceFromMenuEvent()
        {
            if (App.IsConnectedToPriteZaService)
            {
                DisConnectMiniDbAServer();
            }
            else if (!App.IsConnectedToPriteZaService)
            {
                ShowConnectToPriteZaService();
            }
        }

        /// <summary>
        /// Decides by the text of the selected combo value. Any value containing "SQL" runs the
        /// full disconnect even when no service is connected; in that case DisconnectWcfProxy is
        /// skipped but the tree is still rebuilt. Any other value opens the connect dialog only
        /// when not already connected.
        /// </summary>
        private void ConnectServiceFromComboEvent()
        {
            string combo_selection = ConnectionModeCombo.SelectedValue.ToString();
            if (combo_selection.Contains("SQL"))
            {
                DisConnectMiniDbAServer();
            }
            else if (!App.IsConnectedToPriteZaService)
            {
                ShowConnectToPriteZaService();
            }
        }

        /// <summary>
        /// Looks only at the first selected tree item. Only an alerts node or a SQL Server node
        /// enables the command, and an empty selection disables it.
        /// </summary>
        private void CurrentServerAlerts_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (TreeViewDbExplorer.SelectedItems.Count > 0)
            {
                object selectedItem = TreeViewDbExplorer.SelectedItems[0];
                if ((selectedItem is SqlAlertsVM || selectedItem is SqlServerVMDt))
                    e.CanExecute = true;
                else
                {
                    e.CanExecute = false;
                }
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// A history control that was never created counts as not visible.
        /// </summary>
        private bool HistoryVisible()
        {
            if (SqlServerHistory1 != null)
            {
                if (SqlServerHistory1.Visibility == Visibility.Visible)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A service connection always enables history. Without one, the lite check disables it
        /// first. It is also disabled while history is already on screen, so the command cannot
        /// reopen it.
        /// </summary>
        private void History_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (App.IsConnectedToPriteZaService)
            {
                e.CanExecute = true;
            }
            else if (CheckIsLiteNoService(false))
            {
                e.CanExecute = false;
            }
            else if (HistoryVisible())
            {
                e.CanExecute = false;
            }
            else
            {
                e.CanExecute = true;
            }
        }

        private void History_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowHistory();
        }

        /// <summary>
        /// Reuses a single alerts control, creating and adding it on first use. The view model is
        /// bound first, then its trigger data is awaited and its snooze status updated. The control
        /// is made visible only after all of that.
        /// </summary>
        private async Task BindAlerts(DesktopAlerterVM vm)
        {
            App.AddFeatureUse("BindAlerts");

            if (Alerts1 == null)
            {
                Alerts1 = new quateRo.View.Alerts.Alerts();
                AddControlToMainWindow(Alerts1);
            }

            Alerts1.BindAlerterVm(vm);
            await vm.GetTriggerData();
            vm.UpdateSnoozeStatus();
            HideDashboards();
            Alerts1.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Needs enterprise features for App.EngineVersion. Reports stay disabled while already
        /// visible and are enabled when the control was never created.
        /// </summary>
        private void Reports_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!Helper.HasEnterpriseFeatures(App.EngineVersion))
            {
                e.CanExecute = false;
                return;
            }
            if (Reports1 != null)
            {
                if (Reports1.Visibility == Visibility.Visible)
                {
                    e.CanExecute = false;
                    return;
                }
                e.CanExecute = true;
            }
            else e.CanExecute = true;
        }

        private async void Reports_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.AddFeatureUse("Reports");
            await ShowReports();
        }

        /// <summary>
        /// Shows the live servers, hides the other dashboards and then shows the reports control,
        /// creating it on first call. Callers such as ShowSnapshotReport rely on Reports1 being
        /// non-null once this returns.
        /// </summary>
        public async Task ShowReports()
        {
            logger.Info("ShowReports()");
            await ShowLiveServers();
            HideDashboards();
            if (Reports1 == null)
            {
                Reports1 = new Reports();
                AddControlToMainWindow(Reports1);
            }

            Reports1.Visibility = Visibility.Visible;
            logger.Info("Reports1 Visible");

            try
            {
                // Reloads the instance list for whatever report type the combo currently shows,
                // then deselects every top-level tree item. Errors here are queued rather than
                // thrown, so callers carry on.
                Reports1.UpdateInstanceList(Reports1.ReportTypeCombo.Text);
                //de-select all instances in tree 
                foreach (TreeViewItemVM vm in EnvVm.ServerVmsMasterList) vm.IsSelected = false;
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "ShowReports()");
            }
        }

        /// <summary>
        /// Starts from false, so every early return leaves the command disabled.
        /// </summary>
        private void HealthCheck_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            if (HistoryVisible() || CheckIsLiteNoService(false))
                return;

            if (EnvVm != null)
            {
                if (TreeViewDbExplorer.SelectedItems.Count > 0)
                {
                    TreeViewItemVM selectedItem = (TreeViewItemVM)TreeViewDbExplorer.SelectedItems[0];

                    // Compares exact runtime type names, so a subclass of SqlDbVM has a different
                    // Name and would not enable the command.
                    if (selectedItem.GetType().Name == nameof(AzureDbVM) || selectedItem.GetType().Name == nameof(SqlDbVM) || selectedItem.GetType().Name == nameof(SqlServerVMDt))
                    {
                        e.CanExecute = true;
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the health-check view by the exact type name of the first selected item. An item
        /// that matches none of the names does nothing. It indexes SelectedItems[0] without a count
        /// check and so relies on CanExecute having required a selection.
        /// </summary>
        private void HealthCheck_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (EnvVm != null)
            {
                var vm = (TreeViewItemVM)TreeViewDbExplorer.SelectedItems[0];
                if (vm.GetType().Name == nameof(SqlServerVMDt))
                {
                    ShowSqlServerHealthcheck((SqlServerVMDt)vm);
                    return;
                }
                if (vm.GetType().Name == nameof(DesktopAzureDbVM))
                {
                    ShowAzureDbHealthcheck((DesktopAzureDbVM)vm);
                    return;
                }
                if (vm.GetType().Name == nameof(SqlDbVM))
                {
                    ShowSqlDbHealthcheck((SqlDbVM)vm);
                    return;
                }
            }
        }

        /// <summary>
        /// Finds the server's health-check child, selects it in the tree and shows the shared
        /// HealthChecks control. The DataContext comparison skips rebinding and reloading when the
        /// same check is shown again. UnbindDashboards runs before the new binding. RefreshData
        /// runs only when HasRefreshed is false, so returning to a server that has already loaded
        /// shows the data it already has.
        /// </summary>
        private async void ShowSqlServerHealthcheck(SqlServerVMDt vm)
        {
            foreach (TreeViewItemVM vmChild in vm.Children)
            {
                if (vmChild.GetType().Name == nameof(SqlServerHealthCheckVM))
                {
                    var vmChild2 = (SqlServerHealthCheckVM)vmChild;

                    vmChild2.IsSelected = true;
                    HideDashboards();
                    if (SqlServerHealthCheck1 == null)
                    {
                        SqlServerHealthCheck1 = new HealthChecks();
                        AddControlToMainWindow(SqlServerHealthCheck1);
                    }
                    SqlServerHealthCheck1.Visibility = Visibility.Visible;
                    if (SqlServerHealthCheck1.DataContext != vmChild2)
                    {
                        UnbindDashboards();
                        SqlServerHealthCheck1.DataContext = vmChild2;
                        if (!vmChild2.HasRefreshed)
                        {
                            await SqlServerHealthCheck1.RefreshData();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a controllable server by comparing each Name with the upper-cased argument. A
        /// lower-case "srv1" therefore matches only a view model whose Name is exactly "SRV1".
        /// </summary>
        public void ShowControllableServerObjectFromName(string name)
        {
            IControllableServerObjectVm matching_control = EnvVm.ServerVmsMasterList
            .OfType<IControllableServerObjectVm>()
            .ToList()
            .FirstOrDefault(x => x.Name == name.ToUpper());

            if (matching_control == null) return;
            Debug.WriteLine("got it");


        }

        /// <summary>
        /// Shares the SqlServerHealthCheck1 control with the server and Azure database views. A
        /// database check is refreshed according to its own HasRefreshedChecks flag.
        /// </summary>
        private async void ShowSqlDbHealthcheck(SqlDbVM vm)
        {
            foreach (TreeViewItemVM vmChild in vm.Children)
            {
                if (vmChild.GetType().Name == nameof(SqlDbHealthCheckVM))
                {
                    var vmChild2 = (SqlDbHealthCheckVM)vmChild;

                    vmChild2.IsSelected = true;
                    HideDashboards();
                    if (SqlServerHealthCheck1 == null)
                    {
                        SqlServerHealthCheck1 = new HealthChecks();
                        AddControlToMainWindow(SqlServerHealthCheck1);
                    }

                    SqlServerHealthCheck1.Visibility = Visibility.Visible;
                    if (SqlServerHealthCheck1.DataContext != vmChild2)
                    {
                        UnbindDashboards();
                        SqlServerHealthCheck1.DataContext = vmChild2;
                        if (!vmChild2.HasRefreshedChecks)
                        {
                            await SqlServerHealthCheck1.RefreshData();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the indexes control for a database's index node on the requested tab, creating the
        /// control once. Unused-index data is loaded only on first binding while HasRefreshedUnused
        /// is false. Any exception, including a failed cast of Enterprise1.DataContext, is logged
        /// and not rethrown, since nothing can await an async void.
        /// </summary>
        public async void ShowSqlDbIndexes(SqlDbVM vm, IndexWindowTab indexWindowTab)
        {
            try
            {
                foreach (TreeViewItemVM vmChild in vm.Children)
                {
                    if (vmChild is SqlDbIndexesVM vmChild2)
                    {
                        ShowLiveServers();
                        vmChild2.IsSelected = true;

                        if (Indexes1 == null)
                        {
                            Indexes1 = new quateRo.View.Sql.Indexes();
                            AddControlToMainWindow(Indexes1);
                        }

                        Indexes1.SelectTab(indexWindowTab);
                        HideDashboards(Indexes1);
                        if (Indexes1.DataContext != vmChild2)
                        {
                            Indexes1.DataContext = vmChild2;
                            if (!vmChild2.HasRefreshedUnused)
                            {
                                await Indexes1.RefreshUnused();
                            }
                        }
                        // After the awaited refresh, the index node is marked selected again and
                        // the enterprise view model is deselected.
                        vmChild2.IsSelected = true;
                        ((EnterpriseVm)Enterprise1.DataContext).IsSelected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Follows the same bind-once and refresh-once pattern for an Azure database, but does not
        /// mark the child as selected in the tree.
        /// </summary>
        private async void ShowAzureDbHealthcheck(DesktopAzureDbVM vm)
        {
            foreach (TreeViewItemVM vmChild in vm.Children)
            {
                if (vmChild.GetType().Name == nameof(AzureDbHealthCheckVMDt))
                {
                    var vmChild2 = (AzureDbHealthCheckVMDt)vmChild;

                    HideDashboards();
                    if (SqlServerHealthCheck1 == null)
                    {
                        SqlServerHealthCheck1 = new HealthChecks();
                        AddControlToMainWindow(SqlServerHealthCheck1);
                    }
                    SqlServerHealthCheck1.Visibility = Visibility.Visible;
                    if (SqlServerHealthCheck1.DataContext != vmChild2)
                    {
                        UnbindDashboards();
                        SqlServerHealthCheck1.DataContext = vmChild2;
                        if (!vmChild2.HasRefreshed)
                        {
                            await SqlServerHealthCheck1.RefreshData();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Has the same enablement rules as the health check, and also rejects a null first
        /// selected item.
        /// </summary>
        private void SlowestSql_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            if (HistoryVisible() || CheckIsLiteNoService(false))
                return;

            if (EnvVm != null)
            {
                if (TreeViewDbExplorer.SelectedItems.Count > 0 && TreeViewDbExplorer.SelectedItems[0] != null)
                {
                    TreeViewItemVM selectedItem = (TreeViewItemVM)TreeViewDbExplorer.SelectedItems[0];

                    if (selectedItem.GetType().Name == nameof(AzureDbVM) || selectedItem.GetType().Name == nameof(SqlDbVM) || selectedItem.GetType().Name == nameof(SqlServerVMDt))
                    {
                        e.CanExecute = true;
                    }
                }
            }
        }

        /// <summary>
        /// Routes to the same health-check views as HealthCheck_Executed for the same three type
        /// names.
        /// </summary>
        private void SlowestSql_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (EnvVm != null)
            {
                var vm = (TreeViewItemVM)TreeViewDbExplorer.SelectedItems[0];
                if (vm.GetType().Name == nameof(SqlServerVMDt))
                {
                    ShowSqlServerHealthcheck((SqlServerVMDt)vm);
                    return;
                }

                if (vm.GetType().Name == nameof(DesktopAzureDbVM))
                {
                    ShowAzureDbHealthcheck((DesktopAzureDbVM)vm);
                    return;
                }

                if (vm.GetType().Name == nameof(SqlDbVM))
                {
                    ShowSqlDbHealthcheck((SqlDbVM)vm);
                }
            }
        }

        /// <summary>
        /// Enabled only while the history view is showing, so it serves as the way back from
        /// history to live servers.
        /// </summary>
        private void LiveView_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!HistoryVisible())
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        private async void LiveView_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            await ShowLiveServers();
        }

        /// <summary>
        /// When enterprise is not enabled, the Alerts button tooltip is set to the purchase message
        /// every time WPF re-queries this handler.
        /// </summary>
        private void Alerts_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (App.IsEnterpriseEnabled())
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
                AlertsButton.ToolTip = "Only available in Enterprise edition, please purchase a license to use this feature";
            }
        }

        /// <summary>
        /// After App.Deactive the process ends at once with exit code 0, so nothing after the call
        /// runs and no window closing logic runs.
        /// </summary>
        private void DeactivateLicense_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.Deactive();

            Environment.Exit(0);
        }

        /// <summary>
        /// Enabled only for a Developer or Enterprise engine version running a non-evaluation
        /// license.
        /// </summary>
        private void DeactivateLicense_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (App.EngineVersion == App.EngineVersionEnum.Developer || App.EngineVersion == App.EngineVersionEnum.Enterprise)
            {
                if (!App.License.IsEvaluationLicense())
                {
                    e.CanExecute = true;
                    return;
                }
            }
            e.CanExecute = false;
        }

        private async void Alerts_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            await ShowEnterpriseCurrentAlerts();
        }

        /// <summary>
        ///     Selects the Enterprise tab instead of the live tileview
        /// </summary>
        private async Task ShowEnterpriseCurrentAlerts()
        {
            // With enterprise enabled, it hides the live control and shows live servers and the
            // enterprise dashboard before selecting its Current tab. Otherwise it only shows the
            // license warning. Errors are both queued and logged.
            try
            {
                if (App.IsEnterpriseEnabled())
                {
                    SetLiveControlToHide();
                    await ShowLiveServers();
                    ShowEnterpriseDashboard();
                    Enterprise1.TabCurrent.IsSelected = true;
                }
                else
                {
                    ShowEnterpriseLicenseWarning();
                }
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex);
                logger.Error(ex);
            }
        }

        private void ExportExcel_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
        }

        private void ExportExcel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only a reader role disables this command. An empty selection is handled by
        /// StartStopServer itself.
        /// </summary>
        private void StartStopServer_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (App.ServiceRoleIsReader)
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        private void StartStopServer_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            StartStopServer();
        }

        /// <summary>
        /// Toggles the first selected server. With the service, a server counts as stopped if
        /// IsStoppedByUser is set or its ServerStatus is "Stopped". For example, a server that
        /// stopped on its own has the flag false and status "Stopped", and is started. The flag is
        /// flipped right after the request is sent, without waiting for the service to confirm. In
        /// direct mode only IsStoppedByUser decides the direction.
        /// </summary>
        private void StartStopServer()
        {
            if (TreeViewDbExplorer.SelectedItems.Count == 0)
                return;

            IControllableServerObjectVm sqlServerVm = (IControllableServerObjectVm)TreeViewDbExplorer.SelectedItems[0];

            if (App.IsConnectedToPriteZaService)
            {
                if (sqlServerVm.IsStoppedByUser || sqlServerVm.ServerStatus == "Stopped")
                {
                    // The busy indicator is set only when starting through the service.
                    sqlServerVm.DisplayBusyIndicator = true;
                    App.PriteZaServerProxy.Service.RequestStartServer(sqlServerVm.Name, sqlServerVm.InstanceType);
                    sqlServerVm.IsStoppedByUser = false;
                }
                else
                {
                    App.PriteZaServerProxy.Service.RequestStopServer(sqlServerVm.Name, sqlServerVm.InstanceType);
                    sqlServerVm.IsStoppedByUser = true;
                }
            }
            else
            {
                if (sqlServerVm.IsStoppedByUser)
                {
                    sqlServerVm.UserRequestStartRefreshing();
                    // After a direct-mode start, the first dashboard is rebound so it reflects the
                    // restarted server.
                    BindFirstDashboard();
                }
                else
                {
                    sqlServerVm.UserRequestStopRefreshing();
                }
            }
        }

        /// <summary>
        /// Always enabled; the connectivity log does not depend on the selection.
        /// </summary>
        private void SqlServerConnectivity_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private async void SqlServerConnectivity_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            await ViewConnectivityLog();
        }

        /// <summary>
        /// Only the lite check without a service disables snapshots.
        /// </summary>
        private void GenerateSnapshot_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (CheckIsLiteNoService(false))
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        private async void GenerateSnapshot_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            await ShowSnapshotReport();
        }

        /// <summary>
        /// Runs the Performance Snapshot report for the selected server, named as the reports'
        /// instance list names it: "Name (Type)" for SQL Server, MySQL and PostgreSQL servers and
        /// "InstanceName (AzureSql)" for an Azure database.
        /// </summary>
        private async Task ShowSnapshotReport()
        {
            try
            {
                string instanceName = "";

                // Indexing SelectedItems[0] throws when nothing is selected. The catch below only
                // logs that.
                object selectedTreeObject = TreeViewDbExplorer.SelectedItems[0];

                if (selectedTreeObject is SqlServerVMDt || selectedTreeObject is MySqlServerVmDt || selectedTreeObject is quateRo.ViewModel.Pg.PgServerVmDt)
                {
                    var vm = (IControllableServerObjectVm)TreeViewDbExplorer.SelectedItems[0];
                    // The name is built to match the reports' instance list. For example, a SQL
                    // Server named SRV1 gives "SRV1 (SqlServer)", with the enum formatted by its
                    // member name. Any other type leaves instanceName as "".
                    instanceName = $"{vm.Name} ({vm.InstanceType})";
                    App.AddFeatureUse("SqlSnapshotRpt");
                }

                if (selectedTreeObject is DesktopAzureDbVM)
                {
                    DesktopAzureDbVM vm = (DesktopAzureDbVM)TreeViewDbExplorer.SelectedItems[0];
                    instanceName = $"{vm.AzureDb.InstanceName} ({InstanceType.AzureSql})";
                    App.AddFeatureUse("AzureDbSnapshotRpt");
                }

                // ShowReports is awaited first because it creates Reports1 on first use. After
                // that, the instance and report type are set and the report runs.
                await ShowReports();
                Reports1.SetInstanceCombo(instanceName);
                Reports1.ReportTypeCombo.SelectedItem = "Performance Snapshot";
                await Reports1.RunReport();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// With the service, only a reader role disables permissions. In direct mode the command is
        /// always enabled.
        /// </summary>
        private void ServerPermissions_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (App.IsConnectedToPriteZaService)
            {
                if (App.ServiceRoleIsReader)
                {
                    e.CanExecute = false;
                    return;
                }
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = true;
            }
        }

        private void SqlServerPermissions_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The command is bound on the window, so sender is the MainWindow itself. Only an
            // exact SqlServerVMDt type name continues.
            MainWindow mainWindow = (MainWindow)sender;
            Type selectedType = mainWindow.TreeViewDbExplorer.SelectedItems[0].GetType();

            if (selectedType.Name != nameof(SqlServerVMDt))
                return;

            SqlServerVMDt vm = (SqlServerVMDt)mainWindow.TreeViewDbExplorer.SelectedItems[0];

            ShowSqlPermissions(vm);
        }

        /// <summary>
        /// Creates a fresh Permissions control on every call. DataContext is set before Refresh so
        /// that Refresh reads the given server, and the tab defaults to Server.
        /// </summary>
        public void ShowSqlPermissions(SqlServerVMDt sqlServerVm, PermissionWindowTab tab = PermissionWindowTab.Server)
        {
            Permissions1 = new quateRo.View.Sql.Permissions();
            Permissions1.DataContext = sqlServerVm;

            Permissions1.Refresh();
            Permissions1.Visibility = Visibility.Visible;
            Permissions1.SelectTab(tab);
        }

        /// <summary>
        /// Like StartStopServer, only a reader role disables Azure database permissions.
        /// </summary>
        private void AzureDbPermissions_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (App.ServiceRoleIsReader)
            {
                e.CanExecute = false;
                return;
            }
            e.CanExecute = true;
        }

        /// <summary>
        /// Continues only when the first selected item's exact type name is DesktopAzureDbVM. Any
        /// other selection returns without action.
        /// </summary>
        private void AzureDbPermissions_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MainWindow mainWindow = (MainWindow)sender;

            if (mainWindow.TreeViewDbExplorer.SelectedItems[0].GetType().Name != nameof(DesktopAzureDbVM))
                return;

            DesktopAzureDbVM vm = (DesktopAzureDbVM)mainWindow.TreeViewDbExplorer.SelectedItems[0];

            ShowAzureDbPermissions(vm);
        }
        #endregion
    }
}
