/*
 * Code-behind for a WPF control that lists database sessions of type PgStatActivity in four grids
 * and shows the selected session's query text, locks, waits and estimated plan. The view model
 * reaches _vm only through UserControl_DataContextChanged. Data then refreshes in one of two
 * modes: in auto mode the view model's DataRefreshed event calls HandleServerRefresh, and in
 * manual mode RefreshSessionsManuallyAsync copies sessions on demand. A row picked in any grid
 * leads to RequestSessionData, which sets the active query, awaits the detail from the view model
 * and then fills the detail panes. Every kill action goes through KillSessions, which checks the
 * role, asks for confirmation, kills the sessions and then refreshes. The refresh-mode flag, the
 * selected session and the kill target are static, so every instance of this control shares them.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Navigation;
using priteZaCommon.Model.Pg;
using Infragistics.Controls.Grids;
using priteZaCommon.Model;
using System.ComponentModel;
using System.Threading.Tasks;
using quateRo.ViewModel.Pg;
using priteZaCommon.DTO.Sql;

namespace quateRo.View.Pg
{
    public partial class PgActivity : UserControl, IExcelExportable, IDisposable
    {
        /// <summary>
        /// Assigned only when the DataContext becomes a PgServerActivityVmDt, so any other
        /// DataContext, including null, leaves the previous view model in place.
        /// </summary>
        private PgServerActivityVmDt _vm;

        // Live stats members
        private static int _liveStatSessionId;
        private static int _liveStatRequestId;
        private static string _liveStatPlanHandle;
        /// <summary>
        /// Shared by every instance. SetActiveQuery compares a new row with this one to decide
        /// whether to keep or clear the detail pane, and RefreshSessionButton_Click reloads this
        /// session.
        /// </summary>
        private static PgStatActivity _selectedSession;
        /// <summary>
        /// The pid of the session picked last, held as text. KillActive_Click parses it back to an
        /// int, and because it is static it holds the pick from whichever instance chose a session
        /// last.
        /// </summary>
        private static string _detailSpid;
        private static long _queryId;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts as true, so HandleServerRefresh ignores pushed data until SetVmRefreshMode
        /// switches to auto. Being static, a mode change in one instance applies to all of them.
        /// </summary>
        private static bool _isManualRefreshMode = true;
        private bool _LiveStatsEnabled;
        private bool _currentlyRequestingText;
        /// <summary>
        /// Set by a right-click on a plan grid cell, so that the context menu acts on that row.
        /// </summary>
        private LiveQueryNode _selectedLiveQueryNode;
        /// <summary>
        /// Makes LoadUi apply saved grid layouts at most once per instance.
        /// </summary>
        private bool _persistedLayoutLoaded;

        public PgActivity()
        {
            InitializeComponent();

            // Starts with an empty document that uses T-SQL highlighting and shows a prompt until
            // a session is selected.
            QueryText.Document = new Infragistics.Documents.TextDocument();
            QueryText.Document.Language = new Infragistics.Documents.Parsing.TSqlLanguage();
            QueryText.Document.Append("Click above grid");

            // Manual refresh
            if (quateRo.Properties.Settings.Default.IsManualActivityRefresh)
            {
                // If the combo's SelectionChanged handler runs at this point, SetVmRefreshMode
                // returns at once because _vm is still null. The mode reaches the view model on a
                // later selection change.
                RefreshModeCombo.SelectedIndex = 1;
            }
        }

        private void BgwFlasher_DoWork(object sender, DoWorkEventArgs e)
        {
            // Keeps the worker busy for 400 ms, so the busy animation stays visible until
            // RunWorkerCompleted hides it.
            System.Threading.Thread.Sleep(400);
        }

        private void BgwFlasher_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ManualRefreshBusyAnimation.Visibility = Visibility.Hidden;
        }

        private void BgwKill_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Clears the old session's pane first, so that no details of a killed session are left
            // after the refresh.
            ClearSessionDetails();
            // RefreshSessionsManuallyAsync has no await inside, so it runs to the end on this
            // thread before the call returns.
            RefreshSessionsManuallyAsync();
        }

        // PERF Called any time new raw data is available, even if not yet displayed
        public void HandleServerRefresh(object sender, EventArgs e)
        {
            // Checks the static mode flag first, so that in manual mode pushed data is not
            // dispatched to the UI at all.
            if (_isManualRefreshMode)
            {
                return;
            }

            // Refresh events can arrive off the UI thread, so the UI work is queued on the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateUi();

                // The mode is checked again inside the queued action because it may change between
                // queueing and running, and no flash is shown in manual mode.
                if (_vm == null || _vm.IsManualRefreshMode) return;
                // don't flash if manual is enabled
                FlashRefreshBusyGif();
            }));
        }

        /// <summary>
        /// Detaches from the view model's refresh event so that it stops pushing updates here.
        /// Clearing DataContext does not reset _vm, because the DataContextChanged handler only
        /// assigns view models.
        /// </summary>
        public void UnbindControls()
        {
            if (_vm != null)
            {
                _vm.DataRefreshed -= HandleServerRefresh;
            }

            DataContext = null;
        }

        private void FlashRefreshBusyGif()
        {
            // Shows the animation at once, waits 400 ms on a pool thread, and hides it again
            // through the dispatcher, since only the UI thread may touch the element.
            ManualRefreshBusyAnimation.Visibility = Visibility.Visible;
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(400);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ManualRefreshBusyAnimation.Visibility = Visibility.Hidden;
                }));
            });
        }

        /// <summary>
        /// ItemsSource is a plain IEnumerable with no Count, so the items are walked one by one,
        /// which costs O(n). A null source gives 0.
        /// </summary>
        int GetDataGridItemCount(XamGrid grid)
        {
            var count = 0;
            if (grid.ItemsSource != null)
            {
                foreach (var item in grid.ItemsSource)
                {
                    count++;
                }
            }

            return count;
        }
        // PERF
        public void UpdateUi()
        {
            try
            {
                // The work is always queued on the dispatcher, even from the UI thread, so it runs
                // after the current handler returns. The outer catch only covers queueing, and the
                // inner catch covers the queued work.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Environment and enterprise view models can be the DataContext of this
                        // control, and the session logic below does not apply to them.
                        if (DataContext is ViewModel.EnvironmentVM || DataContext is ViewModel.EnterpriseVm ||
                            DataContext == null)
                        {
                            return;
                        }

                        if (_vm == null) return;
                        if (_vm.IsSelected)
                        {
                            // just flag to query text, it will take effect on next timer refresh
                            _vm.ParentServerVm.SetIncludeQueryFullQueryText(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }

                }));
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
            }
        }

        public void UnRequestQueryText()
        {
            // Acts only when the app is connected to the priteZa service and a text request is
            // flagged as active. Otherwise there is no server-side flag to clear.
            if (!App.IsConnectedToPriteZaService || !_currentlyRequestingText)
            {
                return;
            }

            try
            {
                System.Diagnostics.Debug.WriteLine(
                    "UnRequestQueryText az db activity @ " + DateTime.Now.ToString());
                // Sends the service call that turns the full-query-text flag off on a pool thread,
                // so the UI thread does not block on it. The call is made without waiting for it
                // to finish.
                Task.Run(() =>
                {
                    App.PriteZaServerProxy.Service.SetFlagIncludeQueryFullQueryText(this._vm.ServerModel.Name,
                        false, priteZaCommon.InstanceType.SqlServer);
                });
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public void RequestQueryText()
        {
            // not required - this does direct query as opposed to MD service
        }
        
        public void ExportExcel()
        {
        }

        void UpdateSampleTextBoxes(TextBlock timeTb, XamGrid dg)
        {
            // Records a feature-use entry.
            App.AddFeatureUse("ServerSessionGridLine");
        }

        private void dataGridActiveConnections_KeyUp(object sender,
            KeyEventArgs e)
        {
            // Any key or click in the connections grid makes the kill button visible, whether or
            // not a row is selected.
            KillActive.Visibility = Visibility.Visible;
            UpdateSampleTextBoxes(ActiveStatementTime, (XamGrid)sender);
        }

        private void dataGridActiveConnections_MouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            KillActive.Visibility = Visibility.Visible;
            UpdateSampleTextBoxes(ActiveStatementTime, (XamGrid)sender);
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        public void ResetUi()
        {
            ActiveStatementTime.Text = string.Empty;
        }

        /// <summary>
        /// Resets the detail pane to empty. It is called before a different session is shown and
        /// after a kill.
        /// </summary>
        public void ClearSessionDetails()
        {
            SessionId.Text = string.Empty;
            ActiveStatementTime.Text = string.Empty;

            dataGridSessionLocks.ItemsSource = null;
            dataGridSessionWaits.ItemsSource = null;
            EstPlanControl1.ClearPlan();
        }

        private void ViewPlan_Click(object sender, RoutedEventArgs e)
        {
        }


        // PERF called on selection change in Sessions grid
        private async Task RequestSessionData(PgStatActivity sr)
        {
            // Called on every row selection and on the refresh button. Fields are set before and
            // after the await, so it must run on the UI thread.
            App.AddFeatureUse("RequestPgSessionData");
            System.Diagnostics.Debug.WriteLine("RequestPgSessionData @ " +
                                               DateTime.Now.ToLongTimeString());

            if (_vm == null)
            {
                return;
            }

            RefreshSessionButton.IsEnabled = true;

            // The kill button is enabled only when the server model reports that it has a
            // connection able to kill sessions.
            if (_vm.ServerModel.HasKillDatabaseConnection)
            {
                KillActive.IsEnabled = true;
            }
            else
            {
                KillActive.IsEnabled = false;
            }

            // Must come before the detail request, because it stores sr in _selectedSession, which
            // is the session the view model is asked for next.
            SetActiveQuery(sr);

            // Under the WPF synchronization context the code after this await resumes on the UI
            // thread, so the control updates below are made on the right thread.
            await _vm.GetSessionDetailAsync(_selectedSession);

            // The arrow cursor and the idle plan indicator are restored even when the detail turns
            // out empty and the method returns early below.
            Cursor = Cursors.Arrow;

            EstPlanControl1.EstPlanBusyIndicator.IsBusy = false;

            try
            {
                if (_vm == null)
                    return;
                if (_vm.SessionDetail == null)
                    return;

                // A pid of 0 is treated as no session. The pane then keeps what SetActiveQuery put
                // there.
                if (_vm.SessionDetail.pid == 0)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(_vm.SessionDetail?.SqlText))
                {
                    Helper.ShowQueryText(QueryText, _vm.SessionDetail.SqlText, true);
                }

                // With 3 entries in LocksList the header reads "Locks (3)", and a null list gives
                // a plain "Locks". WaitsList gets no null check, so a null list throws here, skips
                // the remaining steps and the exception is logged.
                dataGridSessionLocks.ItemsSource = _vm.SessionDetail.LocksList;
                if (_vm.SessionDetail.LocksList != null)
                    tabLocks.Header = "Locks (" + _vm.SessionDetail.LocksList.Count.ToString() + ")";
                else
                    tabLocks.Header = "Locks";
                tabWaits.Header = "Waits (" + _vm.SessionDetail.WaitsList.Count.ToString() + ")";
                tabWaits.Header = "Waits (" + _vm.SessionDetail.WaitsList.Count.ToString() + ")";
                // The plan text is always set, but the diagram is built only if the plan control
                // is visible at this moment. Otherwise tabControlRequests_SelectionChanged builds
                // it when the plan tab is chosen.
                EstPlanControl1.SetQueryPlanText(_vm.SessionDetail.QueryPlan);

                if (EstPlanControl1.IsVisible)
                {
                    System.Diagnostics.Debug.WriteLine("EstPlanControl visible so loading plan");
                    await EstPlanControl1.LoadPlan(_vm.SessionDetail.QueryPlan, _vm.SessionDetail.QueryPlanXml);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("Not load est plan as not selected");
                }

                // update pop out window if open
                App.Mw.LoadEstPlanPopoutWindowIfVisible(_vm.SessionDetail.QueryPlan);

                // Clearing ItemsSource before setting it makes the grid rebind even when the view
                // model returns the same list instance again.
                dataGridSessionWaits.ItemsSource = null;
                dataGridSessionWaits.ItemsSource = (IEnumerable<SessionWait>)_vm.SessionDetail.WaitsList;

                // The id and timestamp are written again from the loaded detail, replacing the
                // values SetActiveQuery set from the grid row.
                SessionId.Text = _vm.SessionDetail.SessionId.ToString();
                ActiveStatementTime.Visibility = Visibility.Visible;
                ActiveStatementTime.Text = DateTime.Now.ToString();

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            Cursor = Cursors.Arrow;
        }

        private void SetActiveQuery(PgStatActivity sr)
        {
            // A row counts as the same query only when both pid and query_start match. For
            // example, pid 4312 picked again with the same start time only shows its text again,
            // while the same pid with a new query_start is treated as a new statement and clears
            // the pane.
            if (_selectedSession != null && _selectedSession.pid == sr.pid && sr.query_start == _selectedSession.query_start)
            {
                // same query, just show its text again
                if (!string.IsNullOrEmpty(sr.query))
                {
                    Helper.ShowQueryText(QueryText, sr.query, true);
                }
            }
            else
            {
                ClearSessionDetails();
                // The pid is kept as text for KillActive_Click, and the query id is kept alongside
                // it.
                _detailSpid = string.Copy(sr.pid.ToString());
                _queryId = sr.query_id;
                SessionId.Text = sr.pid.ToString();
                ActiveStatementTime.Visibility = Visibility.Visible;
                ActiveStatementTime.Text = DateTime.Now.ToString();
            }
            // Updated in both branches, so the next selection is always compared with this row.
            _selectedSession = sr;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.AddFeatureUse("Hyperlink to HUB");
            // Opens the link's absolute URI through the shell and marks the event handled, so the
            // hyperlink does not navigate inside the control.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        // PERF
        public void BindSessionsGrid()
        {
            if (DataContext == null) return;
            // Compares the full type name as a string, so any type whose name contains
            // "EnvironmentVM" is matched, not only one class.
            if (DataContext.GetType().ToString().Contains("EnvironmentVM")) return;
            if (DataContext is ViewModel.EnterpriseVm) return;
        }

        private void tabControlSessionTypes_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            UpdateUi();
        }
            
        private async void RefreshSessionButton_Click(object sender,
            RoutedEventArgs e)
        {
            dataGridSessionLocks.ItemsSource = null;
            dataGridSessionWaits.ItemsSource = null;
            await RequestSessionData(_selectedSession);
        }

        void UpdateSessionWaitsDescriptionBox()
        {
            App.AddFeatureUse("WaitsSessDescBox");

            // Uses the grid's active item, which the click has just set. If no wait row is active,
            // nothing changes.
            var wr = (SessionWait)dataGridSessionWaits.ActiveItem;
            if (wr == null)
            {
                return;
            }


            WaitNameText.Text = wr.WaitType;
            // The wait description and the global statistics both come from App.WaitInfoHelper,
            // keyed by wait type.
            WaitsDescriptionTextBlock.Text = App.WaitInfoHelper.LookupWaitDescription(wr.WaitType);

            MetricsWaitType.Text = wr.WaitType;

            var waitStat = App.WaitInfoHelper.LookupWaitStat(wr.WaitType);

            if (waitStat != null)
            {
                // For example, a PcOfServers value of 35 gives "Occurs on 35% of SQL Servers". A
                // wait type with no statistics shows "Unknown" text instead of leaving old values
                // on screen.
                MetricsOccurances.Text = "Occurs on " + waitStat.PcOfServers.ToString() + "% of SQL Servers";
                MetricsAvgWaitTime.Text = "Global Avg wait time Ms:  " + waitStat.AvgWaitTime.ToString();
            }
            else
            {
                MetricsOccurances.Text = "Occurs on unknown % of SQL Servers";
                MetricsAvgWaitTime.Text = "Global Avg wait time Ms: Unknown";
            }
        }

        private void dataGridSessionWaits_CellClicked(object sender,
            CellClickedEventArgs e)
        {
            UpdateSessionWaitsDescriptionBox();
        }

        private void BgWorkerExePlanOperatorDetails_DoWork(object sender,
            DoWorkEventArgs e)
        {
        }

        private void BgWorkerExePlanOperatorDetails_RunWorkerCompleted(object sender,
            RunWorkerCompletedEventArgs e)
        {
        }

        private void dataGridSessions_KeyDown(object sender,
            KeyEventArgs e)
        {
            // Grid clicks and keys reset the shared copy mode to selected cells, which the copy
            // menu items then read from App.GridCopyType.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            SessionRowSelect();
        }

        private void dataGridSessions_MouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            SessionRowSelect();
        }

        private void SessionRowSelect()
        {
            // Unlike the other grids' selection paths, this one collapses the locks, waits and
            // plan tabs and leaves tabSql as it was, so a row from the sessions grid shows no
            // lock, wait or plan tabs.
            tabLocks.Visibility = Visibility.Collapsed;
            tabWaits.Visibility = Visibility.Collapsed;
            tabEstimatedPlan.Visibility = Visibility.Collapsed;

            if (dataGridSessions.ActiveItem == null) return;
            // ActiveItem is cast straight to PgStatActivity, so every grid sharing this path must
            // be bound to PgStatActivity rows.
            var sr = (PgStatActivity)dataGridSessions.ActiveItem;
            if (sr == null)
            {
                return;
            }

            RequestSessionData(sr); // launch async, allow can return immediately
        }

        private void dataGridBlockingSessions_KeyDown(object sender,
            KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BlockingSessionRowSelect();
        }

        private void dataGridBlockingSessions_MouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BlockingSessionRowSelect();
        }

        private void BlockingSessionRowSelect()
        {
            // Makes every detail tab visible before loading, since a selection in the sessions
            // grid may have collapsed them.
            ShowAllSessionTabs();
            if (dataGridBlockingSessions.ActiveItem == null) return;
            var sr = (PgStatActivity)dataGridBlockingSessions.ActiveItem;
            if (sr == null)
            {
                return;
            }

            RequestSessionData(sr);
        }

        private void dataGridBlockedRequests_MouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BlockedRowSelect();
        }

        private void dataGridBlockedRequests_KeyDown(object sender,
            KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BlockedRowSelect();
        }

        private void BlockedRowSelect()
        {
            ShowAllSessionTabs();
            if (dataGridBlockedRequests.ActiveItem == null) return;
            var sr = (PgStatActivity)dataGridBlockedRequests.ActiveItem;
            if (sr == null)
            {
                return;
            }

            RequestSessionData(sr);
        }

        private void dataGridRequests_KeyDown(object sender,
            KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            RequestsRowSelect();
        }

        private void dataGridRequests_MouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            RequestsRowSelect();
        }

        /// <summary>
        /// Undoes the collapse done by SessionRowSelect, and also makes sure the SQL tab is
        /// visible.
        /// </summary>
        void ShowAllSessionTabs()
        {
            tabSql.Visibility = Visibility.Visible;
            tabLocks.Visibility = Visibility.Visible;
            tabWaits.Visibility = Visibility.Visible;
            tabEstimatedPlan.Visibility = Visibility.Visible;
        }

        private void RequestsRowSelect()
        {
            ShowAllSessionTabs();

            if (dataGridRequests.ActiveItem == null) return;
            var sr = (PgStatActivity)dataGridRequests.ActiveItem;
            if (sr == null)
            {
                return;
            }

            RequestSessionData(sr);
        }

        private void dataGridLiveStats_CellClicked(object sender, CellClickedEventArgs e)
        {
        }

        private void RefreshLiveOpsButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ExePlanGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // select item under mouse to enable right click   
            var cellControl = Infragistics.Windows.Utilities.GetAncestorFromType(e.OriginalSource as System.Windows.DependencyObject,
                typeof(CellControl), true) as CellControl;
            if (cellControl == null) return;
            var tbval = cellControl.Cell.Value;
            // The hard cast throws if the cell's DataContext is not a LiveQueryNode. A click
            // outside any cell leaves the earlier node in place.
            _selectedLiveQueryNode = null;
            _selectedLiveQueryNode = (LiveQueryNode)cellControl.DataContext;
        }

        private void OperatorInEstPlan_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // copy selected to clipboard - no focus required
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Select All stores the mode returned by the helper, so a later copy takes the whole
            // grid instead of the selected cells.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Activity", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            // Uses the same helper as the CSV export; only the extension given differs.
            UIHelper.CopyGridToCsvFile(sender, "Activity", "xlsx");
        }

        private void dataGridSessionLocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void dataGridSessionWaits_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void ExePlanGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private async void tabControlRequests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // handle null item
            if (tabControlRequests.SelectedItem == null) return;
            // Tab headers are matched by their x:Name, so renaming a tab in XAML silently stops
            // its branch from running.
            var currentItem = (System.Windows.Controls.TabItem)tabControlRequests.SelectedItem;

            if (currentItem.Name == "tabLocks")
            {
                App.AddFeatureUse("ActivtyTabLoks");
            }
            if (currentItem.Name == "tabWaits")
            {
                App.AddFeatureUse("ActivtyTabWaits");
            }
            if (currentItem.Name == "tabEstimatedPlan")
            {
                // Builds the plan diagram lazily when the plan tab is opened, because
                // RequestSessionData skips this step while the plan control is hidden.
                if (_vm.SessionDetail?.QueryPlan != null)
                {
                    App.AddFeatureUse("ActivtyTabEstPlan");
                    await EstPlanControl1.LoadPlan(_vm.SessionDetail.QueryPlan, _vm.SessionDetail.QueryPlanXml);
                }
            }
            if (currentItem.Name == "tabLivePlanStats")
            {
                App.AddFeatureUse("ActivtyLivePlanStats");
            }
        }

        public void LoadUi()
        {
            // Returns when layouts were already loaded or grid persistence is turned off.
            if (_persistedLayoutLoaded || !quateRo.Properties.Settings.Default.PersistGridUi)
            {
                return;
            }
            // The flag is set before loading, so a load that throws is not tried again on later
            // calls.
            _persistedLayoutLoaded = true;
            // These keys must match the ones PersistUi saves under, or saved layouts are never
            // found.
            App.LoadDataGridSettings(dataGridSessions, "activity-sessions");
            App.LoadDataGridSettings(dataGridRequests, "activity-requests");
        }

        public void PersistUi()
        {
            // Saves whether or not PersistGridUi is on; only loading checks that setting.
            App.SaveDataGridSettings(dataGridSessions, "activity-sessions");
            App.SaveDataGridSettings(dataGridRequests, "activity-requests");
        }

        private void dataGridSessions_MouseMove(object sender, MouseEventArgs e)
        {
            // The helper picks the cursor from the element under the mouse. The matching
            // MouseLeave handlers reset it to the arrow so it does not stay outside the grid.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void dataGridSessions_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void dataGridRequests_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void dataGridRequests_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void dataGridBlockingSessions_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void dataGridBlockingSessions_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void dataGridBlockedRequests_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void dataGridBlockedRequests_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void dataGridSessionWaits_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void dataGridSessionWaits_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("PgActivtyManualRefresh");
            await RefreshSessionsManuallyAsync();
        }

        public async Task RefreshManualIfRequired()
        {
            // Only in manual mode, and only until the view model has refreshed once, so a first
            // view of the control is not left empty.
            if (quateRo.Properties.Settings.Default.IsManualActivityRefresh)
            {
                if (DataContext == null) return;
                if (!_vm.HasEverRefreshed)
                {
                    await RefreshSessionsManuallyAsync();
                }

            }
        }

        public async Task RefreshSessionsManuallyAsync()
        {
            // The button is disabled so that refreshes cannot overlap. It is enabled again after
            // the copy whether or not the copy threw, since errors are logged and not rethrown.
            ManualRefreshButton.IsEnabled = false;
            ManualRefreshBusyAnimation.Visibility = Visibility.Visible;
            try
            {
                // In manual mode only this call pulls new session data into the view model;
                // HandleServerRefresh ignores pushed updates.
                _vm.CopyDbSessionsToLocal();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            ManualRefreshButton.IsEnabled = true;
            ManualRefreshBusyAnimation.Visibility = Visibility.Hidden;
            UpdateUi();
        }

        public void SelectBlockingSession()
        {
            // Returns when _vm or its list is null, or when the list is empty. With 2 blocking
            // sessions, the one at index 0 is selected.
            if ((_vm?.BlockingSessions?.Count ?? 0) == 0)
            {
                return;
            }
            BindSessionsGrid();
            dataGridBlockingSessions.ActiveItem = _vm.BlockingSessions[0];
            // The grid's ActiveItem and the row's selected state are set separately, so the row
            // both appears highlighted and is read as active by BlockingSessionRowSelect.
            dataGridBlockingSessions.Rows[0].IsSelected = true;
            BlockingSessionRowSelect();
        }

        private void RefreshModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection can occur while the items are being rebuilt, and SetVmRefreshMode
            // calls ToString on the value without a null check.
            if (RefreshModeCombo.SelectedValue == null) return;
            SetVmRefreshMode();
        }

        public void SetVmRefreshMode()
        {
            if (_vm == null) return;
            // Only the exact value "Manual" selects manual mode, and any other value selects auto.
            if (RefreshModeCombo.SelectedValue.ToString() == "Manual")
            {
                App.AddFeatureUse("PgActivtyModeCombo-Manual");
                // The choice is saved to user settings and read back by the constructor and by
                // RefreshManualIfRequired. The view model and the static flag are updated
                // together, because HandleServerRefresh checks both.
                quateRo.Properties.Settings.Default.IsManualActivityRefresh = true;
                ManualRefreshButton.Visibility = Visibility.Visible;
                AutoRefreshSecondsTextPanel.Visibility = Visibility.Hidden;
                _vm.IsManualRefreshMode = true;
                _isManualRefreshMode = true;
            }
            else
            {
                App.AddFeatureUse("PgActivtyModeCombo-Auto");
                quateRo.Properties.Settings.Default.IsManualActivityRefresh = false;
                ManualRefreshButton.Visibility = Visibility.Hidden;
                AutoRefreshSecondsTextPanel.Visibility = Visibility.Visible;
                _vm.IsManualRefreshMode = false;
                _isManualRefreshMode = false;
            }

            // Saves the settings at once, so the mode survives a restart.
            quateRo.Properties.Settings.Default.Save();
        }

        private void DataGridSessions_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Checks the grid's own Visibility instead of the new IsVisible value, so UpdateUi
            // runs on any IsVisible change while the grid's own Visibility is Visible. That
            // includes an ancestor showing or hiding it.
            if (dataGridSessions.Visibility == Visibility.Visible)
            {
                UpdateUi();
            }
        }

        private void DataGridRequests_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (dataGridRequests.Visibility == Visibility.Visible)
            {
                UpdateUi();
            }
        }

        private void DataGridBlockingSessions_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (dataGridBlockingSessions.Visibility == Visibility.Visible)
            {
                UpdateUi();
            }
        }

        private void DataGridBlockedRequests_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (dataGridBlockedRequests.Visibility == Visibility.Visible)
            {
                UpdateUi();
            }
        }

        private void OpenDiagramButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OpenXmlButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OpenXmlPlanFileButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Dataconext has been changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other DataContext type leaves _vm unchanged; UpdateUi and BindSessionsGrid
            // screen those contexts separately.
            if (DataContext is PgServerActivityVmDt)
                _vm = (PgServerActivityVmDt)DataContext;
        }
        
        public void Dispose()
        {
        }

        // PERF
        private async Task KillSessions(List<int> spids)
        {
            // A null list returns at once. An empty list still goes through the role check and the
            // confirmation prompt.
            if (spids == null)
            {
                return;
            }

            App.AddFeatureUse("KillAzureSession");
            // The reader-role block applies only when connected to the priteZa service. A direct
            // connection goes on to the prompt.
            if (App.IsConnectedToPriteZaService && App.ServiceRoleIsReader)
            {
                MessageBox.Show("You must be a " + App.AppTitleShort +
                                " Administrator to kill sessions - you are logged in, in the Reader role.",
                    "Permission Error", MessageBoxButton.OK);
                return;
            }
            
            if (MessageBox.Show("Are you sure you want to KILL session?", "Confirm Kill", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    if (App.IsConnectedToPriteZaService)
                    {
                        // Through the service every pid is sent in one call with the parent
                        // server's name, and that call runs on a pool thread so the dialog-owning
                        // UI thread stays free.
                        var result = await Task.Run(() => App.PriteZaServerProxy.Service.KillSession(_vm.ParentServerVm.Name, null, spids));
                        if (!string.IsNullOrEmpty(result))
                        {
                            _logger.Info(result);
                        }
                    }
                    else
                    {
                        // Without the service each pid is killed in turn through the server model.
                        // If one kill throws, the pids after it are not tried, and the exception
                        // is logged below.
                        foreach (var spid in spids)
                        {
                            var result = await _vm.ServerModel.KillSession(spid);
                            if (!string.IsNullOrEmpty(result))
                            {
                                _logger.Info(result);
                            }
                        }
                    }

                    // After a successful kill the detail pane is cleared and the session list
                    // reloaded, so the killed session no longer shows.
                    ClearSessionDetails();
                    await RefreshSessionsManuallyAsync();
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }
        }

        private void KillActive_Click(object sender, RoutedEventArgs e)
        {
            // Returns while no session has been selected in any instance, since _detailSpid is
            // static.
            if (_detailSpid == null)
            {
                return;
            }
            ActiveStatementTime.Text = string.Empty;
            var spids = new List<int>();
            // The text came from an int pid in SetActiveQuery, so parsing it gives back the same
            // number.
            spids.Add(int.Parse(_detailSpid));
            KillSessions(spids); // async, fine
        }

        private async void DataGridSessions_Kill_Click(object sender, EventArgs e)
        {
            // The pids come from the grid's active selection through the helper, so several
            // sessions can be killed at once after a single confirmation.
            await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridSessions));
        }

        private async void DataGridBlocked_Kill_Click(object sender, EventArgs e)
        {
            await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridBlockedRequests));
        }

        private async void DataGridBlocking_Kill_Click(object sender, EventArgs e)
        {
            await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridBlockingSessions));
        }

        private async void DataGridRequests_Kill_Click(object sender, EventArgs e)
        {
            await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridRequests));
        }
    }
}
