/*
 * Records periodic samples of SQL Server, Azure SQL database, MySQL/MariaDB and PostgreSQL
 * instances into one SQLite file per day and reads them back into history objects. Each Write
 * method gathers counters, waits and JSON detail rows from the live model and hands them to
 * WriteSample. Under one lock, WriteSample picks the day's file, applies the schema, resolves the
 * instance and name ids, inserts everything in one transaction and then deletes old days. On the
 * reading side, PopulateAvailableLogs lists days and display names, and the history getters call
 * Fill; Fill collects counter series per day and uses ReadLists for waits, details and files, then
 * assigns the series by reflection. Caught errors go to OnExceptionEmitted instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;
using Microsoft.ApplicationInsights;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Azure;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// The history log: one SQLite database per day (yyyyMMdd.db) in the log folder, holding counter
    /// and wait samples per logged instance (see LogDbFileSql for the reading side), the sessions,
    /// deadlocks and drives of each sample as JSON rows in details, file sizes and I/O in fileio
    /// and long-running statements' plans in exeplans and mysqlplans. A new day's file
    /// is a copy of the template when there is one. A day's file stops growing at the individual
    /// limit, and the oldest days are deleted while all logs together exceed the total limit.
    /// </summary>
    public partial class LogManager : IDisposable
    {
        /// <summary>
        /// NLog logger for reported exceptions and for the deletion notice when the total size
        /// limit is passed.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs before every write inside its transaction; "if not exists" makes it harmless on an
        /// existing or template-copied file and only adds what is missing. Each logtime column
        /// holds the yyyyMMddHHmmss integer from LogTime. The unique names in countertypes and
        /// waittypes are what the "insert or ignore" in WriteSample relies on. The details index
        /// covers the duplicate check on instance, kind and logtime.
        /// </summary>
        private const string Schema =
            "create table if not exists instances (id integer primary key, name text not null, type integer not null);" +
            "create table if not exists countertypes (id integer primary key, name text not null unique);" +
            "create table if not exists waittypes (id integer primary key, name text not null unique);" +
            "create table if not exists counters (instanceid integer not null, logtime integer not null, counterid integer not null, count real);" +
            "create table if not exists waits (instanceid integer not null, logtime integer not null, typeid integer not null, waittime integer);" +
            "create table if not exists exeplans (instanceid integer not null, logtime integer not null, spid text, plan text);" +
            "create table if not exists fileio (instanceid integer not null, logtime integer not null, dbid integer, fileid integer, name text, " +
            "databasename text, physicalname text, typedesc text, sizemb real, usedmb real, numofreads integer, numofwrites integer, ioreadstallms integer, iowritestallms integer);" +
            "create table if not exists mysqlplans (instanceid integer not null, logtime integer not null, connid integer not null, plantree text, planjson text);" +
            "create table if not exists details (instanceid integer not null, logtime integer not null, kind text not null, data text);" +
            "create index if not exists ix_details on details (instanceid, kind, logtime);";

        private readonly string _logFolder;
        private readonly string _logTemplateFilePath;
        /// <summary>
        /// Compared in whole megabytes against the sum of every *.db file in the log folder.
        /// </summary>
        private readonly int _totalLogsMaxSizeMb;
        /// <summary>
        /// Compared in whole megabytes against the current day's file; once reached, further
        /// samples for that day are dropped without any report.
        /// </summary>
        private readonly int _individualLogMaxSizeMb;
        /// <summary>
        /// In seconds: multiplied by 1000 before being compared with a SQL Server request's elapsed
        /// time, and compared as is with a MySQL session's time.
        /// </summary>
        private readonly int _logExePlanThresholdSeconds;
        /// <summary>
        /// May be null; OnExceptionEmitted checks before tracking.
        /// </summary>
        private readonly TelemetryClient _aiTelemetry;
        /// <summary>
        /// Serialises WriteSample, so the size check, template copy, instance lookup-or-insert and
        /// old-file deletion of one sample do not interleave with another's.
        /// </summary>
        private readonly object _writeLock = new object();

        /// <summary>
        /// Raised for each exception caught while listing, reading or writing logs; Dispose clears
        /// its subscribers.
        /// </summary>
        public event ExceptionEmittedEventHandler ExceptionEmitted;

        /// <summary>
        /// Only stores settings; no file is touched until the first write or read.
        /// </summary>
        public LogManager(string logFolder, string logTemplateFilePath, int totalLogsMaxSizeMb, int individualLogMaxSizeMb,
            int logExePlanThresholdSeconds, TelemetryClient aITelemetry)
        {
            _logFolder = logFolder;
            _logTemplateFilePath = logTemplateFilePath;
            _totalLogsMaxSizeMb = totalLogsMaxSizeMb;
            _individualLogMaxSizeMb = individualLogMaxSizeMb;
            _logExePlanThresholdSeconds = logExePlanThresholdSeconds;
            _aiTelemetry = aITelemetry;
            // The folder is also handed to Helper.LogFolder, while this class keeps its own copy
            // for writing and trimming.
            Helper.LogFolder = logFolder;
        }

        /// <summary>
        /// The daily logs found by the last PopulateAvailableLogs.
        /// </summary>
        public List<LogDbFileSql> LogDbs { get; private set; } = new List<LogDbFileSql>();

        /// <summary>
        /// The instances logged in those days: a SQL Server by its name, any other kind as
        /// "name (Type)".
        /// </summary>
        public List<string> InstanceNames { get; private set; } = new List<string>();

        /// <summary>
        /// Rebuilds both public lists from what is on disk now. Each day's file is opened and its
        /// instances table read. The SortedSet with case-insensitive comparison makes an instance
        /// logged on several days appear once, in sorted order; names differing only by case merge
        /// into one. A file that cannot be opened or queried is reported and skipped, and the rest
        /// are still listed.
        /// </summary>
        public void PopulateAvailableLogs()
        {
            // LogDbs is replaced before the loop, so it lists every file even when some fail
            // below.
            LogDbs = Helper.GetLogFilesList();
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var log in LogDbs)
            {
                try
                {
                    // Read-only, so listing can never create a file or add tables.
                    using (var conn = Open(log.FileName, SqliteOpenMode.ReadOnly))
                    {
                        foreach (var instance in conn.Query<LoggedInstance>("select id, name, type from instances"))
                        {
                            // The type is stored as an integer and cast back; DisplayName gives
                            // the same form StripTypeSuffix later turns back into the stored name.
                            names.Add(DisplayName(instance.name, (InstanceType)instance.type));
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnExceptionEmitted(ex);
                }
            }
            // Replaced as a whole, never appended to.
            InstanceNames = names.ToList();
        }

        /// <summary>
        /// Logs the database's current counters, waits, sessions and the day's deadlocks not logged
        /// yet under its instance name.
        /// </summary>
        public void WriteAzureDatabaseLogDb(AzureDb db)
        {
            // Each key becomes a countertypes name, and Fill later assigns a key K to the history
            // member "ListK". Renaming a key therefore moves its data to another series, or to
            // none. The server latency counter is 0 when the database has no parent server.
            var counters = new Dictionary<string, double>
            {
                { "AllConnections", db.AllSessionsCount },
                { "ActiveConnections", db.Requests.Count },
                { "BlockedConnections", db.BlockedRequests.Count },
                { "BlockingConnections", db.BlockingRequests.Count },
                { "IndexScans", db.IndexScans },
                { "IndexSeeks", db.IndexSeeks },
                { "IndexUpdates", db.IndexUpdates },
                { "IndexLookups", db.IndexLookups },
                { "Cpu", db.TotalCpuMs },
                { "Reads", db.TotalReads },
                { "Writes", db.TotalWrites },
                { "TransactionsSec", db.TransactionsSec },
                { "BatchRequests", db.BatchRequestsSec },
                { "SqlCompilations", db.SQLCompilationsSec },
                { "SqlReCompilations", db.SQLReCompilationsSec },
                { "AzureDbAvgCpuPc", db.DbAvgCpuPc },
                { "AzureDbAvgDataIoPc", db.DbAvgDataIoPc },
                { "AzureDbAvgLogIoPc", db.DbAvgLogIoPc },
                { "AzureDbAvgMemoryPc", db.DbAvgMemoryPc },
                { "AzureDbAvgMemoryGrantWaitMs", db.AvgMemoryGrantWaitMs },
                { "AzureDbLogFilesSizeMb", db.LogFilesSizeKb / 1024 },
                { "AzureDbServerLatencyMs", db.ParentAzureServer?.ServerLatencyMs ?? 0 },
                { "AzureDbWaitMs", db.WaitMs },
                { "AzureStorageMb", db.AzureStorageMb }
            };
            List<KeyValuePair<string, long>> waits;
            // The copy is made while holding the list's own monitor, so other code that locks the
            // same list cannot change it mid-copy. Wait times are cast to long for the waits
            // table.
            lock (db.ListTotalWaits)
            {
                waits = db.ListTotalWaits.Select(w => new KeyValuePair<string, long>(w.WaitType, (long)w.WaitTime)).ToList();
            }
            // One timestamp for the whole sample: counters, waits and session rows share it, while
            // deadlocks keep their own time.
            var time = DateTime.Now;
            List<Deadlock> deadlocks;
            lock (db.Deadlocks.ExistingDeadlocks)
            {
                // Only deadlocks dated on the sample's day; those already logged are passed again
                // each sample and dropped by WriteSample's duplicate check, because their log time
                // and JSON are unchanged.
                deadlocks = db.Deadlocks.ExistingDeadlocks.Where(d => d.Time.Date == time.Date).ToList();
            }
            // Running requests are logged as "active" and blocked ones as "blocking"; ReadLists
            // sends every non-active kind to the blocking list. ToList copies each collection
            // before it is read.
            var details = db.Requests.ToList().Select(r => Detail("active", time, LoggedSession(r, time)))
                .Concat(db.BlockedRequests.ToList().Select(r => Detail("blocking", time, LoggedSession(r, time))))
                .Concat(deadlocks.Select(d => Detail("deadlock", d.Time, d))).ToList();
            // No extra tables: an Azure database logs no plans or file rows.
            WriteSample(db.InstanceName, InstanceType.AzureSql, time, counters, waits, details);
        }

        /// <summary>
        /// Logs a SQL Server sample under the server's name: its counters, the waits since the
        /// previous sample, the active and blocked sessions (with the plans of those running for at
        /// least LogExePlanThresholdSeconds), the day's deadlocks not logged yet, the drive
        /// counters and each file's size and I/O.
        /// </summary>
        public async Task WriteSqlServerLogDb(SqlServer m)
        {
            var time = DateTime.Now;
            // Matched case-insensitively; when there is no tempdb child, both tempdb log counters
            // below are 0.
            var tempdb = m.ChildSqlDbs.FirstOrDefault(x => string.Equals(x.Name, "tempdb", StringComparison.OrdinalIgnoreCase));
            var counters = new Dictionary<string, double>
            {
                { "AllConnections", m.AllProcessesCount },
                { "ActiveConnections", m.ActiveProcessesCount },
                { "BlockedConnections", m.BlockedProcessesCount },
                { "BlockingConnections", m.BlockingProcessesCount },
                { "Cpu", m.TotalCpuMs },
                { "SqlCpuPc", m.RingBufferCurrentSqlCpuPc },
                { "NonSqlCpuPc", m.RingBufferCurrentNonSqlCpuPc },
                { "Reads", m.TotalReads },
                { "Writes", m.TotalWrites },
                { "BatchRequests", m.BatchRequestsSec },
                { "SqlCompilations", m.SQLCompilationsSec },
                { "SqlReCompilations", m.SQLReCompilationsSec },
                { "TransactionsSec", m.TransactionsSec },
                { "DeadLocksSec", m.DeadLocksSec },
                { "BufferCacheHitRatio", m.BufferCacheHitRatio },
                { "PlanCacheHitRatio", m.PlanCacheHitRatio },
                { "BufferPageLifeExpectancy", m.BufferPageLifeExpectancy },
                { "BufferPageLookupsSec", m.BufferPageLookupsSec },
                { "BufferLazyWritesSec", m.BufferLazyWritesSec },
                { "BufferReadaheadPagesSec", m.BufferReadaheadPagesSec },
                { "BufferPagePhysicalReadsSec", m.BufferPagePhysicalReadsSec },
                { "BufferPagePhysicalWritesSec", m.BufferPagePhysicalWritesSec },
                { "BufferFreePages", m.BufferFreePages },
                { "BufferDatabasePages", m.BufferDatabasePages },
                { "BufferStolenPages", m.BufferStolenPages },
                { "BufferReservedPages", m.BufferReservedPages },
                { "FreeListStallsSec", m.FreeListStallsSec },
                { "BulkCopyThroughputSec", m.BulkCopyThroughputSec },
                { "BackupRestoreThroughputSec", m.BackupRestoreThroughputSec },
                { "ShrinkDataMovementBytesSec", m.ShrinkDataMovementMBytesSec },
                { "IndexLookups", m.IndexLookupsSec },
                { "IndexScans", m.IndexScansSec },
                { "IndexSeeks", m.IndexSeeksSec },
                { "IndexUpdates", m.IndexUpdatesSec },
                { "PacketErrors", m.TotalPacketErrors },
                { "PacketsReceived", m.TotalPacketsReceived },
                { "PacketsSent", m.TotalPacketsSent },
                { "InstanceTargetMb", m.InstanceTargetKB / 1024 },
                { "InstanceTotalMb", m.InstanceTotalKB / 1024 },
                { "PlanCacheMb", m.PlanCachePages * 8 / 1024 },
                { "FreeMb", m.BufferFreePages * 8 / 1024 },
                { "GrantedMemMb", m.GrantedWorkspaceMemoryKB / 1024 },
                { "MemoryGrantsPending", m.MemoryGrantsPending },
                { "MemoryGrantsOutstanding", m.MemoryGrantsOutstanding },
                { "OsAvailableMb", m.OsAvailableMb },
                { "PhysicalMemoryInUseMb", m.PhysicalMemoryInUseMb },
                // The history draws the log's size from "used" and its used part as size less free.
                { "TempDbLogUsedMb", (tempdb?.LogFilesSizeKb ?? 0) / 1024 },
                { "TempDbLogFreeMb", ((tempdb?.LogFilesSizeKb ?? 0) - (tempdb?.LogFilesUsedSizeKb ?? 0)) / 1024 },
                { "LogFlushWaitsSec", m.LogFlushWaitsSec }
            };
            // Copied before projection so the wait list can change while the sample is built.
            var waits = m.ListCurrentWaits.ToList().Select(w => new KeyValuePair<string, long>(w.WaitType, w.WaitTime)).ToList();
            List<Deadlock> deadlocks;
            // Same day filter and duplicate handling as for an Azure database.
            lock (m.Deadlocks.ExistingDeadlocks)
            {
                deadlocks = m.Deadlocks.ExistingDeadlocks.Where(d => d.Time.Date == time.Date).ToList();
            }
            // These copies are taken before the plan lookups below await, so files, sessions and
            // counters describe the same moment rather than whatever the collections hold when
            // WriteSample finally runs.
            var files = m.ServerFiles.ToList();
            // Keeps each request with its logged session, so a plan found later can be recorded on
            // the very object serialised into the active rows.
            var active = m.Requests.ToList().Select(r => (request: r, session: LoggedSession(r, time))).ToList();
            // Blocked sessions, the day's deadlocks and one row per logical drive, all but the
            // deadlocks at the sample time.
            var details = m.BlockedRequests.ToList().Select(r => Detail("blocking", time, LoggedSession(r, time)))
                .Concat(deadlocks.Select(d => Detail("deadlock", d.Time, d)))
                .Concat(m.LogicalDriveCounters.ToList().Select(d => Detail("drive", time, d))).ToList();
            var plans = new List<SessionExePlan>();
            // The threshold is converted to milliseconds in long arithmetic: with 30 seconds, a
            // request at 29,999 ms is skipped and one at 30,000 ms qualifies. Requests without a
            // plan handle are never looked up.
            foreach (var a in active.Where(a => a.request.TotalElapsedTime >= _logExePlanThresholdSeconds * 1000L && !string.IsNullOrEmpty(a.request.PlanHandle)))
            {
                try
                {
                    // Plans are fetched one at a time; a failure is reported and the loop moves on
                    // to the next request.
                    var plan = await m.SqlSessionActivity.GetQueryPlan(a.request.PlanHandle);
                    // An empty plan stores nothing and leaves the session unchanged.
                    if (string.IsNullOrEmpty(plan)) continue;
                    plans.Add(new SessionExePlan { Spid = a.session.Spid, ExePlan = plan });
                    // Set only for sessions whose plan was stored; the active rows are serialised
                    // after this loop, so the value reaches the log.
                    a.session.EstimatedPlanIndex = 0;
                }
                catch (Exception ex)
                {
                    OnExceptionEmitted(ex);
                }
            }
            // Added last, after the plan loop has updated the sessions.
            details.AddRange(active.Select(a => Detail("active", time, a.session)));

            // The callback runs inside WriteSample's transaction with the instance id and the
            // sample's log time, so plan and file rows commit or roll back with the rest. It never
            // runs when the day's file is already at its size limit.
            WriteSample(m.Name, InstanceType.SqlServer, time, counters, waits, details, (conn, tran, id, logTime) =>
            {
                // Dapper runs the insert once per element; with no qualifying plans nothing is
                // inserted.
                conn.Execute("insert into exeplans (instanceid, logtime, spid, plan) values (@id, @logTime, @Spid, @ExePlan)",
                    plans.Select(p => new { id, logTime, p.Spid, p.ExePlan }), tran);
                // ReadLists reads back only logtime, physicalname, sizemb and usedmb; the I/O
                // columns are stored for other readers.
                conn.Execute("insert into fileio (instanceid, logtime, dbid, fileid, name, databasename, physicalname, typedesc, sizemb, usedmb, " +
                             "numofreads, numofwrites, ioreadstallms, iowritestallms) values (@id, @logTime, @DbId, @Id, @Name, @DatabaseName, " +
                             "@PhysicalName, @TypeDesc, @SizeMb, @UsedMb, @NumOfReads, @NumOfWrites, @IoReadStallMs, @IoWriteStallMs)",
                    files.Select(f => new { id, logTime, f.DbId, f.Id, f.Name, f.DatabaseName, f.PhysicalName, f.TypeDesc, f.SizeMb, f.UsedMb,
                        f.NumOfReads, f.NumOfWrites, f.IoReadStallMs, f.IoWriteStallMs }), tran);
            });
        }

        /// <summary>
        /// Converts a request into the BlockingQuery shape that ReadLists deserialises SQL Server
        /// and Azure rows into. The open transaction count arrives as text and becomes 0 when it
        /// does not parse. Physical I/O is the sum of reads and writes, Query holds the command and
        /// Sql holds the statement text used for the shared statement list.
        /// </summary>
        private static BlockingQuery LoggedSession(SessionRequest r, DateTime time)
        {
            int.TryParse(r.OpenTranCount, out var openTran);
            return new BlockingQuery
            {
                Time = time, Spid = r.SessionId.ToString(), DbName = r.DbName, Status = r.Status, CpuMs = r.CpuTime, Reads = r.Reads,
                Writes = r.Writes, PhysicalIo = r.Reads + r.Writes, MemUsage = r.SessionMemUsage, OpenTran = openTran, LoginName = r.Login,
                HostName = r.Host, LastWaitType = r.LastWaitType, LastBatch = r.StartTime, Blocked = r.BlockingSpid, Query = r.Command,
                WaitTime = r.WaitTime, Sql = r.Query
            };
        }

        /// <summary>
        /// Logs a MySQL/MariaDB sample: the session counts, the active and blocked sessions, the
        /// plans of active statements running for at least LogExePlanThresholdSeconds and, on the
        /// samples that run the every-minute queries, the latest deadlock once.
        /// </summary>
        public async Task WriteMySqlServerLogDb(Model.MySql.MySqlServer.MySqlServer server, InstanceType instanceType)
        {
            // MySQL and MariaDB log only the four session counters and no waits.
            var time = DateTime.Now;
            var sessions = server.Sessions;
            var counters = new Dictionary<string, double>
            {
                { "AllConnections", server.Metrics.all_sessions },
                { "ActiveConnections", server.Metrics.active_sessions },
                { "BlockedConnections", server.Metrics.blocked_sessions },
                { "BlockingConnections", server.Metrics.blocking_sessions }
            };
            // One copy of the active sessions feeds both the active rows and the plan selection.
            var active = sessions.ActiveSessions.ToList();
            var details = active.Select(x => Detail("active", time, x))
                .Concat(sessions.BlockedSessions.ToList().Select(x => Detail("blocking", time, x))).ToList();
            var plans = new List<MySqlSession>();
            // A single try covers the plans and deadlocks: one failing plan stops the remaining
            // plans and the deadlock lookup. The sample is still written with whatever was
            // gathered before the failure.
            try
            {
                // The session time is compared with the threshold directly, without conversion;
                // sessions with blank SQL are skipped.
                foreach (var session in active.Where(x => x.time >= _logExePlanThresholdSeconds && !string.IsNullOrWhiteSpace(x.SqlText)))
                {
                    plans.Add(await sessions.GetQueryPlan(session));
                }
                // Deadlocks are fetched only on samples that run the every-minute queries, kept
                // only if dated on the sample's day, and repeats are dropped by WriteSample's
                // duplicate check.
                if (server.ExecuteEveryMinuteQueries)
                {
                    details.AddRange((await server.GetDeadlocks()).Where(d => d.Time.Date == time.Date).Select(d => Detail("deadlock", d.Time, d)));
                }
            }
            catch (Exception ex)
            {
                OnExceptionEmitted(ex);
            }

            // The caller's type is stored, so a MySQL and a MariaDB server of the same name are
            // kept as separate instances. Plans without a plan tree are not inserted.
            WriteSample(server.Name, instanceType, time, counters, new List<KeyValuePair<string, long>>(), details, (conn, tran, id, logTime) =>
                conn.Execute("insert into mysqlplans (instanceid, logtime, connid, plantree, planjson) values (@id, @logTime, @conn_id, @QueryPlanTree, @QueryPlanJSON)",
                    plans.Where(p => p.QueryPlanTree != null).Select(p => new { id, logTime, p.conn_id, p.QueryPlanTree, p.QueryPlanJSON }), tran));
        }

        /// <summary>
        /// Logs a PostgreSQL sample: the session counts and the active and blocked sessions.
        /// </summary>
        public void WritePgServerLogDb(Model.Pg.PgServer.PgServer server)
        {
            // PostgreSQL logs the four session counts taken from the list sizes, the active and
            // blocked sessions, and no waits, deadlocks or extra tables.
            var time = DateTime.Now;
            var sessions = server.Sessions;
            var counters = new Dictionary<string, double>
            {
                { "AllConnections", sessions.SessionsMasterList.Count },
                { "ActiveConnections", sessions.ActiveSessions.Count },
                { "BlockedConnections", sessions.BlockedSessions.Count },
                { "BlockingConnections", sessions.BlockingSessions.Count }
            };
            var details = sessions.ActiveSessions.ToList().Select(x => Detail("active", time, x))
                .Concat(sessions.BlockedSessions.ToList().Select(x => Detail("blocking", time, x))).ToList();
            WriteSample(server.Name, InstanceType.Postgres, time, counters, new List<KeyValuePair<string, long>>(), details);
        }

        /// <summary>
        /// Serialises with Newtonsoft's default settings. The JSON text is part of WriteSample's
        /// duplicate key, so two items serialising identically at the same second are stored once.
        /// </summary>
        private static (string kind, DateTime time, string data) Detail(string kind, DateTime time, object item)
        {
            return (kind, time, JsonConvert.SerializeObject(item));
        }

        /// <summary>
        /// Runs on the caller's thread and reads the rows stored under the AzureSql type into an
        /// AzureDbHistory.
        /// </summary>
        public AzureDbHistory GetAzureDatabaseHistory(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime,
            DateTime? alertTime)
        {
            var history = new AzureDbHistory();
            Fill(history, instanceName, InstanceType.AzureSql, requiredDates, startTime, endTime);
            return history;
        }

        /// <summary>
        /// The logged history of an instance on the given days (yyyyMMdd), cut to the time range when
        /// one is given; a SQL Server and an Azure database read as a SqlServerHistory. Each counter
        /// "X" fills the history's series "ListX" when it has one; every series is also listed in
        /// MetricsMasterList. Waits, sessions, deadlocks, drives and file sizes fill their lists.
        /// </summary>
        public Task<HistoryDataBase> GetSqlHistory(string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime, DateTime? endTime, DateTime? alertTime)
        {
            // Runs on the thread pool; read failures inside Fill are reported, not thrown, so the
            // task returns whatever was loaded.
            return Task.Run(() =>
            {
                HistoryDataBase history;
                // MySQL and MariaDB share MySqlHistory; every other type, AzureSql included, gets
                // a SqlServerHistory.
                switch (instanceType)
                {
                    case InstanceType.MySql:
                    case InstanceType.MariaDb:
                        history = new MySqlHistory();
                        break;
                    case InstanceType.Postgres:
                        history = new PgHistory();
                        break;
                    default:
                        history = new SqlServerHistory();
                        break;
                }
                Fill(history, instanceName, instanceType, requiredDates, startTime, endTime);
                return history;
            });
        }

        /// <summary>
        /// Shared reader for every history type: find the instance in each requested day, collect
        /// the counter series by name, let ReadLists fill the other lists, then assign the series
        /// and the loaded time range.
        /// </summary>
        private void Fill(HistoryDataBase history, string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime, DateTime? endTime)
        {
            history.InstanceType = instanceType;
            // Done first, so lists exist even when nothing is found.
            InitialiseLists(history);
            // A listed name such as "db1 (MySql)" becomes the stored "db1" before the lookup.
            var name = StripTypeSuffix(instanceName, instanceType);
            var series = new Dictionary<string, List<KeyValuePair<DateTime, double>>>();
            // Missing ends make the range open on that side; both ends are inclusive.
            var from = startTime ?? DateTime.MinValue;
            var to = endTime ?? DateTime.MaxValue;
            // Shared across every day, so one SQL text gets one index in the statement list for
            // the whole range.
            var statements = new Dictionary<string, int>();

            // A null date list means every day found. The files are enumerated again here rather
            // than taken from LogDbs.
            foreach (var log in Helper.GetLogFilesList().Where(l => requiredDates == null || requiredDates.Contains(l.IsoDate)))
            {
                try
                {
                    using (var conn = Open(log.FileName, SqliteOpenMode.ReadOnly))
                    {
                        // Matched on both name and type; a day where this instance was not logged
                        // is skipped.
                        var id = conn.ExecuteScalar<long?>("select id from instances where name = @name and type = @type",
                            new { name, type = (int)instanceType });
                        if (id == null) continue;
                        // Ordered by time, so each series rises in time within a day; across days,
                        // points follow the order the file list is returned in.
                        var rows = conn.Query<LoggedRow>(
                            "select c.logtime, t.name, c.count from counters c join countertypes t on t.id = c.counterid " +
                            "where c.instanceid = @id order by c.logtime", new { id });
                        foreach (var row in rows)
                        {
                            // Turns the stored yyyyMMddHHmmss integer back into a DateTime for the
                            // range check.
                            var time = Helper.GetDateTimeFromIsoLong(row.logtime);
                            if (time < from || time > to) continue;
                            if (!series.TryGetValue(row.name, out var list))
                            {
                                series[row.name] = list = new List<KeyValuePair<DateTime, double>>();
                            }
                            list.Add(new KeyValuePair<DateTime, double>(time, row.count));
                        }
                        // Uses the same open connection before it is closed.
                        ReadLists(conn, id.Value, history, from, to, statements);
                    }
                }
                catch (Exception ex)
                {
                    // A broken or unreadable day is reported and the remaining days are still
                    // read.
                    OnExceptionEmitted(ex);
                }
            }

            foreach (var pair in series)
            {
                // A counter named "Cpu" goes to the member "ListCpu"; when no such series member
                // exists, the data only reaches MetricsMasterList.
                FindSeries(history, "List" + pair.Key)?.Invoke(pair.Value);
                // AllConnections is assigned directly as well, whatever FindSeries finds.
                if (pair.Key == "AllConnections")
                {
                    history.ListAllConnections = pair.Value;
                }
                // Every series is added, matched or not, in dictionary enumeration order.
                history.MetricsMasterList.Add(pair.Value);
            }

            // The loaded range comes from actual sample times. With no samples, the start falls
            // back to startTime and the end to endTime, each DateTime.MinValue when not given.
            var times = series.Values.SelectMany(s => s).Select(p => p.Key).ToList();
            history.LoadedStartTime = times.Count > 0 ? times.Min() : startTime ?? DateTime.MinValue;
            history.LoadedEndTime = times.Count > 0 ? times.Max() : endTime ?? DateTime.MinValue;
        }

        /// <summary>
        /// Adds a day's waits (as "TYPE: ms" details per sample), detail rows and file sizes within
        /// the range to the history's lists. A session's statement joins the history's statement
        /// list once and the session points at it.
        /// </summary>
        private static void ReadLists(SqliteConnection conn, long id, HistoryDataBase history, DateTime from, DateTime to,
            Dictionary<string, int> statements)
        {
            // Converts and checks one stored log time against the inclusive range.
            bool InRange(long logTime, out DateTime time)
            {
                time = Helper.GetDateTimeFromIsoLong(logTime);
                return time >= from && time <= to;
            }

            // Null text is counted as empty. A new text is appended and remembered, so "A", "B",
            // "A" get indexes 0, 1, 0. Because the dictionary persists across days, an index stays
            // valid for the whole history.
            int StatementIndex(List<string> list, string sql)
            {
                sql = sql ?? "";
                if (!statements.TryGetValue(sql, out var i))
                {
                    statements[sql] = i = list.Count;
                    list.Add(sql);
                }
                return i;
            }

            // Waits and file sizes are read only when the history is a SqlServerHistory or derives
            // from it.
            var sqlHistory = history as SqlServerHistory;
            if (sqlHistory != null)
            {
                // Sorted by time, then by descending wait, so each sample's text lists its largest
                // waits first.
                var waits = conn.Query<LoggedWaitRow>("select w.logtime, t.name, w.waittime from waits w join waittypes t on t.id = w.typeid " +
                                                      "where w.instanceid = @id order by w.logtime, w.waittime desc", new { id });
                // One entry per sample: waits A 500 and B 200 give a total of 700 and the text "A:
                // 500, B: 200". GroupBy keeps the query's order inside and across groups.
                foreach (var sample in waits.GroupBy(w => w.logtime))
                {
                    if (!InRange(sample.Key, out var time)) continue;
                    sqlHistory.WaitsList.Add(new Wait
                    {
                        Time = time, TotalWaits = sample.Sum(w => w.waittime),
                        Details = string.Join(", ", sample.Select(w => $"{w.name}: {w.waittime}"))
                    });
                }
                // One LoggedFile per physical file name across all days, each with a size point
                // per sample in range.
                var files = conn.Query<LoggedFileRow>("select logtime, physicalname, sizemb, usedmb from fileio where instanceid = @id order by logtime",
                    new { id });
                foreach (var f in files)
                {
                    if (!InRange(f.logtime, out var time)) continue;
                    var file = sqlHistory.LoggedFilesList.FirstOrDefault(x => x.Name == f.physicalname);
                    if (file == null) sqlHistory.LoggedFilesList.Add(file = new LoggedFile { Name = f.physicalname });
                    file.ListFileSize.Add(new KeyValuePair<DateTime, Model.LoggedFileData>(time, new Model.LoggedFileData { FileSize = f.sizemb, UsedMb = f.usedmb }));
                }
            }

            // Every detail kind for the instance, in time order; the switch below decides where
            // each row goes.
            foreach (var row in conn.Query<LoggedDetail>("select logtime, kind, data from details where instanceid = @id order by logtime", new { id }))
            {
                if (!InRange(row.logtime, out var time)) continue;
                // Case order matters: the drive and deadlock cases must precede the general
                // SqlServerHistory case, which would otherwise read them as sessions. In the
                // session cases any kind other than "active" goes to the blocking list, and a
                // PostgreSQL history has no deadlock case.
                switch (history)
                {
                    case SqlServerHistory sql when row.kind == "drive":
                        var drive = JsonConvert.DeserializeObject<DriveCounters>(row.data);
                        // Created on first use, because InitialiseLists only fills List members,
                        // not dictionaries.
                        sql.LoggedDrives = sql.LoggedDrives ?? new Dictionary<string, List<KeyValuePair<DateTime, DriveCounters>>>();
                        if (!sql.LoggedDrives.TryGetValue(drive.DriveName, out var driveList))
                            sql.LoggedDrives[drive.DriveName] = driveList = new List<KeyValuePair<DateTime, DriveCounters>>();
                        driveList.Add(new KeyValuePair<DateTime, DriveCounters>(time, drive));
                        break;
                    case SqlServerHistory sql when row.kind == "deadlock":
                        // The deadlock keeps the time in its JSON rather than the row's log time.
                        sql.DeadlocksGraphList.Add(JsonConvert.DeserializeObject<Deadlock>(row.data));
                        break;
                    case SqlServerHistory sql:
                        var query = JsonConvert.DeserializeObject<BlockingQuery>(row.data);
                        // The row's log time replaces the serialised time, which was the sample
                        // time when written.
                        query.Time = time;
                        query.SqlIndex = StatementIndex(sql.SqlStatementMasterList, query.Sql);
                        (row.kind == "active" ? sql.ActiveQueriesList : sql.BlockingQueriesList).Add(query);
                        break;
                    case MySqlHistory my when row.kind == "deadlock":
                        my.DeadlockList.Add(JsonConvert.DeserializeObject<MySqlDeadlock>(row.data));
                        break;
                    case MySqlHistory my:
                        // MySQL sessions are handled the same way, using their own time field and
                        // SQL text.
                        var session = JsonConvert.DeserializeObject<MySqlSession>(row.data);
                        session.TimeX = time;
                        session.SqlIndex = StatementIndex(my.SqlStatementMasterList, session.SqlText);
                        (row.kind == "active" ? my.ActiveQueriesList : my.BlockingQueriesList).Add(session);
                        break;
                    case PgHistory pg:
                        // PostgreSQL activity rows likewise, keyed on their query text.
                        var activity = JsonConvert.DeserializeObject<PgStatActivity>(row.data);
                        activity.TimeX = time;
                        activity.SqlIndex = StatementIndex(pg.SqlStatementMasterList, activity.query);
                        (row.kind == "active" ? pg.ActiveQueriesList : pg.BlockingQueriesList).Add(activity);
                        break;
                }
            }
        }

        /// <summary>
        /// Gives every list field or property of the history that is still null an empty list, so
        /// readers can count and enumerate series that were not logged.
        /// </summary>
        private static void InitialiseLists(HistoryDataBase history)
        {
            // Checks public instance fields and readable, writable properties whose type is
            // exactly a constructed List<T>; subclasses and list interfaces are not matched. Each
            // null one gets a new empty list from the parameterless constructor; members already
            // set are left alone.
            foreach (var field in history.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                         .Where(f => IsList(f.FieldType) && f.GetValue(history) == null))
            {
                field.SetValue(history, Activator.CreateInstance(field.FieldType));
            }
            foreach (var property in history.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.CanRead && p.CanWrite && IsList(p.PropertyType) && p.GetValue(history) == null))
            {
                property.SetValue(history, Activator.CreateInstance(property.PropertyType));
            }
        }

        /// <summary>
        /// True only for a constructed List&lt;T&gt; itself.
        /// </summary>
        private static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        /// <summary>
        /// The setter of the history's series with this name, or null when it has none.
        /// </summary>
        private static Action<object> FindSeries(HistoryDataBase history, string memberName)
        {
            // Needs an exact type match; a field is preferred over a property of the same name,
            // and a property must have a setter. The returned action assigns the list itself, not
            // a copy.
            var seriesType = typeof(List<KeyValuePair<DateTime, double>>);
            var field = history.GetType().GetField(memberName, BindingFlags.Public | BindingFlags.Instance);
            if (field != null && field.FieldType == seriesType)
            {
                return v => field.SetValue(history, v);
            }
            var property = history.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite && property.PropertyType == seriesType)
            {
                return v => property.SetValue(history, v);
            }
            return null;
        }

        /// <summary>
        /// Writes one sample in a transaction: the counters and waits, the detail rows (each once:
        /// a deadlock logged again at its own time is skipped) and what writeTables adds for the
        /// instance id and log time.
        /// </summary>
        private void WriteSample(string instanceName, InstanceType instanceType, DateTime time, IDictionary<string, double> counters,
            IEnumerable<KeyValuePair<string, long>> waits, IEnumerable<(string kind, DateTime time, string data)> details = null,
            Action<SqliteConnection, SqliteTransaction, long, long> writeTables = null)
        {
            // Everything below runs under the write lock. Any exception is reported, loses only
            // this sample, and is never rethrown to the collector.
            lock (_writeLock)
            {
                try
                {
                    // The name comes from the sample's local date, so samples at 23:59:59 and
                    // 00:00:05 land in different files.
                    var file = Path.Combine(_logFolder, time.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".db");
                    // Size in whole megabytes: with a 100 MB limit a 99.9 MB file still takes a
                    // sample and a 100.2 MB one does not, so a file can pass the limit by one
                    // sample.
                    if (System.IO.File.Exists(file) && new FileInfo(file).Length / 1024 / 1024 >= _individualLogMaxSizeMb)
                    {
                        return;
                    }
                    // A new day's file starts as a copy of the template when one is configured and
                    // present; otherwise opening with ReadWriteCreate creates an empty database
                    // and the schema fills it.
                    if (!System.IO.File.Exists(file))
                    {
                        Directory.CreateDirectory(_logFolder);
                        if (!string.IsNullOrEmpty(_logTemplateFilePath) && System.IO.File.Exists(_logTemplateFilePath))
                        {
                            System.IO.File.Copy(_logTemplateFilePath, file);
                        }
                    }

                    // A time of 13:05:09 gives a number ending in 130509 after the day's yyyyMMdd
                    // digits, so numeric order is time order.
                    var logTime = LogTime(time);
                    using (var conn = Open(file, SqliteOpenMode.ReadWriteCreate))
                    using (var tran = conn.BeginTransaction())
                    {
                        conn.Execute(Schema, transaction: tran);
                        // Look up, else insert and return last_insert_rowid(); the write lock
                        // keeps two samples in this process from inserting the same instance
                        // twice.
                        var id = conn.ExecuteScalar<long?>("select id from instances where name = @name and type = @type",
                                     new { name = instanceName, type = (int)instanceType }, tran)
                                 ?? conn.ExecuteScalar<long>("insert into instances (name, type) values (@name, @type); select last_insert_rowid();",
                                     new { name = instanceName, type = (int)instanceType }, tran);
                        // The name is inserted when new, then the counter row resolves its id
                        // inside SQL, so no id round trip is needed.
                        foreach (var counter in counters)
                        {
                            conn.Execute("insert or ignore into countertypes (name) values (@name);" +
                                         "insert into counters (instanceid, logtime, counterid, count) " +
                                         "select @id, @logTime, id, @count from countertypes where name = @name",
                                new { id, logTime, name = counter.Key, count = counter.Value }, tran);
                        }
                        // Waits use the same name-then-id pattern with waittypes.
                        foreach (var wait in waits)
                        {
                            conn.Execute("insert or ignore into waittypes (name) values (@name);" +
                                         "insert into waits (instanceid, logtime, typeid, waittime) " +
                                         "select @id, @logTime, id, @waitTime from waittypes where name = @name",
                                new { id, logTime, name = wait.Key, waitTime = wait.Value }, tran);
                        }
                        // Dapper runs this once per detail. A row is skipped when the same
                        // instance, kind, log time and JSON already exist, including rows inserted
                        // earlier in this transaction. Null details mean none.
                        conn.Execute("insert into details (instanceid, logtime, kind, data) select @id, @logTime, @kind, @data " +
                                     "where not exists (select 1 from details where instanceid = @id and kind = @kind and logtime = @logTime and data = @data)",
                            (details ?? Enumerable.Empty<(string kind, DateTime time, string data)>())
                            .Select(d => new { id, logTime = LogTime(d.time), d.kind, d.data }), tran);
                        // The callback must pass the same transaction for its inserts to commit
                        // with the sample.
                        writeTables?.Invoke(conn, tran, id, logTime);
                        // Without this commit, disposing the transaction rolls back the whole
                        // sample.
                        tran.Commit();
                    }
                    // Trimming runs only after a successful commit, and is given the current file
                    // so it is never deleted.
                    DeleteOldestLogsOverTotalLimit(file);
                }
                catch (Exception ex)
                {
                    OnExceptionEmitted(ex);
                }
            }
        }

        /// <summary>
        /// Second precision: two samples in the same second share a log time and can collide in the
        /// duplicate check.
        /// </summary>
        private static long LogTime(DateTime time)
        {
            return long.Parse(time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Recomputes the folder total on each pass and deletes the oldest file until the total is
        /// within the limit. With a 500 MB limit and files of 300, 150 and 120 MB, deleting the 300
        /// MB oldest leaves 270 and stops. It also stops when no oldest file is found or the oldest
        /// is the file being written, which is kept even over the limit.
        /// </summary>
        private void DeleteOldestLogsOverTotalLimit(string currentFile)
        {
            while (Directory.GetFiles(_logFolder, "*.db").Sum(f => new FileInfo(f).Length) / 1024 / 1024 > _totalLogsMaxSizeMb)
            {
                var oldest = Helper.GetOldestLogDbName(_logFolder);
                // Full paths are compared case-insensitively so differently written forms of the
                // same path still match.
                if (oldest == null || string.Equals(Path.GetFullPath(oldest), Path.GetFullPath(currentFile), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                logger.Info($"Deleting the oldest history log {oldest}: the logs are over {_totalLogsMaxSizeMb} Mb");
                System.IO.File.Delete(oldest);
            }
        }

        /// <summary>
        /// Returns an open connection that the caller owns and disposes; nothing is kept open
        /// between calls.
        /// </summary>
        private static SqliteConnection Open(string file, SqliteOpenMode mode)
        {
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode }.ToString());
            conn.Open();
            return conn;
        }

        /// <summary>
        /// The one form an instance is listed and looked up by: a SQL Server by its name, any other
        /// kind as "name (Type)"; a name that already ends in its type keeps it once.
        /// </summary>
        public static string DisplayName(string name, InstanceType type)
        {
            // "db1 (MySql)" with MySql is stripped and then rebuilt, so the suffix appears once; a
            // SQL Server name is returned without one.
            name = StripTypeSuffix(name, type);
            return type == InstanceType.SqlServer ? name : $"{name} ({type})";
        }

        /// <summary>
        /// The logged name of an instance named as in InstanceNames (or with its type written
        /// "(Pg)"): the name less its " (Type)" ending.
        /// </summary>
        public static string StripTypeSuffix(string instanceName, InstanceType type)
        {
            // Strips only when " (" occurs after the first character, the name ends in ")", Helper
            // reads the given type from the name, and, for SQL Server, the ending is literally "
            // (SqlServer)". Any other bracketed SQL Server name is kept whole.
            var open = instanceName.LastIndexOf(" (", StringComparison.Ordinal);
            return open > 0 && instanceName.EndsWith(")") && Helper.GetInstanceTypeFromInstanceName(instanceName) == type &&
                   (type != InstanceType.SqlServer || instanceName.EndsWith($" ({type})"))
                ? instanceName.Substring(0, open)
                : instanceName;
        }

        /// <summary>
        /// Logs, tracks the exception when telemetry is present, then invokes the handlers
        /// synchronously; from WriteSample this happens while the write lock is held.
        /// </summary>
        protected void OnExceptionEmitted(Exception exception)
        {
            logger.Error(exception);
            _aiTelemetry?.TrackException(exception);
            ExceptionEmitted?.Invoke(this, exception);
        }

        /// <summary>
        /// Only detaches the handlers; no connection or file is held between calls.
        /// </summary>
        public void Dispose()
        {
            ExceptionEmitted = null;
        }

        /// <summary>
        /// Dapper row types: property names match the selected column names, which is what the
        /// mapping depends on.
        /// </summary>
        private class LoggedInstance
        {
            /// <summary>
            /// Instance row; type holds the InstanceType stored as an integer.
            /// </summary>
            public long id { get; set; }
            public string name { get; set; }
            public long type { get; set; }
        }

        private class LoggedWaitRow
        {
            /// <summary>
            /// One wait of one sample, with the wait type's name joined in.
            /// </summary>
            public long logtime { get; set; }
            public string name { get; set; }
            public long waittime { get; set; }
        }

        private class LoggedFileRow
        {
            /// <summary>
            /// The subset of fileio read back for size history.
            /// </summary>
            public long logtime { get; set; }
            public string physicalname { get; set; }
            public double sizemb { get; set; }
            public double usedmb { get; set; }
        }

        private class LoggedDetail
        {
            /// <summary>
            /// One detail row; data is the JSON written by Detail.
            /// </summary>
            public long logtime { get; set; }
            public string kind { get; set; }
            public string data { get; set; }
        }

        private class LoggedRow
        {
            /// <summary>
            /// One counter value with its counter name joined in.
            /// </summary>
            public long logtime { get; set; }
            public string name { get; set; }
            public double count { get; set; }
        }
    }
}
