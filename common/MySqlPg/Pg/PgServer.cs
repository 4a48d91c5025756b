/*
 * Samples a PostgreSQL server and keeps the latest statistics on the instance, so that
 * PgServerMetrics, PgSessions, PgWaits and the child PgDb objects can read them from the server.
 * The constructor builds the connection string and the helper objects. RefreshData opens one
 * connection per sample and fills the lists in a fixed order. The settings, extensions and login
 * role are re-read only about once a minute. After the reads it refreshes host metrics, syncs
 * ChildDbs against PgStatDatabaseList, then recomputes server and per-database figures. Those
 * steps must follow the list assignments, because each consumer reads the lists set just before.
 * Failures are logged and recorded instead of thrown, and DataRefreshed is raised after every
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using global::Dapper;
using Npgsql;
using NLog;
using priteZaCommon.Helpers;
using priteZaCommon.Model.HostOs.Linux;
using priteZaCommon.Model.Pg.Db;

namespace priteZaCommon.Model.Pg.PgServer
{
    /// <summary>
    /// A monitored PostgreSQL server. In direct mode RefreshData samples pg_stat_activity,
    /// pg_stat_database, pg_settings and the other statistics views; in service mode a subclass
    /// fills the same members from the service's snapshots.
    /// </summary>
    public class PgServer : IAlertingModel
    {
        /// <summary>
        /// Static, so every PgServer and subclass instance writes through the same logger.
        /// </summary>
        protected static readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>One row of the CSV server log.</summary>
        [DataContract]
        public class LogEntry
        {
            /// <summary>
            /// The nullable types let an empty CSV field stay null instead of becoming zero or
            /// DateTime.MinValue.
            /// </summary>
            [DataMember] public DateTime? log_time { get; set; }
            [DataMember] public string user_name { get; set; }
            [DataMember] public string database_name { get; set; }
            [DataMember] public int? process_id { get; set; }
            [DataMember] public string connection_from { get; set; }
            [DataMember] public string session_id { get; set; }
            [DataMember] public long? session_line_num { get; set; }
            [DataMember] public string command_tag { get; set; }
            [DataMember] public DateTime? session_start_time { get; set; }
            [DataMember] public string virtual_transaction_id { get; set; }
            [DataMember] public long? transaction_id { get; set; }
            [DataMember] public string error_severity { get; set; }
            [DataMember] public string sql_state_code { get; set; }
            [DataMember] public string message { get; set; }
            [DataMember] public string detail { get; set; }
            [DataMember] public string hint { get; set; }
            [DataMember] public string internal_query { get; set; }
            [DataMember] public int? internal_query_pos { get; set; }
            [DataMember] public string context { get; set; }
            [DataMember] public string query { get; set; }
            [DataMember] public int? query_pos { get; set; }
            [DataMember] public string location { get; set; }
            [DataMember] public string application_name { get; set; }
            [DataMember] public string backend_type { get; set; }
        }

        /// <summary>
        /// The OS credentials go only to HostOsMetrics; the database credentials go only into the
        /// connection string.
        /// </summary>
        public PgServer(string servername, int refreshIntervalSecs, string username = null,
            string password = null, string osUsername = null, string osPassword = null, bool runningAsService = false)
        {
            Name = servername;
            DisplayName = servername;
            RefreshIntervalSecs = refreshIntervalSecs;
            ConnectionString = PgDataAccess.BuildConnectionString(servername, username, password);
            // The maintenance database is the one named in the built connection string.
            // RefreshData restores it after FromSettings so a settings reload cannot replace it.
            Properties.MaintenanceDb = new NpgsqlConnectionStringBuilder(ConnectionString).Database;
            Sessions = new PgSessions(this);
            Queries = new PgQueries(this);
            Metrics = new PgServerMetrics(this);
            ServerLog = new PgServerLog(this);
            // Only the host part of servername is passed, since the OS metrics connect to the
            // machine rather than to PostgreSQL.
            HostOsMetrics = new HostOsMetrics(PgDataAccess.HostOf(servername), osUsername, osPassword);
        }

        public event EventHandler DataRefreshed;

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ConnectionString { get; }
        public bool IsConnected { get; set; }
        public string SqlConnectionErrorMessage { get; set; }
        public int RefreshIntervalSecs { get; set; }
        /// <summary>
        /// Starts at 0 and rises only after a successful sample. Because 0 passes the modulo test
        /// in RefreshData, the first sample also runs the once-a-minute reads.
        /// </summary>
        public long RefreshCounter { get; set; }
        /// <summary>How many samples the charts keep.</summary>
        public int CollectionDataPoints { get; set; } = 720;
        public bool ExecuteEveryMinuteQueries { get; set; }
        public List<Alert> CurrentlyDisplayedAlerts { get; set; } = new List<Alert>();
        public PgServerProperties Properties { get; } = new PgServerProperties();
        public PgServerMetrics Metrics { get; }
        public PgSessions Sessions { get; }
        public PgQueries Queries { get; }
        public PgServerLog ServerLog { get; }
        public PgWaits Waits { get; } = new PgWaits();
        public HostOsMetrics HostOsMetrics { get; }
        public SqlErrorManager SqlErrorManager { get; } = new SqlErrorManager();
        public List<PgDb> ChildDbs { get; } = new List<PgDb>();
        /// <summary>The list itself, so that locking either name guards the same object.</summary>
        public object ChildDbsLock => ChildDbs;
        public List<PgSettings> PgSettingsList { get; set; } = new List<PgSettings>();
        public List<PgStatDatabase> PgStatDatabaseList { get; set; } = new List<PgStatDatabase>();
        public List<PgStatIo> PgStatIoList { get; set; } = new List<PgStatIo>();
        public List<PgExtension> PgExtensions { get; set; } = new List<PgExtension>();
        public List<PgStatReplication> PgStatReplicationList { get; set; } = new List<PgStatReplication>();
        /// <summary>
        /// Assigned only when pg_buffercache is installed, so it stays null until then and
        /// otherwise keeps its last value.
        /// </summary>
        public PgBufferCacheSummary PgBufferCacheSummary { get; set; }
        public List<PgStatProgressVacuum> PgStatProgressVacuumList { get; set; } = new List<PgStatProgressVacuum>();
        public List<PgWaitTypeByPid> PgWaitTypeByPidList { get; set; } = new List<PgWaitTypeByPid>();
        public PgRoleDto PgRoleDto { get; set; }
        public bool HasPgStatStatements { get; set; }
        public bool HasPgShowPlans { get; set; }
        public bool IsSuperUser { get; set; }
        public bool HasPgMonitor { get; set; }
        public bool HasPgStatScanTables { get; set; }
        public bool HasPgReadAllSettings { get; set; }
        public bool HasPgReadAllStats { get; set; }
        public bool HasPgReadServerFiles { get; set; }
        public bool HasPgSignalBackend { get; set; }
        /// <summary>pg_terminate_backend needs superuser or pg_signal_backend.</summary>
        public bool HasKillDatabaseConnection => IsSuperUser || HasPgSignalBackend;
        /// <summary>Statement texts are cut to 1000 characters unless this is set.</summary>
        public bool IncludeQueryFullQueryText { get; set; }

        /// <summary>
        /// RefreshData calls this once at its very end, after a failure as well as after success.
        /// </summary>
        protected virtual void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        public NpgsqlConnection NewConnection(string database = null)
        {
            // A null or empty name connects to the database already in ConnectionString.
            if (string.IsNullOrEmpty(database)) return new NpgsqlConnection(ConnectionString);
            // Builds a copy with only the database changed: NewConnection("sales") keeps host,
            // user and password and targets sales.
            var csb = new NpgsqlConnectionStringBuilder(ConnectionString) { Database = database };
            return new NpgsqlConnection(csb.ConnectionString);
        }

        /// <summary>
        /// Takes one direct-mode sample. A failed connection leaves IsConnected false with the error
        /// in SqlConnectionErrorMessage; listeners are told in both cases.
        /// </summary>
        public virtual async Task RefreshData()
        {
            try
            {
                using (var cn = NewConnection())
                {
                    // The stopwatch spans both the open and a trivial query, so PingMs in
                    // milliseconds includes connection setup, not just one round trip.
                    var sw = Stopwatch.StartNew();
                    await cn.OpenAsync();
                    await cn.ExecuteScalarAsync<int>("SELECT 1");
                    Metrics.PingMs = sw.Elapsed.TotalMilliseconds;

                    // The divisor is the number of refreshes per minute. At 5 s it is 60/5 = 12,
                    // so counters 0, 12, 24 run the slow reads. At 90 s, 60/90 is 0 and is raised
                    // to 1, so every refresh runs them. An interval of 0 is treated as 1 s, giving
                    // every 60th refresh.
                    ExecuteEveryMinuteQueries = RefreshCounter % Math.Max(1, 60 / Math.Max(1, RefreshIntervalSecs)) == 0;
                    // An empty settings list also forces the read, so nothing waits a minute for
                    // its first settings.
                    if (ExecuteEveryMinuteQueries || PgSettingsList.Count == 0)
                    {
                        PgSettingsList = (await cn.QueryAsync<PgSettings>(
                            @"SELECT name, setting, unit, category, short_desc, context, vartype, source, boot_val, reset_val,
                                pending_restart FROM pg_settings ORDER BY category, name")).ToList();
                        // FromSettings may overwrite MaintenanceDb, so it is saved and put back.
                        var db = Properties.MaintenanceDb;
                        Properties.FromSettings(PgSettingsList);
                        Properties.MaintenanceDb = db;
                        PgExtensions = (await cn.QueryAsync<PgExtension>("SELECT extname, extversion FROM pg_extension")).ToList();
                        // These flags change only when extensions are re-read, so a newly
                        // installed extension shows up at the next once-a-minute read.
                        HasPgStatStatements = PgExtensions.Any(x => x.extname == "pg_stat_statements");
                        HasPgShowPlans = PgExtensions.Any(x => x.extname == "pg_show_plans");
                        PgRoleDto = await ReadRole(cn);
                        PopulatePermissionsFromDto(PgRoleDto);
                    }

                    // The server's major version selects which columns and views the following
                    // queries may use.
                    var version = cn.PostgreSqlVersion.Major;
                    Sessions.Refresh(await Sessions.ReadSessions(cn));
                    // Built from SessionsMasterList after Sessions.Refresh, so it holds only
                    // sessions with a wait type from this sample.
                    PgWaitTypeByPidList = Sessions.SessionsMasterList
                        .Where(x => x.wait_event_type != null)
                        .Select(x => new PgWaitTypeByPid { pid = x.pid, wait_event_type = x.wait_event_type, wait_event = x.wait_event })
                        .ToList();
                    Waits.SetWaitTypeByPidList(PgWaitTypeByPidList);

                    // SampleTime comes from the server clock. PgDb.RefreshData compares it to tell
                    // a new sample from one it has already used.
                    PgStatDatabaseList = (await cn.QueryAsync<PgStatDatabase>(
                        @"SELECT datname, numbackends, xact_commit, xact_rollback, blks_read, blks_hit, tup_returned,
                            tup_fetched, tup_inserted, tup_updated, tup_deleted, deadlocks, temp_bytes,
                            blk_read_time, blk_write_time" +
                        (version >= 14 ? ", session_time, active_time, idle_in_transaction_time" : "") +
                        @", now()::timestamp AS SampleTime
                          FROM pg_stat_database WHERE datname IS NOT NULL")).ToList();
                    // From 16 each counter is coalesced to 0, so a null column never reaches the
                    // metrics as null.
                    PgStatIoList = version >= 16
                        ? (await cn.QueryAsync<PgStatIo>(
                            @"SELECT backend_type, object AS obj, context, COALESCE(reads, 0) AS reads,
                                COALESCE(read_time, 0) AS read_time, COALESCE(writes, 0) AS writes,
                                COALESCE(write_time, 0) AS write_time, COALESCE(extends, 0) AS extends,
                                COALESCE(hits, 0) AS hits, COALESCE(evictions, 0) AS evictions,
                                COALESCE(reuses, 0) AS reuses, COALESCE(fsyncs, 0) AS fsyncs FROM pg_stat_io")).ToList()
                        : (await cn.QueryAsync<PgStatIo>(
                            // Before 16 pg_stat_bgwriter counts the buffers each writer wrote; buffers_alloc
                            // (buffers taken for new pages) stands for the evictions.
                            @"SELECT 'checkpointer' AS backend_type, 'relation' AS obj, 'normal' AS context,
                                buffers_checkpoint AS writes, checkpoint_write_time AS write_time, 0::bigint AS evictions,
                                0::bigint AS fsyncs FROM pg_stat_bgwriter
                              UNION ALL SELECT 'background writer', 'relation', 'normal', buffers_clean, 0, 0, 0 FROM pg_stat_bgwriter
                              UNION ALL SELECT 'client backend', 'relation', 'normal', buffers_backend, 0, buffers_alloc,
                                buffers_backend_fsync FROM pg_stat_bgwriter")).ToList();
                    PgStatReplicationList = (await cn.QueryAsync<PgStatReplication>(
                        @"SELECT pid, application_name, client_addr::text AS client_addr, state, sync_state,
                            COALESCE(EXTRACT(EPOCH FROM replay_lag), 0)::float8 AS replay_lag_sec FROM pg_stat_replication")).ToList();
                    PgStatProgressVacuumList = (await cn.QueryAsync<PgStatProgressVacuum>(
                        @"SELECT p.pid, p.datname, c.relname, p.phase, p.heap_blks_total, p.heap_blks_scanned
                          FROM pg_stat_progress_vacuum p LEFT JOIN pg_class c ON c.oid = p.relid")).ToList();
                    // Checks the extension list from the last once-a-minute read, not a fresh
                    // query.
                    if (PgExtensions.Any(x => x.extname == "pg_buffercache"))
                    {
                        // An aggregate without GROUP BY always returns exactly one row, so First
                        // has a row to take even on an empty cache.
                        PgBufferCacheSummary = (await cn.QueryAsync<PgBufferCacheSummary>(
                            @"SELECT COUNT(relfilenode) AS buffers_used, COUNT(*) - COUNT(relfilenode) AS buffers_unused,
                                COUNT(*) FILTER (WHERE isdirty) AS buffers_dirty FROM pg_buffercache")).First();
                    }
                }

                // Runs after the database connection is disposed. Its failure still lands in the
                // catch below and marks the server disconnected.
                await HostOsMetrics.Refresh();
                SqlConnectionErrorMessage = null;
                IsConnected = true;
                // Counts only successful samples, so failures do not shift which later sample runs
                // the once-a-minute reads.
                RefreshCounter++;
                // Syncing first means a database that appeared in this sample gets its PgDb
                // refreshed in the loop below, and a vanished one is not.
                SyncDbsFromData();
                Metrics.CalcMetrics();
                // Iterates a copy so a concurrent SyncDbsFromData cannot change the list under the
                // loop.
                foreach (var db in ChildDbs.ToList())
                {
                    db.RefreshData();
                }
            }
            catch (Exception e)
            {
                // Any exception from the steps above ends here, including from host metrics or a
                // child database. Lists already assigned in this attempt keep their new values and
                // the rest keep the previous sample's.
                _logger.Error(e, $"Postgres refresh of {Name} failed");
                SqlErrorManager.Add(Name, e);
                IsConnected = false;
                SqlConnectionErrorMessage = e.Message;
            }

            // Outside the try, so listeners hear of failures as well as successes.
            OnDataRefreshed(EventArgs.Empty);
        }

        private static async Task<PgRoleDto> ReadRole(NpgsqlConnection cn)
        {
            // Dapper maps the two columns onto the tuple by position, not by name.
            var role = (await cn.QueryAsync<(string name, bool super)>(
                "SELECT rolname, rolsuper FROM pg_roles WHERE rolname = current_user")).First();
            var memberOf = (await cn.QueryAsync<string>(
                @"SELECT r.rolname FROM pg_roles r
                  WHERE r.rolname <> current_user AND pg_has_role(current_user, r.oid, 'USAGE')")).ToList();
            return new PgRoleDto { RoleName = role.name, IsSuperUser = role.super, MemberOf = memberOf };
        }

        /// <summary>Sets the Has* flags from the login's role memberships.</summary>
        public void PopulatePermissionsFromDto(PgRoleDto dto)
        {
            if (dto == null) return;
            // A superuser counts as holding every role.
            bool Has(string role) => dto.IsSuperUser || dto.MemberOf.Contains(role);
            IsSuperUser = dto.IsSuperUser;
            HasPgMonitor = Has("pg_monitor");
            // These three follow from pg_monitor as well, since pg_monitor includes them in
            // PostgreSQL.
            HasPgStatScanTables = Has("pg_stat_scan_tables") || HasPgMonitor;
            HasPgReadAllSettings = Has("pg_read_all_settings") || HasPgMonitor;
            HasPgReadAllStats = Has("pg_read_all_stats") || HasPgMonitor;
            // Not implied by pg_monitor, so only direct or nested membership or superuser sets
            // these two.
            HasPgReadServerFiles = Has("pg_read_server_files");
            HasPgSignalBackend = Has("pg_signal_backend");
        }

        /// <summary>Ends a session with pg_terminate_backend; returns null on success, else the error text.</summary>
        public async Task<string> KillSession(int pid)
        {
            try
            {
                using (var cn = NewConnection())
                {
                    await cn.OpenAsync();
                    // A false result, such as for a pid with no running backend, becomes an error
                    // text rather than an exception.
                    var ended = await cn.ExecuteScalarAsync<bool>("SELECT pg_terminate_backend(@pid)", new { pid });
                    return ended ? null : "Session " + pid + " was not ended";
                }
            }
            catch (Exception ex)
            {
                // Connection or permission errors are logged and returned as text, so callers
                // never get an exception from here.
                _logger.Error(ex, "KillSession " + pid);
                return ex.Message;
            }
        }

        /// <summary>Reads the login's role memberships and sets the Has* flags.</summary>
        public async Task<PgRoleDto> GetPermissions()
        {
            // Unlike KillSession and RefreshData, a connection failure here is thrown to the
            // caller.
            using (var cn = NewConnection())
            {
                await cn.OpenAsync();
                // Stored on the instance, so the Has* flags and PgRoleDto stay in step with
                // RefreshData's reads.
                PgRoleDto = await ReadRole(cn);
            }

            PopulatePermissionsFromDto(PgRoleDto);
            return PgRoleDto;
        }

        /// <summary>
        /// Adds a database for each one newly in PgStatDatabaseList and drops those no longer in it.
        /// </summary>
        public void SyncDbsFromData()
        {
            // A null list counts as empty, which then removes every child database.
            var list = PgStatDatabaseList ?? new List<PgStatDatabase>();
            lock (ChildDbs)
            {
                foreach (var s in list)
                {
                    // The name check keeps one PgDb per name, even if the same datname appears
                    // twice in the list.
                    if (ChildDbs.All(x => x.Name != s.datname))
                    {
                        ChildDbs.Add(new PgDb(s.datname, this));
                    }
                }

                // With the list {a, b} and children {b, c}, a is added and c removed, leaving {b,
                // a}; surviving PgDb objects keep their earlier samples.
                ChildDbs.RemoveAll(x => list.All(s => s.datname != x.Name));
            }
        }
    }
}
