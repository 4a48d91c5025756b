/*
 * Desktop view model for one Azure SQL database node in the monitoring tree. It builds the
 * database's model, tooltips, reference links and rolling-average counters, and it builds the
 * child pages shown under the node. When the AzureDb model raises DataRefreshed, the UI work is
 * queued on the application dispatcher. There, UpdateCollections refreshes the running or paused
 * look and the permission labels, feeds each counter a new sample and, for the selected node,
 * rebuilds flat average lines over the CPU series' timestamps. Most operations branch on
 * App.IsConnectedToPriteZaService: in service mode they go through the service proxy, otherwise
 * through the AzureDb model and the local log manager.
 */
using priteZaCommon.Model;
using priteZaCommon.Vm;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using priteZaCommon;
using priteZaCommon.Vm.Azure;
using quateRo.Model.Azure;
using quateRo.ViewModel.Azure.AzureDbActivity;
using quateRo.ViewModel.Azure.AzureDbQueries;
using System.Timers;
using Timer = System.Timers.Timer;
using AzureDb = priteZaCommon.Model.Azure.AzureDb;



namespace quateRo.ViewModel.Azure
{
    public partial class DesktopAzureDbVM : AzureDbVM, IMaintenanceWindows
    {

        /// <summary>
        /// Incremented once per CallLoadChildren call.
        /// </summary>
        private int loadChildrenCount = 0;
        /// <summary>
        /// Gate for UpdateCollections: only while this is true does a refresh copy the model's name
        /// onto the node and feed the rolling-average counters. SetupDesktopNode resets it to
        /// false.
        /// </summary>
        public bool CurrentlyDatabound = false;
        /// <summary>
        /// Typed reference to the parent server node, used for the desktop-only calls on the
        /// parent: SetUiRunning, RefreshPools, PoolsVm and WriteToLog.
        /// </summary>
        protected DesktopAzureServerVM _parentDesktopAzureServerVm = null;

        #region properties
        
        #region maintenance windows

        private string _sampleTooltip = null;
        /// <summary>
        /// The setter returns early when the value is unchanged, so bindings are notified only on a
        /// real change; the other notifying properties below follow the same pattern.
        /// </summary>
        public string SampleTooltip
        {
            get
            {
                return _sampleTooltip;
            }
            set
            {
                if (_sampleTooltip == value)
                    return;
                _sampleTooltip = value;
                OnPropertyChanged("SampleTooltip");
            }
        }

        private string _permsToolTip = null;
        /// <summary>
        /// Tooltip for the permissions label, rebuilt on every UpdateCollections from the same
        /// grant count as PermissionsCountLabel.
        /// </summary>
        public string PermsToolTip
        {
            get
            {
                return _permsToolTip;
            }
            set
            {
                if (_permsToolTip == value)
                    return;
                _permsToolTip = value;
                OnPropertyChanged("PermsToolTip");
            }
        }

        protected string _permissionsCountLabel;
        /// <summary>
        /// Label text rewritten by UpdateCollections on each refresh.
        /// </summary>
        public string PermissionsCountLabel
        {
            get
            {
                return _permissionsCountLabel;
            }
            set
            {
                if (_permissionsCountLabel == value)
                    return;
                _permissionsCountLabel = value;
                OnPropertyChanged("PermissionsCountLabel");
            }
        }
               
       /// <summary>
       /// Auto-property used as the backing store of MaintWindowSummary; writing it directly
       /// bypasses change notification, so writes go through MaintWindowSummary.
       /// </summary>
       protected string _maintWindowSummary { get; set; }
        /// <summary>
        /// Built by SetMaintWindowSummary; each assignment inside that method raises its own
        /// PropertyChanged.
        /// </summary>
        public string MaintWindowSummary
        {
            get
            {
               return _maintWindowSummary;
            }
            set
            {
                if (_maintWindowSummary == value)
                    return;
                _maintWindowSummary = value;
                OnPropertyChanged("MaintWindowSummary");
            }
        }

        #endregion


        /// <summary>
        /// Captured from Dispatcher.CurrentDispatcher in SetupDesktopNode, so it is the dispatcher
        /// of whichever thread constructs the node. WPF creates a new dispatcher for a thread that
        /// has none, so the node must be constructed on the UI thread to get the UI dispatcher. The
        /// methods below use Application.Current.Dispatcher instead.
        /// </summary>
        public System.Windows.Threading.Dispatcher UIDispatcher { get; set; }

       
        /// <summary>
        /// Child page view models. CallLoadChildren recreates them as fresh instances on each call,
        /// and the Add...IfRequired methods create them lazily while they are still null.
        /// </summary>
        public AzureDbQueryStoreVM AzureDbQueryStoreVM { get; set; }
           
        public AzureDbIndexesVMDt AzureDbIndexesVM { get; set; }
        public AzureDbHealthCheckVMDt AzureDbHealthCheckVM { get; set; }
        public AzureDbProfilerVM AzureDbProfilerVM { get; set; }
        public AzureDbAlertsVMDt AzureDbAlertsVM { get; set; }
    
        /// <summary>
        /// Dash pattern for the average lines, set to {4, 2} in SetupDesktopNode: a dash 4 stroke
        /// thicknesses long, then a gap of 2. With AvgLineThickness 2.5 that is 10 units drawn and
        /// 5 left blank.
        /// </summary>
        public DoubleCollection AvgDashArray { get; set; }
        
        /// <summary>
        /// Display flags set once in SetupDesktopNode: labels on, older-format text off. They are
        /// plain auto-properties, so a change made after binding does not reach the view.
        /// </summary>
        public bool DisplayExecutionsLabels { get; set; }

        public bool DisplayExecutionsSql2005Text { get; set; }
               
        /// <summary>
        /// Tooltip strings filled once in SetupDesktopNode. They raise no change notification, so a
        /// view sees only the values present when its binding evaluates. Most end with a click hint
        /// and pair with the Url property of the same topic.
        /// </summary>
        public string TtDiskReads { get; set; } 
        public string TtDiskWrites { get; set; }
        public string TtScans { get; set; }
        public string TtSeeks { get; set; }
        public string TtLookups { get; set; }
        public string TtUpdates { get; set; }        
        public string TtBulkCopy { get; set; }
        public string TtBackupRestore { get; set; }
        public string TtShrink { get; set; }
        public string TtProcedures { get; set; }
        public string TtTriggers { get; set; }
        public string TtIndex { get; set; }
        public string TtData { get; set; }
        public string TtUnallocated { get; set; }
        public string TtUnused { get; set; }
        public string TtLogUsed { get; set; }
        public string TtLogFree { get; set; }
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
        public string TtNetworkReceived { get; set; }
        public string TtNetworkSent { get; set; }
        public string TtNetworkError { get; set; }
        public string TtBufferCacheRatio { get; set; }
        public string TtPlanCacheRatio { get; set; }
        public string TtTransactions { get; set; }
        public string TtOsAvailable { get; set; }
        public string TtPhysicalMemoryInUseMb { get; set; }


        #region URL's

        #region performance

