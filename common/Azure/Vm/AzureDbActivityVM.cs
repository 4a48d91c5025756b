/*
 * Backs the sessions view of one Azure database model. RefreshSessionsAsync has the model query
 * the database and then copies its four session lists into observable collections, and derives the
 * sessions that have no request. On demand it fetches one session's detail, or samples live
 * operator rows together with the statistics plan for a session. UpdateRequestNodeDetails then
 * merges each sample into LiveRequestNodes under a lock on that list, computing rates and progress
 * per operator. Every database method is virtual, opens its own connection, and logs failures
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The sessions view of an Azure database: the model's session lists copied for display, one
    /// session's detail and the live operator statistics of a running request. The direct
    /// implementations query the database; the service-mode subclass overrides them.
    /// </summary>
    public class AzureDbActivityVM : TreeViewItemVM
    {
        private string _liveSessionPlanString;
        private string _sampleTime;

        /// <summary>
        /// azureDbVm is dereferenced here, so it must not be null, unlike the locks and health
        /// check nodes, which accept null.
        /// </summary>
        public AzureDbActivityVM(AzureDbVM azureDbVm) : base(null, false)
        {
            ParentAzureDbVM = azureDbVm;
            AzureDb = azureDbVm.AzureDb;
        }

        public AzureDbVM ParentAzureDbVM { get; }
        public AzureDb AzureDb { get; }
        public string Name => AzureDb?.Name;
        /// <summary>
        /// This is set after every RefreshSessionsAsync, including one that failed.
        /// </summary>
        public bool HasEverRefreshed { get; set; }

        public AsyncObservableCollection<SessionRequest> SessionRequests { get; } = new AsyncObservableCollection<SessionRequest>();
        public AsyncObservableCollection<SessionRequest> Requests { get; } = new AsyncObservableCollection<SessionRequest>();
        public AsyncObservableCollection<SessionRequest> BlockedRequests { get; } = new AsyncObservableCollection<SessionRequest>();
        public AsyncObservableCollection<SessionRequest> BlockingRequests { get; } = new AsyncObservableCollection<SessionRequest>();
        /// <summary>
        /// This is not filled from the model; CopyDbSessionsToLocal rebuilds it each time.
        /// </summary>
        public AsyncObservableCollection<SessionRequest> SessionsNoRequests { get; } = new AsyncObservableCollection<SessionRequest>();

        public SessionDetail SessionDetail { get; set; }
        /// <summary>
        /// The list is also used as the lock object for merging samples, and holds operators across
        /// samples so that row changes can be measured.
        /// </summary>
        public List<LiveQueryNode> LiveRequestNodes { get; set; } = new List<LiveQueryNode>();
        /// <summary>
        /// This holds the latest raw sample; it is null before the first sample and while a new
        /// sample is being taken.
        /// </summary>
        public List<LiveQueryNode> NewLiveRequestNodes { get; set; }

        public string LiveSessionPlanString
        {
            get => _liveSessionPlanString;
            set
            {
                // Assigning an equal value raises no PropertyChanged, so the view is not redrawn
                // needlessly.
                if (_liveSessionPlanString == value) return;
                _liveSessionPlanString = value;
                OnPropertyChanged(nameof(LiveSessionPlanString));
            }
        }

        public string SampleTime
        {
            get => _sampleTime;
            set
            {
                if (_sampleTime == value) return;
                _sampleTime = value;
                OnPropertyChanged(nameof(SampleTime));
            }
        }

        /// <summary>
        /// This does not query anything; it stamps the local time as day, month and time, then
        /// shows what the model already holds.
        /// </summary>
        public virtual void RefreshData()
        {
            SampleTime = DateTime.Now.ToString("dd MMM HH:mm:ss");
            CopyDbSessionsToLocal();
        }

        /// <summary>Copies the model's session lists into the displayed collections.</summary>
        public virtual void CopyDbSessionsToLocal()
        {
            Helper.SyncRequestsListToCollection(AzureDb.SessionRequests, SessionRequests, true);
            Helper.SyncRequestsListToCollection(AzureDb.Requests, Requests, true);
            Helper.SyncRequestsListToCollection(AzureDb.BlockedRequests, BlockedRequests, true);
            Helper.SyncRequestsListToCollection(AzureDb.BlockingRequests, BlockingRequests, true);
            // The list is cleared and rebuilt from the copied collections. For example, sessions
            // 51, 52 and 53 with a request only on 52 give 51 and 53.
            SessionsNoRequests.Clear();
            foreach (var s in SessionRequests.Where(s => Requests.All(r => r.SessionId != s.SessionId)))
            {
                SessionsNoRequests.Add(s);
            }
        }

        public virtual async Task RefreshSessionsAsync()
        {
            try
            {
                // If the model's query throws, the copy is skipped, so the collections keep the
                // previous refresh.
                await AzureDb.RefreshSessionsAsync();
                CopyDbSessionsToLocal();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            HasEverRefreshed = true;
        }

        /// <summary>The text, plan, locks and waits of one session.</summary>
        public virtual async Task<SessionDetail> GetSessionDetailAsync(string spid, string planhandle)
        {
            try
            {
                // A spid that is not a number throws inside the try, is logged, and the previous
                // SessionDetail is returned.
                int sessionId = int.Parse(spid);
                using (var conn = new SqlConnection(AzureDb.ConnectionString))
                {
                    await conn.OpenAsync();
                    var detail = new SessionDetail { SessionId = sessionId };
                    detail.SqlText = await conn.ExecuteScalarAsync<string>(
                        "SELECT t.text FROM sys.dm_exec_connections c CROSS APPLY sys.dm_exec_sql_text(c.most_recent_sql_handle) t WHERE c.session_id = @sessionId",
                        new { sessionId }, commandTimeout: AzureDb.QueryTimeoutSeconds);
                    if (!string.IsNullOrEmpty(planhandle))
                    {
                        // This goes through the virtual GetQueryPlan on its own connection, so an
                        // override in a subclass applies; a failed plan read leaves QueryPlan
                        // null.
                        detail.QueryPlan = await GetQueryPlan(planhandle);
                    }
                    // LocksSql ends with its joins and has no WHERE, so a session filter can be
                    // appended directly.
                    detail.LocksList = (await conn.QueryAsync<SqlLock>(AzureDbLocksVM.LocksSql + " WHERE l.request_session_id = @sessionId",
                        new { sessionId }, commandTimeout: AzureDb.QueryTimeoutSeconds)).ToList();
                    detail.WaitsList = (await conn.QueryAsync<SessionWait>(
                        "SELECT wait_type AS WaitType, wait_time_ms AS WaitTimeMs, waiting_tasks_count AS WaitingTasksCount " +
                        "FROM sys.dm_exec_session_wait_stats WHERE session_id = @sessionId ORDER BY wait_time_ms DESC",
                        new { sessionId }, commandTimeout: AzureDb.QueryTimeoutSeconds)).ToList();
                    // The property is replaced only after every part succeeded; on any failure it
                    // keeps its earlier value, which is what gets returned.
                    SessionDetail = detail;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return SessionDetail;
        }

        /// <summary>
        /// Samples the operators of a running request (sys.dm_exec_query_profiles) and merges them
        /// into LiveRequestNodes; interval 0 uses the model's measured seconds between samples.
        /// </summary>
        public virtual async Task GetLiveSessionStatsAsync(int spid, int request, long interval = 0)
        {
            try
            {
                // This is cleared first, so a failed sample leaves null, and any later
                // UpdateRequestNodeDetails call then does nothing.
                NewLiveRequestNodes = null;
                using (var conn = new SqlConnection(AzureDb.ConnectionString))
                {
                    await conn.OpenAsync();
                    var args = new { spid, request };
                    NewLiveRequestNodes = (await conn.QueryAsync<LiveQueryNode>(@"
SELECT session_id AS SessionId, request_id AS RequestId, node_id AS NodeId, thread_id AS ThreadId,
       physical_operator_name AS PhysicalOperator, CONVERT(varchar(130), plan_handle, 1) AS PlanHandle,
       row_count AS [RowCount], estimate_row_count AS EstimateRowCount, close_time AS CloseTime
FROM sys.dm_exec_query_profiles
WHERE session_id = @spid AND request_id = @request", args, commandTimeout: AzureDb.QueryTimeoutSeconds)).ToList();
                    // The statistics plan is looked up by session alone; the request id plays no
                    // part.
                    LiveSessionPlanString = await conn.ExecuteScalarAsync<string>(
                        "SELECT CAST(query_plan AS nvarchar(max)) FROM sys.dm_exec_query_statistics_xml(@spid)",
                        new { spid }, commandTimeout: AzureDb.QueryTimeoutSeconds);
                }
                // An interval of 0 uses the model's measured sampling gap, raised to at least 1 so
                // the rate never divides by zero.
                UpdateRequestNodeDetails(interval == 0 ? (long)Math.Max(AzureDb.ActualSecondsBetweenSamples, 1) : interval);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// The handle is hex text with a 0x prefix, which CONVERT style 1 turns into varbinary.
        /// Null is returned on failure or when the plan is no longer cached.
        /// </summary>
        public virtual async Task<string> GetQueryPlan(string planhandle)
        {
            try
            {
                using (var conn = new SqlConnection(AzureDb.ConnectionString))
                {
                    await conn.OpenAsync();
                    return await conn.ExecuteScalarAsync<string>(
                        "SELECT CAST(query_plan AS nvarchar(max)) FROM sys.dm_exec_query_plan(CONVERT(varbinary(64), @planhandle, 1))",
                        new { planhandle }, commandTimeout: AzureDb.QueryTimeoutSeconds);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Merges NewLiveRequestNodes into LiveRequestNodes (same session, request, node and
        /// thread): rows done per second over the interval, progress against the estimate, and the
        /// deviation of finished operators; operators no longer running are removed.
        /// </summary>
        public void UpdateRequestNodeDetails(long intervalSecs)
        {
            // A failed or missing sample changes nothing, so the nodes from the last good sample
            // stay on show.
            if (NewLiveRequestNodes == null)
            {
                return;
            }
            if (intervalSecs < 1)
            {
                intervalSecs = 1;
            }
            lock (LiveRequestNodes)
            {
                foreach (var newNode in NewLiveRequestNodes)
                {
                    var existing = LiveRequestNodes.FirstOrDefault(x => SameNode(x, newNode));
                    if (existing == null)
                    {
                        LiveRequestNodes.Add(newNode);
                    }
                    else if (newNode.RowCount != existing.RowCount)
                    {
                        existing.RowChange = newNode.RowCount - existing.RowCount;
                        // For example, 5000 more rows over a 2 second interval gives 2500 rows per
                        // second.
                        existing.RowChangePerSecond = existing.RowChange / intervalSecs;
                        existing.RowCount = newNode.RowCount;
                        existing.CloseTime = newNode.CloseTime;
                        existing.Changed = true;
                    }
                }
                foreach (var node in LiveRequestNodes)
                {
                    // The float cast avoids integer division: 250 rows of an estimated 1000 gives
                    // 25. A zero estimate gives 0.
                    node.RowPcCompleteOfEstimate = node.EstimateRowCount > 0 ? (float)node.RowCount / node.EstimateRowCount * 100 : 0;
                    node.Completed = node.CloseTime > 0;
                    // Only finished operators with a real name get a deviation. For example, 1500
                    // rows against an estimate of 1000 is 150%, so the deviation is 50.
                    node.EstActDeviationPc = node.Completed && node.PhysicalOperator != "???"
                        ? Math.Abs(node.RowPcCompleteOfEstimate - 100)
                        : 0;
                    // Both NaN guards ensure the view never receives NaN.
                    if (float.IsNaN(node.RowPcCompleteOfEstimate)) node.RowPcCompleteOfEstimate = 0;
                    if (float.IsNaN(node.EstActDeviationPc)) node.EstActDeviationPc = 0;
                }
                // Operators missing from the new sample are dropped, so the list empties once the
                // request stops returning rows.
                LiveRequestNodes.RemoveAll(node => !NewLiveRequestNodes.Any(x => SameNode(x, node)));
            }
            // Debug.WriteLine is compiled only into debug builds.
            Debug.WriteLine("Azure live request nodes: " + LiveRequestNodes.Count);
        }

        /// <summary>
        /// Thread id is part of the key because a parallel plan reports one row per thread for the
        /// same node.
        /// </summary>
        private static bool SameNode(LiveQueryNode a, LiveQueryNode b)
        {
            return a.SessionId == b.SessionId && a.RequestId == b.RequestId && a.NodeId == b.NodeId && a.ThreadId == b.ThreadId;
        }
    }
}
