/*
 * Queries SQL Server, Azure SQL, MySQL and PostgreSQL databases for index details and runs
 * reorganize or rebuild statements, reporting progress through its events. Connection strings come
 * from an SqlIndexes object when it carries one, else from the server lists set by
 * SetSqlServerList and SetAzureServerList, so those lists must be set before a call names a
 * server. Read queries share one cancellation source that CancelQueries swaps out, while
 * defragmentations get a source per job id, which StopManualDefragIndex and Dispose cancel.
 * Construction loads the jobs, starts a periodic timer and takes over the static scheduling slot
 * from any earlier instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.ApplicationInsights;
using MySqlConnector;
using Npgsql;
using NLog;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Interfaces;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Sql
{
    /// <summary>
    /// The index manager of direct mode: reads index schemas, usage and fragmentation from the
    /// servers' DMVs, reorganizes and rebuilds indexes, and keeps and runs the scheduled index jobs
    /// whose files live in JobsFolder.
    /// </summary>
    public partial class IndexManager : IIndexManager, IDisposable
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly TelemetryClient _telemetry;
        /// <summary>
        /// The setters replace this list outright, and a null argument becomes an empty list, so
        /// the lookups in GetDbConnectionString never see null.
        /// </summary>
        private List<SqlServer> _sqlServers = new List<SqlServer>();
        private List<AzureServer> _azureServers = new List<AzureServer>();
        /// <summary>
        /// Shared by every read query and by analysis. CancelQueries replaces it, so each query
        /// holds the token of the source that was current when it started.
        /// </summary>
        private CancellationTokenSource _queriesCancelSource = new CancellationTokenSource();
        /// <summary>
        /// Cancellation sources keyed by job id for defragmentation runs. DefragIndex and
        /// StopManualDefragIndex both use GetOrAdd, so a stop that arrives before a run's first
        /// index still makes that run skip all of its indexes.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _runCancelSources = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Job ids of analysis runs asked to stop. Entries are only ever added, so an id stays
        /// stopped for the life of this manager.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _stoppedAnalyses = new ConcurrentDictionary<string, bool>();

        public event EventHandler<FragmentIndexArgs> OnAnalyzedIndexIndex;
        public event EventHandler<TotalIndexesArgs> OnTotalIndexesCountUpdated;
        public event EventHandler<FragmentIndexArgs> OnIndexProcessingStatusChange;
        public event EventHandler<IndexJobArgs> OnJobStatusChange;
        public event EventHandler<IndexJobArgs> OnLoadedJobHistory;
        public event EventHandler<GotDbSchemaArgs> OnGotDbSchema;
        public event EventHandler<GotPgDbSchemaArgs> OnGotPgDbSchema;

        public string JobsFolder { get; set; }

        /// <param name="jobsFolder">Folder of the job files; created when missing.</param>
        /// <param name="aITelemetry">Receives an event per job run; may be null.</param>
        public IndexManager(string jobsFolder, TelemetryClient aITelemetry)
        {
            JobsFolder = jobsFolder;
            _telemetry = aITelemetry;
            LoadIndexJobs();
            // The first callback comes one ScheduleCheckInterval after construction, and later
            // ones come every interval after that, each passing the current local time to
            // RunDueJobs.
            _scheduleTimer = new Timer(_ => RunDueJobs(DateTime.Now), null, ScheduleCheckInterval, ScheduleCheckInterval);
            // The program makes a new manager each time it returns to direct mode; only the newest
            // one runs the schedule, so no job is started twice.
            Interlocked.Exchange(ref _scheduling, this)?._scheduleTimer.Dispose();
        }

        /// <summary>
        /// Static, so it is shared by every instance. It points at the one manager whose timer is
        /// kept, and Dispose clears it only if it still points at that instance.
        /// </summary>
        private static IndexManager _scheduling;

        public void SetSqlServerList(List<SqlServer> servers)
        {
            _sqlServers = servers ?? new List<SqlServer>();
        }

        public void SetAzureServerList(List<AzureServer> azlist)
        {
            _azureServers = azlist ?? new List<AzureServer>();
        }

        /// <summary>Cancels every analysis and schema query running now.</summary>
        public void CancelQueries()
        {
            // The new source is swapped in first, so queries started from now on get a fresh
            // token. Only then is the old source cancelled, which signals every query still
            // holding its token.
            var old = Interlocked.Exchange(ref _queriesCancelSource, new CancellationTokenSource());
            old.Cancel();
            old.Dispose();
        }

        /// <summary>
        /// The connection string of a database on a known server: a SQL Server matched by display
        /// name or name, else an Azure server by name. Null when the server is not in the lists.
        /// </summary>
        public string GetDbConnectionString(string server, string database)
        {
            // Display name is tried before name, over the whole list. Example: for server "A", a
            // SQL Server with DisplayName "A" is chosen over another whose Name is "A".
            var sqlServer = _sqlServers.FirstOrDefault(s => s.DisplayName == server) ?? _sqlServers.FirstOrDefault(s => s.Name == server);
            // A SQL Server match that has no connection string falls through to the Azure list.
            if (sqlServer?.ConnectionString != null)
                return IndexQueries.ForDatabase(sqlServer.ConnectionString, database);
            var azureServer = _azureServers.FirstOrDefault(s => s.Name == server);
            return azureServer?.GetConnectionString(database);
        }

        private string ResolveConnectionString(string server, string db, SqlIndexes indexes)
        {
            // A non-empty connection string carried by the SqlIndexes wins over the server lists.
            // The indexes argument may be null.
            var connString = !string.IsNullOrEmpty(indexes?.ConnectionString) ? indexes.ConnectionString : GetDbConnectionString(server, db);
            // The analysis and defrag methods catch this and return null, while the usage, missing
            // and unused readers let it reach their callers.
            if (connString == null)
                throw new InvalidOperationException("Server " + server + " is not monitored; cannot reach database " + db);
            return connString;
        }

        #region analysis and defragmentation

        /// <summary>
        /// Measures one index partition's fragmentation. Null when the run was asked to stop, the
        /// index is gone or the query failed.
        /// </summary>
        public async Task<FragmentIndex> AnalSqlServerIndex(FragmentIndex index, string jobId)
        {
            // Checked before any connection is made, so each remaining index of a stopped run
            // costs nothing. A null jobId can never be stopped.
            if (jobId != null && _stoppedAnalyses.ContainsKey(jobId)) return null;
            try
            {
                var connString = ResolveConnectionString(index.Server, index.Database, null);
                // Uses the shared query token, so CancelQueries also aborts analysis. The
                // cancellation then surfaces as an exception and is logged like any other failure.
                var result = await IndexQueries.AnalyseIndex(connString, index, _queriesCancelSource.Token).ConfigureAwait(false);
                if (result != null)
                    OnAnalyzedIndexIndex?.Invoke(this, new FragmentIndexArgs { Index = result });
                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Analysing index {0} on {1}.{2}", index.IndexName, index.Server, index.Database);
                return null;
            }
        }

        /// <summary>Stops an analysis run: its later AnalSqlServerIndex calls return null at once.</summary>
        public void RequestStopAnal(string jobId)
        {
            if (jobId != null) _stoppedAnalyses[jobId] = true;
        }

        /// <summary>Reorganizes or rebuilds the index as asked (Auto and Analyze pick by its fragmentation).</summary>
        public async Task<FragmentIndex> DefragmentSqlServerIndex(FragmentIndex index, DefragActionType defragType)
        {
            // A new job with a fresh GUID gives this single call its own cancellation source, and
            // the finally removes that source so the dictionary does not grow with each call.
            // Options other than DefragType are whatever a new IndexJob holds. The id never leaves
            // this method, so only Dispose can cancel this defrag.
            var job = new IndexJob(Guid.NewGuid().ToString()) { DefragType = defragType };
            try
            {
                return await DefragIndex(index, job).ConfigureAwait(false);
            }
            finally
            {
                _runCancelSources.TryRemove(job.Id, out _);
            }
        }

        /// <summary>Defragments with the options of the manual run's job (threshold, tempdb sort, online).</summary>
        public async Task<FragmentIndex> ManualDefragSqlServerIndex(FragmentIndex index, IndexJobState state)
        {
            // The job's id is the cancellation key, so StopManualDefragIndex with that id stops
            // the rest of the run. The source is not removed here, so once it is cancelled, later
            // calls with the same id return null.
            return await DefragIndex(index, state.Job).ConfigureAwait(false);
        }

        public void StopManualDefragIndex(string jobId)
        {
            // GetOrAdd lets a stop arrive before the run starts. DefragIndex then finds the source
            // already cancelled and returns null at once.
            if (jobId != null) _runCancelSources.GetOrAdd(jobId, _ => new CancellationTokenSource()).Cancel();
        }

        /// <summary>Rebuild when the job says so, or (Auto) when fragmentation reaches its rebuild threshold.</summary>
        internal static bool ChooseRebuild(FragmentIndex index, IndexJob job)
        {
            // Auto and Analyze both fall to the default case. Example: with a RebuildThreshold of
            // 30, an index at 30 % is rebuilt and one at 29 % is reorganized.
            switch (job.DefragType)
            {
                case DefragActionType.Rebuild:
                    return true;
                case DefragActionType.Reorganize:
                    return false;
                default:
                    return index.AvgFragPc >= job.RebuildThreshold;
            }
        }

        private async Task<FragmentIndex> DefragIndex(FragmentIndex index, IndexJob job)
        {
            // A null job id is keyed as an empty string, so all jobs without an id share one
            // cancellation source.
            var cts = _runCancelSources.GetOrAdd(job.Id ?? "", _ => new CancellationTokenSource());
            // An already cancelled run returns before it looks up a connection or raises any
            // event.
            if (cts.IsCancellationRequested) return null;
            try
            {
                var connString = ResolveConnectionString(index.Server, index.Database, null);
                bool rebuild = ChooseRebuild(index, job);
                var statement = IndexQueries.DefragStatement(index, rebuild, job.SortInTempDb, job.OnlineRebuild);
                // The caller's index is left unchanged, and the action, status and timing are
                // carried on the copy instead.
                var result = Copy(index);
                result.Action = rebuild ? "Rebuild" : "Reorganize";
                result.TaskStatus = "Defragging";
                OnIndexProcessingStatusChange?.Invoke(this, new FragmentIndexArgs { Index = result });

                // Only the ExecuteDefrag call is timed, not the connection lookup or the event
                // handlers.
                var sw = Stopwatch.StartNew();
                await IndexQueries.ExecuteDefrag(connString, statement, cts.Token).ConfigureAwait(false);
                result.DefragSeconds = sw.Elapsed.TotalSeconds;
                result.TaskStatus = "Complete";
                OnIndexProcessingStatusChange?.Invoke(this, new FragmentIndexArgs { Index = result });
                return result;
            }
            catch (Exception ex)
            {
                // Failures and cancellations are both logged and turned into null. If the failure
                // comes after the Defragging event, listeners see no Complete event for that
                // index.
                logger.Error(ex, "Defragmenting index {0} on {1}.{2}", index.IndexName, index.Server, index.Database);
                return null;
            }
        }

        /// <summary>
        /// Copies identity, size and fragmentation only. Status, action, timing, index type, key
        /// flags, stats and partition boundary fields stay at their defaults in the copy.
        /// </summary>
        private static FragmentIndex Copy(FragmentIndex i)
        {
            return new FragmentIndex
            {
                Server = i.Server, Database = i.Database, Schema = i.Schema, TableName = i.TableName, IndexName = i.IndexName,
                IndexId = i.IndexId, PartitionNum = i.PartitionNum, IsPartitioned = i.IsPartitioned, IsAzureServer = i.IsAzureServer,
                AvgFragPc = i.AvgFragPc, AvgFragPcDecimal = i.AvgFragPcDecimal, SizeMb = i.SizeMb, PageCount = i.PageCount
            };
        }

        #endregion

        #region usage, missing and unused

        public async Task<List<IndexUsageStat>> GetSqlServerIndexCurrentUsageAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer)
        {
            // With an SqlIndexes object, the raw totals are passed through its
            // ComputeCurrentUsage. Without one, the raw totals are returned as they are.
            var rows = await IndexQueries.ReadUsage(ResolveConnectionString(server, db, indexes), _queriesCancelSource.Token);
            return indexes != null ? indexes.ComputeCurrentUsage(rows) : rows;
        }

        public async Task<List<IndexUsageStat>> GetSqlServerIndexTotalUsageAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer)
        {
            // The same usage query as current usage, but the raw totals are always returned
            // without adjustment.
            return await IndexQueries.ReadUsage(ResolveConnectionString(server, db, indexes), _queriesCancelSource.Token);
        }

        public async Task<List<FragmentIndex>> GetSqlServerIndexPartitionsListAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer)
        {
            var rows = await IndexQueries.ReadPartitions(ResolveConnectionString(server, db, indexes), _queriesCancelSource.Token);
            // Both Azure instance types set the Azure flag, and this flag is the only thing
            // logInstanceType changes here.
            bool isAzure = logInstanceType == InstanceType.AzureSql || logInstanceType == InstanceType.AzureSqlServer;
            // As a side effect, the SqlIndexes object keeps the physical stats built from these
            // same rows.
            if (indexes != null) indexes.ListPhysicalUsageStats = rows.Select(r => r.ToPhysicalStat()).ToList();
            return rows.Select(r => r.ToFragmentIndex(server, db, isAzure)).ToList();
        }

        public async Task<List<IndexMissing>> GetSqlServerIndexMissingAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer)
        {
            return await IndexQueries.ReadMissing(ResolveConnectionString(server, db, indexes), _queriesCancelSource.Token);
        }

        public async Task<List<IndexUnused>> GetSqlServerIndexUnusedAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer)
        {
            return await IndexQueries.ReadUnused(ResolveConnectionString(server, db, indexes), _queriesCancelSource.Token);
        }

        /// <summary>The server's 50 highest-impact missing indexes over all its user databases.</summary>
        public async Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(SqlServer sqlServer)
        {
            // The limit of 50 is passed to the query rather than applied here.
            return await IndexQueries.ReadTopMissing(sqlServer.ConnectionString, 50, _queriesCancelSource.Token);
        }

        /// <summary>
        /// For each user database, how many non-clustered indexes have had no seek, scan or lookup
        /// since the server started. Databases that cannot be read are left out.
        /// </summary>
        public async Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(SqlServer sqlServer)
        {
            // The token is read once. A CancelQueries during the loop cancels this captured token,
            // so the remaining databases' queries stop too.
            var token = _queriesCancelSource.Token;
            var result = new Dictionary<string, int>();
            foreach (var db in await IndexQueries.ReadOnlineDatabases(sqlServer.ConnectionString, token))
            {
                try
                {
                    var unused = await IndexQueries.ReadUnused(IndexQueries.ForDatabase(sqlServer.ConnectionString, db), token);
                    // Counts indexes with zero seeks, scans and lookups, whatever their updates.
                    // Example: rows with (seeks, scans, lookups) of (0,0,0), (0,3,0) and (0,0,0)
                    // give 2.
                    result[db] = unused.Count(u => u.UserSeeks == 0 && u.UserScans == 0 && u.UserLookups == 0);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Any other failure leaves only this database out. Cancellation is excluded by
                    // the filter, so it ends the whole loop and reaches the caller.
                    logger.Warn(ex, "Unused index count of {0}.{1}", sqlServer.Name, db);
                }
            }

            return result;
        }

        #endregion

        #region schemas

        public async Task GetSqlServerDbSchema(string connString, string dbName, string serverName, InstanceType instanceType)
        {
            try
            {
                // Runs the same partition query as GetSqlServerIndexPartitionsListAsync, aimed at
                // dbName on the given connection string.
                var rows = await IndexQueries.ReadPartitions(IndexQueries.ForDatabase(connString, dbName), _queriesCancelSource.Token);
                bool isAzure = instanceType == InstanceType.AzureSql || instanceType == InstanceType.AzureSqlServer;
                var indexes = rows.Select(r => r.ToFragmentIndex(serverName, dbName, isAzure)).ToList();
                // The count event is raised before the schema event, with the same number of rows.
                OnTotalIndexesCountUpdated?.Invoke(this, new TotalIndexesArgs { TotalIndexes = indexes.Count });
                OnGotDbSchema?.Invoke(this, new GotDbSchemaArgs { Indexes = indexes });
            }
            catch (Exception ex)
            {
                // Errors, cancellation included, are only logged. No event is raised, so listeners
                // get nothing for this database.
                logger.Error(ex, "Reading the index schema of {0}.{1}", serverName, dbName);
            }
        }

        public async Task GetMySqlDbSchema(string connString, string dbName, string serverName)
        {
            // One row per index: GROUP_CONCAT joins its columns in key order, and MAX picks one
            // index type for each group.
            const string sql = @"
SELECT TABLE_SCHEMA AS `Schema`, TABLE_NAME AS TableName, INDEX_NAME AS IndexName,
       GROUP_CONCAT(COLUMN_NAME ORDER BY SEQ_IN_INDEX SEPARATOR ', ') AS `Columns`,
       MAX(INDEX_TYPE) AS IndexType
FROM information_schema.STATISTICS
WHERE TABLE_SCHEMA = @db
GROUP BY TABLE_SCHEMA, TABLE_NAME, INDEX_NAME
ORDER BY TABLE_NAME, INDEX_NAME;";
            try
            {
                using (var conn = new MySqlConnection(connString))
                {
                    await conn.OpenAsync(_queriesCancelSource.Token);
                    // Dapper maps the aliased columns onto FragmentIndex properties by name.
                    var rows = (await conn.QueryAsync<FragmentIndex>(new CommandDefinition(sql, new { db = dbName }, cancellationToken: _queriesCancelSource.Token))).ToList();
                    foreach (var r in rows)
                    {
                        r.Server = serverName;
                        r.Database = dbName;
                        // MySQL names every primary key index PRIMARY.
                        r.IsPrimaryKey = r.IndexName == "PRIMARY";
                    }

                    OnTotalIndexesCountUpdated?.Invoke(this, new TotalIndexesArgs { TotalIndexes = rows.Count });
                    OnGotDbSchema?.Invoke(this, new GotDbSchemaArgs { Indexes = rows });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Reading the MySQL index schema of {0}.{1}", serverName, dbName);
            }
        }

        public async Task GetPgDbSchema(string connString, string dbName, string serverName)
        {
            // pg_stat_user_indexes covers only the database the connection is open on, which is
            // why the database is swapped in the builder below instead of filtered here.
            const string sql = @"
SELECT schemaname, relname, indexrelname, idx_scan, pg_relation_size(indexrelid) AS size_bytes
FROM pg_stat_user_indexes
ORDER BY schemaname, relname, indexrelname;";
            try
            {
                // The builder keeps the other settings of the given connection string and replaces
                // only its database with dbName.
                var builder = new NpgsqlConnectionStringBuilder(connString) { Database = dbName };
                using (var conn = new NpgsqlConnection(builder.ConnectionString))
                {
                    await conn.OpenAsync(_queriesCancelSource.Token);
                    var rows = (await conn.QueryAsync<PgIndex>(new CommandDefinition(sql, cancellationToken: _queriesCancelSource.Token))).ToList();
                    foreach (var r in rows)
                    {
                        r.Server = serverName;
                        r.Database = dbName;
                    }

                    OnTotalIndexesCountUpdated?.Invoke(this, new TotalIndexesArgs { TotalIndexes = rows.Count });
                    OnGotPgDbSchema?.Invoke(this, new GotPgDbSchemaArgs { Indexes = rows });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Reading the PostgreSQL index schema of {0}.{1}", serverName, dbName);
            }
        }

        #endregion

        public void Dispose()
        {
            // Clears the static slot only when this instance still holds it, so disposing an older
            // manager does not unset a newer one.
            Interlocked.CompareExchange(ref _scheduling, null, this);
            _scheduleTimer?.Dispose();
            CancelQueries();
            // Signals every defragmentation source still held, including those of finished manual
            // runs.
            foreach (var cts in _runCancelSources.Values) cts.Cancel();
        }
    }
}
