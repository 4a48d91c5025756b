/*
 * Per-database Query Store view model contract: it exposes a support flag, refresh flags, the
 * store and its properties, the chosen graph metric, plan bucket lists and top resource queries.
 * Its async calls load database or server-wide properties, fetch an execution plan, refresh plan
 * buckets or top resource queries, cancel that refresh and refresh the Blitz data.
 */
using priteZaCommon;
using priteZaCommon.Model;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace quateRo.ViewModel
{
    public interface IDbQueryStoreVM
    {
        string Name { get; }
        bool IsSelected { get; set; }
        bool ProductVersionSupportsQs { get; }
        QSGraphMetricType QSGraphMetricType { get; set; }
        bool HasTopResourceQueriesRefreshed { get; set; }
        bool HasRefreshedBlitz { get; set; }
        bool HasRefreshedQsStatus { get; set; }
        QueryStore QueryStore { get; set; }
        QueryStoreProperties QueryStoreProperties { get; set; }
        List<List<QueryStoreQueryPlanBucket>> ListIndividualQueriesPlanBuckets { get; set; }
        AsyncObservableCollection<QueryStoreQueryPlanBucket> ListAllQueriesPlanBuckets { get; set; }
        AsyncObservableCollection<QueryStoreQuery> ListTopResourceQueries { get; set; }

        Task GetQueryStoreProperties();
        Task<List<QueryStoreProperties>> GetServerQueryStoreProperties();
        /// <summary>
        /// planId and dbName are optional and default to null when a caller omits them.
        /// </summary>
        Task<string> GetExePlan(long queryId, long? planId = null, string dbName = null);
        Task RefreshQueryPlanBuckets(long queryId, string dbName = null);
        Task RefreshTopResources();
        Task CancelTopResources();
        Task RefreshSpBlitz();
    }
}
