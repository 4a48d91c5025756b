using System.Collections.Generic;
using System.Threading.Tasks;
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
        public AzureDbQueriesVM(AzureDbVM azureDbVm) : base(null, false)
        {
            ParentAzureDbVM = azureDbVm;
            AzureDb = azureDbVm?.AzureDb;
            if (AzureDb != null) SqlQueries = new SqlQueries(AzureDb.Name, AzureDb.ConnectionString);
        }

        public AzureDbVM ParentAzureDbVM { get; }
        public AzureDb AzureDb { get; }

        public bool HasRecentRefreshed { get; set; }
        public bool HasSlowestRefreshed { get; set; }
        public bool HasExpensiveCpuRefreshed { get; set; }
        public bool HasExpensiveReadsRefreshed { get; set; }

        /// <summary>The database's query statistics, read in direct mode.</summary>
        public SqlQueries SqlQueries { get; }

        public List<SqlQuery> ListSlowQueries
        {
            get => SqlQueries.ListSlowQueries;
            set => SqlQueries.ListSlowQueries = value;
        }

        public List<SqlQuery> ListRecentQueries
        {
            get => SqlQueries.ListRecentQueries;
            set => SqlQueries.ListRecentQueries = value;
        }

        public List<SqlQuery> ListCpuQueries
        {
            get => SqlQueries.ListCpuQueries;
            set => SqlQueries.ListCpuQueries = value;
        }

        public List<SqlQuery> ListReadsQueries
        {
            get => SqlQueries.ListReadsQueries;
            set => SqlQueries.ListReadsQueries = value;
        }

        public virtual async Task<List<SqlQuery>> GetSlowQueries()
        {
            await SqlQueries.RefreshSlowQueries();
            HasSlowestRefreshed = true;
            OnPropertyChanged(nameof(ListSlowQueries));
            return ListSlowQueries;
        }

        public virtual async Task<List<SqlQuery>> GetRecentQueries()
        {
            await SqlQueries.RefreshRecentQueries();
            HasRecentRefreshed = true;
            OnPropertyChanged(nameof(ListRecentQueries));
            return ListRecentQueries;
        }

        public virtual async Task<List<SqlQuery>> GetExpensiveCpu()
        {
            await SqlQueries.RefreshExpensiveCpu();
            HasExpensiveCpuRefreshed = true;
            return ListCpuQueries;
        }

        public virtual async Task<List<SqlQuery>> GetExpensiveReads()
        {
            await SqlQueries.RefreshExpensiveReads();
            HasExpensiveReadsRefreshed = true;
            return ListReadsQueries;
        }

        /// <summary>The cached plan's showplan XML, or "" when it is gone or cannot be read.</summary>
        public virtual Task<string> GetExePlan(string planHandle)
        {
            return SqlQueries.GetExePlan(planHandle);
        }

        /// <summary>The operators (RelOp nodes) of the cached plan, each with its parent node.</summary>
        public virtual async Task<List<SqlExecutionPlanOperation>> GetExePlanOperations(string planHandle)
        {
            return SqlQueries.ParsePlanOperations(await GetExePlan(planHandle));
        }
    }
}
