/*
 * Forwards index-maintenance requests from the desktop side to a service object reached through
 * the static App.PriteZaServerProxy, and hands back whatever that service returns. The proxy's
 * call timeout is one shared setting. Long-running operations raise it before calling and then set
 * it back to one minute, so a call made while the timeout is raised also gets the longer limit.
 * Most calls are wrapped in Task.Run, so the proxy call starts on a thread-pool thread rather than
 * on the caller's thread. Two methods take pushed updates (job status and DB schema) and re-raise
 * them as events for subscribers of this object.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Interfaces;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace quateRo
{
    /// <summary>
    /// Desktop-side IIndexManager that forwards each request to the background service through
    /// App.PriteZaServerProxy. Failures are logged and never rethrown, so callers get a default
    /// value (null, an empty list or nothing) instead of an exception.
    /// </summary>
    public class IndexManagerProxy : IIndexManager, IDisposable
    {
        #region Fields

        /// <summary>
        /// Single logger for the class; every exception caught below is passed to Error and then
        /// swallowed.
        /// </summary>
        static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set on the first Dispose call, so later calls fall through the check and do nothing.
        /// </summary>
        private bool disposedValue;

        #endregion

        #region Events

        public event EventHandler<FragmentIndexArgs> OnAnalyzedIndexIndex;

        public event EventHandler<TotalIndexesArgs> OnTotalIndexesCountUpdated;

        public event EventHandler<FragmentIndexArgs> OnIndexProcessingStatusChange;

        /// <summary>
        /// Raised only by JobStatusChange; handlers run synchronously on whatever thread called
        /// that method.
        /// </summary>
        public event EventHandler<IndexJobArgs> OnJobStatusChange;

        public event EventHandler<IndexJobArgs> OnLoadedJobHistory;
        /// <summary>
        /// Raised only by GotDbSchema, carrying the index list it received.
        /// </summary>
        public event EventHandler<GotDbSchemaArgs> OnGotDbSchema;

        public event EventHandler<GotPgDbSchemaArgs> OnGotPgDbSchema;

        #endregion

        #region Properties

        public string JobsFolder { get; set; }

        #endregion

        /// <summary>
        /// Only records the folder; no service connection is made here, because every method
        /// resolves App.PriteZaServerProxy at the moment it is called.
        /// </summary>
        public IndexManagerProxy(string jobsFolder)
        {
            this.JobsFolder = jobsFolder;
        }

        /// <summary>
        /// Wraps the job in IndexJobArgs and raises OnJobStatusChange; the null-conditional Invoke
        /// makes this a no-op when nobody has subscribed.
        /// </summary>
        public void JobStatusChange(IndexJob job)
        {
            Debug.WriteLine("desk IndexManagerProxy.JobStatusChange");
            this.OnJobStatusChange?.Invoke(this, new IndexJobArgs { Job = job });
        }

        /// <summary>
        /// Same pattern as JobStatusChange: the received list goes into GotDbSchemaArgs.Indexes
        /// unchanged, with no copy or filtering.
        /// </summary>
        public void GotDbSchema(List<FragmentIndex> indexes)
        {
            Debug.WriteLine("desk IndexManagerProxy.GotDbSchema");
            this.OnGotDbSchema?.Invoke(this, new GotDbSchemaArgs { Indexes = indexes });
        }

        /// <summary>
        /// Cancel any queries running against SQL
        /// </summary>
        public void CancelQueries()
        {
            try
            {
                App.PriteZaServerProxy.Service.CancelIndexManagerQueries();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns an empty list, not null, when the service call fails, so callers can enumerate
        /// the result without a null check.
        /// </summary>
        public async Task<List<FragmentIndex>> GetIndexSchemas()
        {
            List<FragmentIndex> returnList = new List<FragmentIndex>();

            // Raises the shared timeout to five minutes before the try block, so fetching schemas
            // gets a longer limit than the one-minute default.
            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 5, 0));

            try
            {
                // Task.Run starts the proxy call on a thread-pool thread, so any synchronous work
                // before its first await does not block the caller, for example a UI thread.
                returnList = await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.GetIndexSchemas();
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                // The finally block puts the timeout back to one minute whether the call returned
                // or threw.
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
            }

            return returnList;
        }

        public void SetSqlServerList(List<SqlServer> servers)
        {
        }

        /// <summary>
        /// Allows up to 120 minutes (two hours) for the analysis. The result is the index object
        /// the service sends back, or null if the call failed.
        /// </summary>
        public async Task<FragmentIndex> AnalSqlServerIndex(FragmentIndex index, string jobId)
        {
            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 120, 0));

            try
            {
                var result = await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.AnalIndex(index, jobId);
                });

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
            }

            // Reached only when the service call threw, because a successful call returns from
            // inside the try block; the finally block has already reset the timeout by then.
            return null;
        }

        /// <summary>
        /// Uses the same two-hour window and timeout reset as AnalSqlServerIndex, passing the
        /// requested defrag action through to the service unchanged.
        /// </summary>
        public async Task<FragmentIndex> DefragmentSqlServerIndex(FragmentIndex index, DefragActionType defragType)
        {
            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 120, 0));

            try
            {
                var result = await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.DefragmentIndex(index, defragType);
                });

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
            }

            return null;
        }

        /// <summary>
        /// Makes no service call. The given index is wrapped in an already completed task, so
        /// awaiting it yields the same object with no analysis applied.
        /// </summary>
        public Task<FragmentIndex> AnalSingleSqlServerIndex(FragmentIndex index)
        {
            return Task.FromResult(index);
        }

        /// <summary>
        /// Forwards the index together with the caller's job state under the two-hour timeout;
        /// returns null if the call fails.
        /// </summary>
        public async Task<FragmentIndex> ManualDefragSqlServerIndex(FragmentIndex index, IndexJobState state)
        {
            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 120, 0));

            try
            {
                var result = await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.ManualDefragIndex(index, state);
                });

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
            }

            return null;
        }

        /// <summary>
        /// Synchronous call under the current timeout. A failure is only logged, so the caller
        /// cannot tell whether the stop request reached the service.
        /// </summary>
        public void StopManualDefragIndex(string jobId)
        {
            try
            {
                App.PriteZaServerProxy.Service.StopManualDefragIndex(jobId);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Same pattern as StopManualDefragIndex, applied to a running analysis identified by
        /// jobId.
        /// </summary>
        public void RequestStopAnal(string jobId)
        {
            try
            {
                App.PriteZaServerProxy.Service.RequestStopAnal(jobId);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Starts from an empty list so that a failed call yields no jobs rather than null; a
        /// successful call returns the service's list as it stands.
        /// </summary>
        public List<IndexJob> LoadIndexJobs()
        {
            var returnList = new List<IndexJob>();

            try
            {
                returnList = App.PriteZaServerProxy.Service.LoadIndexJobs();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return returnList;
        }

        /// <summary>
        /// Returns null both when the call throws and when the service itself answers null, so a
        /// null result does not show which of the two happened.
        /// </summary>
        public IndexJob LoadJobHistory(IndexJob job)
        {
            IndexJob returnJob = null;

            try
            {
                returnJob = App.PriteZaServerProxy.Service.LoadJobHistory(job);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return returnJob;
        }

        /// <summary>
        /// The log file content comes back as one string, or null on failure; the jobId and file
        /// name are passed through unvalidated.
        /// </summary>
        public string GetJobExecutionLogContent(string jobId, string fileName)
        {
            string returnContent = null;

            try
            {
                returnContent = App.PriteZaServerProxy.Service.GetIndexJobExecutionLogContent(jobId, fileName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return returnContent;
        }

        public void DeleteJob(IndexJob job)
        {
            try
            {
                App.PriteZaServerProxy.Service.DeleteJob(job);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Like DeleteJob, CancelJob and SaveJob, this is a synchronous command with no return
        /// value, and a service error is only logged.
        /// </summary>
        public void RunJob(IndexJob job)
        {
            try
            {
                App.PriteZaServerProxy.Service.RunJob(job);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void CancelJob(IndexJob job)
        {
            try
            {
                App.PriteZaServerProxy.Service.CancelJob(job);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void SaveJob(IndexJob job)
        {
            try
            {
                App.PriteZaServerProxy.Service.SaveJob(job);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Only sets the disposed flag the first time it runs; there are no fields holding
        /// resources to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }

        public void SetAzureServerList(List<AzureServer> azlist)
        {
        }

        /// <summary>
        /// Leaves the timeout unchanged, so this runs under whatever limit is currently set,
        /// normally one minute. Returns null on failure, whereas GetSqlServerIndexTotalUsageAsync
        /// returns an empty list.
        /// </summary>
        public async Task<List<IndexUsageStat>> GetSqlServerIndexCurrentUsageAsync(string server, string db, SqlIndexes indexes, priteZaCommon.InstanceType logInstanceType = priteZaCommon.InstanceType.SqlServer)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.GetIndexCurrentUsageAsync(server, db, logInstanceType);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        public async Task<List<IndexUsageStat>> GetSqlServerIndexTotalUsageAsync(string server, string db, SqlIndexes indexes, priteZaCommon.InstanceType logInstanceType = priteZaCommon.InstanceType.SqlServer)
        {
            List<IndexUsageStat> returnList = new List<IndexUsageStat>();

            try
            {
                // Sets three minutes inside the try block, so a failure while setting the timeout
                // is logged like any other error.
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 3, 0));

                returnList = await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.GetIndexTotalUsageAsync(server, db, logInstanceType);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // The reset sits after the catch instead of in a finally block. Because the catch
            // swallows every exception, the reset still runs after a failed call.
            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));

            return returnList;
        }

        /// <summary>
        /// Follows the same three-minute timeout and empty-list-on-failure pattern as
        /// GetSqlServerIndexTotalUsageAsync.
        /// </summary>
        public async Task<List<FragmentIndex>> GetSqlServerIndexPartitionsListAsync(string server, string db, SqlIndexes indexes, priteZaCommon.InstanceType logInstanceType = priteZaCommon.InstanceType.SqlServer)
        {
            List<FragmentIndex> returnList = new List<FragmentIndex>();

            try
            {
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 3, 0));

                returnList = await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.GetIndexPartitionsListAsync(server, db, logInstanceType);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));

            return returnList;
        }

        /// <summary>
        /// Runs under the current timeout and returns null on failure, like the current-usage
        /// method.
        /// </summary>
        public async Task<List<IndexMissing>> GetSqlServerIndexMissingAsync(string server, string db, SqlIndexes indexes, priteZaCommon.InstanceType logInstanceType = priteZaCommon.InstanceType.SqlServer)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.GetIndexMissingAsync(server, db, logInstanceType);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        public async Task<List<IndexUnused>> GetSqlServerIndexUnusedAsync(string server, string db, SqlIndexes indexes, priteZaCommon.InstanceType logInstanceType = priteZaCommon.InstanceType.SqlServer)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.GetIndexUnusedAsync(server, db, logInstanceType);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// sqlServer.DisplayName is read inside the lambda. A null sqlServer therefore raises a
        /// NullReferenceException inside the try block, which is logged and turned into a null
        /// result.
        /// </summary>
        public async Task<Dictionary<string, int>> GetSqlServerMissingIndexDbCounts(SqlServer sqlServer)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.GetSqlServerMissingIndexDbCounts(sqlServer.DisplayName);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        public async Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(SqlServer sqlServer)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    // The null-conditional access means a null sqlServer sends a null name to the
                    // service instead of throwing here.
                    return await App.PriteZaServerProxy.Service.GetSqlServerUnusedIndexDbCounts(sqlServer?.DisplayName);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Sends the server's Name, whereas the count and summary methods send DisplayName. A null
        /// ss passes a null name.
        /// </summary>
        public void GetSqlServerIndexes(SqlServer ss)
        {
            try
            {
                App.PriteZaServerProxy.Service.GetSqlServerIndexes(ss?.Name);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Awaited directly without Task.Run, so the synchronous start of the proxy call runs on
        /// the caller's thread. Only the server name, database name and instance type are sent.
        /// </summary>
        public async Task GetSqlServerDbSchema(string connString, string dbName, string serverName, priteZaCommon.InstanceType instanceType)
        {
            try
            {
                await App.PriteZaServerProxy.Service.GetSqlDbSchema(serverName, dbName, instanceType);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public async Task GetMySqlDbSchema(string connString, string dbName, string serverName)
        {
            try
            {
                await App.PriteZaServerProxy.Service.GetMySqlDbSchema(serverName, dbName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Dereferences DisplayName inside the lambda, so a null sqlServer ends up as a logged
        /// error and a null result.
        /// </summary>
        public async Task<List<IndexMissing>> GetSqlServerTopMissingIndexSummary(SqlServer sqlServer)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    return await App.PriteZaServerProxy.Service.GetSqlServerTopMissingIndexSummary(sqlServer.DisplayName);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Not wrapped in Task.Run, but DisplayName is still read inside the try block, so a null
        /// sqlServer is caught and logged here as well.
        /// </summary>
        public async Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(SqlServer sqlServer)
        {
            try
            {
                return await App.PriteZaServerProxy.Service.GetSqlServerTopMissingIndexes(sqlServer.DisplayName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Not an async method, so the exception is thrown at the moment of the call rather than
        /// stored in a returned task; it also bypasses the log-and-swallow pattern used elsewhere.
        /// </summary>
        public Task GetPgDbSchema(string connString, string dbName, string serverName)
        {
            throw new NotSupportedException();
        }
    }
}
