/*
 * Keeps a SQL Server monitoring model in step with status snapshots pushed by the monitoring
 * service, in place of the base class's own polling, which RefreshSqlData turns off while a
 * service connection exists. OnRefreshServiceData accepts only SqlServerStatusResponse objects
 * whose Name matches this server, stores the latest one in ServerResponse and runs
 * RefreshServiceData on a thread-pool task. RefreshServiceData is serialized by a private lock. It
 * copies scalar properties, rebuilds DataTables and lists, and derives per-second file I/O rates
 * and wait-time deltas by comparing with values kept from the previous snapshot. It then refreshes
 * child databases and raises OnDataRefreshed. InjectServerProperties sets permission flags from a
 * dictionary, and Dispose detaches from the service proxy's events.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using File = priteZaCommon.DTO.Sql.File;

namespace quateRo.Model.Sql
{
    public partial class SqlServerDt : priteZaCommon.Model.Sql.SqlServer
    {
        public DateTime ModelCreatedTime;
        /// <summary>
        /// Set true at the start of RefreshServiceData and back to false in its finally block after
        /// OnDataRefreshed has been raised. It therefore stays true for the whole time a snapshot
        /// is being applied, including while OnDataRefreshed handlers run.
        /// </summary>
        public bool UpdatingFromServerSuspendReUpdating;
        /// <summary>
        /// Stamped with local time when RefreshServiceData starts applying a snapshot.
        /// </summary>
        private DateTime _refreshServiceDataStartTime;
        private List<SqlServerStatusResponse> debugResponseList;
        /// <summary>
        /// Mirrors the response's FailedGetWmiData flag. It is copied on each connected refresh,
        /// whether or not a process list came with it.
        /// </summary>
        public bool FailedGetProcesses;
        /// <summary>
        /// Latest status response whose Name matched this server. OnRefreshServiceData sets it
        /// before queuing the refresh, RefreshServiceData sets it again to the response it was
        /// given, and Dispose clears it. The background-worker handler reads it as the snapshot to
        /// apply.
        /// </summary>
        public SqlServerStatusResponse ServerResponse;
        /// <summary>
        /// Serializes RefreshServiceData. Each snapshot rewrites the same tables, lists and
        /// counters, so only one thread applies a snapshot at a time, and later calls block until
        /// the current one finishes.
        /// </summary>
        private object _refreshServiceDataLock = new object();

        /// <summary>
        /// Passes the server name, the refresh interval in seconds and the credentials straight to
        /// the base SqlServer model. Nothing service-related is set here, so service data appears
        /// only after the first matching response has been applied.
        /// </summary>
        public SqlServerDt(string name, int refreshIntervalSecs, string username, string password)
            : base(name, refreshIntervalSecs, username, password)
        {
        }

        /// <summary>
        /// Detaches this server from the service proxy's SqlServerRefreshed and ExEventRaised
        /// events, then drops the displayed alerts and the stored response. Unsubscribing only
        /// happens while App reports a service connection. Without the detach, the proxy's event
        /// would keep a reference to this instance and its handler.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (App.IsConnectedToPriteZaService)
            {
                try
                {
                    // Any exception from the proxy while detaching is swallowed by the empty
                    // catch, so disposal always goes on to clear local state.
                    App.PriteZaServerProxy.SqlServerRefreshed -= OnRefreshServiceData;
                    // ExEvents may be null, and its handler is only detached when it exists;
                    // forming the delegate from a null ExEvents would throw.
                    if (ExEvents != null)
                        App.PriteZaServerProxy.ExEventRaised -= ExEvents.OnExEventReceived;
                }
                catch
                {
                }
            }

            // Clearing before nulling empties the collection object itself. RefreshServiceData
            // assigns the response's CurrentAlerts list here without copying it, so that list ends
            // up empty too.
            this.CurrentlyDisplayedAlerts.Clear();
            this.CurrentlyDisplayedAlerts = null;
            ServerResponse = null;
            base.Dispose();
        }

        /// <summary>
        /// BackgroundWorker DoWork handler that reapplies the stored ServerResponse.
        /// RefreshServiceData contains no await, so its whole body runs on the worker thread before
        /// this handler returns. Exceptions raised during the connected update are caught and
        /// logged inside RefreshServiceData.
        /// </summary>
        private void _serverRefreshBgw_DoWork(object sender, DoWorkEventArgs e)
        {
            RefreshServiceData(ServerResponse);
        }

        /// <summary>
        /// While the desktop is connected to the service, local polling is switched off and the
        /// method returns at once, because snapshots then arrive through OnRefreshServiceData. Only
        /// without a service connection does the base class query the server itself. The
        /// addDataPoints argument is not forwarded, so the base call runs with its own default.
        /// </summary>
        public override async Task RefreshSqlData(bool addDataPoints = true)
        {
            // Allow data collection from client when service not active...
            if (App.IsConnectedToPriteZaService)
            {
                // Returning here leaves every value untouched until the service pushes the next
                // matching snapshot.
                return;
            }

            await base.RefreshSqlData();
        }

        /// <summary>
        /// Handler for the proxy's SqlServerRefreshed event. Responses of another type, or whose
        /// Name differs from this server's Name under an exact, case-sensitive string comparison,
        /// are ignored. A matching response is stored and applied on a thread-pool thread, so the
        /// raising thread is not held up by the long refresh. Being async void, it cannot be
        /// awaited by the event source.
        /// </summary>
        public async void OnRefreshServiceData(ServerResponse response)
        {
            if (!(response is SqlServerStatusResponse))
                return;
            // The as-cast cannot give null here, because the is-check above already returned for
            // null and for any other type.
            var srvResponse = response as SqlServerStatusResponse;
            if (srvResponse.Name != Name)
                return;

            ServerResponse = srvResponse;
            // Task.Run moves the long, lock-holding refresh off the raising thread. If another
            // response is still being applied, this task waits on _refreshServiceDataLock instead
            // of blocking the event source.
            await Task.Run(() => RefreshServiceData(ServerResponse));
        }

        /// <summary>
        /// Copies eleven permission and feature flags from a dictionary keyed by property name.
        /// Each of those eleven keys must be present, or the Dictionary indexer throws
        /// KeyNotFoundException and the flags after it stay unset. The trace-flag text is carried
        /// in a key, since the values here can only be bools.
        /// </summary>
        public void InjectServerProperties(Dictionary<string, bool> dic)
        {
            // This block only writes an info log line for a server whose upper-cased name contains
            // SQLDEV2017. The flags below are set the same way for every server.
            if (Name.ToUpper().Contains("SQLDEV2017"))
            {
                logger.Info("InjectServerProperties for SQLDEV2017");
            }

            // Plain lookups: each value is copied as it is, with no fallback when a key is absent.
            HasViewServerState = dic["HasViewServerState"];
            PerfmonServerCountersConnected = dic["PerfmonServerCountersConnected"];
            HasReadErrorLog = dic["HasReadErrorLog"];
            HasViewAnyDatabase = dic["HasViewAnyDatabase"];
            HasAlterAnyEventSession = dic["HasAlterAnyEventSession"];
            HasViewAnyDefinition = dic["HasViewAnyDefinition"];
            HasAlterTrace = dic["HasAlterTrace"];
            HasTraceFlag1222 = dic["HasTraceFlag1222"];
            HasSysJobs = dic["HasSysJobs"];
            DefaultTraceRunning = dic["DefaultTraceRunning"];
            HasSsrs = dic["HasSsrs"];

            // FirstOrDefault on a dictionary returns a default KeyValuePair when no key contains
            // TraceFlagInfo. Its Key is then null, which the check below uses to leave
            // TraceFlagInfo unchanged.
            var traceFlagInfoKey = dic.FirstOrDefault(x => x.Key.Contains("TraceFlagInfo")).Key;
            // Substring(14) drops the 13 characters of TraceFlagInfo plus one following character,
            // so a key such as TraceFlagInfo_1222 yields 1222. This relies on the key starting
            // with that prefix. A key that is exactly TraceFlagInfo, 13 characters long, makes
            // Substring throw ArgumentOutOfRangeException.
            if (traceFlagInfoKey != null)
                TraceFlagInfo = traceFlagInfoKey.Substring(14, traceFlagInfoKey.Length - 14);
        }

        /// <summary>
        /// Applies one service snapshot to this model. The whole body runs under
        /// _refreshServiceDataLock and contains no await, so despite returning a Task it completes
        /// synchronously on the calling thread. When the response reports IsConnected false, only
        /// the display name, alerts, error messages and the connected flag change, and every other
        /// value keeps its previous state. An exception in the connected branch abandons the
        /// remaining steps but is logged, and OnDataRefreshed is raised in every case before the
        /// suspend flag is cleared.
        /// </summary>
        public async Task RefreshServiceData(SqlServerStatusResponse response)
        {
            lock (_refreshServiceDataLock)
            {
                try
                {
                    var safeName = response.Name.Replace('\\', '_');

                    var serializer = new DataContractSerializer(response.GetType());
                    using (var stream = new MemoryStream())
                    {
                        serializer.WriteObject(stream, response);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }

                try
                {
                    // Set inside the try, so the finally block that clears it runs whenever it was
                    // set.
                    UpdatingFromServerSuspendReUpdating = true;
                    _refreshServiceDataStartTime = DateTime.Now;
                    /* Don't like this, but pass this to the engine so it
                       knows what Minidba is doing, and don't start a new one while another was doing it at the same time. */
                    ExecuteEveryMinuteQueries = response.ExecuteEveryMinuteQueries;
                    // The service's interval is adopted only if more than one second has passed
                    // since RefreshIntervalSecsSetTime, so a value just set locally is not
                    // overwritten at once by a response that still carries the old one. For
                    // example, a local change to 10 at time t followed by a response carrying 5 at
                    // t+0.5 keeps 10, while the same response at t+3 sets 5.
                    if (RefreshIntervalSecs != response.RefreshInterval)
                    {
                        if (DateTime.Now.Subtract(RefreshIntervalSecsSetTime).TotalSeconds > 1)
                        {
                            Debug.WriteLine("Desktop response interval is different: " +
                                            response.RefreshInterval);
                            RefreshIntervalSecs = response.RefreshInterval;
                        }
                    }

                    DisplayName = response.DisplayName;
                    // The model takes the response's own alert collection, not a copy, so
                    // Dispose's Clear later empties that same object.
                    CurrentlyDisplayedAlerts = response.CurrentAlerts;


                    ErrorMessage = response.ErrorMessage;
                    SqlConnectionErrorMessage = response.SqlConnectionErrorMessage;
                    // Everything from here to the end of the try applies only to a connected
                    // snapshot. A disconnected one keeps all previous counters, tables and lists
                    // as they were.
                    IsConnected = response.IsConnected;
                    if (IsConnected)
                    {
                        // User name, permissions and counter connection flags are taken from the
                        // response only when it is connected. HasAlterAnyConnection is set here
                        // but not by InjectServerProperties.
                        UserName = response.UserName;
                        MyServerPerms = response.MyServerPerms;
                        AccessLevel = response.AccessLevel;
                        ErrorMessage = response.ErrorMessage;
                        PerfmonSqlCountersConnected = response.PerfmonSqlCountersConnected;
                        PerfmonServerCountersConnected = response.PerfmonServerCountersConnected;
                        HasViewServerState = response.HasViewServerState;
                        HasReadErrorLog = response.HasReadErrorLog;
                        HasAlterAnyEventSession = response.HasAlterAnyEventSession;
                        HasViewAnyDatabase = response.HasViewAnyDatabase;
                        HasViewAnyDefinition = response.HasViewAnyDefinition;
                        HasAlterTrace = response.HasAlterTrace;
                        HasTraceFlag1222 = response.HasTraceFlag1222;
                        // DefaultTraceRunning and HasSsrs set here are overwritten below by the
                        // ServerProperties strings of the same name whenever those strings are
                        // non-empty.
                        DefaultTraceRunning = response.DefaultTraceRunning;
                        HasAlterAnyConnection = response.HasAlterAnyConnection;
                        HasSysJobs = response.HasSysJobs;
                        HasSsrs = response.HasSsrs;
                        DbReplicaPerfDictionary = response.DbReplicaPerfDictionary;
                        bool needsUpdate = true;
                        // Stored again so that calls that did not come through
                        // OnRefreshServiceData still leave ServerResponse pointing at the snapshot
                        // being applied. The rest of the branch reads most data through this field
                        // and some through the response parameter, and after this line both refer
                        // to the same object.
                        ServerResponse = response;
                        // Counts applied connected snapshots; disconnected ones do not advance it.
                        RefreshCounter++;
                        var serverProps = ServerResponse.ServerProperties;
                        var pointInTimeCounters = ServerResponse.PointInTimeCountersDictionary;
                        
                        // actualRefreshInterval is the measured gap since the last refresh and is
                        // used only by ProcessIndexActivity; the file I/O rates below divide by
                        // the configured RefreshIntervalSecs instead. On the first refresh, while
                        // LastTimeRefreshed is still DateTime.MinValue, the configured interval is
                        // used.
                        var actualRefreshInterval = RefreshIntervalSecs;
                        if (LastTimeRefreshed != DateTime.MinValue)
                        {
                            // Seconds since LastTimeRefreshed, rounded to a whole number and
                            // clamped to at least 1 below. For example, 4.6 s gives 5, and 0.3 s
                            // gives 0, which becomes 1. Math.Round uses banker's rounding, so 2.5
                            // s gives 2. The round trip through ToString and int.Parse turns the
                            // rounded double into an int.
                            actualRefreshInterval = int.Parse(Math.Round((DateTime.Now - LastTimeRefreshed).TotalSeconds).ToString());
                            if (actualRefreshInterval < 1)
                                actualRefreshInterval = 1;
                        }
                        // Invariant culture makes the double, long and DateTime parses below read
                        // a dot as the decimal mark whatever the machine's regional settings. The
                        // int.Parse calls for ProductYear and TraceCount, and the wait parsing
                        // further down, do not pass it and so use the current culture.
                        var provider = System.Globalization.CultureInfo.InvariantCulture;
                        // Each property is copied only when its string is non-empty, so a missing
                        // value keeps the previous one. A value that fails to parse throws, and
                        // the outer catch then skips every remaining step of this refresh.
                        if (serverProps != null && serverProps.Count > 0)
                        {
                            if (!string.IsNullOrEmpty(serverProps["MachineName"]))
                            {
                                MachineName = serverProps["MachineName"];
                            }

                            // InstanceName through ProductEdition are trimmed. MachineName and the
                            // values from IsClustered onward are stored exactly as received.
                            if (!string.IsNullOrEmpty(serverProps["InstanceName"]))
                            {
                                InstanceName = serverProps["InstanceName"].Trim();
                            }

                            if (!string.IsNullOrEmpty(serverProps["ProductVersion"]))
                            {
                                ProductVersion = serverProps["ProductVersion"].Trim();
                            }

                            if (!string.IsNullOrEmpty(serverProps["ProductName"]))
                            {
                                ProductName = serverProps["ProductName"].Trim();
                            }

                            if (!string.IsNullOrEmpty(serverProps["ProductYear"]))
                            {
                                // ProductYear is parsed as an int with the current culture, so a
                                // non-numeric year throws.
                                ProductYear = int.Parse(serverProps["ProductYear"]);
                            }

                            if (!string.IsNullOrEmpty(serverProps["ProductDescription"]))
                            {
                                ProductDescription = serverProps["ProductDescription"].Trim();
                            }

                            if (!string.IsNullOrEmpty(serverProps["ProductLevel"]))
                            {
                                ProductLevel = serverProps["ProductLevel"].Trim();
                            }

                            if (!string.IsNullOrEmpty(serverProps["EngineEdition"]))
                            {
                                EngineEdition = serverProps["EngineEdition"].Trim();
                            }

                            if (!string.IsNullOrEmpty(serverProps["Edition"]))
                            {
                                Edition = serverProps["Edition"].Trim();
                            }

                            if (!string.IsNullOrEmpty(serverProps["ProductEdition"]))
                            {
                                ProductEdition = serverProps["ProductEdition"].Trim();
                            }

                            // IsClustered and most of the flags after it stay strings. Only
                            // DefaultTraceRunning and HasSsrs are turned into bools in this block.
                            if (!string.IsNullOrEmpty(serverProps["IsClustered"]))
                            {
                                IsClustered = serverProps["IsClustered"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["IsIntegratedSecurityOnly"]))
                            {
                                IsIntegratedSecurityOnly = serverProps["IsIntegratedSecurityOnly"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["LicenseType"]))
                            {
                                LicenseType = serverProps["LicenseType"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["NumLicenses"]))
                            {
                                NumLicenses = serverProps["NumLicenses"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["IsFullTextInstalled"]))
                            {
                                IsFullTextInstalled = serverProps["IsFullTextInstalled"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["Collation"]))
                            {
                                Collation = serverProps["Collation"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["CollationId"]))
                            {
                                CollationId = serverProps["CollationId"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["ComparisonStyle"]))
                            {
                                ComparisonStyle = serverProps["ComparisonStyle"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["BuildClrVersion"]))
                            {
                                BuildClrVersion = serverProps["BuildClrVersion"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["SqlCharSet"]))
                            {
                                SqlCharSet = serverProps["SqlCharSet"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["SqlCharSetName"]))
                            {
                                SqlCharSetName = serverProps["SqlCharSetName"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["SqlSortOrderId"]))
                            {
                                SqlSortOrderId = serverProps["SqlSortOrderId"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["SqlSortOrderName"]))
                            {
                                SqlSortOrderName = serverProps["SqlSortOrderName"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["PhysicalCpus"]))
                            {
                                PhysicalCpus = serverProps["PhysicalCpus"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["HyperthreadRatio"]))
                            {
                                HyperthreadRatio = serverProps["HyperthreadRatio"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["LogicalCpus"]))
                            {
                                LogicalCpus = serverProps["LogicalCpus"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["ServerPhysicalMb"]))
                            {
                                // Parsed as a double with invariant culture, so a value such as
                                // 16384.5 reads correctly even where a comma is the local decimal
                                // mark.
                                ServerPhysicalMb = double.Parse(serverProps["ServerPhysicalMb"], provider);
                            }

                            if (!string.IsNullOrEmpty(serverProps["ServerMaxWorkers"]))
                            {
                                ServerMaxWorkers = serverProps["ServerMaxWorkers"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["DefaultTraceRunning"]))
                            {
                                // Overrides the DefaultTraceRunning value taken from the response
                                // above. bool.Parse accepts True or False in any letter case and
                                // throws on other text, such as 1.
                                DefaultTraceRunning = bool.Parse(serverProps["DefaultTraceRunning"]);
                            }

                            if (!string.IsNullOrEmpty(serverProps["MaxServerMb"]))
                            {
                                // MaxServerMb and MinServerMb are parsed as longs, so a fractional
                                // value throws instead of being rounded.
                                MaxServerMb = long.Parse(serverProps["MaxServerMb"], provider);
                            }

                            if (!string.IsNullOrEmpty(serverProps["MinServerMb"]))
                            {
                                MinServerMb = long.Parse(serverProps["MinServerMb"], provider);
                            }

                            if (!string.IsNullOrEmpty(serverProps["TraceCount"]))
                            {
                                // This count is replaced again further down by the number of rows
                                // in the Traces table whenever the response carries a trace list.
                                TraceCount = int.Parse(serverProps["TraceCount"]);
                            }

                            if (!string.IsNullOrEmpty(serverProps["TraceFlagInfo"]))
                            {
                                TraceFlagInfo = serverProps["TraceFlagInfo"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["IsHadrEnabled"]))
                            {
                                IsHadrEnabled = serverProps["IsHadrEnabled"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["HadrManagerStatus"]))
                            {
                                HadrManagerStatus = serverProps["HadrManagerStatus"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["IsAgentRunning"]))
                            {
                                IsAgentRunning = serverProps["IsAgentRunning"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["HasSsrs"]))
                            {
                                // Overrides the HasSsrs value copied from the response earlier
                                // whenever this string is non-empty.
                                HasSsrs = bool.Parse(serverProps["HasSsrs"]);
                            }

                            if (!string.IsNullOrEmpty(serverProps["HostOsPlatform"]))
                            {
                                HostOsPlatform = serverProps["HostOsPlatform"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["HostOsDistribution"]))
                            {
                                HostOsDistribution = serverProps["HostOsDistribution"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["HostOsRelease"]))
                            {
                                HostOsRelease = serverProps["HostOsRelease"];
                            }

                            if (!string.IsNullOrEmpty(serverProps["SqlServerStartTime"]))
                            {
                                // Parsed with invariant culture; a date string it cannot read
                                // throws.
                                SqlServerStartTime =
                                    DateTime.Parse(serverProps["SqlServerStartTime"], provider);
                            }
                        }

                        /* Aggregated Procedure Activity */
                        DbProcedureActivity.Clear();
                        // The table is emptied before the null check, so a response without
                        // procedure activity leaves it empty rather than stale. Rows are added
                        // positionally, so the order of values must match the table's column
                        // order.
                        var dbacts = ServerResponse.DbProcedureActivity;
                        if (dbacts != null)
                            foreach (var act in dbacts)
                            {
                                DbProcedureActivity.Rows.Add(
                                    act.dbname, act.execution_count,
                                    act.physical_reads,
                                    act.logical_reads,
                                    act.logical_writes);
                            }

                        /* Aggregrated Trigger Activity */
                        DbTriggerActivity.Clear();
                        // Same pattern as procedure activity: the table is always cleared and
                        // refilled only from a non-null list, with values in column order.
                        var dbTriggerActs = ServerResponse.DbTriggerActivity;
                        if (dbTriggerActs != null)
                            foreach (var act in dbTriggerActs)
                            {
                                DbTriggerActivity.Rows.Add(act.dbname, act.object_id,
                                    act.execution_count,
                                    act.total_physical_reads, act.total_logical_reads,
                                    act.total_logical_writes);
                            }

                        /* Basic files.. */
                        if (ServerResponse.BasicFileIo != null)
                        {
                            // Basic I/O rows carry only cumulative counters: reads, writes, and
                            // read and write stall milliseconds. A file already known by Id and
                            // DbId gets per-second rates from the difference to its stored totals.
                            // An unknown file is only recorded, so its rates start on the next
                            // snapshot.
                            foreach (var f in ServerResponse.BasicFileIo)
                            {
                                // Files are matched on the pair of Id and DbId, since file ids
                                // repeat across databases.
                                var existing = Files.FirstOrDefault(x => x.Id == f.Id && x.DbId == f.DbId);
                                if (existing != null)
                                {
                                    // Rates divide the growth since the last snapshot by the
                                    // configured RefreshIntervalSecs, not by the measured gap. For
                                    // example, reads going from 1000 to 1300 with a 5 second
                                    // interval give a NumOfReadsChange of 60 per second.
                                    existing.IoReadStallMsChange =
                                        (f.RSM - existing.IoReadStallMs) / RefreshIntervalSecs;
                                    existing.IoWriteStallMsChange =
                                        (f.WSM - existing.IoWriteStallMs) / RefreshIntervalSecs;
                                    existing.NumOfReadsChange = (f.Reads - existing.NumOfReads) / RefreshIntervalSecs;
                                    existing.NumOfWritesChange = (f.Writes - existing.NumOfWrites) / RefreshIntervalSecs;
                                    // The new cumulative totals are stored only after the rates
                                    // have been computed from the old ones. Swapping these steps
                                    // would make every change zero.
                                    existing.IoReadStallMs = f.RSM;
                                    existing.IoWriteStallMs = f.WSM;
                                    existing.IoStallMs = f.RSM + f.WSM;
                                    existing.NumOfReads = f.Reads;
                                    existing.NumOfWrites = f.Writes;
                                    // Per-read stall latency for this interval is the stall growth
                                    // divided by the read growth. It is left at 0 when no reads
                                    // happened, which avoids a division by zero. For example, 40
                                    // ms of stall per second over 20 reads per second gives 2 ms
                                    // per read.
                                    existing.IoReadStallCurrent = 0;
                                    existing.IoWriteStallCurrent = 0;
                                    if (existing.NumOfReadsChange > 0)
                                    {
                                        existing.IoReadStallCurrent =
                                            existing.IoReadStallMsChange / existing.NumOfReadsChange;
                                    }

                                    if (existing.NumOfWritesChange > 0)
                                    {
                                        existing.IoWriteStallCurrent =
                                            existing.IoWriteStallMsChange / existing.NumOfWritesChange;
                                    }

                                    // One timestamp is shared by all four history queues so their
                                    // points line up. Each Enqueue is followed by a Dequeue, so
                                    // every queue keeps the length it already had and acts as a
                                    // sliding window of recent values.
                                    var now = DateTime.Now;
                                    existing.ListReads.Enqueue(
                                        new KeyValuePair<DateTime, float>(
                                            now, existing.NumOfReadsChange));
                                    existing.ListReads.Dequeue();
                                    existing.ListWrites.Enqueue(
                                        new KeyValuePair<DateTime, float>(now,
                                            existing.NumOfWritesChange));
                                    existing.ListWrites.Dequeue();
                                    // In this basic path the stall queues receive the per-read
                                    // latency, IoReadStallCurrent and IoWriteStallCurrent.
                                    existing.ListReadStalls.Enqueue(
                                        new KeyValuePair<DateTime, float>(now,
                                            existing.IoReadStallCurrent));
                                    existing.ListReadStalls.Dequeue();
                                    existing.ListWriteStalls.Enqueue(
                                        new KeyValuePair<DateTime, float>(now,
                                            existing.IoWriteStallCurrent));
                                    existing.ListWriteStalls.Dequeue();
                                }
                                else
                                {
                                    // A file first seen through basic I/O gets only its ids and
                                    // cumulative totals. Its names, sizes and descriptions stay
                                    // unset until a full FileIo row for it arrives.
                                    var newFile = new File { Id = f.Id, DbId = f.DbId, NumOfReads = f.Reads, NumOfWrites = f.Writes, IoReadStallMs = f.RSM, IoWriteStallMs = f.WSM, IoStallMs = f.RSM + f.WSM };
                                    // Files is locked while the new entry is added, so readers
                                    // that take the same lock never see the collection change
                                    // under them.
                                    lock (Files)
                                    {
                                        Files.Add(newFile);
                                    }
                                }
                            }
                        }

                        // Full I/O rows carry names, sizes and states besides the counters.
                        // Derived fields are first computed on the incoming row, which is then
                        // either merged into the matching known file or used to create a new one.
                        if (ServerResponse.FileIo != null)
                        {
                            /* Loop through the files */
                            foreach (var f in ServerResponse.FileIo)
                            {
                                // The averages divide by 1 instead of a zero count. For example,
                                // 500 ms of read stall over 100 reads gives 5 ms, while 500 ms
                                // over 0 reads gives 500.
                                f.IoStallMs = f.IoReadStallMs + f.IoWriteStallMs;
                                f.AvgReadStallMs = f.IoReadStallMs /
                                                   (f.NumOfReads == 0 ? 1 : f.NumOfReads);
                                f.AvgWriteStallMs = f.IoWriteStallMs /
                                                    (f.NumOfWrites == 0 ? 1 : f.NumOfWrites);
                                f.TotalIo = f.NumOfReads + f.NumOfWrites;
                                var existing = Files.FirstOrDefault(x =>
                                    x.Id == f.Id && x.DbId == f.DbId);
                                // Same rate calculation as the basic path: the difference to the
                                // stored cumulative value divided by RefreshIntervalSecs. For the
                                // read and write counts, the cast to float is applied to the
                                // finished quotient.
                                if (existing != null)
                                {
                                    existing.IoReadStallMsChange =
                                        (f.IoReadStallMs - existing.IoReadStallMs) /
                                        RefreshIntervalSecs;
                                    existing.IoWriteStallMsChange =
                                        (f.IoWriteStallMs - existing.IoWriteStallMs) /
                                        RefreshIntervalSecs;
                                    existing.NumOfReadsChange =
                                        (float)((f.NumOfReads - existing.NumOfReads) /
                                        RefreshIntervalSecs);
                                    existing.NumOfWritesChange =
                                        (float)((f.NumOfWrites - existing.NumOfWrites) /
                                        RefreshIntervalSecs);

                                    /* Update the values used for calculations on next run */
                                    existing.IoReadStallMs = f.IoReadStallMs;
                                    existing.IoWriteStallMs = f.IoWriteStallMs;
                                    existing.IoStallMs = f.IoStallMs;
                                    existing.NumOfReads = f.NumOfReads;
                                    existing.NumOfWrites = f.NumOfWrites;

                                    /* Push updates on to queue */
                                    DateTime now = DateTime.Now;
                                    existing.ListReads.Enqueue(
                                        new KeyValuePair<DateTime, float>(now,
                                            existing.NumOfReadsChange));
                                    existing.ListReads.Dequeue();
                                    existing.ListWrites.Enqueue(
                                        new KeyValuePair<DateTime, float>(now,
                                            existing.NumOfWritesChange));
                                    existing.ListWrites.Dequeue();
                                    // In this path the stall queues get IoReadStallMsChange and
                                    // IoWriteStallMsChange, the per-second stall growth, rather
                                    // than the per-read latency pushed by the basic path.
                                    existing.ListReadStalls.Enqueue(
                                        new KeyValuePair<DateTime, float>(now,
                                            existing.IoReadStallMsChange));

                                    existing.ListReadStalls.Dequeue();
                                    existing.ListWriteStalls.Enqueue(
                                        new KeyValuePair<DateTime, float>(now,
                                            existing.IoWriteStallMsChange));

                                    existing.ListWriteStalls.Dequeue();

                                    /* Pick up anything else that might have changed */
                                    if (f.StateDesc != null)
                                    {
                                        existing.StateDesc = f.StateDesc;
                                    }

                                    // Sizes replace the stored value only when positive, so a row
                                    // that reports 0 keeps the previous size. The text fields
                                    // likewise update only when non-null.
                                    if (f.SizeMb > 0)
                                    {
                                        existing.SizeMb = f.SizeMb;
                                    }

                                    if (f.UsedMb > 0)
                                    {
                                        existing.UsedMb = f.UsedMb;
                                    }

                                    if (f.MaxSize != null)
                                    {
                                        existing.MaxSize = f.MaxSize;
                                    }

                                    if (f.Growth != null)
                                    {
                                        existing.Growth = f.Growth;
                                    }

                                    if (f.PhysicalName != null)
                                    {
                                        existing.PhysicalName = f.PhysicalName;
                                    }

                                    if (f.TypeDesc != null)
                                    {
                                        existing.TypeDesc = f.TypeDesc;
                                    }

                                    if (f.StateDesc != null)
                                    {
                                        existing.StateDesc = f.StateDesc;
                                    }

                                    if (f.DatabaseName != null)
                                    {
                                        existing.DatabaseName = f.DatabaseName;
                                    }
                                }
                                else
                                {
                                    // Unknown files are added only when the row names a database.
                                    // Rows without a DatabaseName are skipped until a later
                                    // snapshot supplies one.
                                    if (f.DatabaseName != null)
                                    {
                                        File newFile = new File()
                                        {
                                            Id = f.Id,
                                            DbId = f.DbId,
                                            Name = f.Name,
                                            PhysicalName = f.PhysicalName,
                                            TypeDesc = f.TypeDesc,
                                            StateDesc = f.StateDesc,
                                            SizeMb = f.SizeMb,
                                            UsedMb = f.UsedMb,
                                            MaxSize = f.MaxSize,
                                            Growth = f.Growth,
                                            IoStallMs = f.IoStallMs,
                                            IoReadStallMs = f.IoReadStallMs,
                                            IoWriteStallMs = f.IoWriteStallMs,
                                            AvgReadStallMs = f.AvgReadStallMs,
                                            AvgWriteStallMs = f.AvgWriteStallMs,
                                            NumOfReads = f.NumOfReads,
                                            NumOfWrites = f.NumOfWrites,
                                            TotalIo = f.TotalIo,
                                            DatabaseName = f.DatabaseName
                                        };

                                        lock (Files)
                                        {
                                            Files.Add(newFile);
                                        }

                                        // Each of the new file's four history queues is passed to
                                        // Helper.InitQueueRetro with 8, the current time, the
                                        // refresh interval and 0, before any later Enqueue and
                                        // Dequeue pair runs on it.
                                        Helper.InitQueueRetro(newFile.ListReads, 8,
                                            DateTime.Now, RefreshIntervalSecs,
                                            0);
                                        Helper.InitQueueRetro(newFile.ListWrites, 8,
                                            DateTime.Now, RefreshIntervalSecs,
                                            0);
                                        Helper.InitQueueRetro(
                                            newFile.ListReadStalls, 8,
                                            DateTime.Now, RefreshIntervalSecs, 0);
                                        Helper.InitQueueRetro(
                                            newFile.ListWriteStalls, 8,
                                            DateTime.Now, RefreshIntervalSecs, 0);
                                    }
                                }
                            }
                        }

                        FailedGetProcesses = response.FailedGetWmiData;
                        // The process list is rebuilt only when the response carries one. A null
                        // list keeps the previous processes, while an empty list clears them. Each
                        // entry is copied into a new ServerProcess, so the model does not share
                        // these objects with the response.
                        if (ServerResponse.Processes != null)
                        {
                            ListServerProcesses.Clear();
                            if (ServerResponse.Processes.Count > 0)
                            {
                                logger.Info("Received " + ServerResponse.Processes.Count +
                                            " cpu processes from server");
                            }

                            foreach (var p in ServerResponse.Processes)
                            {
                                var newProc = new ServerProcess();
                                newProc.Description = p.Description;
                                newProc.PhysicalMemorySize = p.PhysicalMemorySize;
                                newProc.ProcessId = p.ProcessId;
                                newProc.ProcessName = p.ProcessName;
                                newProc.VirtualMemorySize = p.VirtualMemorySize;
                                newProc.CpuPc = p.CpuPc;
                                ListServerProcesses.Add(newProc);
                            }

                        }

                        // Emptied unconditionally, so a response without database properties
                        // leaves the table empty. The many values below are added positionally and
                        // must follow the table's column order exactly.
                        DbProperties.Clear();
                        var dbProps = ServerResponse.DbProperties;
                        if (dbProps != null)
                            foreach (var prop in dbProps)
                            {
                                DbProperties.Rows.Add(
                                    prop.name, prop.state_desc,
                                    prop.user_access_desc,
                                    prop.recovery_model_desc,
                                    prop.collation_name, prop.compatibility_level,
                                    prop.is_in_standby,
                                    prop.is_read_only, prop.log_reuse_wait_desc,
                                    prop.is_auto_shrink_on,
                                    prop.snapshot_isolation_state_desc,
                                    prop.is_auto_create_stats_on,
                                    prop.is_auto_update_stats_on,
                                    prop.is_auto_update_stats_async_on,
                                    prop.is_ansi_null_default_on, prop.is_ansi_nulls_on,
                                    prop.is_ansi_padding_on,
                                    prop.is_ansi_warnings_on, prop.is_arithabort_on,
                                    prop.is_concat_null_yields_null_on,
                                    prop.is_numeric_roundabort_on,
                                    prop.is_quoted_identifier_on,
                                    prop.is_fulltext_enabled, prop.is_published,
                                    prop.is_subscribed,
                                    prop.is_merge_published, prop.is_distributor,
                                    prop.is_sync_with_backup,
                                    prop.is_broker_enabled);
                            }

                        // Unlike most tables here, backups are cleared only when the response has
                        // a list, so a null list keeps the previous rows. The clear and the refill
                        // both happen under the table's lock.
                        lock (Backups)
                        {
                            var backups = ServerResponse.Backups;
                            if (backups != null)
                            {
                                Backups.Clear();
                                foreach (var backup in backups)
                                {
                                    // Each backup row holds only the database name and the finish
                                    // date.
                                    Backups.Rows.Add(backup.name, backup.finish_date);
                                }
                            }
                        }

                        // Unlike backups, permissions are cleared even when the response has none.
                        // The work is done under DbPermsLock rather than on the table object.
                        lock (DbPermsLock)
                        {
                            DbPerms.Clear();
                            var dbPerms = ServerResponse.DbPerms;
                            if (dbPerms != null)
                            {
                                foreach (var perm in dbPerms)
                                {
                                    DbPerms.Rows.Add(perm.db, perm.perm);
                                }
                            }
                        }

                        // Drive counters are replaced only by a non-empty collection, so a null or
                        // empty one keeps the last values; ?.Count yields null for a null
                        // collection, and null > 0 is false.
                        if (response.LogicalDriveCounters?.Count > 0)
                        {
                            LogicalDriveCounters = response.LogicalDriveCounters;
                        }
                        if (response.PhysicalDriveCounters?.Count > 0)
                        {
                            PhysicalDriveCounters = response.PhysicalDriveCounters;
                        }

                        CpuCores = response.Cores;
                        // Logged SQL errors likewise replace the stored list only when the
                        // response has at least one.
                        if (response.LoggedSqlErrors != null && response.LoggedSqlErrors.Count > 0)
                        {
                            SqlErrorManager.LoggedSqlErrors = response.LoggedSqlErrors;
                        }

                        /* List all the SQL files to throw on the db canvas */
                        ServerFiles.Clear();
                        // The old list was cleared just above and is now replaced by the
                        // response's list itself, not a copy. With a null list, the cleared old
                        // list remains, so ServerFiles ends up empty.
                        var servFiles = ServerResponse.ServerFiles;
                        if (servFiles != null)
                        {
                            ServerFiles = ServerResponse.ServerFiles;
                        }

                        /* Schedulers */
                        Schedulers.Clear();
                        // Schedulers are always cleared and refilled only from a non-empty list,
                        // one row per scheduler in column order.
                        var scheds = ServerResponse.Schedulers;
                        if (scheds != null && scheds.Count > 0)
                        {

                            foreach (var sched in scheds)
                            {
                                Schedulers.Rows.Add(sched.scheduler_id, sched.cpu_id,
                                    sched.status, sched.is_online,
                                    sched.current_workers_count,
                                    sched.active_workers_count,
                                    sched.current_tasks_count, sched.work_queue_count,
                                    sched.runnable_tasks_count,
                                    sched.pending_disk_io_count);
                            }
                        }

                        /* Server Traces */
                        lock (Traces)
                        {
                            // Cleared under the table's lock. When a trace list arrives,
                            // TraceCount becomes its row count, replacing the value parsed from
                            // ServerProperties earlier.
                            Traces.Clear();
                            var traces = ServerResponse.Traces;
                            if (traces != null)
                            {
                                foreach (var trace in traces)
                                {
                                    // Each trace row holds the reader session id, login name and
                                    // start time.
                                    Traces.Rows.Add(trace.reader_spid, trace.login_name,
                                        trace.start_time);
                                }

                                TraceCount = Traces.Rows.Count;
                            }
                        }

                        // Trace flags are always cleared, but TraceFlagCount is updated only when
                        // a list arrives. With a null list the table is empty while the count
                        // keeps its previous value.
                        TraceFlags.Clear();
                        var tflags = ServerResponse.TraceFlags;
                        if (tflags != null)
                        {
                            foreach (var tf in tflags)
                            {
                                TraceFlags.Rows.Add(tf.flag, tf.status, tf.global,
                                    tf.session);
                            }

                            TraceFlagCount = TraceFlags.Rows.Count;
                        }

                        /* Get server storage stats */
                        if (ServerResponse.DbStorage != null)
                        {
                            // Rows with an empty database name are dropped, and the table is
                            // cleared only when a storage list is present.
                            DbStorage.Clear();
                            foreach (var dbstor in ServerResponse.DbStorage)
                            {
                                if (!string.IsNullOrEmpty(dbstor.dbname))
                                {
                                    DbStorage.Rows.Add(dbstor.dbname, dbstor.size,
                                        dbstor.unallocated_mb, dbstor.reserved_mb,
                                        dbstor.data_mb, dbstor.index_mb, dbstor.unused_mb);
                                }
                            }
                        }

                        // Counters whose object name contains :Databases or :Database Replica go
                        // to the database list, and all others go to the server list. Both lists
                        // stay locked, server list first, for the whole clear and refill. Other
                        // code that holds both locks at once has to take them in the same order,
                        // or it can deadlock with this block.
                        lock (ServerPerfCountersList)
                        {
                            /*  Create two lists from the counters sent over */
                            lock (DatabasePerfCountersList)
                            {
                                ServerPerfCountersList.Clear();
                                DatabasePerfCountersList.Clear();
                                if (ServerResponse.ServerPerfCounters != null)
                                {
                                    foreach (var c in ServerResponse.ServerPerfCounters)
                                    {
                                        // A counter whose Obj is null makes Contains throw. The
                                        // per-counter catch logs its Cntr name and moves on, so
                                        // one bad counter does not drop the rest.
                                        try
                                        {
                                            if (c.Obj.Contains(":Databases") ||
                                                c.Obj.Contains(":Database Replica"))
                                            {
                                                DatabasePerfCountersList.Add(c);
                                            }
                                            else
                                            {
                                                ServerPerfCountersList.Add(c);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Debug.WriteLine("Error processing server perf counter: " + c.Cntr + " - " + ex.Message);
                                        }
                                    }
                                }
                            }
                        }

                        // The loop runs once per entry of the other-CPU list, and each pass
                        // removes the first entry of both lists, which empties them when they have
                        // the same length. The SQL CPU list must hold at least as many entries, or
                        // RemoveAt throws. The SQL CPU list is then refilled from RingBufferCpu,
                        // and the other-CPU list from RingBufferNonCpu below.
                        if (ServerResponse.RingBufferCpu != null)
                        {
                            for (var z = ListRingBufferOtherCpu.Count; z > 0; z--)
                            {
                                ListRingBufferOtherCpu.RemoveAt(0);
                                ListRingBufferSqlCpu.RemoveAt(0);
                            }

                            /* Fill in the ring buffer list...serialization was doing a precision cut-off on the datetime log */
                            foreach (var pair in ServerResponse.RingBufferCpu)
                            {
                                // The key is turned into text and parsed back with the current
                                // culture into a new DateTime, and each value is stored as a
                                // double.
                                ListRingBufferSqlCpu.Add(
                                    new KeyValuePair<DateTime, double>(
                                        DateTime.Parse(pair.Key.ToString()),
                                        pair.Value));
                            }
                        }

                        // The other-CPU list is emptied only by the loop above, which runs when
                        // RingBufferCpu is present. If only RingBufferNonCpu arrives, its points
                        // are appended after the existing ones.
                        if (ServerResponse.RingBufferNonCpu != null)
                        {
                            foreach (var pair in ServerResponse.RingBufferNonCpu)
                            {
                                ListRingBufferOtherCpu.Add(
                                    new KeyValuePair<DateTime, double>(
                                        DateTime.Parse(pair.Key.ToString()),
                                        pair.Value));
                            }
                        }

                        // Called only after both ring buffer lists have been rebuilt for this
                        // snapshot.
                        SetCpuVarsFromRingBuffer();

                        /* Remove the sessions which mention MINIDBA if prefs active */
                        if (IncludeMiniDbaSessions == false)
                        {
                            // This removes entries from the response's own list, and
                            // ServerResponse is the same object, so they are gone from the stored
                            // snapshot too. A session with a null Program is kept.
                            if (response.SessionRequests != null)
                            {
                                // ToList gathers the matches before any removal; removing from a
                                // List while the Where query is still enumerating it would throw
                                // InvalidOperationException. ToUpper makes the match ignore letter
                                // case.
                                List<SessionRequest> toRemoveList = response.SessionRequests
                                    .Where(x => x.Program != null && x.Program.ToUpper().Contains("MINIDBA")).ToList();
                                foreach (SessionRequest toRemove in toRemoveList)
                                    response.SessionRequests.Remove(toRemove);
                            }
                        }

                        /* Full Session Request Details */
                        lock (SessionRequests)
                        {
                            // The full session list is preferred. Sessions are built from the
                            // compact BasicRequests only when that list is null or empty. Those
                            // entries fill just the session id, request id, blocking spid,
                            // database and status, and leave every other field at its default.
                            SessionRequests.Clear();
                            if (response.SessionRequests != null && response.SessionRequests.Count > 0)
                            {
                                foreach (var sessReq in response.SessionRequests)
                                {
                                    SessionRequests.Add(sessReq);
                                }
                            }
                            else if (response.BasicRequests != null)
                            {
                                foreach (var basReq in response.BasicRequests)
                                {
                                    SessionRequest sessReq = new SessionRequest();
                                    sessReq.SessionId = basReq.SId;
                                    sessReq.RequestId = basReq.RId;
                                    sessReq.BlockingSpid = basReq.BlId;
                                    sessReq.DbName = basReq.Db;
                                    sessReq.Status = basReq.St;
                                    SessionRequests.Add(sessReq);
                                }
                            }
                        }

                        /* Simply rebuilds the blocking chains - must be done after creating SessionRequests */
                        BuildRequestsFromMainList();

                        /* Process Index-Activity */
                        DbIndexActivity.Clear();
                        // Index activity is always cleared and refilled in column order. It is
                        // then handed to ProcessIndexActivity together with the measured refresh
                        // interval computed earlier.
                        var dbIdxActs = ServerResponse.DbIndexActivity;
                        if (dbIdxActs != null)
                            foreach (var act in dbIdxActs)
                            {
                                DbIndexActivity.Rows.Add(act.dbname,
                                    act.user_seeks,
                                    act.user_scans,
                                    act.user_lookups,
                                    act.user_updates);
                            }

                        // Uses actualRefreshInterval, the measured gap of at least 1 second, not
                        // the configured interval.
                        ProcessIndexActivity(actualRefreshInterval);

                        /* Get latest deadlocks */
                        if (response.NewDeadlocks != null && response.NewDeadlocks.Count > 0)
                        {
                            // Each new deadlock is added to the existing Deadlocks collection
                            // instead of replacing it. A line with the count is then written both
                            // to debug output and to the logger.
                            foreach (var deadlock in response.NewDeadlocks)
                            {
                                Deadlocks.AddExistingDeadlock(deadlock);
                            }

                            var logMessage = response.NewDeadlocks.Count.ToString() +
                                             " new deadlocks received from service for server: " +
                                             ServerName;
                            Debug.WriteLine(logMessage);
                            logger.Info(logMessage);
                        }

                        /* singeluns */
                        if (pointInTimeCounters.Count > 0)
                        {
                            // pointInTimeCounters must not be null: its Count is read without a
                            // check, so a null collection throws, which the outer catch logs, and
                            // every later step is skipped. Values are parsed with invariant
                            // culture, and one that does not parse throws the same way. A response
                            // with no counters keeps all of these values from the previous
                            // snapshot.
                            TotalReads = double.Parse(pointInTimeCounters["TotalReads"], provider);
                            TotalWrites = double.Parse(pointInTimeCounters["TotalWrites"], provider);
                            DeadLocksSec = double.Parse(pointInTimeCounters["DeadLocksSec"], provider);

                            /* SQL Server */
                            BatchRequestsSec =
                                double.Parse(pointInTimeCounters["BatchRequestsSec"], provider);
                            BufferPageLookupsSec =
                                double.Parse(pointInTimeCounters["BufferPageLookupsSec"], provider);
                            BufferLazyWritesSec =
                                double.Parse(pointInTimeCounters["BufferLazyWritesSec"], provider);
                            BufferReadaheadPagesSec =
                                double.Parse(pointInTimeCounters["BufferReadaheadPagesSec"], provider);
                            SQLCompilationsSec =
                                double.Parse(pointInTimeCounters["SQLCompilationsSec"], provider);
                            SQLReCompilationsSec =
                                double.Parse(pointInTimeCounters["SQLReCompilationsSec"], provider);
                            BulkCopyThroughputSec =
                                double.Parse(pointInTimeCounters["BulkCopyThroughputSec"], provider);
                            ShrinkDataMovementMBytesSec =
                                double.Parse(pointInTimeCounters["ShrinkDataMovementMBytesSec"],
                                    provider);
                            BackupRestoreThroughputSec =
                                double.Parse(pointInTimeCounters["BackupRestoreThroughputSec"],
                                    provider);

                            /* Availability Replica */
                            ErrorsSecTotal =
                                double.Parse(pointInTimeCounters["ErrorsSecTotal"], provider);
                            BufferPagePhysicalReadsSec =
                                double.Parse(pointInTimeCounters["BufferPagePhysicalReadsSec"],
                                    provider);
                            // The key read here is BufferPagesPhysicalWritesSec, with Pages in the
                            // plural, while the property is BufferPagePhysicalWritesSec. Renaming
                            // either one must keep the key matching what the response carries.
                            BufferPagePhysicalWritesSec =
                                double.Parse(pointInTimeCounters["BufferPagesPhysicalWritesSec"],
                                    provider);
                            WriteTransactionsSec =
                                double.Parse(pointInTimeCounters["WriteTransactionsSec"], provider);
                            PageCompressionAttemptsSec =
                                double.Parse(pointInTimeCounters["PageCompressionAttemptsSec"],
                                    provider);
                            PagesCompressedSec =
                                double.Parse(pointInTimeCounters["PagesCompressedSec"], provider);

                            /* Buffer */
                            BufferFreePages = double.Parse(pointInTimeCounters["BufferFreePages"], provider);
                            BufferTotalPages = double.Parse(pointInTimeCounters["BufferTotalPages"], provider);
                            BufferTargetPages =
                                double.Parse(pointInTimeCounters["BufferTargetPages"], provider);
                            BufferDatabasePages =
                                double.Parse(pointInTimeCounters["BufferDatabasePages"], provider);
                            BufferStolenPages =
                                double.Parse(pointInTimeCounters["BufferStolenPages"], provider);
                            BufferReservedPages =
                                double.Parse(pointInTimeCounters["BufferReservedPages"], provider);

                            /* General Server */
                            UserConnections = double.Parse(pointInTimeCounters["UserConnections"], provider);
                            LogicalConnections =
                                double.Parse(pointInTimeCounters["LogicalConnections"], provider);
                            TransactionsGS = double.Parse(pointInTimeCounters["TransactionsGS"], provider);
                            ProcessesBlocked =
                                double.Parse(pointInTimeCounters["ProcessesBlocked"], provider);

                            /* General Statistics */
                            ActiveTempTables =
                                double.Parse(pointInTimeCounters["ActiveTempTables"], provider);

                            /* Buffer Manager */
                            BufferCacheHitRatio =
                                double.Parse(pointInTimeCounters["BufferCacheHitRatio"], provider);
                            BufferPageLifeExpectancy =
                                double.Parse(pointInTimeCounters["BufferPageLifeExpectancy"], provider);

                            /* Plan Cache */
                            PlanCacheHitRatio =
                                double.Parse(pointInTimeCounters["PlanCacheHitRatio"], provider);
                            PlanCachePages = double.Parse(pointInTimeCounters["PlanCachePages"], provider);
                            PlanCacheObjects = double.Parse(pointInTimeCounters["PlanCacheObjects"], provider);
                            PlanCacheObjectsInUse =
                                double.Parse(pointInTimeCounters["PlanCacheObjectsInUse"], provider);

                            /* Locks */
                            LockRequestsSec = double.Parse(pointInTimeCounters["LockRequestsSec"], provider);
                            LockTimeoutsSec = double.Parse(pointInTimeCounters["LockTimeoutsSec"], provider);
                            LockWaitsSec = double.Parse(pointInTimeCounters["LockWaitsSec"], provider);
                            LockWaitTime = double.Parse(pointInTimeCounters["LockWaitTime"], provider);
                            LockAvgWaitTimeMs =
                                double.Parse(pointInTimeCounters["LockAvgWaitTimeMs"], provider);
                            LockAvgWaitTimeBase =
                                double.Parse(pointInTimeCounters["LockAvgWaitTimeBase"], provider);

                            /* db only */
                            DataFilesSizeKb = float.Parse(pointInTimeCounters["DataFilesSizeKb"], provider);

                            /* logs */
                            LogFilesSizeKb = double.Parse(pointInTimeCounters["LogFilesSizeKb"], provider);
                            LogFilesUsedSizeKb =
                                double.Parse(pointInTimeCounters["LogFilesUsedSizeKb"], provider);
                            PercentLogUsed = double.Parse(pointInTimeCounters["PercentLogUsed"], provider);
                            ActiveTransactions =
                                double.Parse(pointInTimeCounters["ActiveTransactions"], provider);
                            TransactionsSec = double.Parse(pointInTimeCounters["TransactionsSec"], provider);
                            LogCacheReadsSec = double.Parse(pointInTimeCounters["LogCacheReadsSec"], provider);
                            BulkCopyRowsSec = double.Parse(pointInTimeCounters["BulkCopyRowsSec"], provider);
                            LogFlushesSec = double.Parse(pointInTimeCounters["LogFlushesSec"], provider);
                            LogBytesFlushedSec =
                                double.Parse(pointInTimeCounters["LogBytesFlushedSec"], provider);
                            LogFlushWaitsSec = double.Parse(pointInTimeCounters["LogFlushWaitsSec"], provider);
                            LogFlushWaitTime = double.Parse(pointInTimeCounters["LogFlushWaitTime"], provider);
                            LogTruncations = double.Parse(pointInTimeCounters["LogTruncations"], provider);
                            LogGrowths = double.Parse(pointInTimeCounters["LogGrowths"], provider);
                            LogShrinks = double.Parse(pointInTimeCounters["LogShrinks"], provider);

                            /* access methods*/
                            FullScansSec = double.Parse(pointInTimeCounters["FullScansSec"], provider);
                            RangeScansSec = double.Parse(pointInTimeCounters["RangeScansSec"], provider);
                            ProbeScansSec = double.Parse(pointInTimeCounters["ProbeScansSec"], provider);
                            IndexSearchesSec = double.Parse(pointInTimeCounters["IndexSearchesSec"], provider);
                            FreeSpaceScansSec =
                                double.Parse(pointInTimeCounters["FreeSpaceScansSec"], provider);
                            PagesAllocatedSec =
                                double.Parse(pointInTimeCounters["PagesAllocatedSec"], provider);
                            ExtentsAllocatedSec =
                                double.Parse(pointInTimeCounters["ExtentsAllocatedSec"], provider);
                            MixedPageAllocationsSec =
                                double.Parse(pointInTimeCounters["MixedPageAllocationsSec"], provider);
                            ExtentDeallocationsSec =
                                double.Parse(pointInTimeCounters["ExtentDeallocationsSec"], provider);
                            PageDeallocationsSec =
                                double.Parse(pointInTimeCounters["PageDeallocationsSec"], provider);
                            PageSplitsSec = double.Parse(pointInTimeCounters["PageSplitsSec"], provider);
                            TableLockEscalationsSec =
                                double.Parse(pointInTimeCounters["TableLockEscalationsSec"], provider);

                            /* Errors */
                            ErrorsSecDBOffline =
                                double.Parse(pointInTimeCounters["ErrorsSecDBOffline"], provider);
                            ErrorsSecKillConnection =
                                double.Parse(pointInTimeCounters["ErrorsSecKillConnection"], provider);
                            ErrorsSecUser = double.Parse(pointInTimeCounters["ErrorsSecUser"], provider);
                            ErrorsSecInfo = double.Parse(pointInTimeCounters["ErrorsSecInfo"], provider);

                            /* Memory Manager */
                            ConnectionMemoryKB =
                                double.Parse(pointInTimeCounters["ConnectionMemoryKB"], provider);
                            GrantedWorkspaceMemoryKB =
                                double.Parse(pointInTimeCounters["GrantedWorkspaceMemoryKB"], provider);
                            LockMemoryKB = double.Parse(pointInTimeCounters["LockMemoryKB"], provider);
                            MaximumWorkspaceMemoryKB =
                                double.Parse(pointInTimeCounters["MaximumWorkspaceMemoryKB"], provider);
                            OptimizerMemoryKB =
                                double.Parse(pointInTimeCounters["OptimizerMemoryKB"], provider);
                            SQLCacheMemoryKB = double.Parse(pointInTimeCounters["SQLCacheMemoryKB"], provider);
                            InstanceTargetKB = double.Parse(pointInTimeCounters["InstanceTargetKB"], provider);
                            InstanceTotalKB = double.Parse(pointInTimeCounters["InstanceTotalKB"], provider);

                            /* Transactions */
                            Transactions = double.Parse(pointInTimeCounters["Transactions"], provider);
                            LongestTransactionRunningTime =
                                double.Parse(pointInTimeCounters["LongestTransactionRunningTime"], provider);
                            FreeSpaceInTempdbKB =
                                double.Parse(pointInTimeCounters["FreeSpaceInTempdbKB"], provider);

                            /*  Advanced */
                            LockWaits = double.Parse(pointInTimeCounters["LockWaits"], provider);
                            MemoryGrantQueueWaits =
                                double.Parse(pointInTimeCounters["MemoryGrantQueueWaits"], provider);
                            LogWriteWaits = double.Parse(pointInTimeCounters["LogWriteWaits"], provider);
                            LogBufferWaits = double.Parse(pointInTimeCounters["LogBufferWaits"], provider);
                            NetworkIOWaits = double.Parse(pointInTimeCounters["NetworkIOWaits"], provider);
                            PageLatchWaits = double.Parse(pointInTimeCounters["PageLatchWaits"], provider);
                            NonPageLatchWaits =
                                double.Parse(pointInTimeCounters["NonPageLatchWaits"], provider);
                            WaitsForWorker = double.Parse(pointInTimeCounters["WaitsForWorker"], provider);
                            // CursorsKB is parsed as a long, so a fractional value throws. The
                            // CPU, packet and error totals below are floats, which hold about
                            // seven significant digits; for example, float.Parse of 123456789
                            // stores 123456792.
                            CursorsKB = long.Parse(pointInTimeCounters["CursorsKB"], provider);
                            TotalCpuMs = float.Parse(pointInTimeCounters["TotalCpuMs"], provider);
                            TotalPacketsSent = float.Parse(pointInTimeCounters["TotalPacketsSent"], provider);
                            TotalPacketsReceived =
                                float.Parse(pointInTimeCounters["TotalPacketsReceived"], provider);
                            TotalPacketErrors =
                                float.Parse(pointInTimeCounters["TotalPacketErrors"], provider);
                            ErrorsSec = float.Parse(pointInTimeCounters["ErrorsSec"], provider);

                            /* Windows Server */
                            OsAvailableMb = double.Parse(pointInTimeCounters["OsAvailableMb"], provider);
                            PhysicalMemoryInUseMb =
                                double.Parse(pointInTimeCounters["PhysicalMemoryInUseMb"], provider);
                            FreeListStallsSec =
                                double.Parse(pointInTimeCounters["FreeListStallsSec"], provider);
                            MemoryGrantsPending =
                                double.Parse(pointInTimeCounters["MemoryGrantsPending"], provider);
                            MemoryGrantsOutstanding =
                                double.Parse(pointInTimeCounters["MemoryGrantsOutstanding"], provider);
                            MemoryPagesSec = double.Parse(pointInTimeCounters["MemoryPagesSec"], provider);


                            // The two memory state descriptions are stored as text, without
                            // parsing.
                            SystemMemoryStateDesc = pointInTimeCounters["SystemMemoryStateDesc"];
                            SystemMemoryStateDescShort =
                                pointInTimeCounters["SystemMemoryStateDescShort"];

                        }

                        // needsUpdate is still true here, so UpdateLists receives true on every
                        // connected refresh, after all point-in-time counters have been set.
                        UpdateLists(needsUpdate);

                        // Wait statistics are compared with the previous snapshot kept in
                        // SavedWaitsTable. This produces the changes in this refresh
                        // (ListCurrentWaits), running sums of changes (ListAccumulatingWaits) and
                        // the latest cumulative values (ListTotalWaits). A response without waits
                        // sets WaitsBeingSkipped and leaves all of these untouched.
                        if (ServerResponse.Waits != null && ServerResponse.Waits.Count > 0)
                        {
                            WaitsBeingSkipped = false;

                            /* Load the ds into the datatable */
                            Waits.Clear();
                            foreach (var row in ServerResponse.Waits)
                            {
                                // Columns in order: wait type, percent of all waits, wait time,
                                // signal wait time, max wait time, waiting task count and percent
                                // of monitored waits. The loop below reads them back by these
                                // positions.
                                Waits.Rows.Add(row.WaitType, row.PcOfAllWaitTypes, row.WaitTime,
                                    row.SignalWaitTime, row.MaxWaitTime, row.WaitingTasksCount,
                                    row.PcOfMonitoredWaitTypes);
                            }

                            /* Mark all the saved waits as not changed */
                            foreach (WaitTotal o in ListTotalWaits)
                            {
                                // Every total is reset to unchanged. Afterwards HasChanged is true
                                // only for totals created in this snapshot or whose wait time
                                // changed in it.
                                o.HasChanged = false;
                            }

                            for (var i = 0; i < ListTotalWaits.Count; i++)
                            {
                                ListTotalWaits[i].HasChanged = false;
                            }

                            // restarted becomes true when a tracked wait time is found smaller
                            // than its stored value. tempWaitChangesList collects each wait type's
                            // positive growth in this refresh and becomes ListCurrentWaits at the
                            // end.
                            var restarted = false;
                            var tempWaitChangesList = new List<WaitChange>();
                            // The sum of the wait-time column over all rows is the denominator of
                            // each row's share. For example, wait times of 300, 100 and 600 give a
                            // sum of 1000, so the first row's share is 30.
                            float sum = 0;
                            foreach (DataRow myRow in Waits.Rows)
                            {
                                sum += float.Parse(myRow[2].ToString());
                            }

                            foreach (DataRow r in Waits.Rows)
                            {
                                /* Do the math */
                                var fresh_wait_name = (string)r[0];
                                // Values are read back from the table as text and parsed with the
                                // current culture. The integer columns are parsed as long, so a
                                // fractional wait time would throw.
                                var pc_wait = float.Parse(r[1].ToString());
                                var ms_wait = long.Parse(r[2].ToString());
                                var ms_signal = long.Parse(r[3].ToString());
                                var ms_max = long.Parse(r[4].ToString());
                                var wt_count = long.Parse(r[5].ToString());
                                float pc_of_monitored_waits = 0;

                                // A row with zero wait time gets no share, and the next check
                                // skips it entirely, so it creates and updates nothing.
                                if (ms_wait > 0)
                                {
                                    pc_of_monitored_waits = ms_wait / sum * 100;
                                }

                                if (ms_wait > 0)
                                {
                                    // An empty SavedWaitsTable means this is the first snapshot.
                                    // Every waiting type gets a total, but no change is recorded,
                                    // since there is nothing to subtract from.
                                    if (SavedWaitsTable.Rows.Count == 0)
                                    {
                                        // The constructor receives the current cumulative values,
                                        // and CalcTotals is called on the new total straight away.
                                        var newWt = new WaitTotal(fresh_wait_name,
                                            pc_wait, ms_wait,
                                            ms_signal, ms_max, wt_count,
                                            pc_of_monitored_waits);
                                        newWt.CalcTotals();
                                        newWt.HasChanged = true;

                                        ListTotalWaits.Add(newWt);
                                    }
                                    else
                                    {
                                        /* Check it vs original list  */
                                        foreach (DataRow myRow in SavedWaitsTable.Rows)
                                        {
                                            // Only wait types present in the previous snapshot are
                                            // processed in this branch. A type seen for the first
                                            // time is ignored now and picked up on the next
                                            // refresh, when it is in SavedWaitsTable.
                                            if (fresh_wait_name == myRow[0].ToString())
                                            {
                                                /* Check for brand new row */
                                                if (ListTotalWaits.FirstOrDefault(x =>
                                                        x.WaitType == fresh_wait_name) == null)
                                                {
                                                    /* Add an entirely new row, and calculations */
                                                    var newWt = new WaitTotal(fresh_wait_name,
                                                        pc_wait, ms_wait,
                                                        ms_signal, ms_max, wt_count,
                                                        pc_of_monitored_waits);
                                                    newWt.CalcTotals();
                                                    newWt.HasChanged = true;
                                                    ListTotalWaits.Add(newWt);
                                                    /* Since there was no total, we don't have enough info to find if it was cleared - so wait for totals to match up */
                                                    var wtChange = ms_wait - (long)myRow[2];
                                                    // The change against the saved snapshot is recorded
                                                    // both as an accumulating total and as this
                                                    // refresh's change; for example, a saved 5000 and a
                                                    // current 5600 give 600. The cast (long)myRow[2]
                                                    // unboxes the stored cell, so that column must hold
                                                    // a long. A negative change marks a restart and
                                                    // stops scanning saved rows for this wait type.
                                                    if (wtChange > 0)
                                                    {
                                                        ListAccumulatingWaits
                                                            .Add(new WaitChange
                                                            {
                                                                WaitType = fresh_wait_name,
                                                                WaitTime = wtChange
                                                            });
                                                        tempWaitChangesList.Add(new WaitChange
                                                        {
                                                            WaitType = fresh_wait_name,
                                                            WaitTime = wtChange
                                                        });
                                                    }

                                                    if (wtChange < 0)
                                                    {
                                                        restarted = true;
                                                        break;
                                                    }
                                                }

                                                // After the branch above, a total exists for this
                                                // wait type, either the one found or the one just
                                                // created, and it is now brought up to date with the
                                                // current values.
                                                var ws = ListTotalWaits.FirstOrDefault(x =>
                                                    x.WaitType == fresh_wait_name);
                                                if (ws != null)
                                                {
                                                    // A changed wait time yields ms_dif, the growth
                                                    // since the last applied value. For example, a
                                                    // stored 5000 and a current 5600 give 600, which is
                                                    // added to the accumulating entry (1200 becomes
                                                    // 1800) and recorded as this refresh's change. A
                                                    // drop below the stored value is treated as a
                                                    // restart and stops the scan of saved rows.
                                                    if (ms_wait != ws.WaitTime)
                                                    {
                                                        ws.HasChanged = true;
                                                        var ms_dif = ms_wait - ws.WaitTime;
                                                        if (ms_dif < 0)
                                                        {
                                                            restarted = true;
                                                            break;
                                                        }

                                                        var acw =
                                                            ListAccumulatingWaits.FirstOrDefault(x =>
                                                                x.WaitType == fresh_wait_name);
                                                        if (acw != null)
                                                        {
                                                            var newWt = acw.WaitTime + ms_dif;
                                                            acw.WaitTime = newWt;
                                                        }
                                                        else
                                                        {
                                                            ListAccumulatingWaits.Add(new WaitChange
                                                            {
                                                                WaitType = fresh_wait_name,
                                                                WaitTime = ms_dif
                                                            });
                                                        }

                                                        var tclFwait =
                                                            tempWaitChangesList.FirstOrDefault(x =>
                                                                x.WaitType == fresh_wait_name);
                                                        if (tclFwait != null)
                                                        {
                                                            // This is an assignment, not an addition: if the
                                                            // wait type was already recorded for this refresh in
                                                            // the branch above, its entry is overwritten with
                                                            // ms_dif.
                                                            tclFwait.WaitTime = ms_dif;
                                                        }
                                                        else
                                                        {
                                                            var newWc = new WaitChange
                                                            {
                                                                WaitType = fresh_wait_name,
                                                                WaitTime = ms_dif
                                                            };
                                                            tempWaitChangesList.Add(newWc);
                                                        }

                                                        ws.WaitTime = ms_wait;
                                                        ws.CalcTotals();
                                                    }

                                                    // Percentages are rewritten only when the percent of
                                                    // all waits changed, and the monitored share is
                                                    // refreshed together with it.
                                                    if (pc_wait != ws.PcOfAllWaitTypes)
                                                    {
                                                        ws.PcOfAllWaitTypes = pc_wait;
                                                        ws.PcOfMonitoredWaitTypes = pc_of_monitored_waits;

                                                    }

                                                    // CalcTotals runs again after a change of wait time
                                                    // or signal time, but changes of max wait time and
                                                    // task count do not trigger it.
                                                    if (ms_signal != ws.SignalWaitTime)
                                                    {
                                                        ws.SignalWaitTime = ms_signal;
                                                        ws.CalcTotals();
                                                    }

                                                    if (ms_max != ws.MaxWaitTime)
                                                    {
                                                        ws.MaxWaitTime = ms_max;
                                                    }

                                                    if (wt_count != ws.WaitingTasksCount)
                                                    {
                                                        ws.WaitingTasksCount = wt_count;
                                                    }

                                                    // Once the matching saved row has been handled, the
                                                    // scan of SavedWaitsTable stops. The break after a
                                                    // restart also ends only this inner scan, and the
                                                    // outer loop goes on with the remaining wait types.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }//end of foreach

                            // ListCurrentWaits is rebuilt from this refresh's changes, largest
                            // wait time first.
                            ListCurrentWaits.Clear();
                            var sortedWaitTemps =
                                from wc in tempWaitChangesList
                                orderby wc.WaitTime descending
                                select wc;
                            foreach (var temp in sortedWaitTemps)
                            {
                                ListCurrentWaits.Add(temp);
                            }


                            /* Important - save the last added waits */
                            SavedWaitsTable.Rows.Clear();
                            // The current Waits table is copied into SavedWaitsTable only after
                            // the comparison loop, because that loop needs the previous snapshot.
                            // The next refresh compares against this one.
                            var dtr = Waits.CreateDataReader();
                            SavedWaitsTable.Load(dtr);

                            /* Ently rebuild list if server restarted */
                            if (restarted)
                            {
                                // After a restart, all derived wait lists start over while
                                // SavedWaitsTable already holds the new snapshot. On the next
                                // refresh, every waiting type is recreated through the new-total
                                // branch, with its change measured against this snapshot.
                                ListTotalWaits.Clear();
                                ListCurrentWaits.Clear();
                                ListAccumulatingWaits.Clear();
                            }
                        }
                        else
                        {
                            // Set when the response has no waits; the wait tables and lists keep
                            // their previous contents.
                            WaitsBeingSkipped = true;
                        }
                        
                        // Groups are copied by reference. Replicas and databases are refreshed
                        // only together with groups, and they are iterated without a null check. A
                        // response that carries groups must therefore carry both of those lists as
                        // well, or the refresh stops there.
                        if (ServerResponse.ListAlwaysOnGroups != null)
                        {
                            // The list object is emptied and refilled in place rather than
                            // replaced, so any holder of the same list sees the new groups.
                            ListAlwaysOnGroups.Clear();
                            foreach (var g in ServerResponse.ListAlwaysOnGroups)
                            {
                                ListAlwaysOnGroups.Add(g);
                            }

                            ListAlwaysOnReplicas.Clear();
                            foreach (var debugR in response.ListAlwaysOnReplicas)
                            {
                                // Each replica is copied field by field into a new
                                // AlwaysOnReplica, so the model's list holds its own objects
                                // rather than the response's.
                                var debugRClone = new AlwaysOnReplica();
                                debugRClone.AvailabilityMode = debugR.AvailabilityMode;
                                debugRClone.ConnectedState = debugR.ConnectedState;
                                debugRClone.GroupId = debugR.GroupId;
                                debugRClone.IsLocal = debugR.IsLocal;
                                debugRClone.OperationalState = debugR.OperationalState;
                                debugRClone.RecoveryHealth = debugR.RecoveryHealth;
                                debugRClone.ReplicaId = debugR.ReplicaId;
                                debugRClone.ReplicaServerName = debugR.ReplicaServerName;
                                debugRClone.Role = debugR.Role;
                                debugRClone.SynchronizationHealth = debugR.SynchronizationHealth;
                                ListAlwaysOnReplicas.Add(debugRClone);
                            }

                            ListAlwaysOnDatabases.Clear();
                            foreach (var d in response.ListAlwaysOnDatabases)
                            {
                                // Databases are copied the same way, into new AlwaysOnDatabase
                                // objects.
                                var aod = new AlwaysOnDatabase();
                                aod.DatabaseState = d.DatabaseState;
                                aod.GroupDatabaseId = d.GroupDatabaseId;
                                aod.IsCommitParticipant = d.IsCommitParticipant;
                                aod.IsLocal = d.IsLocal;
                                aod.IsPrimaryReplica = d.IsPrimaryReplica;
                                aod.IsSuspended = d.IsSuspended;
                                aod.Name = d.Name;
                                aod.ReplicaId = d.ReplicaId;
                                aod.SuspendReason = d.SuspendReason;
                                aod.SynchronizationHealth = d.SynchronizationHealth;
                                aod.SynchronizationState = d.SynchronizationState;
                                ListAlwaysOnDatabases.Add(aod);
                            }
                        }

                        /* Update SqlDb collection list */
                        try
                        {
                            // Child databases are refreshed in parallel under ChildDbsLock, each
                            // one also locked on its own object during its refresh.
                            // Parallel.ForEach returns only after every database has finished, so
                            // ChildDbsLock is held throughout. Failures arrive wrapped in an
                            // AggregateException, whose message is logged at info level without
                            // stopping the rest of the method.
                            lock (ChildDbsLock)
                            {
                                Parallel.ForEach(ChildSqlDbs, db =>
                                {
                                    lock (db)
                                        db.RefreshData();
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Info("ChildSqlDbs.RefreshData(): " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the steps above ends the connected branch at that point.
                    // Values already applied stay, and those not yet reached keep their previous
                    // state.
                    logger.Error(ex, "RefreshServiceData ex for " + response.Name);
                }
                finally
                {
                    // Raised on every call, whether the snapshot was connected, disconnected or
                    // failed. It is raised while _refreshServiceDataLock is still held and
                    // UpdatingFromServerSuspendReUpdating is still true.
                    OnDataRefreshed(new EventArgs());
                    UpdatingFromServerSuspendReUpdating = false;
                }
            }
        }
    }
}
