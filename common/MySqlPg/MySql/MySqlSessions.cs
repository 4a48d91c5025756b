/*
 * Reads the connections of a MySQL or MariaDB server from the sys schema, links waiting and
 * blocking connections through the InnoDB lock-wait view, and sorts the result into the lists
 * MySqlSessions exposes. ReadSessions fills a list on a caller's open connection, and Refresh then
 * replaces every list from that list, so the two are called in that order. GetQueryPlan opens its
 * own connection in the session's database to explain one statement. MySqlQueries reads the
 * statement digest view on a fresh connection per call. Between calls, an instance keeps only the
 * cached cpu_latency check and the last lists built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using global::Dapper;
using MySqlConnector;
using priteZaCommon.Model.MySql.Dapper;

namespace priteZaCommon.Model.MySql.MySqlServer
{
    /// <summary>
    /// The server's connections from sys.x$session, split into active (not sleeping), idle,
    /// blocked and blocking through sys.x$innodb_lock_waits.
    /// </summary>
    [DataContract]
    public class MySqlSessions
    {
        private readonly MySqlServer _server;
        /// <summary>
        /// Null until the first ReadSessions, then cached for the life of this instance, so the
        /// information_schema lookup runs only once.
        /// </summary>
        private bool? _hasCpuLatency;

        public MySqlSessions(MySqlServer server)
        {
            _server = server;
        }

        [DataMember] public List<MySqlSession> SessionsMasterList { get; private set; } = new List<MySqlSession>();
        [DataMember] public List<MySqlSession> ActiveSessions { get; private set; } = new List<MySqlSession>();
        [DataMember] public List<MySqlSession> IdleSessions { get; private set; } = new List<MySqlSession>();
        [DataMember] public List<MySqlSession> BlockedSessions { get; private set; } = new List<MySqlSession>();
        [DataMember] public List<MySqlSession> BlockingSessions { get; private set; } = new List<MySqlSession>();

        /// <summary>Replaces the lists from a full list of sessions.</summary>
        public void Refresh(List<MySqlSession> sessions)
        {
            // A null input becomes an empty list, so all five lists end up empty rather than null.
            sessions = sessions ?? new List<MySqlSession>();
            for (var i = 0; i < sessions.Count; i++)
            {
                // SqlIndex is the 1-based read position; for example, the third row gets 3. It is
                // set on the shared instances, so the filtered lists carry the same numbers.
                sessions[i].SqlIndex = i + 1;
            }

            SessionsMasterList = sessions;
            // Every session lands in exactly one of ActiveSessions and IdleSessions, split on the
            // command text alone; a null command counts as active.
            ActiveSessions = sessions.Where(x => x.command != "Sleep").ToList();
            IdleSessions = sessions.Where(x => x.command == "Sleep").ToList();
            // Blocked and blocking come from the links ReadSessions sets, so a session can sit in
            // both lists, and in active or idle as well.
            BlockedSessions = sessions.Where(x => x.blocking_connid != 0).ToList();
            BlockingSessions = sessions.Where(x => x.waiting_pid != null).ToList();
        }

        internal async Task<List<MySqlSession>> ReadSessions(MySqlConnection cn)
        {
            var sessions = new List<MySqlSession>();
            // One timestamp is taken for the whole read, so every row of a sample shares the same
            // TimeX.
            var now = DateTime.Now;
            // sys.x$session times CPU from MySQL 8.0.28; MariaDB and older servers leave cpu_latency 0.
            _hasCpuLatency = _hasCpuLatency ?? await cn.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = 'sys' AND TABLE_NAME = @t AND COLUMN_NAME = 'cpu_latency'",
                new { t = "x$session" }) > 0;
            // The cpu_latency column is appended only when the check found it, since selecting a
            // column the view lacks makes the whole query fail.
            using (var cmd = new MySqlCommand(
                       @"SELECT thd_id, conn_id, user, db, command, state, time, current_statement, statement_latency,
                           lock_latency, rows_examined, rows_sent, rows_affected, tmp_tables, tmp_disk_tables, full_scan,
                           last_statement, last_statement_latency, current_memory, last_wait, last_wait_latency,
                           trx_state, program_name" + (_hasCpuLatency == true ? ", cpu_latency" : "") + @"
                         FROM sys.x$session", cn))
            using (var r = await cmd.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    // The x$ view gives latencies in picoseconds, so dividing by 1e9 gives
                    // milliseconds; for example, 2,500,000,000 becomes 2.5. Null columns become
                    // null strings or 0 through Str, Long and Num.
                    sessions.Add(new MySqlSession
                    {
                        thd_id = Long(r["thd_id"]),
                        conn_id = Long(r["conn_id"]),
                        user = Str(r["user"]),
                        db = Str(r["db"]),
                        command = Str(r["command"]),
                        state = Str(r["state"]),
                        time = Long(r["time"]),
                        current_statement = Str(r["current_statement"]),
                        statement_latency_ms = Num(r["statement_latency"]) / 1e9,
                        lock_latency_ms = Num(r["lock_latency"]) / 1e9,
                        cpu_latency = _hasCpuLatency == true ? Num(r["cpu_latency"]) / 1e9 : 0,
                        rows_examined = Long(r["rows_examined"]),
                        rows_sent = Long(r["rows_sent"]),
                        rows_affected = Long(r["rows_affected"]),
                        tmp_tables = Long(r["tmp_tables"]),
                        tmp_disk_tables = Long(r["tmp_disk_tables"]),
                        full_scan = Str(r["full_scan"]),
                        last_statement = Str(r["last_statement"]),
                        last_statement_latency_ms = Num(r["last_statement_latency"]) / 1e9,
                        current_memory = Num(r["current_memory"]),
                        last_wait = Str(r["last_wait"]),
                        // 'Still Waiting' while the wait has not ended.
                        last_wait_latency = Num(r["last_wait_latency"]) / 1e9,
                        trx_state = Str(r["trx_state"]),
                        program_name = Str(r["program_name"]),
                        TimeX = now
                    });
                }
            }

            // Each row pairs a waiting connection with the one holding the lock; Dapper maps the
            // two columns by position into the tuple.
            var waits = (await cn.QueryAsync<(long waiting, long blocking)>(
                "SELECT waiting_pid, blocking_pid FROM sys.x$innodb_lock_waits")).ToList();
            // A connection in several wait rows keeps only the last pair's link; for example, a
            // blocker holding up connections 7 then 9 ends with waiting_pid 9. Ids not found among
            // the sessions are skipped.
            foreach (var w in waits)
            {
                var waiting = sessions.FirstOrDefault(x => x.conn_id == w.waiting);
                if (waiting != null) waiting.blocking_connid = w.blocking;
                var blocking = sessions.FirstOrDefault(x => x.conn_id == w.blocking);
                if (blocking != null) blocking.waiting_pid = w.waiting;
            }

            return sessions;
        }

        /// <summary>
        /// Explains the session's statement in its database: JSON, a plan tree, and the tabular rows.
        /// A statement that can't be explained (not a query, or cut short) leaves the plan empty.
        /// </summary>
        public async Task<MySqlSession> GetQueryPlan(MySqlSession session)
        {
            // The running statement is preferred; an idle session falls back to the last one it
            // ran.
            var sql = session.current_statement ?? session.last_statement;
            if (string.IsNullOrWhiteSpace(sql)) return session;

            var csb = new MySqlConnectionStringBuilder(_server.ConnectionString);
            // Explaining in the session's own database lets unqualified table names resolve as
            // they did for that session.
            if (!string.IsNullOrEmpty(session.db)) csb.Database = session.db;
            using (var cn = new MySqlConnection(csb.ConnectionString))
            {
                await cn.OpenAsync();
                try
                {
                    // The three EXPLAINs run in order, so if a later one fails, the fields set by
                    // the earlier ones keep their values.
                    session.QueryPlanJSON = await cn.ExecuteScalarAsync<string>("EXPLAIN FORMAT=JSON " + sql);
                    session.QueryPlanOperators = (await cn.QueryAsync<MySqlPlanOperator>("EXPLAIN " + sql)).ToList();
                    // MariaDB gets a text tree built here from the tabular rows, while MySQL
                    // returns its own tree format.
                    session.QueryPlanTree = _server.IsMariaDb
                        ? PlanTree(session.QueryPlanOperators)
                        : await cn.ExecuteScalarAsync<string>("EXPLAIN FORMAT=TREE " + sql);
                }
                catch (MySqlException e)
                {
                    // The error is recorded against the server by name and the session is still
                    // returned, so callers see no exception.
                    _server.SqlErrorManager.Add(_server.Name, e);
                    session.QueryPlanTree = null;
                }
            }

            return session;
        }

        /// <summary>
        /// Builds one flat line per EXPLAIN row, in row order, with no nesting. For example,
        /// SIMPLE, orders, ref, key idx_cust, 12 rows and 'Using where' give '-&gt; SIMPLE orders
        /// (ref, key idx_cust) rows=12; Using where'.
        /// </summary>
        private static string PlanTree(List<MySqlPlanOperator> ops)
        {
            var sb = new StringBuilder();
            foreach (var op in ops)
            {
                sb.AppendLine($"-> {op.select_type} {op.table} ({op.type}{(op.key == null ? "" : ", key " + op.key)}) rows={op.rows}{(string.IsNullOrEmpty(op.Extra) ? "" : "; " + op.Extra)}");
            }

            return sb.ToString();
        }

        private static string Str(object o) => o == null || o is DBNull ? null : o.ToString();
        /// <summary>
        /// Casting the parsed double to long drops any fraction.
        /// </summary>
        private static long Long(object o) => (long)Num(o);

        private static double Num(object o)
        {
            // Values are first turned into invariant-culture text, so the parser sees the same
            // decimal point whatever the machine's locale.
            return o == null || o is DBNull ? 0 : MySqlServerMetrics.ParseNumber(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Statement digests from sys.x$statement_analysis, slowest in total first.</summary>
    public class MySqlQueries
    {
        private readonly MySqlServer _server;

        public MySqlQueries(MySqlServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Replaced as a whole by each GetStatementAnalysis call.
        /// </summary>
        public List<MySqlStatementAnalysis> StatementAnalysisList { get; set; } = new List<MySqlStatementAnalysis>();

        /// <summary>
        /// Returns at most top digests, ordered by total latency with the largest first; latencies
        /// are stored raw, as the x$ view gives them.
        /// </summary>
        public async Task<List<MySqlStatementAnalysis>> GetStatementAnalysis(int top = 200)
        {
            using (var cn = _server.NewConnection())
            {
                await cn.OpenAsync();
                StatementAnalysisList = (await cn.QueryAsync<MySqlStatementAnalysis>(
                    @"SELECT query, db, full_scan, exec_count, err_count, warn_count, total_latency, max_latency,
                        avg_latency, lock_latency, rows_sent, rows_sent_avg, rows_examined, rows_examined_avg, rows_affected,
                        rows_affected_avg, tmp_tables, tmp_disk_tables, rows_sorted, sort_merge_passes, digest, first_seen, last_seen
                      FROM sys.x$statement_analysis ORDER BY total_latency DESC LIMIT @top", new { top })).ToList();
            }

            return StatementAnalysisList;
        }
    }
}
