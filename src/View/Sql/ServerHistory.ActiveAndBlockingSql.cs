/*
 * Drives the active-session and blocking-session detail panes of the server history view. Picking
 * a minute summary or a blocking row looks up that session's SQL text by index in the shared
 * statement master list and writes it into an editor. It then shows any execution plan cached per
 * sample time in _vm.FetchedExePlansByTime, fetching the plans for that time first when needed,
 * and that fetch redraws both plan panes when it finishes. Context menu Opening handlers store the
 * chart time under the pointer in _chartPositionDateTime, which later menu clicks read to switch
 * tab and move the matching grid to that time. Grid copy and export handlers first copy statement
 * text onto every blocking session, and parallel methods do the text and plan work for MySQL and
 * Postgres sessions.
 */
using com.bodurov.WpfControls;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Layouts;
using Infragistics.Controls.Primitives;
using Infragistics.Behaviors;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.Pg;
using NLog;
using SQL_Formatter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace quateRo.View.Sql
{
    public partial class ServerHistory : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Rebuilds the active-session grid for one sampled minute: every session in
        /// ActiveQueriesList whose Time equals the summary's Time goes into SampleSessionsList,
        /// which becomes the grid source. The first row is then made active and selected so
        /// UpdateActiveSqlText has a session to show. A null summary leaves the grid unchanged, and
        /// failures are logged rather than thrown.
        /// </summary>
        private void UpdateActiveSessionsGrid(SessionMinuteSummary summary)
        {
            App.AddFeatureUse("HistActStmtShow");
            try
            {
                if (summary != null)
                {
                    SampleSessionsList = new List<Session>();
                    // Set when at least one matching session has a plan index; -1 means no plan
                    // was captured, so a sample whose sessions are all -1 skips the plan fetch.
                    bool hasExePlan = false;
                    foreach (Session session in _vm.SqlHistoryData.ActiveQueriesList)
                    {
                        // Matching is exact equality, so only sessions stamped with the same
                        // sample time as the summary row are listed; the whole list is scanned
                        // rather than stopping at the first match.
                        if (session.Time == summary.Time)
                        {
                            SampleSessionsList.Add(session);

                            if (session.EstimatedPlanIndex > -1) hasExePlan = true;
                        }
                    }

                    dataGridSqlRequests.ItemsSource = SampleSessionsList;
                    // Guarded because Rows[0] would fail on an empty sample; with no rows nothing
                    // is selected and UpdateActiveSqlText finds no active item.
                    if (SampleSessionsList.Count > 0)
                    {
                        dataGridSqlRequests.ActiveItem = SampleSessionsList[0];
                        dataGridSqlRequests.Rows[0].IsSelected = true;
                    }

                    // Runs before the plan fetch so the SQL text appears at once; the
                    // DisplayExePlan call inside it shows a plan only if this time is already
                    // cached.
                    UpdateActiveSqlText();

                    if (hasExePlan)
                    {
                        // Not awaited: the fetch continues while this method returns, and when it
                        // finishes it redraws the plan panes itself.
                        GetExePlansForSampleTime(summary.Time);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

           
        }

        /// <summary>
        /// Ensures the plans for one sample time are in _vm.FetchedExePlansByTime, then redraws the
        /// active and blocking plan panes from that cache. If the time is already a key it returns
        /// at once without redrawing, so callers that need the panes refreshed call the display
        /// methods themselves. Plans come from the service when the app is connected to it,
        /// otherwise from local storage; errors are logged.
        /// </summary>
        private async Task GetExePlansForSampleTime(DateTime time)
        {
            try
            {
                // Recorded before the cache check, so it holds the latest requested time even when
                // the lookup returns early.
                _exePlansLookupSampleTime = time;

                foreach (var hashPlanGrp in _vm.FetchedExePlansByTime)
                {
                    if (hashPlanGrp.Key == time)
                    {
                        // found, no need to get again.
                        return;
                    }
                }

                System.Diagnostics.Debug.WriteLine("GetExePlansForSampleTime");

                if (App.IsConnectedToPriteZaService)
                {
                    await _vm.GetExePlansFromService(LoadedDataParams.InstanceName, time);
                }
                else
                {
                    await _vm.GetExePlansFromLocal(LoadedDataParams.InstanceName, time);
                }

                // Both panes are redrawn because one cache serves the active and the blocking
                // grids, and either may be showing a row from this sample time.
                DisplayExePlan();
                DisplayBlockingExePlan();

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }


        }

        /// <summary>
        /// Shows the plan for the active row of the active-session grid. It takes the cached plan
        /// list keyed by the row's Time, then loads each entry whose Spid matches the row's Spid
        /// and has non-empty plan text into the plan control and any visible popout window. If
        /// several entries match, the last one loaded stays shown. A time with no cached list
        /// returns without touching the control, while a cached time with no usable plan for that
        /// Spid clears it.
        /// </summary>
        private void DisplayExePlan()
        {
            try
            {
                if (dataGridSqlRequests.ActiveItem == null)
                {
                    return;
                }
                var req = (Session)dataGridSqlRequests.ActiveItem;

                // Plan lists are looked up by the sample time of the selected row; a null list is
                // the not-found case handled next.
                List<SessionExePlan> sessExePlans = _vm.FetchedExePlansByTime.FirstOrDefault(x => x.Key == req.Time).Value;
                if (sessExePlans == null)
                {
                    // not found
                    return;
                }

                bool foundPlan = false;
                foreach (var sessExePlan in sessExePlans)
                {
                    // is this exe plan for the selected spid?
                    if (sessExePlan.Spid == req.Spid)
                    {
                        // The null-conditional length check treats both a null and an empty plan
                        // string as no plan, so such entries are never loaded.
                        if (sessExePlan.ExePlan?.Length > 0)
                        {
                            EstPlanControl1.LoadPlan(sessExePlan.ExePlan);
                            App.Mw.LoadEstPlanPopoutWindowIfVisible(sessExePlan.ExePlan);

                            foundPlan = true;
                        }
                    }
                }

                if (!foundPlan)
                {
                    // clear
                    EstPlanControl1.ClearPlan();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Puts the active session's statement into StatementText, reading it from
        /// SqlStatementMasterList at the session's SqlIndex, then shows its plan through
        /// DisplayExePlan. dbgStep records the steps reached and is logged with any error; for
        /// example, if InitializeText throws for SqlIndex 7 the log carries "0,1
        /// (bq.SqlIndex=7),2,3".
        /// </summary>
        private void UpdateActiveSqlText()
        {
            App.AddFeatureUse("HistActStmtShow");

            Session session = (Session)dataGridSqlRequests.ActiveItem;
            if (session != null)
            {
                string dbgStep = "0";
                try
                {
                    dbgStep += ",1 (bq.SqlIndex=" + session.SqlIndex.ToString() + ")";
                    if (_vm.SqlHistoryData.SqlStatementMasterList.Count == 0)
                    {
                        // This return leaves the whole method, so the final ScrollCellIntoView is
                        // skipped as well when the master list is empty.
                        return;
                    }
                    string sql = _vm.SqlHistoryData.SqlStatementMasterList[session.SqlIndex];
                    dbgStep += ",2";
                    // Blank or whitespace-only text is skipped, so the editor keeps whatever
                    // statement it showed last.
                    if (!string.IsNullOrEmpty(sql) && !string.IsNullOrWhiteSpace(sql))
                    {
                        dbgStep += ",3";
                        StatementText.Document.InitializeText(sql);
                        dbgStep += ",4";
                    }
                    dbgStep += ",5";

                    // look up exePlan if applicable
                    DisplayExePlan();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, dbgStep);
                }
            }

            // Keeps the selected row of the minutes grid visible after the detail panes change; it
            // runs even when no session is active.
            dataGridActiveSqlMinutes.ScrollCellIntoView(dataGridActiveSqlMinutes.ActiveCell);
        }

        /// <summary>
        /// MySQL counterpart of UpdateActiveSqlText: shows the statement from MySqlHistoryData,
        /// then loads the session's plan tree into the MySQL plan control, first fetching it for
        /// the instance when QueryPlanTree is null. Being async void, it hands control back to the
        /// caller at the first await, and exceptions after that point are caught and logged here
        /// rather than reaching the caller.
        /// </summary>
        private async void UpdateActiveMySqlText()
        {
            App.AddFeatureUse("HistMySqlActStmtShow");

            MySqlSession session = (MySqlSession)dataGridMySqlSessions.ActiveItem;
            if (session != null)
            {
                string dbgStep = "0";
                try
                {
                    dbgStep += ",1 (bq.SqlIndex=" + session.SqlIndex.ToString() + ")";
                    if (_vm.MySqlHistoryData.SqlStatementMasterList.Count == 0)
                    {
                        return;
                    }
                    string sql = _vm.MySqlHistoryData.SqlStatementMasterList[session.SqlIndex];

                    dbgStep += ",2";

                    // The editor is cleared first, so blank text leaves it empty instead of still
                    // showing the previous session's statement.
                    StatementText.Document.InitializeText("");
                    if (!string.IsNullOrEmpty(sql) && !string.IsNullOrWhiteSpace(sql))
                    {
                        dbgStep += ",3";

                        StatementText.Document.InitializeText(sql);

                        dbgStep += ",4";
                    }
                    dbgStep += ",5";

                    // Only a session without a plan tree triggers the lookup; LoadPlan below then
                    // reads the plan from the same session object.
                    if (session.QueryPlanTree == null)
                    {
                        // look up ex plan
                        await _vm.GetMySqlSessionExecutionPlan(_instance, session);

                    }

                    MySqlEstPlanControl1.LoadPlan(session);
                    // The JSON and operator tabs are collapsed after each load, so only the
                    // remaining plan views are shown.
                    MySqlEstPlanControl1.TabJson.Visibility = Visibility.Collapsed;
                    MySqlEstPlanControl1.TabOperators.Visibility = Visibility.Collapsed;

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, dbgStep);
                }
            }

            dataGridActiveSqlMinutes.ScrollCellIntoView(dataGridActiveSqlMinutes.ActiveCell);
        }

        /// <summary>
        /// Moves the blocking grid to the first session, in list order, whose Time is at or after
        /// pointTime, selects its row and scrolls to it. With sessions at 10:00, 10:05 and 10:10
        /// and a point of 10:03, the scan stops at 10:05. A point after the last session, or
        /// DateTime.MinValue, changes nothing.
        /// </summary>
        private void GridBlockingSqlGoToTime(DateTime pointTime)
        {
            App.AddFeatureUse("HistBlokGoToTime");

            if (pointTime == DateTime.MinValue)
            {
                return;
            }

            try
            {
                Session foundSession = null;
                foreach (var session in _vm.SqlHistoryData.BlockingQueriesList)
                {
                    if (session.Time >= pointTime)
                    {
                        foundSession = session;
                        break;
                    }

                }

                if (foundSession == null)
                {
                    return;
                }

                dataGridBlockingSql.ActiveItem = foundSession;
                // Selection uses the row of the grid's active cell rather than looking up
                // foundSession's row directly.
                dataGridBlockingSql.Rows[dataGridBlockingSql.ActiveCell.Row.Index].IsSelected = true;

                // Scrolling is delayed by one second on the UI thread, giving the grid time to
                // apply the new selection; the timer stops itself on its first tick, so it scrolls
                // only once.
                DispatcherTimer timer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 1) };
                timer.Tick += new EventHandler((s, e2) =>
                {
                    dataGridBlockingSql.ScrollCellIntoView(dataGridBlockingSql.ActiveCell);
                    timer.Stop();
                });
                timer.Start();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("datagrid updating error: " + ex.Message);
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// A left click on the blocking chart turns the click position into a time and highlights
        /// the blocking session for it; a MinValue result is treated as no time and ignored.
        /// </summary>
        private void ChartBlockingSql_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DateTime pointTime = GetChartPointInTime(ChartBlockingSql, e);
                if (pointTime == DateTime.MinValue)
                {
                    return;
                }

                HighlightGridBlockingSessionForTime(pointTime);

            }
            catch (Exception ex)
            {
                Debug.WriteLine("datagrid updating error: " + ex.Message);
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Writes the grid's active session statement into the given editor by SqlIndex. It has no
        /// empty-list check or exception handling of its own, so any lookup error reaches the
        /// caller.
        /// </summary>
        private void UpdateBlockingSqlTextBox(SourceCodeEditor sqlTb, XamGrid dg)
        {
            App.AddFeatureUse("HistBlokngSqlStmtShow");

            Session session = (Session)dg.ActiveItem;
            if (session != null)
            {
                sqlTb.Text = _vm.SqlHistoryData.SqlStatementMasterList[session.SqlIndex];
            }
        }

        /// <summary>
        /// Shows the active blocking MySQL session's statement in BlockingSqlText; blank text keeps
        /// the previous statement, and no plan is loaded here.
        /// </summary>
        private void UpdateMySqlBlockingSqlText()
        {
            App.AddFeatureUse("UpdateMySqlBlockingSqlText");

            MySqlSession session = (MySqlSession)dataGridBlockingMySqlSessions.ActiveItem;
            if (session != null)
            {
                try
                {
                    if (_vm.MySqlHistoryData.SqlStatementMasterList.Count == 0)
                    {
                        return;
                    }
                    string sql = _vm.MySqlHistoryData.SqlStatementMasterList[session.SqlIndex];
                    if (!string.IsNullOrEmpty(sql) && !string.IsNullOrWhiteSpace(sql))
                    {
                        BlockingSqlText.Document.InitializeText(sql);
                    }

                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Shows the active blocking session's statement and its plan. When the session has a plan
        /// index, GetExePlansForSampleTime is started without awaiting; if that time was not cached
        /// yet, the fetch redraws the plan when it finishes, while the DisplayBlockingExePlan call
        /// right after covers a time that is already cached.
        /// </summary>
        private void UpdateBlockingSqlText()
        {
            App.AddFeatureUse("HistBlkStmtShow");

            Session session = (Session)dataGridBlockingSql.ActiveItem;
            if (session != null)
            {
                try
                {
                    // Cleared before the empty-list check, so even an early return leaves no plan
                    // from a previously selected session.
                    BlockingEstPlanControl1.ClearPlan();

                    if (_vm.SqlHistoryData.SqlStatementMasterList.Count == 0)
                    {
                        return;
                    }
                    string sql = _vm.SqlHistoryData.SqlStatementMasterList[session.SqlIndex];
                    if (!string.IsNullOrEmpty(sql) && !string.IsNullOrWhiteSpace(sql))
                    {
                        BlockingSqlText.Document.InitializeText(sql);
                    }

                    if (session.EstimatedPlanIndex > -1)
                    {
                        GetExePlansForSampleTime(session.Time);
                    }

                    DisplayBlockingExePlan();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }

            dataGridActiveSqlMinutes.ScrollCellIntoView(dataGridActiveSqlMinutes.ActiveCell);
        }

        /// <summary>
        /// Postgres version of the statement pane: it clears PgStatementText, writes the statement
        /// at the row's SqlIndex, and starts the plan fetch for the row's TimeX sample when the row
        /// has a plan. It calls no display method itself, and a null active row only writes a debug
        /// line.
        /// </summary>
        private void UpdatePgActiveText()
        {
            try
            {
                PgStatActivity pg = (PgStatActivity)dataGridPgActives.ActiveItem;
                if (pg != null)
                {
                    if (_vm.PgHistoryData.SqlStatementMasterList.Count == 0)
                    {
                        return;
                    }
                    string sql = _vm.PgHistoryData.SqlStatementMasterList[pg.SqlIndex];

                    PgStatementText.Document.InitializeText("");
                    if (!string.IsNullOrEmpty(sql) && !string.IsNullOrWhiteSpace(sql))
                    {
                        Debug.WriteLine(string.Format("Setting query from index ({0}) - {1}", pg.SqlIndex, sql));
                        PgStatementText.Document.InitializeText(sql);
                    }
                    else
                    {
                        Debug.WriteLine("null stm");
                    }

                    if (pg.ExePlan != null)
                    {
                        GetExePlansForSampleTime(pg.TimeX);
                    }
                }
                else
                {
                    Debug.WriteLine("null active");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Blocking-grid counterpart of UpdateActiveMySqlText: it clears and fills BlockingSqlText,
        /// fetches the plan tree when it is missing, then clears and reloads the blocking MySQL
        /// plan control. Here the minutes-grid scroll sits inside the try after the await, so an
        /// early return skips it and it runs only once any plan lookup has finished.
        /// </summary>
        private async void UpdateBlockingMySqlText()
        {
            App.AddFeatureUse("HistMySqlBlkStmtShow");

            try
            {
                MySqlSession session = (MySqlSession)dataGridBlockingMySqlSessions.ActiveItem;
                if (session != null)
                {
                    if (_vm.MySqlHistoryData.SqlStatementMasterList.Count == 0)
                    {
                        return;
                    }
                    string sql = _vm.MySqlHistoryData.SqlStatementMasterList[session.SqlIndex];

                    BlockingSqlText.Document.InitializeText("");
                    if (!string.IsNullOrEmpty(sql) && !string.IsNullOrWhiteSpace(sql))
                    {
                        BlockingSqlText.Document.InitializeText(sql);
                    }

                    if (session.QueryPlanTree == null)
                    {
                        // look up ex plan
                        await _vm.GetMySqlSessionExecutionPlan(_instance, session);

                    }

                    MySqlBlockingEstPlanControl1.ClearPlan();
                    MySqlBlockingEstPlanControl1.LoadPlan(session);
                    MySqlBlockingEstPlanControl1.TabJson.Visibility = Visibility.Collapsed;
                    MySqlBlockingEstPlanControl1.TabOperators.Visibility = Visibility.Collapsed;
                }

                dataGridActiveSqlMinutes.ScrollCellIntoView(dataGridActiveSqlMinutes.ActiveCell);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Same lookup as DisplayExePlan, but for the blocking grid's active row and
        /// BlockingEstPlanControl1. It never clears the control; UpdateBlockingSqlText clears it
        /// before calling here, and a missing cache entry leaves the pane as it was.
        /// </summary>
        private void DisplayBlockingExePlan()
        {
            try
            {
                if (dataGridBlockingSql.ActiveItem == null)
                {
                    return;
                }

                var req = (Session)dataGridBlockingSql.ActiveItem;
                if (req == null)
                {
                    return;
                }

                List<SessionExePlan> sessExePlans = _vm.FetchedExePlansByTime.FirstOrDefault(x => x.Key == req.Time).Value;
                if (sessExePlans == null)
                {
                    // not found
                    return;
                }

                foreach (var sessExePlan in sessExePlans)
                {
                    // is this exe plan for the selected spid?
                    if (sessExePlan.Spid == req.Spid && !string.IsNullOrEmpty(sessExePlan.ExePlan))
                    {
                        BlockingEstPlanControl1.LoadPlan(sessExePlan.ExePlan);
                        App.Mw.LoadEstPlanPopoutWindowIfVisible(sessExePlan.ExePlan);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void ChartDeadlocks_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Each menu action switches to its tab and moves that tab's grid to
        /// _chartPositionDateTime, the time stored when the context menu opened, so an Opening
        /// handler must have run first.
        /// </summary>
        private void ShowActiveSqlAtTime()
        {
            this.tabActive.IsSelected = true;
            GridActiveSqlGoToTime(_chartPositionDateTime);
        }

        private void ShowBlockingSqlAtTime()
        {
            this.tabBlocking.IsSelected = true;
            HighlightGridBlockingSessionForTime(_chartPositionDateTime);
        }

        private void ShowWaitsAtTime()
        {
            this.tabWaits.IsSelected = true;
            GridWaitsGoToTime(_chartPositionDateTime);
        }


        /// <summary>
        /// Records the chart time under the pointer when the menu opens, before any item is
        /// clicked. A right-button event is built from the primary mouse device with a timestamp of
        /// 0, so GetChartPointInTime receives the same event type as a real click.
        /// </summary>
        private void ConnectionsContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistConnsCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartConnections, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void MenuItemActiveSql_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("HistCntxtMnuActivSqlClik");
            ShowActiveSqlAtTime();
        }

        private void MenuItemBlockingSql_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("HistCntxtMnuBlokngSqlClik");
            ShowBlockingSqlAtTime();
        }

        private void MenuItemWaits_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("HistCntxtMnuWaitsClik");
            ShowWaitsAtTime();
        }

        private void TransactionsSecContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            // Every Opening handler writes the same shared field, so only the time from the most
            // recently opened menu is kept.
            _chartPositionDateTime = GetChartPointInTime(ChartTransactionsSec, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void CpuMsContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartCpuIg, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void DiskIoContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartDiskIO, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void BufferActivityContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartBufferActivity, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void NetworkIoContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartNetworkIo, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void IndexActivityContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartIndexActivity, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void RingBufferContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartRingBuffer, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void BufferPagesContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartBufferPages, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void CacheHitRatioContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartCacheHitRatio, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void CompilationsContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartCompilations, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void DataMovementContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartDataMovement, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void OsAvailableContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartOsAvailableMb, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void TempDbLogContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartTempDbLog, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void PhysicalMemContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            _chartPositionDateTime = GetChartPointInTime(ChartPhysicalMemInUse, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        /// <summary>
        /// Key and mouse handlers both rebuild the session list from the minute row that is active
        /// after the input, so moving through minutes with the keyboard updates the details the
        /// same way a click does.
        /// </summary>
        private void dataGridActiveSqlMinutes_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateActiveSessionsGrid((SessionMinuteSummary)dataGridActiveSqlMinutes.ActiveItem);
        }

        private void dataGridActiveSqlMinutes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateActiveSessionsGrid((SessionMinuteSummary)dataGridActiveSqlMinutes.ActiveItem);
        }

        private void dataGridBlocking_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateBlockingSqlText();
        }

        private void dataGridBlocking_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateBlockingSqlText();
        }

        private void dataGridWaits_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateWaitsTimeGrid();
        }

        private void dataGridWaits_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Scrolls the minutes grid back to its active cell when the tab gains focus; any error is
        /// logged rather than thrown.
        /// </summary>
        private void tabActive_GotFocus(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("tab got fogus");
            try
            {
                dataGridActiveSqlMinutes.ScrollCellIntoView(dataGridActiveSqlMinutes.ActiveCell);

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

        }

        private void tabActive_Loaded(object sender, RoutedEventArgs e)
        {
            dataGridActiveSqlMinutes.ScrollCellIntoView(dataGridActiveSqlMinutes.ActiveCell);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Resets every chart in this control's visual tree to its full extent; a WindowRect of (0,
        /// 0, 1, 1) covers the whole chart in relative units.
        /// </summary>
        private void MenuItemZoomOut_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("HistZoomOut");
            foreach (var chart in UIHelper.FindVisualChildren<Infragistics.Controls.Charts.XamDataChart>(this))
            {
                chart.WindowRect = new Rect(0, 0, 1, 1);
            }
        }

        private void ActiveSqlContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistActiveSqlContextMenu");
            _chartPositionDateTime = GetChartPointInTime(ChartActiveSql, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void BlockingSqlContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistBlockingSqlContextMenu");
            _chartPositionDateTime = GetChartPointInTime(ChartBlockingSql, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void WaitsContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistWaitsSqlContextMenu");
            _chartPositionDateTime = GetChartPointInTime(ChartWaits, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void Chart_GridAreaRectChanged(object sender, Infragistics.RectChangedEventArgs e)
        {
            // this will trigger on zoom and pan via mouse-wheel and keyboard arrow keys
            UpdateChartTicks();
        }






        /// <summary>
        /// Copy and export handlers first fill each blocking session's Sql from the master list by
        /// its SqlIndex, so exported rows carry the statement text; this happens whichever grid
        /// raised the command.
        /// </summary>
        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            HydrateBlockingQueries();
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            HydrateBlockingQueries();
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        /// <summary>
        /// Copies statement text onto every blocking session from SqlStatementMasterList by
        /// SqlIndex. A null view model, history data or blocking list returns without work, and
        /// each call rewrites all the items again.
        /// </summary>
        private void HydrateBlockingQueries()
        {
            if (_vm?.SqlHistoryData?.BlockingQueriesList == null)
            {
                return;
            }

            foreach (var item in _vm.SqlHistoryData.BlockingQueriesList)
            {
                item.Sql = _vm.SqlHistoryData.SqlStatementMasterList[item.SqlIndex];
            }
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            HydrateBlockingQueries();
            // Select All stores the copy type returned by the grid helper in App.GridCopyType,
            // which the copy handlers later pass on.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            HydrateBlockingQueries();
            // The CSV export uses the "HistoricData" name with a csv extension, while the Excel
            // export below uses "DBQueries" with xlsx.
            UIHelper.CopyGridToCsvFile(sender, "HistoricData", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            HydrateBlockingQueries();
            UIHelper.CopyGridToCsvFile(sender, "DBQueries", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        /// <summary>
        /// Updates the chart ticks half a second after the blocking chart's visibility changes,
        /// giving layout time to run; the timer stops after its first tick, so each change updates
        /// once.
        /// </summary>
        private void ChartBlockingSql_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DispatcherTimer timer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, 500) };
            timer.Tick += new EventHandler((s, e2) =>
            {
                UpdateChartTicks();
                timer.Stop();
            });
            timer.Start();
        }

        private void PerfmonErrorMessage_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Memory chart menus follow the same pattern: each records a feature use, then stores the
        /// time under the pointer for the later menu action.
        /// </summary>
        private void ServerMemContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistServerMemContextMenu");
            _chartPositionDateTime = GetChartPointInTime(ChartMemUse, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void InstanceMbContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistInstMbCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartInstance, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void BufferPagesMemContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistBufPagCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartBufferPagesMem, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void PlanCacheContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistPlnCacheCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartPlanCache, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void MemoryGrantsContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistMemGrntsCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartGrants, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void WorkspaceMemContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistWrkspMemCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartWorkspaceMb, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void BufferActivityMemContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistBuffActCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartBufferActivityMem, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }

        private void BufferPysicalIoContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            App.AddFeatureUse("HistBufPhyIoCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartBufferPhysicalIo, new MouseButtonEventArgs(InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Right));
        }
    }
}