        /// <summary>
        /// Reference links shown beside each metric, assigned fixed absolute addresses in
        /// SetupDesktopNode. Like the tooltips, they do not notify on change.
        /// </summary>
        public Uri UrlDiskIo { get; set; }
        public Uri UrlSessions { get; set; }


        #endregion

        #region database

        public Uri Url_StorageSize { get; set; }
        public Uri Url_LogFilesSizeMb { get; set; }
        public Uri Url_PropStateDesc { get; set; }
        public Uri Url_UserAccessDesc { get; set; }
        public Uri Url_RecoveryModel { get; set; }
        public Uri Url_LastFullBackup { get; set; }
        public Uri Url_Collation { get; set; }
        public Uri Url_CompatibilityLevel { get; set; }
        public Uri Url_Standby { get; set; }
        public Uri Url_ReadOnly { get; set; }
        public Uri Url_LogReuseWait { get; set; }
        public Uri Url_AutoShrink { get; set; }
        public Uri Url_SnapshotIsolation { get; set; }
        public Uri Url_AutoCreateStats { get; set; }
        public Uri Url_AutoUpdateStats { get; set; }
        public Uri Url_AutoUpdateStatsAsync { get; set; }
        public Uri Url_AnsiNullDefault { get; set; }
        public Uri Url_AnsiNulls { get; set; }
        public Uri Url_AnsiPadding { get; set; }
        public Uri Url_AnsiWarnings { get; set; }
        public Uri Url_ArithAbort { get; set; }
        public Uri Url_ConcatNullYieldsNull { get; set; }
        public Uri Url_NumericRoundAbort { get; set; }
        public Uri Url_QuotedIdentifier { get; set; }
        public Uri Url_FulltextEnabled { get; set; }
        public Uri Url_Published { get; set; }
        public Uri Url_Subscribed { get; set; }
        public Uri Url_MergePublished { get; set; }
        public Uri Url_Distributor { get; set; }
        public Uri Url_SyncWithBackup { get; set; }
        public Uri Url_BrokerEnabled { get; set; }

        #endregion

        #region health

        public Uri UrlLogUse { get; set; }
        public Uri UrlIndexActivity { get; set; }
        public Uri UrlStorage { get; set; }
        public Uri UrlBulkCopy { get; set; }
        public Uri UrlBackupRestore { get; set; }
        public Uri UrlShrink { get; set; }


        #endregion

        #region info / instance


        public Uri Url_Agent { get; set; }
        public Uri Url_MaxServerMemoryMb { get; set; }
        public Uri Url_ProductLevel { get; set; }       
        public Uri Url_EngineEdition { get; set; }
        public Uri Url_ProductEdition { get; set; }
        public Uri Url_InstanceName { get; set; }
        public Uri Url_IsClustered { get; set; }
        public Uri Url_AlwaysOn { get; set; }
        public Uri Url_IsIntegratedSecurityOnly { get; set; }
        public Uri Url_LicenseType { get; set; }        
        public Uri Url_NumLicenses { get; set; }
        public Uri Url_IsFullTextInstalled { get; set; }
        public Uri Url_ComparisonStyle { get; set; }
        public Uri Url_BuildClrVersion { get; set; }
        public Uri Url_SqlCharSetName { get; set; }
        public Uri Url_SqlSortOrderName { get; set; }
        public Uri Url_DataFilesSizeMb { get; set; }
        public Uri Url_TraceCount { get; set; }
        public Uri Url_TraceFlagCount { get; set; }
        public Uri Url_BufferCacheMb { get; set; }
        public Uri Url_BufferTargetMb { get; set; }
        public Uri Url_BufferPageLifeExpectancy { get; set; }
        public Uri Url_PlanCacheMb { get; set; }
        public Uri Url_PlanCacheObjects { get; set; }
        public Uri Url_PlanCacheObjectsInUse { get; set; }

        #endregion

        #region Memory

        public Uri UrlFree { get; set; }
        public Uri UrlDatabase { get; set; }
        public Uri UrlStolen { get; set; }
        public Uri UrlReserved{ get; set; }

        #endregion

        #region Bufffer Manager

        public Uri UrlBufferManager { get; set; }

        #endregion

        #region Compilations

        public Uri UrlComps { get; set; }

        #endregion

        #region Network

        public Uri UrlNetworkIo { get; set; }

        #endregion

        #region caches

        public Uri UrlBufferCacheRatio { get; set; }
        public Uri UrlPlanCacheRatio { get; set; }

        #endregion

        #endregion



        /// <summary>
        /// Stroke thickness and opacity for the average lines: 2.5 units, and 0.8 for 80% opaque.
        /// </summary>
        public double AvgLineThickness { get; set; } = 2.5;
        public double AvgLineOpacity { get; set; } = 0.8;

        private bool displayAverages = false;
        /// <summary>
        /// Unlike the other setters here, this one has no equality check. Every assignment writes
        /// App.ShowHourBaseline, saves it through App.SaveVolatileProperties and raises
        /// PropertyChanged, so the choice is stored application-wide rather than per node.
        /// </summary>
        public bool DisplayAverages
        {
            get
            {
                return displayAverages;
            }
            set
            {
                App.ShowHourBaseline = value;
                App.SaveVolatileProperties();
                displayAverages = value;
                OnPropertyChanged("DisplayAverages");
            }
        }

        /// <summary>
        /// Identifier of the form "&lt;parent node name&gt;.&lt;DbName&gt;", set by the name-based
        /// constructor. OnStartedByServer and OnStoppedByServer compare against it with ordinal,
        /// case-sensitive string equality.
        /// </summary>
        public string InstanceName { get; set; }


        protected string _connectingIconPath;
        /// <summary>
        /// Animated icon shown while connecting; set in SetupDesktopNode.
        /// </summary>
        public string ConnectingIconPath
        {
            get
            {
                return _connectingIconPath;
            }
            set
            {
                if (_connectingIconPath == value)
                    return;
                _connectingIconPath = value;
                OnPropertyChanged("ConnectingIconPath");
            }
        }

        private string _startStopMenuIconPath;

        /// <summary>
        /// Icon for the start/stop menu entry. SetUiRunning sets it to the enabled icon, and
        /// SetUiStopped leaves it unchanged.
        /// </summary>
        public string StartStopMenuIconPath
        {
            get
            {
                return _startStopMenuIconPath;
            }
            set
            {
                if (value == _startStopMenuIconPath) return;
                _startStopMenuIconPath = value;
                OnPropertyChanged("StartStopMenuIconPath");

            }
        }

        
         
        #endregion

        /// <summary>
        /// Performs no setup at all: no model, alerter, counters, links or dispatcher are created
        /// here.
        /// </summary>
        public DesktopAzureDbVM()
        {
          
        }

