/*
 * Reads the top cached-plan statistics of a server, or of one database, into four lists that
 * differ only in their sort order, and turns one cached plan into a flat list of operators with
 * their own share of cost. Each Refresh method appends its ORDER BY to the shared SELECT and
 * passes its current list to QueryStats. On success QueryStats returns a new list; on cancellation
 * or error it returns the list it was given, so the property is reassigned to the same contents.
 * QueryStats also creates a fresh cancellation source before each query, so CancelQuery and
 * Dispose stop whichever statistics query started last. GetExePlan fetches the showplan XML by
 * plan handle, RefreshExePlanOperationsAsync feeds it to ParsePlanOperations, and
 * ParsePlanOperations needs no connection, so it can be given any showplan string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The cached-plan statistics of a server, or of one of its databases (sys.dm_exec_query_stats):
    /// the slowest, the most recent, and the most expensive by CPU and by reads, with their plans.
    /// A failed or cancelled refresh keeps the list it had.
    /// </summary>
    public class SqlQueries : IDisposable
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const int TopQueries = 50;
        /// <summary>
        /// Used when the object was built from a database name and connection string, since that
        /// form has no SqlServer to supply its query timeout.
        /// </summary>
        private const int DefaultTimeoutSeconds = 30;

        // The database is the plan's dbid attribute, which ad hoc and prepared statements have too.
        // @dbName is null for the whole server.
        private const string QueriesSql = @"
SELECT TOP (@top) DB_NAME(pa.dbid) AS db, OBJECT_SCHEMA_NAME(st.objectid, st.dbid) AS schema_name,
       OBJECT_NAME(st.objectid, st.dbid) AS object_name, cp.objtype,
       SUBSTRING(st.text, qs.statement_start_offset / 2 + 1,
                 (CASE WHEN qs.statement_end_offset = -1 THEN DATALENGTH(st.text) ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2 + 1) AS query_text,
       CONVERT(varchar(130), qs.plan_handle, 1) AS plan_handle,
       qs.execution_count,
       qs.total_elapsed_time / qs.execution_count AS avg_elapsed_time,
       qs.total_worker_time / qs.execution_count AS avg_worker_time,
       qs.total_logical_reads / qs.execution_count AS avg_logical_reads,
       qs.total_physical_reads / qs.execution_count AS avg_physical_reads,
       qs.total_worker_time, qs.total_logical_reads, qs.total_physical_reads,
       qs.min_worker_time, qs.max_worker_time, qs.last_execution_time, qs.creation_time
FROM sys.dm_exec_query_stats qs
CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) st
CROSS APPLY (SELECT CONVERT(int, a.value) AS dbid FROM sys.dm_exec_plan_attributes(qs.plan_handle) a WHERE a.attribute = N'dbid') pa
LEFT JOIN sys.dm_exec_cached_plans cp ON cp.plan_handle = qs.plan_handle
WHERE qs.execution_count > 0 AND (@dbName IS NULL OR pa.dbid = DB_ID(@dbName))
ORDER BY ";

        /// <summary>
        /// Set only by the server constructor; the null-conditional accessors below use its absence
        /// to fall back to the per-database values.
        /// </summary>
        private readonly SqlServer _sqlServer;
        private readonly string _connectionString;
        private readonly string _dbName;
        /// <summary>
        /// Guards _cancellation, which is written by NewCancellation and read by CancelQuery on
        /// possibly different threads.
        /// </summary>
        private readonly object _cancelLock = new object();
        /// <summary>
        /// The source of the most recently started statistics query; a new query replaces it, so
        /// cancelling affects only that latest query.
        /// </summary>
        private CancellationTokenSource _cancellation;

        /// <summary>The queries of every database of a server.</summary>
        public SqlQueries(SqlServer sqlServer)
        {
            _sqlServer = sqlServer;
        }

        /// <summary>The queries whose plans belong to one database.</summary>
        public SqlQueries(string dbName, string connectionString)
        {
            _dbName = dbName;
            _connectionString = connectionString;
        }

        /// <summary>
        /// The refresh methods replace these lists instead of filling them, so code holding a
        /// reference to an earlier list keeps seeing the earlier rows.
        /// </summary>
        public List<SqlQuery> ListSlowQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListRecentQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListCpuQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListReadsQueries { get; set; } = new List<SqlQuery>();
        public List<SqlExecutionPlanOperation> ListExecutionPlanOperations { get; set; } = new List<SqlExecutionPlanOperation>();

        /// <summary>
        /// The server's connection string in server mode, otherwise the one passed to the
        /// per-database constructor.
        /// </summary>
        private string ConnectionString => _sqlServer?.ConnectionString ?? _connectionString;

        /// <summary>
        /// The server's configured timeout in server mode, otherwise 30 seconds.
        /// </summary>
        private int TimeoutSeconds => _sqlServer?.QueryTimeoutSeconds ?? DefaultTimeoutSeconds;

        public async Task RefreshSlowQueries()
        {
            // The current list is passed in so that a failed or cancelled refresh assigns it back
            // unchanged.
            ListSlowQueries = await QueryStats("avg_elapsed_time DESC", ListSlowQueries);
        }

        public async Task RefreshRecentQueries()
        {
            ListRecentQueries = await QueryStats("qs.last_execution_time DESC", ListRecentQueries);
        }

        public async Task RefreshExpensiveCpu()
        {
            ListCpuQueries = await QueryStats("qs.total_worker_time DESC", ListCpuQueries);
        }

        public async Task RefreshExpensiveReads()
        {
            ListReadsQueries = await QueryStats("qs.total_logical_reads DESC", ListReadsQueries);
        }

        /// <summary>Stops the query that is running, if any; its refresh keeps the previous list.</summary>
        public void CancelQuery()
        {
            lock (_cancelLock)
            {
                _cancellation?.Cancel();
            }
        }

        private CancellationToken NewCancellation()
        {
            lock (_cancelLock)
            {
                _cancellation = new CancellationTokenSource();
                return _cancellation.Token;
            }
        }

        /// <summary>
        /// orderBy is concatenated into the SQL text, so it must stay one of the fixed strings
        /// passed by the four Refresh methods. Any exception raised once the token is cancelled is
        /// logged as a cancellation at Info level, even if the server raised it; other exceptions
        /// are logged as errors. Both paths return previous.
        /// </summary>
        private async Task<List<SqlQuery>> QueryStats(string orderBy, List<SqlQuery> previous)
        {
            var token = NewCancellation();
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    // The token is also given to OpenAsync, so a cancel during connecting stops
                    // the refresh as well.
                    await conn.OpenAsync(token);
                    // Dapper binds @top and @dbName from the anonymous object; a null dbName
                    // becomes a SQL NULL, which selects the whole server. Result columns map to
                    // SqlQuery properties by name.
                    var rows = await conn.QueryAsync<SqlQuery>(new CommandDefinition(QueriesSql + orderBy,
                        new { top = TopQueries, dbName = _dbName }, commandTimeout: TimeoutSeconds, cancellationToken: token));
                    return rows.ToList();
                }
            }
            catch (Exception ex) when (token.IsCancellationRequested)
            {
                logger.Info("Query statistics cancelled: " + ex.Message);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return previous;
        }

        /// <summary>The cached plan's showplan XML (the whole batch), or "" when it is gone or cannot be read.</summary>
        public async Task<string> GetExePlan(string planHandle)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    await conn.OpenAsync();
                    // A plan that has left the cache gives no row; ExecuteScalarAsync then yields
                    // null, which ?? turns into "".
                    return await conn.ExecuteScalarAsync<string>(
                        "SELECT query_plan FROM sys.dm_exec_text_query_plan(CONVERT(varbinary(64), @planHandle, 1), DEFAULT, DEFAULT)",
                        new { planHandle }, commandTimeout: TimeoutSeconds) ?? "";
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return "";
        }

        /// <summary>Reads the cached plan and keeps its operators in ListExecutionPlanOperations.</summary>
        public async Task RefreshExePlanOperationsAsync(string planHandle)
        {
            // An unreadable or missing plan yields "", which ParsePlanOperations turns into an
            // empty list, so the previous operators are cleared instead of kept.
            ListExecutionPlanOperations = ParsePlanOperations(await GetExePlan(planHandle));
        }

        /// <summary>
        /// The operators (RelOp nodes) of a showplan, each with its parent node (-1 for a statement's
        /// top operator) and its own share of the plan's cost: its subtree cost less its children's.
        /// An empty or unreadable plan gives an empty list.
        /// </summary>
        public static List<SqlExecutionPlanOperation> ParsePlanOperations(string xml)
        {
            var list = new List<SqlExecutionPlanOperation>();
            if (string.IsNullOrEmpty(xml))
            {
                return list;
            }

            try
            {
                var doc = XDocument.Parse(xml);
                // The namespace is taken from the root element, so RelOp elements are found in
                // whatever showplan namespace the server writes.
                XNamespace ns = doc.Root.Name.Namespace;
                var relOps = doc.Descendants(ns + "RelOp").ToList();
                // The largest subtree cost among all operators is the cost of the costliest
                // statement's top operator; percentages are taken against it. For a batch of
                // several statements the shares of the cheaper statements are therefore relative
                // to the costliest one. With no operators DefaultIfEmpty gives 0, and the guard
                // below then sets every share to 0.
                double totalCost = relOps.Select(r => Attr(r, "EstimatedTotalSubtreeCost")).DefaultIfEmpty(0).Max();
                foreach (var relOp in relOps)
                {
                    // Ancestors lists the nearest ancestor first, so this picks the directly
                    // enclosing operator; a statement's top operator has none and gets parent -1.
                    var parent = relOp.Ancestors(ns + "RelOp").FirstOrDefault();
                    double subtree = Attr(relOp, "EstimatedTotalSubtreeCost");
                    // The direct child operators are those RelOps below this one whose nearest
                    // RelOp ancestor is this one; they may sit inside wrapper elements such as the
                    // operator-specific child element. Example: subtree cost 1.0 with direct
                    // children costing 0.3 and 0.5 leaves an own cost of 0.2; with a total of 2.0
                    // that is 10 percent.
                    double children = relOp.Elements().Descendants(ns + "RelOp")
                        .Where(c => c.Ancestors(ns + "RelOp").FirstOrDefault() == relOp)
                        .Sum(c => Attr(c, "EstimatedTotalSubtreeCost"));
                    // Math.Max clamps a negative own cost (children summing above the parent) to
                    // 0, so no operator gets a negative share.
                    list.Add(new SqlExecutionPlanOperation
                    {
                        NodeId = (int)Attr(relOp, "NodeId"),
                        ParentNodeId = parent == null ? -1 : (int)Attr(parent, "NodeId"),
                        PhysicalOperator = (string)relOp.Attribute("PhysicalOp"),
                        LogicalOperator = (string)relOp.Attribute("LogicalOp"),
                        EstimatedRows = Attr(relOp, "EstimateRows"),
                        EstimatedIO = Attr(relOp, "EstimateIO"),
                        EstimatedCPU = Attr(relOp, "EstimateCPU"),
                        EstimateRebinds = Attr(relOp, "EstimateRebinds"),
                        EstimateRewinds = Attr(relOp, "EstimateRewinds"),
                        EstimatedExecutionMode = (string)relOp.Attribute("EstimatedExecutionMode"),
                        EstimatedCostPc = totalCost > 0 ? Math.Max(subtree - children, 0) / totalCost * 100 : 0
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                list.Clear();
            }

            return list;
        }

        /// <summary>
        /// A missing attribute casts to null, TryParse then fails and the value is 0. The invariant
        /// culture makes showplan numbers such as "1.5E-05" parse the same on every machine locale.
        /// </summary>
        private static double Attr(XElement element, string name)
        {
            var value = (string)element.Attribute(name);
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }

        /// <summary>
        /// Disposing only cancels the running statistics query; connections are opened and closed
        /// within each call, so none is held between calls.
        /// </summary>
        public void Dispose()
        {
            CancelQuery();
        }
    }
}
