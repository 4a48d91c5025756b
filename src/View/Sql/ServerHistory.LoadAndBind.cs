/*
 * Loads a stretch of an instance's logged history into this view's charts and grids, and
 * optionally a second stretch as a baseline beside it. LoadLogDbAsync clears every chart and any
 * baseline, then fills the shared _vm from the service or the local log files. It records what was
 * asked in LoadedDataParams, binds with BindData, and then shows RequestedHistoryTab. BindData
 * picks the SQL Server, MySQL or PostgreSQL branch from what _vm holds. LoadComparison fills a
 * separate view model that takes the instance type of the loaded data. RemoveGraphData and
 * SetTimeAxisLabels act on the charts as whole controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Charts;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel;

namespace quateRo.View.Sql
{
    /// <summary>
    /// The view's state and the loading of a history range (and of a baseline to compare with)
    /// into the charts and grids.
    /// </summary>
    public partial class ServerHistory
    {
        /// <summary>
        /// What a history load asked for, and the view model that holds the result.
        /// </summary>
        public class HistoryDataParams
        {
            public string InstanceName { get; set; }
            public InstanceType InstanceType { get; set; }
            /// <summary>
            /// Holds the caller's list itself. Null StartTime and EndTime leave these log days
            /// un-narrowed.
            /// </summary>
            public List<int> Dates { get; set; }
            public DateTime? StartTime { get; set; }
            public DateTime? EndTime { get; set; }
            /// <summary>
            /// For a main load this is the view's own _vm; for a baseline it is the separate view
            /// model that LoadComparison built.
            /// </summary>
            public ServerHistoryVM VM { get; set; }
        }

        /// <summary>
        /// One point of the stacked buffer pages chart (its fragments read these member names).
        /// </summary>
        public class BufferPagesPoint
        {
            /// <summary>
            /// The time the free pages were logged; the other three parts are matched to it by
            /// exact time.
            /// </summary>
            public DateTime Key { get; set; }
            public double Database { get; set; }
            public double Free { get; set; }
            public double Stolen { get; set; }
            public double Reserved { get; set; }
        }

        /// <summary>
        /// Filled by both history loads and read by every bind. BindData returns at once while it
        /// is null, but LoadLogDbAsync calls it without a check, so it must be set before a load.
        /// </summary>
        private ServerHistoryVM _vm;
        /// <summary>
        /// Rebuilt from the SQL Server alerts on each bind; AlertsGrid shows this collection.
        /// </summary>
        private ObservableCollection<Alert> _alerts;
        private string _instance;
        private TabItem _selectedTabItem;
        private DateTime _chartPositionDateTime;
        private DateTime _exePlansLookupSampleTime;
        private List<KeyValuePair<DateTime, float>> _listDiskReadsSec = new List<KeyValuePair<DateTime, float>>();
        private bool _persistedLayoutLoaded;

        /// <summary>
        /// Every main load disposes and clears it, so no baseline outlives a change of range or
        /// instance.
        /// </summary>
        public ServerHistoryVM BaselineVm { get; set; }
        public string CurrentlyLoadedInstance { get; set; }
        /// <summary>
        /// Set only after a fetch completes. LoadComparison takes its InstanceType so a baseline is
        /// read as the same kind of server.
        /// </summary>
        public HistoryDataParams LoadedDataParams { get; set; }
        /// <summary>
        /// Cleared by each main load and set by LoadComparison only when the baseline has SQL
        /// Server data.
        /// </summary>
        public HistoryDataParams LoadedBaselineDataParams { get; set; }
        public List<Session> SampleSessionsList { get; set; }
        public List<KeyValuePair<DateTime, double>> TotalBufferList { get; set; }

        /// <summary>
        /// The tab shown once the next load has bound its data.
        /// </summary>
        public HistoryTab RequestedHistoryTab { get; set; }

        public ServerHistory()
        {
            InitializeComponent();
            // The dashboard tab counts as selected until the user or SelectRequestedTab picks
            // another.
            _selectedTabItem = tabDashboard;
            // Detaches the controls when the view leaves the tree, so the charts stop holding the
            // view model's lists.
            Unloaded += (s, e) => UnbindAllControls();
        }

        /// <summary>
        /// Reads the history of an instance for the given log days (narrowed to start..end when
        /// given) from the service when connected, else from the local log files, and shows it.
        /// </summary>
        public async Task LoadLogDbAsync(string name, InstanceType type, List<int> days, DateTime? start,
            DateTime? end, DateTime? alertTime)
        {
            App.AddFeatureUse("HistLoad");
            // Clears the old series first, baseline ones included, so no data from the previous
            // range stays drawn beside the new load.
            RemoveGraphData();
            BaselineVm?.Dispose();
            BaselineVm = null;
            LoadedBaselineDataParams = null;

            // The source is chosen at call time, so the same view reads from the service or the
            // files as the connection state changes.
            if (App.IsConnectedToPriteZaService)
                await _vm.GetHistoryFromService(name, type, days, start, end, alertTime);
            else
                await _vm.GetHistoryFromLocal(name, type, days, start, end, alertTime);

            // These are set only after the fetch returns. If it throws, the exception reaches the
            // caller, the old names and params stay, and nothing is bound.
            _instance = name;
            CurrentlyLoadedInstance = name;
            LoadedDataParams = new HistoryDataParams
            {
                InstanceName = name,
                InstanceType = type,
                Dates = days,
                StartTime = start,
                EndTime = end,
                VM = _vm
            };

            // Binding comes before tab selection so the requested tab opens on the new data.
            BindData();
            SelectRequestedTab();
        }

        /// <summary>
        /// Reads a second range of the same kind into its own view model and draws it as the
        /// baseline series beside the loaded data.
        /// </summary>
        public async Task LoadComparison(string instance, List<int> days, DateTime? start, DateTime? end)
        {
            App.AddFeatureUse("HistLoadComparison");
            // The busy indicator belongs to the main view model, since the baseline has no view of
            // its own.
            if (_vm != null) _vm.DisplayBusyIndicator = true;
            try
            {
                // The old baseline is dropped before the fetch, so a failed or empty comparison
                // leaves none shown.
                BaselineVm?.Dispose();
                BaselineVm = null;
                // Takes the type of the loaded data; with nothing loaded, the type is derived from
                // the instance name.
                var type = LoadedDataParams?.InstanceType ?? priteZaCommon.Helper.GetInstanceTypeFromInstanceName(instance);
                // A view model of its own keeps the main data in _vm untouched by the comparison.
                var baselineVm = new ServerHistoryVM();
                if (App.IsConnectedToPriteZaService)
                    await baselineVm.GetHistoryFromService(instance, type, days, start, end);
                else
                    await baselineVm.GetHistoryFromLocal(instance, type, days, start, end);

                // Only SQL Server history can be compared. BindData treats a null SqlHistoryData
                // as MySQL or PostgreSQL data, so such a baseline is disposed here.
                if (baselineVm.SqlHistoryData == null)
                {
                    _logger.Info("No SQL Server history to compare for " + instance);
                    baselineVm.Dispose();
                    return;
                }

                LoadedBaselineDataParams = new HistoryDataParams
                {
                    InstanceName = instance,
                    InstanceType = type,
                    Dates = days,
                    StartTime = start,
                    EndTime = end,
                    VM = baselineVm
                };
                // Runs only after a baseline with SQL Server data has been stored in
                // LoadedBaselineDataParams.
                UpdateComparisonCollections();
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so the caller's await always completes
                // normally.
                _logger.Error(ex);
            }
            finally
            {
                // Runs on every path, the early return included, so the indicator never stays on.
                if (_vm != null) _vm.DisplayBusyIndicator = false;
            }
        }

        /// <summary>
        /// Binds the loaded history (SQL Server/Azure, MySQL or PostgreSQL) to the charts and grids.
        /// </summary>
        private void BindData()
        {
            if (_vm == null) return;
            try
            {
                // A non-null SqlHistoryData marks SQL Server or Azure. Otherwise the runtime type
                // of HistoryData decides. If neither matches, both flags stay false: the SQL
                // Server grids show and the PostgreSQL tab hides.
                var sql = _vm.SqlHistoryData;
                var isMySql = sql == null && _vm.HistoryData is priteZaCommon.DTO.MySql.MySqlHistory;
                var isPg = sql == null && _vm.HistoryData is priteZaCommon.DTO.Pg.PgHistory;

                // Each pair swaps a SQL Server grid for its MySQL twin; PostgreSQL keeps the SQL
                // Server grids visible and adds its own tab.
                dataGridSqlRequests.Visibility = isMySql ? Visibility.Collapsed : Visibility.Visible;
                dataGridMySqlSessions.Visibility = isMySql ? Visibility.Visible : Visibility.Collapsed;
                dataGridBlockingSql.Visibility = isMySql ? Visibility.Collapsed : Visibility.Visible;
                dataGridBlockingMySqlSessions.Visibility = isMySql ? Visibility.Visible : Visibility.Collapsed;
                dataGridDeadlocks.Visibility = isMySql ? Visibility.Collapsed : Visibility.Visible;
                dataGridMySqlDeadlocks.Visibility = isMySql ? Visibility.Visible : Visibility.Collapsed;
                EstPlanControl1.Visibility = isMySql ? Visibility.Collapsed : Visibility.Visible;
                MySqlEstPlanControl1.Visibility = isMySql ? Visibility.Visible : Visibility.Collapsed;
                tabPgActive.Visibility = isPg ? Visibility.Visible : Visibility.Collapsed;

                // The all-connections chart is bound for every kind of server that has history.
                if (_vm.HistoryData != null)
                {
                    XmXAxisConnections.ItemsSource = _vm.HistoryData.ListAllConnections;
                    SeriesAllConns.ItemsSource = _vm.HistoryData.ListAllConnections;
                }

                if (sql != null) BindSqlData(sql);

                if (isMySql)
                {
                    var my = _vm.MySqlHistoryData;
                    dataGridMySqlSessions.ItemsSource = my.ActiveQueriesList;
                    dataGridBlockingMySqlSessions.ItemsSource = my.BlockingQueriesList;
                    dataGridMySqlDeadlocks.ItemsSource = my.DeadlockList;
                }

                if (isPg)
                {
                    // Fills DisplayedQueriesList with all sessions, so it must run before the grid
                    // reads that list.
                    _vm.PgHistoryData.DisplayAllSessions();
                    dataGridPgActives.ItemsSource = _vm.PgHistoryData.DisplayedQueriesList;
                    UpdatePgSessionLabels();
                }

                tabBlocking.Header = _vm.BlockingSqlTabHeader;
                UpdateChartTicks();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Each time axis gets the same list as its first series, so the axis categories are
        /// exactly that series' logged times.
        /// </summary>
        private void BindSqlData(SqlServerHistory sql)
        {
            // Server tab
            SeriesActiveConns.ItemsSource = sql.ListActiveConnections;
            SeriesBlockedConns.ItemsSource = sql.ListBlockedConnections;
            SeriesBlockingConns.ItemsSource = sql.ListBlockingConnections;

            XmXAxisCpu.ItemsSource = sql.ListCpu;
            SeriesCpu.ItemsSource = sql.ListCpu;

            XmXAxisRB.ItemsSource = sql.ListSqlCpuPc;
            SeriesRingBufferSql.ItemsSource = sql.ListSqlCpuPc;
            SeriesRingBufferNonSql.ItemsSource = sql.ListNonSqlCpuPc;

            XmXAxisTrans.ItemsSource = sql.ListTransactionsSec;
            SeriesTransSec.ItemsSource = sql.ListTransactionsSec;

            XmXAxisDiskIo.ItemsSource = sql.ListReads;
            SeriesIoReads.ItemsSource = sql.ListReads;
            SeriesIoWrites.ItemsSource = sql.ListWrites;

            XmXAxisBA.ItemsSource = sql.ListBufferPageLookupsSec;
            SeriesBufferPageLookups.ItemsSource = sql.ListBufferPageLookupsSec;
            SeriesBufferLazyWrites.ItemsSource = sql.ListBufferLazyWritesSec;
            SeriesBufferReadaheadPages.ItemsSource = sql.ListBufferReadaheadPagesSec;

            XmXAxisComps.ItemsSource = sql.ListBatchRequests;
            SeriesBatchRequests.ItemsSource = sql.ListBatchRequests;
            SeriesCompilations.ItemsSource = sql.ListSqlCompilations;
            SeriesReCompilations.ItemsSource = sql.ListSqlReCompilations;

            // Log used is the used MB less the free MB logged at the same time.
            var logUsed = new List<KeyValuePair<DateTime, double>>();
            // For example, free 200 at 10:00 and used 500 at 10:00 give 300. A free time missing
            // from the used list yields a default pair whose Key is DateTime.MinValue, so the Key
            // test skips it.
            foreach (var free in sql.ListTempDbLogFreeMb)
            {
                var total = sql.ListTempDbLogUsedMb.FirstOrDefault(x => x.Key == free.Key);
                if (total.Key == free.Key)
                    logUsed.Add(new KeyValuePair<DateTime, double>(free.Key, total.Value - free.Value));
            }

            // The temp db chart's categories follow the free list's times, the same times the
            // derived used series has.
            XmXAxisTemp.ItemsSource = sql.ListTempDbLogFreeMb;
            SeriesTempDbLogTotal.ItemsSource = sql.ListTempDbLogUsedMb;
            SeriesTempDbLogUsed.ItemsSource = logUsed;

            XmXAxisNetworkIo.ItemsSource = sql.ListPacketsReceived;
            SeriesNetworkReceived.ItemsSource = sql.ListPacketsReceived;
            SeriesNetworkSent.ItemsSource = sql.ListPacketsSent;
            SeriesNetworkErrors.ItemsSource = sql.ListPacketErrors;

            XmXAxisIA.ItemsSource = sql.ListIndexLookups;
            SeriesIndexLookups.ItemsSource = sql.ListIndexLookups;
            SeriesIndexScans.ItemsSource = sql.ListIndexScans;
            SeriesIndexSeeks.ItemsSource = sql.ListIndexSeeks;
            SeriesIndexUpdates.ItemsSource = sql.ListIndexUpdates;

            XmXAxisHR.ItemsSource = sql.ListBufferCacheHitRatio;
            SeriesBufferRatio.ItemsSource = sql.ListBufferCacheHitRatio;
            SeriesPlanRatio.ItemsSource = sql.ListPlanCacheHitRatio;

            // One stacked point per time of the free pages list; a part not logged then adds 0.
            var bufferPages = sql.ListBufferFreePages.Select(x => new BufferPagesPoint
            {
                Key = x.Key,
                Free = x.Value,
                Database = ValueAt(sql.ListBufferDatabasePages, x.Key),
                Stolen = ValueAt(sql.ListBufferStolenPages, x.Key),
                Reserved = ValueAt(sql.ListBufferReservedPages, x.Key)
            }).ToList();
            // Axis and series share one list of points, each holding all four parts for a stacked
            // column.
            XmXAxisBP.ItemsSource = bufferPages;
            SeriesBufferPages.ItemsSource = bufferPages;

            XmXAxisOS.ItemsSource = sql.ListOsAvailableMb;
            SeriesOsAvailableMb.ItemsSource = sql.ListOsAvailableMb;

            XmXAxisDM.ItemsSource = sql.ListBulkCopyThroughputSec;
            SeriesBulkCopyThroughput.ItemsSource = sql.ListBulkCopyThroughputSec;
            SeriesBackupRestoreThroughput.ItemsSource = sql.ListBackupRestoreThroughputSec;
            SeriesShrinkDataMovementMB.ItemsSource = sql.ListShrinkDataMovementBytesSec;

            XmXAxisDL.ItemsSource = sql.ListDeadLocksSec;
            SeriesDeadLocks.ItemsSource = sql.ListDeadLocksSec;

            XmXAxisMb.ItemsSource = sql.ListPhysicalMemoryInUseMb;
            SeriesPhysicalMemInUse.ItemsSource = sql.ListPhysicalMemoryInUseMb;

            // Active SQL: one row per logged minute, with the sessions active and blocked then.
            XmXAxisActiveSql.ItemsSource = sql.ListActiveConnections;
            SeriesActiveSql.ItemsSource = sql.ListActiveConnections;
            // Example: three active rows and one blocking row logged at 10:01 give a row of 3
            // active and 1 blocked. A time with blocking rows but no active rows gets no row.
            dataGridActiveSqlMinutes.ItemsSource = sql.ActiveQueriesList
                .GroupBy(x => x.Time)
                .OrderBy(x => x.Key)
                .Select(x => new SessionMinuteSummary
                {
                    Time = x.Key,
                    ActiveSessions = x.Count(),
                    BlockedSessions = sql.BlockingQueriesList.Count(b => b.Time == x.Key)
                }).ToList();
            // The request grid keeps no rows from a previous load; the per-minute summary grid
            // shows this data instead.
            dataGridSqlRequests.ItemsSource = null;

            // Blocking SQL
            XmXAxisBlockingSql.ItemsSource = sql.ListBlockingConnections;
            SeriesBlockingSql.ItemsSource = sql.ListBlockingConnections;
            dataGridBlockingSql.ItemsSource = sql.BlockingQueriesList;

            // Waits
            var waits = sql.WaitsList.Select(x => new KeyValuePair<DateTime, double>(x.Time, x.TotalWaits)).ToList();
            XmXAxisWaits.ItemsSource = waits;
            SeriesWaits.ItemsSource = waits;
            dataGridWaits.ItemsSource = sql.WaitsList;

            // Memory
            BindLine(XmXAxisMemUse, SeriesMemUse, sql.ListInstanceTargetMb);
            BindLine(XmXAxisInstance, SeriesInstance, sql.ListInstanceTotalMb);
            BindLine(XmXAxisBufferPagesMem, SeriesBufferPagesMem, sql.ListBufferDatabasePages);
            BindLine(XmXAxisPlanCache, SeriesPlanCache, sql.ListPlanCacheMb);
            BindLine(XmXAxisGrants, SeriesGrants, sql.ListMemoryGrantsOutstanding);
            BindLine(XmXAxisWorkspaceMb, SeriesWorkspaceMb, sql.ListGrantedMemMb);
            BindLine(XmXAxisBufferActivityMem, SeriesBufferActivityMem, sql.ListBufferPageLookupsSec);
            BindLine(XmXAxisBufferPhysicalIo, SeriesBufferPhysicalIo, sql.ListBufferPagePhysicalReadsSec);
            BindLine(XmXAxisPle, SeriesPle, sql.ListBufferPageLifeExpectancy);
            BindLine(XmXAxisFreeListStallsSec, SeriesFreeListStallsSec, sql.ListFreeListStallsSec);

            // Deadlocks, files, drives
            dataGridDeadlocks.ItemsSource = sql.DeadlocksGraphList;
            dataGridFileSizes.ItemsSource = sql.LoggedFilesList;
            // Drive summaries come from the view model, not the SQL Server history; the drive
            // files grid starts empty.
            dataGridDrives.ItemsSource = _vm.ListDriveSummary;
            dataGridDriveFiles.ItemsSource = null;

            // Community averages: flat lines at the averages of other servers, shown when chosen.
            // Hidden ones get an empty list, which leaves the chart's Y range to its own data.
            BindCommunity(SeriesAllConnsCommunity, _vm.CommunitySessionsList);
            BindCommunity(SeriesActiveConnsCommunity, _vm.CommunityRequestsList);
            BindCommunity(SeriesBlockedConnsCommunity, _vm.CommunityBlockedList);
            BindCommunity(SeriesBlockingConnsCommunity, _vm.CommunityBlockingList);
            BindCommunity(SeriesCpuCommunity, _vm.CommunityCpuMsList);
            BindCommunity(SeriesRingBufferSqlCommunity, _vm.CommunityCpuPcSqlList);
            BindCommunity(SeriesRingBufferTotalCommunity, _vm.CommunityCpuPcTotalList);
            BindCommunity(SeriesTransSecCommunity, _vm.CommunityTransSecList);
            BindCommunity(SeriesIoReadsCommunity, _vm.CommunityDiskReadsList);
            BindCommunity(SeriesIoWritesCommunity, _vm.CommunityDiskWritesList);
            BindCommunity(SeriesBufferPageLookupsCommunity, _vm.CommunityBufferLookupsList);
            BindCommunity(SeriesBufferLazyWritesCommunity, _vm.CommunityBufferWritesList);
            BindCommunity(SeriesBufferReadaheadPagesCommunity, _vm.CommunityBufferReadAheadList);
            BindCommunity(SeriesBatchRequestsCommunity, _vm.CommunityBatchesList);
            BindCommunity(SeriesCompilationsCommunity, _vm.CommunityCompilationsList);
            BindCommunity(SeriesReCompilationsCommunity, _vm.CommunityReCompilationsList);
            BindCommunity(SeriesTempDbLogTotalCommunity, _vm.CommunityTempDbSizeList);
            BindCommunity(SeriesTempDbLogUsedCommunity, _vm.CommunityTempDbUsedList);
            BindCommunity(SeriesNetworkReceivedCommunity, _vm.CommunityNetworkReceivedList);
            BindCommunity(SeriesNetworkSentCommunity, _vm.CommunityNetworkSentList);
            BindCommunity(SeriesIndexLookupsCommunity, _vm.CommunityIndexLookupsList);
            BindCommunity(SeriesIndexScansCommunity, _vm.CommunityIndexScansList);
            BindCommunity(SeriesIndexSeeksCommunity, _vm.CommunityIndexSeeksList);
            BindCommunity(SeriesIndexUpdatesCommunity, _vm.CommunityIndexUpdatesList);
            BindCommunity(SeriesBufferRatioCommunity, _vm.CommunityBufferRatioList);
            BindCommunity(SeriesPlanRatioCommunity, _vm.CommunityPlanRatioList);
            BindCommunity(SeriesBulkCopyThroughputCommunity, _vm.CommunityBulkInsertList);
            BindCommunity(SeriesBackupRestoreThroughputCommunity, _vm.CommunityBackupList);
            BindCommunity(SeriesPhysicalMemInUseCommunity, _vm.CommunityPhysicalMbUsedList);

            // Alerts raised in the range, also counted per hour for the chart.
            _alerts = new ObservableCollection<Alert>(sql.AlertsList ?? new List<Alert>());
            AlertsGrid.ItemsSource = _alerts;
            tabAlerts.Header = "Alerts (" + _alerts.Count + ")";
            // Passes a copy of the alerts, so the bucket count never enumerates the bound
            // collection.
            Helper.UpdateHourlyAlertCountBuckets(_alerts.ToList(), _vm.HourlyAlertCountList, 96);
        }

        /// <summary>
        /// The axis and the series read the same list, so every point has its own category.
        /// </summary>
        private static void BindLine(CategoryDateTimeXAxis axis, Series series, List<KeyValuePair<DateTime, double>> list)
        {
            axis.ItemsSource = list;
            series.ItemsSource = list;
        }

        /// <summary>
        /// Copies the linked list to a List so the series gets a snapshot instead of the view
        /// model's live collection.
        /// </summary>
        private void BindCommunity(Series series, LinkedList<KeyValuePair<DateTime, double>> list)
        {
            series.ItemsSource = _vm.DisplayCommunityAverages
                ? list.ToList()
                : new List<KeyValuePair<DateTime, double>>();
        }

        /// <summary>
        /// Linear scan for an exact time. The first match wins; no match gives the default pair,
        /// whose Value is 0. For example, a list holding only (10:00, 500) gives 0 for 10:05.
        /// </summary>
        private static double ValueAt(List<KeyValuePair<DateTime, double>> list, DateTime time)
        {
            return list.FirstOrDefault(x => x.Key == time).Value;
        }

        /// <summary>
        /// Clears the data of every chart (series and time axes), main and baseline alike, on
        /// every tab (the logical tree holds the tabs not shown too).
        /// </summary>
        private void RemoveGraphData()
        {
            // Walks the logical tree, so charts on tabs never shown, which the visual tree may
            // lack, are cleared too. Only category axes are emptied; numeric axes keep their
            // settings.
            foreach (var chart in FindLogicalCharts(this))
            {
                foreach (var series in chart.Series)
                    series.ItemsSource = null;
                foreach (var axis in chart.Axes.OfType<CategoryAxisBase>())
                    axis.ItemsSource = null;
            }
        }

        /// <summary>
        /// Lazy depth-first walk that stops at a chart, so a chart placed inside another chart is
        /// not returned.
        /// </summary>
        private static IEnumerable<XamDataChart> FindLogicalCharts(DependencyObject parent)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (child is XamDataChart chart)
                    yield return chart;
                else
                    foreach (var found in FindLogicalCharts(child))
                        yield return found;
            }
        }

        /// <summary>
        /// Labels the chart's time axes by the width of the range shown: times within a day,
        /// day and time up to a week, the day beyond that.
        /// </summary>
        private void SetTimeAxisLabels(XamDataChart chart, TimeSpan widthTimeSpan)
        {
            string format;
            // The bounds are inclusive: exactly one day gives "HH:mm", three days give "ddd
            // HH:mm", and eight days give "dd MMM".
            if (widthTimeSpan <= TimeSpan.FromDays(1))
                format = "HH:mm";
            else if (widthTimeSpan <= TimeSpan.FromDays(7))
                format = "ddd HH:mm";
            else
                format = "dd MMM";

            // Builds a binding-style label from the axis's own member path. A path of Key with a
            // one-day width gives "{Key:HH:mm}".
            foreach (var axis in chart.Axes.OfType<CategoryDateTimeXAxis>())
                axis.Label = "{" + axis.DateTimeMemberPath + ":" + format + "}";
        }

        private double GetMaxListKvpValue(List<KeyValuePair<DateTime, double>> list)
        {
            // Enumerable.Max throws InvalidOperationException on an empty list, so callers need at
            // least one point.
            return list.Max(x => x.Value);
        }

        /// <summary>
        /// Shows the tab that the last history request named.
        /// </summary>
        private void SelectRequestedTab()
        {
            // Disk opens the IO performance tab and Queries opens the active tab. Server, and any
            // value not listed, falls to the dashboard.
            switch (RequestedHistoryTab)
            {
                case HistoryTab.Waits:
                    tabWaits.IsSelected = true;
                    break;
                case HistoryTab.Memory:
                    tabMemory.IsSelected = true;
                    break;
                case HistoryTab.Disk:
                    tabIoPerformance.IsSelected = true;
                    break;
                case HistoryTab.Files:
                    tabFileSizes.IsSelected = true;
                    break;
                case HistoryTab.Queries:
                    tabActive.IsSelected = true;
                    break;
                case HistoryTab.Deadlocks:
                    tabDeadlocks.IsSelected = true;
                    break;
                case HistoryTab.Alerts:
                    tabAlerts.IsSelected = true;
                    break;
                default:
                    tabDashboard.IsSelected = true;
                    break;
            }

            // The request is reset to Server, which the switch maps to the dashboard, so a later
            // load without a new request opens the dashboard.
            RequestedHistoryTab = HistoryTab.Server;
        }
    }
}
