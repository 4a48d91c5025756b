/*
 * Drives a performance-tuning dashboard for the node picked in the main window's perf tree.
 * Picking a node binds its suggestions, health checks, resource pressure, deadlocks, blocking
 * sessions, index lists and slow queries into Infragistics grids, then shows or hides panels
 * depending on whether the node is a SQL Server, SQL database, Azure server, MySQL server or Azure
 * database node. All data comes from the node view model in Vm.CurrentSelectedPerfTreeNode, and
 * scans, fragmentation checks and defrag actions call into that node and then rebind. Picking a
 * slow query loads its Query Store plan buckets, plots one line series per plan over a shared date
 * axis, and loads an estimated plan. Fields such as _selectedQueryStoreQuery and _selectedPlanId
 * carry that choice between handlers, so ShowQueryBuckets has to run before the plan combo can
 * load a plan.
 */
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Windows.DataPresenter.Events;
using Microsoft.ApplicationInsights;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.Dapper;
using quateRo.View.Sql;
using quateRo.ViewModel;
using quateRo.ViewModel.PerfTuning;
using quateRo.ViewModel.Sql;
using SQL_Formatter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for PerfTuningDash.xaml
    /// </summary>
    public partial class PerfTuningDash : UserControl
    {
        /// <summary>
        /// Static, so this re-entry guard in RefreshSchemas is shared by every instance of the
        /// dashboard, not just this one.
        /// </summary>
        private static bool _isRefreshingSchemas;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// XML of the estimated plan now shown in EstPlanControl1; ShowQueryBuckets resets it to
        /// empty each time a new query row is picked.
        /// </summary>
        private string _currentPlanText;
        /// <summary>
        /// Text as displayed in StatementText, formatted or not; Format_Click re-formats starting
        /// from this value.
        /// </summary>
        private string _currentTsqlText;
        /// <summary>
        /// SQL as passed to ShowQueryText, kept so toggling auto-format can go back to that text
        /// instead of re-formatting already formatted text.
        /// </summary>
        private string _unformattedTsqlText;

        DateTime _startTime;

        /// <summary>
        /// Query row whose buckets were last loaded; LoadSelectedEstimatedPlan reads its QueryId
        /// and DbName, so a plan can be loaded only after ShowQueryBuckets has set it.
        /// </summary>
        QueryStoreQuery _selectedQueryStoreQuery;

        /// <summary>
        /// Also set as the control's DataContext in the constructor, so XAML bindings and this code
        /// work on the same view model.
        /// </summary>
        public PerfTuningManagerVM Vm = new PerfTuningManagerVM();
        /// <summary>
        /// Plan id whose estimated plan is shown; null means no plan is chosen. Being static, it is
        /// shared across instances like the refresh guard.
        /// </summary>
        private static long? _selectedPlanId;

        /// <summary>
        /// Binds the view model, hides the fragmentation panel until a database node brings it
        /// back, builds the server tree and puts a prompt in the statement box.
        /// </summary>
        public PerfTuningDash()
        {
            InitializeComponent();
            DataContext = Vm;

            GridFragContent.Visibility = Visibility.Hidden;

            // RefreshSchemas skips its work when Visibility is not Visible, so whether this call
            // fills the tree depends on the control's visibility at this point.
            RefreshSchemas();

            Helper.ShowQueryText(StatementText, "Click above statement row");
        }

        /// <summary>
        /// Rebuilds the perf tree in the main window: syncs the server list to the index manager,
        /// has the view model build the tree data, sorts servers by name, and expands and selects
        /// the first one. Returns at once while a refresh is already running or when the control is
        /// not visible.
        /// </summary>
        public void RefreshSchemas()
        {
            if (_isRefreshingSchemas) return;
            if (Visibility != Visibility.Visible) return;

            // Set before the try so any nested call back into RefreshSchemas during the rebuild
            // returns at the first check.
            _isRefreshingSchemas = true;
            try
            {
                // The loading panel replaces the tree while data is gathered; both are swapped
                // back after the try/catch whether or not the rebuild threw.
                App.Mw.PerfTreeViewLoadingPanel.Visibility = Visibility.Visible;
                App.Mw.TreeViewPerfObjects.Visibility = Visibility.Hidden;

                App.Mw.SyncSqlServersToIndexManager();

                Vm.PopulateSchemaTreeData();
                // The tree's source is cleared before the sorted list replaces it, so the tree
                // view drops its old items and binds the new list.
                App.Mw.TreeViewPerfObjects.ItemsSource = null;
                // OrderBy builds a new list; servers named B, A, C become A, B, C, and A is then
                // the one expanded, selected and made current.
                Vm.ServersVmsList = Vm.ServersVmsList.OrderBy(x => x.Name).ToList();
                App.Mw.TreeViewPerfObjects.ItemsSource = Vm.ServersVmsList;
                // With an empty server list nothing is selected and CurrentSelectedPerfTreeNode
                // keeps its previous value.
                if (Vm.ServersVmsList.Count > 0)
                {
                    Vm.ServersVmsList[0].IsExpanded = true;
                    Vm.ServersVmsList[0].IsSelected = true;

                    // Making the first server the current node lets StartScan and BindPerfControls
                    // act on it without a click.
                    Vm.CurrentSelectedPerfTreeNode = Vm.ServersVmsList[0];
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the lines after the catch still restore the panels and
                // clear the guard, so a failed refresh does not block later ones.
                _logger.Error(ex);
            }

            App.Mw.PerfTreeViewLoadingPanel.Visibility = Visibility.Hidden;
            App.Mw.TreeViewPerfObjects.Visibility = Visibility.Visible;

            _isRefreshingSchemas = false;
        }

        /// <summary>
        /// Stores the text as raw, formats it when auto-format is checked or formatOverride is
        /// true, and shows the result. formatOverride lets the Format button and the checkbox force
        /// formatting whatever the checkbox state; with the box unchecked and false passed, the
        /// text is shown as given.
        /// </summary>
        private void ShowQueryText(string sql, bool formatOverride = false)
        {
            _unformattedTsqlText = sql;
            _currentTsqlText = sql;

            if (AutoFormatSqlCheck.IsChecked == true || formatOverride)
            {
                _currentTsqlText = Helper.FormatQuery(sql);
            }
            Helper.ShowQueryText(StatementText, _currentTsqlText);
        }

        /// <summary>
        /// Toggles the line-number margin of the statement editor on and off.
        /// </summary>
        private void LineNumbers_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("QueryStoreLineNumbersClick");

            if (StatementText.IsLineNumberMarginVisible)
            {
                StatementText.IsLineNumberMarginVisible = false;
                return;
            }

            StatementText.IsLineNumberMarginVisible = true;
        }

        /// <summary>
        /// Formats whatever is displayed now. Because ShowQueryText stores its argument as the raw
        /// text, the formatted text becomes _unformattedTsqlText, so unchecking auto-format
        /// afterwards still shows this formatted version.
        /// </summary>
        private void Format_Click(object sender, EventArgs e)
        {
            ShowQueryText(_currentTsqlText, true);
        }

        private void AutoFormatSqlCheck_Checked(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("QueryStoreAutoFormatSqlCheck");

            // Re-renders the stored raw SQL with formatting forced on.
            ShowQueryText(_unformattedTsqlText, true);
        }

        private void AutoFormatSqlCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("QueryStoreAutoFormatSqlUNCheck");

            // Shows the stored raw SQL again; the box is now unchecked and no override is passed,
            // so no formatting is applied.
            ShowQueryText(_unformattedTsqlText, false);
        }



        private void StopScan_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("PerfStopScan");

            // Asks the current node to cancel the refresh that StartScan started; what cancelling
            // does is up to the node.
            Vm.CurrentSelectedPerfTreeNode.CancelRefresh();
        }

        private async void StartScan_Click(object sender, RoutedEventArgs e)
        {
            await StartScan();
        }

        /// <summary>
        /// Runs a full scan of the current node: clears the bucket chart, subscribes to
        /// AddedSummaryRow so the suggestions grid updates as rows arrive, awaits RefreshData,
        /// rebinds every panel, then selects the first slow query and charts it. Returns without
        /// doing anything when no node is selected.
        /// </summary>
        public async Task StartScan()
        {
            App.AddFeatureUse("PerfStartScan");

            if (Vm.CurrentSelectedPerfTreeNode == null) return;


            ChartBuckets.Series.Clear();

            Debug.WriteLine("refreshing...");

            // Each summary row the node adds during RefreshData rebinds the suggestions grid,
            // giving live progress before the full rebind below.
            Vm.CurrentSelectedPerfTreeNode.AddedSummaryRow += CurrentSelectedPerfTreeNode_AddedSummaryRow;

            await Vm.CurrentSelectedPerfTreeNode.RefreshData();

            Debug.WriteLine("refreshed");

            // Called after RefreshData so it binds the freshly loaded lists.
            BindPerfControls();

            UIHelper.SelectFirstGridRow(DataGridTopResources);
            // ShowQueryBuckets reads DataGridTopResources.ActiveItem, so the buckets are loaded
            // only when the grid has an active row after the first-row selection.
            if (DataGridTopResources.ActiveItem!=null) { 
                ShowQueryBuckets();
            }
        }

        private void CurrentSelectedPerfTreeNode_AddedSummaryRow(object sender, EventArgs e)
        {
            // Sorted by Priority ascending, so suggestions with lower priority numbers come first.
            BindDataGrid(DataGridSummary, Vm.CurrentSelectedPerfTreeNode.TuningSuggestions.OrderBy(x=>x.Priority));
        }

        /// <summary>
        /// Rebinds every panel from the current node, then shows only the panels that fit its type.
        /// All type-specific grids, tabs and columns are hidden first and each branch turns back on
        /// what its node kind supplies; a node of none of the listed types gets only the shared
        /// grids bound above the branches. Returns early when no node is selected or any of the
        /// four checked grids is null.
        /// </summary>
        private async Task BindPerfControls()
        {
            Debug.WriteLine("BindPerfControls 1");

            if (Vm.CurrentSelectedPerfTreeNode == null) return;
            if (DataGridTopResources == null || DataGridHealthchecks == null || DataGridBlockingSessions == null || DataGridDeadlocks == null) return;

            App.AddFeatureUse("PerfBindSelection");

            SelectedObjectsInfoText.Visibility = Visibility.Hidden;

            var node = Vm.CurrentSelectedPerfTreeNode;



            AzureServerWarning.Visibility = Visibility.Hidden;


            // Descriptions are cleared first; the Update...TextBox calls below refill them only
            // when their grid has an active row.
            HealthchecksDescriptionText.Text = "";
            ResourcePressDescriptionText.Text = "";



            // The summary, health-check, resource-pressure, deadlock, usage and blocking grids are
            // bound for every node type before the type branches run.
            BindDataGrid(DataGridSummary, node.TuningSuggestions.OrderBy(x => x.Priority));
     

            BindDataGrid(DataGridHealthchecks, node.HealthChecks);

            UpdateGeneralWarningTextBox();

            BindDataGrid(DataGridResourcePressure, node.ResourcePressuresDic);

            UpdateResourcePressureTextBox();


            BindDataGrid(DataGridDeadlocks, node.Deadlocks);
            BindSelectedDeadlock();



            BindDataGrid(DataGridTotalUsage, node.SelectedIndexUsageStatList);

            BindDataGrid(DataGridBlockingSessions, node.Blockers);
            ShowBlockingQueryDetails();

            // Default title and visibilities shared by all node kinds; the branches below override
            // the parts their node kind needs.
            TopSlowQueryTitle.Text = "Top 5 Slow Queries run in last 24 hours";
            GridFragContent.Visibility = Visibility.Hidden;
            GridUnusedDatabase.Visibility = Visibility.Hidden;

            DataGridUnusedIndexes.Visibility = Visibility.Hidden;

            FragIndexesTitleServerWarning.Visibility = Visibility.Hidden;
            GridUnusedServer.Visibility = Visibility.Hidden;
            DataGridUnusedIndexCounts.Visibility = Visibility.Hidden;
            PcOfTotalServerDurationColumn.Visibility = Visibility.Hidden;
            SlowDbNameColumn.Visibility = Visibility.Hidden;
            SuggestionsDbColumn.Visibility = Visibility.Hidden;
            BlockingDbColumn.Visibility = Visibility.Hidden;
            DeadlocksDbColumn.Visibility = Visibility.Hidden;
            TabMissingIndexes.Visibility = Visibility.Hidden;
            TabIndexFrag.Visibility = Visibility.Hidden;
            SqlDeadlockContainerGrid.Visibility = Visibility.Hidden;
            MySqlDeadlockContainerGrid.Visibility = Visibility.Hidden;
            SqlSlowQueriesContainerGrid.Visibility = Visibility.Hidden;
            MySqlSlowQueriesContainerGrid.Visibility = Visibility.Hidden;
            GridMySqlUnusedServer.Visibility = Visibility.Hidden;
            TabBlockingQueryPlan.Visibility = Visibility.Hidden;
            TabWarnings.Visibility = Visibility.Hidden;
            

            // A SQL Server node spans many databases, so the database-name columns and the
            // per-database unused-index counts are shown here.
            if (node is PerfTuningSqlServerNodeVM)
            {
                var nodeVm = (PerfTuningSqlServerNodeVM)node;
                BindDataGrid(DataGridTopResources, nodeVm.QueryStoreQueries);
                BindDataGrid(DataGridMissingIndexes, nodeVm.MissingIndexes);
                FragIndexesTitleServerWarning.Visibility = Visibility.Visible;
                // Fragmentation is not listed at server level: the grid is cleared and the server
                // warning title is shown instead.
                DataGridFrag.ItemsSource = null;




                GridUnusedServer.Visibility = Visibility.Visible;
                DataGridUnusedIndexCounts.Visibility = Visibility.Visible;
                // Bound directly rather than through BindDataGrid, so no first row is selected in
                // this grid.
                DataGridUnusedIndexCounts.ItemsSource = node.DbUnusedIndexCountsDic;

                PcOfTotalServerDurationColumn.Visibility = Visibility.Visible;
                SlowDbNameColumn.Visibility = Visibility.Visible;

                SuggestionsDbColumn.Visibility = Visibility.Visible;
                BlockingDbColumn.Visibility = Visibility.Visible;

                DeadlocksDbColumn.Visibility = Visibility.Visible;
                
                SetupSqlServerCommonUi();
                SqlSlowQueriesContainerGrid.Visibility = Visibility.Visible;

                // The first missing index is selected and its related indexes are loaded, so the
                // detail grid is filled as soon as the tab is opened.
                if (nodeVm.MissingIndexes.Count > 0)
                {
                    DataGridMissingIndexes.Rows[0].IsSelected = true;
                    await SelectMissingIndex();
                }
            }
            else if (node is PerfTuningSqlDBNodeVM)
            {
                // A database node shows unused indexes and its fragmented indexes, and its
                // slow-query title covers 72 hours instead of 24.
                var nodeVm = (PerfTuningSqlDBNodeVM)node;
                BindDataGrid(DataGridTopResources, nodeVm.QueryStoreQueries);
                BindDataGrid(DataGridMissingIndexes, nodeVm.MissingIndexes);
                BindDataGrid(DataGridUnusedIndexes, nodeVm.UnusedIndexes);

                GridFragContent.Visibility = Visibility.Visible;
                DataGridFrag.ItemsSource = null;
                DataGridFrag.ItemsSource = node.TopFragmentedIndexes;

                TopSlowQueryTitle.Text = "Top 5 Slow Queries run in last 72 hours";

                SetupSqlServerCommonUi();
                GridUnusedDatabase.Visibility = Visibility.Visible;
            }
            else if (node is PerfTuningAzureServerNodeVM)
            {
                // For an Azure server node only the warning is shown; every type-specific panel
                // stays hidden.
                AzureServerWarning.Visibility = Visibility.Visible;
            }
            else if (node is PerfTuningMySqlServerNodeVM)
            {
                // A MySQL node uses its own deadlock, slow-query and unused-index grids; the SQL
                // Server containers stay hidden.
                var nodeVm = (PerfTuningMySqlServerNodeVM)node;

                MySqlDeadlockContainerGrid.Visibility = Visibility.Visible;
                BindDataGrid(dataGridMySqlDeadlocks, node.MySqlDeadlocks);

                // Row 0 is selected first so BindMySqlDeadlock has an entry to show; with no
                // deadlocks the text box keeps its previous contents.
                if (node.MySqlDeadlocks.Count > 0)
                {
                    dataGridMySqlDeadlocks.Rows[0].IsSelected = true;
                }
                BindMySqlDeadlock();


                MySqlSlowQueriesContainerGrid.Visibility = Visibility.Visible;
                BindDataGrid(dataGridMySqlSessions, nodeVm.SlowQueries);

                GridMySqlUnusedServer.Visibility = Visibility.Visible;
                BindDataGrid(DataGridMySqlUnusedIndexes, nodeVm.UnusedIndexes);
            }
            else if (node is PerfTuningAzureDBNodeVM)
            {
                // Mirrors the database branch, except the missing and unused index grids are not
                // bound and SetupSqlServerCommonUi is not called; the same tabs are made visible
                // inline, while DataGridUnusedIndexes stays hidden.
                var nodeVm = (PerfTuningAzureDBNodeVM)node;
                BindDataGrid(DataGridTopResources, nodeVm.QueryStoreQueries);
                GridFragContent.Visibility = Visibility.Visible;
                DataGridFrag.ItemsSource = null;
                DataGridFrag.ItemsSource = node.TopFragmentedIndexes;

                TopSlowQueryTitle.Text = "Top 5 Slow Queries run in last 72 hours";
                TabMissingIndexes.Visibility = Visibility.Visible;
                TabIndexFrag.Visibility = Visibility.Visible;
                GridUnusedDatabase.Visibility = Visibility.Visible;
                SqlSlowQueriesContainerGrid.Visibility = Visibility.Visible;
                TabBlockingQueryPlan.Visibility = Visibility.Visible;
                TabWarnings.Visibility = Visibility.Visible;
            }

            Debug.WriteLine("BindPerfControls end");
        }

        /// <summary>
        /// Tabs and grids shared by SQL Server and SQL database nodes; it must run after the
        /// hide-all block in BindPerfControls, which would otherwise hide them again.
        /// </summary>
        private void SetupSqlServerCommonUi()
        {
            TabMissingIndexes.Visibility = Visibility.Visible;
            TabIndexFrag.Visibility = Visibility.Visible;
            SqlSlowQueriesContainerGrid.Visibility = Visibility.Visible;
            TabBlockingQueryPlan.Visibility = Visibility.Visible;
            TabWarnings.Visibility = Visibility.Visible;
            DataGridUnusedIndexes.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Setting ItemsSource to null first makes the grid rebind even when the same collection
        /// instance is passed again; the first row is then selected through
        /// UIHelper.SelectFirstGridRow with false passed through.
        /// </summary>
        private void BindDataGrid<T>(XamGrid grid, IEnumerable< T> list)
        {
            grid.ItemsSource = null;
            grid.ItemsSource = list;

            UIHelper.SelectFirstGridRow(grid, false);
        }

        /// <summary>
        /// Shows the active blocking session's estimated plan, in the pop-out window too when it is
        /// open, and its SQL. The plan control is cleared first, so a row with no plan does not
        /// keep the previous row's plan on screen.
        /// </summary>
        private void ShowBlockingQueryDetails()
        {
            if (DataGridBlockingSessions.ActiveItem == null) return;
            var row = (BlockerSummary)DataGridBlockingSessions.ActiveItem;
            BlockingEstPlanControl1.ClearPlan();
            if (!string.IsNullOrEmpty(row.EstPlan))
            {
                BlockingEstPlanControl1.LoadPlan(row.EstPlan);
                App.Mw.LoadEstPlanPopoutWindowIfVisible(row.EstPlan);
            }
            Helper.ShowQueryText(BlockingStatementText, row.Sql);

        }


        /// <summary>
        /// Loads and charts Query Store plan buckets for the active slow-query row. With
        /// refreshData false it redraws from the buckets already loaded, as the metric combo does.
        /// It shows the query text, builds one sorted date axis from all buckets, adds one line
        /// series per plan with zeros where that plan has no bucket, then selects the first
        /// bucket's plan and loads an execution plan. Nodes without a QueryStoreVm are skipped.
        /// </summary>
        private async Task ShowQueryBuckets(bool refreshData = true)
        {
            if (Vm.CurrentSelectedPerfTreeNode.QueryStoreVm == null) return;

            App.AddFeatureUse("PerfTuningShowQueryBuckets");

            Debug.WriteLine("ShowQueryBuckets 1");

            var sw = Stopwatch.StartNew();

            // Reset so the previous query's plan cannot stay selected or displayed while this one
            // loads.
            _selectedPlanId = null;
            _currentPlanText = "";

            EstPlanControl1.ClearPlan();

            var qsq = (QueryStoreQuery)DataGridTopResources.ActiveItem;
            if (qsq != null)
            {
                try
                {


                    // Stored for LoadSelectedEstimatedPlan, which needs QueryId and DbName when
                    // the plan combo changes.
                    _selectedQueryStoreQuery = qsq;
                    ShowQueryText(qsq.SqlText);
                    Debug.WriteLine("ShowQueryBuckets 2");

                    var t1 = DateTime.Now;
                    if (refreshData)
                    {
                        await Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.RefreshQueryPlanBuckets(qsq.QueryId, qsq.DbName);
                    }
                    Debug.WriteLine("ShowQueryBuckets 3");

                    // Plan ids are read before the range endpoints are added below, so those
                    // placeholder buckets, which set only BucketStart, add no entries to the
                    // combo.
                    var planIds = Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.ListAllQueriesPlanBuckets.Select(x => x.PlanId).Distinct()
                        .ToList();

                    SelectedPlanCombo.ItemsSource = planIds;


                    // The Query Store VM also holds the chosen date range; its start and end are
                    // cast to DateTimeOffset to compare with BucketStart.
                    var di = (IControllableDateRange)Vm.CurrentSelectedPerfTreeNode.QueryStoreVm;
                    var startOffeset = (DateTimeOffset)di.DtDtpStart;
                    var endOffeset = (DateTimeOffset)di.DtDtpEnd;

                    // When no bucket starts exactly at the range start, an empty bucket is added
                    // there, and the same for the end below, so the date axis spans the whole
                    // chosen range even if the query ran in only part of it.
                    if (Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.ListAllQueriesPlanBuckets.FirstOrDefault(o => o.BucketStart == startOffeset) == null)
                    {
                        Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.ListAllQueriesPlanBuckets.Add(
                            new QueryStoreQueryPlanBucket
                            {
                                BucketStart = startOffeset
                            });
                    }
                    if (Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.ListAllQueriesPlanBuckets.FirstOrDefault(o => o.BucketStart == endOffeset) == null)
                    {
                        Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.ListAllQueriesPlanBuckets.Add(
                            new QueryStoreQueryPlanBucket
                            {
                                BucketStart = endOffeset
                            });
                    }

                    // Distinct bucket start times across all plans form the shared x-axis; plan 5
                    // with buckets at 10:00 and 11:00 and plan 7 with 11:00 and 12:00 give 10:00,
                    // 11:00, 12:00.
                    var qsDates = Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.ListAllQueriesPlanBuckets.Select(x => x.BucketStartDt).Distinct()
                        .ToList();


                    //Force dates to all match
                    qsDates = qsDates.OrderBy(x => x).ToList();

                    // Axis entries carry a 0 value because only their dates matter; every series
                    // below walks the same dates in the same order, so all points line up.
                    var dateAxisVals = new List<KeyValuePair<DateTime, double>>();
                    foreach (var qsDate in qsDates)
                    {
                        dateAxisVals.Add(new KeyValuePair<DateTime, double>(qsDate, 0));
                    }

                    XmXAxisBuckets.ItemsSource = null;
                    XmXAxisBuckets.ItemsSource = dateAxisVals;

                    Debug.WriteLine("ShowQueryBuckets 4");

                    // The list holds at least the range start and end entries, so First and Last
                    // always find an element. A span under three days labels points with HH:mm,
                    // anything longer with MMM dd.
                    var range = dateAxisVals.Last().Key - dateAxisVals.First().Key;
                    var format = "{Date: MMM dd}";
                    if (range < TimeSpan.FromDays(3))
                    {
                        format = "{Date: HH:mm}";
                    }

                    XmXAxisBuckets.Label = format;


                    ChartBuckets.Series.Clear();

                    // One line series per plan. Each walks the shared dates and uses the chosen
                    // metric where the plan has a bucket at that time, else 0, so every series has
                    // exactly one point per axis date.
                    foreach (var planBuckets in Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.ListIndividualQueriesPlanBuckets)
                    {
                        var seriesVals = new List<KeyValuePair<DateTime, double>>();
                        // The title takes the PlanId of the last matching bucket; it keeps this
                        // initial 1 only when no bucket of the plan matched any axis date.
                        long planId = 1;

                        foreach (var time in qsDates)
                        {
                            var tmp = planBuckets.FirstOrDefault(o => o.BucketStartDt == time);
                            double val = 0;
                            if (tmp != null)
                            {
                                // QSGraphMetricType picks the plotted value: total duration,
                                // average duration or execution count.
                                if (Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.QSGraphMetricType == QSGraphMetricType.TotalMs)
                                {
                                    val = tmp.TotalDuration;
                                }
                                if (Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.QSGraphMetricType == QSGraphMetricType.AvgMs)
                                {
                                    val = tmp.AvgDuration;
                                }
                                if (Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.QSGraphMetricType == QSGraphMetricType.ExecutionCount)
                                {
                                    val = tmp.ExecutionCount;
                                }

                                planId = tmp.PlanId;
                            }

                            seriesVals.Add(new KeyValuePair<DateTime, double>(time, val));
                        }

                        var lineSeriesTotalDurationMs = new LineSeries();
                        lineSeriesTotalDurationMs.ValueMemberPath = "Value";
                        lineSeriesTotalDurationMs.XAxis = XmXAxisBuckets;
                        lineSeriesTotalDurationMs.YAxis = XmYAxisBuckets;
                        lineSeriesTotalDurationMs.ItemsSource = seriesVals;
                        // PlanSeries_MouseLeftButtonDown parses this "PlanID: " prefix back out,
                        // so the title format and that parser must change together.
                        lineSeriesTotalDurationMs.Title = "PlanID: " + planId;
                        lineSeriesTotalDurationMs.Legend = BucketsLegend;
                        // Clicking a line selects that plan, which loads its estimated plan
                        // through the combo.
                        lineSeriesTotalDurationMs.MouseLeftButtonDown += PlanSeries_MouseLeftButtonDown;
                        lineSeriesTotalDurationMs.Cursor = Cursors.Hand;

                        // The tooltip uses PlanToolTipTemplate from the chart's resources when
                        // present; the pathless binding hands the tooltip its own DataContext as
                        // content.
                        var itemTemplate = ChartBuckets.Resources["PlanToolTipTemplate"] as DataTemplate;
                        if (itemTemplate != null)
                        {
                            var tooltip = new ToolTip();
                            tooltip.ContentTemplate = itemTemplate;
                            tooltip.SetBinding(ContentProperty, new System.Windows.Data.Binding());
                            lineSeriesTotalDurationMs.ToolTip = tooltip;
                        }

                        ChartBuckets.Series.Add(lineSeriesTotalDurationMs);
                    }

                    //default to first plan select
                    var plan = Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.ListAllQueriesPlanBuckets.FirstOrDefault();
                    // SelectPlan sets the combo, whose SelectionChanged handler loads the plan for
                    // that id; the next call fetches a plan by query id alone, and that result is
                    // what this method shows.
                    if (plan != null)
                    {
                        SelectPlan(plan.PlanId);

                        _currentPlanText = await Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.GetExePlan(qsq.QueryId);
                    }
                    
                    Debug.WriteLine("ShowQueryBuckets 5");
                    Debug.WriteLine("plan got: " + _currentPlanText);

                    // An empty result leaves the plan control cleared from the start of the
                    // method.
                    if (!string.IsNullOrEmpty(_currentPlanText))
                    {
                        EstPlanControl1.LoadPlan(_currentPlanText);
                        App.Mw.LoadEstPlanPopoutWindowIfVisible(_currentPlanText);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only written to debug output, so the text and chart may be left
                    // partly updated.
                    Debug.WriteLine("Error updating t-sql: " + ex.Message);
                }
                Debug.WriteLine("complete up exe plan deets " + sw.Elapsed.TotalMilliseconds);
                Debug.WriteLine("ShowQueryBuckets done");
            }
        }

        /// <summary>
        /// Setting the combo raises SelectedPlanCombo_SelectionChanged, which loads the estimated
        /// plan when the new value is not null.
        /// </summary>
        private void SelectPlan(long? planId)
        {
            _selectedPlanId = planId;
            SelectedPlanCombo.SelectedValue = planId;
        }

        /// <summary>
        /// Recovers the plan id from the series title: "PlanID: 42" minus its 8-character prefix
        /// leaves "42", parsed to 42. Nothing happens when that plan is already selected.
        /// </summary>
        private void PlanSeries_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("QueryStorePlanSeriesMouseLeftButtonDown");

            var series = (LineSeries)sender;
            var id = series.Title.ToString();
            id = id.Substring(8, id.Length - 8);

            var newId = long.Parse(id);
            if (newId != _selectedPlanId)
            {
                SelectPlan(newId);
            }
        }

        private void SideTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every side-tab switch rebinds all panels from the current node.
            BindPerfControls();
        }



        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {

        }


        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // The copy handlers act on whichever grid raised the menu event and use
            // App.GridCopyType, which select-all or a cell click sets.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // The CSV and Excel exports differ only in the extension passed; both use PerfTuning
            // as the file name argument.
            UIHelper.CopyGridToCsvFile(sender,"PerfTuning", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "PerfTuning", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Stores what select-all chose, so later copy commands take the whole grid instead of
            // only the selected cells.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGridTopResources_KeyUp(object sender, KeyEventArgs e)
        {
            // A key press or click in the slow-query grid switches copying back to selected cells
            // and reloads the buckets for the row that is now active.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryBuckets();
        }

        private void DataGridTopResources_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryBuckets();
        }

        private void dataGridHealthchecks_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void dataGridServerHealthchecks_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void dataGridHealthchecks_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void dataGridHealthchecks_CellActivating(object sender, CellActivatingEventArgs e)
        {

        }

        private void dataGridHealthchecks_CellChanged(object sender, CellChangedEventArgs e)
        {

        }

        private void dataGrid_KeyUp(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// Runs when the details panel gets a new data context: the statement text and chart are
        /// reset and, unless the context is the manager VM itself, the new node becomes current,
        /// its panels rebind and the metric combo is set to that node's saved metric.
        /// </summary>
        private void GridNodeDetails_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Helper.ShowQueryText(StatementText, "Click above statement row");
            XmXAxisBuckets.ItemsSource = null;
            ChartBuckets.Series.Clear();

            if (e.NewValue is PerfTuningManagerVM) return;

            this.Vm.CurrentSelectedPerfTreeNode = (PerfTuningNodeVM)e.NewValue;

            BindPerfControls();
            SetGraphMetricCombo();
        }

        private async void DataGrid_Analyze_Click(object sender, EventArgs e)
        {
            // Analyze, Rebuild and Reorganize all go through DefragIndexesFromGrid, differing only
            // in the action type.
            await DefragIndexesFromGrid(DefragActionType.Analyze);
        }

        private async void DataGrid_Rebuild_Click(object sender, EventArgs e)
        {
            await DefragIndexesFromGrid(DefragActionType.Rebuild);
        }

        private async void DataGrid_Reorganize_Click(object sender, EventArgs e)
        {
            await DefragIndexesFromGrid(DefragActionType.Reorganize);
        }

        private async void DataGridFrag_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            await SelectFraggedIndex();
        }

        private async void DataGridFrag_KeyUp(object sender, KeyEventArgs e)
        {
            SelectFraggedIndex();
        }

        /// <summary>
        /// Looks up usage stats for the active fragmented index through the node bound to the
        /// grid's DataContext and shows them as a one-row list; a null result leaves the usage grid
        /// as it was.
        /// </summary>
        private async Task SelectFraggedIndex()
        {
            App.AddFeatureUse("PerfSelectFraggedIndex");

            if (DataGridFrag.ActiveItem == null) return;
            var node = (PerfTuningNodeVM)DataGridFrag.DataContext;
            var list = new List<IndexUsageStat>();
            var results = await node.SelectIndexUsage((FragmentIndex)DataGridFrag.ActiveItem);
            if (results == null) return;
            list.Add(results);
            DataGridTotalUsage.ItemsSource = list;
        }

        /// <summary>
        /// Collects every fragmented index whose row is selected or has any selected cell, without
        /// duplicates, and passes them with the chosen action to the node's ProcessIndexes. Needs
        /// an active row to start; errors are logged.
        /// </summary>
        async Task DefragIndexesFromGrid(DefragActionType defragType)
        {

            try
            {
                if (DataGridFrag.ActiveItem == null) return;
                App.AddFeatureUse("PerfDefragIndexesFromGrid");



                var toDefragList = new List<FragmentIndex>();
                foreach (var row in DataGridFrag.Rows)
                {
                    var fi = (FragmentIndex)row.Data;

                    //if all cells are selected it still wont select the row
                    foreach (var cell in row.Cells)
                    {
                        // A row is added once even when several of its cells are selected; the
                        // Contains checks keep the list free of duplicates.
                        if (cell.IsSelected)
                        {
                            if (!toDefragList.Contains(fi))
                            {
                                toDefragList.Add(fi);
                            }
                        }
                    }

                    if (row.IsSelected)
                    {
                        if (!toDefragList.Contains(fi))
                        {
                            toDefragList.Add(fi);
                        }
                    }


                }

                await Vm.CurrentSelectedPerfTreeNode.ProcessIndexes(toDefragList, defragType, true);

                Debug.WriteLine("****done defragging");

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // UIHelper decides from the element under the mouse whether the cursor turns into a
            // hand over a cell.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void DataGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Maps the combo's display text to a metric and a y-axis title, then redraws from the
        /// buckets already loaded, with refreshData false, so no new fetch runs. The text must
        /// match the combo items exactly; any other text leaves the metric as it was but still
        /// redraws.
        /// </summary>
        private async void GraphMetricCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Vm?.CurrentSelectedPerfTreeNode?.QueryStoreVm==null) return;

            var qsVm = Vm.CurrentSelectedPerfTreeNode.QueryStoreVm;
            var selection = ((ComboBoxItem)GraphMetricCombo.SelectedItem).Content.ToString();
            if (selection == "Total Ms")
            {
                qsVm.QSGraphMetricType = QSGraphMetricType.TotalMs;
                XmYAxisBuckets.Title = "Milliseconds";
            }

            if (selection == "Avg Ms")
            {
                qsVm.QSGraphMetricType = QSGraphMetricType.AvgMs;
                XmYAxisBuckets.Title = "Milliseconds";
            }

            if (selection == "Execution Count")
            {
                qsVm.QSGraphMetricType = QSGraphMetricType.ExecutionCount;
                XmYAxisBuckets.Title = "Executions";
            }

            await ShowQueryBuckets(false);
        }

        /// <summary>
        /// Inverse of GraphMetricCombo_SelectionChanged: selects the combo item matching the node's
        /// stored metric; when that changes the selection, the combo's SelectionChanged handler
        /// redraws the chart.
        /// </summary>
        private void SetGraphMetricCombo()
        {
            if (Vm?.CurrentSelectedPerfTreeNode?.QueryStoreVm == null) return;

            var qsVm = Vm.CurrentSelectedPerfTreeNode.QueryStoreVm;

            if (qsVm.QSGraphMetricType == QSGraphMetricType.TotalMs)
            {
                MetricOptionTotal.IsSelected = true;
            }

            if (qsVm.QSGraphMetricType == QSGraphMetricType.AvgMs)
            {
                MetricOptionAvg.IsSelected = true;
            }

            if (qsVm.QSGraphMetricType == QSGraphMetricType.ExecutionCount)
            {
                MetricOptionCount.IsSelected = true;
            }
        }

        private void SelectedPlanCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as when the combo's items are replaced, is ignored.
            if (SelectedPlanCombo.SelectedValue != null)
            {
                _selectedPlanId = (long?)SelectedPlanCombo.SelectedValue;
                LoadSelectedEstimatedPlan();
            }
        }

        /// <summary>
        /// Fetches the estimated plan for the stored query and plan id and shows it in the plan
        /// control, and in the pop-out window when it is open, if the result is not empty. Depends
        /// on _selectedQueryStoreQuery having been set by ShowQueryBuckets; errors are logged.
        /// </summary>
        private async void LoadSelectedEstimatedPlan()
        {
            if (!_selectedPlanId.HasValue)
            {
                Debug.WriteLine("how?");
                return;
            }

            try
            {
                _currentPlanText = await Vm.CurrentSelectedPerfTreeNode.QueryStoreVm.GetExePlan(_selectedQueryStoreQuery.QueryId, _selectedPlanId, _selectedQueryStoreQuery.DbName);
                if (!string.IsNullOrEmpty(_currentPlanText))
                {
                    EstPlanControl1.LoadPlan(_currentPlanText);
                    App.Mw.LoadEstPlanPopoutWindowIfVisible(_currentPlanText);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Points the fragmentation grid at the node's list before the refresh, clears the usage
        /// detail grid, waits for RefreshFrag and then rebinds every panel.
        /// </summary>
        private async void StartFrag_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("PerfStartFrag");

            DataGridFrag.ItemsSource = Vm.CurrentSelectedPerfTreeNode.TopFragmentedIndexes;
            DataGridTotalUsage.ItemsSource = null;
            await Vm.CurrentSelectedPerfTreeNode.RefreshFrag();

            BindPerfControls();
        }

        private void StopFrag_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("PerfStopFrag");

            // Asks the current node to cancel the fragmentation scan started by StartFrag_Click.
            Vm.CurrentSelectedPerfTreeNode.CancelFrag();
        }

        private void DataGridUnusedIndexes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectUnusedIndex();
        }

        private void DataGridUnusedIndexes_KeyUp(object sender, KeyEventArgs e)
        {
            SelectUnusedIndex();
        }

        /// <summary>
        /// Loads the indexes related to the active unused index through the node in the grid's
        /// DataContext and shows them in the side grid.
        /// </summary>
        private async void SelectUnusedIndex()
        {
            App.AddFeatureUse("PerfSelectUnusedIndex");
            if (DataGridUnusedIndexes.ActiveItem == null) return;
            var node = (PerfTuningNodeVM)DataGridUnusedIndexes.DataContext;
            var grid = DataGridUnusedIndexOtherIndexes;
            var results = await node.SelectUnusedIndex((IndexUnused)DataGridUnusedIndexes.ActiveItem);
            grid.ItemsSource = results;
        }

        /// <summary>
        /// Loads the indexes related to the active missing index through the grid's DataContext,
        /// cast to PerfTuningSqlServerNodeVM, and shows them in the side grid.
        /// </summary>
        private async Task SelectMissingIndex()
        {
            App.AddFeatureUse("PerfSelectMissingIndex");

            if (DataGridMissingIndexes.ActiveItem == null) return;
            var node = (PerfTuningSqlServerNodeVM)DataGridMissingIndexes.DataContext;
            var grid = DataGridMissingIndexOtherIndexes;
            var results = await node.SelectMissingIndex((IndexMissing)DataGridMissingIndexes.ActiveItem);
            grid.ItemsSource = results;
        }

        private void dataGridDeadlocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BindSelectedDeadlock();
        }

        private void dataGridDeadlocks_KeyUp(object sender, KeyEventArgs e)
        {
            BindSelectedDeadlock();
        }

        private void dataGridBlockingSessions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowBlockingQueryDetails();
        }

        private void dataGridBlockingSessions_KeyDown(object sender, KeyEventArgs e)
        {
            ShowBlockingQueryDetails();
        }

        private void DataGridBlockingSessions_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void BlockingAutoFormatSqlCheck_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        private void BlockingAutoFormatSqlCheck_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void BlockingFormat_Click(object sender, EventArgs e)
        {

        }

        private void BlockingLineNumbers_Click(object sender, EventArgs e)
        {

        }

        private void WebControlXml_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {

        }

        /// <summary>
        /// Shows the active deadlock's graph as raw text, then as rendered XML in the web control.
        /// </summary>
        private void BindSelectedDeadlock()
        {
            UpdateDeadlockTextBox(DeadlockText, DataGridDeadlocks);
            LoadDeadlockXml();
        }

        /// <summary>
        /// Parses the graph twice: into an XmlDocument with XmlResolver set to null, so no external
        /// resources are resolved, and into an XDocument whose text is turned into HTML, written to
        /// a file and opened in WebControlXml. Parse errors go to debug output and the previous
        /// page stays.
        /// </summary>
        void LoadDeadlockXml()
        {
            if (DataGridDeadlocks.ActiveItem == null) return;
            var deadlock = (Deadlock)DataGridDeadlocks.ActiveItem;
            var xmlDoc = new XmlDocument { XmlResolver = null };
            if (deadlock != null)
            {
                try
                {
                    xmlDoc.LoadXml(deadlock.Graph);
                    var doc = XDocument.Parse(deadlock.Graph);

                    
                    WebControlXml.Source = new Uri(Helper.WriteHtmlFile("deadlock-xml", ExePlanHelper.BuildDeadlockXmlHtml(doc.ToString())));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Puts the raw graph XML of the grid's active deadlock into the given text box.
        /// </summary>
        void UpdateDeadlockTextBox(TextBox sqlTb, XamGrid dg)
        {
            if (dg.ActiveItem == null) return;

            App.AddFeatureUse("HistDeadlStmtShow");

            var deadlock = (Deadlock)dg.ActiveItem;
            if (deadlock != null)
            {
                sqlTb.Text = deadlock.Graph;
            }
        }

        private void DataGridResourcePressure_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateResourcePressureTextBox();
        }

        /// <summary>
        /// Resource-pressure rows are string key/value pairs; the value is the description shown
        /// under the grid.
        /// </summary>
        private void UpdateResourcePressureTextBox()
        {
            if (DataGridResourcePressure.ActiveItem == null) return;

            var row = (KeyValuePair<string, string>)DataGridResourcePressure.ActiveItem;
            ResourcePressDescriptionText.Text = row.Value;
        }

        private void DataGridResourcePressure_KeyDown(object sender, KeyEventArgs e)
        {
            UpdateResourcePressureTextBox();
        }

        private void DataGridHealthchecks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateGeneralWarningTextBox();
        }

        private void DataGridHealthchecks_KeyDown(object sender, KeyEventArgs e)
        {
            UpdateGeneralWarningTextBox();
        }

        /// <summary>
        /// Health-check rows are either HealthCheck objects, shown as comment, description and
        /// details on separate lines, or string key/value pairs, shown by their value.
        /// </summary>
        private void UpdateGeneralWarningTextBox()
        {
            if (DataGridHealthchecks.ActiveItem == null) return;

            if (DataGridHealthchecks.ActiveItem is HealthCheck)
            {
                var row = (HealthCheck)DataGridHealthchecks.ActiveItem;
                HealthchecksDescriptionText.Text = row.Comment + "\n" + row.Description + "\n" + row.Details;
            }
            else
            {
                var row = (KeyValuePair<string, string>)DataGridHealthchecks.ActiveItem;
                HealthchecksDescriptionText.Text = row.Value;
            }
        }

        private void DataGridSummary_CellClicked(object sender, CellClickedEventArgs e)
        {
            ShowSuggestionUi();
        }

        private void DataGridSummary_KeyUp(object sender, KeyEventArgs e)
        {
            ShowSuggestionUi();
        }

        /// <summary>
        /// Jumps to the tab matching the suggestion's Type string; a Type not listed leaves the
        /// selected tab unchanged, so these strings must match the values the node produces
        /// exactly.
        /// </summary>
        private void ShowSuggestionUi()
        {
            App.AddFeatureUse("PerfShowSuggestionUi");

            if (DataGridSummary.ActiveItem == null) return;

            var item = (TuningSuggestion)DataGridSummary.ActiveItem;

            switch (item.Type)
            {
                case "Query":
                    TabSlowQueries.IsSelected = true;
                    break;
                case "Blocking Query":
                    TabBlockers.IsSelected = true;
                    break;
                case "Missing Index":
                    TabMissingIndexes.IsSelected = true;
                    break;
                case "Unused Index":
                    TabUnusedIndexes.IsSelected = true;
                    break;
                case "Deadlock":
                    TabDeadlocks.IsSelected = true;
                    break;
                case "Resource Pressure":
                    TabResourcePressure.IsSelected = true;
                    break;
                case "Health Check":
                    TabWarnings.IsSelected = true;
                    break;
            }
        }



    



        private void DataGridMissingIndexes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click or key press in the missing-index grid reloads the related indexes for the
            // active row.
            SelectMissingIndex();
        }

        private void DataGridMissingIndexes_KeyUp(object sender, KeyEventArgs e)
        {
            SelectMissingIndex();
        }

        private void NodeDataGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }


        private void dataGridMySqlDeadlocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BindMySqlDeadlock();
        }

        private void dataGridMySqlDeadlocks_KeyUp(object sender, KeyEventArgs e)
        {
            BindMySqlDeadlock();
        }

        /// <summary>
        /// Shows the active MySQL deadlock's info text; a null active item leaves the text as it
        /// was, and any error is logged.
        /// </summary>
        void BindMySqlDeadlock()
        {
            try
            {
                var deadLk = (MySqlDeadlock)dataGridMySqlDeadlocks.ActiveItem;

                if (deadLk != null)
                {
                    MySqlDeadlockText.Text = deadLk.DeadlockInfo;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void DataGridMySqlSessions_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void dataGridMySqlSessions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowMySqlQueryDetails();
        }

        /// <summary>
        /// Clears the MySQL statement box first, so a missing row leaves it empty, then shows the
        /// active slow query's text.
        /// </summary>
        async Task ShowMySqlQueryDetails()
        {
            Helper.ShowQueryText(MySqlStatementText, "");
            var rec = (MySqlStatementAnalysis)dataGridMySqlSessions.ActiveItem;
            if (rec != null)
            {
                try
                {
                    Helper.ShowQueryText(MySqlStatementText, rec.query);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Error updating sql: " + ex.Message);
                }
            }
        }

        private void dataGridMySqlSessions_KeyDown(object sender, KeyEventArgs e)
        {
            ShowMySqlQueryDetails();
        }

        /// <summary>
        /// Opens the index window on its Unused tab for the clicked database. Works only for SQL
        /// Server nodes, skips any database whose name contains DEBUG in any case, and expands the
        /// server, its database summary and the database in the tree before switching dashboards.
        /// </summary>
        private void DataGridUnusedIndexCounts_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DataGridUnusedIndexCounts.ActiveItem == null) return;
            try
            {
                if (!(Vm.CurrentSelectedPerfTreeNode is PerfTuningSqlServerNodeVM)) return;
                var sqlServer = Vm.CurrentSelectedPerfTreeNode as PerfTuningSqlServerNodeVM;
                App.AddFeatureUse("PerfSelectUnusedIndexCounts");

                var row = (KeyValuePair<string, int>)DataGridUnusedIndexCounts.ActiveItem;
                var dbName = row.Key;
                // A name like "MyDebugDb" upper-cases to "MYDEBUGDB", contains DEBUG and is
                // skipped.
                if (dbName.ToUpper().Contains("DEBUG")) return;

                var sqlDb = Helper.GetSqlDbVmFromSqlServerVm(sqlServer.SqlServerVm, dbName);

                
                sqlServer.SqlServerVm.IsExpanded = true;
                sqlServer.SqlServerVm.SqlDbSummaryVm.IsExpanded = true;
                sqlDb.IsExpanded = true;

                App.Mw.ShowSqlDbIndexes(sqlDb, IndexWindowTab.Unused);
                App.Mw.HideDashboards(App.Mw.Indexes1);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Records the feature use only when the current node is a SQL Server node; errors are
        /// logged.
        /// </summary>
        private void DataGridMissingIndexCounts_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!(Vm.CurrentSelectedPerfTreeNode is PerfTuningSqlServerNodeVM)) return;
                var sqlServer = Vm.CurrentSelectedPerfTreeNode as PerfTuningSqlServerNodeVM;

                App.AddFeatureUse("PerfSelectMissingIndexCounts");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }


    }
}
