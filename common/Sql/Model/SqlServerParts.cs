/*
 * Reads monitoring data from one SQL Server instance through Dapper queries and carries it in
 * serializable models. Deadlocks reads deadlock events from the system_health ring buffer, parses
 * each graph and merges it into a shared list without duplicates. SqlSessionActivity opens a
 * connection per call to fetch one session's text, plan, locks, waits and live plan progress.
 * SqlLogins lists role memberships and granted server permissions. These classes get their
 * connection string, and apart from GetDeadLocksFromSql their command timeout, from the SqlServer
 * they are built with. CpuCoreCounterInfo reads processor performance counters of a host, and the
 * remaining classes only carry data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Deadlocks of one server: those already known (from the service or the error log) and
    /// those read from the system_health session's ring buffer.
    /// </summary>
    public class Deadlocks : DTO.IDeadlocks
    {
        /// <summary>
        /// Used only by ParseGraph, which logs graph parse failures at Debug level.
        /// </summary>
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Supplies only the connection string; GetDeadLocksFromSql takes its timeout as a
        /// parameter.
        /// </summary>
        private readonly SqlServer _sqlServer;

        public Deadlocks(SqlServer sqlServer)
        {
            _sqlServer = sqlServer;
        }

        /// <summary>
        /// Grows across calls and is not cleared here; AddExistingDeadlock locks on this same list
        /// object while it checks and adds.
        /// </summary>
        public List<Deadlock> ExistingDeadlocks { get; } = new List<Deadlock>();

        /// <summary>Adds a deadlock unless one with the same time and graph is already held.</summary>
        public void AddExistingDeadlock(Deadlock deadlock)
        {
            // Locking around both the duplicate check and the add stops two concurrent callers
            // from both finding no match and inserting the same deadlock twice.
            lock (ExistingDeadlocks)
            {
                // Graph is compared as an exact string, so two deadlocks with the same time but
                // graph text that differs in any character are both kept.
                if (!ExistingDeadlocks.Any(x => x.Time == deadlock.Time && x.Graph == deadlock.Graph))
                    ExistingDeadlocks.Add(deadlock);
            }
        }

        /// <summary>Reads the xml_deadlock_report events held by the system_health ring buffer.</summary>
        public async Task<List<Deadlock>> GetDeadLocksFromSql(int commandTimeoutSeconds)
        {
            // Each xml_deadlock_report event in the ring buffer becomes one row: its timestamp
            // attribute as Time and the first deadlock element of its data as Graph text. The
            // column aliases match the Deadlock properties that Dapper fills.
            const string sql = @"
select xed.value('@timestamp', 'datetime2') [Time], cast(xed.query('(data/value/deadlock)[1]') as nvarchar(max)) Graph
from (select cast(t.target_data as xml) target_data from sys.dm_xe_session_targets t
      join sys.dm_xe_sessions s on s.address = t.event_session_address
      where s.name = 'system_health' and t.target_name = 'ring_buffer') x
cross apply x.target_data.nodes('RingBufferTarget/event[@name=""xml_deadlock_report""]') as e(xed)";
            var list = new List<Deadlock>();
            using (var conn = new SqlConnection(_sqlServer.ConnectionString))
            {
                await conn.OpenAsync();
                // Uses the caller's timeout rather than the server's QueryTimeoutSeconds.
                foreach (var d in await conn.QueryAsync<Deadlock>(sql, commandTimeout: commandTimeoutSeconds))
                {
                    // Every row read is parsed and returned even when it is already held, so
                    // repeated calls return the same deadlocks again, while AddExistingDeadlock
                    // keeps the shared list free of duplicates.
                    ParseGraph(d);
                    list.Add(d);
                    AddExistingDeadlock(d);
                }
            }

            return list;
        }

        /// <summary>Fills the victim processes' input buffers, the database and the locked objects from the graph XML.</summary>
        public static void ParseGraph(Deadlock deadlock)
        {
            // A null or empty graph leaves Processes, Database and ResourceObjects untouched.
            if (string.IsNullOrEmpty(deadlock.Graph))
                return;
            try
            {
                var doc = XElement.Parse(deadlock.Graph);
                // Takes every process element anywhere in the graph, one DlProcess each; a missing
                // attribute or inputbuf element becomes null through the explicit string casts
                // instead of throwing.
                deadlock.Processes = doc.Descendants("process").Select(p => new DlProcess
                {
                    Id = (string)p.Attribute("id"),
                    Spid = (string)p.Attribute("spid"),
                    InputBuf = (string)p.Element("inputbuf")
                }).ToList();
                // The first process that has a currentdbname attribute decides; the result is null
                // if none has one.
                deadlock.Database = doc.Descendants("process").Select(p => (string)p.Attribute("currentdbname")).FirstOrDefault(x => x != null);
                // Object names of the resource-list's direct children, with nulls dropped and
                // duplicates removed; e.g. two key locks on dbo.Orders and one page lock on
                // dbo.Lines give "dbo.Orders, dbo.Lines".
                deadlock.ResourceObjects = string.Join(", ", doc.Descendants("resource-list").Elements()
                    .Select(r => (string)r.Attribute("objectname")).Where(x => x != null).Distinct());
            }
            catch (Exception ex)
            {
                // Malformed graph XML is only logged; XElement.Parse throws before any field is
                // assigned, so the deadlock keeps its earlier values.
                logger.Debug(ex, "Deadlock graph parse");
            }
        }
    }

    /// <summary>Detail of one session for the activity view: text, plan, locks, waits and live plan progress.</summary>
    public partial class SqlSessionActivity
    {
        /// <summary>
        /// Source of the connection string and QueryTimeoutSeconds for every query in this class,
        /// including the partial's feature checks.
        /// </summary>
        private readonly SqlServer _sqlServer;

        public SqlSessionActivity(SqlServer sqlServer)
        {
            _sqlServer = sqlServer;
        }

        /// <summary>
        /// Returns an already opened connection; the caller owns it and disposes it with its using
        /// block.
        /// </summary>
        private SqlConnection Open()
        {
            var conn = new SqlConnection(_sqlServer.ConnectionString);
            conn.Open();
            return conn;
        }

        public SessionDetail GetSessionDetail(string spid, string planHandle)
        {
            // spid arrives as text; a non-numeric value throws FormatException here, before any
            // connection is opened.
            var id = int.Parse(spid);
            // All four queries share this one connection.
            using (var conn = Open())
            {
                var detail = new SessionDetail { SessionId = id };
                // A session can have more than one row in sys.dm_exec_connections, so top 1 keeps
                // a single text; the result is null when the session has no connection row.
                detail.SqlText = conn.ExecuteScalar<string>(@"
select top 1 t.text from sys.dm_exec_connections c cross apply sys.dm_exec_sql_text(c.most_recent_sql_handle) t
where c.session_id = @id", new { id }, commandTimeout: _sqlServer.QueryTimeoutSeconds);
                // The plan is looked up only when a handle is given; otherwise QueryPlan stays
                // unset.
                if (!string.IsNullOrEmpty(planHandle))
                    detail.QueryPlan = QueryPlan(conn, planHandle);
                // Lists every lock the session holds or waits for, across all databases.
                detail.LocksList = conn.Query<SqlLock>(@"
select cast(l.request_session_id as nvarchar(10)) session_id, db_name(l.resource_database_id) name, l.resource_type,
 l.resource_description, l.request_mode, l.request_type, l.request_status, l.request_owner_type
from sys.dm_tran_locks l where l.request_session_id = @id", new { id }, commandTimeout: _sqlServer.QueryTimeoutSeconds).ToList();
                // The session's accumulated waits, largest total wait time first.
                detail.WaitsList = conn.Query<SessionWait>(@"
select wait_type WaitType, wait_time_ms WaitTimeMs, waiting_tasks_count WaitingTasksCount
from sys.dm_exec_session_wait_stats where session_id = @id order by wait_time_ms desc", new { id },
                    commandTimeout: _sqlServer.QueryTimeoutSeconds).ToList();
                return detail;
            }
        }

        /// <summary>
        /// Opens the connection asynchronously but then runs the plan query synchronously on it.
        /// </summary>
        public async Task<string> GetQueryPlan(string planHandle)
        {
            using (var conn = new SqlConnection(_sqlServer.ConnectionString))
            {
                await conn.OpenAsync();
                return QueryPlan(conn, planHandle);
            }
        }

        /// <summary>
        /// CONVERT style 1 reads the handle string as hexadecimal with its 0x prefix, the same form
        /// GetLiveSessionStats produces with convert(nvarchar(130), plan_handle, 1); ExecuteScalar
        /// gives null when no row comes back.
        /// </summary>
        private string QueryPlan(SqlConnection conn, string planHandle)
        {
            return conn.ExecuteScalar<string>(
                "select cast(query_plan as nvarchar(max)) from sys.dm_exec_query_plan(convert(varbinary(64), @planHandle, 1))",
                new { planHandle }, commandTimeout: _sqlServer.QueryTimeoutSeconds);
        }

        /// <summary>Per-operator row counts of a running request (sys.dm_exec_query_profiles).</summary>
        public List<LiveQueryNode> GetLiveSessionStats(int spid, int requestId)
        {
            // sys.dm_exec_query_profiles has rows only while the request runs with query profiling
            // active (see HasLightweightStatisticsEnabled); otherwise the list is empty.
            using (var conn = Open())
            {
                // One row per operator and thread, so a parallel operator appears once for each of
                // its threads.
                return conn.Query<LiveQueryNode>(@"
select session_id SessionId, request_id RequestId, node_id NodeId, thread_id ThreadId, physical_operator_name PhysicalOperator,
 convert(nvarchar(130), plan_handle, 1) PlanHandle, row_count [RowCount], estimate_row_count EstimateRowCount, close_time CloseTime
from sys.dm_exec_query_profiles where session_id = @spid and request_id = @requestId",
                    new { spid, requestId }, commandTimeout: _sqlServer.QueryTimeoutSeconds).ToList();
            }
        }

        /// <summary>The live plan of a running request (sys.dm_exec_query_statistics_xml).</summary>
        public string GetLiveSessionPlan(int spid, int requestId)
        {
            // The DMV exists only where HasExecQueryStatisticsXml is true; it is keyed by session,
            // and the join to sys.dm_exec_requests limits it to the given request.
            using (var conn = Open())
            {
                return conn.ExecuteScalar<string>(@"
select cast(q.query_plan as nvarchar(max)) from sys.dm_exec_requests r cross apply sys.dm_exec_query_statistics_xml(r.session_id) q
where r.session_id = @spid and r.request_id = @requestId", new { spid, requestId }, commandTimeout: _sqlServer.QueryTimeoutSeconds);
            }
        }
    }

    /// <summary>A login and a server role or permission it holds.</summary>
    [DataContract]
    public class SqlRolePerm
    {
        /// <summary>
        /// Property names equal the column names of the GetLogins query, so Dapper maps them
        /// without aliases.
        /// </summary>
        [DataMember] public string principal_name { get; set; }
        [DataMember] public string principal_type { get; set; }
        /// <summary>
        /// A server role name on a membership row, or a permission name on a permission row.
        /// </summary>
        [DataMember] public string security_entity { get; set; }
        [DataMember] public bool is_disabled { get; set; }
    }

    /// <summary>The server's logins with their role memberships and explicit server permissions.</summary>
    public class SqlLogins
    {
        private readonly SqlServer _sqlServer;

        public SqlLogins(SqlServer sqlServer)
        {
            _sqlServer = sqlServer;
        }

        public async Task<List<SqlRolePerm>> GetLogins()
        {
            // The first branch gives one row per role membership of any principal. The second
            // gives one row per permission granted (G) or granted with grant option (W) to SQL
            // logins, Windows logins or Windows groups. A login therefore appears once per role
            // and once per permission, and denied permissions are left out.
            const string sql = @"
select p.name principal_name, p.type_desc principal_type, r.name security_entity, p.is_disabled
from sys.server_principals p join sys.server_role_members m on m.member_principal_id = p.principal_id
join sys.server_principals r on r.principal_id = m.role_principal_id
union all
select p.name, p.type_desc, sp.permission_name, p.is_disabled
from sys.server_principals p join sys.server_permissions sp on sp.grantee_principal_id = p.principal_id
where sp.state in ('G', 'W') and p.type in ('S', 'U', 'G')";
            using (var conn = new SqlConnection(_sqlServer.ConnectionString))
            {
                await conn.OpenAsync();
                return (await conn.QueryAsync<SqlRolePerm>(sql, commandTimeout: _sqlServer.QueryTimeoutSeconds)).ToList();
            }
        }
    }

    /// <summary>A row of the error log (xp_readerrorlog).</summary>
    public class ErrorLogEntry
    {
        public DateTime Logdate { get; set; }
        public string ProcessInfo { get; set; }
        public string Text { get; set; }
    }

    /// <summary>A CPU core's counters on the monitored host (Processor(n) performance counters).</summary>
    [DataContract]
    public class CpuCoreCounterInfo : IDisposable
    {
        /// <summary>
        /// Created on the first ReadCounters call and reused by later calls; Dispose releases them.
        /// </summary>
        private System.Diagnostics.PerformanceCounter[] _counters;

        public CpuCoreCounterInfo()
        {
        }

        /// <summary>
        /// instance is the Processor counter instance name, such as one core's number.
        /// </summary>
        public CpuCoreCounterInfo(string instance, string machineName)
        {
            Id = instance;
            MachineName = machineName;
        }

        [DataMember] public string Id { get; set; }
        [DataMember] public string MachineName { get; set; }
        [DataMember] public double PcProcessorTime { get; set; }
        [DataMember] public double PcUserTime { get; set; }
        [DataMember] public double PcPrivilegedTime { get; set; }

        public void ReadCounters()
        {
            if (_counters == null)
            {
                // "." names the local machine.
                var machine = string.IsNullOrEmpty(MachineName) ? "." : MachineName;
                // The order matters: elements 0 to 2 feed the three properties set below.
                _counters = new[] { "% Processor Time", "% User Time", "% Privileged Time" }
                    .Select(c => new System.Diagnostics.PerformanceCounter("Processor", c, Id, machine)).ToArray();
            }

            // NextValue of a rate counter compares with the previous sample, so the first call
            // after creation returns 0 and later calls give the percentage since the last call.
            PcProcessorTime = _counters[0].NextValue();
            PcUserTime = _counters[1].NextValue();
            PcPrivilegedTime = _counters[2].NextValue();
        }

        public void Dispose()
        {
            // Does nothing when ReadCounters was never called.
            if (_counters != null)
                foreach (var c in _counters)
                    c.Dispose();
        }
    }
}

namespace priteZaCommon.Model
{
    /// <summary>Counters of a cache store (sys.dm_os_memory_cache_counters).</summary>
    [DataContract]
    public class MemoryCache
    {
        [DataMember] public string name { get; set; }
        [DataMember] public double pages_mb { get; set; }
        [DataMember] public double pages_used_mb { get; set; }
        [DataMember] public long entries { get; set; }
    }

    /// <summary>Memory of a memory clerk (sys.dm_os_memory_clerks).</summary>
    [DataContract]
    public class MemoryClerk
    {
        [DataMember] public string type { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public double pages_mb { get; set; }
    }

    /// <summary>A logged active statement: SqlIndex and EstimatedPlanIndex point into the history's master lists (-1 for none).</summary>
    [DataContract]
    public class Session
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public string Spid { get; set; }
        [DataMember] public string DbName { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public long CpuMs { get; set; }
        [DataMember] public long Reads { get; set; }
        [DataMember] public long Writes { get; set; }
        [DataMember] public long PhysicalIo { get; set; }
        [DataMember] public long MemUsage { get; set; }
        [DataMember] public int OpenTran { get; set; }
        [DataMember] public string LoginName { get; set; }
        [DataMember] public string HostName { get; set; }
        [DataMember] public string LastWaitType { get; set; }
        [DataMember] public DateTime LastBatch { get; set; }
        [DataMember] public int SqlIndex { get; set; } = -1;
        [DataMember] public int EstimatedPlanIndex { get; set; } = -1;
    }

    /// <summary>Number of active sessions logged in one minute.</summary>
    [DataContract]
    public class SessionMinuteSummary
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public int ActiveSessions { get; set; }
        [DataMember] public int BlockedSessions { get; set; }
    }

    /// <summary>Size of a logged file at one time.</summary>
    [DataContract]
    public class LoggedFileData
    {
        [DataMember] public double FileSize { get; set; }
        [DataMember] public double UsedMb { get; set; }
    }

    /// <summary>An error a server reported, as logged.</summary>
    [DataContract]
    public class LoggedSqlError
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public int Count { get; set; }
    }

    /// <summary>
    /// Hands the finished HealthCheck to event handlers.
    /// </summary>
    public class CompleteHealthCheckArgs : EventArgs
    {
        public HealthCheck HealthCheck { get; set; }
    }
}