        /// <summary>
        /// Builds a node from a database name. It creates the AzureDb model under the parent's
        /// server and registers it in the server's child list, then sets up the alerter, the
        /// refresh handler and the desktop setup. Example: a server named "srv" and database
        /// "sales" give the model name "srv/sales"; a parent node also named "srv" gives
        /// InstanceName "srv.sales".
        /// </summary>
        public DesktopAzureDbVM(string dbName, DesktopAzureServerVM parentAzureServerVM)
            : base(parentAzureServerVM, @"Images\database_blue.png", @"Images\Greyed\database_grey.png", App.IsLiteModeEnabled)
        {
            _parentDesktopAzureServerVm = parentAzureServerVM;
            this.ParentAzureServerVM = parentAzureServerVM;
            this.Name = dbName;
            this.AzureDb = new quateRo.Model.Azure.AzureDb(parentAzureServerVM?.AzureServer.Name + "/" + dbName, (quateRo.Model.Azure.AzureServer)parentAzureServerVM.AzureServer);
            // The lock serializes this addition to the shared ChildAzureDbs list with any other
            // code that locks the same list object.
            lock (this.ParentAzureServerVM.AzureServer.ChildAzureDbs)
            {
                this.ParentAzureServerVM.AzureServer.ChildAzureDbs.Add(this.AzureDb);
            }
            this.InstanceName = ParentAzureServerVM.Name + "." + DbName;

            CreateAlerter();          

           // Removing the handler before adding it leaves exactly one subscription, so each
           // refresh runs AzureDbDataRefreshed once. Removing a handler that was never added does
           // nothing.
           AzureDb.DataRefreshed -= new EventHandler(AzureDbDataRefreshed);
           AzureDb.DataRefreshed += new EventHandler(AzureDbDataRefreshed);

           
            // SetupDesktopNode adds every counter key to RACountersDic, so running it a second
            // time on the same instance would try to add all those keys again.
            SetupDesktopNode();

            Debug.WriteLine("azdb " + DbName);
        }


        /// <summary>
        /// Builds a node around an existing AzureDb model. The base constructor receives a new
        /// LogManager configured from application settings (log folder, template file, total and
        /// per-log size limits, plan-logging threshold) and the telemetry client. Desktop setup
        /// runs first, then the alerter is created. Exceptions raised by both the log manager and
        /// the model are then routed to App.HandleExceptionsEmitted.
        /// </summary>
        public DesktopAzureDbVM(AzureDb database, DesktopAzureServerVM parentAzureServerVM) :
            base(database, parentAzureServerVM, App.LocalAppDataFolder, new LogManager(App.LogFolder,
                    Helper.GetTemplateFilePath("logtemplate.db"),
                    Properties.Settings.Default.TotalLogsMaxSizeMb,
                    Properties.Settings.Default.IndividualLogMaxSizeMb,
                    Properties.Settings.Default.LogExePlanThresholdSeconds,
                    App.AITelemetry),
            "Images\\database_blue.png", @"Images\Greyed\database_grey.png", App.IsLiteModeEnabled)
        {
            this._parentDesktopAzureServerVm = parentAzureServerVM;

            SetupDesktopNode();
            
            CreateAlerter();
            
#pragma warning disable CS0618 // Type or member is obsolete
            
            (LogManager as LogManager).ExceptionEmitted += new ExceptionEmittedEventHandler(App.HandleExceptionsEmitted);
            (AzureDb as AzureDb).ExceptionEmitted += new ExceptionEmittedEventHandler(App.HandleExceptionsEmitted);
#pragma warning restore CS0618 // Type or member is obsolete
            
        }


