/*
 * Keeps one client-side Azure SQL database model in step with status pushes from the monitoring
 * service. OnRefreshServiceData drops any response meant for another database or server. For a
 * matching response it marks this database and its parent server connected, then hands the
 * response to RefreshServiceData. That method works under a lock and copies permissions, settings,
 * waits, alerts, sessions and parsed counters into the inherited properties. It then calls
 * AddValuesToLists, and its finally block raises the data-refreshed event. Dispose detaches both
 * service handlers and then releases the held alerts and response.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using NLog;
using Wait = priteZaCommon.Model.Sql.Wait;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace quateRo.Model.Azure
{
    /// <summary>
    /// Client-side subclass of the shared database model: the properties it fills, the list helpers
    /// it calls and the refreshed event it raises come from the base class.
    /// </summary>
    public class AzureDb: priteZaCommon.Model.Azure.AzureDb
    {
        
        /// <summary>
        /// True only while RefreshServiceData is copying a response into this object. It is reset
        /// in that method's finally block, so an exception during the copy does not leave it set.
        /// </summary>
        public bool UpdatingFromServerSuspendReUpdating;

        /// <summary>
        /// Overwritten from every applied response, so a local change lasts only until the next
        /// push.
        /// </summary>
        public bool IsStoppedByUser { get; set; }

     
        /// <summary>
        /// Makes RefreshServiceData apply responses one after another. Two responses arriving on
        /// different threads therefore never interleave their property updates.
        /// </summary>
        readonly object _refreshServiceDataLock = new object();


        public AzureDb(string uniquename, AzureServer parentAzureServer)
            : base(uniquename,  parentAzureServer, false)
        {
            System.Diagnostics.Debug.WriteLine("creating azdm");
        }

        /// <summary>
        /// Entry point for service pushes. The database name and server name check discards
        /// responses addressed to other databases. A disposed instance ignores late pushes.
        /// ServerResponse is stored before the refresh because RefreshServiceData reads the counter
        /// dictionary from that field.
        /// </summary>
        public override void OnRefreshServiceData(AzureDbStatusResponse response)
        {
            if (IsDisposed) return;
            if (response.DbName == Name && response.ServerName == ServerName)
            {
                ServerResponse = response;
                IsConnected = true;
                ParentAzureServer.IsConnected = true;
                RefreshServiceData(ServerResponse);

            }
        }


        /// <summary>
        /// Applies one response in this order: permissions, waits, alerts and settings, sessions,
        /// counters, then AddValuesToLists. Any exception is logged and skips the remaining steps,
        /// but the finally block still raises the refreshed event and clears the update flag. A
        /// null response also leaves through finally, so listeners are notified even when nothing
        /// was copied.
        /// </summary>
        protected void RefreshServiceData(AzureDbStatusResponse response)
        {
            lock (_refreshServiceDataLock)
            {
                try
                {
                    if (response == null)
                    {
                        Debug.WriteLine("Az Db response is crappy");
                        return;
                    }


                    var dodgyname = response.ServerName + "_" + response.DbName;
                    dodgyname = dodgyname.Replace('\\', '_');
                    DataContractSerializer ser = new DataContractSerializer(response.GetType());
                    using (MemoryStream serStream = new MemoryStream())
                    {
                        ser.WriteObject(serStream, response);
                    }

                    // Captured before any property changes and passed to AddValuesToLists at the
                    // end. That call therefore receives the time processing began, not the time it
                    // finished.
                    DateTime methodStart = DateTime.Now;
                    UpdatingFromServerSuspendReUpdating = true;

                   
                    HasViewDatabaseState = response.HasViewDatabaseState;
                    HasViewDefinition = response.HasViewDefinition;
                    HasAlterEventSession = response.HasAlterEventSession;
                    HasKillDatabaseConnection = response.HasKillDatabaseConnection;
                    ParentAzureServer.HasViewServerPerformanceState = response.HasViewServerPerformanceState;

                    
                    // Invariant culture makes every counter string parse with '.' as the decimal
                    // point. For example, "12.5" reads as 12.5 whatever the user's regional
                    // settings are.
                    CultureInfo ci = CultureInfo.InvariantCulture;

                    // Total waits are replaced outright each time. Only the current waits are
                    // merged into the running totals below.
                    ListTotalWaits = response.Waits;
                    // When a response carries no current waits, the previous current list stays
                    // and nothing is added to the accumulating totals.
                    if (response.CurrentWaits != null)
                    {
                        ListCurrentWaits = response.CurrentWaits;

                        // Adds each current wait into the running total for its type. For example,
                        // an accumulated 100 plus a current 40 of the same type becomes 140, and a
                        // type not yet seen gets a new entry. A fresh object is added rather than
                        // cw itself, so later sums never alter the entry held in ListCurrentWaits.
                        foreach (WaitChange cw in ListCurrentWaits)
                        {
                            WaitChange aw = ListAccumulatingWaits.FirstOrDefault(x => x.WaitType == cw.WaitType);
                            if (aw != null)
                            {
                                long totw = aw.WaitTime + cw.WaitTime;
                                aw.WaitTime = totw;
                            }
                            else
                                ListAccumulatingWaits.Add(new WaitChange { WaitType = cw.WaitType, WaitTime = cw.WaitTime });
                        }
                    }
                    
                    CurrentlyDisplayedAlerts = response.CurrentAlerts;

                    ExecuteEveryMinuteQueries = response.ExecuteEveryMinuteQueries;
                    RefreshIntervalSecs = response.RefreshInterval;
                    IsStoppedByUser = response.IsStoppedByUser;
                    this.ServiceObjective = response.ServiceObjective;
                    DisplayName = response.DisplayName;
                    if (string.IsNullOrEmpty(response.DisplayName))
                    {
                        Debug.WriteLine("no displayname!");
                    }
                    IsConnected = response.IsConnected;
                    this.AccessLevel = response.AccessLevel;
                    HasKillDatabaseConnection = response.HasKillDatabaseConnection;
                    ServiceTier = response.ServiceTier;
                    this.DtuLimit = response.DtuLimit;
                    this.CoreCount = response.CoreCount;
                    ElasticPoolName = response.ElasticPoolName;
                    this.AzureAllocatedStorageMb = response.AzureAllocatedStorageMb;
                    this.AzureStorageMb = response.AzureStorageMb;

                    PropStateDesc = response.PropStateDesc;
                    this.LogFilesUsedSizeKb = response.LogFilesUsedSizeKb;
                    this.Collation = response.Collation;
                    this.CompatibilityLevel = response.CompatibilityLevel;
                    this.ReadOnly = response.ReadOnly;
                    this.LogReuseWait = response.LogReuseWait;
                    this.SnapshotIsolation = response.SnapshotIsolation;

                    this.AutoCreateStats = response.AutoCreateStats;
                    this.AutoUpdateStats = response.AutoUpdateStats;
                    this.AutoUpdateStatsAsync = response.AutoUpdateStatsAsync;

                    this.AnsiNullDefault = response.AnsiNullDefault;
                    this.AnsiNulls = response.AnsiNulls;
                    this.AnsiPadding = response.AnsiPadding;
                    this.AnsiWarnings = response.AnsiWarnings;
                    this.ArithAbort = response.ArithAbort;
                    this.ConcatNullYieldsNull = response.ConcatNullYieldsNull;
                    this.NumericRoundAbort = response.NumericRoundAbort;
                    this.QuotedIdentifier = response.QuotedIdentifier;

                    this.FulltextEnabled = response.FulltextEnabled;
                    this.Published = response.Published;
                    this.Subscribed = response.Subscribed;
                    this.MergePublished = response.MergePublished;
                    this.Distributor = response.Distributor;
                    this.SyncWithBackup = response.SyncWithBackup;
                    this.BrokerEnabled = response.BrokerEnabled;
                    // Read from the ServerResponse field, not from the response argument. When
                    // called through OnRefreshServiceData, the two are the same object.
                    var pointInTimeCounters = ServerResponse.PointInTimeCountersDictionary;

                    // Starts as the configured interval. Once a previous refresh time exists, it
                    // becomes the seconds actually elapsed, rounded and kept at least 1. For
                    // example, 4.6 s gives 5, and 0.3 s rounds to 0 and is raised to 1.
                    int refreshInterval = RefreshIntervalSecs;
                    if (LastTimeRefreshed != DateTime.MinValue)
                    {
                        // just in case a counter is reset to 0 somehow, say the service was off for a while
                        refreshInterval = int.Parse(Math.Round((DateTime.Now - LastTimeRefreshed).TotalSeconds).ToString());
                        if (refreshInterval < 1) refreshInterval = 1;
                    }
                    // The list is emptied first so that sessions gone since the last push
                    // disappear. A non-empty full session list is used as is. Otherwise
                    // BasicRequests are converted, carrying only session, request, blocking
                    // session, database and status. If neither has entries, the list stays empty
                    // and AllSessionsCount keeps its previous value.
                    SessionRequests.Clear();
                    if (response.SessionRequests.Count > 0)
                    {
                        this.AllSessionsCount = response.SessionRequests.Count;

                        foreach (SessionRequest s in response.SessionRequests)
                        {
                            SessionRequests.Add(s);
                        }
                    }
                    else if (response.BasicRequests != null)
                    {
                        this.AllSessionsCount = response.BasicRequests.Count;
                      
                        foreach (BasicRequest s in response.BasicRequests)
                        {
                            SessionRequest sr = new SessionRequest();
                            sr.SessionId = s.SId;
                            sr.RequestId = s.RId;
                            sr.BlockingSpid = s.BlId;
                            sr.DbName = s.Db;
                            sr.Status = s.St;
                            SessionRequests.Add(sr);
                        }
                    }
                    // Runs after the session list is rebuilt, so it works from this response's
                    // sessions.
                    BuildRequestsFromMainList();

                    NewDeadlocks = response.NewDeadlocks;

                  
                    // Runs only when the dictionary exists and has entries, because the
                    // null-conditional gives null for a missing dictionary and that compares as
                    // false. Every key is looked up directly. One absent key or unparseable value
                    // throws into the catch, leaving the later counters and AddValuesToLists
                    // unapplied for this push.
                    if (pointInTimeCounters?.Count > 0)
                    {
                        
                        // Server latency is written to the parent server object, not to this
                        // database.
                        ParentAzureServer.ServerLatencyMs = double.Parse(pointInTimeCounters["ServerLatencyMs"], ci);

                        TotalReads = double.Parse(pointInTimeCounters["TotalReads"], ci);
                        TotalWrites = double.Parse(pointInTimeCounters["TotalWrites"], ci);
                        BatchRequestsSec = double.Parse(pointInTimeCounters["BatchRequestsSec"], ci);
                        BufferPageLookupsSec = double.Parse(pointInTimeCounters["BufferPageLookupsSec"], ci);
                        BufferLazyWritesSec = double.Parse(pointInTimeCounters["BufferLazyWritesSec"], ci);
                        BufferReadaheadPagesSec = double.Parse(pointInTimeCounters["BufferReadaheadPagesSec"], ci);
                        SQLCompilationsSec = double.Parse(pointInTimeCounters["SQLCompilationsSec"], ci);
                        SQLReCompilationsSec = double.Parse(pointInTimeCounters["SQLReCompilationsSec"], ci);
                        BulkCopyThroughputSec = double.Parse(pointInTimeCounters["BulkCopyThroughputSec"], ci);
                        BackupRestoreThroughputSec = double.Parse(pointInTimeCounters["BackupRestoreThroughputSec"], ci);
                        BufferPagePhysicalReadsSec = double.Parse(pointInTimeCounters["BufferPagePhysicalReadsSec"], ci);
                        BufferPagePhysicalWritesSec = double.Parse(pointInTimeCounters["BufferPagesPhysicalWritesSec"], ci);
                        WriteTransactionsSec = double.Parse(pointInTimeCounters["WriteTransactionsSec"], ci);

                        BufferFreePages = double.Parse(pointInTimeCounters["BufferFreePages"], ci);
                        BufferTotalPages = double.Parse(pointInTimeCounters["BufferTotalPages"], ci);
                        BufferTargetPages = double.Parse(pointInTimeCounters["BufferTargetPages"], ci);
                        BufferDatabasePages = double.Parse(pointInTimeCounters["BufferDatabasePages"], ci);
                        BufferStolenPages = double.Parse(pointInTimeCounters["BufferStolenPages"], ci);
                        BufferReservedPages = double.Parse(pointInTimeCounters["BufferReservedPages"], ci);

                        PlanCachePages = double.Parse(pointInTimeCounters["PlanCachePages"], ci);
                        PlanCacheObjectsInUse = double.Parse(pointInTimeCounters["PlanCacheObjectsInUse"], ci);
                        // A few counters are parsed as float rather than double. Under the
                        // invariant culture, both accept the same text.
                        DataFilesSizeKb = float.Parse(pointInTimeCounters["DataFilesSizeKb"], ci);
                        LogFilesSizeKb = double.Parse(pointInTimeCounters["LogFilesSizeKb"], ci);
                        LogFilesUsedSizeKb = double.Parse(pointInTimeCounters["LogFilesUsedSizeKb"], ci);
                        PercentLogUsed = double.Parse(pointInTimeCounters["PercentLogUsed"], ci);
                        ActiveTransactions = double.Parse(pointInTimeCounters["ActiveTransactions"], ci);
                        TransactionsSec = double.Parse(pointInTimeCounters["TransactionsSec"], ci);
                        LogCacheReadsSec = double.Parse(pointInTimeCounters["LogCacheReadsSec"], ci);
                        BulkCopyRowsSec = double.Parse(pointInTimeCounters["BulkCopyRowsSec"], ci);
                        LogFlushesSec = double.Parse(pointInTimeCounters["LogFlushesSec"], ci);
                        LogBytesFlushedSec = double.Parse(pointInTimeCounters["LogBytesFlushedSec"], ci);
                        LogFlushWaitsSec = double.Parse(pointInTimeCounters["LogFlushWaitsSec"], ci);
                        LogFlushWaitTime = double.Parse(pointInTimeCounters["LogFlushWaitTime"], ci);
                        LogTruncations = double.Parse(pointInTimeCounters["LogTruncations"], ci);
                        LogGrowths = double.Parse(pointInTimeCounters["LogGrowths"], ci);
                        LogShrinks = double.Parse(pointInTimeCounters["LogShrinks"], ci);

                        ConnectionMemoryKB = double.Parse(pointInTimeCounters["ConnectionMemoryKB"], ci);
                        GrantedWorkspaceMemoryKB = double.Parse(pointInTimeCounters["GrantedWorkspaceMemoryKB"], ci);
                        LockMemoryKB = double.Parse(pointInTimeCounters["LockMemoryKB"], ci);
                        MaximumWorkspaceMemoryKB = double.Parse(pointInTimeCounters["MaximumWorkspaceMemoryKB"], ci);
                        OptimizerMemoryKB = double.Parse(pointInTimeCounters["OptimizerMemoryKB"], ci);
                        SQLCacheMemoryKB = double.Parse(pointInTimeCounters["SQLCacheMemoryKB"], ci);
                        InstanceTargetKB = double.Parse(pointInTimeCounters["InstanceTargetKB"], ci);
                        InstanceTotalKB = double.Parse(pointInTimeCounters["InstanceTotalKB"], ci);
                        Transactions = double.Parse(pointInTimeCounters["Transactions"], ci);

                        TotalCpuMs = float.Parse(pointInTimeCounters["TotalCpuMs"], ci);

                        TotalPacketsSent = float.Parse(pointInTimeCounters["TotalPacketsSent"], ci);
                        TotalPacketsReceived = float.Parse(pointInTimeCounters["TotalPacketsReceived"], ci);
                        TotalPacketErrors = float.Parse(pointInTimeCounters["TotalPacketErrors"], ci);
                        FreeListStallsSec = double.Parse(pointInTimeCounters["FreeListStallsSec"], ci);

                        MemoryGrantsPending = double.Parse(pointInTimeCounters["MemoryGrantsPending"], ci);
                        MemoryGrantsOutstanding = double.Parse(pointInTimeCounters["MemoryGrantsOutstanding"], ci);
                        // These two entries are text and are stored without parsing.
                        SystemMemoryStateDesc = pointInTimeCounters["SystemMemoryStateDesc"];
                        SystemMemoryStateDescShort = pointInTimeCounters["SystemMemoryStateDescShort"];

                        DbAvgCpuPc = double.Parse(pointInTimeCounters["DbAvgCpuPc"], ci);
                        DbAvgDataIoPc = double.Parse(pointInTimeCounters["DbAvgDataIoPc"], ci);
                        DbAvgLogIoPc = double.Parse(pointInTimeCounters["DbAvgLogIoPc"], ci);
                        DbAvgMemoryPc = double.Parse(pointInTimeCounters["DbAvgMemoryPc"], ci);
                        DbMaxSessionsPc = double.Parse(pointInTimeCounters["DbMaxSessionsPc"], ci);
                        DbMaxRequestsPc = double.Parse(pointInTimeCounters["DbMaxRequestsPc"], ci);

                        BufferHitRatio = double.Parse(pointInTimeCounters["BufferHitRatio"], ci);
                        PlanHitRatio = double.Parse(pointInTimeCounters["PlanHitRatio"], ci);
                        PageLifeExpectancy = double.Parse(pointInTimeCounters["PageLifeExpectancy"], ci);
                        WaitMs = double.Parse(pointInTimeCounters["WaitMs"], ci);
                        IndexSeeks = double.Parse(pointInTimeCounters["IndexSeeks"], ci);
                        IndexScans = double.Parse(pointInTimeCounters["IndexScans"], ci);
                        IndexUpdates = double.Parse(pointInTimeCounters["IndexUpdates"], ci);
                        IndexLookups = double.Parse(pointInTimeCounters["IndexLookups"], ci);

                        TempDbUsedMb = double.Parse(pointInTimeCounters["TempDbUsedMb"], ci);
                        TempDbSizeMb = double.Parse(pointInTimeCounters["TempDbSizeMb"], ci);
                        TempDbLogFilesUsedMb = double.Parse(pointInTimeCounters["TempDbLogFilesUsedMb"], ci);
                        TempDbLogFilesSizeMb = double.Parse(pointInTimeCounters["TempDbLogFilesSizeMb"], ci);

                        // Parsed as an integer, so a fractional string such as "2.0" throws a
                        // FormatException here and is caught below.
                        CurrentDeadlockCount = int.Parse(pointInTimeCounters["CurrentDeadlockCount"], ci);

                    }

                    // Reached only when every step above succeeded. It receives the start time
                    // captured earlier.
                    AddValuesToLists(methodStart);

                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so a bad response does not propagate
                    // back to the push handler.
                    _logger.Error(ex, "RefreshServiceData ex for " + response.Name);
                }
                finally
                {
                    // Runs on every exit path, including the null-response return and exceptions,
                    // so each call ends with one refreshed notification.
                    OnDataRefreshed(new EventArgs());
                    UpdatingFromServerSuspendReUpdating = false;
                }
            }
        }

        /// <summary>
        /// Removal uses new delegates built from the same target and method, which C# delegate
        /// removal matches, so the handlers this instance registered are detached. Errors while
        /// detaching are swallowed so the local cleanup below still runs.
        /// </summary>
        public void Dispose()
        {
            base.Dispose();
            if (App.IsConnectedToPriteZaService)
            {
                try
                {
                    App.PriteZaServerProxy.AzureDbRefreshed -=
                        new WcfProxy<IWcfService>.AzureDbStatusResponseHandler(OnRefreshServiceData);
                    if (ExEvents != null)
                        App.PriteZaServerProxy.ExEventRaised -= new WcfProxy<IWcfService>.ExEventRaisedHandler(ExEvents.OnExEventReceived);
                }
                catch
                {
                }
            }
            this.CurrentlyDisplayedAlerts.Clear();
            this.CurrentlyDisplayedAlerts = null;
            ServerResponse = null;
        }
    }
}
