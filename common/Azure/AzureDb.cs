/*
 * Holds the monitored state of one database and, in direct mode, fills it by sampling over a SQL
 * connection. RefreshData drives each sample under _refreshLock: it opens a connection, times a
 * probe query as server latency, and runs each Read step through Try. Permissions and properties
 * are read on the first sample and then once a minute, and deadlocks only on the once-a-minute
 * pass. Delta keeps the last raw value of each counter in _previousRaw and divides changes by
 * ActualSecondsBetweenSamples. The session views are rebuilt from SessionRequests, and
 * DataRefreshed follows every RefreshData call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// One Azure SQL database. In direct mode (isDirectConnection) RefreshData reads the database
    /// scoped DMVs itself; in service mode the desktop subclass copies service snapshots into the
    /// same properties. Rates (the ...Sec counters) are the change of the cumulative counters over
    /// the seconds between two samples.
    /// </summary>
    public class AzureDb : IAlertingModel, Interfaces.IExEventsProducer
    {
        protected static readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fixed at construction. When false, RefreshData returns at once, and values reach the
        /// properties from outside, for example through SetSessions or a subclass.
        /// </summary>
        private readonly bool _isDirectConnection;
        /// <summary>
        /// Serialises RefreshData calls, so two samples never interleave their updates of
        /// _previousRaw and the counters.
        /// </summary>
        private readonly object _refreshLock = new object();
        /// <summary>
        /// Last raw value of each cumulative counter, keyed by the short names the callers pass,
        /// such as "batch", or "wait|" plus a wait type. Each key must belong to exactly one
        /// counter, or the rates mix.
        /// </summary>
        private readonly Dictionary<string, double> _previousRaw = new Dictionary<string, double>();
        /// <summary>
        /// MinValue makes the first RefreshData treat the once-a-minute queries as due.
        /// </summary>
        private DateTime _lastEveryMinuteQueries = DateTime.MinValue;
        /// <summary>
        /// While DateTime.Now is at or before this moment, ReadWaits also builds the per-type wait
        /// lists. It is set by IncludeWaitsQuery.
        /// </summary>
        private DateTime _includeWaitsUntil = DateTime.MinValue;

        public AzureDb(string uniqueName, AzureServer parentAzureServer, bool isDirectConnection)
        {
            UniqueName = uniqueName;
            ParentAzureServer = parentAzureServer;
            _isDirectConnection = isDirectConnection;
            // Name is the text after the first slash, so "srv/db1" gives db1. A name without a
            // slash, or null, is used as it stands.
            int slash = uniqueName?.IndexOf('/') ?? -1;
            Name = slash >= 0 ? uniqueName.Substring(slash + 1) : uniqueName;
            DisplayName = Name;
            // Uses the parent's interval, or 5 seconds when there is no parent.
            RefreshIntervalSecs = parentAzureServer?.RefreshIntervalSecs ?? 5;
            Deadlocks = new AzureDbDeadlocks(this);
            ExEvents = new ExEvents(this);
        }

        #region identity and state

        /// <summary>"server/database", as the servers file and the service name the database.</summary>
        public string UniqueName { get; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public AzureServer ParentAzureServer { get; }
        public string ServerName => ParentAzureServer?.Name;
        public string InstanceName => UniqueName;
        /// <summary>
        /// For example, server srv and database db1 give "srv.db1".
        /// </summary>
        public string FullyQualifiedDbName => ServerName + "." + Name;
        /// <summary>
        /// Computed on each read by the parent server for this database's Name.
        /// </summary>
        public string ConnectionString => ParentAzureServer.GetConnectionString(Name);

        public bool IsConnected { get; set; }
        public bool IsDisposed { get; private set; }

        /// <summary>Stands only for a name the service sent, until the database node adds its model.</summary>
        public bool IsNameOnly { get; set; }
        public int RefreshIntervalSecs { get; set; }
        public int QueryTimeoutSeconds { get; set; } = 30;
        /// <summary>
        /// Counts direct samples that connected. Zero makes RefreshData read permissions and
        /// properties.
        /// </summary>
        public int RefreshCounter { get; private set; }
        public DateTime LastTimeRefreshed { get; protected set; } = DateTime.MinValue;
        /// <summary>
        /// The divisor Delta uses for rates. RefreshData never sets it below 1.
        /// </summary>
        public double ActualSecondsBetweenSamples { get; private set; }
        /// <summary>
        /// Reset by RefreshData at the start of each sample: true when 60 seconds or more have
        /// passed since the last once-a-minute pass.
        /// </summary>
        public bool ExecuteEveryMinuteQueries { get; set; }
        /// <summary>
        /// When true, ReadSessions returns each request's whole batch text instead of only the
        /// statement that is running.
        /// </summary>
        public bool IncludeQueryFullQueryText { get; set; }
        public string SqlConnectionErrorMessage { get; set; }
        public List<Alert> CurrentlyDisplayedAlerts { get; set; } = new List<Alert>();
        public AzureDbStatusResponse ServerResponse { get; set; }

        public AzureDbDeadlocks Deadlocks { get; }
        public ExEvents ExEvents { get; }
        public QueryStore QueryStore { get; private set; }

        public event EventHandler DataRefreshed;
        public event ExceptionEmittedEventHandler ExceptionEmitted;

        #endregion

        #region permissions and properties

        public bool HasViewDatabaseState { get; set; }
        public bool HasViewDefinition { get; set; }
        public bool HasAlterEventSession { get; set; }
        public bool HasKillDatabaseConnection { get; set; }

        public string AccessLevel { get; set; }
        public string ServiceTier { get; set; }
        public string ServiceObjective { get; set; }
        public int DtuLimit { get; set; }
        public int CoreCount { get; set; }
        public string ElasticPoolName { get; set; }
        public double AzureAllocatedStorageMb { get; set; }
        public double AzureStorageMb { get; set; }
        public string PropStateDesc { get; set; }
        public string Collation { get; set; }
        public string CompatibilityLevel { get; set; }
        public string ReadOnly { get; set; }
        public string LogReuseWait { get; set; }
        public string SnapshotIsolation { get; set; }
        public string AutoCreateStats { get; set; }
        public string AutoUpdateStats { get; set; }
        public string AutoUpdateStatsAsync { get; set; }
        public string AnsiNullDefault { get; set; }
        public string AnsiNulls { get; set; }
        public string AnsiPadding { get; set; }
        public string AnsiWarnings { get; set; }
        public string ArithAbort { get; set; }
        public string ConcatNullYieldsNull { get; set; }
        public string NumericRoundAbort { get; set; }
        public string QuotedIdentifier { get; set; }
        public string FulltextEnabled { get; set; }
        public string Published { get; set; }
        public string Subscribed { get; set; }
        public string MergePublished { get; set; }
        public string Distributor { get; set; }
        public string SyncWithBackup { get; set; }
        public string BrokerEnabled { get; set; }

        #endregion

        #region sessions and waits

        public int AllSessionsCount { get; set; }
        public List<SessionRequest> SessionRequests { get; } = new List<SessionRequest>();
        public List<SessionRequest> Requests { get; } = new List<SessionRequest>();
        public List<SessionRequest> BlockingRequests { get; } = new List<SessionRequest>();
        public List<SessionRequest> BlockedRequests { get; } = new List<SessionRequest>();

        public List<WaitTotal> ListTotalWaits { get; set; } = new List<WaitTotal>();
        public List<WaitChange> ListCurrentWaits { get; set; } = new List<WaitChange>();
        public List<WaitChange> ListAccumulatingWaits { get; } = new List<WaitChange>();

        /// <summary>DbAvgCpuPc by sample time, for the last hour.</summary>
        public List<KeyValuePair<DateTime, double>> ListCpu { get; } = new List<KeyValuePair<DateTime, double>>();

        /// <summary>Deadlocks the service found since its last snapshot; they join Deadlocks.</summary>
        public List<Deadlock> NewDeadlocks
        {
            get { return _newDeadlocks; }
            set
            {
                // Assigning null clears the property and leaves Deadlocks unchanged. A non-null
                // list is passed on to Deadlocks.AddNew.
                _newDeadlocks = value;
                if (value != null)
                {
                    Deadlocks.AddNew(value);
                }
            }
        }
        private List<Deadlock> _newDeadlocks;

        /// <summary>
        /// In direct mode, this is the number of deadlocks since the previous sample, from the
        /// change in the cumulative lock counter.
        /// </summary>
        public int CurrentDeadlockCount { get; set; }

        #endregion

        #region counters

        /// <summary>
        /// Percentages from the newest row of sys.dm_db_resource_stats.
        /// </summary>
        public double DbAvgCpuPc { get; set; }
        public double DbAvgDataIoPc { get; set; }
        public double DbAvgLogIoPc { get; set; }
        public double DbAvgMemoryPc { get; set; }
        public double DbMaxSessionsPc { get; set; }
        public double DbMaxRequestsPc { get; set; }

        /// <summary>
        /// TotalReads to TotalPacketErrors are per-second rates from ReadIo, and FileReads and
        /// FileWrites are in KB per second. TotalCpuMs and WaitMs are plain changes since the
        /// previous sample, not divided by time.
        /// </summary>
        public double TotalReads { get; set; }
        public double TotalWrites { get; set; }
        public double FileReads { get; set; }
        public double FileWrites { get; set; }
        public double TotalCpuMs { get; set; }
        public double TotalPacketsSent { get; set; }
        public double TotalPacketsReceived { get; set; }
        public double TotalPacketErrors { get; set; }
        public double WaitMs { get; set; }

        /// <summary>
        /// The ...Sec values are per-second rates. ActiveTransactions and Transactions are the
        /// counters' current values.
        /// </summary>
        public double BatchRequestsSec { get; set; }
        public double SQLCompilationsSec { get; set; }
        public double SQLReCompilationsSec { get; set; }
        public double TransactionsSec { get; set; }
        public double WriteTransactionsSec { get; set; }
        public double ActiveTransactions { get; set; }
        public double Transactions { get; set; }

        public double BufferPageLookupsSec { get; set; }
        public double BufferLazyWritesSec { get; set; }
        public double BufferReadaheadPagesSec { get; set; }
        public double BufferPagePhysicalReadsSec { get; set; }
        public double BufferPagePhysicalWritesSec { get; set; }
        public double FreeListStallsSec { get; set; }
        public double BufferHitRatio { get; set; }
        public double PageLifeExpectancy { get; set; }
        /// <summary>
        /// Page counts here are Memory Manager KB values divided by 8, one page being 8 KB.
        /// </summary>
        public double BufferFreePages { get; set; }
        public double BufferTotalPages { get; set; }
        public double BufferTargetPages { get; set; }
        public double BufferDatabasePages { get; set; }
        public double BufferStolenPages { get; set; }
        public double BufferReservedPages { get; set; }

        public double PlanHitRatio { get; set; }
        public double PlanCachePages { get; set; }
        public double PlanCacheObjectsInUse { get; set; }
        public double PlanCacheObjectCount { get; set; }

        public double BulkCopyThroughputSec { get; set; }
        public double BulkCopyRowsSec { get; set; }
        public double BackupRestoreThroughputSec { get; set; }

        public double DataFilesSizeKb { get; set; }
        public double LogFilesSizeKb { get; set; }
        public double LogFilesUsedSizeKb { get; set; }
        public double PercentLogUsed { get; set; }
        public double LogCacheReadsSec { get; set; }
        public double LogFlushesSec { get; set; }
        public double LogBytesFlushedSec { get; set; }
        public double LogFlushWaitsSec { get; set; }
        public double LogFlushWaitTime { get; set; }
        public double LogTruncations { get; set; }
        public double LogGrowths { get; set; }
        public double LogShrinks { get; set; }

        public double ConnectionMemoryKB { get; set; }
        public double GrantedWorkspaceMemoryKB { get; set; }
        public double LockMemoryKB { get; set; }
        public double MaximumWorkspaceMemoryKB { get; set; }
        public double OptimizerMemoryKB { get; set; }
        public double SQLCacheMemoryKB { get; set; }
        public double CursorKB { get; set; }
        public double InstanceTargetKB { get; set; }
        public double InstanceTotalKB { get; set; }
        public double MemoryGrantsPending { get; set; }
        public double MemoryGrantsOutstanding { get; set; }
        public double AvgMemoryGrantWaitMs { get; set; }
        public string SystemMemoryStateDesc { get; set; }
        public string SystemMemoryStateDescShort { get; set; }

        /// <summary>
        /// Index usage is a per-second rate of the user seeks, scans, lookups and updates recorded
        /// for this database.
        /// </summary>
        public double IndexSeeks { get; set; }
        public double IndexScans { get; set; }
        public double IndexLookups { get; set; }
        public double IndexUpdates { get; set; }

        public double TempDbUsedMb { get; set; }
        public double TempDbSizeMb { get; set; }
        public double TempDbLogFilesUsedMb { get; set; }
        public double TempDbLogFilesSizeMb { get; set; }

        public double LogFilesSizeMb => LogFilesSizeKb / 1024;
        public double LogFilesUsedSizeMb => LogFilesUsedSizeKb / 1024;
        /// <summary>
        /// Data plus log file size in MB. For example, 102,400 KB of data and 20,480 KB of log give
        /// 120 MB.
        /// </summary>
        public double StorageSize => (DataFilesSizeKb + LogFilesSizeKb) / 1024;
        public double InstanceTargetMb => InstanceTargetKB / 1024;
        public double InstanceTotalMb => InstanceTotalKB / 1024;
        /// <summary>
        /// Pages back to MB: 2,560 free pages × 8 / 1024 = 20 MB.
        /// </summary>
        public double FreeMb => BufferFreePages * 8 / 1024;
        public double GrantedWorkspaceMemoryMb => GrantedWorkspaceMemoryKB / 1024;
        /// <summary>
        /// Same value as GrantedWorkspaceMemoryMb, under a second name.
        /// </summary>
        public double GrantedMemMb => GrantedWorkspaceMemoryMb;
        public double PlanCacheMb => PlanCachePages * 8 / 1024;

        #endregion

        public void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        /// <summary>
        /// Raises DataRefreshed again with the current values, so a newly bound dashboard shows them
        /// without waiting for the next sample.
        /// </summary>
        public void RefreshDataFromParent()
        {
            // No query runs, so the event carries whatever values the last sample or service
            // update left.
            OnDataRefreshed(EventArgs.Empty);
        }

        /// <summary>Overridden by the desktop model, which applies service snapshots.</summary>
        public virtual void OnRefreshServiceData(AzureDbStatusResponse response)
        {
        }

        /// <summary>The next refreshes (three intervals) also read the wait statistics.</summary>
        public void IncludeWaitsQuery()
        {
            // The window is three intervals from now. With a 5-second interval the lists are built
            // for the next 15 seconds, and an interval of 0 still gives 3 seconds.
            _includeWaitsUntil = DateTime.Now.AddSeconds(Math.Max(RefreshIntervalSecs, 1) * 3);
        }

        public void CreateQueryStore()
        {
            // Built once from the connection string at that moment. Later calls keep the existing
            // instance.
            if (QueryStore == null)
            {
                QueryStore = new QueryStore(ConnectionString);
            }
        }

        /// <summary>Adds one sample to ListCpu and drops samples older than an hour.</summary>
        public void AddValuesToLists(DateTime sampleTime)
        {
            // Trimming is measured from the new sample's time, so a sample at 10:30 removes every
            // point before 09:30.
            lock (ListCpu)
            {
                ListCpu.Add(new KeyValuePair<DateTime, double>(sampleTime, DbAvgCpuPc));
                ListCpu.RemoveAll(x => x.Key < sampleTime.AddHours(-1));
            }
        }

        /// <summary>
        /// Rebuilds Requests (sessions running a request), BlockedRequests (sessions with a
        /// blocking spid) and BlockingRequests (sessions that block another) from SessionRequests.
        /// </summary>
        public void BuildRequestsFromMainList()
        {
            // The blockers set holds the trimmed BlockingSpid of every blocked session. A session
            // counts as blocking when its SessionId, as text, is in that set. For example, session
            // 57 with BlockingSpid " 52" puts 52 in the set, so session 52 joins BlockingRequests.
            // SessionRequests is locked first, then each derived list in turn.
            lock (SessionRequests)
            {
                var blockers = new HashSet<string>(SessionRequests
                    .Where(IsBlocked).Select(x => x.BlockingSpid.Trim()));
                lock (Requests)
                {
                    Requests.Clear();
                    // A session counts as running when its Status is not empty and is neither
                    // sleeping nor dormant, ignoring case.
                    Requests.AddRange(SessionRequests.Where(x => !string.IsNullOrEmpty(x.Status)
                        && !string.Equals(x.Status, "sleeping", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(x.Status, "dormant", StringComparison.OrdinalIgnoreCase)));
                }
                lock (BlockedRequests)
                {
                    BlockedRequests.Clear();
                    BlockedRequests.AddRange(SessionRequests.Where(IsBlocked));
                }
                lock (BlockingRequests)
                {
                    BlockingRequests.Clear();
                    BlockingRequests.AddRange(SessionRequests.Where(x => blockers.Contains(x.SessionId.ToString())));
                }
            }
        }

        /// <summary>
        /// A blank BlockingSpid or one equal to "0" means not blocked. ReadSessions already turns a
        /// 0 blocker into null through NULLIF.
        /// </summary>
        private static bool IsBlocked(SessionRequest s)
        {
            return !string.IsNullOrWhiteSpace(s.BlockingSpid) && s.BlockingSpid.Trim() != "0";
        }

        /// <summary>Replaces the sessions with a list fetched elsewhere (the service).</summary>
        public void SetSessions(List<SessionRequest> sessions)
        {
            // A null list leaves the sessions empty. AllSessionsCount is set inside the lock, and
            // the derived lists are rebuilt right after.
            lock (SessionRequests)
            {
                SessionRequests.Clear();
                if (sessions != null)
                {
                    SessionRequests.AddRange(sessions);
                }
                AllSessionsCount = SessionRequests.Count;
            }
            BuildRequestsFromMainList();
        }

        #region direct queries

        /// <summary>
        /// Opens synchronously; the caller disposes the returned connection.
        /// </summary>
        private SqlConnection OpenConnection()
        {
            var conn = new SqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Direct mode: one sample of everything the dashboards show. A connection failure marks
        /// the database disconnected and keeps the previous values; a failure of one query (for
        /// example a missing permission) is logged and the others still run. DataRefreshed is
        /// raised in every case.
        /// </summary>
        public void RefreshData()
        {
            // In service mode, or after Dispose, there is no sample and no DataRefreshed event.
            if (!_isDirectConnection || IsDisposed)
            {
                return;
            }
            lock (_refreshLock)
            {
                DateTime now = DateTime.Now;
                // A refresh 7.4 seconds after the last gives 7.4. The first sample uses the
                // configured interval instead. Both are floored at 1, so Delta never divides by
                // zero.
                ActualSecondsBetweenSamples = LastTimeRefreshed == DateTime.MinValue
                    ? Math.Max(RefreshIntervalSecs, 1)
                    : Math.Max((now - LastTimeRefreshed).TotalSeconds, 1);
                ExecuteEveryMinuteQueries = (now - _lastEveryMinuteQueries).TotalSeconds >= 60;
                try
                {
                    var sw = Stopwatch.StartNew();
                    using (var conn = OpenConnection())
                    {
                        // The first query on the new connection, so the latency covers opening
                        // plus one round trip. A failure in opening or here goes to the outer
                        // catch and counts as disconnected.
                        conn.ExecuteScalar("SELECT 1", commandTimeout: QueryTimeoutSeconds);
                        ParentAzureServer.ServerLatencyMs = sw.Elapsed.TotalMilliseconds;

                        // On the first sample ExecuteEveryMinuteQueries is true as well, because
                        // _lastEveryMinuteQueries starts at MinValue.
                        if (ExecuteEveryMinuteQueries || RefreshCounter == 0)
                        {
                            Try(() => ReadPermissions(conn), "permissions");
                            Try(() => ReadProperties(conn), "properties");
                        }
                        Try(() => ReadResourceStats(conn), "resource stats");
                        Try(() => ReadPerformanceCounters(conn), "performance counters");
                        Try(() => ReadStorage(conn), "storage");
                        Try(() => ReadTempDb(conn), "tempdb");
                        Try(() => ReadIo(conn), "io");
                        Try(() => ReadSessions(conn), "sessions");
                        // Waits are always read for WaitMs. The per-type lists are built only
                        // inside the window IncludeWaitsQuery opened.
                        Try(() => ReadWaits(conn, now <= _includeWaitsUntil), "waits");
                        Try(() => ReadMemoryGrants(conn), "memory grants");
                    }
                    // Deadlocks are read after this connection is disposed, through Deadlocks' own
                    // call. GetResult blocks this thread, still holding _refreshLock, until that
                    // call ends.
                    if (ExecuteEveryMinuteQueries)
                    {
                        // Set only when the connection succeeded, so after a failed sample the
                        // once-a-minute queries stay due on the next one.
                        _lastEveryMinuteQueries = now;
                        Try(() => Deadlocks.GetDeadLocksFromSql(QueryTimeoutSeconds).GetAwaiter().GetResult(), "deadlocks");
                    }
                    IsConnected = true;
                    ParentAzureServer.IsConnected = true;
                    SqlConnectionErrorMessage = null;
                    // A CPU point is added and the counters advance only when the connection
                    // worked.
                    AddValuesToLists(now);
                    LastTimeRefreshed = now;
                    RefreshCounter++;
                }
                catch (Exception ex)
                {
                    // The previous values stay. LastTimeRefreshed is not moved, so the next rate
                    // divisor also spans the failed interval.
                    _logger.Error(ex, "Azure db refresh failed: " + UniqueName);
                    IsConnected = false;
                    SqlConnectionErrorMessage = ex.Message;
                    ExceptionEmitted?.Invoke(this, ex);
                }
            }
            // Raised outside the lock, after success or failure alike.
            OnDataRefreshed(EventArgs.Empty);
        }

        /// <summary>
        /// Logs at Debug level only. Properties the failed step had not yet assigned keep their
        /// earlier values.
        /// </summary>
        private void Try(Action action, string what)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Azure db " + UniqueName + " " + what + " query failed");
            }
        }

        /// <summary>
        /// The change of a cumulative counter since the previous sample, per second when perSecond.
        /// The first sample, or a counter that went down (reset), gives 0.
        /// </summary>
        private double Delta(string key, double raw, bool perSecond = true)
        {
            double result = 0;
            // For example, a previous 10,000 and a raw 10,450 over 7.5 seconds give 60 per second.
            // A raw of 9,000 gives 0 and becomes the new baseline.
            if (_previousRaw.TryGetValue(key, out var previous) && raw >= previous)
            {
                result = raw - previous;
                if (perSecond)
                {
                    result /= ActualSecondsBetweenSamples;
                }
            }
            // Stored even on the first sample and after a reset, so the next call measures from
            // here.
            _previousRaw[key] = raw;
            return result;
        }

        /// <summary>
        /// Turns a bit column into "True" or "False"; a null value gives "False".
        /// </summary>
        private static string OnOff(object value)
        {
            return Convert.ToBoolean(value) ? "True" : "False";
        }

        private Dictionary<string, bool> ReadPermissions(SqlConnection conn)
        {
            var row = (IDictionary<string, object>)conn.QuerySingle(
                "SELECT ISNULL(HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'VIEW DATABASE STATE'), 0) AS HasViewDatabaseState, " +
                "ISNULL(HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'VIEW DEFINITION'), 0) AS HasViewDefinition, " +
                "ISNULL(HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'ALTER ANY DATABASE EVENT SESSION'), 0) AS HasAlterEventSession, " +
                "ISNULL(HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'KILL DATABASE CONNECTION'), 0) AS HasKillDatabaseConnection",
                commandTimeout: QueryTimeoutSeconds);
            // After ISNULL each result is 1 or 0, so a comparison with 1 gives the flag.
            var dic = row.ToDictionary(x => x.Key, x => Convert.ToInt32(x.Value) == 1);
            HasViewDatabaseState = dic["HasViewDatabaseState"];
            HasViewDefinition = dic["HasViewDefinition"];
            HasAlterEventSession = dic["HasAlterEventSession"];
            HasKillDatabaseConnection = dic["HasKillDatabaseConnection"];
            // Anything without VIEW DATABASE STATE is reported as Limited.
            AccessLevel = HasViewDatabaseState ? "Full" : "Limited";
            return dic;
        }

        /// <summary>Reads the four database permissions the app needs and sets the flags.</summary>
        public async Task<Dictionary<string, bool>> GetPermissions()
        {
            // Runs on a pool thread with its own connection, outside _refreshLock, and sets the
            // same flags a refresh sets.
            return await Task.Run(() =>
            {
                using (var conn = OpenConnection())
                {
                    return ReadPermissions(conn);
                }
            });
        }

        /// <summary>
        /// One row for the current database. The LEFT JOIN gives a null pool name for a database
        /// outside an elastic pool, which is shown as N/A. QuerySingle throws unless exactly one
        /// row returns, and Try then logs it.
        /// </summary>
        private void ReadProperties(SqlConnection conn)
        {
            const string sql = @"
SELECT d.state_desc, d.collation_name, CAST(d.compatibility_level AS varchar(10)) AS compatibility_level,
       d.is_read_only, d.log_reuse_wait_desc, d.snapshot_isolation_state_desc,
       d.is_auto_create_stats_on, d.is_auto_update_stats_on, d.is_auto_update_stats_async_on,
       d.is_ansi_null_default_on, d.is_ansi_nulls_on, d.is_ansi_padding_on, d.is_ansi_warnings_on,
       d.is_arithabort_on, d.is_concat_null_yields_null_on, d.is_numeric_roundabort_on,
       d.is_quoted_identifier_on, d.is_fulltext_enabled,
       d.is_published, d.is_subscribed, d.is_merge_published, d.is_distributor, d.is_sync_with_backup,
       d.is_broker_enabled,
       CAST(DATABASEPROPERTYEX(DB_NAME(), 'Edition') AS nvarchar(128)) AS edition,
       CAST(DATABASEPROPERTYEX(DB_NAME(), 'ServiceObjective') AS nvarchar(128)) AS service_objective,
       CAST(DATABASEPROPERTYEX(DB_NAME(), 'MaxSizeInBytes') AS bigint) / 1048576.0 AS max_size_mb,
       dso.elastic_pool_name
FROM sys.databases d
LEFT JOIN sys.database_service_objectives dso ON dso.database_id = d.database_id
WHERE d.name = DB_NAME();";
            var r = conn.QuerySingle(sql, commandTimeout: QueryTimeoutSeconds);
            PropStateDesc = r.state_desc;
            Collation = r.collation_name;
            CompatibilityLevel = r.compatibility_level;
            ReadOnly = OnOff(r.is_read_only);
            LogReuseWait = r.log_reuse_wait_desc;
            SnapshotIsolation = r.snapshot_isolation_state_desc;
            AutoCreateStats = OnOff(r.is_auto_create_stats_on);
            AutoUpdateStats = OnOff(r.is_auto_update_stats_on);
            AutoUpdateStatsAsync = OnOff(r.is_auto_update_stats_async_on);
            AnsiNullDefault = OnOff(r.is_ansi_null_default_on);
            AnsiNulls = OnOff(r.is_ansi_nulls_on);
            AnsiPadding = OnOff(r.is_ansi_padding_on);
            AnsiWarnings = OnOff(r.is_ansi_warnings_on);
            ArithAbort = OnOff(r.is_arithabort_on);
            ConcatNullYieldsNull = OnOff(r.is_concat_null_yields_null_on);
            NumericRoundAbort = OnOff(r.is_numeric_roundabort_on);
            QuotedIdentifier = OnOff(r.is_quoted_identifier_on);
            FulltextEnabled = OnOff(r.is_fulltext_enabled);
            Published = OnOff(r.is_published);
            Subscribed = OnOff(r.is_subscribed);
            MergePublished = OnOff(r.is_merge_published);
            Distributor = OnOff(r.is_distributor);
            SyncWithBackup = OnOff(r.is_sync_with_backup);
            BrokerEnabled = OnOff(r.is_broker_enabled);
            ServiceTier = r.edition;
            ServiceObjective = r.service_objective;
            // MaxSizeInBytes divided by 1,048,576 gives MB, so 268,435,456,000 bytes is 256,000
            // MB. A null size gives 0.
            AzureAllocatedStorageMb = r.max_size_mb == null ? 0 : Convert.ToDouble(r.max_size_mb);
            ElasticPoolName = r.elastic_pool_name ?? "N/A";
        }

        private void ReadResourceStats(SqlConnection conn)
        {
            // Only the newest row by end_time is used. An empty view leaves every previous value
            // as it was.
            var r = conn.QueryFirstOrDefault(
                "SELECT TOP (1) avg_cpu_percent, avg_data_io_percent, avg_log_write_percent, avg_memory_usage_percent, " +
                "max_session_percent, max_worker_percent, dtu_limit, cpu_limit " +
                "FROM sys.dm_db_resource_stats ORDER BY end_time DESC", commandTimeout: QueryTimeoutSeconds);
            if (r == null)
            {
                return;
            }
            DbAvgCpuPc = ToDouble(r.avg_cpu_percent);
            DbAvgDataIoPc = ToDouble(r.avg_data_io_percent);
            DbAvgLogIoPc = ToDouble(r.avg_log_write_percent);
            DbAvgMemoryPc = ToDouble(r.avg_memory_usage_percent);
            DbMaxSessionsPc = ToDouble(r.max_session_percent);
            DbMaxRequestsPc = ToDouble(r.max_worker_percent);
            // Limits come back as numbers and are truncated to whole DTUs and cores; a null limit
            // gives 0.
            DtuLimit = (int)ToDouble(r.dtu_limit);
            CoreCount = (int)ToDouble(r.cpu_limit);
        }

        /// <summary>
        /// Null and DBNull both become 0, so a missing column or empty aggregate never throws here.
        /// </summary>
        private static double ToDouble(object value)
        {
            return value == null || value is DBNull ? 0 : Convert.ToDouble(value);
        }

        private void ReadPerformanceCounters(SqlConnection conn)
        {
            // The database counters are kept under the physical database name in Azure SQL Database.
            const string sql = @"
SELECT RTRIM(pc.object_name) AS ObjectName, RTRIM(pc.counter_name) AS CounterName, CAST(pc.cntr_value AS float) AS Value
FROM sys.dm_os_performance_counters pc
WHERE pc.object_name LIKE '%Buffer Manager%' OR pc.object_name LIKE '%Memory Manager%'
   OR pc.object_name LIKE '%SQL Statistics%' OR pc.object_name LIKE '%General Statistics%'
   OR (pc.object_name LIKE '%Plan Cache%' AND pc.instance_name = '_Total')
   OR (pc.object_name LIKE '%Locks%' AND pc.instance_name = '_Total')
   OR (pc.object_name LIKE '%Cursor Manager by Type%' AND pc.instance_name = '_Total')
   OR (pc.object_name LIKE '%:Databases%' AND pc.instance_name =
        (SELECT CAST(physical_database_name AS nvarchar(128)) FROM sys.databases WHERE name = DB_NAME()));";
            var counters = new Dictionary<string, double>();
            foreach (var row in conn.Query(sql, commandTimeout: QueryTimeoutSeconds))
            {
                string obj = row.ObjectName;
                // The key drops object_name up to its first colon and adds the counter name, so
                // "SQLServer:Buffer Manager" with "Page life expectancy" becomes "Buffer
                // Manager|Page life expectancy". A name without a colon is kept whole, since
                // IndexOf gives -1 and Substring starts at 0.
                string key = obj.Substring(obj.IndexOf(':') + 1) + "|" + (string)row.CounterName;
                // A later row with the same key overwrites an earlier one.
                counters[key] = (double)row.Value;
            }
            // A counter the query did not return reads as 0, so its value is 0 and its rate stays
            // 0.
            double C(string key) => counters.TryGetValue(key, out var v) ? v : 0;
            // A ratio counter is divided by its base counter. For example, 980 over a base of
            // 1,000 gives 98 percent. A zero base gives 0.
            double Ratio(string key, string baseKey) => C(baseKey) > 0 ? C(key) / C(baseKey) * 100 : 0;

            // The /sec counters in this view are running totals, so Delta turns each into a rate
            // over the seconds between samples.
            BatchRequestsSec = Delta("batch", C("SQL Statistics|Batch Requests/sec"));
            SQLCompilationsSec = Delta("comp", C("SQL Statistics|SQL Compilations/sec"));
            SQLReCompilationsSec = Delta("recomp", C("SQL Statistics|SQL Re-Compilations/sec"));

            BufferPageLookupsSec = Delta("lookups", C("Buffer Manager|Page lookups/sec"));
            BufferLazyWritesSec = Delta("lazy", C("Buffer Manager|Lazy writes/sec"));
            BufferReadaheadPagesSec = Delta("readahead", C("Buffer Manager|Readahead pages/sec"));
            BufferPagePhysicalReadsSec = Delta("pagereads", C("Buffer Manager|Page reads/sec"));
            BufferPagePhysicalWritesSec = Delta("pagewrites", C("Buffer Manager|Page writes/sec"));
            FreeListStallsSec = Delta("stalls", C("Buffer Manager|Free list stalls/sec"));
            PageLifeExpectancy = C("Buffer Manager|Page life expectancy");
            BufferHitRatio = Ratio("Buffer Manager|Buffer cache hit ratio", "Buffer Manager|Buffer cache hit ratio base");

            ConnectionMemoryKB = C("Memory Manager|Connection Memory (KB)");
            GrantedWorkspaceMemoryKB = C("Memory Manager|Granted Workspace Memory (KB)");
            LockMemoryKB = C("Memory Manager|Lock Memory (KB)");
            MaximumWorkspaceMemoryKB = C("Memory Manager|Maximum Workspace Memory (KB)");
            OptimizerMemoryKB = C("Memory Manager|Optimizer Memory (KB)");
            SQLCacheMemoryKB = C("Memory Manager|SQL Cache Memory (KB)");
            InstanceTargetKB = C("Memory Manager|Target Server Memory (KB)");
            InstanceTotalKB = C("Memory Manager|Total Server Memory (KB)");
            MemoryGrantsOutstanding = C("Memory Manager|Memory Grants Outstanding");
            MemoryGrantsPending = C("Memory Manager|Memory Grants Pending");
            // Memory Manager reports KB; dividing by 8 gives 8 KB pages, which FreeMb turns back
            // into MB.
            BufferFreePages = C("Memory Manager|Free Memory (KB)") / 8;
            BufferDatabasePages = C("Memory Manager|Database Cache Memory (KB)") / 8;
            BufferStolenPages = C("Memory Manager|Stolen Server Memory (KB)") / 8;
            BufferReservedPages = C("Memory Manager|Reserved Server Memory (KB)") / 8;
            BufferTotalPages = InstanceTotalKB / 8;
            BufferTargetPages = InstanceTargetKB / 8;
            CursorKB = C("Cursor Manager by Type|Cursor memory usage");

            PlanCachePages = C("Plan Cache|Cache Pages");
            PlanCacheObjectsInUse = C("Plan Cache|Cache Objects in use");
            PlanCacheObjectCount = C("Plan Cache|Cache Object Counts");
            PlanHitRatio = Ratio("Plan Cache|Cache Hit Ratio", "Plan Cache|Cache Hit Ratio Base");

            TransactionsSec = Delta("tran", C("Databases|Transactions/sec"));
            WriteTransactionsSec = Delta("writetran", C("Databases|Write Transactions/sec"));
            ActiveTransactions = C("Databases|Active Transactions");
            Transactions = C("General Statistics|Transactions");
            LogCacheReadsSec = Delta("logcache", C("Databases|Log Cache Reads/sec"));
            BulkCopyRowsSec = Delta("bulkrows", C("Databases|Bulk Copy Rows/sec"));
            BulkCopyThroughputSec = Delta("bulkthroughput", C("Databases|Bulk Copy Throughput/sec"));
            BackupRestoreThroughputSec = Delta("backup", C("Databases|Backup/Restore Throughput/sec"));
            LogFlushesSec = Delta("flushes", C("Databases|Log Flushes/sec"));
            LogBytesFlushedSec = Delta("flushbytes", C("Databases|Log Bytes Flushed/sec"));
            LogFlushWaitsSec = Delta("flushwaits", C("Databases|Log Flush Waits/sec"));
            LogFlushWaitTime = C("Databases|Log Flush Wait Time");
            LogTruncations = C("Databases|Log Truncations");
            LogGrowths = C("Databases|Log Growths");
            LogShrinks = C("Databases|Log Shrinks");
            // Delta without perSecond gives the number of deadlocks since the previous sample
            // rather than a rate.
            CurrentDeadlockCount = (int)Delta("deadlocks", C("Locks|Number of Deadlocks/sec"), false);

            // Has its own catch for SqlException, so a view this database cannot read does not
            // discard the counters set above.
            try
            {
                var mem = conn.QueryFirstOrDefault("SELECT system_memory_state_desc FROM sys.dm_os_sys_memory", commandTimeout: QueryTimeoutSeconds);
                if (mem != null)
                {
                    SystemMemoryStateDesc = mem.system_memory_state_desc;
                    // Removes the fixed leading phrase, so only the remaining words show.
                    SystemMemoryStateDescShort = SystemMemoryStateDesc?.Replace("Available physical memory is ", "");
                }
            }
            catch (SqlException ex)
            {
                _logger.Debug(ex, "sys.dm_os_sys_memory not readable");
            }
        }

        private void ReadStorage(SqlConnection conn)
        {
            // size and FILEPROPERTY SpaceUsed count 8 KB pages, hence the * 8.0 to get KB; 12,800
            // pages is 102,400 KB. A page count that does not fit in an int is not lost, because
            // the sums are taken as bigint.
            var r = conn.QuerySingle(@"
SELECT SUM(CASE WHEN type = 0 THEN CAST(size AS bigint) ELSE 0 END) * 8.0 AS data_kb,
       SUM(CASE WHEN type = 0 THEN CAST(FILEPROPERTY(name, 'SpaceUsed') AS bigint) ELSE 0 END) * 8.0 AS data_used_kb,
       SUM(CASE WHEN type = 1 THEN CAST(size AS bigint) ELSE 0 END) * 8.0 AS log_kb
FROM sys.database_files;", commandTimeout: QueryTimeoutSeconds);
            DataFilesSizeKb = ToDouble(r.data_kb);
            // Used data space, converted from KB to MB.
            AzureStorageMb = ToDouble(r.data_used_kb) / 1024;
            LogFilesSizeKb = ToDouble(r.log_kb);

            var log = conn.QueryFirstOrDefault(
                "SELECT total_log_size_in_bytes / 1024.0 AS total_kb, used_log_space_in_bytes / 1024.0 AS used_kb, used_log_space_in_percent FROM sys.dm_db_log_space_usage",
                commandTimeout: QueryTimeoutSeconds);
            // When the log view returns a row, its total replaces the log file size read above,
            // and it adds used size and percent.
            if (log != null)
            {
                LogFilesSizeKb = ToDouble(log.total_kb);
                LogFilesUsedSizeKb = ToDouble(log.used_kb);
                PercentLogUsed = ToDouble(log.used_log_space_in_percent);
            }
        }

        private void ReadTempDb(SqlConnection conn)
        {
            // Both sums convert 8 KB pages to MB: 1,280 pages × 8 / 1024 = 10 MB.
            var r = conn.QuerySingle(@"
SELECT SUM(CASE WHEN type = 0 THEN CAST(size AS bigint) ELSE 0 END) * 8 / 1024.0 AS data_mb,
       SUM(CASE WHEN type = 1 THEN CAST(size AS bigint) ELSE 0 END) * 8 / 1024.0 AS log_mb
FROM tempdb.sys.database_files;", commandTimeout: QueryTimeoutSeconds);
            TempDbSizeMb = ToDouble(r.data_mb);
            TempDbLogFilesSizeMb = ToDouble(r.log_mb);
            // Used tempdb space counts allocated extent pages across its data files.
            var used = conn.QuerySingle(
                "SELECT SUM(CAST(allocated_extent_page_count AS bigint)) * 8 / 1024.0 AS used_mb FROM tempdb.sys.dm_db_file_space_usage",
                commandTimeout: QueryTimeoutSeconds);
            TempDbUsedMb = ToDouble(used.used_mb);
            var log = conn.QueryFirstOrDefault(
                "SELECT used_log_space_in_bytes / 1048576.0 AS used_mb FROM tempdb.sys.dm_db_log_space_usage",
                commandTimeout: QueryTimeoutSeconds);
            if (log != null)
            {
                TempDbLogFilesUsedMb = ToDouble(log.used_mb);
            }
        }

        private void ReadIo(SqlConnection conn)
        {
            // One row: file I/O totals from this database's virtual file stats, plus packet,
            // user-session CPU and index usage totals as scalar columns. Every value is cumulative
            // and goes through its own Delta key.
            var r = conn.QuerySingle(@"
SELECT SUM(num_of_reads) AS reads, SUM(num_of_writes) AS writes,
       SUM(num_of_bytes_read) AS bytes_read, SUM(num_of_bytes_written) AS bytes_written,
       @@PACK_SENT AS pack_sent, @@PACK_RECEIVED AS pack_received, @@PACKET_ERRORS AS pack_errors,
       (SELECT SUM(CAST(cpu_time AS bigint)) FROM sys.dm_exec_sessions WHERE is_user_process = 1) AS cpu_ms,
       (SELECT SUM(user_seeks) FROM sys.dm_db_index_usage_stats WHERE database_id = DB_ID()) AS seeks,
       (SELECT SUM(user_scans) FROM sys.dm_db_index_usage_stats WHERE database_id = DB_ID()) AS scans,
       (SELECT SUM(user_lookups) FROM sys.dm_db_index_usage_stats WHERE database_id = DB_ID()) AS lookups,
       (SELECT SUM(user_updates) FROM sys.dm_db_index_usage_stats WHERE database_id = DB_ID()) AS updates
FROM sys.dm_io_virtual_file_stats(DB_ID(), NULL);", commandTimeout: QueryTimeoutSeconds);
            TotalReads = Delta("reads", ToDouble(r.reads));
            TotalWrites = Delta("writes", ToDouble(r.writes));
            FileReads = Delta("bytesread", ToDouble(r.bytes_read)) / 1024;
            FileWrites = Delta("byteswritten", ToDouble(r.bytes_written)) / 1024;
            TotalPacketsSent = Delta("packsent", ToDouble(r.pack_sent));
            TotalPacketsReceived = Delta("packreceived", ToDouble(r.pack_received));
            TotalPacketErrors = Delta("packerrors", ToDouble(r.pack_errors));
            // CPU is the change in total user-session CPU milliseconds since the previous sample,
            // not divided by time.
            TotalCpuMs = Delta("cpu", ToDouble(r.cpu_ms), false);
            IndexSeeks = Delta("seeks", ToDouble(r.seeks));
            IndexScans = Delta("scans", ToDouble(r.scans));
            IndexLookups = Delta("idxlookups", ToDouble(r.lookups));
            IndexUpdates = Delta("updates", ToDouble(r.updates));
        }

        private void ReadSessions(SqlConnection conn)
        {
            // The statement offsets count bytes in Unicode text, so /2 + 1 gives a character
            // position. A start of 100 and an end of 300 take 101 characters from position 51. An
            // end offset of 0 or less takes up to 4000 characters.
            string queryText = IncludeQueryFullQueryText
                ? "t.text"
                : "SUBSTRING(t.text, r.statement_start_offset / 2 + 1, CASE WHEN r.statement_end_offset <= 0 THEN 4000 ELSE (r.statement_end_offset - r.statement_start_offset) / 2 + 1 END)";
            // The LEFT JOIN keeps idle sessions, with request columns defaulted through ISNULL.
            // Only user sessions in this database are listed, and the session running this query
            // is left out through @@SPID.
            string sql = @"
SELECT s.session_id AS SessionId, ISNULL(r.request_id, 0) AS RequestId,
       CAST(NULLIF(r.blocking_session_id, 0) AS varchar(10)) AS BlockingSpid, DB_NAME() AS DbName,
       r.status AS Status, r.command AS Command, " + queryText + @" AS Query,
       s.host_name AS Host, s.login_name AS Login, s.program_name AS Program, s.status AS SessionStatus,
       s.cpu_time AS SessionCpuTime, s.reads AS SessionReads, s.writes AS SessionWrites,
       s.memory_usage AS SessionMemUsage, CAST(s.open_transaction_count AS varchar(10)) AS SessionOpenTranCount,
       s.last_request_end_time AS LastRequestEndTime, CAST(r.open_transaction_count AS varchar(10)) AS OpenTranCount,
       ISNULL(r.start_time, s.last_request_start_time) AS StartTime, ISNULL(r.scheduler_id, 0) AS SchedulerId,
       ISNULL(r.cpu_time, 0) AS CpuTime, ISNULL(r.total_elapsed_time, 0) AS TotalElapsedTime,
       ISNULL(r.reads, 0) AS Reads, ISNULL(r.writes, 0) AS Writes, ISNULL(r.logical_reads, 0) AS LogicalReads,
       ISNULL(r.row_count, 0) AS [RowCount], ISNULL(r.granted_query_memory, 0) AS GrantedQueryMemory,
       r.wait_type AS WaitType, ISNULL(r.wait_time, 0) AS WaitTime, r.last_wait_type AS LastWaitType,
       CONVERT(varchar(130), r.plan_handle, 1) AS PlanHandle
FROM sys.dm_exec_sessions s
LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id
OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) t
WHERE s.is_user_process = 1 AND s.session_id <> @@SPID AND s.database_id = DB_ID();";
            // Columns are aliased to SessionRequest property names, so Dapper maps them by name.
            var sessions = conn.Query<SessionRequest>(sql, commandTimeout: QueryTimeoutSeconds).ToList();
            SetSessions(sessions);
        }

        /// <summary>Reads the sessions now, outside the refresh cycle (the sessions view's refresh).</summary>
        public async Task RefreshSessionsAsync()
        {
            // Uses its own connection and does not take _refreshLock, so it can overlap a
            // RefreshData. Both reach the lists through SetSessions, which locks SessionRequests.
            await Task.Run(() =>
            {
                using (var conn = OpenConnection())
                {
                    ReadSessions(conn);
                }
            });
        }

        private void ReadWaits(SqlConnection conn, bool includeWaitLists)
        {
            // Rows with zero wait time are left out, so each total and percentage covers only
            // types that have waited.
            const string sql = @"
SELECT wait_type AS WaitType, wait_time_ms AS WaitTime, waiting_tasks_count AS WaitingTasksCount,
       signal_wait_time_ms AS SignalWaitTime, wait_time_ms - signal_wait_time_ms AS ResourceWaitTime,
       max_wait_time_ms AS MaxWaitTime
FROM sys.dm_db_wait_stats
WHERE wait_time_ms > 0;";
            var totals = conn.Query<WaitTotal>(sql, commandTimeout: QueryTimeoutSeconds).ToList();
            double allWaits = totals.Sum(w => (double)w.WaitTime);
            foreach (var w in totals)
            {
                w.CalcTotals();
                // A type with 250 ms out of 1,000 ms gives 25 percent. Both percentages are equal,
                // because every type read counts as monitored here.
                w.PcOfAllWaitTypes = allWaits > 0 ? (float)(w.WaitTime / allWaits * 100) : 0;
                w.PcOfMonitoredWaitTypes = w.PcOfAllWaitTypes;
            }
            WaitMs = Delta("waitms", allWaits, false);
            // Skipping leaves the per-type baselines untouched. The first included sample
            // therefore measures from the last included one, and reports nothing for a type seen
            // for the first time.
            if (!includeWaitLists)
            {
                return;
            }

            var current = new List<WaitChange>();
            foreach (var w in totals)
            {
                // Only types whose wait time grew since their baseline enter the current list.
                long change = (long)Delta("wait|" + w.WaitType, w.WaitTime, false);
                if (change > 0)
                {
                    current.Add(new WaitChange { WaitType = w.WaitType, WaitTime = change });
                }
            }
            lock (ListTotalWaits)
            {
                // The lists are replaced with new instances rather than cleared and refilled.
                ListTotalWaits = totals;
            }
            lock (ListCurrentWaits)
            {
                ListCurrentWaits = current;
            }
            // This list only grows: each type's changes add up over every included sample, so 40
            // ms and then 60 ms give 100 ms.
            lock (ListAccumulatingWaits)
            {
                foreach (var cw in current)
                {
                    var aw = ListAccumulatingWaits.FirstOrDefault(x => x.WaitType == cw.WaitType);
                    if (aw != null)
                    {
                        aw.WaitTime += cw.WaitTime;
                    }
                    else
                    {
                        ListAccumulatingWaits.Add(new WaitChange { WaitType = cw.WaitType, WaitTime = cw.WaitTime });
                    }
                }
            }
        }

        private void ReadMemoryGrants(SqlConnection conn)
        {
            // Averages the wait of grants not yet given (grant_time null). With none waiting, AVG
            // returns null and the value becomes 0.
            var r = conn.QuerySingle(
                "SELECT AVG(CAST(wait_time_ms AS float)) AS avg_wait FROM sys.dm_exec_query_memory_grants WHERE grant_time IS NULL",
                commandTimeout: QueryTimeoutSeconds);
            AvgMemoryGrantWaitMs = ToDouble(r.avg_wait);
        }

        /// <summary>Runs a query against the database and returns its first value as text.</summary>
        public async Task<string> ExecuteScalarQuery(string query, int timeoutSecs)
        {
            // Opens its own connection with the caller's timeout. A null or DBNull first value
            // gives null, and any other value is formatted with the invariant culture.
            using (var conn = new SqlConnection(ConnectionString))
            {
                await conn.OpenAsync();
                using (var cmd = new SqlCommand(query, conn) { CommandTimeout = timeoutSecs })
                {
                    var result = await cmd.ExecuteScalarAsync();
                    return result == null || result is DBNull ? null : Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Ends a session with KILL. Returns an empty string on success, otherwise the error.
        /// </summary>
        public async Task<string> KillSession(int spid)
        {
            // Runs on a new connection with QueryTimeoutSeconds. Any exception, including a failed
            // open, is logged and its message returned instead of thrown.
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    await conn.OpenAsync();
                    // KILL takes no parameters; the id is an int, so it is formatted, not concatenated text.
                    using (var cmd = new SqlCommand("KILL " + spid.ToString(System.Globalization.CultureInfo.InvariantCulture), conn))
                    {
                        cmd.CommandTimeout = QueryTimeoutSeconds;
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
                return "";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Kill session " + spid + " failed on " + UniqueName);
                return ex.Message;
            }
        }

        #endregion

        public void Dispose()
        {
            // After this, RefreshData returns at once, and with the handlers cleared no further
            // events reach subscribers.
            IsDisposed = true;
            DataRefreshed = null;
            ExceptionEmitted = null;
        }
    }
}
