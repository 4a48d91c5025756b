/*
 * Tracks one Azure SQL logical server and the database models under it. Direct-mode callers run
 * RefreshData for the version, permission and latency read from master, and GetChildDbs to
 * reconcile the database list. Service-mode callers push names through SyncDbNames instead. Both
 * paths end in SyncChildren, which holds the lock on ChildAzureDbs while it creates or removes
 * models and disposes dropped ones only after the lock is released. GetPoolResourceHistory is a
 * separate on-demand query on the same master connection string; its failures raise
 * ExceptionEmitted, while connection failures of the other two paths raise
 * ConnectivityExceptionEmitted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO.Azure;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// The databases of a server. In service mode SyncDbNames first adds a model for each name the
    /// service sends; the database node then adds its own model, which takes that one's place.
    /// </summary>
    public class AzureDbList : List<AzureDb>
    {
        /// <summary>
        /// This hides List.Add rather than overriding it, so only calls made through an AzureDbList
        /// reference reach it. A name-only entry with the same Name is swapped for the new model in
        /// the same slot, so list order is kept. For example, with [a (name-only), b], adding a
        /// full model named a gives [a (full), b] rather than three entries.
        /// </summary>
        public new void Add(AzureDb db)
        {
            // FindIndex returns -1 when no name-only entry has this name; a full model already in
            // the list is never matched here.
            int i = FindIndex(x => x.IsNameOnly && x.Name == db.Name);
            if (i < 0)
            {
                base.Add(db);
                return;
            }
            var nameOnly = this[i];
            this[i] = db;
            // The placeholder is disposed only after the new model has taken its slot, so the list
            // never holds a disposed entry.
            nameOnly.Dispose();
        }
    }

    /// <summary>
    /// An Azure SQL logical server: its databases (ChildAzureDbs) and the server-wide values read
    /// from master. In direct mode it queries master itself; in service mode the names come from
    /// the service through SyncDbNames.
    /// </summary>
    public class AzureServer
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected BackgroundWorker _serverRefreshBgw = new BackgroundWorker();

        public string Name { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// The four-argument constructor overwrites this default with its own value.
        /// </summary>
        public int RefreshIntervalSecs { get; set; } = 5;
        /// <summary>
        /// Applied as CommandTimeout to each command in this class. The connection's login timeout
        /// is the fixed 30 seconds set in GetConnectionString.
        /// </summary>
        public int QueryTimeoutSeconds { get; set; } = 30;
        public bool IsConnected { get; set; }
        public bool HasViewServerPerformanceState { get; set; }
        public double ServerLatencyMs { get; set; }
        public string ProductVersion { get; set; }
        public string SqlConnectionErrorMessage { get; set; }

        /// <summary>
        /// Code in this class locks the list itself before enumerating or changing it, both in the
        /// IncludeQueryFullQueryText setter and in SyncChildren.
        /// </summary>
        public AzureDbList ChildAzureDbs { get; } = new AzureDbList();
        /// <summary>
        /// Kept in line with the last successful GetChildDbs. Existing entries are updated in
        /// place, so the same objects stay in the list across refreshes.
        /// </summary>
        public List<AzureDbMetaData> ListDbMetaData { get; } = new List<AzureDbMetaData>();

        public event EventHandler DataRefreshed;
        public event ExceptionEmittedEventHandler ExceptionEmitted;
        /// <summary>
        /// Raised by RefreshData and GetChildDbs when master cannot be reached or queried.
        /// ExceptionEmitted is used only by GetPoolResourceHistory.
        /// </summary>
        public event ExceptionEmittedEventHandler ConnectivityExceptionEmitted;

        private bool _includeQueryFullQueryText;
        /// <summary>
        /// Passed on to every database, so their session queries include or skip the full text.
        /// </summary>
        public bool IncludeQueryFullQueryText
        {
            get { return _includeQueryFullQueryText; }
            set
            {
                // The field is set before the loop, so databases that SyncChildren creates later
                // copy the new value from the getter.
                _includeQueryFullQueryText = value;
                lock (ChildAzureDbs)
                {
                    foreach (var db in ChildAzureDbs)
                    {
                        db.IncludeQueryFullQueryText = value;
                    }
                }
            }
        }

        public AzureServer()
        {
        }

        public AzureServer(string name, string userName, string password, int refreshIntervalSecs)
        {
            Name = name;
            UserName = userName;
            Password = password;
            RefreshIntervalSecs = refreshIntervalSecs;
        }

        /// <summary>
        /// Connection to the database named, on this server; master when none is given.
        /// </summary>
        public string GetConnectionString(string database = "master")
        {
            // A name with a comma or a tcp: prefix is used as is; otherwise the default port is
            // added, so "srv1" becomes "tcp:srv1,1433". Null credentials become empty strings.
            // Encrypt with TrustServerCertificate false requires a certificate that validates.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = Name.Contains(",") || Name.StartsWith("tcp:") ? Name : "tcp:" + Name + ",1433",
                InitialCatalog = database,
                UserID = UserName ?? "",
                Password = Password ?? "",
                Encrypt = true,
                TrustServerCertificate = false,
                ConnectTimeout = 30,
                ApplicationName = "quateRo"
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Each read builds a new connection string for master.
        /// </summary>
        public string ConnectionString => GetConnectionString();

        public void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        protected void OnExceptionEmitted(Exception ex)
        {
            ExceptionEmitted?.Invoke(this, ex);
        }

        /// <summary>
        /// Direct mode: reads the version and permission from master and times the round trip.
        /// A failure marks the server disconnected and raises ConnectivityExceptionEmitted.
        /// DataRefreshed is raised either way.
        /// </summary>
        public void RefreshData()
        {
            try
            {
                // The stopwatch starts before Open, so ServerLatencyMs covers the login as well as
                // the query up to its first row.
                var sw = Stopwatch.StartNew();
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    // HAS_PERMS_BY_NAME can return NULL, and ISNULL turns that into 0, so column 1
                    // is always 0 or 1.
                    using (var cmd = new SqlCommand(
                        "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), " +
                        "ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER PERFORMANCE STATE'), 0)", conn))
                    {
                        cmd.CommandTimeout = QueryTimeoutSeconds;
                        using (var rdr = cmd.ExecuteReader())
                        {
                            // If no row comes back, the previous version, permission and latency
                            // stay, yet the server is still marked connected below.
                            if (rdr.Read())
                            {
                                ServerLatencyMs = sw.Elapsed.TotalMilliseconds;
                                ProductVersion = rdr.IsDBNull(0) ? null : rdr.GetString(0);
                                HasViewServerPerformanceState = Convert.ToInt32(rdr.GetValue(1)) == 1;
                            }
                        }
                    }
                }
                // These are reached only when every step above succeeded.
                IsConnected = true;
                SqlConnectionErrorMessage = null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Azure server refresh failed: " + Name);
                IsConnected = false;
                SqlConnectionErrorMessage = ex.Message;
                // The exception is not rethrown, so DataRefreshed below still fires and listeners
                // can read IsConnected as false.
                ConnectivityExceptionEmitted?.Invoke(this, ex);
            }
            OnDataRefreshed(EventArgs.Empty);
        }

        /// <summary>
        /// Direct mode: reads the user databases from master and brings ChildAzureDbs and
        /// ListDbMetaData in line with them. New databases are added, dropped ones disposed.
        /// </summary>
        public async Task GetChildDbs()
        {
            // Rows are collected into a local list first. If the query fails, the method returns
            // before either list is touched, so the previous databases remain.
            var rows = new List<AzureDbMetaData>();
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    await conn.OpenAsync();
                    // The LEFT JOIN keeps databases that have no service objective row; their tier
                    // and objective stay null.
                    const string sql =
                        "SELECT d.name, d.state_desc, dso.edition, dso.service_objective, dso.elastic_pool_name " +
                        "FROM sys.databases d LEFT JOIN sys.database_service_objectives dso ON dso.database_id = d.database_id " +
                        "WHERE d.name <> N'master' ORDER BY d.name";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.CommandTimeout = QueryTimeoutSeconds;
                        using (var rdr = await cmd.ExecuteReaderAsync())
                        {
                            while (await rdr.ReadAsync())
                            {
                                // A null elastic pool name is stored as "N/A", so unpooled
                                // databases never carry null here.
                                rows.Add(new AzureDbMetaData
                                {
                                    Name = rdr.GetString(0),
                                    State = rdr.IsDBNull(1) ? null : rdr.GetString(1),
                                    ServiceTier = rdr.IsDBNull(2) ? null : rdr.GetString(2),
                                    ServiceObjective = rdr.IsDBNull(3) ? null : rdr.GetString(3),
                                    ElasticPoolName = rdr.IsDBNull(4) ? "N/A" : rdr.GetString(4)
                                });
                            }
                        }
                    }
                }
                IsConnected = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Azure GetChildDbs failed: " + Name);
                IsConnected = false;
                SqlConnectionErrorMessage = ex.Message;
                ConnectivityExceptionEmitted?.Invoke(this, ex);
                // On failure DataRefreshed is not raised; only ConnectivityExceptionEmitted is.
                return;
            }

            lock (ListDbMetaData)
            {
                // Entries whose name is no longer returned are removed first, then the rest are
                // matched by name. For example, with {a, b} held and rows {b, c}, a is removed, b
                // is updated in place and c is added.
                ListDbMetaData.RemoveAll(m => rows.All(r => r.Name != m.Name));
                foreach (var row in rows)
                {
                    var meta = ListDbMetaData.FirstOrDefault(m => m.Name == row.Name);
                    if (meta == null)
                    {
                        ListDbMetaData.Add(row);
                    }
                    else
                    {
                        meta.State = row.State;
                        meta.ServiceTier = row.ServiceTier;
                        meta.ServiceObjective = row.ServiceObjective;
                        meta.ElasticPoolName = row.ElasticPoolName;
                    }
                }
            }
            // Passing true creates full models, not name-only placeholders, for newly seen names.
            SyncChildren(rows.Select(r => r.Name).ToList(), true);
            lock (ChildAzureDbs)
            {
                foreach (var db in ChildAzureDbs)
                {
                    var row = rows.FirstOrDefault(r => r.Name == db.Name);
                    // This only fills a model whose ElasticPoolName is empty; a value that is
                    // already set is left unchanged.
                    if (row != null && string.IsNullOrEmpty(db.ElasticPoolName))
                    {
                        db.ElasticPoolName = row.ElasticPoolName;
                    }
                }
            }
        }

        /// <summary>
        /// Service mode: the service sends the database names; models are created for new names
        /// (they are then fed by service snapshots) and dropped for names no longer sent.
        /// </summary>
        public void SyncDbNames(List<string> dbNames)
        {
            // A null list leaves the databases as they are. An empty list, by contrast, reaches
            // SyncChildren and removes every model.
            if (dbNames == null)
            {
                return;
            }
            SyncChildren(dbNames, false);
        }

        /// <summary>
        /// This is the add-then-remove step shared by both modes; dbNames is the complete set of
        /// databases that should exist afterwards.
        /// </summary>
        private void SyncChildren(List<string> dbNames, bool isDirectConnection)
        {
            var removed = new List<AzureDb>();
            lock (ChildAzureDbs)
            {
                foreach (var dbName in dbNames)
                {
                    // The All check also sees models added earlier in this loop, so a duplicate
                    // name in dbNames yields only one model.
                    if (ChildAzureDbs.All(x => x.Name != dbName))
                    {
                        var db = new AzureDb(Name + "/" + dbName, this, isDirectConnection);
                        // Service-mode models start as name-only placeholders, which
                        // AzureDbList.Add later replaces when the database node adds its own
                        // model.
                        db.IsNameOnly = !isDirectConnection;
                        db.IncludeQueryFullQueryText = IncludeQueryFullQueryText;
                        ChildAzureDbs.Add(db);
                    }
                }
                // Removed models are collected inside the lock but disposed after it is released,
                // so Dispose never runs while the list is locked.
                removed.AddRange(ChildAzureDbs.Where(x => !dbNames.Contains(x.Name)));
                foreach (var db in removed)
                {
                    ChildAzureDbs.Remove(db);
                }
            }
            foreach (var db in removed)
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// Hourly average and peak resource use of an elastic pool (rows with a null DbName) and of
        /// each of its databases, over the last given number of days, from master's
        /// sys.elastic_pool_resource_stats and sys.resource_stats.
        /// </summary>
        public List<AzurePoolResourceStat> GetPoolResourceHistory(string poolName, int days)
        {
            var list = new List<AzurePoolResourceStat>();
            // Each start_time is floored to its hour (10:47 becomes 10:00) and grouped. Pool rows
            // carry a NULL db, and their storage is converted from a percentage, so 25% of a
            // 102400 MB limit gives 25600 MB. Database rows cover only databases now assigned to
            // the pool, and ORDER BY 1 interleaves both kinds by hour.
            const string sql = @"
DECLARE @since datetime2 = DATEADD(DAY, -@days, SYSUTCDATETIME());
SELECT DATEADD(HOUR, DATEDIFF(HOUR, 0, p.start_time), 0) AS hr, CAST(NULL AS sysname) AS db,
       AVG(p.avg_cpu_percent), MAX(p.avg_cpu_percent), AVG(p.avg_data_io_percent), MAX(p.avg_data_io_percent),
       AVG(p.avg_log_write_percent), MAX(p.avg_log_write_percent), AVG(p.max_session_percent), MAX(p.max_session_percent),
       AVG(p.max_worker_percent), MAX(p.max_worker_percent),
       MAX(p.avg_storage_percent * p.elastic_pool_storage_limit_mb / 100.0)
FROM sys.elastic_pool_resource_stats p
WHERE p.elastic_pool_name = @pool AND p.start_time >= @since
GROUP BY DATEADD(HOUR, DATEDIFF(HOUR, 0, p.start_time), 0)
UNION ALL
SELECT DATEADD(HOUR, DATEDIFF(HOUR, 0, r.start_time), 0), r.database_name,
       AVG(r.avg_cpu_percent), MAX(r.avg_cpu_percent), AVG(r.avg_data_io_percent), MAX(r.avg_data_io_percent),
       AVG(r.avg_log_write_percent), MAX(r.avg_log_write_percent), AVG(r.max_session_percent), MAX(r.max_session_percent),
       AVG(r.max_worker_percent), MAX(r.max_worker_percent), MAX(r.storage_in_megabytes)
FROM sys.resource_stats r
JOIN sys.databases d ON d.name = r.database_name
JOIN sys.database_service_objectives dso ON dso.database_id = d.database_id
WHERE dso.elastic_pool_name = @pool AND r.start_time >= @since
GROUP BY DATEADD(HOUR, DATEDIFF(HOUR, 0, r.start_time), 0), r.database_name
ORDER BY 1;";
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.CommandTimeout = QueryTimeoutSeconds;
                        // The pool name and day count are sent as typed parameters; @days is
                        // subtracted from the current UTC time in the SQL.
                        cmd.Parameters.Add(new SqlParameter("@pool", System.Data.SqlDbType.NVarChar, 128) { Value = poolName });
                        cmd.Parameters.Add(new SqlParameter("@days", System.Data.SqlDbType.Int) { Value = days });
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                list.Add(new AzurePoolResourceStat
                                {
                                    Time = rdr.GetDateTime(0),
                                    DbName = rdr.IsDBNull(1) ? null : rdr.GetString(1),
                                    AvgCpuPc = ReadDouble(rdr, 2),
                                    MaxCpuPc = ReadDouble(rdr, 3),
                                    AvgDataIoPc = ReadDouble(rdr, 4),
                                    MaxDataIoPc = ReadDouble(rdr, 5),
                                    AvgLogIoPc = ReadDouble(rdr, 6),
                                    MaxLogIoPc = ReadDouble(rdr, 7),
                                    AvgSessionPc = ReadDouble(rdr, 8),
                                    MaxSessionPc = ReadDouble(rdr, 9),
                                    AvgWorkerPc = ReadDouble(rdr, 10),
                                    MaxWorkerPc = ReadDouble(rdr, 11),
                                    StorageMb = ReadDouble(rdr, 12)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "GetPoolResourceHistory failed for pool " + poolName);
                OnExceptionEmitted(ex);
            }
            return list;
        }

        internal static double ReadDouble(SqlDataReader rdr, int ordinal)
        {
            return rdr.IsDBNull(ordinal) ? 0 : Convert.ToDouble(rdr.GetValue(ordinal));
        }
    }
}
