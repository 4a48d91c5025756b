/*
 * Holds everything known about one monitored SQL Server instance: connection settings, permission
 * flags, server properties, counter values, observable session and wait collections, and
 * DataTables whose column layouts are fixed when the object is built. The second constructor
 * builds a connection string to master that uses either integrated security or a SQL login. The
 * shared methods derive further state from what has been loaded: BuildRequestsFromMainList splits
 * SessionRequests into running, blocked and blocking sets, SetCpuVarsFromRingBuffer builds CPU
 * series, ProcessIndexActivity turns cumulative index totals into rates against a saved snapshot,
 * and UpdateLists stamps refresh timing and appends trimmed memory series. Child databases are
 * kept in ChildSqlDbs under ChildDbsLock, and DbPerms is read under DbPermsLock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using File = priteZaCommon.DTO.Sql.File;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// One monitored SQL Server instance. In direct mode RefreshSqlData reads the DMVs and catalog
    /// views itself; in service mode a subclass fills the same members from the service's
    /// SqlServerStatusResponse. Either way DataRefreshed is raised after each pass.
    /// </summary>
    public partial class SqlServer : IDisposable, Interfaces.IExEventsProducer
    {
        /// <summary>
        /// Static, so one logger is shared by every instance; being protected, subclasses log
        /// through it as well.
        /// </summary>
        protected static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised only through OnDataRefreshed, with this server as sender.
        /// </summary>
        public event EventHandler DataRefreshed;
        /// <summary>
        /// Shares its delegate type with ConnectivityExceptionEmitted; which of the two fires
        /// depends on whether OnExceptionEmitted or OnConnectivityExceptionEmitted is called, so
        /// subscribers can treat connection failures apart from other errors.
        /// </summary>
        public event ExceptionEmittedEventHandler ExceptionEmitted;
        public event ExceptionEmittedEventHandler ConnectivityExceptionEmitted;

        /// <summary>
        /// Creates the DataTables first and then the four helper objects, each given this instance.
        /// The other constructor chains here through this(), so every instance has its tables and
        /// helpers before any setting is applied.
        /// </summary>
        public SqlServer()
        {
            InitTables();
            Deadlocks = new Deadlocks(this);
            SqlSessionActivity = new SqlSessionActivity(this);
            SqlLogins = new SqlLogins(this);
            ExEvents = new ExEvents(this);
        }

        /// <summary>
        /// Uses one name for Name, DisplayName, ServerName and the data source. The password is
        /// kept in _password as well as inside the connection string. Assigning RefreshIntervalSecs
        /// goes through its setter, so the value is clamped and the set time is recorded.
        /// </summary>
        public SqlServer(string name, int refreshIntervalSecs, string username, string password) : this()
        {
            Name = name;
            DisplayName = name;
            ServerName = name;
            RefreshIntervalSecs = refreshIntervalSecs;
            UserName = username;
            _password = password;
            // Always connects to master, with a fixed application name that the server reports for
            // these sessions. The server certificate is accepted without validation, and the
            // 15-second connect timeout is separate from QueryTimeoutSeconds.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = name,
                InitialCatalog = "master",
                ApplicationName = "quateRo",
                TrustServerCertificate = true,
                ConnectTimeout = 15
            };
            // A null or empty user name selects Windows integrated security. For example, "" gives
            // IntegratedSecurity=true and leaves the password out of the string, while "sa" sets
            // UserID and Password instead.
            if (string.IsNullOrEmpty(username))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = username;
                builder.Password = password;
            }

            // ConnectionString has a public setter, so this is only its starting value and it can
            // be replaced later.
            ConnectionString = builder.ConnectionString;
        }

        /// <summary>
        /// Readonly and assigned only by the second constructor, so it stays null when the
        /// parameterless constructor is used.
        /// </summary>
        private readonly string _password;

        #region connection and settings

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string ConnectionString { get; set; }
        public bool IsConnected { get; set; }
        public string ErrorMessage { get; set; }
        public string SqlConnectionErrorMessage { get; set; }

        /// <summary>The errors the data collection has met, for the errors summary.</summary>
        public SqlErrorManager SqlErrorManager { get; } = new SqlErrorManager();
        /// <summary>
        /// A query timeout in seconds and a retry period in minutes. These defaults apply unless a
        /// caller overrides them.
        /// </summary>
        public int QueryTimeoutSeconds { get; set; } = 30;
        public int RetryConnectionMinutes { get; set; } = 5;
        public int BackgroundSamplingIntervalMinutes { get; set; }
        /// <summary>
        /// Deadlock detail detection starts on, while every Include flag below starts false until a
        /// caller enables it.
        /// </summary>
        public bool DetectDeadlockDetails { get; set; } = true;
        public bool ExecuteEveryMinuteQueries { get; set; }
        public bool ForceRedrawOnDataRefresh { get; set; }
        public bool IncludeMiniDbaSessions { get; set; }
        public bool IncludeDefaultTrace { get; set; }
        public bool IncludeDriveCounters { get; set; }
        public bool IncludeQueryFailedJobs { get; set; }

        /// <summary>Agent jobs that failed since the last every-minute pass, read while IncludeQueryFailedJobs.</summary>
        public List<string> FailedJobs { get; set; }

        /// <summary>Default trace events that alerts test, since the last every-minute pass, read while IncludeDefaultTrace.</summary>
        public List<DefaultTraceEvent> DefaultTraceEvents { get; set; }
        public bool IncludeQueryFullQueryText { get; set; }
        public bool IncludeQueryWaits { get; set; }
        public bool WaitsBeingSkipped { get; set; }

        /// <summary>
        /// Starts at 5 without passing through the setter, so RefreshIntervalSecsSetTime stays at
        /// default(DateTime) until the property is first assigned.
        /// </summary>
        private int _refreshIntervalSecs = 5;

        /// <summary>Seconds between refreshes; never below 1, so rates can divide by it.</summary>
        public int RefreshIntervalSecs
        {
            get => _refreshIntervalSecs;
            // Clamps the value, so 0 or -3 is stored as 1. The setter stamps the current time on
            // every assignment, even when the value does not change.
            set
            {
                _refreshIntervalSecs = value < 1 ? 1 : value;
                RefreshIntervalSecsSetTime = DateTime.Now;
            }
        }

        public DateTime RefreshIntervalSecsSetTime { get; set; }
        public int RefreshCounter { get; set; }
        public DateTime LastTimeRefreshed { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Rounded whole seconds between the last two UpdateLists calls, and 0 until the second
        /// call.
        /// </summary>
        public long ActualSecondsBetweenSamples { get; set; }

        /// <summary>Points kept in each time series: one hour at the refresh interval.</summary>
        public int CollectionDataPoints => Math.Max(2, 3600 / RefreshIntervalSecs);

        /// <summary>
        /// A fixed 3600, which CollectionDataPoints reaches only at a 1-second interval. At 5
        /// seconds the series keep 3600/5 = 720 points; at 2000 seconds, integer division gives 1,
        /// which is raised to the minimum of 2.
        /// </summary>
        public int MaximumDataPoints => 3600;

        #endregion

        #region permissions and server properties

        public string MyServerPerms { get; set; }
        public string AccessLevel { get; set; }
        public string PerfmonSqlCountersConnected { get; set; }
        public bool PerfmonServerCountersConnected { get; set; }
        public string PerfmonInstanceName { get; set; }
        /// <summary>
        /// All the Has flags default to false, so until they are set every permission reads as
        /// absent.
        /// </summary>
        public bool HasViewServerState { get; set; }
        public bool HasReadErrorLog { get; set; }
        public bool HasAlterAnyEventSession { get; set; }
        public bool HasViewAnyDatabase { get; set; }
        public bool HasViewAnyDefinition { get; set; }
        public bool HasAlterTrace { get; set; }
        public bool HasTraceFlag1222 { get; set; }
        public bool DefaultTraceRunning { get; set; }
        public bool HasAlterAnyConnection { get; set; }
        public bool HasSysJobs { get; set; }
        public bool HasSsrs { get; set; }
        public string TraceFlagInfo { get; set; }
        public int TraceCount { get; set; }
        public int TraceFlagCount { get; set; }

        /// <summary>
        /// Most server properties are kept as strings as read; only the year, memory sizes and
        /// start time are typed.
        /// </summary>
        public string MachineName { get; set; }
        public string InstanceName { get; set; }
        public string ProductVersion { get; set; }
        public string ProductName { get; set; }
        public int ProductYear { get; set; }
        public string ProductDescription { get; set; }
        public string ProductLevel { get; set; }
        public string EngineEdition { get; set; }
        public string Edition { get; set; }
        public string ProductEdition { get; set; }
        public string IsClustered { get; set; }
        public string IsIntegratedSecurityOnly { get; set; }
        public string LicenseType { get; set; }
        public string NumLicenses { get; set; }
        public string IsFullTextInstalled { get; set; }
        public string Collation { get; set; }
        public string CollationId { get; set; }
        public string ComparisonStyle { get; set; }
        public string BuildClrVersion { get; set; }
        public string SqlCharSet { get; set; }
        public string SqlCharSetName { get; set; }
        public string SqlSortOrderId { get; set; }
        public string SqlSortOrderName { get; set; }
        public string PhysicalCpus { get; set; }
        public string HyperthreadRatio { get; set; }
        public string LogicalCpus { get; set; }
        public double ServerPhysicalMb { get; set; }
        public string ServerMaxWorkers { get; set; }
        public long MaxServerMb { get; set; }
        public long MinServerMb { get; set; }
        public string IsHadrEnabled { get; set; }
        public string HadrManagerStatus { get; set; }
        public string IsAgentRunning { get; set; }
        public string HostOsPlatform { get; set; }
        public string HostOsDistribution { get; set; }
        public string HostOsRelease { get; set; }
        public DateTime SqlServerStartTime { get; set; }

        /// <summary>Engine edition 8 is an Azure SQL Managed Instance.</summary>
        public bool IsManagedInstance => EngineEdition == "8";

        /// <summary>
        /// A case-insensitive substring test: "Linux" or "linux" in the platform gives true, while
        /// a null or Windows platform gives false.
        /// </summary>
        public bool IsOsLinux => HostOsPlatform != null && HostOsPlatform.IndexOf("Linux", StringComparison.OrdinalIgnoreCase) >= 0;

        #endregion

        #region point in time counters

        /// <summary>
        /// Of the values in this region, the class computes only the two ring buffer CPU values and
        /// the four index rates; every other value stays 0 until assigned. Types are mixed: most
        /// are double, a few float, and CursorsKB is long.
        /// </summary>
        public double TotalReads { get; set; }
        public double TotalWrites { get; set; }
        public double DeadLocksSec { get; set; }
        public double BatchRequestsSec { get; set; }
        public double BufferPageLookupsSec { get; set; }
        public double BufferLazyWritesSec { get; set; }
        public double BufferReadaheadPagesSec { get; set; }
        public double SQLCompilationsSec { get; set; }
        public double SQLReCompilationsSec { get; set; }
        public double BulkCopyThroughputSec { get; set; }
        public double ShrinkDataMovementMBytesSec { get; set; }
        public double BackupRestoreThroughputSec { get; set; }
        public double ErrorsSecTotal { get; set; }
        public double BufferPagePhysicalReadsSec { get; set; }
        public double BufferPagePhysicalWritesSec { get; set; }
        public double WriteTransactionsSec { get; set; }
        public double PageCompressionAttemptsSec { get; set; }
        public double PagesCompressedSec { get; set; }
        public double BufferFreePages { get; set; }
        public double BufferTotalPages { get; set; }
        public double BufferTargetPages { get; set; }
        public double BufferDatabasePages { get; set; }
        public double BufferStolenPages { get; set; }
        public double BufferReservedPages { get; set; }
        public double UserConnections { get; set; }
        public double LogicalConnections { get; set; }
        public double TransactionsGS { get; set; }
        public double ProcessesBlocked { get; set; }
        public double ActiveTempTables { get; set; }
        public double BufferCacheHitRatio { get; set; }
        public double BufferPageLifeExpectancy { get; set; }
        public double PlanCacheHitRatio { get; set; }
        public double PlanCachePages { get; set; }
        public double PlanCacheObjects { get; set; }
        public double PlanCacheObjectsInUse { get; set; }
        public double LockRequestsSec { get; set; }
        public double LockTimeoutsSec { get; set; }
        public double LockWaitsSec { get; set; }
        public double LockWaitTime { get; set; }
        public double LockAvgWaitTimeMs { get; set; }
        public double LockAvgWaitTimeBase { get; set; }
        public float DataFilesSizeKb { get; set; }
        public double LogFilesSizeKb { get; set; }
        public double LogFilesUsedSizeKb { get; set; }
        public double PercentLogUsed { get; set; }
        public double ActiveTransactions { get; set; }
        public double TransactionsSec { get; set; }
        public double LogCacheReadsSec { get; set; }
        public double BulkCopyRowsSec { get; set; }
        public double LogFlushesSec { get; set; }
        public double LogBytesFlushedSec { get; set; }
        public double LogFlushWaitsSec { get; set; }
        public double LogFlushWaitTime { get; set; }
        public double LogTruncations { get; set; }
        public double LogGrowths { get; set; }
        public double LogShrinks { get; set; }
        public double FullScansSec { get; set; }
        public double RangeScansSec { get; set; }
        public double ProbeScansSec { get; set; }
        public double IndexSearchesSec { get; set; }
        public double FreeSpaceScansSec { get; set; }
        public double PagesAllocatedSec { get; set; }
        public double ExtentsAllocatedSec { get; set; }
        public double MixedPageAllocationsSec { get; set; }
        public double ExtentDeallocationsSec { get; set; }
        public double PageDeallocationsSec { get; set; }
        public double PageSplitsSec { get; set; }
        public double TableLockEscalationsSec { get; set; }
        public double ErrorsSecDBOffline { get; set; }
        public double ErrorsSecKillConnection { get; set; }
        public double ErrorsSecUser { get; set; }
        public double ErrorsSecInfo { get; set; }
        public double ConnectionMemoryKB { get; set; }
        public double GrantedWorkspaceMemoryKB { get; set; }
        public double LockMemoryKB { get; set; }
        public double MaximumWorkspaceMemoryKB { get; set; }
        public double OptimizerMemoryKB { get; set; }
        public double SQLCacheMemoryKB { get; set; }
        public double InstanceTargetKB { get; set; }
        public double InstanceTotalKB { get; set; }
        public double Transactions { get; set; }
        public double LongestTransactionRunningTime { get; set; }
        public double FreeSpaceInTempdbKB { get; set; }
        public double LockWaits { get; set; }
        public double MemoryGrantQueueWaits { get; set; }
        public double LogWriteWaits { get; set; }
        public double LogBufferWaits { get; set; }
        public double NetworkIOWaits { get; set; }
        public double PageLatchWaits { get; set; }
        public double NonPageLatchWaits { get; set; }
        public double WaitsForWorker { get; set; }
        public long CursorsKB { get; set; }
        public float TotalCpuMs { get; set; }
        public float TotalPacketsSent { get; set; }
        public float TotalPacketsReceived { get; set; }
        public float TotalPacketErrors { get; set; }
        public float ErrorsSec { get; set; }
        public double OsAvailableMb { get; set; }
        public double PhysicalMemoryInUseMb { get; set; }
        public double FreeListStallsSec { get; set; }
        public double MemoryGrantsPending { get; set; }
        public double MemoryGrantsOutstanding { get; set; }
        public double MemoryPagesSec { get; set; }
        public string SystemMemoryStateDesc { get; set; }
        public string SystemMemoryStateDescShort { get; set; }

        /// <summary>
        /// Set by SetCpuVarsFromRingBuffer from the newest record; when the source list is empty
        /// the previous value is kept.
        /// </summary>
        public double RingBufferCurrentSqlCpuPc { get; set; }
        public double RingBufferCurrentNonSqlCpuPc { get; set; }

        /// <summary>Index seeks, scans, lookups and updates per second over the last interval, from DbIndexActivity.</summary>
        public double IndexSeeksSec { get; set; }
        public double IndexScansSec { get; set; }
        public double IndexLookupsSec { get; set; }
        public double IndexUpdatesSec { get; set; }

        /// <summary>
        /// Counts every entry in SessionRequests, idle sessions included.
        /// </summary>
        public int AllProcessesCount => SessionRequests.Count;
        /// <summary>
        /// A session counts as active if it has a positive request id or its status is exactly
        /// "running" (case-sensitive). A sleeping session with RequestId 0 is not counted. This
        /// test differs from the Requests filter, which also accepts any non-empty Command.
        /// </summary>
        public int ActiveProcessesCount => SessionRequests.Count(x => x.RequestId > 0 || x.Status == "running");
        /// <summary>
        /// Both counts reflect the last BuildRequestsFromMainList pass, not the current
        /// SessionRequests.
        /// </summary>
        public int BlockedProcessesCount => BlockedRequests.Count;
        public int BlockingProcessesCount => BlockingRequests.Count;

        /// <summary>Mean page life expectancy over the kept samples.</summary>
        public double AvgPageLifeExpectancy => ListPageLifeExpectancy.Count == 0
            ? BufferPageLifeExpectancy
            : ListPageLifeExpectancy.Average(x => x.Value);

        #endregion

        #region collections

        public List<Alert> CurrentlyDisplayedAlerts { get; set; } = new List<Alert>();
        public Dictionary<string, ReplicaPerformance> DbReplicaPerfDictionary { get; set; } = new Dictionary<string, ReplicaPerformance>();

        /// <summary>
        /// SessionRequests can be replaced as a whole, but Requests, BlockingRequests and
        /// BlockedRequests are get-only. Those three are only emptied and refilled, so references
        /// that subscribers hold to them stay valid.
        /// </summary>
        public AsyncObservableCollection<SessionRequest> SessionRequests { get; set; } = new AsyncObservableCollection<SessionRequest>();
        public AsyncObservableCollection<SessionRequest> Requests { get; } = new AsyncObservableCollection<SessionRequest>();
        public AsyncObservableCollection<SessionRequest> BlockingRequests { get; } = new AsyncObservableCollection<SessionRequest>();
        public AsyncObservableCollection<SessionRequest> BlockedRequests { get; } = new AsyncObservableCollection<SessionRequest>();

        public List<File> Files { get; set; } = new List<File>();
        public List<File> ServerFiles { get; set; } = new List<File>();
        public List<ServerProcess> ListServerProcesses { get; set; } = new List<ServerProcess>();
        public List<DriveCounters> LogicalDriveCounters { get; set; } = new List<DriveCounters>();
        public List<DriveCounters> PhysicalDriveCounters { get; set; } = new List<DriveCounters>();
        public List<CpuCoreCounterInfo> CpuCores { get; set; } = new List<CpuCoreCounterInfo>();
        public List<PCntr> ServerPerfCountersList { get; } = new List<PCntr>();
        public List<PCntr> DatabasePerfCountersList { get; } = new List<PCntr>();
        public SqlServerCounters PerfmonCounters { get; set; }

        /// <summary>
        /// Get-only, so wait data is refreshed in place rather than by swapping collections.
        /// </summary>
        public AsyncObservableCollection<WaitTotal> ListTotalWaits { get; } = new AsyncObservableCollection<WaitTotal>();
        public AsyncObservableCollection<WaitChange> ListCurrentWaits { get; } = new AsyncObservableCollection<WaitChange>();
        public AsyncObservableCollection<WaitChange> ListAccumulatingWaits { get; } = new AsyncObservableCollection<WaitChange>();

        public List<AlwaysOnGroup> ListAlwaysOnGroups { get; } = new List<AlwaysOnGroup>();
        public List<AlwaysOnReplica> ListAlwaysOnReplicas { get; } = new List<AlwaysOnReplica>();
        public List<AlwaysOnDatabase> ListAlwaysOnDatabases { get; } = new List<AlwaysOnDatabase>();

        public List<ActiveAgentJob> ActiveJobs { get; set; } = new List<ActiveAgentJob>();

        /// <summary>
        /// Every method here that touches the list takes ChildDbsLock; any new code that reads or
        /// changes it should take that lock too.
        /// </summary>
        public List<SqlDb> ChildSqlDbs { get; } = new List<SqlDb>();
        public object ChildDbsLock { get; } = new object();
        /// <summary>
        /// Guards reads of the DbPerms table, as SyncChildDbMembersFromPerms does.
        /// </summary>
        public object DbPermsLock { get; } = new object();

        /// <summary>
        /// Keyed by ring buffer record time. The two ring buffer lists are filled in place, while
        /// ListCpu is replaced on each SetCpuVarsFromRingBuffer call.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ListRingBufferSqlCpu { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListRingBufferOtherCpu { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListCpu { get; set; } = new List<KeyValuePair<DateTime, double>>();
        /// <summary>
        /// Linked lists, so AddPoint can drop the oldest point from the front cheaply.
        /// </summary>
        public LinkedList<KeyValuePair<DateTime, double>> ListPlanCacheMb { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> ListOtherMemoryMb { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> ListPageLifeExpectancy { get; } = new LinkedList<KeyValuePair<DateTime, double>>();

        /// <summary>
        /// Deadlocks, SqlSessionActivity and SqlLogins are fixed at construction, while ExEvents
        /// has a setter and can be replaced.
        /// </summary>
        public Deadlocks Deadlocks { get; }
        public ExEvents ExEvents { get; set; }
        public SqlSessionActivity SqlSessionActivity { get; }
        public SqlLogins SqlLogins { get; }

        /// <summary>
        /// Only this class can swap these tables; other code fills their rows. Some readers use
        /// column positions (DbIndexActivity by index 0–4, DbPerms by index 0), so the column order
        /// in InitTables must not change.
        /// </summary>
        public DataTable DbProcedureActivity { get; private set; }
        public DataTable DbTriggerActivity { get; private set; }
        public DataTable DbIndexActivity { get; private set; }
        public DataTable DbProperties { get; private set; }
        public DataTable Backups { get; private set; }
        public DataTable DbPerms { get; private set; }
        public DataTable Schedulers { get; private set; }
        public DataTable Traces { get; private set; }
        public DataTable TraceFlags { get; private set; }
        public DataTable DbStorage { get; private set; }
        public DataTable Waits { get; private set; }
        public DataTable SavedWaitsTable { get; private set; }

        /// <summary>
        /// A copy of DbIndexActivity from the previous ProcessIndexActivity call; null before the
        /// first call.
        /// </summary>
        private DataTable _previousIndexActivity;

        /// <summary>
        /// Defines column schemas only; every table starts with no rows.
        /// </summary>
        private void InitTables()
        {
            DbProcedureActivity = NewTable(("dbname", typeof(string)), ("execution_count", typeof(long)), ("physical_reads", typeof(long)),
                ("logical_reads", typeof(long)), ("logical_writes", typeof(long)));
            DbTriggerActivity = NewTable(("dbname", typeof(string)), ("object_id", typeof(int)), ("execution_count", typeof(long)),
                ("total_physical_reads", typeof(long)), ("total_logical_reads", typeof(long)), ("total_logical_writes", typeof(long)));
            DbIndexActivity = NewTable(("dbname", typeof(string)), ("user_seeks", typeof(long)), ("user_scans", typeof(long)),
                ("user_lookups", typeof(long)), ("user_updates", typeof(long)));
            DbProperties = NewTable(("name", typeof(string)), ("state_desc", typeof(string)), ("user_access_desc", typeof(string)),
                ("recovery_model_desc", typeof(string)), ("collation_name", typeof(string)), ("compatibility_level", typeof(int)),
                ("is_in_standby", typeof(bool)), ("is_read_only", typeof(bool)), ("log_reuse_wait_desc", typeof(string)),
                ("is_auto_shrink_on", typeof(bool)), ("snapshot_isolation_state_desc", typeof(string)),
                ("is_auto_create_stats_on", typeof(bool)), ("is_auto_update_stats_on", typeof(bool)),
                ("is_auto_update_stats_async_on", typeof(bool)), ("is_ansi_null_default_on", typeof(bool)),
                ("is_ansi_nulls_on", typeof(bool)), ("is_ansi_padding_on", typeof(bool)), ("is_ansi_warnings_on", typeof(bool)),
                ("is_arithabort_on", typeof(bool)), ("is_concat_null_yields_null_on", typeof(bool)),
                ("is_numeric_roundabort_on", typeof(bool)), ("is_quoted_identifier_on", typeof(bool)),
                ("is_fulltext_enabled", typeof(bool)), ("is_published", typeof(bool)), ("is_subscribed", typeof(bool)),
                ("is_merge_published", typeof(bool)), ("is_distributor", typeof(bool)), ("is_sync_with_backup", typeof(bool)),
                ("is_broker_enabled", typeof(bool)));
            Backups = NewTable(("name", typeof(string)), ("finish_date", typeof(DateTime)));
            DbPerms = NewTable(("db", typeof(string)), ("perm", typeof(string)));
            Schedulers = NewTable(("scheduler_id", typeof(int)), ("cpu_id", typeof(int)), ("status", typeof(string)),
                ("is_online", typeof(bool)), ("current_workers_count", typeof(int)), ("active_workers_count", typeof(int)),
                ("current_tasks_count", typeof(int)), ("work_queue_count", typeof(int)), ("runnable_tasks_count", typeof(int)),
                ("pending_disk_io_count", typeof(int)));
            Traces = NewTable(("reader_spid", typeof(int)), ("login_name", typeof(string)), ("start_time", typeof(DateTime)));
            TraceFlags = NewTable(("flag", typeof(int)), ("status", typeof(bool)), ("global", typeof(bool)), ("session", typeof(bool)));
            DbStorage = NewTable(("dbname", typeof(string)), ("size", typeof(double)), ("unallocated_mb", typeof(double)),
                ("reserved_mb", typeof(double)), ("data_mb", typeof(double)), ("index_mb", typeof(double)), ("unused_mb", typeof(double)));
            // Waits and SavedWaitsTable are separate instances with the same column layout, so
            // rows from one fit the other.
            Waits = NewWaitsTable();
            SavedWaitsTable = NewWaitsTable();
        }

        /// <summary>
        /// Returns a new table on each call, so the two wait tables never share state.
        /// </summary>
        private static DataTable NewWaitsTable()
        {
            return NewTable(("wait_type", typeof(string)), ("pc_of_all_waits", typeof(float)), ("wait_time_ms", typeof(long)),
                ("signal_wait_time_ms", typeof(long)), ("max_wait_time_ms", typeof(long)), ("waiting_tasks_count", typeof(long)),
                ("pc_of_monitored_waits", typeof(float)));
        }

        /// <summary>
        /// Adds the columns in the order given. A repeated name would make DataColumnCollection.Add
        /// throw DuplicateNameException.
        /// </summary>
        private static DataTable NewTable(params (string name, Type type)[] columns)
        {
            var table = new DataTable();
            foreach (var c in columns)
            {
                table.Columns.Add(c.name, c.type);
            }

            return table;
        }

        #endregion

        #region events

        /// <summary>
        /// Virtual so subclasses can extend it. Handlers run synchronously on the calling thread,
        /// and nothing happens when there are no subscribers.
        /// </summary>
        protected virtual void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        protected void OnExceptionEmitted(Exception ex)
        {
            ExceptionEmitted?.Invoke(this, ex);
        }

        protected void OnConnectivityExceptionEmitted(Exception ex)
        {
            ConnectivityExceptionEmitted?.Invoke(this, ex);
        }

        #endregion

        #region rules shared by both modes

        /// <summary>
        /// Rebuilds Requests (sessions running a request), BlockedRequests (requests waiting on
        /// another session) and BlockingRequests (sessions that others wait on) from SessionRequests.
        /// </summary>
        public void BuildRequestsFromMainList()
        {
            // Copies the list while holding its lock, so the rest of the method works on a fixed
            // snapshot.
            List<SessionRequest> all;
            lock (SessionRequests)
            {
                all = SessionRequests.ToList();
            }

            // Collects the distinct session ids that others wait on. A null, non-numeric, zero or
            // negative BlockingSpid is ignored, as is a session naming itself. For example,
            // session 55 with "52" adds 52, session 60 with "60" adds nothing, and several
            // sessions waiting on 52 add it once.
            var blockers = new HashSet<int>();
            foreach (var s in all)
            {
                if (int.TryParse(s.BlockingSpid, out var b) && b > 0 && b != s.SessionId)
                    blockers.Add(b);
            }

            // Each target collection is cleared and refilled under its own lock, so between steps
            // one set can be new while the next is still old.
            lock (Requests)
            {
                Requests.Clear();
                // A request is either a positive RequestId or a non-empty Command.
                foreach (var s in all.Where(x => x.RequestId > 0 || !string.IsNullOrEmpty(x.Command)))
                    Requests.Add(s);
            }

            lock (BlockedRequests)
            {
                BlockedRequests.Clear();
                // Uses the same test as the blockers set, so every blocked session's blocker is in
                // that set.
                foreach (var s in all.Where(x => int.TryParse(x.BlockingSpid, out var b) && b > 0 && b != x.SessionId))
                    BlockedRequests.Add(s);
            }

            lock (BlockingRequests)
            {
                BlockingRequests.Clear();
                // Only blockers present in the snapshot appear. If session 55 waits on 52 but 52
                // is not in SessionRequests, 55 is in BlockedRequests while BlockingRequests lacks
                // 52. In a chain, one session can appear in both sets.
                foreach (var s in all.Where(x => blockers.Contains(x.SessionId)))
                    BlockingRequests.Add(s);
            }
        }

        /// <summary>
        /// The CPU shares of the newest ring buffer record become the current values; ListCpu is
        /// rebuilt as SQL plus other CPU at each record time.
        /// </summary>
        public void SetCpuVarsFromRingBuffer()
        {
            // The newest record by time gives the current value; OrderBy is stable, so among equal
            // times the last one in list order wins.
            if (ListRingBufferSqlCpu.Count > 0)
            {
                RingBufferCurrentSqlCpuPc = ListRingBufferSqlCpu.OrderBy(x => x.Key).Last().Value;
            }

            if (ListRingBufferOtherCpu.Count > 0)
            {
                RingBufferCurrentNonSqlCpuPc = ListRingBufferOtherCpu.OrderBy(x => x.Key).Last().Value;
            }

            // Grouping first stops duplicate timestamps from making ToDictionary throw, and keeps
            // the first value for each time.
            var other = ListRingBufferOtherCpu.GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.First().Value);
            // One point per SQL record, with other CPU added when a record has the same timestamp
            // and 0 otherwise; timestamps found only in the other list are dropped. For example,
            // SQL 20 and other 5 at time t give 25, while SQL 30 alone at t2 gives 30.
            ListCpu = ListRingBufferSqlCpu
                .OrderBy(x => x.Key)
                .Select(x => new KeyValuePair<DateTime, double>(x.Key, x.Value + (other.TryGetValue(x.Key, out var o) ? o : 0)))
                .ToList();
        }

        /// <summary>
        /// Turns the cumulative index usage totals in DbIndexActivity into per-second rates over
        /// the given interval. A total that went down (server restart) gives 0 for that pass.
        /// </summary>
        public void ProcessIndexActivity(int intervalSecs)
        {
            // Guards the divisions below against zero or negative intervals.
            if (intervalSecs < 1)
                intervalSecs = 1;
            double seeks = 0, scans = 0, lookups = 0, updates = 0;
            // On the first call there is no snapshot, so all four rates are 0 and only the
            // snapshot is stored.
            if (_previousIndexActivity != null)
            {
                foreach (DataRow row in DbIndexActivity.Rows)
                {
                    // Matches databases by the name in column 0 with a linear search. A database
                    // missing from the previous snapshot is skipped, so a newly seen database adds
                    // nothing until its second pass.
                    var prev = _previousIndexActivity.Rows.Cast<DataRow>()
                        .FirstOrDefault(x => x[0] as string == row[0] as string);
                    if (prev == null)
                        continue;
                    // Each per-database difference is floored at 0. For example, seeks going from
                    // 1000 to 1600 over 5 seconds give 120/s, while 1000 falling to 200
                    // contributes 0. Convert.ToInt64 throws on DBNull in these columns.
                    seeks += Math.Max(0, Convert.ToInt64(row[1]) - Convert.ToInt64(prev[1]));
                    scans += Math.Max(0, Convert.ToInt64(row[2]) - Convert.ToInt64(prev[2]));
                    lookups += Math.Max(0, Convert.ToInt64(row[3]) - Convert.ToInt64(prev[3]));
                    updates += Math.Max(0, Convert.ToInt64(row[4]) - Convert.ToInt64(prev[4]));
                }
            }

            IndexSeeksSec = seeks / intervalSecs;
            IndexScansSec = scans / intervalSecs;
            IndexLookupsSec = lookups / intervalSecs;
            IndexUpdatesSec = updates / intervalSecs;
            // Copy duplicates both schema and rows, so refilling DbIndexActivity later leaves the
            // snapshot intact.
            _previousIndexActivity = DbIndexActivity.Copy();
        }

        /// <summary>
        /// Appends this pass's memory figures to the time series, keeping CollectionDataPoints
        /// points, and stamps LastTimeRefreshed.
        /// </summary>
        public void UpdateLists(bool needsUpdate)
        {
            // Read once, so the interval and all three points share one timestamp.
            var now = DateTime.Now;
            // The first call only records the time. For example, a previous refresh 4.6 seconds
            // ago gives 5.
            if (LastTimeRefreshed != DateTime.MinValue)
                ActualSecondsBetweenSamples = (long)Math.Round((now - LastTimeRefreshed).TotalSeconds);
            LastTimeRefreshed = now;
            // Runs on every call, including when needsUpdate is false.
            SyncChildDbs();
            if (!needsUpdate)
                return;

            // Pages are 8 KB each, so 12800 pages give 12800 × 8 / 1024 = 100 MB.
            var planCacheMb = PlanCachePages * 8 / 1024d;
            AddPoint(ListPlanCacheMb, now, planCacheMb);
            // Memory in use minus the instance total converted from KB to MB, floored at 0. For
            // example, 8192 MB in use with InstanceTotalKB 6291456 (6144 MB) gives 2048.
            AddPoint(ListOtherMemoryMb, now, Math.Max(0, PhysicalMemoryInUseMb - InstanceTotalKB / 1024d));
            AddPoint(ListPageLifeExpectancy, now, BufferPageLifeExpectancy);
        }

        /// <summary>
        /// Trims from the oldest end while the list is over CollectionDataPoints. If the interval
        /// is raised, one call can drop many points: 720 points kept at 5 seconds, after a change
        /// to 10 seconds, fall to 360 on the next add.
        /// </summary>
        private void AddPoint(LinkedList<KeyValuePair<DateTime, double>> list, DateTime time, double value)
        {
            list.AddLast(new KeyValuePair<DateTime, double>(time, value));
            while (list.Count > CollectionDataPoints)
                list.RemoveFirst();
        }

        /// <summary>Makes every child database re-derive its AlwaysOn state on its next refresh.</summary>
        public void SetChildDbsRequireHadrData()
        {
            MarkChildDbsForRefresh();
        }

        /// <summary>Makes every child database re-derive its summary figures on its next refresh.</summary>
        public void SetChildDbsRequireSummaryData()
        {
            MarkChildDbsForRefresh();
        }

        /// <summary>
        /// Both public setters above reach this same marking, so either one flags every child
        /// database.
        /// </summary>
        private void MarkChildDbsForRefresh()
        {
            lock (ChildDbsLock)
            {
                foreach (var db in ChildSqlDbs)
                    db.MarkAsNeedsRefreshing();
            }
        }

        /// <summary>
        /// Adds a SqlDb for each database named in DbPerms (the databases this login can use)
        /// that is not a child yet; while database properties are known, only online ones.
        /// </summary>
        public void SyncChildDbMembersFromPerms()
        {
            // Takes the distinct, non-empty names in DbPerms column 0 while holding DbPermsLock;
            // the names are copied to a list, so the lock is released before the lookups below.
            // Rows (db1, CONNECT), (db1, SELECT) and (db2, CONNECT) give db1 and db2.
            List<string> names;
            lock (DbPermsLock)
                names = DbPerms.Rows.Cast<DataRow>().Select(r => r[0] as string).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            var online = OnlineDbNames();
            // When the online set is empty no filter applies, so every permitted name passes.
            if (online.Count > 0)
                names = names.Where(online.Contains).ToList();
            // Takes ChildDbsLock and then the list itself; other code that takes both should keep
            // this order.
            lock (ChildDbsLock)
            lock (ChildSqlDbs)
            {
                // Names are compared exactly and case-sensitively. This method only adds
                // databases; none are removed here.
                foreach (var name in names.Where(n => ChildSqlDbs.All(db => db.Name != n)))
                    ChildSqlDbs.Add(CreateSqlDb(name));
            }
        }

        #endregion

        /// <summary>
        /// Only empties the child list, under its lock; events, tables and other collections are
        /// left as they are.
        /// </summary>
        public virtual void Dispose()
        {
            lock (ChildDbsLock)
            {
                ChildSqlDbs.Clear();
            }
        }
    }
}
