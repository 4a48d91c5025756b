using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Infragistics.Controls.Charts;
using priteZaCommon;
using priteZaCommon.Model.Sql;

namespace quateRo.Model.Sql
{
    /// <summary>
    /// The instance dashboard's chart series. Every refresh that took a sample adds one point per
    /// charted counter (kept for CollectionDataPoints samples); the Set*Series methods, run on the
    /// UI thread, rebuild the point lists that the series of View/Sql/SqlServer.xaml bind to. A
    /// community line is a constant at its App.CommunitySqlMetrics average across the times of
    /// its chart's samples, and is empty while the community averages are not shown.
    /// </summary>
    public partial class SqlServerDt
    {
        /// <summary>
        /// This lock guards _chartSamples, the assignment of _lastChartSampleTime and the
        /// replacement of _ringBufferSqlCpuSamples.
        /// </summary>
        private readonly object _chartSamplesLock = new object();
        /// <summary>
        /// There is one list per ChartCounters key, oldest first. Every key gets a point at the
        /// same LastTimeRefreshed, so the lists share their times.
        /// </summary>
        private readonly Dictionary<string, LinkedList<KeyValuePair<DateTime, double>>> _chartSamples =
            new Dictionary<string, LinkedList<KeyValuePair<DateTime, double>>>();
        /// <summary>
        /// This list is replaced whole by AddChartSamples and never changed after it is assigned.
        /// Readers therefore only need to take the reference under _chartSamplesLock.
        /// </summary>
        private List<KeyValuePair<DateTime, double>> _ringBufferSqlCpuSamples = new List<KeyValuePair<DateTime, double>>();
        /// <summary>
        /// This is the LastTimeRefreshed of the last pass that took samples. It is compared on the
        /// next pass so that one refresh never yields two points.
        /// </summary>
        private DateTime _lastChartSampleTime = DateTime.MinValue;
        private bool _gridInitialized;
        // Set by InitGrids: the community lines of the charts that no Set*Series method names are
        // rebuilt by the first community line of the pass, with that call's showComm.
        private bool _otherCommunityPending;

        /// <summary>
        /// Each entry pairs a sample key with the getter read at each refresh. Page counts convert
        /// to MB as pages × 8 / 1024: for example, 128000 pages × 8 = 1024000 KB, which is 1000 MB.
        /// </summary>
        private static readonly (string Key, Func<SqlServerDt, double> Value)[] ChartCounters =
        {
            ("AllConns", s => s.AllProcessesCount),
            ("ActiveConns", s => s.ActiveProcessesCount),
            ("BlockedConns", s => s.BlockedProcessesCount),
            ("BlockingConns", s => s.BlockingProcessesCount),
            ("CpuMs", s => s.TotalCpuMs),
            ("IoReads", s => s.TotalReads),
            ("IoWrites", s => s.TotalWrites),
            ("NetworkSent", s => s.TotalPacketsSent),
            ("NetworkReceived", s => s.TotalPacketsReceived),
            ("NetworkError", s => s.TotalPacketErrors),
            ("BufferPageLookups", s => s.BufferPageLookupsSec),
            ("BufferLazyWrites", s => s.BufferLazyWritesSec),
            ("BufferReadAhead", s => s.BufferReadaheadPagesSec),
            ("IndexLookups", s => s.IndexLookupsSec),
            ("IndexScans", s => s.IndexScansSec),
            ("IndexSeeks", s => s.IndexSeeksSec),
            ("IndexUpdates", s => s.IndexUpdatesSec),
            ("BufferDatabaseMb", s => s.BufferDatabasePages * 8 / 1024d),
            ("BufferStolenMb", s => s.BufferStolenPages * 8 / 1024d),
            ("BufferFreeMb", s => s.BufferFreePages * 8 / 1024d),
            ("BufferRatio", s => s.BufferCacheHitRatio),
            ("PlanRatio", s => s.PlanCacheHitRatio),
            ("Batches", s => s.BatchRequestsSec),
            ("Compilations", s => s.SQLCompilationsSec),
            ("Recompilations", s => s.SQLReCompilationsSec),
            ("BulkCopy", s => s.BulkCopyThroughputSec),
            ("Backup", s => s.BackupRestoreThroughputSec),
            ("Shrink", s => s.ShrinkDataMovementMBytesSec),
            ("Deadlocks", s => s.DeadLocksSec),
            ("TransSec", s => s.TransactionsSec),
            ("PhysicalMemInUse", s => s.PhysicalMemoryInUseMb),
            ("BufferPagePhysicalReads", s => s.BufferPagePhysicalReadsSec),
            ("BufferPagePhysicalWrites", s => s.BufferPagePhysicalWritesSec),
            ("TempDbLogTotal", s => (s.TempDb()?.LogFilesSizeKb ?? 0) / 1024),
            ("TempDbLogUsed", s => (s.TempDb()?.LogFilesUsedSizeKb ?? 0) / 1024),
            ("InstanceTotalMb", s => s.InstanceTotalKB / 1024d),
            ("InstanceTargetMb", s => s.InstanceTargetKB / 1024d),
            ("InstanceMaxMb", s => s.MaxServerMb),
            ("OtherMemoryMb", s => Math.Max(0, s.PhysicalMemoryInUseMb - s.InstanceTotalKB / 1024d)),
            ("OsAvailableMb", s => s.OsAvailableMb),
            ("PlanCacheMb", s => s.PlanCachePages * 8 / 1024d),
            ("WorkspaceMaxMb", s => s.MaximumWorkspaceMemoryKB / 1024d),
            ("WorkspaceGrantedMb", s => s.GrantedWorkspaceMemoryKB / 1024d),
            ("FreeListStalls", s => s.FreeListStallsSec),
            ("Ple", s => s.BufferPageLifeExpectancy),
            ("GrantsOutstanding", s => s.MemoryGrantsOutstanding),
            ("GrantsPending", s => s.MemoryGrantsPending),
            ("HardFaults", s => s.MemoryPagesSec),
        };

