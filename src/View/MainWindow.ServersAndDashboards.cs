/*
 * Registers and connects database servers and shows the dashboard that matches whatever is
 * selected in the main window. RegisterServer, RegisterSqlServer and ShowConnectionWizard form one
 * path that can stop at several checks before the connection wizard opens: the reader role, an
 * empty first-use state, or the direct-connection license limit. EnvVm.ServerVmsMasterList is the
 * shared state here: the index-manager and metrics syncs, ConnectTreeViewServers,
 * FlagAllDbVmsAsUnbound and ClearTreeView all walk it. Each dashboard control is created on first
 * use and added hidden to the working grid. On each bind it becomes visible, and refresh handlers
 * move from the previous view model to the new one, so only one view model drives a control at a
 * time. MainWindow_OnContentRendered runs startup: it waits for the splash, wires the enterprise
 * view, picks local or service mode, then refreshes and runs optional update checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.Model.Sql;
using quateRo.Properties;
using quateRo.View.Sql;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using Control = System.Windows.Controls.Control;
using MenuItem = System.Windows.Controls.MenuItem;


namespace quateRo.View
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Entry point for adding a server; the name and type pass through unchanged. A reader-role
        /// service user gets nothing at all, and an empty server list with no service connection
        /// opens the choice page instead of going to RegisterSqlServer.
        /// </summary>
        public void RegisterServer(string serverName = "", string serverType = "")
        {
            if  (App.ServiceRoleIsReader)
            {
                return;
            }            
            // With zero servers and no service connection, the user first picks a connection kind
            // on the choice page instead of seeing a direct connect form.
            if (EnvVm.ServerVmsMasterList.Count == 0 && !App.IsConnectedToPriteZaService)
            {
                ShowConnectionWizard(ConnectionWizardMode.Choice);
                return;
            }

            RegisterSqlServer(serverName, serverType);
        }

        public void RegisterSqlServer(string serverName = "", string serverType = "")
        {
            // The license limit applies only to direct connections, and only when the count equals
            // the limit; a service connection skips this check.
            if (!App.IsConnectedToPriteZaService && App.CurrentConnections == App.ConcurrentConnectionsLimit)
            {
                var sl = new LicenseLimit();
                // The dialog is modal, and the method returns after it closes without opening the
                // wizard.
                sl.ShowDialog();
                return;
            }

            // The mode passed on is the only difference between the branches: DirectForService
            // when connected to the service, Direct otherwise.
            if (App.IsConnectedToPriteZaService)
            {
                ShowConnectionWizard(ConnectionWizardMode.DirectForService, serverName, serverType);
            }
            else
            {
                ShowConnectionWizard(ConnectionWizardMode.Direct, serverName, serverType);
            }
        }

        /// <summary>
        /// Builds a fresh wizard owned by this window on every call, prefills the server name,
        /// picks the starting page from the mode, optionally switches to Azure mode, then shows it
        /// modally.
        /// </summary>
        public void ShowConnectionWizard(ConnectionWizardMode mode, string serverName = "", string serverType = "")
        {
            // Reader users cannot connect to servers
            if (_serviceUserRole == "Reader")
            {
                return;
            }

            // if the service status window is open, we will pass the connect request to it
            if (_serviceStatusWindow != null && _serviceStatusWindow.IsActive)
            {
                _serviceStatusWindow.ShowConnectSqlWindowOnExit(mode);
                return;
            }

            LoadHasSetUiElement = false;
            // NewServerWizard1 always holds the most recent wizard; the previous instance is
            // replaced, not reused.
            NewServerWizard1 = new NewServerWizard { Owner = this };
            NewServerWizard1.serverNameTextBox.Text = serverName;
            switch (mode)
            {
                case ConnectionWizardMode.Choice:
                    NewServerWizard1.ShowConnectChoice();
                    break;
                case ConnectionWizardMode.Direct:
                    NewServerWizard1.ShowSqlServerConnect();
                    NewServerWizard1.DirectConnectionTitle.Text = "Connect Directly to a database server";
                    break;
                case ConnectionWizardMode.DirectForService:
                    // Both service branches set the same title; only the page differs, with the
                    // empty-server page used when no servers are listed yet.
                    if (EnvVm.ServerVmsMasterList.Count == 0)
                    {
                        NewServerWizard1.ShowEmptyServer();
                        NewServerWizard1.DirectConnectionTitle.Text = "Connect " + App.AppTitleShort + " Server to a database Server";
                    }
                    else
                    {
                        NewServerWizard1.ShowSqlServerConnect();
                        NewServerWizard1.DirectConnectionTitle.Text = "Connect " + App.AppTitleShort + " Server to a database Server";
                    }                    
                    break;
                // Any mode other than the three handled above opens the connect-server page
                // without changing the title.
                default:
                    NewServerWizard1.ShowConnectServer();
                    break;
            }

            // The match is exact and case-sensitive, so only "azure" switches the wizard to Azure
            // mode; "Azure" leaves it in its default mode.
            if (!string.IsNullOrEmpty(serverType) && serverType == "azure")
            {
                NewServerWizard1.SetAzureMode();
            }

            // ShowDialog blocks until the wizard closes, so callers resume only after the user
            // finishes or cancels.
            NewServerWizard1.ShowDialog();
        }

        /// <summary>
        /// Only SQL Server view models are compared, so an Azure, PostgreSQL or MySQL entry with
        /// the same name gives false.
        /// </summary>
        public bool SqlServerExistsInTree(string name)
        {
            var connectionExists = false;
            foreach (TreeViewItemVM vm in EnvVm.ServerVmsMasterList)
            {
                if (!(vm is SqlServerVMDt)) continue;

                var sqlVm = (SqlServerVMDt)vm;
                // Both sides are upper-cased, so the match ignores case: "srv01" matches an entry
                // named "SRV01". The loop stops at the first match.
                if (sqlVm.Name.ToUpper() != name.ToUpper()) continue;

                connectionExists = true;
                break;
            }

            return connectionExists;
        }

        public void AddNewServerVm(TreeViewItemVM vm)
        {
            // InsertMasterListServer decides where the new item goes; the index manager is
            // resynced afterwards from the whole list, not just the new item.
            EnvVm.InsertMasterListServer(vm);
            // The index manager is resynced after every insert so that its jobs reach the new server
            // once that server is connected.
            SyncSqlServersToIndexManager();
        }

        public void SyncSqlServersToIndexManager()
        {
            // Both lists are rebuilt in full from the master list on each call. Servers that have no
            // model yet are left out; the others are kept while still connecting, since the servers
            // are added at start before they connect and scheduled index jobs need them.
            var sqlServers = new List<priteZaCommon.Model.Sql.SqlServer>();
            // Azure servers go into a separate list because the index manager takes SQL Server and
            // Azure servers through different setters.
            var azureServers = new List<AzureServer>();
            foreach (TreeViewItemVM  vm in EnvVm.ServerVmsMasterList)
            {
                if (vm is SqlServerVMDt)
                {
                    SqlServerVMDt serverVm = vm as SqlServerVMDt;
                    if (serverVm != null && serverVm.ServerModel != null)
                        sqlServers.Add(serverVm.ServerModel);
                }
                // The Azure test is separate from the SQL Server test, not an else branch, so each
                // item is checked against both types.
                if (vm is DesktopAzureServerVM)
                {
                    DesktopAzureServerVM serverVm = vm as DesktopAzureServerVM;
                    if (serverVm != null && serverVm.AzureServer != null)
                        azureServers.Add(serverVm.AzureServer);
                }
            }
            // Both setters are called on every sync, even with empty lists, so each call hands
            // over the full current set.
            App.IndexManager.SetSqlServerList(sqlServers);
            App.IndexManager.SetAzureServerList(azureServers);
        }

        /// <summary>
        /// Passes SQL Server view models, not their models, to the global metrics view, and does
        /// not skip servers whose model is still null, unlike the index manager sync.
        /// </summary>
        public void SyncSqlServersToGlobalMetrics()
        {
            var sqlServers = new List<SqlServerVMDt>();
            foreach (TreeViewItemVM vm in EnvVm.ServerVmsMasterList)
            {
                if (vm is SqlServerVMDt)
                {
                    sqlServers.Add((SqlServerVMDt)vm);
                }
            }
            GlobalMetricsVm.SyncServers(sqlServers);
        }

        /// <summary>
        /// Schedules one background task per listed server and does not await them. The busy
        /// indicator and the group refresh cover only the scheduling loop, not the connections
        /// themselves.
        /// </summary>
        public void ConnectTreeViewServers()
        {
            System.Diagnostics.Debug.WriteLine(" * Starting connecting servers");
            // The settings warning is updated before the empty-list check, so it refreshes even
            // when there are no servers to connect.
            UpdateSettingServerWarning();
            if (EnvVm.ServerVmsMasterList.Count == 0)
                return;

            ConnectingIndicator.IsBusy = true;
            System.Diagnostics.Debug.WriteLine(" * * EnvVm.ServerVmsList count: " + EnvVm.ServerVmsMasterList.Count);

            try
            {
                foreach (TreeViewItemVM treeServer in EnvVm.ServerVmsMasterList)
                {
                    // Each task gets its own local copy of the loop item, so every lambda works on
                    // the server it was started for.
                    var server = treeServer;
                    Task.Run(async () =>
                    {
                        if (server is SqlServerVMDt)
                        {
                            var sqlServerVm = (SqlServerVMDt)server;
                            // In service mode every server type is connected through Connect;
                            // otherwise only a refresh is started on the existing direct
                            // connection.
                            if (App.IsConnectedToPriteZaService)
                            {
                                // The busy indicator on the tree item is raised before Connect, so
                                // the node shows activity while the service connection is made.
                                sqlServerVm.DisplayBusyIndicator = true;
                                sqlServerVm.Connect();
                                
                                // The activity view model is given the model that Connect left on
                                // the server view model, cast to SqlServerDt. It is skipped when
                                // no activity view model exists yet.
                                if (sqlServerVm.SqlServerActivityVm != null)
                                {
                                    sqlServerVm.SqlServerActivityVm.SqlServer = (SqlServerDt)sqlServerVm.ServerModel;
                                }
                            }
                            else
                            {
                                // go ahead and refresh if we are already connected to the SQL instance
                                sqlServerVm.UserRequestStartRefreshing();
                            }
                        }

                        if (server is DesktopAzureServerVM)
                        {
                            var azureServerVm = (DesktopAzureServerVM)server;
                            if (App.IsConnectedToPriteZaService)
                            {
                                // The Azure Connect is awaited inside the task; the SQL Server,
                                // PostgreSQL and MySQL Connect calls here are not awaited.
                                await azureServerVm.Connect();
                            }
                            else
                            {
                                // go ahead and refresh if we are already connected to the SQL instance
                                azureServerVm.UserRequestStartRefreshing();
                            }
                        }

                        if (server is PgServerVmDt)
                        {
                            var pgServerVm = (PgServerVmDt)server;
                            if (App.IsConnectedToPriteZaService)
                            {
                                pgServerVm.Connect();
                            }
                            else
                            {
                                // go ahead and refresh if we are already connected to the SQL instance
                                pgServerVm.UserRequestStartRefreshing();
                            }
                        }
                        if (server is MySqlServerVmDt)
                        {
                            var mySqlServerVm = (MySqlServerVmDt)server;
                            if (App.IsConnectedToPriteZaService)
                            {
                                mySqlServerVm.Connect();
                            }
                            else
                            {
                                // go ahead and refresh if we are already connected to the SQL instance
                                mySqlServerVm.UserRequestStartRefreshing();
                            }
                        }
                    });
                }

                // Group refresh runs right after the tasks are queued, while connections may still
                // be in progress.
                App.RefreshTreeViewServerGroups();
            }
            catch (Exception ex)
            {
                // The catch covers only scheduling and the group refresh; an exception thrown
                // inside a queued task stays with that task.
                logger.Error(ex);
            }

            // The indicator is cleared as soon as scheduling ends, not when the servers finish
            // connecting.
            ConnectingIndicator.IsBusy = false;
            System.Diagnostics.Debug.WriteLine("Finished connecting tree view");
            logger.Info("Complete ConnectTreeViewServers");
        }

        public void SetTitle(string mode)
        {
            // Any mode containing "Reader" (case-sensitive) sets the reader role. For example
            // "DIRECT SQL" clears it and a mode such as "Service - Reader" sets it; the alerts
            // view is adjusted only if it has been created.
            Title = App.AppTitleLong + " - Connection Mode: " + mode;
            if (mode.Contains("Reader"))
            {
                App.ServiceRoleIsReader = true;
                // disable options for reader role
                Alerts1?.DisableAdminContent();
            }
            else
            {
                App.ServiceRoleIsReader = false;
                // enable options for non-reader roles
                Alerts1?.EnableAdminContent();
            }
        }

        /// <summary>
        /// Async void startup handler, wrapped in one try so a failure at any step is logged
        /// instead of escaping. Order matters: splash finish and wait, enterprise wiring, mode
        /// choice, then dashboard refresh and optional update checks.
        /// </summary>
        private async void MainWindow_OnContentRendered(object sender, EventArgs e)
        {

            try
            {
                Debug.WriteLine("MainWindow_OnContentRendered at: " + _stopwatch.ElapsedMilliseconds);
                // The splash gets its final message and is told loading is done before the wait,
                // so it can signal its own exit.
                App.SplashWindow.AddMessage("Done");
                App.SplashWindow.LoadComplete();
                // wait until the splash window has exited then proceed
                App.ResetSplashCreated.WaitOne();
                    
                // The splash reference is cleared only after the reset event fires, once the
                // splash has gone.
                App.SplashWindow = null;
                // The enterprise view gets its data context and is marked selected before the
                // enterprise dashboard is shown.
                Enterprise1.DataContext = EnvVm.EntVm;
                ((EnterpriseVm)Enterprise1.DataContext).IsSelected = true;
                ShowEnterpriseDashboard();
                // After this log line, the estate grid's CollectionViewSource in Enterprise1's
                // resources is pointed at the enterprise instance list, so the grid reads through
                // that view.
                logger.Info("Complete MainWindow DataGridAllInstances.ItemsSource = EnvVm.EntVm.ListEnterpriseInstances");
                ((CollectionViewSource)Enterprise1.Resources["EstateDataGridViewSource"]).Source =
                    EnvVm.EntVm.ListEnterpriseInstances;
                // Both refresh events are subscribed here once, at startup, so the enterprise view
                // redraws on minute and regular refreshes.
                EnvVm.EntVm.MinuteDataRefreshed += Enterprise1.HandleMinuteRefresh;
                EnvVm.EntVm.DataRefreshed += Enterprise1.HandleRefresh;

                // Local servers are loaded when WCF is turned off, no service address is saved, or
                // the previous run was not in "server" mode. Only when none of these hold does it
                // connect with saved credentials; for example, a saved address with
                // PreviousRunConnMode "direct" still loads locally.
                if (dontConnectWcf || Properties.Settings.Default.ServiceIpAddress.Length == 0 || Properties.Settings.Default.PreviousRunConnMode != "server")
                {
                    PopulateTreeViewFromLocalXml();
                    SetTitle("DIRECT SQL");

                    // In the local branch, the rest of startup is skipped only when the
                    // startup-tips setting is on and a service connection already exists.
                    if (Properties.Settings.Default.ShowStartupTipsBox && App.IsConnectedToPriteZaService)
                    {
                        return;
                    }
                }
                else
                {
                    await ConnectWcfWithSavedCreds();
                }               

                // The Developer engine keeps the alerts button visible but disabled.
                if (App.EngineVersion == App.EngineVersionEnum.Developer)
                {
                    AlertsButton.IsEnabled = false;
                    AlertsButtonText.Text = "Alerts";
                }
                // Server nodes are unselected and the enterprise data is awaited before the grid
                // and first dashboard bind, so they bind to refreshed data.
                UnSelectServerNodes();
                await Enterprise1.Refresh();
                Enterprise1.BindCurrentGrid();
                BindFirstDashboard();

                if (Properties.Settings.Default.CheckForProgramUpdates)
                {
                    // The update check runs only when the user setting allows it.
                    CheckForUpdate();
                }
                // The release notes open when the feed has items newer than the last look.
                if (Properties.Settings.Default.CheckStatusList && Properties.Settings.Default.StatusListUrl.Length > 0)
                {
                    StatusDialog.ShowIfUpdated(Properties.Settings.Default, Properties.Settings.Default.StatusListUrl);
                    // Settings are saved right after the dialog call, so any change it made to the
                    // passed settings object carries over to the next run.
                    Properties.Settings.Default.Save();
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception);
            }
        }

        public async Task ConnectWcfWithSavedCreds()
        {
            // Uses the address, role and password saved in user settings from an earlier run.
            await ConnectToWcf(Properties.Settings.Default.ServiceIpAddress, Properties.Settings.Default.ServiceRole, Properties.Settings.Default.ServicePw);
        }

        #region Add Controls to MainWindow

        /// <summary>
        ///     Used to provide a single, consistent way to add controls to the main window
        /// </summary>
        /// <param name="c">The control to be added</param>
        public void AddControlToMainWindow(Control c)
        {
            try
            {
                // A control already in the grid is left as it is, so calling this on every bind
                // adds each control only once.
                if (gridWorkingArea.Children.Contains(c)) return;
                c.HorizontalAlignment = HorizontalAlignment.Stretch;
                // New controls start hidden; each bind method decides when to make its control
                // visible.
                c.Visibility = Visibility.Hidden;
                gridWorkingArea.Children.Add(c);
                // Every dashboard goes into the same cell, column 2 and row 0, so visibility alone
                // decides which one the user sees.
                Grid.SetColumn(c, 2);
                Grid.SetRow(c, 0);
            }
            catch (Exception ex)
            {
                // A failure is logged with the control's type instead of being thrown to the bind
                // method.
                logger.Error(ex, "Control: " + c.GetType());
            }
        }

        public void ShowLiteAlert()
        {
            // Feature use is recorded on every call, even when the dialog is suppressed.
            App.AddFeatureUse("ShowLiteAlert()");
            // The flag stops a second warning from opening while one is already showing; it is
            // cleared only after the modal dialog closes.
            if (!App.ShowingFreeEditionLimitWarning)
            {
                App.ShowingFreeEditionLimitWarning = true;
                var sl = new FreeEditionLimitWarning();
                sl.ShowDialog();
                App.ShowingFreeEditionLimitWarning = false;
            }
        }

        public void ShowEnterpriseLicenseWarning()
        {
            // Unlike the free-edition warning, this has no re-entry guard and shows a modal dialog
            // on every call.
            App.AddFeatureUse("ShowEnterpriseAlert()");
            var w = new EnterpriseLicenseWarning();
            w.ShowDialog();
        }

        /// <summary>
        ///     Used to bind the SqlDbSummary Control's data context
        /// </summary>
        /// <param name="sqlDbSummaryVM"></param>
        private async Task BindDbSummaryToVm(SqlDbSummaryVM sqlDbSummaryVM)
        {
            // The summary control is built once, with the first view model passed to its
            // constructor, and added hidden to the grid.
            if (SqlDbSummary1 == null)
            {
                SqlDbSummary1 = new SqlDbSummary(sqlDbSummaryVM);
                AddControlToMainWindow(SqlDbSummary1);
            }

            // The data context is reassigned only when a different summary view model is chosen.
            if (SqlDbSummary1.DataContext != sqlDbSummaryVM)
                SqlDbSummary1.DataContext = sqlDbSummaryVM;
            // Collections are updated and databases are flagged for summary data before the UI
            // loads, so LoadUi reads current collections.
            sqlDbSummaryVM.UpdateCollections();
            SqlDbSummary1.SetServerDbsToRequireSummaryData();
            SqlDbSummary1.Visibility = Visibility.Visible;
            SqlDbSummary1.LoadUi();
            // In service mode the summaries come from the service; a second collection update runs
            // after the UI loads, but only once the service has delivered data.
            if (App.IsConnectedToPriteZaService)
                await sqlDbSummaryVM.GetServiceDbMetaData();
            if (sqlDbSummaryVM.HasEverRefreshedService && App.IsConnectedToPriteZaService)
                sqlDbSummaryVM.UpdateCollections();

            // The arrow cursor is restored only after binding and any service fetch complete.
            Cursor = Cursors.Arrow;
        }

        private void BindAzureDbVmToDashboard(DesktopAzureDbVM azureDbVm)
        {
            App.AddFeatureUse("AZUREDB");
            // The Azure database control is created lazily; DataBinding stays true for the whole
            // swap and is set false only at the end.
            if (AzureDb1 == null)
            {
                AzureDb1 = new Azure.AzureDb();
                AddControlToMainWindow(AzureDb1);
            }
            AzureDb1.DataBinding = true;
            // can it be sometimes NULL ?
            if (AzureDb1.DataContext != azureDbVm)
            {
                // Rebinding happens only when the view model changes. The new view model is marked
                // databound and the old one unmarked, so only the shown database counts as bound.
                azureDbVm.CurrentlyDatabound = true;
                azureDbVm.UpdateCollections();
                // The first time, the view holds the window's EnvironmentVM, not a database.
                if (AzureDb1.DataContext is DesktopAzureDbVM currentVm)
                {
                    // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                    if (currentVm.AzureDb != null)
                    {
                        // The refresh handler is detached from the old view model, so its
                        // refreshes no longer redraw this control.
                        currentVm.DataRefreshed -= AzureDb1.HandleDbRefresh;
                    }
                    currentVm.CurrentlyDatabound = false;
                }
                // The handler is attached and the database pulls data from its parent before the
                // data context is set, so the first bind sees fresh values.
                azureDbVm.DataRefreshed += AzureDb1.HandleDbRefresh;
                azureDbVm.AzureDb.RefreshDataFromParent();
                // The averages display follows the app-wide hourly baseline setting each time a
                // database is bound.
                azureDbVm.DisplayAverages = App.ShowHourBaseline;
                AzureDb1.DataContext = azureDbVm;
            }

            // Other dashboards are hidden first; then this control is shown and its Y axis
            // updated.
            HideDashboards(null);
            AzureDb1.Visibility = Visibility.Visible;
            AzureDb1.UpdateYAxis(false);
            AzureDb1.DataBinding = false;
        }

        /// <summary>
        ///     Used to bind the SqlServerHealthCheck Control's data context to the selected SqlServerHealthCheckVM
        /// </summary>
        /// <param name="sqlServerHealthCheckVM"></param>
        public void BindSqlServerHealthCheckVMToDashboard(SqlServerHealthCheckVM sqlServerHealthCheckVM)
        {
            // Forwards to the shared health-check binder, since server health checks use the base
            // health-check type.
            BindHealthCheckVMToDashboard(sqlServerHealthCheckVM);
        }

        /// <summary>
        /// Server health checks share one HealthChecks control. Data is loaded only the first time
        /// a view model is bound, so switching back to one that already has data reuses it.
        /// </summary>
        public void BindHealthCheckVMToDashboard(HealthCheckBaseVM healthCheckVM)
        {
            App.AddFeatureUse("ServerHealthCheck");
            if (SqlServerHealthCheck1 == null)
            {
                SqlServerHealthCheck1 = new HealthChecks();
                AddControlToMainWindow(SqlServerHealthCheck1);
            }
            SqlServerHealthCheck1.Visibility = Visibility.Visible;
            // can it be sometimes NULL ?
            if (SqlServerHealthCheck1.DataContext != healthCheckVM)
            {
                SqlServerHealthCheck1.DataContext = healthCheckVM;
                if (healthCheckVM.HasRefreshed == false)
                    SqlServerHealthCheck1.RefreshData();
            }
        }

        /// <summary>
        ///     Used to bind the SqlDbHealthCheck Control's data context to the selected SqlDbHealthCheckVM
        /// </summary>
        /// <param name="sqlDbHealthCheckVM"></param>
        public void BindSqlDbHealthCheckVMToDashboard(SqlDbHealthCheckVM sqlDbHealthCheckVM)
        {
            // Database health checks use their own HealthChecks instance, separate from the server
            // one, and use HasRefreshedChecks as the first-load test.
            App.AddFeatureUse("DbHealthCheck");
            if (SqlDbHealthCheck1 == null)
            {
                SqlDbHealthCheck1 = new HealthChecks();
                AddControlToMainWindow(SqlDbHealthCheck1);
            }
            SqlDbHealthCheck1.Visibility = Visibility.Visible;
            if (SqlDbHealthCheck1.DataContext != sqlDbHealthCheckVM)
            {
                SqlDbHealthCheck1.DataContext = sqlDbHealthCheckVM;
                if (sqlDbHealthCheckVM.HasRefreshedChecks == false)
                    SqlDbHealthCheck1.RefreshData();
            }
        }

        /// <summary>
        ///     Used to bind the SqlServerHealthCheck Control's data context to the selected AzureDbHealthCheckVMDt
        /// </summary>
        /// <param name="azureDbHealthCheckVM"></param>
        public void BindAzureDbHealthCheckVMToDashboard(AzureDbHealthCheckVMDt azureDbHealthCheckVM)
        {
            // Azure database health checks reuse the server health-check control. Other dashboards
            // are hidden first, and any column sort from the previous view model is cleared before
            // the new context is set.
            App.AddFeatureUse("AzureDbHealthCheck");
            if (SqlServerHealthCheck1 == null)
            {
                SqlServerHealthCheck1 = new HealthChecks();
                AddControlToMainWindow(SqlServerHealthCheck1);
            }

            HideDashboards(null);
            SqlServerHealthCheck1.Visibility = Visibility.Visible;
            if (SqlServerHealthCheck1.DataContext != azureDbHealthCheckVM)
            {
                SqlServerHealthCheck1.dataGridServerHealthchecks.SortingSettings.SortedColumns.Clear();
                SqlServerHealthCheck1.DataContext = azureDbHealthCheckVM;
                if (azureDbHealthCheckVM.HasRefreshed == false)
                    SqlServerHealthCheck1.RefreshData();
            }
        }

        /// <summary>
        /// Unbinds every dashboard control that has been created; controls that are still null are
        /// skipped. A single try surrounds all the calls, so an exception stops the remaining
        /// unbinds and is logged.
        /// </summary>
        public void UnbindDashboards()
        {
            try
            {
                if (SqlDbSummary1 != null) SqlDbSummary1.UnbindControls();
                if (SqlServerDashboard1 != null) SqlServerDashboard1.UnbindControls();
                if (SqlDbDashboard1 != null) SqlDbDashboard1.UnbindControls();
                if (SqlServerMemory1 != null) SqlServerMemory1.UnbindControls();
                if (SqlDbMemory1 != null) SqlDbMemory1.UnbindControls();
                if (Waits1 != null) Waits1.UnbindControls();
                if (SqlServerCpu1 != null) SqlServerCpu1.UnbindControls();

                if (SqlServerActivity1 != null)
                {
                    // For the activity view, its events are detached before its controls are
                    // unbound.
                    UnbindActivityEvents();
                    SqlServerActivity1.UnbindControls();
                }
                if (SqlServerIO1 != null) SqlServerIO1.UnbindControls();
                if (Files1 != null) Files1.UnbindControls();
                if (Drives1 != null) Drives1.UnbindControls();
                if (TranLog1 != null) TranLog1.UnbindControls();
                if (Alerts1 != null) Alerts1.UnbindControls();
                if (Deadlocks1 != null) Deadlocks1.UnbindControls();
                if (DefaultTrace1 != null) DefaultTrace1.UnbindControls();
                if (AlwaysOn1 != null) AlwaysOn1.UnbindControls();
                if (Agent1 != null) Agent1.UnbindControls();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        ///     Used to bind the AzureServer control's DataContext to the selected DesktopAzureServerVM
        /// </summary>
        /// <param name="azureServerVm"></param>
        private void BindAzureServerVmToDashboard(DesktopAzureServerVM azureServerVm)
        {
            // Moves the refresh handler from the previously shown Azure server to this one,
            // updates collections, unbinds all dashboards, then sets the data context and shows
            // the control.
            App.AddFeatureUse("AZURESERVER");
            if (AzureServer1 == null)
            {
                AzureServer1 = new Azure.AzureServer();
                AddControlToMainWindow(AzureServer1);
            }
            AzureServer1.DataBinding = true;

            // can it be sometimes NULL ?
            if (!(AzureServer1.DataContext is EnvironmentVM))
            {
                var currentVm = (DesktopAzureServerVM)AzureServer1.DataContext;
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse - must behaves this way
                if (currentVm != null && currentVm.Name != "StartupTimeTemp" && currentVm.AzureServer != null)
                {
                    currentVm.DataRefreshed -= AzureServer1.HandleAzureServerRefresh;
                }
            }
            azureServerVm.DataRefreshed += AzureServer1.HandleAzureServerRefresh;
            azureServerVm.UpdateCollections();
            // All dashboards are unbound before the new data context is set, so no other control
            // keeps updating from its old view model.
            UnbindDashboards();

            AzureServer1.DataContext = azureServerVm;
            AzureServer1.UpdateUi();
            AzureServer1.DataBinding = false;
            HideDashboards(null);
            AzureServer1.Visibility = Visibility.Visible;
            Cursor = Cursors.Arrow;
        }

        public async Task BindSqlServerVmToDashboard(SqlServerVMDt sqlServerVm)
        {
            // The server grid's scroll position is read before rebinding and restored at the end,
            // so switching servers keeps the user's place; it is 0 when the control is first
            // created.
            double lastServerScroll = SqlServerDashboard1 != null ? SqlServerDashboard1.GetPreviousScrollPosition() : 0;

            App.AddFeatureUse("SQLSERVER");
            if (SqlServerDashboard1 == null)
            {
                SqlServerDashboard1 = new SqlServerDashboard();
                AddControlToMainWindow(SqlServerDashboard1);
            }
            SqlServerDashboard1.DataBinding = true;

            // If the sqlWaits DataContext is NULL, then this is the first time the control has been selected, otherwise unregister it from the old one
            // even if they are the same, we want to unbind and rebind to keep the model connections proper, plus possibly
            // the user has requested a detail drilldown
            // but only if the new one doesn't already have its has refreshed flag set
            try
            {
                // The query-stats handler moves only when the dashboard was showing a different
                // server. On first use, shown by the EnvironmentVM context, it is simply attached.
                if (!(SqlServerDashboard1.DataContext is EnvironmentVM))
                {
                    if (SqlServerDashboard1.DataContext is SqlServerDashboardVM otherVm && otherVm.ParentSqlServerVM != sqlServerVm)
                    {
                        if (otherVm.ParentSqlServerVM != null)
                        {
                            otherVm.ParentSqlServerVM.QueryStatsRefreshed -= OtherVm_SqlQueryStatsRefreshed;
                        }
                        
                        sqlServerVm.QueryStatsRefreshed += OtherVm_SqlQueryStatsRefreshed;
                    }
                }
                else
                {
                    sqlServerVm.QueryStatsRefreshed += OtherVm_SqlQueryStatsRefreshed;
                }
                UnbindBarCharts();
                // Hit testing is off during binding so the user cannot interact mid-rebind; it is
                // turned back on after the catch, even when binding throws.
                SqlServerDashboard1.IsHitTestVisible = false;

                // The slider's maximum equals the server's MaximumDataPoints, so the slider cannot
                // go past the stored history.
                SqlServerDashboard1.MonitoringSlider.Maximum = sqlServerVm.ServerModel.MaximumDataPoints;
                if (SqlServerDashboard1.DataContext != sqlServerVm.SqlServerDashboardVm)
                    SqlServerDashboard1.DataContext = sqlServerVm.SqlServerDashboardVm;
                // Shown before binding: the charts draw only while visible.
                HideDashboards(SqlServerDashboard1);
                await SqlServerDashboard1.BindControls();
                // The refresh interval is copied from the server model after the controls bind.
                SqlServerDashboard1.RefreshIntervalSecs = sqlServerVm.ServerModel.RefreshIntervalSecs;
            }
            catch (Exception e)
            {
                logger.Error(e);
            }

            SqlServerDashboard1.UpdateGridRowScroll(lastServerScroll);
            SqlServerDashboard1.IsHitTestVisible = true;
            SqlServerDashboard1.DataBinding = false;
        }

        private async Task BindFilesVmToDashboard(FilesVM filesVm)
        {
            try
            {
                // Files1 is a SqlServerIO control, created once and reused for every database's
                // files.
                if (Files1 == null)
                {
                    Files1 = new Sql.SqlServerIO();
                    AddControlToMainWindow(Files1);
                }

                Files1.Visibility = Visibility.Visible;
                // can it be sometimes NULL ?
                if (!(Files1.DataContext is EnterpriseVm) && !(Files1.DataContext is EnvironmentVM))
                {
                    var currentFile = (FilesVM)Files1.DataContext;
                    if (currentFile != null && currentFile.SqlDb.ParentSqlServer != null)
                    {
                        currentFile.SqlDbVM.ParentSqlServerVM.DataRefreshed -= Files1.HandleSqlServerRefresh;
                    }
                }

                // When the same server is bound again, the detach above and this attach balance,
                // leaving one subscription.
                filesVm.SqlDbVM.ParentSqlServerVM.DataRefreshed += Files1.HandleSqlServerRefresh;
                if (Files1.DataContext != filesVm)
                {
                    // The treemap is emptied before the await, so the previous database's files
                    // are not shown while new ones load.
                    Files1.FilesTreemap.ItemsSource = null;
                    var sqlServerVm = (SqlServerVMDt)filesVm.SqlDbVM.ParentSqlServerVM;
                    // Server files are fetched first, then the files view model refreshes, and
                    // only then is the data context set and the controls bound.
                    await sqlServerVm.RequestServerFiles();
                    filesVm.RefreshData();
                    Files1.DataContext = filesVm;
                    Files1.RefreshIntervalSecs = filesVm.SqlDbVM.ParentSqlServerVM.ServerModel.RefreshIntervalSecs;
                    await Files1.BindControls();
                    Files1.ServerNameText.Text = filesVm.SqlDbVM.DbName;

                    Files1.RefreshTreemap();

                    // The first file is selected and its graphs bound only when the collection is
                    // non-empty; with no files, no row is selected.
                    if (filesVm.FilesCollection.Count > 0)
                    {
                        var first = filesVm.FilesCollection[0];
                        Files1.DataGridFiles.ActiveItem = first;
                        Files1.BindFilesGridRowToGraphs();
                    }
                }
                // The interval is set again outside the change branch, so it also updates when the
                // same view model is bound again.
                Files1.RefreshIntervalSecs = filesVm.SqlDbVM.ParentSqlServerVM.ServerModel.RefreshIntervalSecs;
            }
            catch (Exception e)
            {
                // Exceptions are both queued to the app and logged, not rethrown.
                App.EnqueueException(e, "");
                logger.Error(e);
            }
        }

        /// <summary>
        ///     Sets the <code>UseDashboard</code> property of all SqlDbVMs to False
        /// </summary>
        /// This ensures that calculations are only made on dashboards that are currently being viewed or binding to dashboards
        private void FlagAllDbVmsAsUnbound()
        {
            try
            {
                // Walks every listed server and turns off the costly options on its model: full
                // query text, query waits and drive counters for SQL Server, and full query text
                // for Azure. It then goes through the children to clear bound and refresh flags.
                var treeViewItemVMParent = EnvVm.ServerVmsMasterList;
                for (var i = 0; i < treeViewItemVMParent.Count; i++)
                {
                    if (treeViewItemVMParent[i] is SqlServerVMDt)
                    {
                        var sqlServerVmDt = (SqlServerVMDt)treeViewItemVMParent[i];
                        if (sqlServerVmDt.ServerModel != null)
                        {
                            sqlServerVmDt.ServerModel.IncludeQueryFullQueryText = false;
                            sqlServerVmDt.ServerModel.IncludeQueryWaits = false;
                            sqlServerVmDt.ServerModel.IncludeDriveCounters = false;
                        }
                    }
                    if (treeViewItemVMParent[i] is DesktopAzureServerVM)
                    {
                        var azureServerVmDt = (DesktopAzureServerVM)treeViewItemVMParent[i];
                        if (azureServerVmDt.AzureServer != null)
                        {
                            azureServerVmDt.AzureServer.IncludeQueryFullQueryText = false;
                        }
                    }

                    // A server with no children is skipped after its model flags are cleared.
                    if (treeViewItemVMParent[i].Children == null) continue;
                    for (var j = 0; j < treeViewItemVMParent[i].Children.Count; j++)
                    {
                        var treeViewItemVMSqlDbSummary = treeViewItemVMParent[i].Children[j];
                        if (treeViewItemVMSqlDbSummary is SqlDbSummaryVM)
                        {
                            var sqlDbSummaryVm = (SqlDbSummaryVM)treeViewItemVMSqlDbSummary;
                            // Only the first child's type is tested before all children are
                            // iterated as database view models.
                            if (sqlDbSummaryVm.Children.Count > 0 && sqlDbSummaryVm.Children[0] is SqlDbVM)
                            {
                                foreach (SqlDbVM dbVM in sqlDbSummaryVm.Children)
                                {
                                    dbVM.CurrentlyDatabound = false;
                                    for (var k = 0; k < dbVM.Children.Count; k++)
                                    {
                                        var treeViewItemVMChildChild = dbVM.Children[k];
                                        if (treeViewItemVMChildChild is SqlDbIndexesVM)
                                        {
                                            var indexes = (SqlDbIndexesVM)treeViewItemVMChildChild;
                                            // Indexes stop refreshing current usage and are marked
                                            // stale, so a warning shows when they are viewed
                                            // again.
                                            indexes.RefreshCurrentUsageFlag = false;
                                            indexes.ShowStaleCurrentIndexesWarning = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (treeViewItemVMSqlDbSummary is SqlServerCpuVM)
                        {
                            var sqlServerCpuVM = (SqlServerCpuVM)treeViewItemVMSqlDbSummary;
                            // CPU process refresh is turned off until the CPU view is bound again.
                            sqlServerCpuVM.ExecuteProcessesRefresh = false;
                        }

                        if (treeViewItemVMSqlDbSummary is AzureDbSummaryVM)
                        {
                            var azureSummaryVM = (AzureDbSummaryVM)treeViewItemVMSqlDbSummary;
                            if (azureSummaryVM.Children.Count > 0 && azureSummaryVM.Children[0] is DesktopAzureDbVM)
                            {
                                foreach (DesktopAzureDbVM dbVM in azureSummaryVM.Children)
                                {
                                    dbVM.CurrentlyDatabound = false;
                                    // Each Azure database is marked unbound and its full query
                                    // text turned off, matching what is done for SQL databases.
                                    dbVM.AzureDb.IncludeQueryFullQueryText = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        public void ClearTreeView()
        {
            while (EnvVm.ServerVmsMasterList.Count > 0) RemoveServerVm(EnvVm.ServerVmsMasterList[0]);
            if (EnvVm.EntVm != null) EnvVm?.EntVm?.Clear();
            // After the servers are gone, the enterprise data and graphs are cleared and the CPU
            // grid is detached from its data.
            if (Enterprise1 != null) Enterprise1.ClearGraphs();
            if (SqlServerCpu1 != null)
            {
                SqlServerCpu1.DataContext = null;
                SqlServerCpu1.dataGridProcesses.ItemsSource = null;
            }
        }

        /// <summary>
        /// Removes, disposes and uncounts one server view model. The forced generation-2 collection
        /// runs after every call, even when the removal failed and was logged.
        /// </summary>
        private void RemoveServerVm(object vm)
        {
            try
            {
                var serverVm = (TreeViewItemVM)vm;
                EnvVm.ServerVmsMasterList.Remove(serverVm);
                serverVm.Dispose();
                serverVm = null;
                // The connection count drops by one for each removed server; it is the same
                // counter the direct license limit checks.
                App.CurrentConnections--;
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            GC.Collect(2, GCCollectionMode.Forced);
        }

        #endregion Bind Dashboards

        #region Context Menu Events

        private void MenuItem_TranLog_Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The view model comes from the clicked menu item's DataContext, which is the tree
            // node the menu was opened on.
            var menuItem = (MenuItem)e.OriginalSource;
            var dataVm = (TranLogVM)menuItem.DataContext;
            dataVm.RefreshLogContents();
        }

        /// <summary>
        ///     Used to handle the view errorlog contents request from the contextual menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItem_ErrorLog_Refresh_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = (MenuItem)e.OriginalSource;
            var dataVm = (ErrorLogVM)menuItem.DataContext;
            // The error-log refresh uses the current search text and the selected log index from
            // the error-log view.
            dataVm.RefreshData(ErrorLog1.SearchText.Text, ErrorLog1.ErrorLogsListBox.SelectedIndex);
        }


        /// <summary>
        ///     Used to handle the refresh indexes request from the contextual menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void MenuItem_Indexes_Refresh_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = (MenuItem)e.OriginalSource;
            var indexesVm = (SqlDbIndexesVM)menuItem.DataContext;

            // Fragmentation refreshes only when none is running, the fragmentation tab is
            // selected, it has not already refreshed, and the user is not a reader on the service
            // without heavy queries allowed. For example, a service reader on a server with
            // AllowClientHeavyServiceQueries false gets no refresh.
            if (!Indexes1.Vm.IsRefreshingFrag && Indexes1.tabFrag.IsSelected && !indexesVm.HasRefreshedFragmentation 
                && !(App.ServiceRoleIsReader && App.IsConnectedToPriteZaService && !indexesVm.ParentSqlServerVM.AllowClientHeavyServiceQueries))
            {
                await Indexes1.RefreshFragmentationAsync();
            } 
            
            // Missing and unused indexes refresh only when their tab is selected, so only the
            // visible tab's data is reloaded.
            if (Indexes1.tabMissing.IsSelected)
            {
                await indexesVm.RefreshMissing();
            }
            if (Indexes1.tabUnused.IsSelected)
            {
                await indexesVm.RefreshUnused();
            }

            if (indexesVm != null)
            {
                // The indexes view is pointed at the clicked view model after the refreshes, and
                // the cursor is reset to the arrow.
                Indexes1.DataContext = indexesVm;
            }
            Cursor = Cursors.Arrow;
        }


        /// <summary>
        ///     Used to handle the refresh files request from the contextual menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void MenuItem_Files_Refresh_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = (MenuItem)e.OriginalSource;
            var filesVm = (FilesVM)menuItem.DataContext;
            // Refresh reuses the same bind path as selecting the files node.
            await BindFilesVmToDashboard(filesVm);
        }
        #endregion


    }
}
