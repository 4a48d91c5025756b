/*
 * Reads and classifies a PostgreSQL server's client sessions and statement statistics.
 * ReadSessions queries pg_stat_activity and adds, for each backend, its first blocker and the pids
 * it blocks. Refresh sorts such a list into the active, idle, blocked and blocking views that
 * PgServerMetrics counts. GetQueryPlan explains one statement text and gathers the locks and waits
 * of the backends running that exact text. PgQueries pulls the statements with the most total
 * execution time from pg_stat_statements. Several queries change their columns or options to match
 * the connected server's major version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using global::Dapper;
using Npgsql;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Pg.PgServer
{
    /// <summary>
    /// The client backends of pg_stat_activity, split into active, idle, blocked (waiting for
    /// another backend) and blocking (holding up another backend).
    /// </summary>
    [DataContract]
    public class PgSessions
    {
        private readonly PgServer _server;

        public PgSessions(PgServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Holds the list exactly as passed to Refresh. The other four lists are filtered views of
        /// it and can overlap: a blocked session may also be active and blocking.
        /// </summary>
        [DataMember] public List<PgStatActivity> SessionsMasterList { get; private set; } = new List<PgStatActivity>();
        [DataMember] public List<PgStatActivity> ActiveSessions { get; private set; } = new List<PgStatActivity>();
        [DataMember] public List<PgStatActivity> IdleSessions { get; private set; } = new List<PgStatActivity>();
        [DataMember] public List<PgStatActivity> BlockedSessions { get; private set; } = new List<PgStatActivity>();
        [DataMember] public List<PgStatActivity> BlockingSessions { get; private set; } = new List<PgStatActivity>();

        /// <summary>Replaces the lists from a full list of backends.</summary>
        public void Refresh(List<PgStatActivity> sessions)
        {
            sessions = sessions ?? new List<PgStatActivity>();
            // SqlIndex is each session's 1-based position in the list, so the third row gets 3. It
            // is written onto the passed objects themselves.
            for (var i = 0; i < sessions.Count; i++)
            {
                sessions[i].SqlIndex = i + 1;
            }

            SessionsMasterList = sessions;
            // Any state starting with "idle" counts as idle, which takes in "idle in transaction"
            // as well as plain "idle". A null state also counts as idle, so every session lands in
            // exactly one of these two lists.
            ActiveSessions = sessions.Where(x => x.state != null && !x.state.StartsWith("idle")).ToList();
            IdleSessions = sessions.Where(x => x.state == null || x.state.StartsWith("idle")).ToList();
            // blocking_pid is 0 when the query found no blocker, through COALESCE. blockedspids is
            // null when nothing waits on the session, because string_agg over no rows gives null.
            BlockedSessions = sessions.Where(x => x.blocking_pid != 0).ToList();
            BlockingSessions = sessions.Where(x => !string.IsNullOrEmpty(x.blockedspids)).ToList();
        }

        internal async Task<List<PgStatActivity>> ReadSessions(NpgsqlConnection cn)
        {
            // The major version decides whether query_id is selected, since the column exists only
            // from PostgreSQL 14.
            var version = cn.PostgreSqlVersion.Major;
            // Query text is cut to 1000 characters unless full text is asked for. Only client
            // backends are listed, and the connection's own backend is left out so the reader does
            // not report itself. blocking_pid keeps only the first of possibly several blockers.
            // blockedspids lists, comma-separated, the pids whose blockers include this one.
            var list = (await cn.QueryAsync<PgStatActivity>(
                @"SELECT a.pid, a.datname, a.usename, a.application_name, a.client_addr::text AS client_addr,
                    a.client_hostname, a.client_port, a.backend_start, a.xact_start, a.query_start, a.state_change,
                    a.wait_event_type, a.wait_event, a.state,
                    CASE WHEN @full THEN a.query ELSE left(a.query, 1000) END AS query, a.backend_type" +
                (version >= 14 ? ", COALESCE(a.query_id, 0) AS query_id" : "") + @",
                    COALESCE((pg_blocking_pids(a.pid))[1], 0) AS blocking_pid,
                    (SELECT string_agg(b.pid::text, ',') FROM pg_stat_activity b
                     WHERE a.pid = ANY(pg_blocking_pids(b.pid))) AS blockedspids,
                    COALESCE(EXTRACT(EPOCH FROM now() - a.query_start), 0)::float8 AS elapsed,
                    now()::timestamp AS TimeX
                  FROM pg_stat_activity a
                  WHERE a.backend_type = 'client backend' AND a.pid <> pg_backend_pid()
                  ORDER BY a.pid", new { full = _server.IncludeQueryFullQueryText })).ToList();

            // pg_show_plans is read only when the server is flagged as having it. A pid with
            // several rows keeps the first plan, and sessions without a row keep ExePlan unset.
            if (_server.HasPgShowPlans)
            {
                var plans = (await cn.QueryAsync<(int pid, string plan)>("SELECT pid, plan FROM pg_show_plans"))
                    .GroupBy(x => x.pid).ToDictionary(g => g.Key, g => g.First().plan);
                foreach (var s in list)
                {
                    if (plans.TryGetValue(s.pid, out var plan)) s.ExePlan = plan;
                }
            }

            return list;
        }

        /// <summary>
        /// Explains the statement (text and XML) in the given database, or else in the database of
        /// a session running it, or the server's maintenance database, and lists the locks and
        /// waits of the backends running it. A statement that can't be explained leaves the plan empty.
        /// </summary>
        public async Task<PgSessionDetail> GetQueryPlan(string query, string database = null)
        {
            // A blank statement returns at once, with only SqlText set and no connection opened.
            var detail = new PgSessionDetail { SqlText = query };
            if (string.IsNullOrWhiteSpace(query)) return detail;

            // Looks for a database where some backend is running exactly this text. If none is
            // found, database stays null and the next connection is opened with null.
            if (string.IsNullOrEmpty(database))
            {
                using (var cn = _server.NewConnection())
                {
                    await cn.OpenAsync();
                    database = await cn.ExecuteScalarAsync<string>(
                        "SELECT datname FROM pg_stat_activity WHERE query = @query AND datname IS NOT NULL LIMIT 1", new { query });
                }
            }

            using (var cn = _server.NewConnection(database))
            {
                await cn.OpenAsync();
                // Locks and waits are matched by exact equality with pg_stat_activity.query, so
                // only backends running this very text are listed.
                detail.LocksList = (await cn.QueryAsync<PgLock>(
                    @"SELECT l.pid, l.locktype, l.relation::regclass::text AS relation, l.mode, l.granted
                      FROM pg_locks l JOIN pg_stat_activity a ON a.pid = l.pid WHERE a.query = @query",
                    new { query })).ToList();
                detail.WaitsList = (await cn.QueryAsync<SessionWait>(
                    @"SELECT wait_event_type || ':' || wait_event AS WaitType, COUNT(*) AS WaitingTasksCount
                      FROM pg_stat_activity WHERE query = @query AND wait_event IS NOT NULL GROUP BY 1",
                    new { query })).ToList();

                // Statements with $n placeholders can only be explained as a generic plan (16+).
                var options = Regex.IsMatch(query, @"\$\d") && cn.PostgreSqlVersion.Major >= 16 ? ", GENERIC_PLAN" : "";
                // EXPLAIN without ANALYZE plans the statement but does not run it. A
                // PostgresException from either EXPLAIN is recorded in the server's SQL error
                // list, and the plan fields stay null while the locks and waits are still
                // returned. Other exception types are not caught here.
                try
                {
                    // TEXT format returns one row per plan line, joined here with newlines. The
                    // XML run comes second, so if it fails the text plan is kept.
                    var lines = await cn.QueryAsync<string>($"EXPLAIN (FORMAT TEXT{options}) {query}");
                    detail.QueryPlan = string.Join(Environment.NewLine, lines);
                    detail.QueryPlanXml = await cn.ExecuteScalarAsync<string>($"EXPLAIN (FORMAT XML{options}) {query}");
                }
                catch (PostgresException e)
                {
                    _server.SqlErrorManager.Add(_server.Name, e);
                }
            }

            return detail;
        }
    }

    /// <summary>Statement statistics from pg_stat_statements, slowest in total first.</summary>
    public class PgQueries
    {
        private readonly PgServer _server;

        public PgQueries(PgServer server)
        {
            _server = server;
        }

        public List<PgStatStatement> StatementAnalysisList { get; set; } = new List<PgStatStatement>();

        public async Task<List<PgStatStatement>> GetStatementAnalysis(int top = 200)
        {
            using (var cn = _server.NewConnection())
            {
                await cn.OpenAsync();
                var major = cn.PostgreSqlVersion.Major;
                // pg_stat_statements renamed total_time and its siblings to *_exec_time and added
                // total_plan_time in version 13, and added toplevel in 14. Older servers get the
                // old column names and the constants 0 and true, so the result always has the same
                // columns.
                var time = major >= 13 ? "exec_time" : "time";
                var planTime = major >= 13 ? "s.total_plan_time" : "0";
                var toplevel = major >= 14 ? "s.toplevel" : "true";
                // The LEFT JOIN keeps statements whose database no longer exists, with datname
                // null. LIMIT @top keeps the rows with the most total execution time, 200 by
                // default. The list is stored and also returned.
                StatementAnalysisList = (await cn.QueryAsync<PgStatStatement>(
                    $@"SELECT s.queryid, d.datname, s.query, s.calls, s.total_{time} AS total_exec_time,
                        s.mean_{time} AS mean_exec_time, s.max_{time} AS max_exec_time, s.rows, s.shared_blks_hit,
                        s.shared_blks_read, s.temp_blks_written, {planTime} AS total_plan_time, {toplevel} AS toplevel
                      FROM pg_stat_statements s LEFT JOIN pg_database d ON d.oid = s.dbid
                      ORDER BY s.total_{time} DESC LIMIT @top", new { top })).ToList();
            }

            // Returns the same list instance that StatementAnalysisList now holds.
            return StatementAnalysisList;
        }
    }
}
