/*
 * Server-level activity view model. It holds observable copies of a server model's session,
 * request, blocking and blocked lists, plus live per-operator statistics for one running request.
 * Data comes from a remote service proxy when App reports a service connection, and otherwise
 * straight from the SqlServer model's SqlSessionActivity. ManualRefreshSessions reloads the server
 * lists, then CopySessionsToLocal posts a dispatcher action that copies each list through
 * CopyRequestsList and derives the sessions without requests. GetLiveSessionStats fetches a new
 * node sample into NewLiveRequestNodes, and UpdateRequestNodeDetails merges it into
 * LiveRequestNodes under a lock, computing row deltas, completion percentages and estimate
 * deviations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using quateRo;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using quateRo.Model.Sql;
using NLog;

namespace quateRo.ViewModel.Sql
{
    public class TreeNodeSize
    {
        public string Name { get; set; }
    }
    public partial class SqlServerActivityVM : TreeViewItemVM, IActivityVm
    {
        /// <summary>
        /// Keeps a second base ManualRefreshSessions from starting while one is still awaiting. It
        /// is cleared in that method's finally block; the SqlDbActivityVM override does not use it.
        /// </summary>
        private bool isRefreshingSessions = false;
        protected Logger logger;

        public List<string> TreeNodeSizeOptions { get; set; }

        private string selectedTreeNodeSizeOption;
        public string SelectedTreeNodeSizeOption
        {
            get { return selectedTreeNodeSizeOption; }
            set
            {
                if (selectedTreeNodeSizeOption == value)
                    return;
                selectedTreeNodeSizeOption = value;
                OnPropertyChanged("SelectedTreeNodeSizeOption");
            }
        }

        private bool includeMinidbaSessions;
        /// <summary>
        /// Changing the flag re-runs CopySessionsToLocal, so the internal-session filter is applied
        /// again on the next dispatcher pass without a new fetch.
        /// </summary>
        public bool IncludeMiniDbaSessions
        {
            get { return includeMinidbaSessions; }
            set
            {
                if (includeMinidbaSessions == value)
                    return;
                includeMinidbaSessions = value;
                CopySessionsToLocal();
                OnPropertyChanged("IncludeMinidbaSessions");
            }
        }
        

        public bool IsManualRefreshMode = false;
        public ObservableCollection<SessionRequest> SessionsNoRequests { get; set; }
        public ObservableCollection<SessionRequest> Requests { get; set; }
        public ObservableCollection<SessionRequest> BlockingRequests { get; set; }
        public ObservableCollection<SessionRequest> BlockedRequests { get; set; }
        public ObservableCollection<SessionRequest> SessionsCollection;
        /// <summary>
        /// Local target lists filled by CopySessionsToLocal. They are cleared and refilled on each
        /// copy, so any binding sees the latest filtered snapshot.
        /// </summary>
        public ObservableCollection<SessionRequest> SessionRequests;
        public ObservableCollection<SessionRequest> CurrentTreeMapSourceRequests;
        /// <summary>
        /// Set to true after every manual refresh attempt, whether or not it succeeded.
        /// </summary>
        public bool HasEverRefreshed = false;

        public SqlServerVMDt SqlServerVM { get; set; }
        public SqlServerDt SqlServer { get; set; }

        private string liveSessionPlanString;
        public string LiveSessionPlanString
        {
            get { return this.liveSessionPlanString; }
            set
            {
                if (liveSessionPlanString == value)
                    return;
                liveSessionPlanString = value;OnPropertyChanged("LiveSessionPlanString");
            }

        }
        public List<Connection> ListAllConnections { get; set; }
        public List<Connection> ListActiveConnections { get; set; }
        public List<Connection> ListBlockingConnections { get; set; }
        public List<Connection> ListBlockedConnections { get; set; }
        public SessionDetail SessionDetail { get; set; }
        /// <summary>
        /// LiveRequestNodes is the accumulated, merged node set. NewLiveRequestNodes is the most
        /// recent raw sample. Nodes are matched across samples by SessionId, RequestId, NodeId and
        /// ThreadId together.
        /// </summary>
        public List<LiveQueryNode> LiveRequestNodes { get; set; }
        public List<LiveQueryNode> NewLiveRequestNodes { get; set; }
        protected string _controlTitle;
        public string ControlTitle
        {
            get { return _controlTitle; }
        }
        /// <summary>
        /// Only detaches the server refresh handler; the lists are left as they are.
        /// </summary>
        public override void Dispose()
        {
            this.SqlServerVM.DataRefreshed -= SqlServerDataRefreshed;
        }

        /// <summary>
        /// Merges the latest sample into the accumulated nodes and recomputes each node's derived
        /// figures. Returns at once when no sample has been fetched. For a matched node whose row
        /// count moved, the change and per-second rate are stored. For example, 1000 rows before,
        /// 1500 now and intervalSecs 5 give RowChange 500 and RowChangePerSecond 100.
        /// </summary>
        public void UpdateRequestNodeDetails(long intervalSecs)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            System.Diagnostics.Debug.WriteLine("Starting UpdateRequestNodeDetails()...");
            
            if (NewLiveRequestNodes == null)
                return;

            try
            {
                // GetLiveSessionStats takes the same lock while fetching the local sample, so a
                // merge and a local fetch do not overlap.
                lock (LiveRequestNodes)
                {
                    foreach (LiveQueryNode newNode in NewLiveRequestNodes)
                    {
                        LiveQueryNode cloned = LiveRequestNodes.FirstOrDefault(x =>
                            x.SessionId == newNode.SessionId
                            && x.RequestId == newNode.RequestId
                            && x.NodeId == newNode.NodeId
                            && x.ThreadId == newNode.ThreadId);

                        if (cloned != null)
                        {
                            // Changed is only ever set to true here. A node whose count stays the
                            // same keeps whatever Changed value it had.
                            if (newNode.RowCount != cloned.RowCount)
                            {
                                cloned.RowChange = newNode.RowCount - cloned.RowCount;
                                cloned.RowChangePerSecond = cloned.RowChange / intervalSecs;
                                cloned.RowCount = newNode.RowCount;
                                cloned.Changed = true;

                            }
                        }
                        else
                        {
                            // A node seen for the first time is added as sampled, so it carries no
                            // row delta until the next sample.
                            LiveRequestNodes.Add(newNode);
                        }
                    }


                    System.Diagnostics.Debug.WriteLine("UpdateRequestNodeDetails 1 in " + sw.ElapsedMilliseconds);
                    // Pauses 50 ms while still holding the lock, so any other code waiting on
                    // LiveRequestNodes waits at least that long.
                    Thread.Sleep(50);

                    var removeList = new List<LiveQueryNode>();

                    try
                    {
                        foreach (LiveQueryNode node in LiveRequestNodes)
                        {
                            if (node.EstimateRowCount > 0)
                            {
                                // Percentage of estimated rows produced, for example 250 of 1000
                                // estimated rows gives 25.
                                node.RowPcCompleteOfEstimate = (float)((float)node.RowCount / (float)node.EstimateRowCount * 100);
                            }
                            else
                            {
                                node.RowPcCompleteOfEstimate = 0;
                            }
                            // A positive CloseTime marks the operator as finished. Only finished
                            // operators with a known physical operator get a deviation.
                            if (node.CloseTime > 0)
                            {
                                node.Completed = true;

                                if (node.PhysicalOperator != "???")
                                {
                                    // Absolute distance from 100 percent: 25 gives 75, and 150
                                    // gives 50.
                                    node.EstActDeviationPc = node.RowPcCompleteOfEstimate - 100;
                                    if (node.EstActDeviationPc < 0)
                                        node.EstActDeviationPc = node.EstActDeviationPc * -1;
                                }
                            }
                            else
                            {
                                node.Completed = false;
                                node.EstActDeviationPc = 0;
                            }
                            // Replaces NaN with 0 so NaN values never reach the bound node data.
                            if (float.IsNaN(node.EstActDeviationPc))
                                node.EstActDeviationPc = 0;

                            if (float.IsNaN(node.RowPcCompleteOfEstimate))
                                node.RowPcCompleteOfEstimate = 0;

                            // Nodes absent from the new sample are collected here. They are
                            // removed after the loop, because removing them while enumerating
                            // LiveRequestNodes would throw.
                            LiveQueryNode found = NewLiveRequestNodes.FirstOrDefault(x =>
                                x.SessionId == node.SessionId
                                && x.RequestId == node.RequestId
                                && x.NodeId == node.NodeId
                                && x.ThreadId == node.ThreadId);
                            if (found == null)
                            {
                                removeList.Add(node);
                            }
                        }

                        System.Diagnostics.Debug.WriteLine("UpdateRequestNodeDetails 2 in " + sw.ElapsedMilliseconds);
                        foreach (var nodeToRemove in removeList)
                        {
                            // The node's XML reference is dropped before the node leaves the list.
                            nodeToRemove.NodeXmlIncChildren = null;
                            LiveRequestNodes.Remove(nodeToRemove);
                        }
                    }
                    catch (Exception exc)
                    {
                        // Errors in the recompute and removal pass are logged. Errors outside it
                        // reach the outer catch, which only writes to debug output.
                        logger.Error(exc);
                    }
                    removeList.Clear();
                    removeList = null;
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Debug.WriteLine(exc);                
            }

            System.Diagnostics.Debug.WriteLine("UpdateRequestNodeDetails finished in " + sw.ElapsedMilliseconds);
        }
        /// <summary>
        /// Reloads the server's session lists, then refreshes the local copies. Errors are logged
        /// and not rethrown.
        /// </summary>
        public virtual async Task ManualRefreshSessions()
        {
            if (isRefreshingSessions)
            {
                return;
            }

            isRefreshingSessions = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // The service call runs on a pool thread. Its errors are caught inside the
                    // task, so the code after it still copies whatever the server lists currently
                    // hold.
                    await Task.Run(async () =>
                    {
                        try
                        {
                            logger.Trace("Calling service GetRefreshedSessions");
                            var result =
                                await App.PriteZaServerProxy.Service.GetRefreshedSessions(this.SqlServer.Name);
                            logger.Trace("Got service GetRefreshedSessions");
                            if (result != null)
                            {
                                // Same lock object as CopyRequestsList, so a pending copy waits
                                // for the list to be fully refilled.
                                lock (SqlServer.SessionRequests)
                                {
                                    SqlServer.SessionRequests.Clear();
                                    foreach (var sessionRequest in result)
                                    {
                                        SqlServer.SessionRequests.Add(sessionRequest);
                                    }
                                }

                                SqlServer.BuildRequestsFromMainList();
                            }
                        }
                        catch (Exception exc)
                        {
                            logger.Error(exc);
                        }
                    });
                }
                else
                {
                    await SqlServer.RefreshSessions();
                }

                // Only posts the copy to the dispatcher. The local lists may still hold the
                // previous snapshot when this method completes.
                CopySessionsToLocal();
            }
            catch (Exception exc)
            {
                logger.Error(exc);
            }
            finally
            {
                // Always cleared, even after an exception, so later refreshes are not blocked.
                isRefreshingSessions = false;
            }

            HasEverRefreshed = true;
        }

        
        /// <summary>
        /// Fills target from source; a session without a request (null Command, Query and
        /// Program may be null too) is kept. Rows whose whole Query or Program text equals
        /// MINIDBA, MINI DBA or WFS, ignoring case, are skipped unless IncludeMiniDbaSessions is
        /// on. This is an exact match, not a substring test. Target is cleared before the lock on
        /// source is taken.
        /// </summary>
        protected void CopyRequestsList(IList<SessionRequest> source, IList<SessionRequest> target)
        {
            var internalStatements = new List<string>();
            internalStatements.Add("MINIDBA");
            internalStatements.Add("MINI DBA");
            internalStatements.Add("WFS");

            target.Clear();
            lock (source)
            {
                foreach (var sessionRequest in source)
                {

                    // && binds tighter than ||, so a row is added when neither its Query nor its
                    // Program text matches, or whenever IncludeMiniDbaSessions is on. For example,
                    // Program "minidba" upper-cases to "MINIDBA" and is skipped while the flag is
                    // off.
                    if (!internalStatements.Contains((sessionRequest.Query ?? "").ToUpper())
                        && !internalStatements.Contains((sessionRequest.Program ?? "").ToUpper())
                        || this.IncludeMiniDbaSessions
                        )
                    {
                        target.Add(sessionRequest);
                    }

                }
            }
        }
        /// <summary>
        /// Posts to the dispatcher of the calling thread and returns before any list changes. The
        /// four copies and the sessions-without-requests pass then run in order on that dispatcher.
        /// </summary>
        public void CopySessionsToLocal()
        {
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                CopyRequestsList(SqlServer.SessionRequests, SessionRequests);
                CopyRequestsList(SqlServer.Requests, Requests);
                CopyRequestsList(SqlServer.BlockedRequests, BlockedRequests);
                CopyRequestsList(SqlServer.BlockingRequests, BlockingRequests);

                // Built from the already filtered SessionRequests, so internal sessions excluded
                // there are excluded here too.
                SessionsNoRequests.Clear();
                foreach (var sessionRequest in SessionRequests)
                {
                    if (Requests.FirstOrDefault(x =>
                            x.SessionId == sessionRequest.SessionId) != null)
                        continue;

                    SessionsNoRequests.Add(sessionRequest);
                }

            }));
        }

        /// <summary>
        /// Stores the result in SessionDetail rather than returning it, so callers read that
        /// property after awaiting. The local branch runs synchronously on the calling thread. On
        /// an error SessionDetail keeps its previous value.
        /// </summary>
        public async Task GetSessionDetail(string spid, string planhandle)
        {
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    await Task.Run(async () =>
                    {
                        logger.Trace("Calling service GetSessionDetail");
                        var result =
                            await App.PriteZaServerProxy.Service.GetSessionDetail(
                                this.SqlServer.Name, spid, planhandle);
                        SessionDetail = result;
                        logger.Trace("Got service GetSessionDetail");

                    });
                }
                else
                {
                    this.SessionDetail = this.SqlServer.SqlSessionActivity.GetSessionDetail(spid, planhandle);
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc);
            }
        }

        /// <summary>
        /// Returns the plan text from the service or the local model. Returns null when either path
        /// throws.
        /// </summary>
        public async Task<string> GetQueryPlan(string planhandle)
        {
            try
            {
                if (App.IsConnectedToPriteZaService)
                {


                    var result = await Task.Run(async () =>
                   {
                        logger.Trace("Calling service GetExePlan");
                        string planString =
                           await App.PriteZaServerProxy.Service.GetExePlan(this.SqlServer.Name, planhandle);
                        logger.Trace("Got service GetExePlan");
                       return planString;
                   });
                    return result;
                }

                var planString = await this.SqlServer.SqlSessionActivity.GetQueryPlan(planhandle);
                return planString;
            }
            catch (Exception exc)
            {
                logger.Error(exc);
            }
            return null;

        }

        /// <summary>
        /// Drops the previous plan and the nodes of any other session or request first, so only
        /// the same request's nodes are merged with the new sample. In service mode only the
        /// nodes are fetched, and LiveSessionPlanString stays null.
        /// </summary>
        public async Task GetLiveSessionStats(int spid, int request, long interval = 0)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                NewLiveRequestNodes = null;
                LiveSessionPlanString = null;
                // Keeps only nodes of the requested session and request, so row deltas are
                // computed only against earlier samples of the same request.
                LiveRequestNodes.RemoveAll(x => x.SessionId != spid || x.RequestId != request);
                if (App.IsConnectedToPriteZaService)
                {
                    await Task.Run(async () =>
                    {
                        logger.Trace("Calling service GetLiveSessionStats");
                        var result = await App.PriteZaServerProxy.Service.GetLiveSessionStats(this.SqlServer.Name, spid, request);
                        NewLiveRequestNodes = result;
                        logger.Trace("Calling service GetLiveSessionStats");
                    });
                }
                else
                {
                        lock (LiveRequestNodes)
                        {
                            NewLiveRequestNodes = this.SqlServer.SqlSessionActivity.GetLiveSessionStats(spid, request);
                            System.Diagnostics.Debug.WriteLine("GetLiveSessionStats.NewLiveRequestNodes finished @" + sw.ElapsedMilliseconds + ", Mem: " + Helper.GetCurrentMb() + " Mb");
                        }

                        LiveSessionPlanString = this.SqlServer.SqlSessionActivity.GetLiveSessionPlan(spid, request);
                        System.Diagnostics.Debug.WriteLine("GetLiveSessionStats.LiveSessionPlanString finished @" + sw.ElapsedMilliseconds + ", Mem: " + Helper.GetCurrentMb() + " Mb");
                    }

                // An interval of 0 falls back to the server's actual sample spacing, so the
                // per-second rates match the real gap between samples.
                if (interval == 0)
                {
                    this.UpdateRequestNodeDetails(this.SqlServer.ActualSecondsBetweenSamples);
                }
                else
                {
                    this.UpdateRequestNodeDetails(interval);
                }
                System.Diagnostics.Debug.WriteLine("GetLiveSessionStats.UpdateRequestNodeDetails finished @" + sw.ElapsedMilliseconds + ", Mem: " + Helper.GetCurrentMb() + " Mb");
            }
            catch (Exception exc)
            {
                logger.Error(exc);
            }


            System.Diagnostics.Debug.WriteLine("GetLiveSessionStats finished @" + sw.ElapsedMilliseconds + ", Mem: " + Helper.GetCurrentMb() + " Mb");
        }

        /// <summary>
        /// An async void event handler that acts only while the item is selected. In service mode
        /// it sets the full-query-text flags on the service and copies the current server lists
        /// without fetching. Otherwise it updates the title and sample time and runs a full manual
        /// refresh.
        /// </summary>
        protected async virtual void SqlServerDataRefreshed(object sender, EventArgs e)
        {
            if (!IsSelected)
                return;

            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.Service.SetFlagIncludeQueryFullQueryText(this.SqlServer.Name, true, InstanceType.SqlServer);
                if (this.SqlServer.IncludeQueryFullQueryText)
                    App.PriteZaServerProxy.Service.SetServerFullTextRequest(this.Name, true);
                

                CopySessionsToLocal();
            }
            else
            {
                //get the latest actvity from db
                _controlTitle = SqlServerVM.ServerModel.DisplayName;
                SampleTime = System.DateTime.Now.ToString("dd MMM HH:mm:ss");
                await ManualRefreshSessions();
            }
        }
        public string Name
        {
            get
            {
                return this.SqlServer.Name;
            }
        }
        
        protected string _sampleTime;
        /// <summary>
        /// Raises change notification on every set, even when the value is the same.
        /// </summary>
        public string SampleTime
        {
            get
            {
                return this._sampleTime;
            }
            set
            {
                _sampleTime = value;
                OnPropertyChanged("SampleTime");
            }
        }
    }
}
