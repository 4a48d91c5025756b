/*
 * Sends query store requests for a named server and database to a remote service and hands back
 * its result. Each service call runs inside Task.Run and is awaited, so the caller's thread is not
 * held while the call runs. A MyException fault is logged and turned into null, or an empty list
 * for the server-wide refresh. Only names, ids and time ranges are sent; the QueryStore argument
 * is not forwarded. The server-wide refresh sets the timeout on the shared App proxy to thirty
 * minutes for its call and then to one minute, so any call made meanwhile on that proxy gets the
 * same timeout.
 */
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using NLog;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace quateRo
{
    /// <summary>
    /// Client side of IQueryStoreManager that forwards each request to the central monitoring
    /// service through App.PriteZaServerProxy. Service faults of type MyException are logged and
    /// never reach the caller.
    /// </summary>
    public class QueryStoreManagerProxy : IQueryStoreManager
    {
        #region Methods

        public async Task<List<QueryStoreQuery>> RefreshTopResources(string serverName, string dbName, QueryStore queryStore, DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // Only FaultException<MyException> is caught; any other exception type thrown by
                // the service call reaches the caller unchanged.
                return await Task.Run(async () => await App.PriteZaServerProxy.Service.QsRefreshTopResources(serverName, dbName, startTime, endTime).ConfigureAwait(false));
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            // Reached only after a logged fault, so callers must treat null as a failed request
            // rather than an empty result.
            return null;
        }

        public async Task<List<QueryStoreQueryPlanBucket>> RefreshQueryPlanBuckets(string serverName, string dbName, QueryStore queryStore, long queryId, DateTime startTime, DateTime endTime)
        {
            try
            {
                return await Task.Run(async () => await App.PriteZaServerProxy.Service.QsRefreshQueryPlanBuckets(serverName, dbName, queryId, startTime, endTime).ConfigureAwait(false));
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// A null planId is passed to the service as it stands.
        /// </summary>
        public async Task<string> GetExePlan(string serverName, string dbName, QueryStore queryStore, long queryId, long? planId)
        {
            try
            {
                return await Task.Run(async () => await App.PriteZaServerProxy.Service.QsGetExePlan(serverName, dbName, queryId, planId).ConfigureAwait(false));
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            return null;
        }

        public async Task<QueryStorePlanHistory> GetPlanHistory(string serverName, string dbName, QueryStore queryStore, string planHash, DateTime startTime, DateTime endTime)
        {
            try
            {
                return await Task.Run(async () => await App.PriteZaServerProxy.Service.QsGetPlanHistory(serverName, dbName, planHash, startTime, endTime).ConfigureAwait(false));
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            return null;
        }

        public async Task<QueryStoreProperties> GetQueryStoreProperties(string serverName, string dbName, QueryStore queryStore)
        {
            try
            {
                return await Task.Run(async () => await App.PriteZaServerProxy.Service.QsGetQueryStoreProperties(serverName, dbName).ConfigureAwait(false));
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            return null;
        }

        public async Task<List<QueryStoreQuery>> RefreshServerTopResources(SqlServer sqlServer, DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Starting with an empty list means a caught fault returns an empty list rather than
            // null, and the Count in the closing log line still works on that path.
            List<QueryStoreQuery> queries = new List<QueryStoreQuery>();
            try
            {
                _logger.Info("Refreshing top resources for server {0}", sqlServer.Name);
                // new TimeSpan(0, 30, 0) is zero hours, thirty minutes, zero seconds; a refresh
                // across every database on the server can take far longer than a single-database
                // call.
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 30, 0));
                queries = await Task.Run(async () => await App.PriteZaServerProxy.Service.QsRefreshServerTopResources(sqlServer.Name, startTime, endTime).ConfigureAwait(false));
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            // Runs after success and after a caught fault alike, setting the shared timeout to one
            // minute for the calls that follow.
            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
            _logger.Info("Refreshed top resources for server {0} found {1} queries.", sqlServer.Name, queries.Count);

            return queries;
        }

        public void CancelRefreshServerTopResources(SqlServer sqlServer)
        {
            try
            {
                _logger.Info("Cancelling Refreshing top resources for server {0}", sqlServer.Name);
                // This call is made on the calling thread and holds it until the service replies
                // or faults.
                App.PriteZaServerProxy.Service.QsCancelRefreshServerTopResources(sqlServer.Name);
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            // Sets the same one-minute timeout that RefreshServerTopResources applies after its
            // call, whether or not a refresh was running.
            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
            _logger.Info("Cancelled Refreshing top resources for server {0}.", sqlServer.Name);
        }

        public async Task<List<QueryStoreProperties>> GetServerQueryStoreProperties(SqlServer sqlServer)
        {
            try
            {
                return await Task.Run(async () => await App.PriteZaServerProxy.Service.QsGetServerQueryStoreProperties(sqlServer.Name));
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            return null;
        }

        public async Task<List<QueryStoreHealthCheck>> GetSpBlitz(string serverName, string dbName, QueryStore queryStore, DateTime startTime, DateTime endTime)
        {
            try
            {
                return await Task.Run(async () => await App.PriteZaServerProxy.Service.QsGetSpBlitz(serverName, dbName, startTime, endTime).ConfigureAwait(false));
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
            return null;
        }

        public void CancelServerQsQueries(SqlServer sqlServer)
        {
            try
            {
                // The started task is not awaited, so the method returns before the service call
                // ends, and exceptions from that call stay on the task instead of reaching the
                // catch below.
                Task.Run(() => { App.PriteZaServerProxy.Service.QsCancelServerQueries(sqlServer.Name); });
            }
            catch (FaultException<MyException> ex)
            {
                _logger.Error(ex);
            }
        }

        #endregion Methods

        #region Fields

        /// <summary>
        /// Static, so every instance writes through one logger named after this class.
        /// </summary>
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion Fields
    }
}
