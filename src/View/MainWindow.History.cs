/*
 * Runs the main window's navigation between live monitoring, logged performance history, alerts
 * and the estimated-plan popout, and keeps tree-node selection locks for index, query and table
 * views. A history request flows through several steps. ShowHistory with an instance and a time
 * range stores the PerfHistoryRequested* fields. The parameterless ShowHistory clears the instance
 * and day lists and starts _bwInitLogOpenUi. Its completion fills ListInstances and selects the
 * requested instance. Each selection change runs _bwPopulateLogDaysList, whose completion ticks
 * the matching days and clicks LogOpen through UI automation so LoadHistoryFromUISelections loads
 * the data. The PerfHistoryRequested* fields act as a pending request that these steps read and
 * then clear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Infragistics.Controls.Charts;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DockManager;
using MahApps.Metro.Controls;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;
using quateRo.View.Alerts;
using quateRo.View.Settings;
using quateRo.View.Sql;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using NLog;
using Hardcodet.Wpf.TaskbarNotification;
using Infragistics.Windows.Reporting;
using Infragistics.Windows.Reports;
using priteZaCommon.Models;
using Path = System.IO.Path;
using quateRo.View.Pg;

namespace quateRo.View
{
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Toggles refreshing for the Azure server on the clicked menu item. A user-stopped server
        /// is restarted; otherwise it is stopped. Both the OriginalSource and its DataContext are
        /// cast directly, so any other source or bound type throws InvalidCastException.
        /// </summary>
        private void MenuItem_AzureServer_StopStart_Click(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem) e.OriginalSource;
            var vm = (DesktopAzureServerVM) item.DataContext;
            if (vm.IsStoppedByUser)
            {
                vm.UserRequestStartRefreshing();
            }
            else
            {
                 vm.UserRequestStopRefreshing();
            }
            
        }
        private void MenuItem_DbQueries_Refresh_Click(object sender, RoutedEventArgs e)
        {
            SqlDbQueries1.Refresh(true);
        }
        /// <summary>
        /// Refreshes the memory view model synchronously, rebinds the memory panel's grid and
        /// treemap to its results, and then shows that panel alone.
        /// </summary>
        private void MenuItem_DBMemory_Refresh_Click(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem) e.OriginalSource;
            var vm = (SqlDbMemoryVM) item.DataContext;
            vm.RefreshData();
            // Clearing the treemap's DataContext first forces a real change. WPF raises
            // DataContextChanged only when the value differs, so reassigning the same BuffersList
            // instance would otherwise leave the treemap stale.
            SqlDbMemory1.DbMemBuffersTreemap.DataContext = null;
            SqlDbMemory1.DataContext = vm;
            SqlDbMemory1.dataGridDbMemBuffers.DataContext = vm.BuffersTable;
            SqlDbMemory1.DbMemBuffersTreemap.DataContext = vm.BuffersList;

            HideDashboards();
            SqlDbMemory1.Visibility = Visibility.Visible;

            // Restores the normal cursor after a busy operation.
            Cursor = Cursors.Arrow;
        }

        private void MenuItem_Tables_Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A refresh starts only when the tables panel's worker is idle. The panel is shown in
            // either case, so a second click during a refresh only brings it to the front.
            if (Tables1.BgWorker.IsBusy == false)
            {
                Tables1.Refresh();
            }

            HideDashboards();
            Tables1.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// These two flags hold a pending request to select the first or last root node of the
        /// explorer tree. They are cleared only once a container is found and selected, so the
        /// request survives across layout passes until WPF has generated that container.
        /// </summary>
        private bool _setFirstTreeNode;
        private bool _setLastTreeNode;

        private void TreeViewDbExplorer_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                var t = TreeViewDbExplorer; //avoid warning about sender doing nothing
                // LayoutUpdated fires on every layout pass, so the flag check keeps the handler
                // cheap when no selection is pending.
                if (_setFirstTreeNode || _setLastTreeNode)
                {
                    if (TreeViewDbExplorer.Items.Count > 0)
                    {
                        #region select first or last tree node

                        var idx = 0;
                        // In the Lite engine the handler returns without selecting anything, and
                        // the pending flags stay set.
                        if (App.EngineVersion == App.EngineVersionEnum.Lite) return;
                        // The last-node request wins when both flags are set. For example, with
                        // four root items the index becomes 3.
                        if (_setLastTreeNode) idx = TreeViewDbExplorer.Items.Count - 1;
                        var mvi = TreeViewDbExplorer.ItemContainerGenerator.ContainerFromItem(TreeViewDbExplorer.Items[idx]);

                        // ContainerFromItem returns null until the item container has been
                        // generated. Returning here leaves the flags set, so the next layout pass
                        // tries again.
                        if (mvi == null) return;
                        ((MultiSelectTreeViewItem) mvi).IsSelected = true;
                        // The non-public Select(bool) is called through reflection, in addition to
                        // setting IsSelected, so the tree's own selection handling runs. If the
                        // method is not found, mi is null and the call is skipped.
                        var mi = typeof(MultiSelectTreeViewItem).GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic);
                        mi?.Invoke(mvi, new object[] {true});
                        _setFirstTreeNode = false;
                        _setLastTreeNode = false;

                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged so a layout pass never ends in a crash.
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Creates the update dialog once and keeps it hidden. Later calls reuse the existing
        /// instance.
        /// </summary>
        private void CheckForUpdate()
        {
            if (AutoUpdateDialog1 == null)
            {
                AutoUpdateDialog1 = new AutoUpdateDialog();
                AutoUpdateDialog1.Visibility = Visibility.Hidden;
            }
        }

        private async void TextBlock_Live_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            await ShowLiveServers();
        }

        /// <summary>
        /// The history view needs an enterprise licence. Otherwise only the licence warning is
        /// shown.
        /// </summary>
        private void TextBlock_History_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (App.IsEnterpriseEnabled())
            {
                App.AddFeatureUse("History");
                ShowHistory();
            }
            else
            {
                ShowEnterpriseLicenseWarning();
            }
        }
        /// <summary>
        /// Copies the deadlock and blocking tab titles from the new history view model. Tabs are
        /// found by position (5 and 2), so a change to the tab order would put the titles on the
        /// wrong tabs. Nothing changes when the view model is null or has no TimeRange.
        /// </summary>
        private void History_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var newVM = (ServerHistoryVM) e.NewValue;
            //set length of deadlock / blocking tab title
            if (newVM != null && newVM.TimeRange != null)
            {
                var tabitem = (TabItem) SqlServerHistory1.TabControlSql.Items[5]; //deadlocks tab
                tabitem.Header = newVM.DeadLockTabHeader;
                tabitem = (TabItem) SqlServerHistory1.TabControlSql.Items[2]; //blocking tab
                tabitem.Header = newVM.BlockingSqlTabHeader;
            }
        }

        private async void MenuItem_DefaultTrace_Click(object sender, RoutedEventArgs e)
        {
            await DefaultTrace1.Refresh(true);
        }

        private async void MenuItem_SqlDbLocks_Click(object sender, RoutedEventArgs e)
        {
            await SqlDbLocks1.Refresh();
        }

        /// <summary>
        /// Opens the link with the entry assembly's version added as a "version" query parameter.
        /// The "?" is appended directly, so the URI is expected to carry no query of its own.
        /// </summary>
        private void BetaHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri + "?version=" + Assembly.GetEntryAssembly().GetName().Version));
            e.Handled = true;
        }

        private void HandleDisableIndexNodes(object source, EventArgs e)
        {
            DisableIndexNodes();
        }

        private void HandleEnableIndexNodes(object source, EventArgs e)
        {
            EnableIndexNodes();
        }

        /// <summary>
        /// Records the node that is selected now, so that node can be kept while index-node
        /// selection is disabled. SelectedItems[0] throws if nothing is selected, and the cast
        /// throws for any type other than SqlDbIndexesVM.
        /// </summary>
        private void DisableIndexNodes()
        {
            _currentlySelectedIndexNode = (SqlDbIndexesVM) TreeViewDbExplorer.SelectedItems[0];
            _disableIndexNodeSelection = true;
        }

        private void EnableIndexNodes()
        {
            _disableIndexNodeSelection = false;
        }

        private void HandleDisableQueryNodes(object source, EventArgs e)
        {
            DisableQueryNodes();
        }

        private void HandleEnableQueryNodes(object source, EventArgs e)
        {
            EnableQueryNodes();
        }

        private void HandleDisableTableNodes(object source, EventArgs e)
        {
            DisableTableNodes();
        }

        private void HandleEnableTableNodes(object source, EventArgs e)
        {
            EnableTableNodes();
        }

        /// <summary>
        /// The exact-type check sends only SqlDbQueriesVM to the database-query field. Any other
        /// node, including a subclass of SqlDbQueriesVM, is cast to SqlQueriesVM and throws if it
        /// is not one.
        /// </summary>
        private void DisableQueryNodes()
        {
            var node = TreeViewDbExplorer.SelectedItems[0];
            if (node.GetType() == typeof(SqlDbQueriesVM))
            {
                _currentlySelectedDbQueryNode = (SqlDbQueriesVM) node;
            }
            else
            {
                _currentlySelectedQueryNode = (SqlQueriesVM) node;
            }

            _disableQueryNodeSelection = true;
        }

        private void EnableQueryNodes()
        {
            _disableQueryNodeSelection = false;
        }

        /// <summary>
        /// Same pattern as the index nodes: the selected TablesVM is saved and table-node selection
        /// is locked until EnableTableNodes runs.
        /// </summary>
        private void DisableTableNodes()
        {
            _currentlySelectedTableNode = (TablesVM) TreeViewDbExplorer.SelectedItems[0];
            _disableTableNodeSelection = true;
        }

        private void EnableTableNodes()
        {
            _disableTableNodeSelection = false;
        }


        private void MenuItem_DisconnectSsas_Click(object sender, RoutedEventArgs e)
        {
           
        }

        private void MenuItem_SsasServer_StopStart_Click(object sender, RoutedEventArgs e)
        {
            
          
        }
       
        #region live server

        /// <summary>
        /// Detaches the activity panels' HandleServerRefresh from whichever refresh source they are
        /// bound to, so a panel no longer updates from a server it stopped showing. For the two SQL
        /// activity models the event lives on their SqlServer. The Pg model raises it itself.
        /// Null-conditional checks skip any panel that has not been created.
        /// </summary>
        private void UnbindActivityEvents()
        {
            if (SqlServerActivity1?.DataContext is SqlDbActivityVM d1)
            {
                if (d1.SqlServer != null) d1.SqlServer.DataRefreshed -= SqlServerActivity1.HandleServerRefresh;
            }

            if (SqlServerActivity1?.DataContext is SqlServerActivityVM d2)
            {
                if (d2.SqlServer != null) d2.SqlServer.DataRefreshed -= SqlServerActivity1.HandleServerRefresh;
            }

            if (PgActivity1?.DataContext is PgServerActivityVmDt d3)
            {
                d3.DataRefreshed -= PgActivity1.HandleServerRefresh;
            }
        }

        #endregion

        #region Alerts

        /// <summary>
        /// Shows the alerts panel for the given alerter, or for the current server's alerts node
        /// when none is passed. The panel is created on first use even before the licence check.
        /// </summary>
        public async Task ShowSqlAlerts(AlerterVM alertsVm = null)
        {
            if (Alerts1 == null)
            {
                Alerts1 = new Alerts.Alerts();
                AddControlToMainWindow(Alerts1);
            }

            if (App.IsEnterpriseEnabled())
            {
                App.AddFeatureUse("Alerts");
                try
                {
                    if (alertsVm == null)
                    {
                        // With no model passed, the current server's alerts node is selected
                        // first. Its model is then taken from the tree only if the selected item
                        // really is a SqlAlertsVM.
                        SelectCurrentServerAlertsNode();
                        if (alertsVm == null && TreeViewDbExplorer.SelectedItems[0] is SqlAlertsVM)
                            alertsVm = (AlerterVM) TreeViewDbExplorer.SelectedItems[0];
                    }

                    // If no alerter can be found, the method returns quietly and the current panel
                    // stays as it is.
                    if (alertsVm == null) return;
                    // The panel is rebound only when it shows a different alerter, so reopening
                    // the same alerts skips a full rebind.
                    if (!ReferenceEquals(Alerts1.DataContext, alertsVm)) await Alerts1.BindAlerterVm(alertsVm);

                    HideDashboards();
                    Alerts1.Visibility = Visibility.Visible;
                    // Trigger data is fetched after the panel is made visible, so the panel
                    // appears first and then fills with the latest triggers.
                    await alertsVm.GetTriggerData(); // load with latest data
                    alertsVm.UpdateSnoozeStatus();
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
            else
            {
                ShowEnterpriseLicenseWarning();
            }
        }

        /// <summary>
        /// Moves the tree selection from a server node to its alerts child and binds the alerts
        /// panel to it. The node must be a SqlServerVMDt, or the cast throws.
        /// </summary>
        public void SelectAlertNode(TreeViewItemVM vm)
        {
            if (WarnEnterpriseNotEnabled()) return;

            App.AddFeatureUse("ShowSqlAlerts");

            if (vm != null)
            {
                // The server node is deselected first, so the alerts child becomes the only
                // selected node.
                vm.IsSelected = false;
                HideDashboards();
                DesktopAlerterVM avm = (SqlAlertsVM)Helper.GetSqlServerChildVm((SqlServerVMDt) vm, "SqlAlertsVM");
                if (Alerts1 == null)
                {
                    Alerts1 = new Alerts.Alerts();
                    AddControlToMainWindow(Alerts1);
                }

                avm.IsSelected = true;
                Alerts1.BindAlerterVm(avm);

                //expand so alert name node shows selected
                vm.IsExpanded = true;
            }
        }

        #endregion

        #region Analysis Services

        private void SsasServerNode_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
           
        }

        #endregion

        /// <summary>
        /// Collapses the toolbar and the expander column so the main control takes the whole
        /// window. Nothing in this method restores them.
        /// </summary>
        public void MaximizeMainControl()
        {
            gridToolStrip.Visibility = Visibility.Collapsed;
            ExpanderItemsHolder.Visibility = Visibility.Collapsed;
        }


        #region Plan

        /// <summary>
        /// Shows the SQL estimated plan in a popout window. A popout that is still visible is
        /// reused. A missing or hidden one is replaced with a new window, because a closed WPF
        /// window cannot be shown again.
        /// </summary>
        public void ShowEstPlanPopoutWindow(string plan)
        {
            App.AddFeatureUse("ShowEstPlanPopout");
            try
            {
                if (EstPlanPopoutWindow1 == null || EstPlanPopoutWindow1 != null && EstPlanPopoutWindow1.IsVisible == false)
                {
                    EstPlanPopoutWindow1 = null;
                    EstPlanPopoutWindow1 = new EstPlanPopoutWindow();
                    EstPlanPopoutWindow1.HidePopoutButton();
                }

                EstPlanPopoutWindow1.ShowActivated = true;
                EstPlanPopoutWindow1.Show();
                // This blocks the UI thread for one second on every call before the plan is
                // loaded.
                Thread.Sleep(1000); //don't blame me, thank the Visiblox Charting Team!
                EstPlanPopoutWindow1.LoadPlan(plan);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Same steps as ShowEstPlanPopoutWindow for a PostgreSQL plan, sharing the same popout
        /// field, so both plan kinds reuse one window.
        /// </summary>
        public void ShowPgEstPlanPopoutWindow(string plan)
        {
            App.AddFeatureUse("ShowPgEstPlanPopout");
            try
            {
                if (EstPlanPopoutWindow1 == null || EstPlanPopoutWindow1 != null && EstPlanPopoutWindow1.IsVisible == false)
                {
                    EstPlanPopoutWindow1 = null;
                    EstPlanPopoutWindow1 = new EstPlanPopoutWindow();
                    EstPlanPopoutWindow1.HidePopoutButton();
                }

                EstPlanPopoutWindow1.ShowActivated = true;
                EstPlanPopoutWindow1.Show();
                Thread.Sleep(1000); //don't blame me, thank the Visiblox Charting Team!
                EstPlanPopoutWindow1.LoadPlan(plan);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Refreshes the plan only in a popout that is already open. It never opens a window.
        /// </summary>
        public void LoadEstPlanPopoutWindowIfVisible(string plan)
        {
            if (EstPlanPopoutWindow1 != null && EstPlanPopoutWindow1.IsVisible)
            {
                App.AddFeatureUse("ReloadEstPlanPopout");
                EstPlanPopoutWindow1.LoadPlan(plan);
            }
        }

        #endregion
        private async void LogOpen_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("HistoryLoadButton");
            await LoadHistoryFromUISelections();
        }

        /// <summary>
        /// Loads history for the selected instance from either the ticked days or a pending
        /// requested time range. If neither exists, or no instance is selected, the user gets a
        /// warning and nothing loads.
        /// </summary>
        public async Task LoadHistoryFromUISelections()
        {
            SqlServerHistory1.BusyIndicator1.BusyContent = "Reading history data...";

            // Collects the LogDate keys of every ticked row in the day list.
            var selectedItems = new List<int>(); //get all the selected log days
            foreach (var item in InstanceLoggedDaysList)
            {
                if (item.Selected) selectedItems.Add(item.LogDate);
            }

            if (ListInstances.SelectedItem != null && (selectedItems.Count > 0 || PerfHistoryRequestedStart != null))
            {
                // The open button stays disabled for the whole load, so a second click cannot
                // start a second load.
                LogOpen.IsEnabled = false;

                try
                {
                    var name = ListInstances.SelectedItem.ToString();
                    // The instance type is derived from the display name, which the log lists use
                    // as "name (Type)" for non-SQL Server instances.
                    var instanceType = priteZaCommon.Helper.GetInstanceTypeFromInstanceName(name);
                    await SqlServerHistory1.LoadLogDbAsync(name, instanceType, selectedItems, PerfHistoryRequestedStart, PerfHistoryRequestedEnd, PerfHistoryRequestedAlertTime);
                    // The requested start and end are cleared only after a successful load, so the
                    // next manual open uses the ticked days. The requested alert time is not
                    // cleared here.
                    PerfHistoryRequestedStart = null;
                    PerfHistoryRequestedEnd = null;
                    SqlServerHistory1.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    // A failed load is queued for the app's exception handling and logged. The
                    // button and cursor are restored below either way.
                    App.EnqueueException(ex);
                    logger.Error(ex);
                }

                Cursor = Cursors.Arrow;
                LogOpen.IsEnabled = true;
            }
            else
            {
                MessageBox.Show("Select an instance and date(s) to view", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Runs on the worker thread, so only the non-UI part of preparing the instance list should
        /// happen here.
        /// </summary>
        private void bwInitLogOpenUi_DoWork(object sender, DoWorkEventArgs e)
        {
            InitializeLogOpenUI();
        }
        /// <summary>
        /// Sends one GET request with the engine edition, app version, escaped licensee and
        /// installation id in the query string. The flag is set only after a response arrives, so a
        /// failed attempt is retried on the next call.
        /// </summary>
        private void PingHome()
        {
            if (_donePingHome)
                return;
            string url = "";
            try
            {
                string installationid = quateRo.Properties.Settings.Default.InstallationId;
                url = "https://product-home.example/meta/pinghome?"
                      + "engineversion=" + App.EngineVersion.ToString()
                      + "&version=" + Assembly.GetEntryAssembly().GetName().Version
                      + "&licensee=" + Uri.EscapeDataString(App.Licensee)
                      + "&installationid=" + installationid
                    ;

                Debug.WriteLine(url);

                var httpRequest = (HttpWebRequest)WebRequest.Create(url);
                 httpRequest.Method = "GET";
                // GetResponse blocks until the server answers, and it throws on connection
                // failures and non-success status codes, which the catch block logs.
                var httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                _donePingHome = true;
            }
            catch (Exception e)
            {
                // The built URL is included in the log message. It stays empty if the failure
                // happened before the URL was assembled.
                logger.Error(e, "PingHome error for url(" + url + ")");
            }
        }

        /// <summary>
        /// Runs on the UI thread after the instance list is loaded. It binds the list and selects
        /// either the requested instance or the first entry. Setting SelectedIndex raises
        /// SelectionChanged, which starts the day lookup for that instance.
        /// </summary>
        private void bwInitLogOpenUi_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ListInstances.ItemsSource = _listLoggedInstances;
            if (ListInstances.Items.Count > 0 || _listLoggedInstances.Count > 0 )
            {
                //if a specific date was requested, select that date... otherwise select first item
                if (string.IsNullOrEmpty(PerfHistoryRequestedInstance) == false)
                {
                    // Instance list entries are in the log's one form (a SQL Server by name, others
                    // as "name (Type)") and are matched case-insensitively. The last match wins,
                    // and no match leaves the selection unchanged.
                    var i = priteZaCommon.LogManager.DisplayName(PerfHistoryRequestedInstance, PerfHistoryRequestedInstanceType);
                    // A null index means no match was found, so the current selection is left
                    // alone.
                    int? index = null;
                    foreach (var item in ListInstances.Items)
                    {
                        if (item.ToString().ToUpper() == i.ToUpper()) index = ListInstances.Items.IndexOf(item);
                    }

                    if (index != null) ListInstances.SelectedIndex = index.Value;
                }
                else
                {
                    // With no pending request, the first instance is selected by default.
                    ListInstances.SelectedIndex = 0;
                }
            }

            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// The worker loads the day list for one instance. _logDaysRequestedInstance records which
        /// instance the latest run was started for.
        /// </summary>
        BackgroundWorker _bwPopulateLogDaysList = new BackgroundWorker();
        private string _logDaysRequestedInstance;

        private void bwPopulateLogDaysList_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker argument is the instance display name that was selected when the run
            // started.
            PopulateInstanceLoggedDaysList(e.Argument.ToString());
        }

        /// <summary>
        /// Runs on the UI thread. If the user picked another instance while the lookup ran, the
        /// result is dropped and a new lookup starts for the current selection. For example,
        /// switching from A to B mid-run restarts the lookup for B.
        /// </summary>
        private void bwPopulateLogDaysList_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (ListInstances.SelectedItem != null && ListInstances.SelectedItem.ToString() != _logDaysRequestedInstance)
            {
                _logDaysRequestedInstance = ListInstances.SelectedItem.ToString();
                _bwPopulateLogDaysList.RunWorkerAsync(_logDaysRequestedInstance);
                return;
            }
            // ItemsSource is cleared first so the grid rebinds even when the same list instance is
            // assigned again.
            DataGridInstanceDates.ItemsSource = null;
            DataGridInstanceDates.ItemsSource = InstanceLoggedDaysList;

            //if a specific date was requested, select that date... otherwise select first item
            if (string.IsNullOrEmpty(PerfHistoryRequestedInstance) == false)
            {
                if (PerfHistoryRequestedStart == null)
                {
                    // With an instance but no start time, the newest entry at position 0 is
                    // ticked. This throws if the day list is empty.
                    var item = (HistoryInstanceDate)DataGridInstanceDates.Items[0];
                    item.Selected = true;
                }
                else
                {
                    foreach (var item in DataGridInstanceDates.Items)
                    {
                        var i = (HistoryInstanceDate)item;
                        // LogDate followed by "000000" forms an ISO timestamp at midnight of that
                        // log day.
                        var datetimeLog = priteZaCommon.Helper.GetDateTimeFromIsoString(i.LogDate + "000000");
                        var timeRequested = PerfHistoryRequestedStart.Value;

                        // Every day that ends after the requested start holds part of the range
                        // and is ticked. With a start at 10:00 on day D, day D and D+1 onward are
                        // selected.
                        if (datetimeLog.AddDays(1) > timeRequested) i.Selected = true;
                    }
                }

                // The open button is pressed through its automation Invoke pattern, which raises
                // Click the same way a user click does. This runs the load with the days just
                // ticked.
                LogOpen.IsEnabled = true;
                var peer = new ButtonAutomationPeer(LogOpen);
                var invokeProv = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
                invokeProv.Invoke();
                // Clearing the requested instance ends the pending request, so later manual
                // selections do not tick days or click LogOpen again.
                PerfHistoryRequestedInstance = null;
            }

            Cursor = Cursors.Arrow;
        }

        private void ListInstances_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListInstances.SelectedItem != null)
            {
                Cursor = Cursors.Wait;
                // While a days lookup is still running, RunWorkerCompleted starts the lookup for the
                // instance selected by then.
                if (_bwPopulateLogDaysList.IsBusy) return;
                _logDaysRequestedInstance = ListInstances.SelectedItem.ToString();
                _bwPopulateLogDaysList.RunWorkerAsync(_logDaysRequestedInstance);
            }
        }

        
        private void PopulateLogFilesList()
        {
        }

        /// <summary>
        /// Builds a new log manager from the log folder, the template database and the size and
        /// plan-threshold settings, then scans the available logs. It stores both the log databases
        /// and the instance names that the instance list binds to.
        /// </summary>
        private void PopulateInstanceList()
        {
            _logManager = new priteZaCommon.LogManager(App.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), quateRo.Properties.Settings.Default.TotalLogsMaxSizeMb, quateRo.Properties.Settings.Default.IndividualLogMaxSizeMb, quateRo.Properties.Settings.Default.LogExePlanThresholdSeconds, App.AITelemetry);
            _logManager.PopulateAvailableLogs();
            _logs = _logManager.LogDbs;
            _listLoggedInstances = _logManager.InstanceNames;
        }

        /// <summary>
        /// Holds the day lists per instance name when connected to the service. It stays null until
        /// it is filled, and then service mode finds no days.
        /// </summary>
        private ConcurrentDictionary<string, List<HistoryInstanceDate> > _serviceHistoryAvailable = null;
        private void PopulateInstanceLoggedDaysList(string instanceName)
        {
            // In service mode, days come from the cached dictionary by exact, case-sensitive key.
            // If no key matches, InstanceLoggedDaysList keeps its previous value.
            if (App.IsConnectedToPriteZaService)
            {
                if(_serviceHistoryAvailable != null)
                {
                    foreach (KeyValuePair<string, List<HistoryInstanceDate>> keyValue in _serviceHistoryAvailable)
                    {
                        if (keyValue.Key == instanceName)
                            InstanceLoggedDaysList = keyValue.Value;
                    }
                }
            }
            else
            {
                // Without the service, the local log manager reads the day list for the instance.
                InstanceLoggedDaysList = _logManager.GetInstanceDates(instanceName);
            }
        }

        /// <summary>
        /// switches window to live server monitoring
        /// </summary>
        public async Task ShowLiveServers()
        {
            // Switches back to live monitoring. It only works once the window has a DataContext.
            App.AddFeatureUse("ShowLiveServers");
            try
            {
                if (this.DataContext != null)
                {
                    if (SqlServerHistory1 != null)
                        SqlServerHistory1.Visibility = Visibility.Hidden;
                    HideDashboards();
                    LiveServersBar.IsSelected = true;
                    // liveControlToHide is the panel that SetLiveControlToHide remembered when
                    // history was opened. It is shown again and its tree node is reselected.
                    if (liveControlToHide != null)
                    {
                        // A SqlServer panel gets SetYaxis(false) before it is shown again.
                        if (liveControlToHide is quateRo.View.Sql.SqlServer) // set plan graph back to "enabled"
                        {
                            var control = liveControlToHide as quateRo.View.Sql.SqlServer;
                            await control.SetYaxis(false);
                        }

                        liveControlToHide.Visibility = Visibility.Visible;
                        // The node is reselected only for tree item models. EnvironmentVM is
                        // excluded even though the code checks it alongside TreeViewItemVM.
                        if (liveControlToHide.DataContext != null
                            && !(liveControlToHide.DataContext is EnvironmentVM)
                            && liveControlToHide.DataContext is TreeViewItemVM)
                        {
                            var tvm = ((TreeViewItemVM) liveControlToHide.DataContext);
                            tvm.IsSelected = true;
                        }
                    }
                    else
                    {
                        // If no live panel was remembered, the enterprise dashboard is shown
                        // instead.
                        ShowEnterpriseDashboard();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Opens the history for the logger's instance covering the hour up to now. The label and
        /// index recorded here match the "Last Hour" entry of the time combo handled in
        /// HistoricComboSelectionChange.
        /// </summary>
        public void ShowLastHour(IHistoryLogger vm, HistoryTab historyTab)
        {
            if (WarnEnterpriseNotEnabled()) return;
            App.AddFeatureUse("ShowLastHour");
            if (vm != null)
            {
                App.Mw.SelectedSqlHistoryTimeFrame = "Last Hour";
                App.Mw.SelectedSqlHistoryTimeFrameIndex = 1;
                App.Mw.ShowHistory(vm.UniqueLoggingName, DateTime.Now.AddHours(-1), DateTime.Now, GetLoggerInstanceType(vm), historyTab);
            }
        }

        public static InstanceType GetLoggerInstanceType(IHistoryLogger vm)
        {
            var instanceType = vm.InstanceType;
            return instanceType;
        }

        /// <summary>
        /// Same as ShowLastHour with a 12-hour range and combo index 2.
        /// </summary>
        public void ShowLast12Hours(IHistoryLogger vm, HistoryTab historyTab)
        {
            if (WarnEnterpriseNotEnabled()) return;
            App.AddFeatureUse("ShowLast12Hours");
            if (vm != null)
            {
                App.Mw.SelectedSqlHistoryTimeFrame = "Last 12 Hours";
                App.Mw.SelectedSqlHistoryTimeFrameIndex = 2;
                App.Mw.ShowHistory(vm.UniqueLoggingName, DateTime.Now.AddHours(-12), DateTime.Now, GetLoggerInstanceType(vm), historyTab);
            }
        }

        /// <summary>
        /// Same as ShowLastHour with a one-day range and combo index 3.
        /// </summary>
        public void ShowLastDay(IHistoryLogger vm, HistoryTab historyTab)
        {
            if (WarnEnterpriseNotEnabled()) return;
            App.AddFeatureUse("ShowLastDay");
            if (vm != null)
            {
                App.Mw.SelectedSqlHistoryTimeFrame = "Last Day";
                App.Mw.SelectedSqlHistoryTimeFrameIndex = 3;
                App.Mw.ShowHistory(vm.UniqueLoggingName, DateTime.Now.AddDays(-1), DateTime.Now, GetLoggerInstanceType(vm), historyTab);
            }
        }

        /// <summary>
        /// Same as ShowLastHour with a seven-day range and combo index 4.
        /// </summary>
        public void ShowLastWeek(IHistoryLogger vm, HistoryTab historyTab)
        {
            if (WarnEnterpriseNotEnabled()) return;
            App.AddFeatureUse("ShowLastWeek");
            if (vm != null)
            {
                App.Mw.SelectedSqlHistoryTimeFrame = "Last Week";
                App.Mw.SelectedSqlHistoryTimeFrameIndex = 4;
                App.Mw.ShowHistory(vm.UniqueLoggingName, DateTime.Now.AddDays(-7), DateTime.Now, GetLoggerInstanceType(vm), historyTab);
            }
        }

        /// <summary>
        /// Returns true when the caller must stop, after showing the licence warning. Returns false
        /// when enterprise features are available.
        /// </summary>
        public bool WarnEnterpriseNotEnabled()
        {
            if (!App.IsEnterpriseEnabled())
            {
                App.Mw.ShowEnterpriseLicenseWarning();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expands the SQL Server node and selects its alerts child. Unlike the public overload, it
        /// does not bind the alerts panel itself.
        /// </summary>
        private void ShowSqlAlerts(quateRo.ViewModel.Sql.SqlServerVMDt vm)
        {
            if (WarnEnterpriseNotEnabled()) return;

            App.AddFeatureUse("ShowSqlAlerts");

            if (vm != null)
            {
                var avm = (quateRo.ViewModel.Sql.SqlAlertsVM)Helper.GetSqlServerChildVm(vm, "SqlAlertsVM");
                App.Mw.HideDashboards();
                vm.IsExpanded = true;
                avm.IsSelected = true;
            }
        }

        /// <summary>
        /// shows the logged history of an instance for a time range
        /// </summary>
        /// <param name="instanceName">equal to servername in the db</param>        
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="instanceType"></param>
        /// <param name="historyTab"></param>
        public void ShowHistory(string instanceName, DateTime startTime, DateTime endTime, InstanceType instanceType = InstanceType.SqlServer, HistoryTab historyTab = HistoryTab.Server)
        {
            // The history UI is added first because SqlServerHistory1 must exist before
            // RequestedHistoryTab is set below.
            AddHistoryUi();
            // Logging names use "_" where the server name has "\". For example, "HOST_SQL1"
            // becomes "HOST\SQL1". Every underscore is replaced.
            PerfHistoryRequestedInstance = instanceName.Replace("_", "\\");
            PerfHistoryRequestedInstanceType = instanceType;
            PerfHistoryRequestedEnd = endTime;
            PerfHistoryRequestedStart = startTime;
            SqlServerHistory1.RequestedHistoryTab = historyTab;
            // The parameterless overload starts the instance-list worker. Its completion handlers
            // read the fields set above.
            ShowHistory();
        }
        /// <summary>
        /// Handles a pick in a history time combo. Index 0 is ignored and the combo is always reset
        /// to 0, so each pick acts as a one-shot command and picking the same range again runs it
        /// again. For example, "Last 12 Hours" records that label and index 2, then loads the range
        /// from 12 hours ago to now.
        /// </summary>
        public void HistoricComboSelectionChange(object comboSender, HistoryTab historyTab, string serverName, InstanceType logInstanceType)
        {
            var combo = (ComboBox)comboSender;

            if (combo.SelectedIndex != 0)
            {
                var selectedItem = (ComboBoxItem)combo.SelectedItem;
                if (selectedItem.Content != null)
                {
                    App.AddFeatureUse($"{historyTab} TimeCombo (" + selectedItem.Content + ")");
                    SelectedSqlHistoryTimeFrame = selectedItem.Content.ToString();
                    SelectedSqlHistoryTimeFrameIndex = combo.SelectedIndex;
                    switch (selectedItem.Content.ToString())
                    {
                        // "Live" only records the label and index. It loads nothing.
                        case "Live":
                            break;
                        case "Last Hour":
                            ShowHistory(serverName, DateTime.Now.AddHours(-1), DateTime.Now, logInstanceType, historyTab);
                            break;
                        case "Last 12 Hours":
                            ShowHistory(serverName, DateTime.Now.AddHours(-12), DateTime.Now, logInstanceType,historyTab);
                            break;
                        case "Last Day":
                            ShowHistory(serverName, DateTime.Now.AddDays(-1), DateTime.Now, logInstanceType, historyTab);
                            break;
                        case "Last Week":
                            ShowHistory(serverName, DateTime.Now.AddDays(-7), DateTime.Now, logInstanceType, historyTab);
                            break;
                        // "Custom" opens the history view without setting a new range.
                        case "Custom":
                            ShowHistory();
                            break;
                    }
                }
            }
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns true and shows the Lite notice when the app runs as Lite without the service.
        /// Otherwise it returns false.
        /// </summary>
        public bool LiteEditionTest()
        {
            if (CheckIsLiteNoService())
            {
                ShowLiteAlert();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Guards against re-entry. The flag is released in finally, so an exception cannot leave
        /// history permanently blocked.
        /// </summary>
        bool _isLoadingHistory = false;
        public void ShowHistory()
        {
            if (_isLoadingHistory) return;
            _isLoadingHistory = true;
            try
            {
                App.AddFeatureUse("ShowHistory");
                if (CheckIsLiteNoService())
                {
                    ShowLiteAlert();
                }
                else if (this.DataContext != null)
                {
                    // The visible live panel is remembered before the dashboards are hidden, so
                    // ShowLiveServers can restore it later.
                    SetLiveControlToHide();
                    HideDashboards();
                    AddHistoryUi();
                    // The history panel is hidden and then shown, so its visibility changes even
                    // when it was already visible.
                    SqlServerHistory1.Visibility = Visibility.Hidden;
                    PerformanceHistoryBar.IsSelected = true;
                    SqlServerHistory1.Visibility = Visibility.Visible;
                    SqlServerHistory1.LoadUi();
                    // ItemsSource is cleared before Items.Clear, because WPF throws when Items is
                    // modified while ItemsSource is set.
                    ListInstances.ItemsSource = null;
                    ListInstances.Items.Clear();
                    DataGridInstanceDates.ItemsSource = null;
                    DataGridInstanceDates.Items.Clear();
                    Cursor = Cursors.Wait;
                    // If the worker is still busy, no second run starts. The running worker's
                    // completion fills the instance list.
                    if (_bwInitLogOpenUi.IsBusy == false)
                    {
                        _bwInitLogOpenUi.RunWorkerAsync();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            finally
            {
                _isLoadingHistory = false;
            }
        }

        /// <summary>
        /// Remembers the visible working-area panel, skipping settings, splitters, the history
        /// panel and plain grids. If several are visible, the last one in child order is kept. If
        /// none is visible, the previous value stays. Any other child that is not a UserControl
        /// makes the cast throw.
        /// </summary>
        private void SetLiveControlToHide()
        {
            foreach (var child in gridWorkingArea.Children)
            {
                if (!(child is SettingsContainer) && child.GetType().Name != "GridSplitter" && child.GetType().Name != "SqlServerHistory" && child.GetType().Name != "Grid")
                {
                    var c = (UserControl)child;
                    if (c.Visibility == Visibility.Visible)
                    {
                        liveControlToHide = c;
                    }
                }
            }
        }
    }
}
