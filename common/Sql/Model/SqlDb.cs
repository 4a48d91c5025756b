/*
 * Derives one database's figures from data its parent SqlServer has already gathered, so no query
 * of its own is needed. RefreshData runs only after the server has refreshed again or
 * MarkAsNeedsRefreshing was called. It then reads properties, counters, storage and activity, and
 * sessions, appends one history point per figure, and raises DataRefreshed. Raw cumulative
 * readings persist between passes in _previousRaw and go to each pass's PerfCounterSet together
 * with the seconds elapsed. _history is locked on every access because the chart properties read
 * it as well.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// One database of a monitored server. RefreshData derives its figures from the parent
    /// server's latest pass (database properties, per-database counters, sessions, storage and
    /// activity), so it costs no extra query; each refresh adds one timed point per charted figure
    /// (SqlDb.Charts.cs), and DataRefreshed is raised after it.
    /// </summary>
    public partial class SqlDb : Abstract.AbstractDb, IDisposable
    {
        protected static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Lives as long as the database, while a new PerfCounterSet is built on each pass. This
        /// dictionary carries the last raw readings from one pass to the next.
        /// </summary>
        private readonly Dictionary<string, long> _previousRaw = new Dictionary<string, long>();
        /// <summary>
        /// The key is a figure name such as "Connections". LinkedList lets the trim drop the oldest
        /// point with RemoveFirst. The dictionary is also the lock that every reader and writer of
        /// history takes.
        /// </summary>
        private readonly Dictionary<string, LinkedList<KeyValuePair<DateTime, double>>> _history =
            new Dictionary<string, LinkedList<KeyValuePair<DateTime, double>>>();
        /// <summary>
        /// Holds the stamp of the last pass. MinValue means no pass has run yet, so the first pass
        /// gets 0 elapsed seconds.
        /// </summary>
        private DateTime _previousRefresh = DateTime.MinValue;
        /// <summary>
        /// Starts true, so the first RefreshData runs even when the server's time equals MinValue.
        /// </summary>
        private bool _needsRefreshing = true;

        public event EventHandler DataRefreshed;

        /// <summary>
        /// All four tables get identical columns, so FillProcesses can add rows positionally to any
        /// of them.
        /// </summary>
        public SqlDb()
        {
            AllProcesses = NewProcessesTable();
            ActiveProcesses = NewProcessesTable();
            BlockingProcesses = NewProcessesTable();
            BlockedProcesses = NewProcessesTable();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the tables exist before any refresh.
        /// </summary>
        public SqlDb(SqlServer parentSqlServer, string name) : this()
        {
            ParentSqlServer = parentSqlServer;
            Name = name;
        }

        public override string Name { get; set; }
        public override string ServerName => ParentSqlServer?.Name;
        public SqlServer ParentSqlServer { get; set; }
        /// <summary>The database's Query Store, read through its own connection string.</summary>
        public QueryStore QueryStore => _queryStore ?? (_queryStore = new QueryStore(ConnectionString));

        /// <summary>
        /// Built on first access of QueryStore with the connection string of that moment. Later
        /// changes to Name or to the parent do not reach it.
        /// </summary>
        private QueryStore _queryStore;
        public bool HasRefreshed { get; set; }

        /// <summary>The parent's connection string with this database as the initial catalog.</summary>
        public string ConnectionString
        {
            get
            {
                // Returns null when there is no parent or the parent has no connection string.
                if (ParentSqlServer?.ConnectionString == null)
                    return null;
                // Rebuilt on every get, so it follows the current Name. Every parent setting is
                // kept except the catalog.
                var builder = new SqlConnectionStringBuilder(ParentSqlServer.ConnectionString) { InitialCatalog = Name };
                return builder.ConnectionString;
            }
        }

        #region properties from sys.databases

        public string PropStateDesc { get; set; }
        public string UserAccessDesc { get; set; }
        public string RecoveryModel { get; set; }
        public string Collation { get; set; }
        public string CompatibilityLevel { get; set; }
        public string Standby { get; set; }
        public string ReadOnly { get; set; }
        public string LogReuseWait { get; set; }
        public string AutoShrink { get; set; }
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
        /// <summary>The latest full backup's finish time in msdb, null when there is none.</summary>
        public DateTime? LastFullBackup { get; set; }
        public string BrokerEnabled { get; set; }
        public string Encrypted { get; set; }

        /// <summary>Unknown state counts as online until a refresh says otherwise.</summary>
        public bool IsOnLine => PropStateDesc == null || PropStateDesc == "ONLINE";

        /// <summary>True when the database is an AlwaysOn replica that is not the primary.</summary>
        public bool IsSecondaryReplica
        {
            get
            {
                // Returns false when there is no parent or no local entry of that name.
                var aod = ParentSqlServer?.ListAlwaysOnDatabases.FirstOrDefault(x => x.Name == Name && x.IsLocal);
                return aod != null && !aod.IsPrimaryReplica;
            }
        }

        #endregion

        #region figures

        public double ActiveTransactions { get; set; }
        public double TransactionsSec { get; set; }
        public double LogFilesSizeKb { get; set; }
        public double LogFilesUsedSizeKb { get; set; }
        /// <summary>
        /// Converts KB to MB.
        /// </summary>
        public double LogSize => LogFilesSizeKb / 1024;
        public double PercentLogUsed { get; set; }
        public double LogCacheReadsSec { get; set; }
        public double LogFlushesSec { get; set; }
        public double LogBytesFlushedSec { get; set; }
        public double LogFlushWaitsSec { get; set; }
        public double LogFlushWaitTime { get; set; }
        public double LogTruncations { get; set; }
        public double LogGrowths { get; set; }
        public double LogShrinks { get; set; }
        public double BulkCopyRowsSec { get; set; }
        public double BulkCopyThroughputSec { get; set; }
        public double BackupRestoreThroughputSec { get; set; }
        public double ShrinkDataMovementBytesSec { get; set; }
        /// <summary>
        /// Zero flushes give 0 instead of a division by zero. For example, 40960 bytes flushed over
        /// 10 flushes gives 4096.
        /// </summary>
        public double AvgLogBytesPerFlush => LogFlushesSec > 0 ? LogBytesFlushedSec / LogFlushesSec : 0;

        public double StorageSize { get; set; }
        public double StorageData { get; set; }
        public double StorageIndex { get; set; }
        public double StorageUnused { get; set; }
        public double StorageReserved { get; set; }
        public double StorageUnallocated { get; set; }

        public double ProcedureExecutions { get; set; }
        public double TriggerExecutions { get; set; }
        public double FileReads { get; set; }
        public double FileWrites { get; set; }
        public double IndexSeeks { get; set; }
        public double IndexScans { get; set; }
        public double IndexLookups { get; set; }
        public double IndexUpdates { get; set; }

        /// <summary>
        /// Each maximum is taken over the retained history of its key, and is 0 when there are no
        /// points. "Executions", "DiskIo", "IndexActivity", "DataMovement" and "LogActivity" are
        /// sums recorded for these maximums.
        /// </summary>
        public double MaximumConnections => Max("Connections");
        public double MaximumExecutions => Max("Executions");
        public double MaximumDiskIoMb => Max("DiskIo");
        public double MaximumIndexActivityPerSecond => Max("IndexActivity");
        public double MaximumStorageSize => Max("StorageSize");
        public double MaximumDataMovementMB => Max("DataMovement");
        public double MaximumLogActivity => Max("LogActivity");
        public double MaximumLogFileSizeMb => Max("LogFileSizeMb");
        public double MaximumTransactionsPerSec => Max("TransactionsSec");
        public double MaximumLogFlushWaits => Max("LogFlushWaits");
        public double MaximumLogBytesFlushed => Max("LogBytesFlushed");
        public double MaximumAvgLogBytesPerFlush => Max("AvgLogBytesPerFlush");

        #endregion

        #region sessions

        /// <summary>
        /// These four lists are cleared and refilled by ReadSessions on every pass, without a lock.
        /// </summary>
        public List<SessionRequest> SessionRequests { get; } = new List<SessionRequest>();
        public List<SessionRequest> Requests { get; } = new List<SessionRequest>();
        public List<SessionRequest> BlockingRequests { get; } = new List<SessionRequest>();
        public List<SessionRequest> BlockedRequests { get; } = new List<SessionRequest>();

        /// <summary>The database's sessions, in the columns of sys.sysprocesses.</summary>
        public DataTable AllProcesses { get; }
        public DataTable ActiveProcesses { get; }
        public DataTable BlockingProcesses { get; }
        public DataTable BlockedProcesses { get; }

        /// <summary>
        /// The counts are the row counts as of the last FillProcesses.
        /// </summary>
        public int AllProcessesCount => AllProcesses.Rows.Count;
        public int ActiveProcessesCount => ActiveProcesses.Rows.Count;
        public int BlockingProcessesCount => BlockingProcesses.Rows.Count;
        public int BlockedProcessesCount => BlockedProcesses.Rows.Count;

        /// <summary>
        /// The column order must match the order of values in FillProcesses' Rows.Add.
        /// </summary>
        private static DataTable NewProcessesTable()
        {
            var t = new DataTable();
            t.Columns.Add("spid", typeof(string));
            t.Columns.Add("blocked", typeof(int));
            t.Columns.Add("status", typeof(string));
            t.Columns.Add("loginame", typeof(string));
            t.Columns.Add("hostname", typeof(string));
            t.Columns.Add("program_name", typeof(string));
            t.Columns.Add("dbname", typeof(string));
            t.Columns.Add("cmd", typeof(string));
            t.Columns.Add("cpu_ms", typeof(long));
            t.Columns.Add("physical_io", typeof(long));
            t.Columns.Add("memusage", typeof(long));
            t.Columns.Add("open_tran", typeof(int));
            t.Columns.Add("last_batch", typeof(string));
            t.Columns.Add("lastwaittype", typeof(string));
            t.Columns.Add("waitresource", typeof(string));
            t.Columns.Add("stmt_start", typeof(long));
            t.Columns.Add("stmt_end", typeof(long));
            t.Columns.Add("text", typeof(string));
            return t;
        }

        #endregion

        /// <summary>Asks for the next RefreshData to run even if the server has not refreshed since.</summary>
        public void MarkAsNeedsRefreshing()
        {
            // Makes the next RefreshData run even if the server's LastTimeRefreshed has not
            // changed.
            _needsRefreshing = true;
        }

        /// <summary>Derives this database's figures from the parent server's latest data.</summary>
        public virtual void RefreshData()
        {
            // ParentSqlServer is read once, so the whole pass works on the same server.
            var server = ParentSqlServer;
            if (server == null)
                return;
            // A pass is skipped only when no refresh was requested and the server's stamp still
            // equals the last one taken.
            if (!_needsRefreshing && server.LastTimeRefreshed == _previousRefresh)
                return;
            // Cleared before reading, so a request made during this pass is not lost.
            _needsRefreshing = false;

            var now = DateTime.Now;
            // On the first pass this is 0. Otherwise it is the time from the stored stamp to now;
            // for example, a stamp of 12:00:00 and a now of 12:00:15 gives 15 seconds.
            var seconds = _previousRefresh == DateTime.MinValue ? 0 : (now - _previousRefresh).TotalSeconds;
            // The server's refresh time becomes the stamp, or now if the server has never
            // refreshed. The stamp is both the next skip check and the Key of every history point
            // of this pass.
            _previousRefresh = server.LastTimeRefreshed == DateTime.MinValue ? now : server.LastTimeRefreshed;

            // All reads run before AddHistory, so every point describes this pass. Sessions must
            // be filled before the connection counts are taken from the tables.
            ReadProperties(server);
            ReadCounters(server, seconds);
            ReadStorageAndActivity(server, seconds);
            ReadSessions(server);

            // Every point of this pass gets the same _previousRefresh time.
            AddHistory("Connections", AllProcessesCount);
            AddHistory("ActiveConns", ActiveProcessesCount);
            AddHistory("BlockedConns", BlockedProcessesCount);
            AddHistory("BlockingConns", BlockingProcessesCount);
            AddHistory("Executions", ProcedureExecutions + TriggerExecutions);
            AddHistory("ProcedureExecutions", ProcedureExecutions);
            AddHistory("TriggerExecutions", TriggerExecutions);
            AddHistory("DiskIo", FileReads + FileWrites);
            AddHistory("FileReads", FileReads);
            AddHistory("FileWrites", FileWrites);
            AddHistory("IndexActivity", IndexSeeks + IndexScans + IndexLookups + IndexUpdates);
            AddHistory("IndexSeeks", IndexSeeks);
            AddHistory("IndexScans", IndexScans);
            AddHistory("IndexLookups", IndexLookups);
            AddHistory("IndexUpdates", IndexUpdates);
            AddHistory("StorageSize", StorageSize);
            AddHistory("StorageData", StorageData);
            AddHistory("StorageIndex", StorageIndex);
            AddHistory("StorageUnused", StorageUnused);
            AddHistory("StorageUnallocated", StorageUnallocated);
            // Shrink movement is converted from bytes to MB before it is added to the other two
            // throughputs; for example, 2097152 bytes/sec becomes 2. The other two are added as
            // read.
            AddHistory("DataMovement", BulkCopyThroughputSec + BackupRestoreThroughputSec + ShrinkDataMovementBytesSec / 1048576d);
            AddHistory("BulkCopy", BulkCopyThroughputSec);
            AddHistory("Backup", BackupRestoreThroughputSec);
            AddHistory("Shrink", ShrinkDataMovementBytesSec / 1048576d);
            AddHistory("LogActivity", LogFlushesSec + LogTruncations + LogGrowths + LogShrinks);
            AddHistory("LogFlushes", LogFlushesSec);
            AddHistory("LogFileSizeMb", LogFilesSizeKb / 1024);
            AddHistory("LogUsedMb", LogFilesUsedSizeKb / 1024);
            AddHistory("TransactionsSec", TransactionsSec);
            AddHistory("LogFlushWaits", LogFlushWaitsSec);
            AddHistory("LogBytesFlushed", LogBytesFlushedSec);
            AddHistory("AvgLogBytesPerFlush", AvgLogBytesPerFlush);

            // Set before the event is raised, so handlers already see it true. Handlers run on the
            // refreshing thread.
            HasRefreshed = true;
            DataRefreshed?.Invoke(this, EventArgs.Empty);
        }

        private void ReadProperties(SqlServer server)
        {
            // Takes the latest finish_date among rows with this database's name. Rows with no
            // finish_date are skipped, and Max over none gives null.
            lock (server.Backups)
                LastFullBackup = server.Backups.Rows.Cast<DataRow>().Where(r => r["name"] as string == Name && !r.IsNull("finish_date"))
                    .Select(r => (DateTime?)(DateTime)r["finish_date"]).Max();
            // With no matching row, the properties keep the values of the previous pass.
            var row = server.DbProperties.Rows.Cast<DataRow>().FirstOrDefault(r => r["name"] as string == Name);
            if (row == null)
                return;
            // DBNull becomes null. Every other value becomes its ToString text.
            string Text(string column) => row[column] == DBNull.Value ? null : row[column].ToString();
            PropStateDesc = Text("state_desc");
            UserAccessDesc = Text("user_access_desc");
            RecoveryModel = Text("recovery_model_desc");
            Collation = Text("collation_name");
            CompatibilityLevel = Text("compatibility_level");
            Standby = Text("is_in_standby");
            ReadOnly = Text("is_read_only");
            LogReuseWait = Text("log_reuse_wait_desc");
            AutoShrink = Text("is_auto_shrink_on");
            SnapshotIsolation = Text("snapshot_isolation_state_desc");
            AutoCreateStats = Text("is_auto_create_stats_on");
            AutoUpdateStats = Text("is_auto_update_stats_on");
            AutoUpdateStatsAsync = Text("is_auto_update_stats_async_on");
            AnsiNullDefault = Text("is_ansi_null_default_on");
            AnsiNulls = Text("is_ansi_nulls_on");
            AnsiPadding = Text("is_ansi_padding_on");
            AnsiWarnings = Text("is_ansi_warnings_on");
            ArithAbort = Text("is_arithabort_on");
            ConcatNullYieldsNull = Text("is_concat_null_yields_null_on");
            NumericRoundAbort = Text("is_numeric_roundabort_on");
            QuotedIdentifier = Text("is_quoted_identifier_on");
            FulltextEnabled = Text("is_fulltext_enabled");
            Published = Text("is_published");
            Subscribed = Text("is_subscribed");
            MergePublished = Text("is_merge_published");
            Distributor = Text("is_distributor");
            SyncWithBackup = Text("is_sync_with_backup");
            BrokerEnabled = Text("is_broker_enabled");
        }

        private void ReadCounters(SqlServer server, double seconds)
        {
            List<PCntr> counters;
            // The lock is held only while this database's counters are copied. Everything after
            // that works on the copy.
            lock (server.DatabasePerfCountersList)
                counters = server.DatabasePerfCountersList.Where(c => c.Inst == Name).ToList();
            // With no counters, the figures keep their previous values and replica counters are
            // not read. History points are still added afterwards.
            if (counters.Count == 0)
                return;
            // Built fresh each pass from the persistent _previousRaw and this pass's elapsed
            // seconds.
            var set = new SqlServer.PerfCounterSet(counters, _previousRaw, seconds);
            ActiveTransactions = set.Value("Databases", "Active Transactions", Name);
            TransactionsSec = set.Value("Databases", "Transactions/sec", Name);
            LogFilesSizeKb = set.Value("Databases", "Log File(s) Size (KB)", Name);
            LogFilesUsedSizeKb = set.Value("Databases", "Log File(s) Used Size (KB)", Name);
            PercentLogUsed = set.Value("Databases", "Percent Log Used", Name);
            LogCacheReadsSec = set.Value("Databases", "Log Cache Reads/sec", Name);
            LogFlushesSec = set.Value("Databases", "Log Flushes/sec", Name);
            LogBytesFlushedSec = set.Value("Databases", "Log Bytes Flushed/sec", Name);
            LogFlushWaitsSec = set.Value("Databases", "Log Flush Waits/sec", Name);
            LogFlushWaitTime = set.Value("Databases", "Log Flush Wait Time", Name);
            LogTruncations = set.Value("Databases", "Log Truncations", Name);
            LogGrowths = set.Value("Databases", "Log Growths", Name);
            LogShrinks = set.Value("Databases", "Log Shrinks", Name);
            BulkCopyRowsSec = set.Value("Databases", "Bulk Copy Rows/sec", Name);
            BulkCopyThroughputSec = set.Value("Databases", "Bulk Copy Throughput/sec", Name);
            BackupRestoreThroughputSec = set.Value("Databases", "Backup/Restore Throughput/sec", Name);
            ShrinkDataMovementBytesSec = set.Value("Databases", "Shrink Data Movement Bytes/sec", Name);
            // Replica figures come from the same set, so they are read only when this database has
            // counters.
            ReadReplicaCounters(set, counters);
        }

        private void ReadStorageAndActivity(SqlServer server, double seconds)
        {
            // With no storage row, the six storage figures keep their previous values.
            var storage = server.DbStorage.Rows.Cast<DataRow>().FirstOrDefault(r => r["dbname"] as string == Name);
            if (storage != null)
            {
                StorageSize = Convert.ToDouble(storage["size"]);
                StorageUnallocated = Convert.ToDouble(storage["unallocated_mb"]);
                StorageReserved = Convert.ToDouble(storage["reserved_mb"]);
                StorageData = Convert.ToDouble(storage["data_mb"]);
                StorageIndex = Convert.ToDouble(storage["index_mb"]);
                StorageUnused = Convert.ToDouble(storage["unused_mb"]);
            }

            // The counter list is empty because this set is used only for Delta, with the keys
            // "seeks", "scans", "lookups", "updates", "procedures" and "triggers" in _previousRaw.
            var set = new SqlServer.PerfCounterSet(new List<PCntr>(), _previousRaw, seconds);
            var idx = server.DbIndexActivity.Rows.Cast<DataRow>().FirstOrDefault(r => r["dbname"] as string == Name);
            if (idx != null)
            {
                // Each Delta call names its own key, so the four index readings are tracked apart.
                IndexSeeks = set.Delta("seeks", Convert.ToInt64(idx["user_seeks"]));
                IndexScans = set.Delta("scans", Convert.ToInt64(idx["user_scans"]));
                IndexLookups = set.Delta("lookups", Convert.ToInt64(idx["user_lookups"]));
                IndexUpdates = set.Delta("updates", Convert.ToInt64(idx["user_updates"]));
            }

            // Sums the execution counts of all this database's rows, which is 0 when there are
            // none. Delta is called on every pass, whatever the sum.
            var procs = server.DbProcedureActivity.Rows.Cast<DataRow>().Where(r => r["dbname"] as string == Name)
                .Sum(r => Convert.ToInt64(r["execution_count"]));
            ProcedureExecutions = set.Delta("procedures", procs);
            var triggers = server.DbTriggerActivity.Rows.Cast<DataRow>().Where(r => r["dbname"] as string == Name)
                .Sum(r => Convert.ToInt64(r["execution_count"]));
            TriggerExecutions = set.Delta("triggers", triggers);

            // The files are copied under the server's lock. Reads and writes are the sums of each
            // file's change figures, and 0 when the database has no files.
            List<DTO.Sql.File> files;
            lock (server.Files)
                files = server.Files.Where(f => f.DatabaseName == Name).ToList();
            FileReads = files.Sum(f => (double)f.NumOfReadsChange);
            FileWrites = files.Sum(f => (double)f.NumOfWritesChange);
        }

        private void ReadSessions(SqlServer server)
        {
            List<SessionRequest> all;
            // Only this database's sessions are copied, under the lock.
            lock (server.SessionRequests)
                all = server.SessionRequests.Where(s => s.DbName == Name).ToList();
            // The server's blocker list is reduced to a set of session ids for the membership test
            // below.
            var blockers = new HashSet<int>(server.BlockingRequests.ToList().Select(x => x.SessionId));

            SessionRequests.Clear();
            SessionRequests.AddRange(all);
            Requests.Clear();
            // A session counts as active when it has a request id above 0 or a non-empty command.
            Requests.AddRange(all.Where(s => s.RequestId > 0 || !string.IsNullOrEmpty(s.Command)));
            BlockedRequests.Clear();
            // A session counts as blocked when its BlockingSpid parses to a positive id other than
            // its own. For session 60, "57" counts, while "0", "" or "60" do not.
            BlockedRequests.AddRange(all.Where(s => int.TryParse(s.BlockingSpid, out var b) && b > 0 && b != s.SessionId));
            BlockingRequests.Clear();
            // A session counts as blocking when its id is in the server's blocker set, even if it
            // is blocking sessions of other databases.
            BlockingRequests.AddRange(all.Where(s => blockers.Contains(s.SessionId)));

            // The four tables are rebuilt from the same selections as the lists above.
            FillProcesses(AllProcesses, all);
            FillProcesses(ActiveProcesses, Requests);
            FillProcesses(BlockingProcesses, BlockingRequests);
            FillProcesses(BlockedProcesses, BlockedRequests);
        }

        private static void FillProcesses(DataTable table, IEnumerable<SessionRequest> sessions)
        {
            // Rows from the previous pass are removed before this pass's rows are added.
            table.Clear();
            foreach (var s in sessions)
            {
                // An unparsable value leaves 0.
                int.TryParse(s.BlockingSpid, out var blocked);
                int.TryParse(s.SessionOpenTranCount, out var openTran);
                // Values follow NewProcessesTable's column order. physical_io is reads plus
                // writes, last_batch is formatted text, and stmt_start and stmt_end are always 0.
                table.Rows.Add(s.SessionId.ToString(), blocked, s.Status, s.Login, s.Host, s.Program, s.DbName, s.Command,
                    s.SessionCpuTime, s.SessionReads + s.SessionWrites, s.SessionMemUsage, openTran,
                    s.LastRequestEndTime.ToString("yyyy-MM-dd HH:mm:ss"), s.LastWaitType, s.WaitType, 0L, 0L, s.Query);
            }
        }

        /// <summary>Adds the value at this pass's time, keeping CollectionDataPoints points.</summary>
        private void AddHistory(string key, double value)
        {
            // This is the same lock that Points, StoragePoints and Max take, so readers never see
            // a half-trimmed list.
            lock (_history)
            {
                if (!_history.TryGetValue(key, out var list))
                    _history[key] = list = new LinkedList<KeyValuePair<DateTime, double>>();
                // All of a pass's points share its stamp, which lets StoragePoints pair the four
                // storage series by index.
                list.AddLast(new KeyValuePair<DateTime, double>(_previousRefresh, value));
                // Without a parent the cap is 720. The loop also shrinks a series at once if the
                // cap was lowered.
                var max = ParentSqlServer?.CollectionDataPoints ?? 720;
                while (list.Count > max)
                    list.RemoveFirst();
            }
        }

        private double Max(string key)
        {
            // Returns 0 when the key is missing or its list is empty.
            lock (_history)
                return _history.TryGetValue(key, out var list) && list.Count > 0 ? list.Max(x => x.Value) : 0;
        }

        public virtual void Dispose()
        {
            // With ParentSqlServer null, any later RefreshData returns at once.
            DataRefreshed = null;
            ParentSqlServer = null;
        }
    }
}