        /// <summary>
        /// The match on the name is case-insensitive. This returns null when no tempdb child is
        /// listed, and the tempdb counters then record 0.
        /// </summary>
        private SqlDb TempDb()
        {
            lock (ChildSqlDbs)
            {
                return ChildSqlDbs.FirstOrDefault(x => string.Equals(x.Name, "tempdb", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The point collections are get-only and never replaced. Fill clears and refills them in
        /// place, so a series bound once follows every rebuild.
        /// </summary>
        public ObservableCollection<IgSeriesDataPoint> AllConnsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> ActiveConnsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BlockedConnsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BlockingConnsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CpuMsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IoReadsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IoWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> NetworkSentPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> NetworkReceivedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> NetworkErrorPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferPageLookupsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferLazyWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferReadAheadPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IndexLookupsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IndexScansPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IndexSeeksPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IndexUpdatesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferDatabaseMbPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferStolenMbPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferFreeMbPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferRatioPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> PlanRatioPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BatchesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CompilationsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> RecompilationsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BulkCopyPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BackupPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> ShrinkPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> DeadlocksPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> TransSecPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> PhysicalMemInUsePoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferPagePhysicalReadsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferPagePhysicalWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> RingBufferSqlCpuPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> TempDbLogTotalPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> TempDbLogUsedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        // The server memory page's own series (View/Sql/SqlServerMemory.xaml).
        public ObservableCollection<StackedSeriesDataPoint> MemUsePoints { get; } = new ObservableCollection<StackedSeriesDataPoint>();
        public ObservableCollection<StackedSeriesDataPoint> BufferPagesPoints { get; } = new ObservableCollection<StackedSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> InstanceTotalPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> InstanceTargetPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> InstanceMaxPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> PlanCacheMbPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> WorkspaceMaxPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> WorkspaceGrantedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> FreeListStallsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> PlePoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> PleAvgPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> GrantsOutstandingPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> GrantsPendingPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> HardFaultsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityAllConnsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityRequestsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBlockedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBlockingPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityCpuMsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityDiskReadsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityDiskWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityNetworkSentPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityNetworkReceivedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBufferLookupsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBufferWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBufferReadAheadPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityIndexLookupsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityIndexScansPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityIndexSeeksPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityIndexUpdatesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityCpuPcSqlPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityCpuPcTotalPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBufferTotalPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBufferRatioPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityPlanRatioPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBatchesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityCompilationsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityReCompilationsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBackupPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBulkInsertPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityTransSecPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityTempDbSizePoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityTempDbUsedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityPhysicalMbUsedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBufferIoReadsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CommunityBufferIoWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();

        /// <summary>
        /// Samples are added before the base call, so whatever follows from it already sees this
        /// refresh's points.
        /// </summary>
        protected override void OnDataRefreshed(EventArgs e)
        {
            AddChartSamples();
            base.OnDataRefreshed(e);
        }

        /// <summary>
        /// A pass that took no new sample (disconnected or failed) adds nothing.
        /// </summary>
        private void AddChartSamples()
        {
            // This skips passes that took no new sample, so a raise with the same
            // LastTimeRefreshed adds no second point at the same time. A pass before the first
            // refresh (MinValue) or while disconnected adds nothing either.
            if (!IsConnected || LastTimeRefreshed == DateTime.MinValue || LastTimeRefreshed == _lastChartSampleTime)
                return;
            lock (_chartSamplesLock)
            {
                _lastChartSampleTime = LastTimeRefreshed;
                foreach (var counter in ChartCounters)
                {
                    // A key's list is created on its first sample.
                    if (!_chartSamples.TryGetValue(counter.Key, out var samples))
                        _chartSamples[counter.Key] = samples = new LinkedList<KeyValuePair<DateTime, double>>();
                    // All counters in one pass share the same time stamp, LastTimeRefreshed.
                    samples.AddLast(new KeyValuePair<DateTime, double>(LastTimeRefreshed, counter.Value(this)));
                    // Each list keeps at most CollectionDataPoints samples, oldest first. If
                    // CollectionDataPoints is zero or less, every list ends the pass empty.
                    while (samples.Count > CollectionDataPoints)
                        samples.RemoveFirst();
                }
                // The ring buffer already holds the CPU history; it is copied here, on the
                // refreshing thread, so the UI thread never reads it while it is replaced.
                _ringBufferSqlCpuSamples = ListRingBufferSqlCpu.OrderBy(x => x.Key).ToList();
            }
        }

        /// <summary>
        /// This returns a copy taken under the lock, so the UI thread can enumerate it while the
        /// refreshing thread appends and trims. An unknown key gives an empty list.
        /// </summary>
        private List<KeyValuePair<DateTime, double>> Samples(string key)
        {
            lock (_chartSamplesLock)
            {
                return _chartSamples.TryGetValue(key, out var samples)
                    ? samples.ToList()
                    : new List<KeyValuePair<DateTime, double>>();
            }
        }

        /// <summary>
        /// The collection is cleared and then refilled one point at a time, so a bound chart sees a
        /// reset followed by one add per sample.
        /// </summary>
        private static void Fill(ObservableCollection<IgSeriesDataPoint> points, IEnumerable<KeyValuePair<DateTime, double>> samples)
        {
            points.Clear();
            foreach (var sample in samples)
                points.Add(new IgSeriesDataPoint { X = sample.Key, Y = sample.Value });
        }

        private void Fill(ObservableCollection<IgSeriesDataPoint> points, string key)
        {
            Fill(points, Samples(key));
        }

        /// <summary>
        /// The community line at the given average across the times of the key's samples, or
        /// empty when showComm is false.
        /// </summary>
        private void FillCommunity(ObservableCollection<IgSeriesDataPoint> points, bool showComm, string key, double average)
        {
            FillCommunity(points, showComm, Samples(key), average);
        }

        /// <summary>
        /// The samples supply only the X times; their values are ignored.
        /// </summary>
        private void FillCommunity(ObservableCollection<IgSeriesDataPoint> points, bool showComm,
            IEnumerable<KeyValuePair<DateTime, double>> samples, double average)
        {
            // The flag is cleared before SetOtherCommunitySeries runs because that method calls
            // back into FillCommunity. If the flag were still set, each of those calls would start
            // the pass again and never return.
            if (_otherCommunityPending)
            {
                _otherCommunityPending = false;
                SetOtherCommunitySeries(showComm);
            }

            // The collection is cleared before showComm is tested, so hiding the community
            // averages empties the line instead of leaving stale points.
            points.Clear();
            if (!showComm)
                return;
            // Only the samples' times are used; every point gets the same Y. For example, an
            // average of 42 over samples at t1, t2 and t3 gives (t1, 42), (t2, 42), (t3, 42).
            foreach (var sample in samples)
                points.Add(new IgSeriesDataPoint { X = sample.Key, Y = average });
        }

        /// <summary>
        /// After this call, the next InitGrids rebuilds its series and marks the other community
        /// lines pending again.
        /// </summary>
        public void ResetGridInitialized()
        {
            _gridInitialized = false;
        }

        /// <summary>
        /// Builds the series that no Set*Series method names: sessions, disk IO, the CPU ring
        /// buffer, deadlocks, index updates and the tempdb log.
        /// </summary>
        public void InitGrids()
        {
            // The series built here are a snapshot taken at the first call. Later samples do not
            // reach them until ResetGridInitialized clears the flag and InitGrids runs again.
            if (_gridInitialized)
                return;
            Fill(AllConnsPoints, "AllConns");
            Fill(ActiveConnsPoints, "ActiveConns");
            Fill(BlockedConnsPoints, "BlockedConns");
            Fill(BlockingConnsPoints, "BlockingConns");
            Fill(IoReadsPoints, "IoReads");
            Fill(IoWritesPoints, "IoWrites");
            Fill(DeadlocksPoints, "Deadlocks");
            Fill(IndexUpdatesPoints, "IndexUpdates");
            Fill(TempDbLogTotalPoints, "TempDbLogTotal");
            Fill(TempDbLogUsedPoints, "TempDbLogUsed");
            List<KeyValuePair<DateTime, double>> ringBuffer;
            // Only the reference is taken under the lock. The list it points to is never changed
            // after it is assigned.
            lock (_chartSamplesLock)
            {
                ringBuffer = _ringBufferSqlCpuSamples;
            }
            Fill(RingBufferSqlCpuPoints, ringBuffer);
            // This is set only after RingBufferSqlCpuPoints has been filled, because the pending
            // pass reads that collection for the times of the two CPU community lines.
            _otherCommunityPending = true;
            _gridInitialized = true;
        }

        private void SetOtherCommunitySeries(bool showComm)
        {
            // The community averages are read once for the whole pass.
            var community = App.CommunitySqlMetrics;
            FillCommunity(CommunityAllConnsPoints, showComm, "AllConns", community.AvgAllSessions);
            FillCommunity(CommunityRequestsPoints, showComm, "ActiveConns", community.AvgActiveSessions);
            FillCommunity(CommunityBlockedPoints, showComm, "BlockedConns", community.AvgBlockedSessions);
            FillCommunity(CommunityBlockingPoints, showComm, "BlockingConns", community.AvgBlockingSessions);
            FillCommunity(CommunityDiskReadsPoints, showComm, "IoReads", community.AvgDiskReads);
            FillCommunity(CommunityDiskWritesPoints, showComm, "IoWrites", community.AvgDiskWrites);
            FillCommunity(CommunityIndexUpdatesPoints, showComm, "IndexUpdates", community.AvgIndexUpdates);
            // The CPU community lines take their times from RingBufferSqlCpuPoints as InitGrids
            // last filled it, not from _chartSamples, because the ring buffer carries its own
            // sample times.
            FillCommunity(CommunityCpuPcSqlPoints, showComm, RingBufferSqlCpuPoints.Select(p => new KeyValuePair<DateTime, double>(p.X, p.Y)), community.AvgCpuPcSql);
            // The total line is other plus SQL. For example, AvgCpuPcOther 15 and AvgCpuPcSql 25
            // give a flat line at 40.
            FillCommunity(CommunityCpuPcTotalPoints, showComm, RingBufferSqlCpuPoints.Select(p => new KeyValuePair<DateTime, double>(p.X, p.Y)),
                community.AvgCpuPcOther + community.AvgCpuPcSql);
        }

        /// <summary>
        /// The server memory page's series: memory use (instance, other, OS available) and buffer
        /// pages (database, stolen, free) stacked bottom first, the instance's total, target and
        /// max, plan cache, hit ratios, workspace, free list stalls, buffer activity and physical
        /// IO, page life expectancy and its average, memory grants and hard faults.
        /// </summary>
        public void SetServerMemorySeries()
        {
            // The layers stack as instance, then other, then OS available. For example, instance
            // 10000 MB and physical 12000 MB give other 2000, so the second layer tops at 12000.
            // OS available 4000 then takes the top layer to 16000.
            FillStacked(MemUsePoints, "InstanceTotalMb", "OtherMemoryMb", "OsAvailableMb");
            FillStacked(BufferPagesPoints, "BufferDatabaseMb", "BufferStolenMb", "BufferFreeMb");
            Fill(InstanceTotalPoints, "InstanceTotalMb");
            Fill(InstanceTargetPoints, "InstanceTargetMb");
            Fill(InstanceMaxPoints, "InstanceMaxMb");
            Fill(PlanCacheMbPoints, "PlanCacheMb");
            Fill(BufferRatioPoints, "BufferRatio");
            Fill(PlanRatioPoints, "PlanRatio");
            Fill(WorkspaceMaxPoints, "WorkspaceMaxMb");
            Fill(WorkspaceGrantedPoints, "WorkspaceGrantedMb");
            Fill(FreeListStallsPoints, "FreeListStalls");
            Fill(BufferPageLookupsPoints, "BufferPageLookups");
            Fill(BufferLazyWritesPoints, "BufferLazyWrites");
            Fill(BufferReadAheadPoints, "BufferReadAhead");
            Fill(BufferPagePhysicalReadsPoints, "BufferPagePhysicalReads");
            Fill(BufferPagePhysicalWritesPoints, "BufferPagePhysicalWrites");
            var ple = Samples("Ple");
            Fill(PlePoints, ple);
            // The empty case is handled first because Average throws on an empty sequence.
            // Otherwise, samples of 300, 500 and 400 give a flat line at 400.
            var pleAvg = ple.Count == 0 ? 0 : ple.Average(x => x.Value);
            Fill(PleAvgPoints, ple.Select(x => new KeyValuePair<DateTime, double>(x.Key, pleAvg)));
            Fill(GrantsOutstandingPoints, "GrantsOutstanding");
            Fill(GrantsPendingPoints, "GrantsPending");
            Fill(HardFaultsPoints, "HardFaults");
        }

        /// <summary>
        /// One point per sample time with the three counters' values (they are sampled together).
        /// </summary>
        private void FillStacked(ObservableCollection<StackedSeriesDataPoint> points, string bottom, string middle, string top)
        {
            var y1 = Samples(bottom);
            var y2 = Samples(middle);
            var y3 = Samples(top);
            points.Clear();
            // Each list is copied under its own lock, so a refresh between the three copies can
            // leave them of different lengths. The loop stops at the shortest list, and X comes
            // from the bottom list.
            for (var i = 0; i < Math.Min(y1.Count, Math.Min(y2.Count, y3.Count)); i++)
                points.Add(new StackedSeriesDataPoint { X = y1[i].Key, Y1 = y1[i].Value, Y2 = y2[i].Value, Y3 = y3[i].Value });
        }

        public void SetMemorySeries(bool showComm)
        {
            Fill(PhysicalMemInUsePoints, "PhysicalMemInUse");
            // The community physical memory line spans the PhysicalMemInUse sample times.
            FillCommunity(CommunityPhysicalMbUsedPoints, showComm, "PhysicalMemInUse", App.CommunitySqlMetrics.AvgPhysicalMbUsed);
        }

        /// <summary>
        /// The buffer pool's database and stolen pages in MB, stacked on the buffer pages chart
        /// (their series take them through SetFragmentationTotalSeries/SetFragmentationStolenSeries).
        /// </summary>
        public void SetStackedBufferSeries(bool showComm, int intervalSecs)
        {
            Fill(BufferDatabaseMbPoints, "BufferDatabaseMb");
            Fill(BufferStolenMbPoints, "BufferStolenMb");
        }

        /// <summary>
        /// The buffer pool's free pages in MB: memory held but not used.
        /// </summary>
        public void SetWasteSeries(bool showComm)
        {
            Fill(BufferFreeMbPoints, "BufferFreeMb");
        }

        /// <summary>
        /// The community tempdb size and used lines, across the dashboard's sample times (every
        /// counter is sampled at the same times). The tempdb log's own series are built by InitGrids.
        /// </summary>
        public void SetSpaceUsedSeries(bool showComm)
        {
            var community = App.CommunitySqlMetrics;
            // The community tempdb lines borrow the AllConns sample times, since every counter is
            // sampled together. Size is free plus used: for example, 2000 free and 500 used give a
            // line at 2500.
            FillCommunity(CommunityTempDbSizePoints, showComm, "AllConns", community.AvgTempDbFree + community.AvgTempDbUsed);
            FillCommunity(CommunityTempDbUsedPoints, showComm, "AllConns", community.AvgTempDbUsed);
        }

        /// <summary>
        /// The series is bound to the collection itself. Later Fill calls on BufferDatabaseMbPoints
        /// show up without binding again.
        /// </summary>
        public void SetFragmentationTotalSeries(ref AreaSeries series)
        {
            series.ItemsSource = BufferDatabaseMbPoints;
        }

        public void SetFragmentationStolenSeries(ref AreaSeries series)
        {
            series.ItemsSource = BufferStolenMbPoints;
        }

        public void SetFragmentationFreeSeries(ref AreaSeries series)
        {
            series.ItemsSource = BufferFreeMbPoints;
        }

        public void SetHitRatioSeries(bool showComm)
        {
            Fill(BufferRatioPoints, "BufferRatio");
        }

        public void SetReadAheadSeries(bool showComm)
        {
            Fill(BufferReadAheadPoints, "BufferReadAhead");
            FillCommunity(CommunityBufferReadAheadPoints, showComm, "BufferReadAhead", App.CommunitySqlMetrics.AvgBufferReadAhead);
        }

        public void SetLazyWriteSeries(bool showComm, int intervalSecs)
        {
            Fill(BufferLazyWritesPoints, "BufferLazyWrites");
            FillCommunity(CommunityBufferWritesPoints, showComm, "BufferLazyWrites", App.CommunitySqlMetrics.AvgBufferWrites);
        }

        public void SetLookupsSeries(bool showComm, int intervalSecs)
        {
            Fill(BufferPageLookupsPoints, "BufferPageLookups");
            FillCommunity(CommunityBufferLookupsPoints, showComm, "BufferPageLookups", App.CommunitySqlMetrics.AvgBufferLookups);
        }

        public void SetIndexSeeksSeries(bool showComm)
        {
            Fill(IndexSeeksPoints, "IndexSeeks");
            FillCommunity(CommunityIndexSeeksPoints, showComm, "IndexSeeks", App.CommunitySqlMetrics.AvgIndexSeeks);
        }

        public void SetIndexScansSeries(bool showComm)
        {
            Fill(IndexScansPoints, "IndexScans");
            FillCommunity(CommunityIndexScansPoints, showComm, "IndexScans", App.CommunitySqlMetrics.AvgIndexScans);
        }

        public void SetIndexLookupsSeries(bool showComm, int intervalSecs)
        {
            Fill(IndexLookupsPoints, "IndexLookups");
            FillCommunity(CommunityIndexLookupsPoints, showComm, "IndexLookups", App.CommunitySqlMetrics.AvgIndexLookups);
        }

        /// <summary>
        /// Bulk copy and shrink data movement, with the community bulk insert line.
        /// </summary>
        public void SetDataMovementSeries(bool showComm)
        {
            Fill(BulkCopyPoints, "BulkCopy");
            Fill(ShrinkPoints, "Shrink");
            FillCommunity(CommunityBulkInsertPoints, showComm, "BulkCopy", App.CommunitySqlMetrics.AvgBulkInsert);
        }

        public void SetBackupSeries(bool showComm)
        {
            Fill(BackupPoints, "Backup");
            FillCommunity(CommunityBackupPoints, showComm, "Backup", App.CommunitySqlMetrics.AvgBackup);
        }

        /// <summary>
        /// The community buffer total line on the buffer pages chart.
        /// </summary>
        public void SetBufferCommunitySeries(bool showComm)
        {
            // The community buffer total line takes its times from the BufferDatabaseMb samples.
            FillCommunity(CommunityBufferTotalPoints, showComm, "BufferDatabaseMb", App.CommunitySqlMetrics.AvgBufferMbUsed);
        }

        public void SetPlanHitRatioSeries(bool showComm)
        {
            Fill(PlanRatioPoints, "PlanRatio");
            FillCommunity(CommunityPlanRatioPoints, showComm, "PlanRatio", App.CommunitySqlMetrics.AvgPlanRatio);
        }

        public void SetCacheHitRatioCommunitySeries(bool showComm)
        {
            FillCommunity(CommunityBufferRatioPoints, showComm, "BufferRatio", App.CommunitySqlMetrics.AvgBufferRatio);
        }

        public void SetTransactionsSecCommunitySeries(bool showComm)
        {
            Fill(TransSecPoints, "TransSec");
            FillCommunity(CommunityTransSecPoints, showComm, "TransSec", App.CommunitySqlMetrics.AvgTransSec);
        }

        public void SetBatchesSeries(bool showComm)
        {
            Fill(BatchesPoints, "Batches");
            FillCommunity(CommunityBatchesPoints, showComm, "Batches", App.CommunitySqlMetrics.AvgBatches);
        }

        public void SetCompilationsSeries(bool showComm)
        {
            Fill(CompilationsPoints, "Compilations");
            FillCommunity(CommunityCompilationsPoints, showComm, "Compilations", App.CommunitySqlMetrics.AvgCompilations);
        }

        public void SetRecompilationsSeries(bool showComm)
        {
            Fill(RecompilationsPoints, "Recompilations");
            FillCommunity(CommunityReCompilationsPoints, showComm, "Recompilations", App.CommunitySqlMetrics.AvgReCompilations);
        }

        public void SetBufferPagePhysicalReadsSeries(bool showComm)
        {
            Fill(BufferPagePhysicalReadsPoints, "BufferPagePhysicalReads");
            FillCommunity(CommunityBufferIoReadsPoints, showComm, "BufferPagePhysicalReads", App.CommunitySqlMetrics.AvgBufferIoReads);
        }

        public void SetBufferPagePhysicalWritesSeries(bool showComm)
        {
            Fill(BufferPagePhysicalWritesPoints, "BufferPagePhysicalWrites");
            FillCommunity(CommunityBufferIoWritesPoints, showComm, "BufferPagePhysicalWrites", App.CommunitySqlMetrics.AvgBufferIoWrites);
        }

        public void SetCpuMsSeries(bool showComm, int intervalSecs)
        {
            Fill(CpuMsPoints, "CpuMs");
            FillCommunity(CommunityCpuMsPoints, showComm, "CpuMs", App.CommunitySqlMetrics.AvgCpuMs);
        }

        public void SetNetworkSentSeries(bool showComm)
        {
            Fill(NetworkSentPoints, "NetworkSent");
            FillCommunity(CommunityNetworkSentPoints, showComm, "NetworkSent", App.CommunitySqlMetrics.AvgNetworkSent);
        }

        public void SetNetworkReceivedNetworkSeries(bool showComm)
        {
            Fill(NetworkReceivedPoints, "NetworkReceived");
            FillCommunity(CommunityNetworkReceivedPoints, showComm, "NetworkReceived", App.CommunitySqlMetrics.AvgNetworkReceived);
        }

        public void SetNetworkErrorNetworkSeries(bool showComm)
        {
            // Network errors have no community line.
            Fill(NetworkErrorPoints, "NetworkError");
        }
    }

    /// <summary>
    /// A point of a stacked chart: its time (X) and its layers' values, bottom (Y1) first.
    /// </summary>
    public class StackedSeriesDataPoint
    {
        public DateTime X { get; set; }
        public double Y1 { get; set; }
        public double Y2 { get; set; }
        public double Y3 { get; set; }
    }
}