        /// <summary>
        /// One-time desktop setup shared by both data constructors: icons, dispatcher, display
        /// flags, links, tooltips and the rolling-average counters.
        /// </summary>
        private void SetupDesktopNode()
        {
            
            
            // Lite mode shows the greyed icon passed to the base constructor, otherwise the blue
            // one; SetUiRunning repeats this choice on every refresh.
            if (App.IsLiteModeEnabled)
                this.IconPath = base._disabledIconPath;
            else
                this.IconPath = base._enabledIconPath;

            this.CurrentlyDatabound = false;


            this.UIDispatcher = Dispatcher.CurrentDispatcher;
            this.DisplayExecutionsLabels = true;
            this.DisplayExecutionsSql2005Text = false;
                        
            // Paused icon applied by SetUiStopped.
            _stoppedIconPath = @"Images\database_blue_stopped.png";
            this.ConnectingIconPath = @"Images\server_loading.gif";


            this.AvgDashArray = new DoubleCollection {4, 2};



            SetPropertiesFromServerConfigXml();

            


            #region URL's

            // Fixed reference addresses. Several settings share one address, as the three
            // statistics options and the three ANSI options below do.
            this.UrlDiskIo = new Uri(@"http://technet.microsoft.com/en-us/library/cc966412.aspx");
            this.UrlSessions = new Uri(@"http://msdn.microsoft.com/en-us/library/ms176013.aspx");

            #region database

            this.Url_StorageSize = new Uri(@"http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            this.Url_LogFilesSizeMb = new Uri(@"http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            this.Url_PropStateDesc = new Uri(@"http://msdn.microsoft.com/en-us/library/ms190442.aspx");
            this.Url_UserAccessDesc = new Uri(@"http://msdn.microsoft.com/en-us/library/ms345598.aspx");
            this.Url_RecoveryModel = new Uri(@"http://msdn.microsoft.com/en-us/library/ms189275.aspx");
            this.Url_LastFullBackup = new Uri(@"http://msdn.microsoft.com/en-us/library/ms186289.aspx");
            this.Url_Collation = new Uri(@"http://msdn.microsoft.com/en-us/library/ms144260.aspx");
            this.Url_CompatibilityLevel = new Uri(@"http://msdn.microsoft.com/en-us/library/bb510680.aspx");
            this.Url_Standby = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188223.aspx");
            this.Url_ReadOnly = new Uri(@"http://msdn.microsoft.com/en-us/library/ms177429.aspx");
            this.Url_LogReuseWait = new Uri(@"http://msdn.microsoft.com/en-us/library/ms178534.aspx");
            this.Url_AutoShrink = new Uri(@"http://msdn.microsoft.com/en-us/library/bb409862.aspx");
            this.Url_SnapshotIsolation = new Uri(@"http://msdn.microsoft.com/en-us/library/ms189122.aspx");
            this.Url_AutoCreateStats = new Uri(@"http://msdn.microsoft.com/en-us/library/ms190397.aspx#StatisticsOptions");
            this.Url_AutoUpdateStats = new Uri(@"http://msdn.microsoft.com/en-us/library/ms190397.aspx#StatisticsOptions");
            this.Url_AutoUpdateStatsAsync = new Uri(@"http://msdn.microsoft.com/en-us/library/ms190397.aspx#StatisticsOptions");
            this.Url_AnsiNullDefault = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188048.aspx");
            this.Url_AnsiNulls = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188340.aspx");
            this.Url_AnsiPadding = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188340.aspx");
            this.Url_AnsiWarnings = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188340.aspx");
            this.Url_ArithAbort = new Uri(@"http://msdn.microsoft.com/en-us/library/ms190306.aspx");
            this.Url_ConcatNullYieldsNull = new Uri(@"http://msdn.microsoft.com/en-us/library/ms176056.aspx");
            this.Url_NumericRoundAbort = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188791.aspx");
            this.Url_QuotedIdentifier = new Uri(@"http://msdn.microsoft.com/en-us/library/ms174393.aspx");
            this.Url_FulltextEnabled = new Uri(@"http://msdn.microsoft.com/en-us/library/ms142547%28v=sql.90%29.aspx");
            this.Url_Published = new Uri(@"http://msdn.microsoft.com/en-us/library/ms152559.aspx");
            this.Url_Subscribed = new Uri(@"http://msdn.microsoft.com/en-us/library/ms152559.aspx");
            this.Url_MergePublished = new Uri(@"http://msdn.microsoft.com/en-us/library/ms151260.aspx");
            this.Url_Distributor = new Uri(@"http://msdn.microsoft.com/en-us/library/ms151860.aspx");
            this.Url_SyncWithBackup = new Uri(@"http://msdn.microsoft.com/en-us/library/ms151740.aspx");
            this.Url_BrokerEnabled = new Uri(@"http://msdn.microsoft.com/en-us/library/microsoft.AzureServer.management.smo.database.brokerenabled.aspx");

            #endregion

            this.UrlLogUse = new Uri(@"http://msdn.microsoft.com/en-us/library/ms190925.aspx");
            this.UrlIndexActivity = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188755.aspx");
            this.UrlStorage = new Uri(@"http://msdn.microsoft.com/en-us/library/ms188776.aspx");
            this.UrlBulkCopy = new Uri(@"http://msdn.microsoft.com/en-us/library/ms130809.aspx");
            this.UrlBackupRestore = new Uri(@"http://msdn.microsoft.com/en-us/library/ms187048.aspx");
            this.UrlShrink = new Uri(@"http://msdn.microsoft.com/en-us/library/ms189035.aspx");


            // "\n\n" puts a blank line before the click hint; the procedure and trigger tooltips
            // carry no hint.
            this.TtDiskReads = "Read operations performed by the database on the underlying storage\n\nClick for Article";
            this.TtDiskWrites = "Write operations performed by the database on the underlying storage\n\nClick for Article";


            this.TtScans = "User index scans\n\nClick for MSDN";
            this.TtSeeks = "User index seeks\n\nClick for MSDN";
            this.TtLookups = "User index lookups\n\nClick for MSDN";
            this.TtUpdates = "User index updates\n\nClick for MSDN";
            this.TtBulkCopy = "Throughput from bulk copy operations\n\nClick for MSDN";
            this.TtBackupRestore = "Throughput from backup and restore operations\n\nClick for MSDN";
            this.TtShrink = "Throughput from shrink operations\n\nClick for MSDN";
            this.TtProcedures = "Number of procedure executions";
            this.TtTriggers = "Number of trigger executions";

            this.TtIndex = "Amount of database storage used by indexes\n\nClick for MSDN";
            this.TtData = "Amount of database storage used by non index data\n\nClick for MSDN";
            this.TtUnallocated = "Amount of unallocated database storage\n\nClick for MSDN";
            this.TtUnused = "Amount of database storage set aside as unused\n\nClick for MSDN";
            this.TtLogUsed = "Used space in the databases transaction log(s)\n\nClick for MSDN";
            this.TtLogFree = "Free space in the databases transaction log(s)\n\nClick for MSDN";
            this.TtNetworkReceived = "Packets received\n\nClick for MSDN";
            this.TtNetworkSent = "Packets sent\n\nClick for MSDN";
            this.TtNetworkError = "Packet errors\n\nClick for MSDN";
            this.TtBufferCacheRatio = "Percentage of pages found in the buffer cache without having to read from disk\n\nClick for MSDN";
            this.TtPlanCacheRatio = "Ratio between cache hits and lookups.\n\nClick for MSDN";
            this.TtBufferLookups = "Requests to find a page in the buffer pool\n\nClick for MSDN";
            this.TtBufferLazyWrites = "Buffers written by system process that flushes out dirty, " +
                                       "aged buffers\n\nClick for MSDN";
            this.TtBufferReadAheadPages = "Pages read in anticipation of use\n\nClick for MSDN";
            this.TtCompBatches = "Number of SQL batch requests\n\nClick for MSDN";
            this.TtComps = "Compilations\n\nClick for MSDN";
            this.TtDatabase = "Used by databases\n\nClick for MSDN";
            this.TtStolen = "Used for miscellaneous server purposes\n (including procedure cache)" +
                             "\n\nClick for MSDN";
            this.TtReserved = "Used to store temporary rows for sort and hash joins" +
                               "\n\nClick for MSDN";

            #endregion




            #region RollingAverages
            

            // One RollingAverage per counter key. UpdateRACounters reads each entry back by the
            // same literal string, so a key renamed in one place and not the other breaks that
            // lookup.
            RACountersDic.Add("BatchRequests", new RollingAverage());
            RACountersDic.Add("TotalCpuMs", new RollingAverage());
            RACountersDic.Add("TotalReads", new RollingAverage());
            RACountersDic.Add("TotalWrites", new RollingAverage());
            RACountersDic.Add("DtuCpuPc", new RollingAverage());
            RACountersDic.Add("DtuDataIoPc", new RollingAverage());
            RACountersDic.Add("DtuLogIoPc", new RollingAverage());
            RACountersDic.Add("DtuMemoryPc", new RollingAverage());
            RACountersDic.Add("BufferRatio", new RollingAverage());
            RACountersDic.Add("PlanRatio", new RollingAverage());
            RACountersDic.Add("WaitsMs", new RollingAverage());

            RACountersDic.Add("TransactionsSec", new RollingAverage());

            RACountersDic.Add("SessionsTotal", new RollingAverage());
            RACountersDic.Add("SessionsActive", new RollingAverage());
            RACountersDic.Add("SessionsBlocking", new RollingAverage());
            RACountersDic.Add("SessionsBlocked", new RollingAverage());

            RACountersDic.Add("BufferLazyWrites", new RollingAverage());
            RACountersDic.Add("BufferPageLookups", new RollingAverage());
            RACountersDic.Add("BufferReadaheadPages", new RollingAverage());

            RACountersDic.Add("PacketErrors", new RollingAverage());
            RACountersDic.Add("PacketsReceived", new RollingAverage());
            RACountersDic.Add("PacketsSent", new RollingAverage());

            RACountersDic.Add("IndexLookups", new RollingAverage());
            RACountersDic.Add("IndexScans", new RollingAverage());
            RACountersDic.Add("IndexSeeks", new RollingAverage());
            RACountersDic.Add("IndexUpdates", new RollingAverage());

            RACountersDic.Add("ReCompilations", new RollingAverage());
            RACountersDic.Add("Compilations", new RollingAverage());

            RACountersDic.Add("BulkCopyThroughput", new RollingAverage());
            RACountersDic.Add("PlanCacheMb", new RollingAverage());
            RACountersDic.Add("BackupRestoreThroughput", new RollingAverage());
            
            RACountersDic.Add("DeadLocks", new RollingAverage());
            RACountersDic.Add("PhysicalMemoryInUseMb", new RollingAverage());

            RACountersDic.Add("LogSize", new RollingAverage());
            RACountersDic.Add("LogUsed", new RollingAverage());
            RACountersDic.Add("TempDbLogTotal", new RollingAverage());
            RACountersDic.Add("TempDbLogUsed", new RollingAverage());
            RACountersDic.Add("TempDbTotal", new RollingAverage());
            RACountersDic.Add("TempDbUsed", new RollingAverage());

            RACountersDic.Add("LogFlushWaitsSec", new RollingAverage());
            RACountersDic.Add("ServerLatencyMs", new RollingAverage());
            
            RACountersDic.Add("InstanceTotalMb", new RollingAverage());
            RACountersDic.Add("BufferTargetMb", new RollingAverage());
            RACountersDic.Add("BufferFreeMb", new RollingAverage());

            RACountersDic.Add("GrantsOutstanding", new RollingAverage());
            RACountersDic.Add("GrantsPending", new RollingAverage());
            RACountersDic.Add("WorkspaceGranted", new RollingAverage());
            RACountersDic.Add("AvgGrantWaitMs", new RollingAverage());
            RACountersDic.Add("FreeListStalls", new RollingAverage());

            RACountersDic.Add("BufferPagePhysicalReadsSec", new RollingAverage());
            RACountersDic.Add("BufferPagePhysicalWritesSec", new RollingAverage());
            RACountersDic.Add("BufferPle", new RollingAverage());


            #endregion
            


        }

        /// <summary>
        /// Lazily creates the query store page the first time it is needed; CallLoadChildren
        /// replaces it with a new instance regardless.
        /// </summary>
        public void AddSqlDbQueryStoreVMIfRequired()
        {


            if (AzureDbQueryStoreVM == null)
                AzureDbQueryStoreVM = new AzureDbQueryStoreVM(this);
        }



        #region Events


        /// <summary>
        /// Runs on whatever thread the AzureDb model raises DataRefreshed. The UI work is queued
        /// with BeginInvoke at Background priority and does not block. As a result, the service
        /// flag, the logging, the pool refresh and OnDataRefreshed below can all run before
        /// UpdateCollections has executed.
        /// </summary>
        override protected void AzureDbDataRefreshed(object sender, EventArgs e)
        {
            
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The error text is rebuilt from empty on every refresh, so a cleared connection
                // error disappears. With an error present it reads " - " followed by the model's
                // message.
                ErrorMessagesText = "";

                // The null-conditional treats a null model the same as having no error.
                if (!string.IsNullOrEmpty(this.AzureDb?.SqlConnectionErrorMessage))
                {
                    ErrorMessagesText += " - " + this.AzureDb.SqlConnectionErrorMessage;
                }


                this.UpdateCollections();

                // The parent server node is switched to its running look on every refresh,
                // whatever the error text.
                _parentDesktopAzureServerVm.SetUiRunning();
            }));

