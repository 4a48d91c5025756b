using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon.Model;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Reads Query Store data: locally (QueryStoreManager) or through the background service.
    /// The database methods name the database and pass its QueryStore.
    /// </summary>
    public interface IQueryStoreManager
    {
        Task<List<QueryStoreQuery>> RefreshTopResources(string serverName, string dbName, QueryStore queryStore, DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default(CancellationToken));
        Task<List<QueryStoreQueryPlanBucket>> RefreshQueryPlanBuckets(string serverName, string dbName, QueryStore queryStore, long queryId, DateTime startTime, DateTime endTime);
        Task<string> GetExePlan(string serverName, string dbName, QueryStore queryStore, long queryId, long? planId);
        Task<QueryStorePlanHistory> GetPlanHistory(string serverName, string dbName, QueryStore queryStore, string planHash, DateTime startTime, DateTime endTime);
        Task<QueryStoreProperties> GetQueryStoreProperties(string serverName, string dbName, QueryStore queryStore);
        Task<List<QueryStoreQuery>> RefreshServerTopResources(SqlServer sqlServer, DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default(CancellationToken));
        void CancelRefreshServerTopResources(SqlServer sqlServer);
        Task<List<QueryStoreProperties>> GetServerQueryStoreProperties(SqlServer sqlServer);
        Task<List<QueryStoreHealthCheck>> GetSpBlitz(string serverName, string dbName, QueryStore queryStore, DateTime startTime, DateTime endTime);
        void CancelServerQsQueries(SqlServer sqlServer);
    }

    public static class QueryStoreManagerExtensions
    {
        /// <summary>
        /// Cancels every Query Store query that this program runs itself. Through the service
        /// nothing runs here (the service's queries are cancelled per server), so only the local
        /// manager has queries to cancel.
        /// </summary>
        public static void CancelAllQueries(this IQueryStoreManager manager)
        {
            (manager as priteZaCommon.Sql.QueryStoreManager)?.CancelAllQueries();
        }
    }
}
