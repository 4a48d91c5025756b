/*
 * Samples a MySQL or MariaDB server once per refresh over one connection, and keeps the results
 * for display, alerts and the schema objects it owns. RefreshData re-reads server properties when
 * they are over a minute old. It then reads status counters, sessions and schema sizes, refreshes
 * host OS figures, syncs ChildDbs to the schema list, and has each database recompute from the
 * server's fresh lists. DataRefreshed fires after every attempt. Per-schema I/O counters are read
 * only while a database asks for them. The properties read first set IsMariaDb and
 * PerformanceSchema, which decide the InnoDB filter and the wait query used afterwards. Other
 * methods open their own connections for on-demand reads of InnoDB status, deadlocks, privileges
 * and unused indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using global::Dapper;
using MySqlConnector;
using NLog;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Helpers;
using priteZaCommon.Model.HostOs.Linux;
using priteZaCommon.Model.MySql.Dapper;
using priteZaCommon.Model.MySql.Db;
using priteZaCommon.Model.MySql.SysViews;
using priteZaCommon.Model.Pg;

namespace priteZaCommon.Model.MySql.MySqlServer
{
    /// <summary>
    /// A monitored MySQL or MariaDB server. In direct mode RefreshData samples it from
    /// performance_schema, information_schema, sys and SHOW GLOBAL STATUS; in service mode a subclass
    /// fills the same members from the service's snapshots.
    /// </summary>
    public class MySqlServer : IAlertingModel
    {
        protected static readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public enum MySqlPermissionType
        {
            SELECT,
            PROCESS,
            SUPER,
            UPDATE,
            SHOW_DATABASES,
            SHOW_VIEW,
            EXECUTE
        }

        protected readonly string _username;
        protected readonly string _password;
        protected readonly bool _runningAsService;
        /// <summary>
        /// MinValue makes the age check pass on the first refresh.
        /// </summary>
        private DateTime _lastPropertiesRead = DateTime.MinValue;

        public MySqlServer(string servername, int refreshIntervalSecs, string username = null,
            string password = null, string osUsername = null, string osPassword = null, bool runningAsService = false)
        {
            Name = servername;
            DisplayName = servername;
            RefreshIntervalSecs = refreshIntervalSecs;
            _username = username;
            _password = password;
            _runningAsService = runningAsService;
            // The connection string is fixed here, so changing Name later does not point the
            // object at another server.
            ConnectionString = MySqlDataAccess.BuildConnectionString(servername, username, password);
            // Sessions and Queries get this object and SysViews only the connection string.
            // HostOsMetrics gets the bare host, so "db1:3307" samples the OS of "db1".
            Sessions = new MySqlSessions(this);
            Queries = new MySqlQueries(this);
            SysViews = new MySqlSysViews(ConnectionString);
            HostOsMetrics = new HostOsMetrics(MySqlDataAccess.HostOf(servername), osUsername, osPassword);
        }

        public event EventHandler DataRefreshed;

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ConnectionString { get; }
        public bool IsMariaDb { get; set; }
        public bool IsConnected { get; set; }
        public string SqlConnectionErrorMessage { get; set; }
        public int RefreshIntervalSecs { get; set; }
        /// <summary>
        /// Counts successful refreshes only; a failed refresh leaves it unchanged.
        /// </summary>
        public long RefreshCounter { get; set; }
        /// <summary>How many samples the charts keep.</summary>
        public int CollectionDataPoints { get; set; } = 720;
        /// <summary>
        /// Set by RefreshData: true only on a refresh that re-read the properties, otherwise false.
        /// </summary>
        public bool ExecuteEveryMinuteQueries { get; set; }
        public List<Alert> CurrentlyDisplayedAlerts { get; set; } = new List<Alert>();
        public MySqlServerStatusResponse ServerResponse { get; set; }
        public MySqlServerProperties Properties { get; set; } = new MySqlServerProperties();
        public MySqlServerMetrics Metrics { get; } = new MySqlServerMetrics();
        public HostOsMetrics HostOsMetrics { get; }
        public SqlErrorManager SqlErrorManager { get; } = new SqlErrorManager();
        public Dictionary<MySqlPermissionType, bool> PermissionsDic { get; set; } = new Dictionary<MySqlPermissionType, bool>();
        public bool HasKillDatabaseConnection { get; set; }
        public MySqlSessions Sessions { get; set; }
        public MySqlQueries Queries { get; }
        public MySqlSysViews SysViews { get; }
        public List<InnoDbMetric> InnoDbMetricList { get; set; } = new List<InnoDbMetric>();
        public List<MySqlStatusVariable> StatusVariableList { get; set; } = new List<MySqlStatusVariable>();
        public List<MySqlSysDatabase> MySqlSysDatabaseList { get; set; } = new List<MySqlSysDatabase>();
        public List<MySqlIndex> UnusedIndexList { get; set; } = new List<MySqlIndex>();
        public List<MySqlDb> ChildDbs { get; } = new List<MySqlDb>();
        /// <summary>
        /// SyncDbsFromData takes this lock while it adds and removes databases; the refresh loop in
        /// RefreshData walks a ToList copy made after the sync.
        /// </summary>
        public object ChildDbsLock { get; } = new object();

        /// <summary>Reads, per schema, the table I/O counters that the databases' rates come from.</summary>
        internal Dictionary<string, KeyValuePair<double, double>> SchemaIoCounters { get; private set; } =
            new Dictionary<string, KeyValuePair<double, double>>();

        protected virtual void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        public MySqlConnection NewConnection()
        {
            return new MySqlConnection(ConnectionString);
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
                    await cn.OpenAsync();
                    // The read happens when no properties are held yet or the last read is over a
                    // minute old. With a 5 second interval, that is roughly every twelfth or
                    // thirteenth refresh.
                    if (Properties.ServerVersion == null || DateTime.Now - _lastPropertiesRead > TimeSpan.FromMinutes(1))
                    {
                        await ReadProperties(cn);
                        ExecuteEveryMinuteQueries = true;
                    }
                    else
                    {
                        ExecuteEveryMinuteQueries = false;
                    }

                    // Metrics.Update gets the counters together with Properties, which hold either
                    // the values just read or the last ones kept.
                    var counters = await ReadCounters(cn);
                    Metrics.Update(counters, Properties, DateTime.Now);
                    Sessions.Refresh(await Sessions.ReadSessions(cn));
                    // The session totals come from the lists Sessions.Refresh has just rebuilt, so
                    // they count this sample's sessions.
                    Metrics.all_sessions = Sessions.SessionsMasterList.Count;
                    Metrics.active_sessions = Sessions.ActiveSessions.Count;
                    Metrics.blocked_sessions = Sessions.BlockedSessions.Count;
                    Metrics.blocking_sessions = Sessions.BlockingSessions.Count;

                    // The second branch adds schemas without tables, with zero figures, so an
                    // empty schema still gets a MySqlDb in SyncDbsFromData. Byte sums are divided
                    // by 1048576 for MB, so 52428800 bytes give 50.
                    MySqlSysDatabaseList = (await cn.QueryAsync<MySqlSysDatabase>(
                        @"SELECT table_schema AS `Database`, COUNT(*) AS TableCount,
                            COALESCE(SUM(table_rows), 0) AS TableRows,
                            COALESCE(SUM(data_length), 0) / 1048576 AS DataMb,
                            COALESCE(SUM(index_length), 0) / 1048576 AS IndexMb,
                            COALESCE(SUM(data_length + index_length), 0) / 1048576 AS SizeMB,
                            MAX(update_time) AS MaxUpdateTime
                          FROM information_schema.TABLES GROUP BY table_schema
                          UNION ALL
                          SELECT schema_name, 0, 0, 0, 0, 0, NULL FROM information_schema.SCHEMATA s
                          WHERE NOT EXISTS (SELECT 1 FROM information_schema.TABLES t WHERE t.table_schema = s.schema_name)")).ToList();
                    // The I/O query runs only if some database was marked by
                    // MarkAsNeedsRefreshing; otherwise SchemaIoCounters keeps its previous
                    // contents.
                    if (ChildDbs.Any(x => x.NeedsRefreshing))
                    {
                        // A null object_schema is filtered out because a dictionary key cannot be
                        // null. Each schema maps to cumulative (reads, writes), which MySqlDb
                        // turns into per-second rates between two readings.
                        SchemaIoCounters = (await cn.QueryAsync<(string schema, double reads, double writes)>(
                                @"SELECT object_schema, SUM(count_read), SUM(count_write)
                                  FROM performance_schema.table_io_waits_summary_by_table GROUP BY object_schema"))
                            .Where(x => x.schema != null)
                            .ToDictionary(x => x.schema, x => new KeyValuePair<double, double>(x.reads, x.writes));
                    }
                }

                // This runs after the connection is closed; an exception from it is handled by the
                // same catch, so it too leaves IsConnected false.
                await HostOsMetrics.Refresh();
                SqlConnectionErrorMessage = null;
                IsConnected = true;
                RefreshCounter++;
                Metrics.CalcMetrics();
                // The sync comes before the loop, so a schema new in this sample gets its size and
                // session figures in the same pass.
                SyncDbsFromData();
                foreach (var db in ChildDbs.ToList())
                {
                    db.RefreshData();
                }
            }
            catch (Exception e)
            {
                // Any exception from connecting, querying, the host OS read or the child refreshes
                // ends here. Members assigned before the failure, such as StatusVariableList, keep
                // what they were given in this sample.
                _logger.Error(e, $"MySql refresh of {Name} failed");
                SqlErrorManager.Add(Name, e);
                IsConnected = false;
                SqlConnectionErrorMessage = e.Message;
            }

            OnDataRefreshed(EventArgs.Empty);
        }

        private async Task ReadProperties(MySqlConnection cn)
        {
            // One row of server variables. @@performance_schema comes back as 0 or 1 and is
            // compared with 1 below, and the InnoDB version comes from the plugins table.
            var p = (await cn.QueryAsync(
                @"SELECT @@version AS ServerVersion, @@version_comment AS VersionComment, (SELECT PLUGIN_VERSION FROM information_schema.PLUGINS WHERE PLUGIN_NAME = 'InnoDB') AS InnodbVersion,
                    @@basedir AS BaseDir, @@open_files_limit AS OpenFilesLimit,
                    @@innodb_buffer_pool_size / 1048576 AS BufferPoolSizeMb, @@performance_schema AS PerformanceSchema")).First();
            var props = new MySqlServerProperties
            {
                ServerVersion = (string)p.ServerVersion,
                VersionComment = (string)p.VersionComment,
                InnodbVersion = (string)p.InnodbVersion,
                BaseDir = (string)p.BaseDir,
                OpenFilesLimit = Convert.ToInt64(p.OpenFilesLimit),
                BufferPoolSizeMb = Convert.ToDouble(p.BufferPoolSizeMb),
                PerformanceSchema = Convert.ToInt64(p.PerformanceSchema) == 1
            };
            // A base directory under /rdsdbbin marks an RDS host; a null BaseDir gives false.
            props.IsRds = props.BaseDir?.StartsWith("/rdsdbbin", StringComparison.OrdinalIgnoreCase) == true;
            // Case-insensitive search of the version comment. With a null comment the comparison
            // becomes null >= 0, which is false.
            props.IsAzure = props.VersionComment?.IndexOf("azure", StringComparison.OrdinalIgnoreCase) >= 0;
            // Once true, IsMariaDb stays true even if a later version string lacks MariaDB, and a
            // true value set from outside is kept.
            IsMariaDb = IsMariaDb || props.ServerVersion.IndexOf("MariaDB", StringComparison.OrdinalIgnoreCase) >= 0;
            Properties = props;
            _lastPropertiesRead = DateTime.Now;
        }

        /// <summary>
        /// SHOW GLOBAL STATUS, the enabled InnoDB counters and the summed wait time, as one map by
        /// lower-case name. The status and InnoDB lists are kept for display.
        /// </summary>
        private async Task<Dictionary<string, double>> ReadCounters(MySqlConnection cn)
        {
            // The comparer ignores case, and keys are also lowered on insertion, so a lookup in
            // any casing finds them.
            var counters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            StatusVariableList = (await cn.QueryAsync<MySqlStatusVariable>("SHOW GLOBAL STATUS")).ToList();
            foreach (var v in StatusVariableList)
            {
                counters[v.Variable_name.ToLowerInvariant()] = MySqlServerMetrics.ParseNumber(v.Value);
            }

            // The filter column differs: MariaDB's INNODB_METRICS has ENABLED and MySQL's has
            // STATUS. IsMariaDb is already set because ReadProperties runs before this on the
            // first refresh.
            InnoDbMetricList = (await cn.QueryAsync<InnoDbMetric>(
                "SELECT NAME, SUBSYSTEM, COUNT, COMMENT FROM information_schema.INNODB_METRICS WHERE " +
                (IsMariaDb ? "ENABLED = 1" : "STATUS = 'enabled'"))).ToList();
            foreach (var m in InnoDbMetricList)
            {
                // A status variable of the same name wins over the InnoDB counter. The check
                // ignores case through the comparer, so a metric differing only in casing is
                // skipped.
                if (!counters.ContainsKey(m.NAME)) counters[m.NAME.ToLowerInvariant()] = m.COUNT;
            }

            // When performance_schema is off, the two wait keys are absent from the map rather
            // than zero.
            if (Properties.PerformanceSchema)
            {
                var waits = (await cn.QueryAsync<(double all, double notIdle)>(
                    @"SELECT COALESCE(SUM(SUM_TIMER_WAIT), 0),
                        COALESCE(SUM(CASE WHEN EVENT_NAME <> 'idle' THEN SUM_TIMER_WAIT ELSE 0 END), 0)
                      FROM performance_schema.events_waits_summary_global_by_event_name")).First();
                // Both totals are picoseconds; the second leaves out the idle event.
                counters["wait_time_ps"] = waits.all;
                counters["wait_time_ps_not_idle"] = waits.notIdle;
            }

            return counters;
        }

        /// <summary>
        /// Adds a database for each schema newly in MySqlSysDatabaseList and drops those no longer in
        /// it.
        /// </summary>
        public void SyncDbsFromData()
        {
            // A null list is treated as empty, which removes every database below.
            var list = MySqlSysDatabaseList ?? new List<MySqlSysDatabase>();
            lock (ChildDbsLock)
            {
                foreach (var sysDb in list)
                {
                    // The match is by exact, case-sensitive name. A new MySqlDb has default
                    // figures until its RefreshData runs.
                    if (ChildDbs.All(x => x.Name != sysDb.Database))
                    {
                        ChildDbs.Add(new MySqlDb(sysDb.Database, this));
                    }
                }

                // A database whose schema is gone is dropped. An existing one is kept as the same
                // object, with its I/O baseline.
                ChildDbs.RemoveAll(x => list.All(s => s.Database != x.Name));
            }
        }

        /// <summary>The full text of SHOW ENGINE INNODB STATUS.</summary>
        public async Task<string> GetInnoDbStatus()
        {
            using (var cn = NewConnection())
            {
                await cn.OpenAsync();
                // Dapper's dynamic row is read as a dictionary, and the status text is in the
                // column named Status.
                var row = (await cn.QueryAsync("SHOW ENGINE INNODB STATUS")).First() as IDictionary<string, object>;
                return row["Status"]?.ToString();
            }
        }

        /// <summary>
        /// The latest deadlock from the InnoDB status, or none when the server has had none since it
        /// started.
        /// </summary>
        public async Task<List<MySqlDeadlock>> GetDeadlocks()
        {
            var deadlock = ParseLatestDeadlock(await GetInnoDbStatus());
            return deadlock == null ? new List<MySqlDeadlock>() : new List<MySqlDeadlock> { deadlock };
        }

        public static MySqlDeadlock ParseLatestDeadlock(string innoDbStatus)
        {
            if (string.IsNullOrEmpty(innoDbStatus)) return null;
            // Captures the text between the dashed line under the LATEST DETECTED DEADLOCK heading
            // and the next dashed section heading. Singleline lets .*? span lines, and the lazy
            // match stops at the first heading that follows.
            var m = Regex.Match(innoDbStatus,
                @"LATEST DETECTED DEADLOCK\s*\n-+\n(?<body>.*?)\n-{4,}\n[A-Z ]+\n-{4,}", RegexOptions.Singleline);
            if (!m.Success) return null;
            var body = m.Groups["body"].Value.Trim();
            // The block starts with a yyyy-MM-dd HH:mm:ss timestamp. Without one, Time stays
            // MinValue and the whole block is still kept.
            var time = Regex.Match(body, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}");
            return new MySqlDeadlock
            {
                Time = time.Success ? DateTime.Parse(time.Value, System.Globalization.CultureInfo.InvariantCulture) : DateTime.MinValue,
                DeadlockInfo = body
            };
        }

        /// <summary>
        /// The login's global privileges. Kill rights come with SUPER or CONNECTION ADMIN.
        /// </summary>
        public async Task<Dictionary<MySqlPermissionType, bool>> GetPermissions()
        {
            List<string> privileges;
            using (var cn = NewConnection())
            {
                await cn.OpenAsync();
                // GRANTEE is stored as 'user'@'host' with quotes, so CURRENT_USER() is split at @
                // and re-quoted to match; app@% becomes 'app'@'%'.
                privileges = (await cn.QueryAsync<string>(
                    @"SELECT PRIVILEGE_TYPE FROM information_schema.USER_PRIVILEGES
                      WHERE GRANTEE = CONCAT('''', SUBSTRING_INDEX(CURRENT_USER(), '@', 1), '''@''',
                                             SUBSTRING_INDEX(CURRENT_USER(), '@', -1), '''')")).ToList();
            }

            var dic = new Dictionary<MySqlPermissionType, bool>();
            foreach (MySqlPermissionType t in Enum.GetValues(typeof(MySqlPermissionType)))
            {
                // Enum names use underscores where privilege names use spaces, so SHOW_DATABASES
                // matches SHOW DATABASES. Only global grants count, so a privilege held on just
                // one schema reads as false.
                dic[t] = privileges.Contains(t.ToString().Replace('_', ' '));
            }

            // dic[SUPER] always exists here, since the loop set every enum value.
            HasKillDatabaseConnection = dic[MySqlPermissionType.SUPER] || privileges.Contains("CONNECTION ADMIN");
            PermissionsDic = dic;
            return dic;
        }

        public async Task<List<MySqlIndex>> GetUnusedIndexes()
        {
            using (var cn = NewConnection())
            {
                await cn.OpenAsync();
                // The result is both stored in UnusedIndexList and returned.
                UnusedIndexList = (await cn.QueryAsync<MySqlIndex>(
                    "SELECT object_schema, object_name, index_name FROM sys.schema_unused_indexes")).ToList();
            }

            return UnusedIndexList;
        }
    }
}
