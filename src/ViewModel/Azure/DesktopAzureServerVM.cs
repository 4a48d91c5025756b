/*
 * Drives one Azure server node of a WPF tree view: it builds the tree's database child nodes,
 * keeps them in sync with the server model, and turns refresh results into status text, icons and
 * an alert count. It works in one of two modes chosen by App.IsConnectedToPriteZaService. In
 * service mode, data arrives through the proxy and the model's DataRefreshed event. That event is
 * marshalled to the captured UI dispatcher and applied by UpdateFromServerStatusResponse. In
 * direct mode, the connection timer drives each tick. The Children collection, PoolsVm and
 * DbSummaryVm are shared by LoadChildren, AddNewChildDb and OrderChildren. Every sort strips the
 * non-database nodes, so each caller must append the pool and summary nodes again afterwards.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Interfaces;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;

using quateRo.Model.Azure;

using LogicNP.CryptoLicensing;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;


namespace quateRo.ViewModel.Azure {
    /// <summary>
    /// Tree node for an Azure server in the desktop app. It keeps one child node per database,
    /// sorted by name, with the elastic-pool summary node last, and sums their alerts into
    /// AlertsCountStatus. Refreshes come through the service proxy when
    /// App.IsConnectedToPriteZaService is true, otherwise from the direct-connection timer.
    /// </summary>
    public partial class DesktopAzureServerVM : AzureServerVM {



        /// <summary>
        /// Guards LoadChildren against running twice at once. A call made while an earlier one is
        /// still awaiting returns at once, and the finally block in LoadChildren clears the flag
        /// even when loading fails.
        /// </summary>
        protected bool _isPopulatingChildren;

        /// <summary>
        /// Created lazily, by SetupDesktopUi's queued UI action or by LoadChildren, whichever runs
        /// first. It is kept after the sorted database nodes in Children.
        /// </summary>
        public AzureElasticPoolSummaryVM PoolsVm;
        /// <summary>
        /// Created only in LoadChildren. Until then it is null, so UpdateFromServerStatusResponse
        /// skips re-adding it.
        /// </summary>
        public AzureDbSummaryVM DbSummaryVm;
        private string _userName;
        private string _passWord;
        /// <summary>
        /// UpdateTreeNodeUi writes this field directly rather than through AlertsCount, so a
        /// recount changes AlertsCountStatus without raising a change notification for AlertsCount.
        /// </summary>
        private int _alertsCount;


        /// <summary>
        /// The setter raises PropertyChanged only when the value really changes, so assigning the
        /// same count again is silent.
        /// </summary>
        public int AlertsCount
        {
            get { return _alertsCount; }
            set
            {
                if (_alertsCount == value)
                {
                    return;
                }

                _alertsCount = value;
                OnPropertyChanged("AlertsCount");
            }
        }



        /// <summary>
        /// Tooltip texts for the memory, disk and performance displays. Each one is filled once in
        /// SetupDesktopUi.
        /// </summary>
        public string TtDiskReads { get; set; }
        public string TtDiskWrites { get; set; }
        public string TtFree { get; set; }
        public string TtDatabase { get; set; }
        public string TtStolen { get; set; }
        public string TtReserved { get; set; }



        public string TtBufferLookups { get; set; }
        public string TtBufferLazyWrites { get; set; }
        public string TtBufferReadAheadPages { get; set; }



        public string TtCompBatches { get; set; }
        public string TtComps { get; set; }
        public string TtRecomps { get; set; }


        public string TtScans { get; set; }
        public string TtSeeks { get; set; }
        public string TtLookups { get; set; }
        public string TtUpdates { get; set; }



        public string TtNetworkReceived { get; set; }
        public string TtNetworkSent { get; set; }
        public string TtNetworkError { get; set; }

        public string TtBufferCacheRatio { get; set; }
        public string TtPlanCacheRatio { get; set; }
        public string TtBulkCopy { get; set; }
        public string TtBackupRestore { get; set; }
        public string TtShrink { get; set; }

        /// <summary>
        /// Help links paired with the displayed server properties and counters. All are assigned in
        /// SetupDesktopUi.
        /// </summary>
        public Uri Url_MaxServerMemoryMb { get; set; }
        public Uri Url_ProductLevel { get; set; }
        public Uri Url_EngineEdition { get; set; }
        public Uri Url_ProductEdition { get; set; }
        public Uri Url_InstanceName { get; set; }
        public Uri Url_IsClustered { get; set; }
        public Uri Url_IsIntegratedSecurityOnly { get; set; }
        public Uri Url_LicenseType { get; set; }
        public Uri Url_NumLicenses { get; set; }
        public Uri Url_IsFullTextInstalled { get; set; }
        public Uri Url_Collation { get; set; }
        public Uri Url_ComparisonStyle { get; set; }
        public Uri Url_BuildClrVersion { get; set; }
        public Uri Url_SqlCharSetName { get; set; }
        public Uri Url_SqlSortOrderName { get; set; }
        public Uri Url_DataFilesSizeMb { get; set; }
        public Uri Url_LogFilesSizeMb { get; set; }
        public Uri Url_TraceCount { get; set; }
        public Uri Url_TraceFlagCount { get; set; }
        public Uri Url_BufferCacheMb { get; set; }
        public Uri Url_BufferTargetMb { get; set; }
        public Uri Url_BufferPageLifeExpectancy { get; set; }
        public Uri Url_PlanCacheMb { get; set; }
        public Uri Url_PlanCacheObjects { get; set; }
        public Uri Url_PlanCacheObjectsInUse { get; set; }

        public Uri UrlFree { get; set; }
        public Uri UrlDatabase { get; set; }
        public Uri UrlStolen { get; set; }
        public Uri UrlReserved { get; set; }
        public Uri UrlBufferManager { get; set; }
        public Uri UrlComps { get; set; }
        public Uri UrlIndexActivity { get; set; }
        public Uri UrlNetworkIo { get; set; }
        public Uri UrlDiskIo { get; set; }
        public Uri UrlSessions { get; set; }
        public Uri UrlBufferCacheRatio { get; set; }
        public Uri UrlPlanCacheRatio { get; set; }
        public Uri UrlBulkCopy { get; set; }
        public Uri UrlBackupRestore { get; set; }
        public Uri UrlShrink { get; set; }
        /// <summary>
        /// Captured in the constructor from whichever thread builds the instance.
        /// AzureServerDataRefreshed posts its work here, so the node should be constructed on the
        /// UI thread for those updates to reach the UI.
        /// </summary>
        public Dispatcher UIDispatcher { get; set; }
        public AzureServerStatusResponse InitialStatusResponse;


        public DesktopAzureServerVM() : base(false) { }


        /// <summary>
        /// The base constructor receives a LogManager whose size limits and execution-plan
        /// threshold come from the application settings. The body then runs in order: it sets up
        /// icons, links and tooltips, captures the dispatcher, forwards logger exceptions to the
        /// app, and starts the server-group lookup. An unlicensed node stops there. A licensed node
        /// in service mode loads its children on the thread pool. In direct mode, the constructor
        /// loads no children.
        /// </summary>
        public DesktopAzureServerVM(string name, string username, string password, int interval,
            XElement serverConfigXml = null, bool isLicensed = false) : base(name, username, password, interval,
            App.LocalAppDataFolder, new LogManager(App.LogFolder, logTemplateFilePath: Helper.GetTemplateFilePath("logtemplate.db"),
                                        totalLogsMaxSizeMb: Properties.Settings.Default.TotalLogsMaxSizeMb,
                                        individualLogMaxSizeMb: Properties.Settings.Default.IndividualLogMaxSizeMb,
                                        logExePlanThresholdSeconds: Properties.Settings.Default.LogExePlanThresholdSeconds,
                                        aITelemetry: App.AITelemetry), serverConfigXml, isLicensed)
        {
            SetupDesktopUi();
            UIDispatcher = Dispatcher.CurrentDispatcher;
            LogManager.ExceptionEmitted += App.HandleExceptionsEmitted;
            // The returned Task is not awaited, so ServerGroupName fills in later, after the
            // constructor has returned.
            GetServerGroup();

            if (isLicensed == false)
            {
                SetUnlicensed();
                return;
            }

            if (App.IsConnectedToPriteZaService) {
                Task.Run(() => LoadChildren());
            }

        }



        /// <summary>
        /// Builds the Azure model for this node's name and credentials and registers it with the
        /// base class. Removing the refresh handler before adding it keeps a single subscription if
        /// the model is created again for the same instance.
        /// </summary>
        protected override void CreateServerModel(string username, string password)
        {
            ServerModel = new AzureServer(Name, username, password, 5);
            AzureServer = (AzureServer)ServerModel;
            SetServerModel(ServerModel);

            AzureServer.DataRefreshed -= AzureServerDataRefreshed;
            AzureServer.DataRefreshed += AzureServerDataRefreshed;
        }


        /// <summary>
        /// Sets the icon paths for the running, disconnected and stopped states. It then queues
        /// UI-thread work and assigns the help links and tooltip texts. The queued work runs later,
        /// after this method and usually after the constructor have returned.
        /// </summary>
        protected override void SetupDesktopUi()
        {
            base.SetupDesktopUi();

            _enabledIconPath = @"Images\azure_server_database_blue.png";
            _disabledIconPath = @"Images\server_database_disconnected.png";
            _stoppedIconPath = @"Images\azure_server_database_stopped.png";

            // Runs asynchronously on the application dispatcher. The only-one-child check targets
            // the placeholder node that lets the tree show an expander before real children exist.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // replace dummy child
                if (Children.Count == 1)
                {
                    Children.RemoveAt(0);
                }
                #region Azure

                if (PoolsVm == null)
                {
                    PoolsVm = new AzureElasticPoolSummaryVM(this);
                }

                #endregion Azure
            }));

            Url_MaxServerMemoryMb = new Uri(@"http://msdn.microsoft.com/en-us/library/ms180797(v=sql.105).aspx");
            UrlDiskIo = new Uri(@"http://technet.microsoft.com/en-us/library/cc966412.aspx");
            UrlSessions = new Uri(@"http://msdn.microsoft.com/en-us/library/ms176013.aspx");
            Url_ProductLevel = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_EngineEdition = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_ProductEdition = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_InstanceName = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_IsClustered = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_IsIntegratedSecurityOnly = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_LicenseType = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_NumLicenses = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_IsFullTextInstalled = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_Collation = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_ComparisonStyle = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_BuildClrVersion = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_SqlCharSetName = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_SqlSortOrderName = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_DataFilesSizeMb = new Uri(@"http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            Url_LogFilesSizeMb = new Uri(@"http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            Url_TraceCount = new Uri(@"http://msdn.microsoft.com/en-us/library/ms187933.aspx");
            Url_TraceFlagCount = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188396.aspx");
            Url_BufferCacheMb = new Uri(@"http://msdn.microsoft.com/en-us/library/aa337525.aspx");
            Url_BufferTargetMb = new Uri(@"http://msdn.microsoft.com/en-us/library/aa337525.aspx");
            Url_BufferPageLifeExpectancy = new Uri(@"http://msdn.microsoft.com/en-us/library/ms189628.aspx");
            Url_PlanCacheMb = new Uri(@"http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            Url_PlanCacheObjects = new Uri(@"http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            Url_PlanCacheObjectsInUse = new Uri(@"http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlFree = new Uri(@"http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlDatabase = new Uri(@"http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlStolen = new Uri(@"http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlReserved = new Uri(@"http://blogs.msdn.com/b/sqlqueryprocessing/archive/2010/02/16/understanding-sql-server-memory-grant.aspx");
            UrlBufferManager = new Uri(@"http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlComps = new Uri(@"http://msdn.microsoft.com/en-us/library/ms190911.aspx");
            UrlIndexActivity = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188755.aspx");
            UrlNetworkIo = new Uri(@"http://social.msdn.microsoft.com/Forums/en-US/sqldatabaseengine/thread/15f07605-1c85-4b7f-9706-1d8af1b9b967");
            UrlBufferCacheRatio = new Uri(@"http://msdn.microsoft.com/en-us/library/ms189628.aspx");
            UrlPlanCacheRatio = new Uri(@"http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlBulkCopy = new Uri(@"http://msdn.microsoft.com/en-us/library/ms130809.aspx");
            UrlBackupRestore = new Uri(@"http://msdn.microsoft.com/en-us/library/ms187048.aspx");
            UrlShrink = new Uri(@"http://msdn.microsoft.com/en-us/library/ms189035.aspx");
            TtFree = "Memory used by pages on all free lists\n\nClick for MSDN";
            TtDatabase = "Used by databases\n\nClick for MSDN";
            TtStolen = "Used for miscellaneous server purposes\n (including procedure cache)\n\nClick for MSDN";
            TtReserved = "Used to store temporary rows for sort and hash joins\n\nClick for MSDN";
            TtDiskReads = "Read operations performed by the instance on the underlying storage\n\nClick for Article";
            TtDiskWrites = "Write operations performed by the instance on the underlying storage\n\nClick for Article";
            TtBufferLookups = "Requests to find a page in the buffer pool\n\nClick for MSDN";
            TtBufferLazyWrites = "Buffers written by system process that flushes out dirty, aged buffers\n\nClick for MSDN";
            TtBufferReadAheadPages = "Pages read in anticipation of use\n\nClick for MSDN";
            TtCompBatches = "Number of SQL batch requests\n\nClick for MSDN";
            TtComps = "Compilations\n\nClick for MSDN";
            TtRecomps = "ReCompilations\n\nClick for MSDN";
            TtScans = "User index scans\n\nClick for MSDN";
            TtSeeks = "User index seeks\n\nClick for MSDN";
            TtLookups = "User index lookups\n\nClick for MSDN";
            TtUpdates = "User index updates\n\nClick for MSDN";
            TtNetworkReceived = "Packets received\n\nClick for MSDN";
            TtNetworkSent = "Packets sent\n\nClick for MSDN";
            TtNetworkError = "Packet errors\n\nClick for MSDN";
            TtBufferCacheRatio = "Percentage of pages found in the buffer cache without having to read from disk\n\nClick for MSDN";
            TtPlanCacheRatio = "Ratio between cache hits and lookups.\n\nClick for MSDN";
            TtBulkCopy = "Throughput from bulk copy operations\n\nClick for MSDN";
            TtBackupRestore = "Throughput from backup and restore operations\n\nClick for MSDN";
            TtShrink = "Throughput from shrink operations\n\nClick for MSDN";
        }


        /// <summary>
        /// Timer tick for direct mode only. In service mode the proxy pushes refreshes, so the tick
        /// does nothing. A connection string containing the placeholder marker also skips the tick.
        /// Otherwise the tick does one direct refresh and then recounts the alerts shown on the
        /// node.
        /// </summary>
        protected override void ConnectionCheckTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (App.IsConnectedToPriteZaService) {
                return;
            }

            if (AbstractServerModel.ConnectionString.Contains("Dummy string")) {
                return;
            }

            HandleDirectConnectionTick();
            UpdateTreeNodeUi();
        }


        /// <summary>
        /// The model can raise this from a worker thread, so all work is posted to UIDispatcher at
        /// Background priority. It does not block the caller. Failures inside the try are logged.
        /// OnDataRefreshed and UpdateTreeNodeUi sit outside the try, so they still run after a
        /// failed update.
        /// </summary>
        protected override void AzureServerDataRefreshed(object sender, EventArgs e)
        {
            UIDispatcher.BeginInvoke(
                DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        if (App.IsConnectedToPriteZaService)
                        {
                            // Only service mode has a ServerResponse to apply. In direct mode this
                            // step is skipped, and only the pools and interval are refreshed.
                            UpdateFromServerStatusResponse(((Model.Azure.AzureServer)AzureServer).ServerResponse);
                        }

                        #region Azure

                        if (PoolsVm != null)
                        {
                            PoolsVm.RefreshPools();
                        }

                        #endregion Azure

                        // Shown as text. It becomes null when there is no model, thanks to the
                        // null-conditional operator.
                        RefreshIntervalSecs = AzureServer?.RefreshIntervalSecs.ToString();

                    } catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }

                    OnDataRefreshed(new EventArgs());
                    UpdateTreeNodeUi();
                }));
        }


        /// <summary>
        /// Called for every server when the service reports a stop. The exact, case-sensitive name
        /// match makes only the named node disconnect.
        /// </summary>
        public void HandleServiceStoppedByUser(string serverName)
        {
            if (serverName == Name)
            {
                Disconnect();
            }
        }


        /// <summary>
        /// Clears IsStoppedByUser before connecting, so a later SetUiStopped shows the disconnected
        /// icon rather than the stopped one. The Connect task is discarded. The catch therefore
        /// only sees exceptions thrown before Connect's first await, and later failures surface on
        /// the discarded task instead.
        /// </summary>
        public void HandleServiceStartedByUser(string serverName)
        {
            _logger.Info("HandleServiceStartedByUser: " + serverName);
            try
            {
                if (serverName == Name)
                {
                    IsStoppedByUser = false;
                    _ = Connect();
                }
            } catch (Exception exc)
            {
                Debug.WriteLine(exc.Message);
            }
        }


        /// <summary>
        /// Adds up the displayed alerts of each database child that has an alerter. The ToList
        /// snapshot lets the loop survive changes made to Children meanwhile. For example, two
        /// databases with 3 and 0 alerts give "(3)", and a total of zero clears the status text.
        /// </summary>
        public void UpdateTreeNodeUi()
        {
            // count alerts from my children
            _alertsCount = 0;
            foreach (TreeViewItemVM vm in Children.ToList())
            {
                if (vm is DesktopAzureDbVM)
                {
                    var dbVm = (DesktopAzureDbVM)vm;
                    AlerterVM alerterVm = dbVm.GetAlerterVm();
                    if (alerterVm != null)
                    {
                        _alertsCount += alerterVm.CurrentDisplayedAlertsCollection.Count;
                    }
                }
            }

            if (_alertsCount > 0)
            {
                // has alerts: show them
                AlertsCountStatus = string.Format("({0})", _alertsCount);
            } else
            {
                AlertsCountStatus = "";
            }
        }


        /// <summary>
        /// Applies one service status response. It copies the group and error text, shows the error
        /// panel when an error message is present, and passes the performance-permission flag to
        /// the model. It then adds a node for each reported database that has none yet. Names
        /// missing from ChildDbNames are not removed here; only LoadChildren removes nodes. A null
        /// response leaves everything unchanged, and exceptions are logged rather than thrown.
        /// </summary>
        public void UpdateFromServerStatusResponse(AzureServerStatusResponse serverResponse)
        {
            if (serverResponse == null)
            {
                return;
            }

            try
            {
                ServerGroupName = serverResponse.ServerGroupName;
                ErrorMessage = serverResponse.ErrorMessage;
                ErrorMessageShort = serverResponse.ErrorMessageShort;

                if (String.IsNullOrEmpty(ErrorMessage) == false)
                {
                    ShowErrorPanel = true;
                } else
                {
                    ShowErrorPanel = false;
                }

                // pass this to the model
                AzureServer.HasViewServerPerformanceState = serverResponse.HasViewServerPerformanceState;


                // Set only when a node was added. Only then are the pools refreshed and the pool
                // and summary nodes re-appended.
                bool dbPoolsChanged = false;

                // add new dbs
                foreach (string dbName in serverResponse.ChildDbNames)
                {
                    // look for a vm with this dbname
                    var dbFound = false;
                    // Matches on Name, whereas LoadChildren matches on DbName. A repeated name in
                    // ChildDbNames finds the node added on its first occurrence, so no duplicate
                    // node is created.
                    foreach (TreeViewItemVM vm in Children)
                    {
                        if (vm is DesktopAzureDbVM)
                        {
                            var dbVm = (DesktopAzureDbVM)vm;
                            if (dbVm.Name == dbName)
                            {
                                dbFound = true;
                            }
                        }
                    }

                    if (dbFound == false)
                    {
                        // add a dbvm
                        AddNewChildDb(new DesktopAzureDbVM(dbName, this));
                        dbPoolsChanged = true;
                    }

                }

                if (dbPoolsChanged)
                {
                    // lets update the pool names
                    if (PoolsVm != null)
                    {
                        PoolsVm.RefreshPools();
                    }

                    // AddNewChildDb's reorder took the pools and summary nodes out: put them back.
                    if (PoolsVm != null && !Children.Contains(PoolsVm))
                    {
                        Children.Add(PoolsVm);
                    }
                    if (DbSummaryVm != null && !Children.Contains(DbSummaryVm))
                    {
                        Children.Add(DbSummaryVm);
                    }
                }

                // Runs on every response, whether or not any databases were added.
                RefreshDbMetaData();

                // remove any null children
                Children.Remove(null);

                // The running or paused state follows the error message alone: an empty or null
                // message counts as running.
                if (String.IsNullOrEmpty(ErrorMessage))
                {
                    SetUiRunning();
                } else
                {
                    SetUiStopped();
                }

            } catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }


        /// <summary>
        /// Rebuilds Children so that it holds only the DesktopAzureDbVM nodes, ordered by DbName
        /// with the default string comparer. Every other node is dropped, including PoolsVm and
        /// DbSummaryVm, so callers must append those again. For example, nodes "b", pool, "A"
        /// become "A", "b".
        /// </summary>
        private void OrderChildren()
        {
            if (Children.Contains(PoolsVm))
            {
                Children.Remove(PoolsVm);
            }

            // get list of these child db vms
            List<DesktopAzureDbVM> childDbs = new List<DesktopAzureDbVM>();
            foreach (TreeViewItemVM vm in Children.ToList())
            {
                if (vm is DesktopAzureDbVM)
                {
                    childDbs.Add((DesktopAzureDbVM)vm);
                }
            }

            // clear children
            Children.Clear();

            // reassemble them in order
            foreach (DesktopAzureDbVM vm in childDbs.OrderBy(x => x.DbName))
            {
                Children.Add(vm);
            }
        }


        /// <summary>
        /// Looks up the server group first. In service mode it then re-subscribes the model, each
        /// current database's extended-event handler and the DataRefreshed handler to the proxy.
        /// Each subscription is removed before it is added, so repeated calls do not stack
        /// handlers. In direct mode, only the server group is refreshed.
        /// </summary>
        public async Task Connect()
        {
            await GetServerGroup();
            if (App.IsConnectedToPriteZaService) {
                // Removing then adding keeps one subscription of each handler across repeated
                // Connect calls.
                App.PriteZaServerProxy.AzureServerRefreshed -= ((Model.Azure.AzureServer)AzureServer).OnRefreshServiceData;
                App.PriteZaServerProxy.AzureServerRefreshed += ((Model.Azure.AzureServer)AzureServer).OnRefreshServiceData;

                foreach (TreeViewItemVM child in Children) {
                    if (child is DesktopAzureDbVM) {
                        DesktopAzureDbVM childVm = (DesktopAzureDbVM)child;
                        App.PriteZaServerProxy.ExEventRaised -= childVm.AzureDb.ExEvents.OnExEventReceived;
                        App.PriteZaServerProxy.ExEventRaised += childVm.AzureDb.ExEvents.OnExEventReceived;
                    }
                }

                AzureServer.DataRefreshed -= AzureServerDataRefreshed;
                AzureServer.DataRefreshed += AzureServerDataRefreshed;
                AzureServer.ConnectivityExceptionEmitted -= ConnectivityException;
                AzureServer.ExceptionEmitted -= App.HandleExceptionsEmitted;
            }
        }


        /// <summary>
        /// Saves the interval to this server's entry in the servers file only in direct mode. In
        /// service mode the call does nothing. Write failures are logged, not thrown.
        /// </summary>
        public void SetRefreshInterval(string interval)
        {
            try
            {
                if (!App.IsConnectedToPriteZaService) {
                    Helper.WriteServersFileAttribute(Name, "azure", "RefreshInterval", interval, true);
                }
            } catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }


        /// <summary>
        /// Switches the node to the running look. It shows the static PNG icon instead of the
        /// animated GIF and hides the busy indicator and the error panel. Comparing the old status
        /// first detects a move from a non-running state into running.
        /// </summary>
        public override void SetUiRunning()
        {
            RefreshMenuItemText = "Stop Refreshing";

            // recovering?
            if (ServerStatus != "Running...")
            {
                Debug.WriteLine("Recovering");
            }


            ServerStatus = "Running...";
            TreeDisplayedStatus = "";
            IconPath = _enabledIconPath;
            StartStopMenuIconPath = _enabledIconPath;

            PngIconVisibility = Visibility.Visible;
            GifIconVisibility = Visibility.Collapsed;

            ShowErrorPanel = false;
            DisplayBusyIndicator = false;
        }


        /// <summary>
        /// Switches the node to the paused look. A user stop shows the stopped icon and leaves the
        /// error panel as it is. Any other stop shows the disconnected icon and opens the error
        /// panel.
        /// </summary>
        public override void SetUiStopped()
        {
            RefreshMenuItemText = "Start Refreshing";
            ServerStatus = "Paused";
            TreeDisplayedStatus = "(Paused)";

            DisplayBusyIndicator = false;

            PngIconVisibility = Visibility.Visible;
            GifIconVisibility = Visibility.Collapsed;

            if (IsStoppedByUser)
            {
                IconPath = _stoppedIconPath;
            } else
            {
                IconPath = _disabledIconPath;
                ShowErrorPanel = true;
            }

            Debug.WriteLine("az server vm icon: " + IconPath);
        }


        protected override void AntiHack()
        {
        }


        /// <summary>
        /// Runs synchronously on the UI thread, so the caller waits until it is done. Each database
        /// node is disposed before the base class clears the collection, and nodes of other types
        /// are not disposed here.
        /// </summary>
        protected override void ClearChildren()
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                foreach (TreeViewItemVM vm in Children)
                {
                    if (vm is DesktopAzureDbVM)
                    {
                        DesktopAzureDbVM dbVm = (DesktopAzureDbVM)vm;
                        dbVm.Dispose();
                    }
                }

                base.ClearChildren();
            }));
        }


        /// <summary>
        /// Returns at once if the node is unlicensed, has no model, or is already loading. The
        /// model's database list is refreshed from the service names or straight from the server.
        /// Then, on the UI thread, it adds nodes for new databases, removes and disposes nodes
        /// whose database has gone, refreshes the pools, and appends the pool and summary nodes
        /// last. Errors are logged, and the loading flag is always cleared.
        /// </summary>
        public override async Task LoadChildren()
        {
            if (!IsLicensed) {
                return;
            }

            if (AzureServer == null)
            {
                return;
            }

            if (_isPopulatingChildren)
            {
                return;
            }

            _isPopulatingChildren = true;

            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();


                // a bit different to regular serverVM because of elastic pools
                if (App.IsConnectedToPriteZaService) {
                    // returns only display names via wcf
                    List<string> dbNames = await Task.Run(async () =>
                    {
                        var names = await App.PriteZaServerProxy.Service.GetAzureDbs(AzureServer.Name);
                        return names;
                    });

                    // need full name, so lookup in server model
                    AzureServer.SyncDbNames(dbNames);
                } else {
                    await AzureServer.GetChildDbs();
                }

                // Invoke blocks until the UI work finishes, so UpdatePropsFromXml runs only after
                // Children has been rebuilt.
                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    lock (Children)
                    {

                        #region Azure

                        if (PoolsVm == null)
                        {
                            PoolsVm = new AzureElasticPoolSummaryVM(this);
                        }

                        if (DbSummaryVm == null)
                        {
                            DbSummaryVm = new AzureDbSummaryVM(this);
                        }

                        #endregion Azure

                        try
                        {
                            // Holding the model list's lock keeps it from changing between the add
                            // pass and the removal pass below.
                            lock (AzureServer.ChildAzureDbs)
                            {
                                // add new ones in model
                                foreach (var childDb in AzureServer.ChildAzureDbs.OrderBy(x => x.Name).ToList())
                                {
                                    try
                                    {
                                        #region Azure

                                        // db exists already?
                                        bool containsDb = false;
                                        foreach (TreeViewItemVM vm in Children)
                                        {
                                            if (vm is DesktopAzureDbVM)
                                            {
                                                DesktopAzureDbVM dbVm = (DesktopAzureDbVM)vm;
                                                if (dbVm.DbName == childDb.Name)
                                                {
                                                    containsDb = true;
                                                }
                                            }
                                        }

                                        #endregion Azure

                                        if (containsDb)
                                        {
                                            continue;
                                        }

                                        // In service mode the node is built from the name alone.
                                        // In direct mode it receives the model database object
                                        // itself.
                                        if (App.IsConnectedToPriteZaService)
                                        {
                                            // All vm has is names here
                                            AddNewChildDb(new DesktopAzureDbVM(childDb.Name, this));
                                        } else
                                        {
                                            AddNewChildDb(new DesktopAzureDbVM(childDb, this));
                                        }

                                    } catch (Exception ex)
                                    {
                                        // One failing database is logged and skipped, and the rest
                                        // of the list is still added.
                                        string msg = "Adding azure child db error" + ex.Message;
                                        _logger.Error(msg);
                                    }

                                }

                                //
                                // any vms that do not have a corresponding model, are deleted
                                //
                                List<DesktopAzureDbVM> dbVmsToDelete = new List<DesktopAzureDbVM>();

                                foreach (TreeViewItemVM vm in Children)
                                {
                                    if (vm is DesktopAzureDbVM)
                                    {
                                        DesktopAzureDbVM dbVm = (DesktopAzureDbVM)vm;
                                        // look for a model
                                        bool modelFound = false;
                                        foreach (var dbModel in AzureServer.ChildAzureDbs)
                                        {
                                            #region Azure
                                            if (dbVm.DbName == dbModel.Name)
                                            {
                                                modelFound = true;
                                                break;
                                            }

                                            #endregion Azure
                                        }

                                        // no model found? then delete the vm
                                        if (!modelFound)
                                        {
                                            dbVmsToDelete.Add(dbVm);
                                        }
                                    }
                                }

                                foreach (var dbVmToDelete in dbVmsToDelete)
                                {
                                    Children.Remove(dbVmToDelete);
                                    dbVmToDelete.Dispose();
                                }

                                #region Azure
                                // PoolsVm cannot be null here, because it was created above if
                                // missing.
                                PoolsVm.RefreshPools();

                                #endregion Azure
                            }

                        } catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }

                        #region Azure
                        // AddNewChildDb reorders through OrderChildren, which takes PoolsVm and
                        // DbSummaryVm out, so they are added back here, after the sorted database
                        // nodes; the checks keep them from appearing twice.
                        if (!Children.Contains(PoolsVm))
                        {
                            // sometimes we might get another load while already populating due to device change message etc
                            Children.Add(PoolsVm);
                        }

                        if (!Children.Contains(DbSummaryVm))
                        {
                            Children.Add(DbSummaryVm);
                        }

                        #endregion Azure

                    }
                }));

                UpdatePropsFromXml();

            } catch (Exception ex)
            {
                _logger.Error(ex);
            } finally
            {
                _isPopulatingChildren = false;
            }

        }


        /// <summary>
        /// Appends the node and re-sorts, which strips the pool and summary nodes. Both callers
        /// append them again afterwards. In service mode it also subscribes the new node's refresh,
        /// stop and start handlers to the proxy. Any failure is logged, and the node may by then
        /// already be in Children.
        /// </summary>
        protected void AddNewChildDb(DesktopAzureDbVM newDbVm)
        {
            try
            {
                Children.Add(newDbVm);
                OrderChildren();

                // setup handlers only if connected to service
                if (App.IsConnectedToPriteZaService) {
                    App.PriteZaServerProxy.AzureDbRefreshed += newDbVm.AzureDb.OnRefreshServiceData;
                    App.PriteZaServerProxy.AzureDbStopped += newDbVm.OnStoppedByServer;
                    App.PriteZaServerProxy.AzureDbStarted += newDbVm.OnStartedByServer;
                }

            } catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }


        /// <summary>
        /// Fills ServerGroupName from the trigger manager's lookup of this server's name.
        /// </summary>
        public async Task GetServerGroup()
        {
            ServerGroupName = await App.TriggerManager.GetServerGroupName(this.Name);
        }


        private object CreateLicense() {
            CryptoLicense lic = new CryptoLicense();
            lic.ValidationKey = "YOUR_VALIDATION_KEY"; // Your product's validation key
            lic.LicenseServiceURL = "http://license.example/service.asmx";
            lic.StorageMode = LicenseStorageMode.ToRegistry;
            return lic;
        }


        /// <summary>
        /// A null-safe public entry point for refreshing the elastic-pool summary node. It does
        /// nothing until PoolsVm exists.
        /// </summary>
        public void RefreshPools()
        {
            if (PoolsVm != null)
            {
                PoolsVm.RefreshPools();
            }
        }
    }
}