            // In service mode the service gathers data, and a selected node asks it to include
            // database metrics. In direct mode this process writes the local log for a server
            // chosen for logging, but only for refreshes that ran the every-minute queries.
            if (App.IsConnectedToPriteZaService)
            {
                // Only the selected database asks the service to include database metrics, and the
                // flag is sent again on each refresh while the node stays selected.
                if (IsSelected)
                {
                    App.PriteZaServerProxy.Service.SetFlagIncludeDatabaseMetrics(ParentAzureServerVM.Name, DbName, true);
                }
            }
            else
            {
                if (AzureDb.ExecuteEveryMinuteQueries && _parentDesktopAzureServerVm.WriteToLog)
                {
                    LogManager.WriteAzureDatabaseLogDb(AzureDb);
                }
                
            }

            // Runs on the raising thread, outside the queued UI work above.
            _parentDesktopAzureServerVm.RefreshPools();

            // Subscribers to this node's own refresh event are told last: after logging and the
            // pool refresh, but possibly before the queued UI update has run.
            OnDataRefreshed(new EventArgs());


        }


        /// <summary>
        /// Runs on a System.Timers thread-pool thread. In service mode the tick is ignored; in
        /// direct mode the base class's HandleDirectConnectionTick does the check.
        /// </summary>
        protected override void ConnectionCheckTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!App.IsConnectedToPriteZaService)
            {
                HandleDirectConnectionTick();
            }
        }
        
      
        #endregion

        /// <summary>
        /// Each part appears only when its duration is above zero; with neither part, the text is
        /// "No maintenance windows". Example: weekly duration 2 on day Sunday at 02:00 plus daily
        /// duration 1 at 23:00 give "Weekly (Sunday @ 02:00), Daily (@ 23:00)". Each value is shown
        /// in its default string form.
        /// </summary>
        public void SetMaintWindowSummary()
        {

            MaintWindowSummary = "";
            if (MaintenanceWindows.WeeklyDurationHours > 0)
            {
                MaintWindowSummary = "Weekly (" + MaintenanceWindows.WeeklyDay + " @ " + 
                                     MaintenanceWindows.WeeklyStartTime + ")";
            }

            if (MaintenanceWindows.DailyDurationHours > 0)
            {
                // The separator is added only when the weekly part is already present.
                if (MaintWindowSummary.Length > 0)
                {
                    MaintWindowSummary += ", ";
                }
                MaintWindowSummary += "Daily (@ " + MaintenanceWindows.DailyStartTime + ")";
                    
            }

            if (MaintWindowSummary.Length == 0)
            {
                MaintWindowSummary = "No maintenance windows";
            }

        }

        



        /// <summary>
        /// Ignores any name that does not match InstanceName exactly. The matching node marks its
        /// model connected, if it has one, and switches to the running look.
        /// </summary>
        public void OnStartedByServer(string instanceName)
        {
            if (instanceName != InstanceName)
                return;

            if (this.AzureDb != null)
                this.AzureDb.IsConnected = true;
            SetUiRunning();
        }

        /// <summary>
        /// Mirror of OnStartedByServer: the matching node marks its model disconnected and shows
        /// the paused look.
        /// </summary>
        public void OnStoppedByServer(string instanceName)
        {
            if (instanceName != InstanceName)
                return;
        
            if (AzureDb != null)
                AzureDb.IsConnected = false;

            SetUiStopped();
        }

        /// <summary>
        /// Running look: the menu offers "Stop Refreshing", the status reads "Running..." and the
        /// tree suffix is cleared. UpdateCollections calls this on each refresh unless the user has
        /// stopped the node.
        /// </summary>
        protected override void SetUiRunning()
        {

            RefreshMenuItemText = "Stop Refreshing";
            this.ServerStatus = "Running...";
            this.TreeDisplayedStatus = "";

            if (App.IsLiteModeEnabled)
                this.IconPath = base._disabledIconPath;
            else
                this.IconPath = base._enabledIconPath;

            this.StartStopMenuIconPath = base._enabledIconPath;
        
            this.PngIconVisibility = Visibility.Visible;


            // A Collapsed gif is left as is. Hidden still reserves layout space while Collapsed
            // does not, so this hides a visible gif without giving a collapsed one its space back.
            if (GifIconVisibility != Visibility.Collapsed)
                this.GifIconVisibility = Visibility.Hidden;
        }


 
        /// <summary>
        /// Paused look: the menu offers "Start Refreshing", the tree shows "(Paused)", the busy
        /// indicator is turned off and the stopped icon is used. Unlike SetUiRunning, this forces
        /// the gif to Hidden even when it was Collapsed.
        /// </summary>
        protected override void SetUiStopped()
        {

            RefreshMenuItemText = "Start Refreshing";
            this.ServerStatus = "Paused";
            this.TreeDisplayedStatus = "(Paused)";

            this.DisplayBusyIndicator = false;

            this.IconPath = _stoppedIconPath;
            this.PngIconVisibility = Visibility.Visible;
            this.GifIconVisibility = Visibility.Hidden;
        }


      


        /// <summary>
        /// Invoke blocks the caller until the UI thread has disposed each child and emptied the
        /// collection. The tree-bound Children collection is therefore changed only on the UI
        /// thread and is empty when this returns.
        /// </summary>
        protected override void ClearChildren()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                // The foreach casts each child to TreeViewItemVM, so a child of any other type
                // would throw InvalidCastException.
                foreach (TreeViewItemVM tvi in this.Children)
                {
                    tvi.Dispose();
                }

                this.Children.Clear();

            }));
        }


        /// <summary>
        /// Runs on the UI thread from AzureDbDataRefreshed, in this order: the base update, the
        /// running look, the parent's database metadata and pools, the counters (only while
        /// CurrentlyDatabound), then the permission label and tooltip. It does nothing when the
        /// model is null.
        /// </summary>
        public override void UpdateCollections()
        {
            if (this.AzureDb == null)
            {
                return;
            }

            // The sessions chart and the timed points of the dashboard's and memory page's charts.
            base.UpdateCollections();

            // A node the user has paused keeps its paused look across refreshes.
            if (this.IsStoppedByUser == false)
            {
                SetUiRunning();
            }

            #region server db collections update

            this.ParentAzureServerVM.RefreshDbMeta(this);

            _parentDesktopAzureServerVm?.PoolsVm?.RefreshPools();
       

            #endregion


            if (CurrentlyDatabound)
            {
                this.Name = this.AzureDb.Name;

                UpdateRACounters();
            }

            // Counts five permission flags, four on the database and one on the parent server.
            // Example: alter event session, view database state and view server performance state
            // give 3, so the tooltip starts "NOT all permissions OK!". A count of 0 gives the
            // minimum-permissions text, and 5 gives "All permissions OK!".
            int grantCount = 0;

            if (AzureDb.HasAlterEventSession) grantCount++;
            if (AzureDb.HasKillDatabaseConnection) grantCount++;
            if (AzureDb.HasViewDatabaseState) grantCount++;
            if (AzureDb.HasViewDefinition) grantCount++;
            if (AzureDb.ParentAzureServer.HasViewServerPerformanceState) grantCount++;

            int grantRequired = 5;

            // The "\\" literal is a single backslash, so with 3 grants the label reads
            // "Permissions: (3\5)".
            PermissionsCountLabel = "Permissions: (" + grantCount + "\\" + grantRequired + ")";

            if (grantCount == 0)
            {
                PermsToolTip = "Minimum permissions not aquired!\n\nApp will not monitor this server";
            }
            else if (grantCount == grantRequired)
            {
                PermsToolTip = "All permissions OK!";
            }
            else
            {
                PermsToolTip = "NOT all permissions OK!\n\nApp will not monitor this server completely" +
                               "\n\nPlease give the required permissions";
            }

            // Every tooltip variant ends with the details hint.
            PermsToolTip += "\n\nClick For Details";
       

        }

        /// <summary>
        /// Saves the interval as the RefreshInterval attribute under the model's instance name,
        /// then applies it to the model. The string is saved before it is parsed, so a non-numeric
        /// value is stored, int.Parse then throws FormatException, and the model's interval stays
        /// unchanged.
        /// </summary>
        public void SetRefreshInterval(string interval)
        {
            Helper.SaveAzureDbAttribute(this.AzureDb.InstanceName, "RefreshInterval", interval, true);
            this.AzureDb.RefreshIntervalSecs = int.Parse(interval);
        }

        /// <summary>
        /// In service mode the service runs the query, addressed by the parent server name and
        /// DbName. Otherwise the model runs it itself. The timeout is passed through unchanged in
        /// both cases.
        /// </summary>
        public async Task<string> ExecuteScalarQuery(string query, int timeoutSecs)
        {
            if (App.IsConnectedToPriteZaService)
            {
                string result = await App.PriteZaServerProxy.Service.RequestExecuteAzDbScalarQuery(ParentAzureServerVM.Name, DbName, query, timeoutSecs);
                
                return result;
            }
            else
            {
                var result = await AzureDb.ExecuteScalarQuery(query, timeoutSecs);
                return result;
            }
        }

        /// <summary>
        /// Recomputes every counter's Avg from the samples added so far. UpdateRACounters calls
        /// this only for the selected node.
        /// </summary>
        public override void CalculateRollingAverages()
        {
            foreach (var kvp in RACountersDic)
            {
                kvp.Value.Calculate();
            }
        }
        
        /// <summary>
        /// Adds this refresh's sample to each counter. The session counters take collection sizes,
        /// so 12 session requests add 12 to "SessionsTotal". Server latency comes from the parent
        /// server model.
        /// </summary>
        protected void UpdateRACounters()
        {

            RACountersDic["TotalCpuMs"].Add(AzureDb.TotalCpuMs);
            RACountersDic["TotalReads"].Add(AzureDb.TotalReads);
            RACountersDic["TotalWrites"].Add(AzureDb.TotalWrites);

            RACountersDic["TransactionsSec"].Add(AzureDb.TransactionsSec);

            RACountersDic["DtuCpuPc"].Add(AzureDb.DbAvgCpuPc);
            RACountersDic["DtuDataIoPc"].Add(AzureDb.DbAvgDataIoPc);
            RACountersDic["DtuLogIoPc"].Add(AzureDb.DbAvgLogIoPc);
            RACountersDic["DtuMemoryPc"].Add(AzureDb.DbAvgMemoryPc);

            RACountersDic["GrantsOutstanding"].Add(AzureDb.MemoryGrantsOutstanding);
            RACountersDic["GrantsPending"].Add(AzureDb.MemoryGrantsPending);
            RACountersDic["WorkspaceGranted"].Add(AzureDb.GrantedWorkspaceMemoryMb);
            RACountersDic["AvgGrantWaitMs"].Add(AzureDb.AvgMemoryGrantWaitMs);
            RACountersDic["FreeListStalls"].Add(AzureDb.FreeListStallsSec);

            RACountersDic["BufferPagePhysicalReadsSec"].Add(AzureDb.BufferPagePhysicalReadsSec);
            RACountersDic["BufferPagePhysicalWritesSec"].Add(AzureDb.BufferPagePhysicalWritesSec);
            
            RACountersDic["SessionsTotal"].Add(AzureDb.SessionRequests.Count);
            RACountersDic["SessionsActive"].Add(AzureDb.Requests.Count);
            RACountersDic["SessionsBlocking"].Add(AzureDb.BlockingRequests.Count);
            RACountersDic["SessionsBlocked"].Add(AzureDb.BlockedRequests.Count);

            RACountersDic["BufferPle"].Add(AzureDb.PageLifeExpectancy);
            RACountersDic["BufferLazyWrites"].Add(AzureDb.BufferLazyWritesSec);
            RACountersDic["BufferPageLookups"].Add(AzureDb.BufferPageLookupsSec);
            RACountersDic["BufferReadaheadPages"].Add(AzureDb.BufferReadaheadPagesSec);

            RACountersDic["PacketErrors"].Add(AzureDb.TotalPacketErrors);
            RACountersDic["PacketsReceived"].Add(AzureDb.TotalPacketsReceived);
            RACountersDic["PacketsSent"].Add(AzureDb.TotalPacketsSent);

            RACountersDic["IndexLookups"].Add(AzureDb.IndexLookups);
            RACountersDic["IndexScans"].Add(AzureDb.IndexScans);
            RACountersDic["IndexSeeks"].Add(AzureDb.IndexSeeks);
            RACountersDic["IndexUpdates"].Add(AzureDb.IndexUpdates);

            RACountersDic["BatchRequests"].Add(AzureDb.BatchRequestsSec);
            RACountersDic["ReCompilations"].Add(AzureDb.SQLReCompilationsSec);
            RACountersDic["Compilations"].Add(AzureDb.SQLCompilationsSec);
            
            RACountersDic["BulkCopyThroughput"].Add(AzureDb.BulkCopyThroughputSec);
            RACountersDic["BackupRestoreThroughput"].Add(AzureDb.BackupRestoreThroughputSec);

            RACountersDic["BufferRatio"].Add(AzureDb.BufferHitRatio);
            RACountersDic["PlanRatio"].Add(AzureDb.PlanHitRatio);
            RACountersDic["PlanCacheMb"].Add(AzureDb.PlanCacheMb);
            RACountersDic["WaitsMs"].Add(AzureDb.WaitMs);

            RACountersDic["LogSize"].Add(AzureDb.LogFilesSizeMb);
            RACountersDic["LogUsed"].Add(AzureDb.LogFilesUsedSizeMb);
            RACountersDic["TempDbLogTotal"].Add(AzureDb.TempDbLogFilesSizeMb);
            RACountersDic["TempDbLogUsed"].Add(AzureDb.TempDbLogFilesUsedMb);
            RACountersDic["TempDbTotal"].Add(AzureDb.TempDbSizeMb);
            RACountersDic["TempDbUsed"].Add(AzureDb.TempDbUsedMb);

            RACountersDic["LogFlushWaitsSec"].Add(AzureDb.LogFlushWaitsSec);
            RACountersDic["ServerLatencyMs"].Add(AzureDb.ParentAzureServer.ServerLatencyMs);
                          
            RACountersDic["InstanceTotalMb"].Add(AzureDb.InstanceTotalMb);
            RACountersDic["BufferTargetMb"].Add(AzureDb.InstanceTargetMb);
            RACountersDic["BufferFreeMb"].Add(AzureDb.FreeMb);

            // if selected then calculate
           



            if (IsSelected)
            {

                // Unselected nodes still collect samples; averaging and rebuilding the lines
                // happen only while the node is selected.
                CalculateRollingAverages();

                // Each list is emptied before it is refilled, so it holds exactly one point per
                // CPU sample instead of growing across refreshes.
                CpuMsRAList.Clear();
                TotalReadsRAList.Clear();
                TotalWritesRAList.Clear();
                TransactionsSecRAList.Clear();

                DtuCpuRAList.Clear();
                DtuDataIoRAList.Clear();
                DtuLogIoRAList.Clear();
                DtuMemoryRAList.Clear();

                SessionsTotalRAList.Clear();
                SessionsActiveRAList.Clear();
                SessionsBlockingRAList.Clear();
                SessionsBlockedRAList.Clear();

                BufferLazyWritesRAList.Clear();
                BufferPageLookupsRAList.Clear();
                BufferReadaheadPagesRAList.Clear();

                PacketErrorsRAList.Clear();
                PacketsReceivedRAList.Clear();
                PacketsSentRAList.Clear();

                IndexLookupsRAList.Clear();
                IndexScansRAList.Clear();
                IndexSeeksRAList.Clear();
                IndexUpdatesRAList.Clear();

                BatchRequestsRAList.Clear();
                ReCompilationsRAList.Clear();
                CompilationsRAList.Clear();

                BulkCopyThroughputRAList.Clear();
                BackupRestoreThroughputRAList.Clear();

                DeadLocksRAList.Clear();
                PhysicalMemoryInUseMbRAList.Clear();

                BufferRatioRAList.Clear();
                PlanRatioRAList.Clear();
                WaitsMsRAList.Clear();

                LogSizeRAList.Clear();
                LogUsedRAList.Clear();
                TempDbLogTotalRAList.Clear();
                TempDbLogUsedRAList.Clear();
                TempDbTotalRAList.Clear();
                TempDbUsedRAList.Clear();

                LogFlushWaitsSecRAList.Clear();
                BufferTotalMbRAList.Clear();
                ServerLatencyMsSecRAList.Clear();
                
                // Each average line is flat: every timestamp of the CPU series gets the same
                // current average. Example: CPU points at 10:00, 10:01 and 10:02 with a TotalCpuMs
                // average of 40 give (10:00, 40), (10:01, 40) and (10:02, 40), a horizontal line
                // across the chart. An empty CPU series leaves every list empty.
                foreach (var o in AzureDb.ListCpu)
                {
                    CpuMsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["TotalCpuMs"].Avg));
                    TotalReadsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["TotalReads"].Avg));
                    TotalWritesRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["TotalWrites"].Avg));
                    TransactionsSecRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["TransactionsSec"].Avg));

                    DtuCpuRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["DtuCpuPc"].Avg));
                    DtuDataIoRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["DtuDataIoPc"].Avg));
                    DtuLogIoRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["DtuLogIoPc"].Avg));
                    DtuMemoryRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["DtuMemoryPc"].Avg));

                    SessionsTotalRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["SessionsTotal"].Avg));
                    SessionsActiveRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["SessionsActive"].Avg));
                    SessionsBlockingRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["SessionsBlocking"].Avg));
                    SessionsBlockedRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["SessionsBlocked"].Avg));

                    BufferLazyWritesRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["BufferLazyWrites"].Avg));
                    BufferPageLookupsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["BufferPageLookups"].Avg));
                    BufferReadaheadPagesRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["BufferReadaheadPages"].Avg));

                    PacketErrorsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["PacketErrors"].Avg));
                    PacketsReceivedRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["PacketsReceived"].Avg));
                    PacketsSentRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["PacketsSent"].Avg));

                    IndexLookupsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["IndexLookups"].Avg));
                    IndexScansRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["IndexScans"].Avg));
                    IndexSeeksRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["IndexSeeks"].Avg));
                    IndexUpdatesRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["IndexUpdates"].Avg));

                    BatchRequestsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["BatchRequests"].Avg));
                    ReCompilationsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["ReCompilations"].Avg));
                    CompilationsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["Compilations"].Avg));

                    BulkCopyThroughputRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["BulkCopyThroughput"].Avg));
                    BackupRestoreThroughputRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["BackupRestoreThroughput"].Avg));

                    DeadLocksRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["DeadLocks"].Avg));
                    PhysicalMemoryInUseMbRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["PhysicalMemoryInUseMb"].Avg));

                    BufferRatioRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["BufferRatio"].Avg));
                    PlanRatioRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["PlanRatio"].Avg));
                    WaitsMsRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["WaitsMs"].Avg));

                    LogSizeRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["LogSize"].Avg));
                    LogUsedRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["LogUsed"].Avg));
                    TempDbLogTotalRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["TempDbLogTotal"].Avg));
                    TempDbLogUsedRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["TempDbLogUsed"].Avg));
                    TempDbTotalRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["TempDbTotal"].Avg));
                    TempDbUsedRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["TempDbUsed"].Avg));

                    LogFlushWaitsSecRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["LogFlushWaitsSec"].Avg));
                    ServerLatencyMsSecRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["ServerLatencyMs"].Avg));
                    
                    // Only this entry is guarded. A failure here is written to debug output, and
                    // the loop moves on to the next timestamp.
                    try
                    {
                        BufferTotalMbRAList.AddLast(new KeyValuePair<DateTime, double>(o.Key, RACountersDic["InstanceTotalMb"].Avg));
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex);
                        
                    }
                }
            }

        }



        /// <summary>
        /// Creates the indexes page only if none exists, passing the model and the desktop parent.
        /// </summary>
        public void AddSqlDbIndexesVMIfRequired()
        {

            if (AzureDbIndexesVM == null)
            {
                this.AzureDbIndexesVM = new AzureDbIndexesVMDt(this.AzureDb, this._parentDesktopAzureServerVm);
            }
        }

        /// <summary>
        /// Same lazy creation for the health-check page, which takes this node.
        /// </summary>
        public void AddHealthcheckVmIfRequired()
        {
            if (AzureDbHealthCheckVM == null)
            {
                this.AzureDbHealthCheckVM = new AzureDbHealthCheckVMDt(this);
            }
        }

        /// <summary>
        /// Both data constructors call CreateAlerter, so a node built by either one has an alerts
        /// page; the parameterless constructor creates none.
        /// </summary>
        public override AlerterVM GetAlerterVm()
        {
            return AzureDbAlertsVM;
        }

        /// <summary>
        /// Creates the alerts page once, configured from the parent server's configuration XML.
        /// Later calls, such as the one in CallLoadChildren, keep the existing instance.
        /// </summary>
        private void CreateAlerter()
        {
            if (AzureDbAlertsVM == null)
            {

                AzureDbAlertsVM = new AzureDbAlertsVMDt(this, this.ParentAzureServerVM.ServerConfigXml);
            }           

        }

        /// <summary>
        /// Rebuilds the child pages on the UI thread through a blocking Invoke. Nothing is awaited,
        /// so the task is already finished when the method returns. Each call creates fresh query
        /// store, indexes, health-check, profiler and activity view models, while the alerts page
        /// is kept.
        /// </summary>
        public override async Task CallLoadChildren()
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();


            loadChildrenCount++;

            #region loadChildren
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                // The old children are removed before the page view models are recreated, so the
                // tree never shows both sets.
                this.Children.Clear();

                this.AzureDbIndexesVM = null;
                this.AzureDbHealthCheckVM = null;


                this.AzureDbQueryStoreVM = null;
                this.AzureDbProfilerVM = null;
                this.AzureDbActivityVM = null;


                this.AzureDbQueryStoreVM = new AzureDbQueryStoreVM(this);


                this.AzureDbIndexesVM = new AzureDbIndexesVMDt(this.AzureDb, this._parentDesktopAzureServerVm);
                this.AzureDbHealthCheckVM = new AzureDbHealthCheckVMDt(this);

                this.AzureDbProfilerVM = new AzureDbProfilerVM(this);

                this.CreateAlerter();

                // The service and direct variants differ only in the activity, queries, locks and
                // tables pages. The order of the Add calls is the order of the pages under the
                // node.
                if (App.IsConnectedToPriteZaService)
                {
                    this.AzureDbActivityVM = new AzureDbActivityServerVM(this);
                    this.Children.Add(this.AzureDbActivityVM);
                    this.Children.Add(new AzureDbQueriesServerVM(this));
                    this.Children.Add(this.AzureDbQueryStoreVM);
                    this.Children.Add(this.AzureDbProfilerVM);
                    this.Children.Add(new AzureDbMemoryDesktopVM(this));
                    this.Children.Add(new AzureDbLocksServerVM(this));
                    this.Children.Add(new AzureDbTablesServerVM(this));
                    this.Children.Add(AzureDbIndexesVM);
                    this.Children.Add(new AzureDbWaitsVM(this));
                    this.Children.Add(new AzureDbDeadlocksVM(this));
                    this.Children.Add(AzureDbHealthCheckVM);
                }
                else
                {
                    this.AzureDbActivityVM = new AzureDbActivityDirectVM(this);
                    this.Children.Add(this.AzureDbActivityVM);
                    this.Children.Add(new AzureDbQueriesDirectVM(this));
                    this.Children.Add(this.AzureDbQueryStoreVM);
                    this.Children.Add(this.AzureDbProfilerVM);
                    this.Children.Add(new AzureDbMemoryDesktopVM(this));
                    this.Children.Add(new AzureDbLocksDirectVM(this));
                    this.Children.Add(new AzureDbTablesDirectVM(this));
                    this.Children.Add(AzureDbIndexesVM);
                    this.Children.Add(new AzureDbWaitsVM(this));
                    this.Children.Add(new AzureDbDeadlocksVM(this));
                    this.Children.Add(AzureDbHealthCheckVM);
                }

                // Alerts go last in both modes, reusing the instance CreateAlerter kept.
                this.Children.Add(AzureDbAlertsVM);

                
                
            }));

            #endregion

        }
 

        /// <summary>
        /// In service mode the flag is sent from a thread-pool task, keyed by the model's instance
        /// name and the AzureSql instance type. That task is not awaited, so the method returns
        /// before the service call completes. In direct mode the base class applies the flag
        /// itself.
        /// </summary>
        public override void SetIncludeQueryFullQueryText(bool flag)
        {
            if (App.IsConnectedToPriteZaService)
            {
                Task.Run(() => App.PriteZaServerProxy.Service.SetFlagIncludeQueryFullQueryText(AzureDb.InstanceName, flag,
                    priteZaCommon.InstanceType.AzureSql));
            }
            else
            {
                base.SetIncludeQueryFullQueryTextDirect(flag);
            }
        }
        

        /// <summary>
        /// Explicit interface implementation that forwards to the class's own MaintenanceWindows
        /// property, so IMaintenanceWindows callers and SetMaintWindowSummary work on the same
        /// object.
        /// </summary>
        MaintenanceWindows IMaintenanceWindows.MaintenanceWindows
        {
            get => MaintenanceWindows;
            set => MaintenanceWindows = value;
        }
   
    }








}
