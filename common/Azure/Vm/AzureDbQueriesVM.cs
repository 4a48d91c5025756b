using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The cached-plan statistics of an Azure database (sys.dm_exec_query_stats, which Azure SQL
    /// Database scopes to the database): the slowest, the most recent, and the most expensive by CPU
    /// and by reads, with their plans. The service-mode subclass overrides the getters.
    /// </summary>
    public class AzureDbQueriesVM : TreeViewItemVM
    {
        private const int TopQueries = 50;

        private const string QueriesSql = @"
SELECT TOP (@top) DB_NAME() AS db, OBJECT_SCHEMA_NAME(st.objectid) AS schema_name, OBJECT_NAME(st.objectid) AS object_name,
       cp.objtype,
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
LEFT JOIN sys.dm_exec_cached_plans cp ON cp.plan_handle = qs.plan_handle
WHERE qs.execution_count > 0
ORDER BY ";

        public AzureDbQueriesVM(AzureDbVM azureDbVm) : base(null, false)
        {
            ParentAzureDbVM = azureDbVm;
            AzureDb = azureDbVm?.AzureDb;
        }

        public AzureDbVM ParentAzureDbVM { get; }
        public AzureDb AzureDb { get; }

        public bool HasRecentRefreshed { get; set; }
        public bool HasSlowestRefreshed { get; set; }
        public bool HasExpensiveCpuRefreshed { get; set; }
        public bool HasExpensiveReadsRefreshed { get; set; }

        public List<SqlQuery> ListSlowQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListRecentQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListCpuQueries { get; set; } = new List<SqlQuery>();
        public List<SqlQuery> ListReadsQueries { get; set; } = new List<SqlQuery>();

        private async Task<List<SqlQuery>> QueryStats(string orderBy, List<SqlQuery> previous)
        {
            try
            {
                using (var conn = new SqlConnection(AzureDb.ConnectionString))
                {
                    await conn.OpenAsync();
                    var rows = await conn.QueryAsync<SqlQuery>(QueriesSql + orderBy, new { top = TopQueries },
                        commandTimeout: AzureDb.QueryTimeoutSeconds);
                    return rows.ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return previous;
            }
        }

        public virtual async Task<List<SqlQuery>> GetSlowQueries()
        {
            ListSlowQueries = await QueryStats("avg_elapsed_time DESC", ListSlowQueries);
            HasSlowestRefreshed = true;
            OnPropertyChanged(nameof(ListSlowQueries));
            return ListSlowQueries;
        }

        public virtual async Task<List<SqlQuery>> GetRecentQueries()
        {
            ListRecentQueries = await QueryStats("qs.last_execution_time DESC", ListRecentQueries);
            HasRecentRefreshed = true;
            OnPropertyChanged(nameof(ListRecentQueries));
            return ListRecentQueries;
        }

        public virtual async Task<List<SqlQuery>> GetExpensiveCpu()
        {
            ListCpuQueries = await QueryStats("qs.total_worker_time DESC", ListCpuQueries);
            HasExpensiveCpuRefreshed = true;
            return ListCpuQueries;
        }

        public virtual async Task<List<SqlQuery>> GetExpensiveReads()
        {
            ListReadsQueries = await QueryStats("qs.total_logical_reads DESC", ListReadsQueries);
            HasExpensiveReadsRefreshed = true;
            return ListReadsQueries;
        }

        /// <summary>The cached plan's showplan XML, or "" when it is gone or cannot be read.</summary>
        public virtual async Task<string> GetExePlan(string planHandle)
        {
            try
            {
                using (var conn = new SqlConnection(AzureDb.ConnectionString))
                {
                    await conn.OpenAsync();
                    return await conn.ExecuteScalarAsync<string>(
                        "SELECT CAST(query_plan AS nvarchar(max)) FROM sys.dm_exec_query_plan(CONVERT(varbinary(64), @planHandle, 1))",
                        new { planHandle }, commandTimeout: AzureDb.QueryTimeoutSeconds) ?? "";
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return "";
        }

        /// <summary>The operators (RelOp nodes) of the cached plan, each with its parent node.</summary>
        public virtual async Task<List<SqlExecutionPlanOperation>> GetExePlanOperations(string planHandle)
        {
            return SqlQueries.ParsePlanOperations(await GetExePlan(planHandle));
        }
    }
}
