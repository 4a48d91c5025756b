/*
 * Reads SQL Server Query Store data for one database or for every reachable database of a server:
 * top queries by duration, per-plan runtime buckets, plans, settings and sp_BlitzQueryStore
 * findings. Each public read goes through Guard, which links the caller's token with a per-server
 * source and a manager-wide source. CancelServerQsQueries and CancelAllQueries stop reads through
 * those sources, and any failure is logged and returns null. SQL runs through IndexQueries.Query
 * on the QueryStore's connection string, and server-wide reads build per-database strings with
 * IndexQueries.ForDatabase. Server-wide top-query refreshes also keep their own per-server source,
 * so starting a new one cancels the previous one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Sql
{
    /// <summary>
    /// Query Store reads of direct mode, from sys.query_store_* and
    /// sys.database_query_store_options of each database. Failures are logged and give null, as
    /// through the service.
    /// </summary>
    public class QueryStoreManager : IQueryStoreManager
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared FROM clause whose aliases rs, i and p are used by the queries concatenated with
        /// it.
        /// </summary>
        private const string RuntimeFrom = @"
FROM sys.query_store_runtime_stats rs
JOIN sys.query_store_runtime_stats_interval i ON i.runtime_stats_interval_id = rs.runtime_stats_interval_id
JOIN sys.query_store_plan p ON p.plan_id = rs.plan_id";

        private const string TopResourcesSql = @"
SELECT TOP (50) DB_NAME() AS DbName, q.query_id AS QueryId, qt.query_sql_text AS SqlText,
       SUM(rs.count_executions) AS ExecutionCount,
       CAST(SUM(rs.avg_duration * rs.count_executions) / 1000.0 AS float) AS TotalDuration,
       CAST(ISNULL(SUM(rs.avg_duration * rs.count_executions) / NULLIF(SUM(rs.count_executions), 0), 0) / 1000.0 AS float) AS AvgDuration,
       CAST(SUM(rs.avg_cpu_time * rs.count_executions) / 1000.0 AS float) AS TotalCpu,
       CAST(SUM(rs.avg_logical_io_reads * rs.count_executions) AS float) AS TotalLogicalReads,
       COUNT(DISTINCT p.plan_id) AS PlanCount" + RuntimeFrom + @"
JOIN sys.query_store_query q ON q.query_id = p.query_id
JOIN sys.query_store_query_text qt ON qt.query_text_id = q.query_text_id
WHERE i.start_time >= @start AND i.end_time <= @end
GROUP BY q.query_id, qt.query_sql_text
ORDER BY TotalDuration DESC;";

        /// <summary>
        /// {0} is the plan filter, by query id or by plan hash. Weighting is the same as in
        /// TopResourcesSql, with one row per plan and interval, ordered by interval start.
        /// </summary>
        private const string BucketsSelect = @"
SELECT p.plan_id AS PlanId, i.start_time AS BucketStart, SUM(rs.count_executions) AS ExecutionCount,
       CAST(SUM(rs.avg_duration * rs.count_executions) / 1000.0 AS float) AS TotalDuration,
       CAST(ISNULL(SUM(rs.avg_duration * rs.count_executions) / NULLIF(SUM(rs.count_executions), 0), 0) / 1000.0 AS float) AS AvgDuration" + RuntimeFrom + @"
WHERE {0} AND i.start_time >= @start AND i.end_time <= @end
GROUP BY p.plan_id, i.start_time
ORDER BY i.start_time;";

        private const string ExePlanSql = @"
SELECT TOP (1) p.query_plan FROM sys.query_store_plan p
WHERE p.query_id = @queryId AND (@planId IS NULL OR p.plan_id = @planId)
ORDER BY p.last_execution_time DESC;";

        /// <summary>
        /// DB_NAME() tags the row, because server-wide reads collect one row per database.
        /// </summary>
        private const string PropertiesSql = @"
SELECT DB_NAME() AS DbName, actual_state_desc AS State, desired_state_desc AS DesiredState, readonly_reason AS ReadOnlyReason,
       current_storage_size_mb AS CurrentStorageSizeMb, max_storage_size_mb AS MaxStorageSizeMb,
       query_capture_mode_desc AS QueryCaptureMode, stale_query_threshold_days AS StaleQueryThresholdDays,
       interval_length_minutes AS IntervalLengthMinutes
FROM sys.database_query_store_options;";

        /// <summary>
        /// Runs in whichever database the connection lands on; if the procedure is not there, the
        /// EXEC fails and Guard logs it and returns null.
        /// </summary>
        private const string BlitzSql = "EXEC dbo.sp_BlitzQueryStore @DatabaseName = @db, @StartDate = @start, @EndDate = @end;";

        /// <summary>
        /// Linked into every Guard; CancelAllQueries swaps in a new one so that later reads do not
        /// start out cancelled.
        /// </summary>
        private CancellationTokenSource _allCancelSource = new CancellationTokenSource();
        /// <summary>
        /// Keyed by server name, with null mapped to "". A cancel removes the entry, so the next
        /// Guard for that server creates a fresh source.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _serverCancelSources = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Holds the running server-wide refresh per server, so a newer refresh or
        /// CancelRefreshServerTopResources can stop it.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _serverRefreshCancelSources = new ConcurrentDictionary<string, CancellationTokenSource>();

        public async Task<List<QueryStoreQuery>> RefreshTopResources(string serverName, string dbName, QueryStore queryStore, DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await Guard(serverName, dbName, cancellationToken, async token =>
            {
                // Both bounds go in as DateTimeOffset to compare with Query Store's interval
                // times.
                var rows = await Read<QueryStoreQuery>(queryStore, dbName, TopResourcesSql, new { start = Offset(startTime), end = Offset(endTime) }, token);
                // Shares here are of this database's top 50 only.
                SetShares(rows);
                return rows;
            });
        }

        public async Task<List<QueryStoreQueryPlanBucket>> RefreshQueryPlanBuckets(string serverName, string dbName, QueryStore queryStore, long queryId, DateTime startTime, DateTime endTime)
        {
            return await Guard(serverName, dbName, default(CancellationToken), token =>
                Read<QueryStoreQueryPlanBucket>(queryStore, dbName, string.Format(BucketsSelect, "p.query_id = @queryId"),
                    new { queryId, start = Offset(startTime), end = Offset(endTime) }, token));
        }

        public async Task<string> GetExePlan(string serverName, string dbName, QueryStore queryStore, long queryId, long? planId)
        {
            // Null when the query has no plan row.
            return await Guard(serverName, dbName, default(CancellationToken), async token =>
                (await Read<string>(queryStore, dbName, ExePlanSql, new { queryId, planId }, token)).FirstOrDefault());
        }

        /// <summary>The runtime buckets of the plans whose query_plan_hash is <paramref name="planHash"/> ("0x" and hex digits).</summary>
        public async Task<QueryStorePlanHistory> GetPlanHistory(string serverName, string dbName, QueryStore queryStore, string planHash, DateTime startTime, DateTime endTime)
        {
            // ParsePlanHash runs inside the lambda, so a malformed hash throws within Guard and
            // comes back as a logged null.
            return await Guard(serverName, dbName, default(CancellationToken), async token => new QueryStorePlanHistory
            {
                PlanHash = planHash,
                Buckets = await Read<QueryStoreQueryPlanBucket>(queryStore, dbName, string.Format(BucketsSelect, "p.query_plan_hash = @hash"),
                    new { hash = ParsePlanHash(planHash), start = Offset(startTime), end = Offset(endTime) }, token)
            });
        }

        public async Task<QueryStoreProperties> GetQueryStoreProperties(string serverName, string dbName, QueryStore queryStore)
        {
            return await Guard(serverName, dbName, default(CancellationToken), async token =>
                (await Read<QueryStoreProperties>(queryStore, dbName, PropertiesSql, null, token)).FirstOrDefault());
        }

        /// <summary>The top queries of every user database whose Query Store is on, with each one's share of them all.</summary>
        public async Task<List<QueryStoreQuery>> RefreshServerTopResources(SqlServer sqlServer, DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default(CancellationToken))
        {
            var refreshSource = new CancellationTokenSource();
            // If a refresh for this server is already registered, its source is cancelled and
            // replaced, so only the newest refresh keeps running.
            _serverRefreshCancelSources.AddOrUpdate(sqlServer.Name, refreshSource, (_, old) => { old.Cancel(); return refreshSource; });
            var all = new List<QueryStoreQuery>();
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, refreshSource.Token))
            {
                // A failure or cancellation in any database makes Guard return null, which becomes
                // an empty list below, dropping rows already read.
                var result = await Guard(sqlServer.Name, "(all)", linked.Token, async token =>
                {
                    foreach (var props in await ReadServerProperties(sqlServer, token))
                    {
                        // Skips databases whose state is unknown or OFF; READ_ONLY stores are
                        // still read.
                        if (props.State == null || props.State == "OFF") continue;
                        var queryStore = new QueryStore(IndexQueries.ForDatabase(sqlServer.ConnectionString, props.DbName));
                        all.AddRange(await Read<QueryStoreQuery>(queryStore, props.DbName, TopResourcesSql,
                            new { start = Offset(startTime), end = Offset(endTime) }, token));
                    }

                    // Shares are computed across all databases together, so they total about 100
                    // for the whole server.
                    SetShares(all);
                    return all.OrderByDescending(q => q.TotalDuration).ToList();
                });
                _serverRefreshCancelSources.TryRemove(sqlServer.Name, out _);
                return result ?? new List<QueryStoreQuery>();
            }
        }

        public void CancelRefreshServerTopResources(SqlServer sqlServer)
        {
            // Stops only the server-wide refresh; per-database reads are stopped by
            // CancelServerQsQueries.
            if (_serverRefreshCancelSources.TryRemove(sqlServer.Name, out var source)) source.Cancel();
        }

        public async Task<List<QueryStoreProperties>> GetServerQueryStoreProperties(SqlServer sqlServer)
        {
            return await Guard(sqlServer.Name, "(all)", default(CancellationToken), token => ReadServerProperties(sqlServer, token));
        }

        /// <summary>Runs sp_BlitzQueryStore (when it is installed in the login's default database) for the range.</summary>
        public async Task<List<QueryStoreHealthCheck>> GetSpBlitz(string serverName, string dbName, QueryStore queryStore, DateTime startTime, DateTime endTime)
        {
            // Passes the raw DateTime values rather than Offset, with a 600-second timeout instead
            // of the default 300.
            return await Guard(serverName, dbName, default(CancellationToken), token =>
                Read<QueryStoreHealthCheck>(queryStore, dbName, BlitzSql, new { db = dbName, start = startTime, end = endTime }, token, 600));
        }

        /// <summary>Cancels the server's running Query Store queries.</summary>
        public void CancelServerQsQueries(SqlServer sqlServer)
        {
            // Uses the same "" key for a null name as Guard does. After removal, later reads for
            // this server get a new, uncancelled source.
            if (_serverCancelSources.TryRemove(sqlServer.Name ?? "", out var source)) source.Cancel();
            CancelRefreshServerTopResources(sqlServer);
        }

        /// <summary>Cancels every Query Store query running now.</summary>
        public void CancelAllQueries()
        {
            // The new source is installed before the old one is cancelled, so a Guard starting in
            // between links one or the other, never a disposed gap.
            var old = Interlocked.Exchange(ref _allCancelSource, new CancellationTokenSource());
            old.Cancel();
            // Copies the keys first so entries can be removed while looping.
            foreach (var key in _serverCancelSources.Keys.ToList())
                if (_serverCancelSources.TryRemove(key, out var source)) source.Cancel();
        }

        /// <summary>
        /// Reads options on a separate connection per database and skips databases that return no
        /// row. Exceptions are not caught here, so one unreadable database makes the enclosing
        /// Guard return null for the whole call.
        /// </summary>
        private async Task<List<QueryStoreProperties>> ReadServerProperties(SqlServer sqlServer, CancellationToken token)
        {
            var list = new List<QueryStoreProperties>();
            foreach (var db in await IndexQueries.ReadOnlineDatabases(sqlServer.ConnectionString, token))
            {
                var queryStore = new QueryStore(IndexQueries.ForDatabase(sqlServer.ConnectionString, db));
                var props = (await Read<QueryStoreProperties>(queryStore, db, PropertiesSql, null, token)).FirstOrDefault();
                if (props != null) list.Add(props);
            }

            return list;
        }

        /// <summary>Each query's duration as a percentage of all the queries' durations.</summary>
        internal static void SetShares(List<QueryStoreQuery> queries)
        {
            // Example: durations 300, 100 and 100 give a total of 500 and shares of 60, 20 and 20.
            // A total of 0 (empty list or all zeros) gives 0 to each and avoids division by zero.
            var total = queries.Sum(q => q.TotalDuration);
            foreach (var q in queries)
                q.PcOfTotalServerDuration = total > 0 ? Math.Round(q.TotalDuration * 100 / total, 2) : 0;
        }

        /// <summary>"0x0A1B…" as bytes, for comparing with query_plan_hash.</summary>
        internal static byte[] ParsePlanHash(string planHash)
        {
            // Null becomes "" and then fails the length check. "0x0A1B" loses its prefix (in
            // either case) and its four digits are parsed in pairs into two bytes. An odd count
            // such as "0xABC" throws FormatException, and byte.Parse throws on non-hex digits.
            var hex = (planHash ?? "").Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
            if (hex.Length == 0 || hex.Length % 2 != 0) throw new FormatException("Not a plan hash: " + planHash);
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        private static DateTimeOffset Offset(DateTime time)
        {
            // An Unspecified kind is taken as local time; Utc and Local keep their kind, giving
            // offset 0 or the machine's local offset.
            return new DateTimeOffset(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Local) : time);
        }

        private static Task<List<T>> Read<T>(QueryStore queryStore, string dbName, string sql, object parameters, CancellationToken token, int timeoutSeconds = 300)
        {
            // Throws when the QueryStore or its connection string is missing; inside Guard this
            // becomes a logged error and null.
            if (string.IsNullOrEmpty(queryStore?.ConnectionString))
                throw new InvalidOperationException("No connection is known for the Query Store of " + dbName);
            return IndexQueries.Query<T>(queryStore.ConnectionString, sql, parameters, token, timeoutSeconds);
        }

        /// <summary>Runs a read under the server's and the manager's cancellation; a failure is logged and gives null.</summary>
        private async Task<T> Guard<T>(string serverName, string dbName, CancellationToken cancellationToken, Func<CancellationToken, Task<T>> read) where T : class
        {
            // The same source is reused for the server until a cancel removes it.
            var serverSource = _serverCancelSources.GetOrAdd(serverName ?? "", _ => new CancellationTokenSource());
            // The read is cancelled by any of the three: the caller's token, the server's source
            // or the manager's source.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, serverSource.Token, _allCancelSource.Token))
            {
                try
                {
                    // An exception raised while the linked token is cancelled is logged at Info as
                    // a cancellation, whatever its type; other exceptions are logged as errors.
                    // Both paths return null, so callers cannot tell cancellation or failure apart
                    // from a read that found nothing.
                    return await read(linked.Token);
                }
                catch (Exception ex) when (linked.IsCancellationRequested)
                {
                    logger.Info("Query Store read on {0}.{1} cancelled: {2}", serverName, dbName, ex.Message);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Query Store read on {0}.{1}", serverName, dbName);
                }

                return null;
            }
        }
    }
}
