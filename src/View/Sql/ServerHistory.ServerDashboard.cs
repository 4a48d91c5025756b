/*
 * Loads the stored SQL Server monitoring history for the selected connection from a web API and
 * turns it into the dashboard tab's summaries, alert blocks and chart axes. On load the control
 * applies brushes, selects the first time view and runs ServerMonitoringDataLoaded, which fetches
 * server metrics and then awaits SetDashboardTimeline. SetDashboardTimeline fetches error-log,
 * query and blocking data, sets the dashboard time window on the model and starts background
 * series work. ServerMonitoringDataLoaded then derives maintenance dates, wait, blocker, error,
 * tempdb and filtered chart collections. Every step reads and writes the same ServerDashboardModel
 * taken from DataContext, and IsBusy keeps a second load from starting while one is running.
 * Changing the time-view selection saves the chosen window in minutes and, depending on the span,
 * reruns SetDashboardTimeline or the series worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.ApplicationInsights;
using NLog;
using Brush = System.Windows.Media.Brush;
using priteZaCommon;
using priteZaCommon.Models;

namespace quateRo.View.Sql
{
    public partial class ServerHistory : UserControl
    {
        #region Class variables

        /// <summary>
        /// One shared NLog logger for this control type, used by every catch block below to record
        /// exceptions before a toast is shown.
        /// </summary>
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Backing field for IsBusy, so the setter can compare old and new values before raising a
        /// change notification.
        /// </summary>
        private bool _isApplicationBusy;

        /// <summary>
        /// Reset to zero on load. The branch of SetDashboardTimeline that finds query metrics sets
        /// it to two days and subtracts it from the last sample time to get the start of the
        /// dashboard window.
        /// </summary>
        public TimeSpan HistoricSummaryWaitTimeTimeSpan { get; set; }

        public DateTime DashboardStart { get; set; }
        public DateTime DashboardEnd { get; set; }
        public DateTime FullRangeStart { get; set; }
        public DateTime FullRangeEnd { get; set; }

        /// <summary>
        /// Overlay flags for the individual charts. Both branches of SetDashboardTimeline set all
        /// fourteen to false whenever a new dashboard window is computed.
        /// </summary>
        private bool ConnectionsShowingOverlay { get; set; }
        private bool TransactionsSecShowingOverlay { get; set; }
        private bool TransactionsSqlShowingOverlay { get; set; }
        private bool RateOfLoginsShowingOverlay { get; set; }
        private bool UserProcessCounterShowingOverlay { get; set; }
        private bool CpuTimeShowingOverlay { get; set; }
        private bool CpuThrottlingShowingOverlay { get; set; }
        private bool SystemIdleTimeShowingOverlay { get; set; }
        private bool DdlDmlStmtCountShowingOverlay { get; set; }
        private bool ClassRuleShowingOverlay { get; set; }
        private bool HeatMapShowingOverlay { get; set; }
        private bool ErrorCountShowingOverlay { get; set; }
        private bool ApplicationPartitionShowingOverlay { get; set; }
        private bool ClrMaintenanceShowingOverlay { get; set; }
        
        public List<SqlServerMetricsDto> SqlServerMetricsCollection { get; set; }
        
        /// <summary>
        /// Busy flag bound by the view. ServerMonitoringDataLoaded uses it as a re-entry guard, and
        /// SetDashboardTimeline also sets and clears it.
        /// </summary>
        public bool IsBusy
        {
            get => _isApplicationBusy;
            set
            {
                // Returning on an unchanged value means bindings are notified only on a real
                // transition from idle to busy or back.
                if (_isApplicationBusy == value)
                    return;
                _isApplicationBusy = value;
                OnPropertyChanged();
            }
        }

        #endregion
        #region Sql Events and Methods

        /// <summary>
        /// Loaded handler. It is async void because WPF event handlers must return void, so an
        /// exception thrown after the await is not returned to any caller.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears the wait span from any earlier load. SetDashboardTimeline assigns the two-day
            // value only on its query-metrics branch.
            HistoricSummaryWaitTimeTimeSpan = new TimeSpan();

            // Both theme branches set the same stroke brush and the same two application-wide
            // resource keys, so anything bound to BrsPaneHeader or BrsPrimaryNormal is updated for
            // the whole application, not just this control.
            if (HelperClass.ActiveTheme == "Light")
            {
                Brushes.Stroke = Application.Current.TryFindResource("StrokeBlue") as Brush;
                System.Windows.Application.Current.Resources["BrsPaneHeader"] = Brushes.PanelBlue;
                System.Windows.Application.Current.Resources["BrsPrimaryNormal"] =
                    Application.Current.TryFindResource("buttonChrome") as Brush;
            }
            else
            {
                Brushes.Stroke = Application.Current.TryFindResource("StrokeBlue") as Brush;
                System.Windows.Application.Current.Resources["BrsPaneHeader"] = Brushes.PanelBlue;
                System.Windows.Application.Current.Resources["BrsPrimaryNormal"] =
                    Application.Current.TryFindResource("buttonChrome") as Brush;
            }

            // If this changes the index, WPF raises SelectionChanged synchronously, so
            // TimeViewSelection_SelectionChanged saves the window setting and may start its own
            // refresh before the load below begins.
            TimeViewSelection.SelectedIndex = 0;
            await ServerMonitoringDataLoaded();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Main load pipeline. It requires DataContext to be a ServerDashboardModel, fetches server
        /// metrics, awaits SetDashboardTimeline for the time window and the other collections, and
        /// then derives every dashboard summary from that shared model. The steps are ordered
        /// because later blocks read values written by earlier ones.
        /// </summary>
        private async Task ServerMonitoringDataLoaded()
        {
            // Returns immediately if a load is already running. The method awaits several network
            // calls, and a second run at the same time would clear and refill the same model
            // collections.
            if (Equals(IsBusy, true)) return;

            var item = (ServerDashboardModel)DataContext;

            // get the rest of the data async
            IsBusy = true;

            // Switches to the dashboard tab before the slow fetches, so the blocks filled below
            // are on the visible tab.
            tabDashboard.IsSelected = true;

            // Note: if this object is null when trying to set visibility then a null exception is thrown on eventvwr
            item.CommunitySqlMetrics = null;
            item.CommunitySqlMetricsUtc = null;

            IWebApiCall webApiCall;

            // A new API client is created for each load. SetDashboardTimeline also creates its own
            // clients.
            webApiCall = new WebApiCall();
            // run await the async web api calls
            try
            {
                // If this call throws, the assignment never happens and the collection keeps
                // whatever an earlier load stored. The catch lets the method continue on that
                // earlier data and stops only when nothing was loaded before.
                item.SqlServerMetricsCollection = await webApiCall.GetSqlServerMetricsAsync(SelectedConnection.Id);
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                new ToastContentBuilder()
                    .AddText($"{SelectedConnection.ConnectionName}")
                    .AddText($"AzWebServiceSqlPerfMonRdgSelect returned an error: {exception.Message}")
                    .ShowError(parentWindow, Brushes.EmbossedFire);
                // No data from this fetch or any earlier one: the busy flag is cleared and the
                // method stops before any block below can dereference the null collection.
                if (item.SqlServerMetricsCollection is null)
                {
                    IsBusy = false;
                    return;
                }
            }

            // This runs after the server metrics fetch because it reads SqlServerMetricsCollection.
            // It fills the error log, query and blocking collections. It
            // also sets FullRangeStart/End and DashboardSampleTimeMin/Max on the same DataContext
            // object, and all of these are read by the steps below.
            await SetDashboardTimeline();

            // ********************************************************
            // Set unexpected shutdown information
            #region set unexpected shutdown
            item.TempDbCreation = item.TempDbCreation == DateTime.MinValue
                ? item.StartDateForCalcs
                : item.TempDbCreation;
            // Counts samples after StartDateForCalcs whose instance uptime is shorter than one
            // sampling interval and that have no sample exactly ten minutes earlier. Example: a
            // 12:10 sample with 120000 ms uptime and a 600000 ms frequency is counted only if no
            // 12:00 sample exists. The All check rescans the whole collection for each candidate.
            item.MaintenanceUnexpectedShutdowns = item.SqlServerMetricsCollection.Count(q =>
                q.SampleTimeUtc > item.StartDateForCalcs &&
                q.InstanceUptimeMs < item.SampleFrequencyMs &&
                item.SqlServerMetricsCollection.All(q2 => q2.SampleTimeUtc != q.SampleTimeUtc.AddMinutes(-10)));

            // set the unexpected shutdown foreground colors
            item.MaintenanceUnexpectedShutdownsFg = item.MaintenanceUnexpectedShutdowns > 0
                ? Colors.DarkRed
                : Colors.DarkSlateGray;
            #endregion

            // ********************************************************
            // calculate and display the maintenance items for the selected time range (start and end date)
            #region maintenance items
            item.DbCreation = item.SqlServerMetricsCollection.Any(q =>
                q.SampleTimeUtc > item.FullRangeStart &&
                q.SampleTimeUtc < item.FullRangeEnd &&
                q.DbCreation > item.FullRangeStart &&
                q.DbCreation < item.FullRangeEnd)
                ? item.SqlServerMetricsCollection.Where(q =>
                        q.SampleTimeUtc > item.FullRangeStart &&
                        q.SampleTimeUtc < item.FullRangeEnd &&
                        q.DbCreation > item.FullRangeStart &&
                        q.DbCreation < item.FullRangeEnd).OrderByDescending(q => q.SampleTimeUtc)
                    .Select(q => q.DbCreation)
                    .First()
                : DateTime.MinValue;
            // Same pattern as DbCreation just above. Only samples strictly inside FullRangeStart
            // to FullRangeEnd whose own rollover time is also inside that range are considered,
            // and the newest sample's value wins. Example: samples at 10:00 and 14:00 with
            // rollovers at 09:00 and 13:00 give 13:00. If none qualify, the result is
            // DateTime.MinValue, which the visibility block reads as "nothing to show".
            item.TraceFileRollover = item.SqlServerMetricsCollection.Any(q =>
                q.SampleTimeUtc > item.FullRangeStart &&
                q.SampleTimeUtc < item.FullRangeEnd &&
                q.TraceFileRollover > item.FullRangeStart &&
                q.TraceFileRollover < item.FullRangeEnd)
                ? item.SqlServerMetricsCollection.Where(q =>
                        q.SampleTimeUtc > item.FullRangeStart &&
                        q.SampleTimeUtc < item.FullRangeEnd &&
                        q.TraceFileRollover > item.FullRangeStart &&
                        q.TraceFileRollover < item.FullRangeEnd).OrderByDescending(q => q.SampleTimeUtc)
                    .Select(q => q.TraceFileRollover)
                    .First()
                : DateTime.MinValue;
            item.TraceStartTime = item.SqlServerMetricsCollection.Any(q =>
                q.SampleTimeUtc > item.FullRangeStart &&
                q.SampleTimeUtc < item.FullRangeEnd &&
                q.TraceStartTime > item.FullRangeStart &&
                q.TraceStartTime < item.FullRangeEnd)
                ? item.SqlServerMetricsCollection.Where(q =>
                        q.SampleTimeUtc > item.FullRangeStart &&
                        q.SampleTimeUtc < item.FullRangeEnd &&
                        q.TraceStartTime > item.FullRangeStart &&
                        q.TraceStartTime < item.FullRangeEnd).OrderByDescending(q => q.SampleTimeUtc)
                    .Select(q => q.TraceStartTime)
                    .First()
                : DateTime.MinValue;
            // Largest positive count among in-range samples, or 0 when none is positive. The Any
            // check comes first because Max throws on an empty sequence.
            item.OscSql20xx = item.SqlServerMetricsCollection.Any(q =>
                q.SampleTimeUtc > item.FullRangeStart && q.SampleTimeUtc < item.FullRangeEnd && q.OscSql20xx > 0)
                ? item.SqlServerMetricsCollection.Where(q =>
                        q.SampleTimeUtc > item.FullRangeStart && q.SampleTimeUtc < item.FullRangeEnd && q.OscSql20xx > 0)
                    .Max(q => q.OscSql20xx)
                : 0;
            // Same rule as OscSql20xx: the maximum positive in-range value, otherwise 0.
            item.SmSql20xx = item.SqlServerMetricsCollection.Any(q =>
                q.SampleTimeUtc > item.FullRangeStart && q.SampleTimeUtc < item.FullRangeEnd && q.SmSql20xx > 0)
                ? item.SqlServerMetricsCollection.Where(q =>
                        q.SampleTimeUtc > item.FullRangeStart && q.SampleTimeUtc < item.FullRangeEnd && q.SmSql20xx > 0)
                    .Max(q => q.SmSql20xx)
                : 0;
            // This in-range lookup replaces the value assigned in the shutdown block, so with no
            // qualifying sample TempDbCreation ends up as DateTime.MinValue.
            item.TempDbCreation = item.SqlServerMetricsCollection.Any(q =>
                q.SampleTimeUtc > item.FullRangeStart &&
                q.SampleTimeUtc < item.FullRangeEnd &&
                q.TempDbCreation > item.FullRangeStart &&
                q.TempDbCreation < item.FullRangeEnd)
                ? item.SqlServerMetricsCollection.Where(q =>
                        q.SampleTimeUtc > item.FullRangeStart &&
                        q.SampleTimeUtc < item.FullRangeEnd &&
                        q.TempDbCreation > item.FullRangeStart &&
                        q.TempDbCreation < item.FullRangeEnd)
                    .OrderByDescending(q => q.SampleTimeUtc)
                    .Select(q => q.TempDbCreation)
                    .First()
                : DateTime.MinValue;
            // Newest in-range statistics date, or DateTime.MinValue. It is one of the four dates
            // that decide whether the server maintenance block is shown.
            item.DatabaseStats = item.SqlServerMetricsCollection.Any(q =>
                q.SampleTimeUtc > item.FullRangeStart &&
                q.SampleTimeUtc < item.FullRangeEnd &&
                q.DatabaseStats > item.FullRangeStart &&
                q.DatabaseStats < item.FullRangeEnd)
                ? item.SqlServerMetricsCollection.Where(q =>
                        q.SampleTimeUtc > item.FullRangeStart &&
                        q.SampleTimeUtc < item.FullRangeEnd &&
                        q.DatabaseStats > item.FullRangeStart &&
                        q.DatabaseStats < item.FullRangeEnd).OrderByDescending(q => q.SampleTimeUtc)
                    .Select(q => q.DatabaseStats)
                    .First()
                : DateTime.MinValue;
            #endregion

            // ********************************************************
            // Server Maintenance message block visibility
            #region Server maintenance visibility
            ServerMaintenance.Visibility = item.TempDbCreation == DateTime.MinValue &&
                                           item.DatabaseStats == DateTime.MinValue &&
                                           item.DbCreation == DateTime.MinValue &&
                                           item.TraceStartTime == DateTime.MinValue
                ? Visibility.Collapsed
                : Visibility.Visible;

            // The block is also shown when at least two unexpected shutdowns were counted.
            ServerMaintenance.Visibility = ServerMaintenance.Visibility == Visibility.Collapsed &&
                                           1 >= item.MaintenanceUnexpectedShutdowns
                ? Visibility.Collapsed
                : Visibility.Visible;
            #endregion

            // ********************************************************
            // Set Transaction per second information
            #region Transaction per second
            item.SqlServerPerfSummaryDashKpiTransSecTitle = "✅ No large jumps in transaction counts noticed";
            // Starts the transactions-per-second KPI at zero with its default title before the
            // rest of the summary fields are recalculated.
            item.SqlServerPerfSummaryDashKpiTransSec = 0;


            // Defaults for the summary strings, used when the wait and blocker blocks below find
            // nothing to report.
            item.HighestWaitTaskString = "-";
            item.ServerActiveSql = String.Empty;
            item.BlockingLeaders = String.Empty;
            // Copies the model's latest performance dashboard event into the field the dashboard
            // events display reads.
            item.SqlServerMetricsDashEvents = item.LatestPerformanceDashboardEvent;
            // A failed fetch in SetDashboardTimeline can leave these collections null. Replacing
            // null with an empty list lets the LINQ filters below run without a null check.
            item.IndividualQueryMetricCollection = item.IndividualQueryMetricCollection ?? new List<IndividualQueryMetricDto>();
            item.IndividualBlockingSqlCollection = item.IndividualBlockingSqlCollection ?? new List<IndividualBlockingSqlDto>();
            item.AzureDbWaitStatsCollection = item.AzureDbWaitStatsCollection ?? new List<AzureDbWaitStatDto>();


            // get the deadlock counts
            item.DeadlockGraph = item.SqlServerMetricsCollection is { Count: > 0 }
                ? item.SqlServerMetricsCollection.Any(q =>
                q.SampleTimeUtc > item.DashboardSampleTimeMin && q.SampleTimeUtc < item.DashboardSampleTimeMax &&
                q.DeadlockCountLast > -1)
                    ? item.SqlServerMetricsCollection.Where(
                        q => q.SampleTimeUtc > item.DashboardSampleTimeMin &&
                             q.SampleTimeUtc < item.DashboardSampleTimeMax &&
                             q.DeadlockCountLast > -1)
                    : item.SqlServerMetricsCollection
                : null!;

            // get the wait stat metrics
            item.AzureDbWaitStats = item.AzureDbWaitStatsCollection is { Count: > 0 }
                ? item.AzureDbWaitStatsCollection.Any(q =>
                q.EventInfo > item.DashboardSampleTimeMin && q.EventInfo < item.DashboardSampleTimeMax)
                    ? item.AzureDbWaitStatsCollection.Where(q =>
                        q.EventInfo > item.DashboardSampleTimeMin && q.EventInfo < item.DashboardSampleTimeMax).ToList()
                    : item.AzureDbWaitStatsCollection
                : null!;

            // set the max wait stats
            item.WaitTaskMaxEventInfo = item.AzureDbWaitStats is { Count: > 0 }
                ? item.AzureDbWaitStats.Select(q => q.EventInfo).Max()
                : DateTime.MinValue;
            // Keeps only the wait rows that share the newest EventInfo. When no timestamp was
            // found, the result is null if AzureDbWaitStats is null and an empty list otherwise.
            // AzureDbWaitStats falls back to the whole collection when nothing lies inside the
            // dashboard window.
            item.WaitTaskStatsMax = item.WaitTaskMaxEventInfo == DateTime.MinValue
                ? item.AzureDbWaitStats is null
                    ? null
                    : new List<AzureDbWaitStatDto>()
                : item.AzureDbWaitStats.Where(q => q.EventInfo == item.WaitTaskMaxEventInfo).ToList();


            // if there is a wait stat over 60% then set the title text so that it shows up in the Summary Messages panel (middle tab)
            if (item.WaitTaskStatsMax is { Count: > 0 })
            {
                // Picks the wait type with the highest MsPerPerMsec, and breaks ties with
                // MsPerSignalPerMsec.
                item.HighestWaitTaskString = item.WaitTaskStatsMax
                    .OrderByDescending(q => q.MsPerPerMsec).ThenByDescending(q => q.MsPerSignalPerMsec)
                    .FirstOrDefault()?.WaitType;

                // Doubled underscores show as single literal underscores wherever WPF treats an
                // underscore as an access-key marker. Without this, a wait type's first underscore
                // would vanish from the text.
                item.HighestWaitTaskString = item.HighestWaitTaskString.Replace("_", "__");
            }
            #endregion

            // ********************************************************
            // Lead blocker information for the new message block under Dashboard KPI
            #region lead blocking
            // get the latest sample that has a leadblocker in it (probably show three for the completed hour)
            var leadKvP = item.PerformanceMonitorParallelDictionary is { Count: > 0 }
                ? item.PerformanceMonitorParallelDictionary.FirstOrDefault(
                    q => q.Value.SqlServerBlockingLeadersCollection is { Count: > 0 }).Value
                : null;

            // set foreground colors to either orange or black on whether there are blockers or not
            item.BlockingLeaders = leadKvP != null && leadKvP.SqlServerBlockingLeadersCollection is { Count: > 0 }
                ? "🔒 Recent lead blockers: "
                : "";
            // The label and its colour use the same test: the first dictionary entry whose
            // blocking-leaders collection is not empty.
            item.BlockingLeadersFg = leadKvP != null && leadKvP.SqlServerBlockingLeadersCollection is { Count: > 0 }
                ? Colors.DarkOrange
                : Colors.Black;

            // do a linq join against the blockers and the execution plans
            var query = leadKvP is null
                ? null
                : from blockerSpid in leadKvP.IndividualBlockingSqlCollection
                    join execPlan in leadKvP.IndividualQueryExecutionPlanCollection
                        on blockerSpid.Spid equals Convert.ToInt16(execPlan.Spid)
                    where blockerSpid.BlockingSpid == 0
                          && blockerSpid.Spid > 0
                    select new LeadBlockerQuery
                    {
                        // Each row pairs a session that is not blocked itself (BlockingSpid 0,
                        // Spid above 0) with the statement text of the execution plan whose Spid
                        // converts to the same Int16. The session details are copied from the
                        // blocking row.
                        Spid = blockerSpid.Spid,
                        BlockingSpid = blockerSpid.BlockingSpid,
                        QueryText = execPlan.StatementText,
                        CpuTotalMinutesInt = blockerSpid.CpuTotalMinutesInt,
                        WaitResource = blockerSpid.WaitResource,
                        DbName = blockerSpid.DbName,
                        WaitType = blockerSpid.WaitType,
                        OpenTransactionCount = blockerSpid.OpenTransactionCount,
                        Command = blockerSpid.Command,
                        ProgramName = blockerSpid.ProgramName,
                        HostName = blockerSpid.HostName,
                        LoginName = blockerSpid.LoginName
                    };

            // default the return value
            item.LeadBlockerQueries = new List<LeadBlockerQuery>();

            // try to get the matching query plans (blocking alert)
            try
            {
                // The join is deferred, so the Int16 conversion and the collection reads run only
                // here, inside the try.
                if (query != null)
                    item.LeadBlockerQueries = query.ToList();
            }
            catch (Exception ex)
            {
                // On any failure the empty list assigned above is kept, so the lead-blocker panel
                // shows nothing instead of partial results.
                Logger.Error(ex);
            }
            #endregion

            // ********************************************************
            // Set Server Error Count message block on dashboard tab
            #region error count
            item.ErrorCountTitle = "";
            // Both strings are cleared first, so a block from an earlier load disappears when
            // neither alert text is found now.
            item.ErrorCountMessage = "";
            // Deferred query over the error log rows whose text contains the general alert marker.
            // It is enumerated again by each Any, Sum and Select below.
            var queryErrorColl = item.SqlServerErrorLogCollection.Where(q => q.TextData != null
                                                                             && q.TextData.Contains(
                                                                                 "IF_Erl_Alert@priteZaSvcs"));
            // Second filter for the configuration-change alert marker. It is turned into a list on
            // the next line, so its count and maximum timestamp come from one snapshot.
            var queryErrorSpConfigure = item.SqlServerErrorLogCollection.Where(q => q.TextData != null
                                                                                    && q.TextData.Contains(
                                                                                        "IF_Erl_Alert@AlertSpConfigure"));
            // Materialised once because it is tested several times for visibility, title and
            // message.
            var queryErrorSpConfigureKp = queryErrorSpConfigure.ToList();

            // Cleared before refilling so repeated loads do not pile up rows.
            item.AlertQueryErrorCollection.Clear();
            // Configuration-change alerts take priority. General alert rows are added only when no
            // configuration alert exists, so the grid never mixes the two kinds.
            if (queryErrorSpConfigureKp.Count > 0)
            {
                foreach (var item1 in queryErrorSpConfigureKp)
                    item.AlertQueryErrorCollection.Add(item1);
            }
            else if (queryErrorColl.Any())
            {
                foreach (var item2 in queryErrorColl)
                    item.AlertQueryErrorCollection.Add(item2);
            }

            // Reloads the alert grid after its source collection has been refilled.
            this.AlertErrorCountGrid.LoadData();

            // set visibility
            ErrorCountGrid.Visibility = queryErrorSpConfigureKp.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The grid and its frame are shown only for configuration alerts. General alerts still
            // fill the collection and the title, but the grid stays collapsed.
            RectErrorCount.Visibility = queryErrorSpConfigureKp.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // set up details summary
            if (queryErrorSpConfigureKp.Count > 0)
            {
                // The title names the server from the model, so it matches the instance these log
                // rows came from.
                item.ErrorCountTitle = "☢ Server configuration changed in " + item.SqlServerName +
                                       ", OS/SQL max memory may not be set correctly, please be SURE to review SQL Server Configure block under remarks ☢";
                // The message reports the newest Timestamp among the configuration-alert rows,
                // formatted to the minute.
                item.ErrorCountMessage =
                    "mnDBA has detected that a SQL Server configuration value has been changed on this instance.\n" +
                    "Often times the maximum memory is incorrectly set leaving then operating system with not enough memory to operate correctly.\n" +
                    "This may lead to instability, paging, and other resource issues for this server instance.\n" +
                    "If those issues where not anticipated by this configuration change then please be sure to review the memory settings with sp_configure 'max server memory (MB)'.\n" +
                    $"Detected on event date {queryErrorSpConfigureKp.Select(q => q.Timestamp).Max():yyyy-MM-dd HH:mm}";
            }
            else if (queryErrorColl.Any())
            {
                // The figure in the title is the sum of the Spid column over the matching rows.
                item.ErrorCountTitle = "🕵 🕵 " + item.SqlServerName + " reported " + queryErrorColl.Sum(q => q.Spid) +
                                       " errors (see details below)";
                // Max on strings returns the text that sorts last under the default string
                // comparer, not the most recent row.
                item.ErrorCountMessage = queryErrorColl.Select(q => q.TextData).Max();
            }

            #endregion

            // ********************************************************
            // only show the kpi if the thread count is over 1.00
            #region slow query sampling
            var delayColl = item.PerformanceMonitorCollection.Where(q =>
                (q.Runnable2IdleThreadCountLast > 1)
            );
            // Reads PerformanceMonitorCollection as it stands at this point. The collection is
            // reassigned from the parallel dictionary near the end of this method. Only samples
            // with Runnable2IdleThreadCountLast above 1 count, for example 2 or more.
            var delayKp = delayColl.ToList();

            // Cleared first, so the slow-sampling block is empty whenever no sample passes the
            // threshold.
            item.ErrorSlowQuerySamplingTitle = "";
            item.ErrorSlowQuerySampling = "";

            // The frame and the text span share one condition, so they are shown or hidden
            // together.
            RectSlowQuerySampling.Visibility = delayKp.Any() ? Visibility.Visible : Visibility.Collapsed;
            this.SlowQuerySpan.Visibility = delayKp.Any() ? Visibility.Visible : Visibility.Collapsed;

            if (delayKp.Any())
            {
                // The title is set only when at least one delayed sample exists, which also keeps
                // Min and Max below from running on an empty sequence.
                item.ErrorSlowQuerySamplingTitle = "🚧 " + item.SqlServerName +
                                                   " slow query sampling details (see remarks below details) 🚧";
                // The reported period runs from the earliest to the latest EventInfo among the
                // delayed samples.
                item.ErrorSlowQuerySampling =
                    "This server is reporting slow queries due to thread scheduling queue issues.\n" +
                    "Please review the available threads (if any) for the below times to ensure a live transaction thread is available to process a query.\n" +
                    $"Detected on event date from {delayKp.Select(q => q.EventInfo).Min():yyyy-MM-dd HH:mm} to {delayKp.Select(q => q.EventInfo).Max():yyyy-MM-dd HH:mm}";
            }
            #endregion

            // ********************************************************
            // Set Server Process Counter Alert/KPI visibility
            #region serverprocess counter
            item.ServerProccessTagLine = item.UserProcessCounterName;
            // Copies the model's counter name and value into the fields the process KPI binds to,
            // before ShowServerProcessAlert runs.
            item.SqlServerPerfSummaryDashKpiUserProcess = item.UserProcessCounterValue;

            ShowServerProcessAlert();
            #endregion

            // ********************************************************
            // Slow TempDB Creation message block on dashboard tab
            #region tempdb creation
            if (item.TempDbMaintenance.TotalMinutes >= 10)
            {
                // The block is shown only when tempdb maintenance took ten minutes or more.
                tempDbCreation.Visibility = Visibility.Visible;
                // Whole hours come from the floored TotalHours and minutes from the Minutes
                // component. Example: 1 h 25 min 30 s gives "1 hours 25 minutes (5130 seconds)",
                // and 25 h 5 min gives "25 hours 5 minutes".
                item.TempDbCreationElapsedTime =
                    $"{Math.Floor(item.TempDbMaintenance.TotalHours):F0} hours {item.TempDbMaintenance.Minutes} minutes ({item.TempDbMaintenance.TotalSeconds:F0} seconds)";
            }
            else
            {
                // Below the threshold the text is cleared and the block collapsed, so a value from
                // an earlier load never stays visible.
                item.TempDbCreationElapsedTime = "";
                tempDbCreation.Visibility = Visibility.Collapsed;
            }
            #endregion

            // ********************************************************
            // setup community average execution and transaction counts
            #region setup community
            // set up the listing of wait tasks
            // clear the list of waittasks to show what the page life waits are
            item.AllWaitTasks.Clear();
            // Lists only waits with waiting tasks, highest PercentWaiting first. It uses the
            // window-filtered wait stats, or the full collection when nothing fell inside the
            // window.
            if (item.AzureDbWaitStats is { Count: > 0 })
                // add all of the "latest" waiting task onto the main grid
                foreach (var azureDbWaitStatDto in item.AzureDbWaitStats
                             .OrderByDescending(q => q.PercentWaiting).Where(q => q.WaitingTasksCount > 0))
                    item.AllWaitTasks.Add(azureDbWaitStatDto);

            // community average execution and transaction counts
            item.CommunitySqlMetrics = item.CommunitySqlMetricsCollection.FirstOrDefault(q =>
                q.SampleTimeUtc == item.CommunitySqlMetricsCollection.Min(q => q.SampleTimeUtc));
            #endregion

            // ********************************************************
            // Symbols are on the scales, simply set the variables so we do not need to worry about them changing when the user clicks on the grid
            // Connection chart symbols
            #region chart symbols connections
            // default the community average figures
            item.CommunityActiveConns = -1;
            // These community connection figures start at -1 here. CommunityActiveConns is set to
            // 0 again in the CPU block below.
            item.CommunityBlockedConns = -1;
            item.CommunityAllConns = -1;
            item.CommunityBlockingConns = -1;

            // set the max server connections
            item.MaxServerSpids = item.SqlServerMetricsCollection is { Count: > 0 }
                ? item.SqlServerMetricsCollection.Select(q => q.UserSessions + q.SystemSessions).Max()
                : 0;

            // Set yaxis for connections
            XmYAxisConnections.MaximumValue = item.MaxServerSpids + (item.MaxServerSpids * 0.05);
            // The connections axis runs from zero to the largest user-plus-system session total
            // plus 5 percent headroom. Example: 200 sessions give a maximum of 210, and no metrics
            // give 0.
            XmYAxisConnections.MinimumValue = 0;
            #endregion

            // ********************************************************
            // Transaction chart symbols
            #region chart symbols transactions
            // TransactionsSec chart symbols
            item.CommunityTransactionsSec = 0;

            // set the transactions chart description
            this.TransactionsSec.Text =
                "Baseline, Compiles, Re-Compiles, Request transactions/second (max sample average then community average then max sample value)";
            // Each step appends one line to the chart description. CommunityTransactionsSec was
            // set to 0 just above, so the last-month line shows zero.
            this.TransactionsSec.Text =
                $"{this.TransactionsSec.Text}.\nLast month average transactions/second {item.CommunityTransactionsSec:R0}";
            // The maximum average and maximum sample values are formatted with no decimals.
            this.TransactionsSec.Text =
                $"{this.TransactionsSec.Text}.\nMax average transactions/second {item.TransactionsPerSecMax:F0}";
            this.TransactionsSec.Text =
                $"{this.TransactionsSec.Text}.\nMax sample transactions/second {item.FullTransactionCountMax:F0}";
            #endregion

            // ********************************************************
            // CpuMs chart symbols
            #region chart symbols cpu
            item.CommunitySqlCpuPc = 0;
            // Zeroed before the page-life average is calculated. Average throws on an empty
            // sequence, which is why the count check comes first.
            item.CommunityTransPerSec = 0;

            // Mean PageLifeExpectancy over all community rows, or 0 when the community collection
            // is null or empty.
            item.CommunityPageLife = item.CommunitySqlMetricsCollection is { Count: > 0 }
                ? item.CommunitySqlMetricsCollection.Select(q => q.PageLifeExpectancy).Average()
                : 0;

            // Overrides the -1 assigned to CommunityActiveConns in the connections block.
            item.CommunityActiveConns = 0;


            // Set yaxis for cpu
            XmYAxisCpu.MaximumValue = 100;
            // The CPU axis is fixed at 0 to 100 because the plotted values are percentages.
            XmYAxisCpu.MinimumValue = 0;
            #endregion

            // ********************************************************
            // Throttling graph
            #region throttling graph
            // os remaining ticks
            item.OsRemaingTicks = item.SqlServerMetricsCollection?.Select(q => q.OsSpinlockContentionRemaining)
                .Max();

            // get the community threshold to compare against to show the alert message
            var communityCoefficientOfVariation = item.CommunitySqlMetricsCollection is { Count: > 0 }
                ? item.CommunitySqlMetricsCollection.Max(q => q.CoefficientOfVariation)
                : 0;

          // The explicit cast needs the model's metrics object to be a List<SqlServerMetricsDto>
          // at runtime, otherwise it throws InvalidCastException.
          SelectedConnection.SqlServerSqlDashboard.ChartThrottlingAlertColl =
              (List<SqlServerMetricsDto>) item.SqlServerMetricsCollection;
          SelectedConnection.SqlServerSqlDashboard.ChartThrottlingAlert = item.CommunitySqlMetricsCollection
              .Where(q => q.CoefficientOfVariation > communityCoefficientOfVariation)
              .Select(q => q.OsSpinlockContentionDeltaAvg).ToArray();

            #endregion

            // ********************************************************
            // Logins
            #region logins
            item.CommunityLogins = 0;

            // Set yaxis for logins
            LogYAxisLogins.MaximumValue = item.ServerLoginsMax + (item.ServerLoginsMax * 0.05);
            // Same 5 percent headroom rule as connections. For example, a ServerLoginsMax of 40
            // gives an axis maximum of 42.
            LogYAxisLogins.MinimumValue = 0;
            #endregion

            // ********************************************************
            // Setup up ring buffer XmYAxis max and min
            #region
            // set the ring buffer chart max and min
            XmYAxisRingBuffer.MinimumValue = 0;

            // Copies the maximum from the ring-buffer chart metrics onto the model, and the axis
            // adds 5 percent on top. For example, 1000 becomes 1050.
            item.XmYAxisRingBufferMax = item.ChartRingBufferMetrics.XmYAxisRingBufferMax;

            XmYAxisRingBuffer.MaximumValue = item.XmYAxisRingBufferMax + (item.XmYAxisRingBufferMax * 0.05);
            #endregion

            // ********************************************************
            // Setup up buffer activity XmYAxis max and min
            #region buffer activity
            // set the buffer activity chart max and min
            XmYAxisBufferActivity.MinimumValue = 0;

            // Same rule for buffer activity: the model maximum comes from its chart metrics and
            // the axis adds 5 percent headroom.
            item.XmYBufferActivityMax = item.ChartBufferActivityMetrics.XmYBufferActivityMax;

            XmYAxisBufferActivity.MaximumValue = item.XmYBufferActivityMax +
                                                 (item.XmYBufferActivityMax * 0.05);
            #endregion

            // ********************************************************
            // Completed waits
            #region waits completed
            item.SqlServerLoginCounters.Clear();
            // All filtered chart collections are cleared before being refilled, so reloads never
            // append to old rows. Login counters receive samples with a positive
            // PerfmonRateOfLoginsDelta. User counters receive every sample whose
            // UserProcessCounterLast is not -1. Both are ordered highest first, with ties ordered
            // by earliest EventInfo.
            item.SqlServerSampleUserCounters.Clear();
            // Refilled with samples whose CpuSystemBaseline is above 15 and below 101, highest
            // first.
            item.SqlServerMetricsCpuSystemTime.Clear();
            // Refilled with samples whose SystemIdleTimeMs is above 100 and below 5001, highest
            // first.
            item.SqlServerMetricsCpuSystemIdleTime.Clear();
            // Refilled with samples whose UserIdleTimeCounterMs is -1 or between 101 and 5000. The
            // descending sort puts the -1 rows last.
            item.SqlServerMetricsCpuUserIdleTime.Clear();
            // Refilled in collection order with samples that are not "SQL Azure", whose
            // ProductSubVersion does not contain "RTM", and that have a positive insert, update,
            // delete or PerfmonOscMax count.
            item.SqlServerMetricsDdlDmlStmtCounts.Clear();
            // Refilled with trace_stop events that have a positive RuleCount, largest first.
            item.ClassRules.Clear();
            // Refilled with samples whose PerfmonErrorsCount is between 1 and 1000, largest first.
            item.ErrorCountMetrics.Clear();
            // Refilled when ClrAllocatedMb plus ClrLocksCount reaches at least 5. For example, 3
            // MB and 2 locks qualify, but 3 MB and 1 lock do not.
            item.ClrActivityMetrics.Clear();
            // Refilled with non-Azure samples whose ApplicationMemoryKbMax is above 10, largest
            // first.
            item.ApplicationPartitionsMetrics.Clear();
            // The only refill in this block that is limited to a window: EventInfo must lie
            // strictly between DashboardSampleDateTimeMin and DashboardSampleDateTimeMax, with a
            // positive ClrMaintenanceCount and ClrWaitsMsMax between 501 and 10000.
            item.ClrMaintenanceMetrics.Clear();
            // rate of logins
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.PerfmonRateOfLoginsDelta > 0).OrderByDescending(q => q.PerfmonRateOfLoginsDelta)
                             .ThenBy(q => q.EventInfo))
                    item.SqlServerLoginCounters.Add(sqlServerMetricsDto);

            // user process counters
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.UserProcessCounterLast > -1)
                             .OrderByDescending(q => q.UserProcessCounterLast).ThenBy(q => q.EventInfo))
                    item.SqlServerSampleUserCounters.Add(sqlServerMetricsDto);

            // cpu systemtime
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.CpuSystemBaseline is > 15 and < 101)
                             .OrderByDescending(q => q.CpuSystemBaseline).ThenBy(q => q.EventInfo))
                    item.SqlServerMetricsCpuSystemTime.Add(sqlServerMetricsDto);

            // cpu system idle time
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.SystemIdleTimeMs is > 100 and < 5001)
                             .OrderByDescending(q => q.SystemIdleTimeMs).ThenBy(q => q.EventInfo))
                    item.SqlServerMetricsCpuSystemIdleTime.Add(sqlServerMetricsDto);

            // Cpu user idle time
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => (q.UserIdleTimeCounterMs == -1 || q.UserIdleTimeCounterMs is > 100 and < 5001))
                             .OrderByDescending(q => q.UserIdleTimeCounterMs).ThenBy(q => q.EventInfo))
                    item.SqlServerMetricsCpuUserIdleTime.Add(sqlServerMetricsDto);

            // ddl dml counts
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection.Where(q =>
                             q.ProductVersion != "SQL Azure" && q.ProductSubVersion.Contains("RTM") == false &&
                             (q.CountInsert > 0 || q.CountUpdate > 0 || q.CountDelete > 0 ||
                              q.PerfmonOscMax > 0)))
                    item.SqlServerMetricsDdlDmlStmtCounts.Add(sqlServerMetricsDto);

            // class rules
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.EventType == "trace_stop" && q.RuleCount > 0).OrderByDescending(q => q.RuleCount)
                             .ThenBy(q => q.EventInfo))
                    item.ClassRules.Add(sqlServerMetricsDto);

            // error counts
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.PerfmonErrorsCount is > 0 and < 1001).OrderByDescending(q => q.PerfmonErrorsCount)
                             .ThenBy(q => q.EventInfo))
                    item.ErrorCountMetrics.Add(sqlServerMetricsDto);

            // clr activity
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.ClrAllocatedMb + q.ClrLocksCount >=
                                         5).OrderByDescending(q => q.ClrAllocatedMb + q.ClrLocksCount)
                             .ThenBy(q => q.EventInfo))
                    item.ClrActivityMetrics.Add(sqlServerMetricsDto);

            // application partitions
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.ProductVersion != "SQL Azure" && q.ApplicationMemoryKbMax >
                                         10).OrderByDescending(q => q.ApplicationMemoryKbMax).ThenBy(q => q.EventInfo))
                    item.ApplicationPartitionsMetrics.Add(sqlServerMetricsDto);

            // clr maintenance
            if (item.SqlServerMetricsCollection is { Count: > 0 })
                foreach (var sqlServerMetricsDto in item.SqlServerMetricsCollection
                             .Where(q => q.EventInfo > item.DashboardSampleDateTimeMin &&
                                         q.EventInfo < item.DashboardSampleDateTimeMax && q.ClrMaintenanceCount > 0 &&
                                         q.ClrWaitsMsMax is > 500 and < 10001)
                             .OrderByDescending(q => q.ClrMaintenanceCount).ThenBy(q => q.EventInfo))
                    item.ClrMaintenanceMetrics.Add(sqlServerMetricsDto);
            #endregion

            // Replaces the performance monitor collection with the one in the first dictionary
            // entry as enumerated. The slow-query block above has already read the earlier
            // collection.
            if (item.PerformanceMonitorParallelDictionary is { Count: > 0 })
            {
                var kvp = item.PerformanceMonitorParallelDictionary.First().Value;
                item.PerformanceMonitorCollection = kvp.PerformanceMonitorCollection;
            }

            // Built after every model field above is set, and flagged as the embedded view rather
            // than a pop-out.
            item.SqlPerfMonitorWebView2DashboardViewModel = new SqlPerfMonitorWebView2DashboardViewModel(item)
                { IsPopout = false };

            // Busy is cleared only on this success path. The early return after a failed metrics
            // fetch clears it separately.
            IsBusy = false;

            // Records one telemetry page view per completed load.
            Telemetry.TrackPageView("Server Monitoring");

            // Caps the parent window's tool navigation index at 1 when a later option is selected.
            if (parentWindow.wsOptionsToolNav.SelectedIndex > 1)
                parentWindow.wsOptionsToolNav.SelectedIndex = 1;

            // Marks the dashboard, wait types, memory and alerts tabs of the connection as active
            // once data is available.
            SelectedConnection.SqlServerSqlDashboard.SqlPerformanceDashboardTabProperties.IsActive = true;
            SelectedConnection.SqlServerSqlDashboard.SqlPerformanceWaitTypesTabProperties.IsActive = true;
            SelectedConnection.SqlServerSqlDashboard.SqlPerformanceMemoryTabProperties.IsActive = true;
            SelectedConnection.SqlServerSqlDashboard.PriteZaAlertsTabProperties.IsActive = true;
        }

        /// <summary>
        /// Maps the chosen time view to a window length in minutes, saves it, then refreshes. For
        /// example, 30 days is 30 × 1440 = 43200 and 3 months is 90 × 1440 = 129600.
        /// </summary>
        private void TimeViewSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes that leave nothing selected or an item without content,
            // for example while the list is being cleared.
            if (TimeViewSelection.SelectedItem == null)
                return;
            var selectedItem = TimeViewSelection.SelectedItem as ComboBoxItem;
            if (selectedItem?.Content == null)
                return;

            switch (selectedItem.Content.ToString())
            {
                case "Last 30 days":
                    UserSettings.PerformanceTimeWindow = 43200;
                    break;
                case "Last 28 days":
                    UserSettings.PerformanceTimeWindow = 40320;
                    break;
                case "Last 26 days":
                    UserSettings.PerformanceTimeWindow = 37440;
                    break;
                case "Last 3 months":
                    UserSettings.PerformanceTimeWindow = 129600;
                    break;
                default:
                {
                    // Any other entry must carry its minute count as an integer Tag. A non-numeric
                    // tag makes Convert.ToInt32 throw.
                    var dateTimeInt = Convert.ToInt32(selectedItem.Tag.ToString());
                    UserSettings.PerformanceTimeWindow = dateTimeInt;
                    break;
                }
            }

            // Saves the setting before the refresh, so it persists even if the refresh later
            // fails.
            UserSettings.SaveSettings();

            // FullTimeSpan holds the last window that SetDashboardTimeline computed, so this test
            // depends on that method having run first.
            var item = (ServerDashboardModel)DataContext;

            // Neither call is awaited and IsBusy is not checked here, so the handler returns while
            // the timeline fetches may still be running.
            if (item.FullTimeSpan.TotalDays > 45)
                SetDashboardTimeline();
            else
                BackgroundWorkerCustomarSeries();
        }

        #endregion
        #region SetDashboardTimeline

        /// <summary>
        /// Holds the model between SetDashboardTimeline and the background worker calls it hands
        /// the model to.
        /// </summary>
        private ServerDashboardModel dashCIview;

        /// <summary>
        /// Runs three independent fetches, each in its own try, so one failure shows a toast and
        /// leaves that collection as it was without stopping the others. It then computes the
        /// dashboard window on the model, choosing a branch by whether query metrics with a
        /// positive Spid exist. Both branches reset the overlay and grid flags and hand the model
        /// to background work.
        /// </summary>
        private async Task SetDashboardTimeline()
        {
            // Read again from DataContext on every call, so the field always points at the model
            // currently bound to the control.
            dashCIview = (ServerDashboardModel)DataContext;

            try
            {
                IWebApiCall webApiCall;

                webApiCall = new WebApiCall();
                // On failure the error log collection keeps its previous value, and
                // ServerMonitoringDataLoaded filters it afterwards.
                dashCIview.SqlServerErrorLogCollection =
                    await webApiCall.GetErrorLogCollectionAsync(SelectedConnection.Id);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                new ToastContentBuilder()
                    .AddText($"{SelectedConnection.ConnectionName}")
                    .AddText(
                        $"Retrieving dashboard error event metrics for {SelectedConnection.ConnectionName} threw an exception the error reported is: {ex.Message}")
                    .ShowError(parentWindow, Brushes.EmbossedFire);
            }
            ;

            try
            {
                IWebApiCall webApiCall;

                webApiCall = new WebApiCall();
                // Per-query metrics for the connection. The second argument is a fixed caller
                // string passed to the API.
                dashCIview.IndividualQueryMetricCollection = await webApiCall.GetIndividualQueryMetricsAsync(
                    SelectedConnection.Id,
                    "SERVER_HISTORY@sserver.SetDashboardTimeline");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                new ToastContentBuilder()
                    .AddText($"{SelectedConnection.ConnectionName}")
                    .AddText(
                        $"Retrieving dashboard performance metrics for {SelectedConnection.ConnectionName} threw an exception the error reported is: {ex.Message}")
                    .ShowError(parentWindow, Brushes.EmbossedFire);
            }
            ;

            try
            {
                IWebApiCall webApiCall;

                webApiCall = new WebApiCall();
                // Blocking SQL rows, which ServerMonitoringDataLoaded later replaces with an empty
                // list if they end up null.
                dashCIview.IndividualBlockingSqlCollection = await webApiCall.GetIndividualBlockingSqlAsync(
                    SelectedConnection.Id, "SERVER_HISTORY@sserver.SetDashboardTimeline");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                new ToastContentBuilder()
                    .AddText($"{SelectedConnection.ConnectionName}")
                    .AddText(
                        $"Retrieving dashboard performance metrics for {SelectedConnection.ConnectionName} threw an exception the error reported is: {ex.Message}")
                    .ShowError(parentWindow, Brushes.EmbossedFire);
            }
            ;

            // Takes the first branch only when at least one query metric has a Spid above 0. The
            // other branch skips the community fetch and TopWorkload.
            if (dashCIview.IndividualQueryMetricCollection is {Count: > 0} &&
                dashCIview.IndividualQueryMetricCollection.Count(q => q.Spid > 0) > 0)
            {
                // TopWorkload is rebuilt only when execution plans are present: up to 15 metrics
                // with Spid above 5, ordered by AvgPhysicalReadsPerMin descending.
                if (dashCIview.IndividualQueryExecutionPlanCollection is
                    {Count: > 0} &&
                    dashCIview.IndividualQueryExecutionPlanCollection.Count > 0)
                {
                    dashCIview.TopWorkload = dashCIview.IndividualQueryMetricCollection
                        .Where(q => q.Spid > 5)
                        .OrderByDescending(q => q.AvgPhysicalReadsPerMin)
                        .Skip(0)
                        .Take(15)
                        .ToList();
                }

                // set last month average row values
                dashCIview.CommunitySqlMetricsCollection = await new WebApiCall().GetSqlServerCommunityMetricsAsync();

                // The community fetch just above is outside any try, so if it fails the exception
                // leaves this method and the awaiting load.
                IsBusy = true;

                // get the rest of the data async
                if (dashCIview.SqlServerMetricsCollection is not {Count: > 3})
                {
                    // With fewer than four metric samples, or none, the busy indicators on two
                    // charts stop, the dependent elements are hidden and the method returns. The
                    // caller then continues its own steps with IsBusy already false.
                    this.AllTransactions.IsBusy = false;
                    this.UserProcessActivity.IsBusy = false;

                    // if there is no data then just hide all of the elements and show the bind fresh dash button
                    HelperClass.Visibility(false, "priteZaPerfCounterPrompt", dashWaitsIndication,
                        "priteZaPerfCounterAlert", userProcessTabs);
                    IsBusy = false;
                    return;
                }

                // ********************************************************
                #region set dashboard dates
                // set the dashboard sample time dates
                var perfMon = dashCIview.SqlServerMetricsCollection;
                if (perfMon is null || perfMon.Count == 0)
                {
                    // no point in trying to set start dates if no perf monitor collection available
                    IsBusy = false;

                    return;
                }

                // SerialRecordNumber values are used as times here. Their minimum and maximum mark
                // the first and last sample, and the title shows both.
                dashCIview.SqlFirstPerfmon = perfMon.Select(q => q.SerialRecordNumber).Min();
                dashCIview.SqlLastPerfmon = perfMon.Select(q => q.SerialRecordNumber).Max();

                // The first FullTimeSpan covers the whole history and is used for the title range.
                // It is replaced below by the length of the dashboard window.
                dashCIview.FullTimeSpan = dashCIview.SqlLastPerfmon - dashCIview.SqlFirstPerfmon;

                dashCIview.DashboardSummaryTitle =
                    $"Dashboard Summary ( {dashCIview.SqlFirstPerfmon:G} ➩ {dashCIview.SqlLastPerfmon:G} )";

                var range = TimeViewSelection.GetDashboardTimeXAxisRange(dashCIview.FullTimeSpan, 15);

                // default to two days
                HistoricSummaryWaitTimeTimeSpan = new TimeSpan(2, 0, 0, 0);
                // The window ends at the last sample and starts two days earlier. For example, a
                // last sample at 18:00 gives a start at 18:00 two days before, which is 2880
                // minutes.
                dashCIview.FullRangeStart = dashCIview.SqlLastPerfmon.Add(-HistoricSummaryWaitTimeTimeSpan);
                dashCIview.FullRangeEnd = dashCIview.SqlLastPerfmon;

                // After this, FullTimeSpan holds the window length, and that is the value the
                // selection handler compares with 45 days.
                dashCIview.FullTimeSpan = dashCIview.FullRangeEnd - dashCIview.FullRangeStart;
                dashCIview.DashboardSampleMinutes = dashCIview.FullTimeSpan.TotalMinutes;
                // ServerMonitoringDataLoaded uses these bounds to filter deadlock and wait-stat
                // rows, so they must be set before that method continues.
                dashCIview.DashboardSampleTimeMin = dashCIview.FullRangeStart;
                dashCIview.DashboardSampleTimeMax = dashCIview.FullRangeEnd;
                // Every chart overlay is switched off for the new window.
                ConnectionsShowingOverlay = false;
                TransactionsSecShowingOverlay = false;
                TransactionsSqlShowingOverlay = false;
                RateOfLoginsShowingOverlay = false;
                UserProcessCounterShowingOverlay = false;
                CpuTimeShowingOverlay = false;
                CpuThrottlingShowingOverlay = false;
                SystemIdleTimeShowingOverlay = false;
                DdlDmlStmtCountShowingOverlay = false;
                ClassRuleShowingOverlay = false;
                HeatMapShowingOverlay = false;
                ErrorCountShowingOverlay = false;
                ApplicationPartitionShowingOverlay = false;
                ClrMaintenanceShowingOverlay = false;

                // The grid default-column flags are reset together with the overlays each time a
                // new window is set.
                _dataGridActiveSqlDefaultColumnsSet = false;
                _dataGridBlockingDefaultColumnsSet = false;
                _dataGridPageWaitDefaultColumnsSet = false;
                _dataGridActiveMySqlSessionsDefaultColumnsSet = false;
                _dataGridActivePgSessionsDefaultColumnsSet = false;
#endregion

                // The model, now holding its window bounds, is passed on for the series work.
                BackgroundWorkerCustomarSeries(dashCIview);
            }
            else
            {
                // Fallback branch when no query metric has a positive Spid. It checks only that
                // samples exist, not the minimum of four used in the other branch.
                IsBusy = true;
                var perfMon = dashCIview.SqlServerMetricsCollection;
                if (perfMon is null || perfMon.Count == 0)
                {
                    // no point in trying to set start dates if no perf monitor collection available
                    IsBusy = false;

                    return;
                }

                // First and last sample times, found the same way as in the other branch.
                dashCIview.SqlFirstPerfmon = perfMon.Select(q => q.SerialRecordNumber).Min();
                dashCIview.SqlLastPerfmon = perfMon.Select(q => q.SerialRecordNumber).Max();

                dashCIview.FullTimeSpan = dashCIview.SqlLastPerfmon - dashCIview.SqlFirstPerfmon;

                dashCIview.DashboardSummaryTitle =
                    $"Dashboard Summary ( {dashCIview.SqlFirstPerfmon:G} ➩ {dashCIview.SqlLastPerfmon:G} )";

                // Here the window length comes from the axis range calculated for the full history
                // span with an argument of 15, instead of the fixed two days.
                var range = TimeViewSelection.GetDashboardTimeXAxisRange(dashCIview.FullTimeSpan, 15);

                // default to the dashboard axis range
                dashCIview.FullRangeStart = dashCIview.SqlLastPerfmon.Add(-range);
                // The window always ends at the last sample, so its start is the last sample minus
                // the returned range.
                dashCIview.FullRangeEnd = dashCIview.SqlLastPerfmon;

                // Stores the window length and its minutes, and copies the bounds that the
                // deadlock and wait filters read.
                dashCIview.FullTimeSpan = dashCIview.FullRangeEnd - dashCIview.FullRangeStart;
                dashCIview.DashboardSampleMinutes = dashCIview.FullTimeSpan.TotalMinutes;
                dashCIview.DashboardSampleTimeMin = dashCIview.FullRangeStart;
                dashCIview.DashboardSampleTimeMax = dashCIview.FullRangeEnd;
                // The same overlay resets as the other branch, so chart state never carries over
                // from an earlier window.
                ConnectionsShowingOverlay = false;
                TransactionsSecShowingOverlay = false;
                TransactionsSqlShowingOverlay = false;
                RateOfLoginsShowingOverlay = false;
                UserProcessCounterShowingOverlay = false;
                CpuTimeShowingOverlay = false;
                CpuThrottlingShowingOverlay = false;
                SystemIdleTimeShowingOverlay = false;
                DdlDmlStmtCountShowingOverlay = false;
                ClassRuleShowingOverlay = false;
                HeatMapShowingOverlay = false;
                ErrorCountShowingOverlay = false;
                ApplicationPartitionShowingOverlay = false;
                ClrMaintenanceShowingOverlay = false;

                // Grid default-column flags are cleared here as well, just before the model is
                // handed to the background worker start.
                _dataGridActiveSqlDefaultColumnsSet = false;
                _dataGridBlockingDefaultColumnsSet = false;
                _dataGridPageWaitDefaultColumnsSet = false;
                _dataGridActiveMySqlSessionsDefaultColumnsSet = false;
                _dataGridActivePgSessionsDefaultColumnsSet = false;

                // start up the background worker threads
                BackgroundWorkerStart(dashCIview);
            }
        }
        #endregion

    }
}
