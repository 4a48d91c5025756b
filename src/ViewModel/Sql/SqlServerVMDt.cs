/*
 * Keeps the client-side view model for one monitored SQL Server instance. It runs in one of two
 * modes, fixed at construction. In direct mode the model refreshes itself and the base class runs
 * connection checks. In service mode the model is fed by the PriteZa service proxy, and this class
 * re-sends request flags to that service. Each refresh goes through ModelDataRefreshed and then
 * OnDataRefreshed. That path marks databases for refreshing, syncs the alert snooze time, feeds
 * hourly baselines into RACountersDic and rebuilds the flat average and community lines the charts
 * draw. CallLoadChildren builds the tree nodes on the UI dispatcher, and Disconnect and Dispose
 * take that wiring apart again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Sql;
using quateRo.Model.Sql;
using quateRo.Properties;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Input;
using LogicNP.CryptoLicensing;

namespace quateRo.ViewModel.Sql
{
    public partial class SqlServerVMDt : SqlServerVM, IControllableServerObjectVm, IHistoryLogger, IMaintenanceWindows
    {
        #region volatile properties

        /// <summary>
        /// Every assignment writes through to App.ShowHourBaseline and saves the volatile settings
        /// before updating the field, so the choice outlasts the session. The setter has no
        /// equality check, so even an unchanged value saves again and raises the notification.
        /// App.ShowHourBaseline, together with IsSelected, is what lets OnDataRefreshed rebuild the
        /// average lines on each refresh.
        /// </summary>
        public bool DisplayAverages
        {
            get { return displayAverages; }
            set
            {
                App.ShowHourBaseline = value;
                App.SaveVolatileProperties();
                displayAverages = value;
                OnPropertyChanged("DisplayAverages");
            }
        }


        /// <summary>
        /// Persists to App.ShowCommunityAverages and saves on every assignment, as DisplayAverages
        /// does. OnDataRefreshed does not read this flag: the community lists are refilled whenever
        /// the average lines are rebuilt, whatever its value.
        /// </summary>
        public bool DisplayCommunityAverages
        {
            get { return displayCommunityAverages; }
            set
            {
                App.ShowCommunityAverages = value;
                App.SaveVolatileProperties();
                displayCommunityAverages = value;
                OnPropertyChanged("DisplayCommunityAverages");
            }
        }

        #endregion

        /// <summary>
        /// Drawing settings for the average lines, with defaults of 2.5 units thick and 80%
        /// opacity; nothing here changes them after construction.
        /// </summary>
        public double AvgLineThickness { get; set; } = 2.5;
        public double AvgLineOpacity { get; set; } = 0.8;

        /// <summary>
        /// The main constructor sets this to a dash pattern of 4 units drawn and 2 units gap.
        /// </summary>
        public System.Windows.Media.DoubleCollection AvgDashArray { get; set; }
        public System.Windows.Media.DoubleCollection CommunityDashArray { get; set; }

        /// <summary>
        /// Time of the last SetFlagUserInterest sent by SetUserInterest. DateTime.MinValue means
        /// none has been sent yet, which skips the 10-second throttle on the first call.
        /// </summary>
        private DateTime _lastSetUserInterestTime;
        private DateTime _createdTime = DateTime.Now;
        /// <summary>
        /// Mode captured once in the constructor. IsServerModeAndConnected requires both this and
        /// the live App flag. A view model created in direct mode therefore never takes the
        /// service-mode paths, even if the app connects to the service later.
        /// </summary>
        private bool _isCreatedAsServerMode;
        /// <summary>
        /// Re-entry guard for CallLoadChildren, so two overlapping calls cannot both clear and
        /// rebuild Children.
        /// </summary>
        private bool _isLoadingChildren;
        /// <summary>
        /// Each RA list is cleared and refilled in OnDataRefreshed with one point per timestamp in
        /// ServerModel.ListCpu. Every point in a list carries the same Y, the named counter's
        /// current Avg from RACountersDic, so the chart draws it as a horizontal line across the
        /// sampled time span.
        /// </summary>
        public LinkedList<IgSeriesDataPoint> CpuMsRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> TotalReadsRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> TotalWritesRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BufferRatioRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> PlanRatioRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> TransactionsSecRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> SessionsTotalRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> SessionsActiveRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> SessionsBlockingRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> SessionsBlockedRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BufferLazyWritesRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BufferPageLookupsRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BufferReadaheadPagesRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> PacketErrorsRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> PacketsReceivedRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> PacketsSentRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> IndexLookupsRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> IndexScansRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> IndexSeeksRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> IndexUpdatesRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BatchRequestsRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> ReCompilationsRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> CompilationsRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BulkCopyThroughputRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BackupRestoreThroughputRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> ShrinkDataMovementMBytesRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> DeadLocksRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> OsAvailableMbRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> PhysicalMemoryInUseMbRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> TempDbLogTotalRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> TempDbLogUsedRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BufferTotalMbRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BufferPagePhysicalReadsSecRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();
        public LinkedList<IgSeriesDataPoint> BufferPagePhysicalWritesSecRAList { get; set; } = new LinkedList<IgSeriesDataPoint>();


        /// <summary>
        /// Community lines, built the same way as the RA lists but as timestamp/value pairs. Each
        /// value comes from App.CommunitySqlMetrics and is repeated at every timestamp, which again
        /// gives flat lines. Both CPU lists follow ListRingBufferOtherCpu; all the others follow
        /// ListCpu.
        /// </summary>
        public LinkedList<KeyValuePair<DateTime, double>> CommunitySessionsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityRequestsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBlockingList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBlockedList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityTransSecList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCpuMsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCpuPcSqlList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCpuPcTotalList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityDiskReadsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityDiskWritesList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferLookupsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferWritesList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferReadAheadList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBatchesList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCompilationsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityReCompilationsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityTempDbSizeList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityTempDbUsedList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityNetworkSentList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityNetworkReceivedList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityIndexScansList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityIndexSeeksList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityIndexLookupsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityIndexUpdatesList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferRatioList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityPlanRatioList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityPhysicalMbUsedList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBackupList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBulkInsertList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferMbUsedList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferIoReadsList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferIoWritesList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();

        /// <summary>
        /// Backing store for MaintWindowSummary; writing it directly bypasses the change
        /// notification.
        /// </summary>
        protected string _maintWindowSummary { get; set; }

        /// <summary>
        /// SetMaintWindowSummary assigns this several times while building the text, and each
        /// assignment that changes the value raises a notification, intermediate values included.
        /// </summary>
        public string MaintWindowSummary
        {
            get { return _maintWindowSummary; }
            set
            {
                if (_maintWindowSummary == value)
                    return;

                _maintWindowSummary = value;
                OnPropertyChanged("MaintWindowSummary");
            }
        }
        
        /// <summary>
        /// Schedule that SetMaintWindowSummary reads; a duration of zero hours means that window is
        /// not in use.
        /// </summary>
        public MaintenanceWindows MaintenanceWindows { get; set; } = new MaintenanceWindows();
        System.DateTime _systemCancelledRefreshingTime;
        System.DateTime _lastConnectTime;
        bool _allowClientHeavyServiceQueries;

        System.Threading.Thread bgRetryThread;

        /// <summary>
        /// String state for the displayed figures and chart tooltips. The ones exposed through
        /// properties below raise PropertyChanged only when the value really changes.
        /// </summary>
        private string _perfmonServerCountersConnected;
        private string _perfmonSqlCountersConnected;
        private double _chartConnectionsYAxisMax;
        private string _maxServerMb;
        private string _minServerMb;
        private string _hasViewServerState;
        private string _accessLevel;
        private string _bufferCacheHitRatio;
        private string _indexActivityChartTooltip;
        private string _bufferPageLifeExpectancy;
        private string _connectionsChartTooltip;
        private string _chartBufferCacheTooltip;
        private string _sqlCpuChartTooltip;
        private string _diskIOChartTooltip;
        private string _networkIOChartTooltip;
        private string _bufferPagesSecChartTooltip;
        private string _bufferPagesChartTooltip;
        private string _cpuHistoryChartTooltip;
        private string _machineName;
        private string _productVersion;
        private string _productName;
        private string _productDescription;
        private string _productLevel;
        private string _engineEdition;
        private string _productEdition;
        private string _instanceName;
        private string _transactions;
        private string _activeTransactions;
        private string _allProcessesCount;
        private string _activeProcessesCount;
        private string _blockedProcessesCount;
        private string _blockingProcessesCount;
        private string _transactionsSec;
        private string _logicalConnections;
        private string _userConnections;
        private string _errorsSecTotal;
        private string _indexSearchesSec;
        private string _processesBlocked;
        private string _lockTimeoutsSec;
        private string _deadLocksSec;
        private string _logFlushesSec;
        private string _dataFilesSizeMb;
        private string _logFilesSizeMb;
        private string _totalInstanceMemoryKB;
        private string _totalServerMemoryMb;
        private string _sqlCacheMemoryKb;
        private string _isClustered;
        private string _isIntegratedSecurityOnly;
        private string _licenseType;
        private string _numLicenses;
        private string _isFullTextInstalled;
        private string _collation;
        private string _comparisonStyle;
        private string _buildClrVersion;
        private string _sqlCharSetName;
        private string _sqlSortOrderName;
        private string _serverMb;
        private string _physicalCpus;
        private string _planCacheHitRatio;
        private string _planCacheMb;
        private string _planCacheObjects;
        private string _planCacheObjectsInUse;
        private string _chartPlanCacheTooltip;
        private string _chartCacheHitRatiosTooltip;
        private string _bufferCacheMb;
        private string _bufferTargetMb;
        private string _compilationsTooltip;
        private string _dataMovementTooltip;
        private string _traceFlagsTooltip;
        private string _tracesTooltip;
        private string _serverPhysicalMb;
        private string _traceCount;
        /// <summary>
        /// Backing fields for the two volatile properties; their values in App are what
        /// OnDataRefreshed and the settings file rely on.
        /// </summary>
        private bool displayAverages;
        private bool displayCommunityAverages;
        public SqlServerStatusResponse InitialStatusResponse;
        private string _sampleTooltip;
        private string _errorsTooltip;
        protected string _pcCpu;
        protected string _tempDbLogSizeMb;
        protected string _tempDbLogUsePc;
        /// <summary>
        /// One-shot switch: the next ModelDataRefreshed clears it and then blocks the calling
        /// thread for 30 seconds before doing any work.
        /// </summary>
        public bool DebugLock;
        public bool DoReadService;
        private string _transactionsChartTooltip;
        private string _osAvailableChartTooltip;
        private string _tempDbChartTooltip;
        private string _physicalMemoryInUseMbChartTooltip;
        private string _isHadrEnabled;
        private string _hadrManagerStatus;
        /// <summary>
        /// Disposed and released in Dispose along with the other child references.
        /// </summary>
        private SqlDbVM TempDbVm;

        public int ConsecutiveFailedConnectionAttempts { get; set; }

        /// <summary>
        /// Passes false to the base constructor and does no further setup: no URIs, no server model
        /// wiring, no children.
        /// </summary>
        public SqlServerVMDt() : base(false)
        {
        }

        /// <summary>
        /// Builds an idle instance with the help URIs set, empty status texts, a transparent tree
        /// brush, a 5-second refresh interval and no busy indicator. It creates no server model and
        /// loads no children.
        /// </summary>
        public SqlServerVMDt(bool isLicensed) : base(isLicensed)
        {
            SetUris();
            ServerStatus = "";
            TreeDisplayedStatus = "";
            ServerTreeNodeBrush = new SolidColorBrush(Colors.Transparent);
            RefreshIntervalSecs = 5;
            DisplayBusyIndicator = false;
        }


        /// <summary>
        /// Main constructor for a monitored server. The base receives a LogManager built from the
        /// log folder, the log template file, the size and execution-plan thresholds in Settings
        /// and App's telemetry object. The body then sets up the mode, the UI state, the tooltips
        /// and the help URIs, and only for a licensed copy starts loading children.
        /// </summary>
        public SqlServerVMDt(string name, string guid, string username, string password, int interval,
            WcfProxy<priteZaCommon.IWcfService> proxy, XElement serverConfigXml,
            bool isLicensed)
            : base(name, guid, username, password, interval, App.LocalAppDataFolder,
                new LogManager(App.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), Settings.Default.TotalLogsMaxSizeMb,
                                   Settings.Default.IndividualLogMaxSizeMb, Settings.Default.LogExePlanThresholdSeconds, App.AITelemetry), serverConfigXml, isLicensed)
        {
            // The busy text and _isCreatedAsServerMode follow whether the app is connected to the
            // service at this moment; the mode does not change for the life of this object.
            if (App.IsConnectedToPriteZaService)
            {
                BusyIndicatorContent = "Waiting for " + App.AppTitleShort + " Server...";
                _isCreatedAsServerMode = true;
            }
            else
            {
                BusyIndicatorContent = "Waiting For SQL Connection...";
                _isCreatedAsServerMode = false;
            }

            // Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread, creating
            // one if needed. This field therefore holds the UI dispatcher only when the
            // constructor runs on the UI thread.
            UIDispatcher = Dispatcher.CurrentDispatcher;
            ServerGroupName = App.DefaultServerGroupName;

            // Log exceptions go to App's shared handler; Dispose removes this subscription when a
            // server model exists.
            LogManager.ExceptionEmitted += App.HandleExceptionsEmitted;

            // Starts in the connecting look: busy indicator on, the animated gif shown and the
            // static png hidden. SetUiRunning or SetUiStopped later swaps these.
            ShowErrorPanel = false;
            DisplayBusyIndicator = true;
            PngIconVisibility = Visibility.Collapsed;
            GifIconVisibility = Visibility.Visible;

            // The three icon paths used by SetUiRunning and SetUiStopped; the node shows the
            // disconnected icon until the first successful refresh.
            _enabledIconPath = "Images\\server_database_blue.png";
            _disabledIconPath = "Images\\server_database_disconnected.png";
            _stoppedIconPath = "Images\\server_database_stopped.png";
            IconPath = _disabledIconPath;
            ConnectingIconPath = "Images\\server_loading.gif";

            // Fixed tooltip texts for the chart legends and memory breakdown, set once here.
            TtFree = "Memory used by pages on all free lists\n\nClick for MSDN";
            TtDatabase = "Used by databases\n\nClick for MSDN";
            TtStolen = "Used for miscellaneous server purposes\n (including procedure cache)\n\nClick for MSDN";
            TtReserved = "Used to store temporary rows for sort and hash joins\n\nClick for MSDN";
            TtDiskReads = "Read operations performed by the instance on the underlying storage\n\nClick for Article";
            TtDiskWrites = "Write operations performed by the instance on the underlying storage\n\nClick for Article";
            TtBufferLookups = "Requests to find a page in the buffer pool\n\nClick for MSDN";
            TtBufferLazyWrites =
                "Buffers written by system process that flushes out dirty, aged buffers\n\nClick for MSDN";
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
            TtBufferCacheRatio =
                "Percentage of pages found in the buffer cache without having to read from disk\n\nClick for MSDN";
            TtPlanCacheRatio = "Ratio between cache hits and lookups.\n\nClick for MSDN";
            TtBulkCopy = "Throughput from bulk copy operations\n\nClick for MSDN";
            TtBackupRestore = "Throughput from backup and restore operations\n\nClick for MSDN";
            TtShrink = "Throughput from shrink operations\n\nClick for MSDN";
            TtUnused = "Amount of database storage set aside as unused\n\nClick for MSDN";
            TtLogUsed = "Used space in the databases transaction log(s)\n\nClick for MSDN";
            TtLogFree = "Free space in the databases transaction log(s)\n\nClick for MSDN";

            // This constructor does not chain to the bool-only one, so it has to set the help URIs
            // itself.
            SetUris();
            
            // Frequency choices offered to the user, largest first.
            SampleFrequencyValues = new List<int> { 60, 30, 10, 5, 2 };

            AvgDashArray = new System.Windows.Media.DoubleCollection() { 4.0, 2.0 };
            // Created here so that CallLoadChildren, which builds a new summary only when this is
            // null, reuses the same instance.
            SqlDbSummaryVm = new SqlDbSummaryVM(this);
            
            // An unlicensed copy stops here: SetUnlicensed runs, and neither the child nodes nor
            // the service event feed are set up.
            if (!isLicensed)
            {
                SetUnlicensed();
                return;
            }
            // CallLoadChildren marshals its work to the UI dispatcher with a blocking Invoke, so
            // running it on the thread pool keeps the constructor from waiting on that. The
            // returned Task is not observed.
            Task.Run(() =>
            {
                CallLoadChildren();
            });

            // In service mode, extended events raised by the proxy are forwarded to the model's
            // ExEvents. Dispose detaches this only when IsServerModeAndConnected is still true.
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.ExEventRaised += ServerModel.ExEvents.OnExEventReceived;
            }
        }

        /// <summary>
        /// The base connection-check timer is only set up in direct mode; in service mode no timer
        /// is created, and Dispose then finds ConnectionCheckTimer null.
        /// </summary>
        protected override void SetupConnectionCheckTimer()
        {
            if (App.IsConnectedToPriteZaService == false)
                base.SetupConnectionCheckTimer();
        }

        /// <summary>
        /// Builds the SqlServerDt model from the instance name, the fixed value 5 and the SQL
        /// credentials, and registers it through SetServerModel. The OS credentials are not passed
        /// to the model.
        /// </summary>
        protected override void CreateServerModel(string username, string password, string osUsername, string osPassword)
        {
            ServerModel = new SqlServerDt(Name, 5, username, password);
            ServerModel = ServerModel as SqlServerDt;
            SetServerModel(ServerModel);
        }

        /// <summary>
        /// The alerter receives this view model and the server's configuration XML.
        /// CallLoadChildren later adds it as the last child and links its database ignore list to
        /// the summary's filter.
        /// </summary>
        protected override void CreateAlerter()
        {
            AlerterVm = new SqlAlertsVM(this, ServerConfigXml);
        }

        /// <summary>
        /// Calls the base first, then in service mode tells the service someone is viewing this
        /// server. Calls are throttled to one per 10 seconds. For example, if the last one went out
        /// at 12:00:00, a call at 12:00:07 returns early and one at 12:00:11 sends again and moves
        /// the timestamp. Any failure, including a proxy fault, is logged and not rethrown.
        /// </summary>
        public override void SetUserInterest()
        {
            base.SetUserInterest();
            if (IsServerModeAndConnected())
            {
                try
                {
                    // Nothing is sent while the proxy is shutting down, and the timestamp is left
                    // as it was.
                    if (App.PriteZaServerProxy.IsClosingDown)
                        return;

                    if (_lastSetUserInterestTime != DateTime.MinValue)
                    {
                        if (_lastSetUserInterestTime > System.DateTime.Now.AddSeconds(-10))
                        {
                            return;
                        }
                    }
                    _lastSetUserInterestTime = System.DateTime.Now;
                    App.PriteZaServerProxy.Service.SetFlagUserInterest(Name, InstanceType.SqlServer);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Tears down in a fixed order. The base goes first, then the connection timer. Next come
        /// the child view model references and the Children collection on the UI thread, then the
        /// TempDb view model. After that the model's events and, in service mode, the proxy
        /// subscriptions are removed. Disconnect runs next, and finally the model itself is
        /// disposed. Afterwards ServerModel is null, so no member that reads it may run on this
        /// object again.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Debug.WriteLine(string.Format("SqlServerVm.Dispose()...server{0}, isconn: {1}", Name,
                App.IsConnectedToPriteZaService));
            // The timer is stopped before it is disposed, so no further tick is scheduled, and the
            // field is nulled so a second Dispose skips this block.
            if (ConnectionCheckTimer != null)
            {
                ConnectionCheckTimer?.Stop();
                ConnectionCheckTimer.Dispose();
                ConnectionCheckTimer = null;
            }

            ErrorLogVm = null;
            ClearChildren();

            SqlServerQueryStoreVm = null;
            SqlServerActivityVm = null;
            SqlDbSummaryVm = null;
            SqlMemoryVm = null;
            AlerterVm = null;
            SqlIoVm = null;
            SqlDrivesVm = null;
            SqlCpuVm = null;
            ErrorLogVm = null;
            DeadlocksVm = null;
            TempDbVm?.Dispose();
            TempDbVm = null;


            // The handlers come off before the model is disposed, so its later refresh and
            // exception events no longer reach this view model.
            if (ServerModel != null)
            {
                ServerModel.DataRefreshed -= ModelDataRefreshed;
                ServerModel.ConnectivityExceptionEmitted -= ConnectivityException;
                ServerModel.ExceptionEmitted -= App.HandleExceptionsEmitted;

                if (LogManager != null) LogManager.ExceptionEmitted -= App.HandleExceptionsEmitted;

                // The cast to SqlServerDt is needed because these handlers live on the concrete
                // model type; they were attached only in service mode.
                if (IsServerModeAndConnected())
                {
                    App.PriteZaServerProxy.SqlServerRefreshed -=
                        ((SqlServerDt)ServerModel).OnRefreshServiceData;
                    App.PriteZaServerProxy.ExEventRaised -= ((SqlServerDt)ServerModel).ExEvents.OnExEventReceived;
                }
                // Disconnect runs while ServerModel is still set, so the model is marked not
                // connected before it is disposed.
                Disconnect();
                ServerModel.Dispose();
                ServerModel = null;
            }

            Debug.WriteLine(String.Format("SqlServerVm.Dispose() FIN server{0}, isconn: {1}", Name,
                 App.IsConnectedToPriteZaService));
        }

        /// <summary>
        /// Children is bound to the UI, so it is cleared through a synchronous dispatcher Invoke.
        /// When called from the UI thread, as inside CallLoadChildren, Invoke runs the delegate
        /// inline instead of deadlocking.
        /// </summary>
        protected override void ClearChildren()
        {
            Application.Current.Dispatcher.Invoke((Action)(() => { this.Children.Clear(); }));
        }

        /// <summary>
        /// In service mode, connecting only means listening for the proxy's refresh pushes. The
        /// handler is removed before it is added, so repeated Connect calls leave exactly one
        /// subscription; removing a handler that was never added does nothing. The base connection
        /// logic is skipped entirely in that mode.
        /// </summary>
        public async override Task Connect()
        {
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.SqlServerRefreshed -=
                    ((SqlServerDt) ServerModel).OnRefreshServiceData;
                App.PriteZaServerProxy.SqlServerRefreshed +=
                    ((SqlServerDt) ServerModel).OnRefreshServiceData;
                return;
            }

            await base.Connect();
        }

        /// <summary>
        /// Only service mode fetches the file list, which replaces ServerModel.Files. In direct
        /// mode this completes without doing anything.
        /// </summary>
        public async Task RequestServerFiles()
        {
            if (IsServerModeAndConnected())
            {
                var files = await App.PriteZaServerProxy.Service.RequestFiles(Name);
                ServerModel.Files = files;
                Debug.WriteLine($"RequestServerFiles() for {Name} - files received: {files.Count}");
            }
        }

        /// <summary>
        /// Clears the stopped flag and queues Connect on the UI dispatcher without waiting for it.
        /// It also writes StoppedByUser=false to the servers file, so the running state survives a
        /// restart.
        /// </summary>
        public void UserRequestStartRefreshing()
        {
            Debug.WriteLine("UserRequestStartRefreshing() " + Name);
            LogConnectivityMessage("UserRequestStartRefreshing() for " + Name);
            IsStoppedByUser = false;

            Application.Current.Dispatcher.BeginInvoke((Action) (() => { Connect(); }));

            Helper.WriteServersFileAttribute (Name, InstanceType.SqlServer.ToString(), "StoppedByUser", "false", true);
        }

        /// <summary>
        /// Persists StoppedByUser=true for the server, then disconnects; it reads ServerModel.Name,
        /// so the model must exist.
        /// </summary>
        public void UserRequestStopRefreshing()
        {
            LogConnectivityMessage("UserRequestStopRefreshing() for " + ServerModel.Name);
            IsStoppedByUser = true;
            Helper.WriteServersFileAttribute (ServerModel.Name, InstanceType.SqlServer.ToString(), "StoppedByUser", "true", true);
            Disconnect();
        }


        /// <summary>
        /// The group name is set locally before the mapping is stored through TriggerManager, so
        /// the UI shows the new group even while the save is pending.
        /// </summary>
        public async Task SaveServerGroup(string groupName)
        {
            ServerGroupName = groupName;
            ServerGroupInstance records = new ServerGroupInstance { groupname = groupName, instancename = Name };
            int results = await App.TriggerManager.AddServerGroupInstance(records);
        }

        /// <summary>
        /// Only a non-empty stored name replaces the current group. A server with no saved mapping
        /// keeps the default group the constructor assigned.
        /// </summary>
        public async Task GetServerGroup()
        {
            string groupName = await App.TriggerManager.GetServerGroupName(Name);
            if (!string.IsNullOrEmpty(groupName))
                ServerGroupName = groupName;
        }

        /// <summary>
        /// Always sets IsStoppedByUser, including when reached from Dispose or
        /// HandleServiceStoppedByUser. It records the stop time, shows the paused UI with the
        /// stopped icon and marks the model disconnected. It then detaches the CPU and deadlock
        /// child view models from refresh events.
        /// </summary>
        public void Disconnect()
        {
            IsStoppedByUser = true;
            _stoppedRefreshingTime = System.DateTime.Now;
            SetUiStopped(_stoppedIconPath);

            if ((ServerModel != null))
                ServerModel.IsConnected = false;

            DestroyChildObjects();
        }

        #region Properties

        /// <summary>
        /// Each bindable property below follows the same rule: an equal value returns at once, so
        /// PropertyChanged fires only on a real change.
        /// </summary>
        public string SampleTooltip
        {
            get { return _sampleTooltip; }
            set
            {
                if (_sampleTooltip == value) return;
                _sampleTooltip = value;
                OnPropertyChanged("SampleTooltip");
            }
        }

        public string ErrorsTooltip
        {
            get { return _errorsTooltip; }
            set
            {
                if (_errorsTooltip == value) return;
                _errorsTooltip = value;
                OnPropertyChanged("ErrorsTooltip");
            }
        }

        public string PcCpu
        {
            get { return _pcCpu; }
            set
            {
                if (_pcCpu == value) return;
                _pcCpu = value;
                OnPropertyChanged("PcCpu");
            }
        }

        public string TempDbLogSizeMb
        {
            get { return _tempDbLogSizeMb; }
            set
            {
                if (_tempDbLogSizeMb == value) return;
                _tempDbLogSizeMb = value;
                OnPropertyChanged("TempDbLogSizeMb");
            }
        }

        public string TempDbLogUsePc
        {
            get { return _tempDbLogUsePc; }
            set
            {
                if (_tempDbLogUsePc == value) return;
                _tempDbLogUsePc = value;
                OnPropertyChanged("TempDbLogUsePc");
            }
        }

        /// <summary>
        /// References to the child nodes that other code reaches directly. CallLoadChildren assigns
        /// them, while Dispose and DestroyChildObjects release them.
        /// </summary>
        public SqlServerDeadlocksVM DeadlocksVm { get; set; }
        public ErrorLogVM ErrorLogVm { get; set; }
        public SqlServerIOVM SqlIoVm { get; set; }
        public DrivesVM SqlDrivesVm { get; set; }
        public SqlServerCpuVM SqlCpuVm { get; set; }
        public SqlServerMemoryVM SqlMemoryVm { get; set; }
        public SqlServerActivityVM SqlServerActivityVm { get; set; }
        public SqlServerQueryStoreVM SqlServerQueryStoreVm { get; set; }
        public SqlDbSummaryVM SqlDbSummaryVm { get; set; }
        /// <summary>
        /// Set in the main constructor from the thread that builds the object.
        /// </summary>
        public Dispatcher UIDispatcher { get; set; }

        public string PerfmonServerCountersConnected
        {
            get { return _perfmonServerCountersConnected; }
            set
            {
                if (_perfmonServerCountersConnected == value) return;
                _perfmonServerCountersConnected = value;
                OnPropertyChanged("PerfmonServerCountersConnected");
            }
        }

        public string PerfmonSqlCountersConnected
        {
            get { return _perfmonSqlCountersConnected; }
            set
            {
                if (_perfmonSqlCountersConnected == value) return;
                _perfmonSqlCountersConnected = value;
                OnPropertyChanged("PerfmonSqlCountersConnected");
            }
        }
        
        public string TraceFlagsTooltip
        {
            get { return _traceFlagsTooltip; }
            set
            {
                if (_traceFlagsTooltip == value) return;
                _traceFlagsTooltip = value;
                OnPropertyChanged("TraceFlagsTooltip");
            }
        }

        public string TracesTooltip
        {
            get { return _tracesTooltip; }
            set
            {
                if (_tracesTooltip == value) return;
                _tracesTooltip = value;
                OnPropertyChanged("TracesTooltip");
            }
        }

        public string DataMovementTooltip
        {
            get { return _dataMovementTooltip; }
            set
            {
                if (_dataMovementTooltip == value) return;
                _dataMovementTooltip = value;
                OnPropertyChanged("DataMovementTooltip");
            }
        }
        public string IndexActivityChartTooltip
        {
            get { return _indexActivityChartTooltip; }
            set
            {
                if (_indexActivityChartTooltip == value) return;
                _indexActivityChartTooltip = value;
                OnPropertyChanged("IndexActivityChartTooltip");
            }
        }
        
        public string TransactionsChartTooltip
        {
            get { return _transactionsChartTooltip; }
            set
            {
                if (_transactionsChartTooltip == value) return;
                _transactionsChartTooltip = value;
                OnPropertyChanged("TransactionsChartTooltip");
            }
        }
        public string OsAvailableChartTooltip
        {
            get { return _osAvailableChartTooltip; }
            set
            {
                if (_osAvailableChartTooltip == value) return;
                _osAvailableChartTooltip = value;
                OnPropertyChanged("OsAvailableChartTooltip");
            }
        }
        public string TempDbChartTooltip
        {
            get { return _tempDbChartTooltip; }
            set
            {
                if (_tempDbChartTooltip == value) return;
                _tempDbChartTooltip = value;
                OnPropertyChanged("TempDbChartTooltip");
            }
        }
        
        public string ConnectionsChartTooltip
        {
            get { return _connectionsChartTooltip; }
            set
            {
                if (_connectionsChartTooltip == value) return;
                _connectionsChartTooltip = value;
                OnPropertyChanged("ConnectionsChartTooltip");
            }
        }
        public string SqlCpuChartTooltip
        {
            get { return _sqlCpuChartTooltip; }
            set
            {
                if (_sqlCpuChartTooltip == value) return;
                _sqlCpuChartTooltip = value;
                OnPropertyChanged("SqlCpuChartTooltip");
            }
        }
        public string DiskIOChartTooltip
        {
            get { return _diskIOChartTooltip; }
            set
            {
                if (_diskIOChartTooltip == value) return;
                _diskIOChartTooltip = value;
                OnPropertyChanged("DiskIOChartTooltip");
            }
        }
        public string NetworkIOChartTooltip
        {
            get { return _networkIOChartTooltip; }
            set
            {
                if (_networkIOChartTooltip == value) return;
                _networkIOChartTooltip = value;
                OnPropertyChanged("NetworkIOChartTooltip");
            }
        }
        public string CompilationsTooltip
        {
            get { return _compilationsTooltip; }
            set
            {
                if (_compilationsTooltip == value) return;
                _compilationsTooltip = value;
                OnPropertyChanged("CompilationsTooltip");
            }
        }
        public string PhysicalMemoryInUseMbChartTooltip
        {
            get { return _physicalMemoryInUseMbChartTooltip; }
            set
            {
                if (_physicalMemoryInUseMbChartTooltip == value) return;
                _physicalMemoryInUseMbChartTooltip = value;
                OnPropertyChanged("PhysicalMemoryInUseMbChartTooltip");
            }
        }
        public string BufferPagesSecChartTooltip
        {
            get { return _bufferPagesSecChartTooltip; }
            set
            {
                if (_bufferPagesSecChartTooltip == value) return;
                _bufferPagesSecChartTooltip = value;
                OnPropertyChanged("BufferPagesSecChartTooltip");
            }
        }

        public string ChartCacheHitRatiosTooltip
        {
            get { return _chartCacheHitRatiosTooltip; }
            set
            {
                if (_chartCacheHitRatiosTooltip == value) return;
                _chartCacheHitRatiosTooltip = value;
                OnPropertyChanged("ChartCacheHitRatiosTooltip");
            }
        }
        public string BufferPagesChartTooltip
        {
            get { return _bufferPagesChartTooltip; }
            set
            {
                if (_bufferPagesChartTooltip == value) return;
                _bufferPagesChartTooltip = value;
                OnPropertyChanged("BufferPagesChartTooltip");
            }
        }
        public string CpuHistoryChartTooltip
        {
            get { return _cpuHistoryChartTooltip; }
            set
            {
                if (_cpuHistoryChartTooltip == value) return;
                _cpuHistoryChartTooltip = value;
                OnPropertyChanged("CpuHistoryChartTooltip");
            }
        }
        public string ChartBufferCacheTooltip
        {
            get { return _chartBufferCacheTooltip; }
            set
            {
                if (_chartBufferCacheTooltip == value) return;
                _chartBufferCacheTooltip = value;
                OnPropertyChanged("ChartBufferCacheTooltip");
            }
        }
        public string ChartPlanCacheTooltip
        {
            get { return _chartPlanCacheTooltip; }
            set
            {
                if (_chartPlanCacheTooltip == value) return;
                _chartPlanCacheTooltip = value;
                OnPropertyChanged("ChartPlanCacheTooltip");
            }
        }
        
        public string IsHadrEnabled
        {
            get { return _isHadrEnabled; }
            set
            {
                if (_isHadrEnabled == value) return;
                _isHadrEnabled = value;
                OnPropertyChanged("IsHadrEnabled");
            }
        }

        public string HadrManagerStatus
        {
            get { return _hadrManagerStatus; }
            set
            {
                if (_hadrManagerStatus == value) return;
                _hadrManagerStatus = value;
                OnPropertyChanged("HadrManagerStatus");
            }
        }


        #region Databases

        public ReadOnlyCollection<SqlDbVM> SqlDataBases { get; set; }

        public void RefreshData()
        {
            // Don't refresh service model if wcf service is being used.  Host service will do the refreshing.
            if (!App.IsConnectedToPriteZaService)
            {
                ServerModel.RefreshData();
            }
        }
        #endregion

        #region tool tips

        /// <summary>
        /// Tooltip texts bound by the views; most are assigned once by the main constructor.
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
        public string TtTransactions { get; set; }
        public string TtOsAvailable { get; set; }
        public string TtPhysicalMemoryInUseMb { get; set; }
        public string TtUnused { get; set; }
        public string TtLogUsed { get; set; }
        public string TtLogFree { get; set; }

        #endregion

        #region URLS

        /// <summary>
        /// Help page targets bound by the views and assigned once in SetUris; several properties
        /// share the same page.
        /// </summary>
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
        public Uri UrlLogUse { get; set; }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds each help Uri from an absolute string. Constructing a Uri only parses the text,
        /// so no request is made here. Both the bool and the full constructor call this, so the
        /// values are in place before any view binds.
        /// </summary>
        private void SetUris()
        {
            Url_Agent = 
                new Uri("http://technet.microsoft.com/en-us/library/ms189237.aspx");
            Url_MaxServerMemoryMb =
                new Uri("http://msdn.microsoft.com/en-us/library/ms180797(v=sql.105).aspx");
            UrlDiskIo =
                new Uri("http://technet.microsoft.com/en-us/library/cc966412.aspx");
            UrlSessions =
                new Uri("http://msdn.microsoft.com/en-us/library/ms176013.aspx");
            Url_ProductLevel =
                new Uri("https://buildnumbers.wordpress.com/sqlserver/");
            Url_EngineEdition =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_ProductEdition =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_InstanceName =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_IsClustered =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_AlwaysOn = 
                new Uri("https://msdn.microsoft.com/en-AU/library/ff877884.aspx");
            Url_IsIntegratedSecurityOnly =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_LicenseType =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_NumLicenses =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_IsFullTextInstalled =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_Collation =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_ComparisonStyle =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_BuildClrVersion =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_SqlCharSetName =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_SqlSortOrderName =
                new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_DataFilesSizeMb =
                new Uri("http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            Url_LogFilesSizeMb =
                new Uri("http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            Url_TraceCount =
                new Uri("http://msdn.microsoft.com/en-us/library/ms187933.aspx");
            Url_TraceFlagCount =
                new Uri("http://msdn.microsoft.com/en-us/library/ms188396.aspx");
            Url_BufferCacheMb =
                new Uri("http://msdn.microsoft.com/en-us/library/aa337525.aspx");
            Url_BufferTargetMb =
                new Uri("http://msdn.microsoft.com/en-us/library/aa337525.aspx");
            Url_BufferPageLifeExpectancy =
                new Uri("http://msdn.microsoft.com/en-us/library/ms189628.aspx");
            Url_PlanCacheMb =
                new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            Url_PlanCacheObjects =
                new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            Url_PlanCacheObjectsInUse =
                new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlFree =
                new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlDatabase =
                new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlStolen =
                new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlReserved =
                new Uri("http://blogs.msdn.com/b/sqlqueryprocessing/archive/2010/02/16/understanding-sql-server-memory-grant.aspx");
            UrlBufferManager =
                new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlComps =
                new Uri("http://msdn.microsoft.com/en-us/library/ms190911.aspx");
            UrlIndexActivity =
                new Uri("http://msdn.microsoft.com/en-us/library/ms188755.aspx");
            UrlNetworkIo =
                new Uri("http://social.msdn.microsoft.com/Forums/en-US/sqldatabaseengine/thread/15f07605-1c85-4b7f-9706-1d8af1b9b967");
            UrlBufferCacheRatio =
                new Uri("http://msdn.microsoft.com/en-us/library/ms189628.aspx");
            UrlPlanCacheRatio =
                new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlBulkCopy =
                new Uri("http://msdn.microsoft.com/en-us/library/ms130809.aspx");
            UrlBackupRestore =
                new Uri("http://msdn.microsoft.com/en-us/library/ms187048.aspx");
            UrlShrink =
                new Uri("http://msdn.microsoft.com/en-us/library/ms189035.aspx");
            UrlLogUse =
                new Uri("http://msdn.microsoft.com/en-us/library/ms190925.aspx");
        }
        
        /// <summary>
        /// Running look: the menu offers to stop, the tree status text is empty, the brush is
        /// transparent and the enabled png replaces the animated gif. OnDataRefreshed calls this
        /// after each refresh unless the user has stopped the server.
        /// </summary>
        public void SetUiRunning()
        {
            RefreshMenuItemText = "Stop Refreshing";
            ServerStatus = "Running...";
            TreeDisplayedStatus = "";
            ServerTreeNodeBrush = TransparentBrush;
            IconPath = _enabledIconPath;
            StartStopMenuIconPath = _enabledIconPath;
            PngIconVisibility = Visibility.Visible;
            GifIconVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Paused look: the menu offers to start, the status reads Paused and the tree node gets
        /// the warning brush. The busy indicator is hidden and the given icon is used for both the
        /// node and the menu.
        /// </summary>
        private void SetUiStopped(string iconPath)
        {
            RefreshMenuItemText = "Start Refreshing";
            ServerStatus = "Paused";
            TreeDisplayedStatus = "(Paused)";
            ServerTreeNodeBrush = WarningBrush;
            DisplayBusyIndicator = false;
            IconPath = iconPath;
            StartStopMenuIconPath = iconPath;
            PngIconVisibility = Visibility.Visible;
            GifIconVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the running look but turns the busy indicator back on after SetUiRunning.
        /// </summary>
        public void ConfigureServiceUi()
        {
            SetUiRunning();
            PngIconVisibility = Visibility.Visible;
            GifIconVisibility = Visibility.Collapsed;
            DisplayBusyIndicator = true;

            // Children are rebuilt only when the tree holds exactly one node; with none or
            // several, nothing is reloaded. CallLoadChildren contains no await, so it runs to
            // completion before this call returns, even though its Task is not awaited.
            if (Children.Count == 1)
            {
                CallLoadChildren();
                Debug.WriteLine("LoadChildren()");
            }
        }

        /// <summary>
        /// The service broadcasts stop requests by server name, so only a matching name disconnects
        /// this instance.
        /// </summary>
        public void HandleServiceStoppedByUser(string serverName)
        {
            if (serverName == Name)
            {
                IsStoppedByUser = true;
                Disconnect();
            }
        }

        /// <summary>
        /// Start requests are also broadcast by name. On a match, the stopped flag is cleared and
        /// Connect is started without being awaited. The IO child's physical and logical drive
        /// lists are then emptied, so entries from before the stop are not shown. Failures are
        /// logged by message only.
        /// </summary>
        public void HandleServiceStartedByUser(string serverName)
        {
            _logger.Info("HandleServiceStartedByUser: " + serverName);
            try
            {
                if (serverName == Name)
                {
                    IsStoppedByUser = false;
                    Connect();
                    foreach (TreeViewItemVM child in Children)
                        if (child is SqlServerIOVM)
                        {
                            SqlServerIOVM ioVm = (SqlServerIOVM) child;
                            ioVm.PhysicalDriveVMs.Clear();
                            ioVm.LogicalDriveVMs.Clear();
                        }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// True only when this object was created in service mode and the app is still connected to
        /// the service; the service-specific calls and unsubscriptions depend on both.
        /// </summary>
        private bool IsServerModeAndConnected()
        {
            return _isCreatedAsServerMode && App.IsConnectedToPriteZaService;
        }

        /// <summary>
        /// Handles each model refresh. It updates shared state through the base handler or
        /// OnDataRefreshed, then in direct mode writes the history log. In service mode it re-sends
        /// the request flags. Last, it refreshes the UI, but only when this node is selected. The
        /// handler is async void, so exceptions after the first await are not returned to the
        /// caller.
        /// </summary>
        protected async override void ModelDataRefreshed(object sender, EventArgs e)
        {
            if (DebugLock)
            {
                DebugLock = false;
                Thread.Sleep(30000);
            }
            
            // In direct mode the base handler does the refresh processing. In service mode
            // OnDataRefreshed is called directly with a fresh EventArgs.
            if (!App.IsConnectedToPriteZaService)
                base.ModelDataRefreshed(sender, e);
            else
                OnDataRefreshed(new EventArgs());

            // In direct mode each sample of a server chosen for logging goes to the history log,
            // with the host's drive counters for its drives tab.
            if (!App.IsConnectedToPriteZaService && WriteToLog && ServerModel.IsConnected)
            {
                // The flag is set before the write, so each logged sample includes drive counters.
                // Discarding the returned task with an underscore starts the write without waiting
                // for it.
                ServerModel.IncludeDriveCounters = true;
                _ = LogManager.WriteSqlServerLogDb(ServerModel);
            }
            
            if (IsServerModeAndConnected())
            {
                // These flags are sent again on every refresh rather than once. Each call runs on
                // the thread pool, so a slow service call does not hold up the refresh path.
                if (ServerModel.IncludeQueryWaits)
                {
                    Task.Run(() =>
                    {
                        App.PriteZaServerProxy.Service.SetServerWaitRequest(Name, true, InstanceType.SqlServer);
                    });
                }

                // Only databases selected in the summary tree request per-database metrics. dbVm
                // is declared inside the loop, so each queued call captures its own database.
                if (SqlDbSummaryVm != null)
                {
                    foreach (TreeViewItemVM vm in SqlDbSummaryVm.Children)
                    {
                        if (vm.IsSelected)
                        {
                            var dbVm = (SqlDbVM) vm;
                            Task.Run(() =>
                            {
                                App.PriteZaServerProxy.Service.SetFlagIncludeDatabaseMetrics(Name, dbVm.DbName, true);
                            });
                        }
                    }
                }


                if (ServerModel.IncludeQueryFullQueryText)
                {
                    Task.Run(() =>
                    {
                        App.PriteZaServerProxy.Service.SetServerFullTextRequest(Name, true);
                    });
                }
            }

            
            // Unselected nodes stop here; UpdateUIData runs only for the node the user is viewing.
            if (!IsSelected)
                return;
            await UpdateUIData();
        }

        /// <summary>
        /// Builds a one-line description of the maintenance windows. With both durations above zero
        /// the text is "Weekly (&lt;day&gt; @ &lt;start&gt;), Daily (@ &lt;start&gt;)". With only
        /// the daily window, the comma is skipped because the text is still empty. With both
        /// durations at zero it becomes "No maintenance windows".
        /// </summary>
        public void SetMaintWindowSummary()
        {
            MaintWindowSummary = "";
            if (MaintenanceWindows.WeeklyDurationHours > 0)
            {
                MaintWindowSummary = $"Weekly ({MaintenanceWindows.WeeklyDay} @ {MaintenanceWindows.WeeklyStartTime})";
            }

            if (MaintenanceWindows.DailyDurationHours > 0)
            {
                if (MaintWindowSummary.Length > 0)
                    MaintWindowSummary += ", ";
                
                MaintWindowSummary += $"Daily (@ {MaintenanceWindows.DailyStartTime})";
            }
            
            if (MaintWindowSummary.Length == 0)
                MaintWindowSummary = "No maintenance windows";

        }


        /// <summary>
        /// Shared refresh processing for both modes. In order, it handles the user-interest flag,
        /// the disposed check, marking databases for refresh, the alert snooze sync, feeding hourly
        /// baselines and rebuilding the average and community lines. It then sets the running UI
        /// and the alert count, and finally calls the base. The base runs last, so its listeners
        /// see the rebuilt lists.
        /// </summary>
        protected override void OnDataRefreshed(EventArgs e)
        {
            try
            {
                // Unlike SetUserInterest, this is not throttled: while this node or any child is
                // selected, every refresh re-sends the flag. A failure is logged and processing
                // continues.
                if (IsServerModeAndConnected() && IsThisOrAnyChildSelected())
                    App.PriteZaServerProxy.Service.SetFlagUserInterest(Name, InstanceType);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Returns before any other work, including base.OnDataRefreshed, when RACountersDic is
            // null. The debug message treats that as a disposed view model.
            if (RACountersDic == null)
            {
                Debug.WriteLine("OnDataRefreshed: " + Name + " - returning as disposed");
                return;
            }
            
            // tempdb is matched case-insensitively through ToUpper and always marked, so it
            // refreshes on every sample. Any other database is marked only when
            // App.UserClickedDatabases holds an entry whose Server equals this model's DisplayName
            // and whose Database equals the database name exactly.
            foreach (SqlDb db in ServerModel.ChildSqlDbs)
            {
                if (db.Name.ToUpper() == "TEMPDB")
                    db.MarkAsNeedsRefreshing();

                foreach (UserClickedDatabase clickedDb in App.UserClickedDatabases)
                {
                    if (clickedDb.Server == ServerModel.DisplayName && clickedDb.Database == db.Name)
                        db.MarkAsNeedsRefreshing();
                }
            }
            

            // The service response carries the alerts snooze end time. It is copied only in
            // service mode and only while the alerts node is not selected, so a value being viewed
            // there is not overwritten. UpdateSnoozeStatus runs only when the time actually
            // changed.
            SqlServerDt sqlServerDt = (SqlServerDt) ServerModel;
            if (_isCreatedAsServerMode && ServerModel != null && sqlServerDt.ServerResponse != null && this.AlerterVm != null)
            {
                if (!AlerterVm.IsSelected && AlerterVm.SnoozeEndDt != sqlServerDt.ServerResponse.AlertsSnoozeTime)
                {
                    AlerterVm.SnoozeEndDt = sqlServerDt.ServerResponse.AlertsSnoozeTime;
                    AlerterVm.UpdateSnoozeStatus();
                }
            }

            // Hourly baselines from the service feed the running-average counters. Only keys
            // already in RACountersDic are used; others are ignored. While RefreshCounter is below
            // 3, each baseline average is added 100 times per refresh, which seeds the counters so
            // early averages lean on the baseline. After that, one value is added per refresh.
            if (IsServerModeAndConnected() && ServerModel != null && sqlServerDt.ServerResponse != null && sqlServerDt.ServerResponse.CounterHourlyBaselines != null)
            {
                if (ServerModel.RefreshCounter < 3)
                {
                    foreach (var hbl in sqlServerDt.ServerResponse.CounterHourlyBaselines)
                    {
                        if (RACountersDic.ContainsKey(hbl.Key))
                        {
                            for (int i = 0; i < 100; i++)
                                RACountersDic[hbl.Key].Add(hbl.Value.Avg);
                        }
                    }
                }
                else
                {
                    foreach (var hbl in sqlServerDt.ServerResponse.CounterHourlyBaselines)
                    {
                        if (RACountersDic.ContainsKey(hbl.Key))
                            RACountersDic[hbl.Key].Add(hbl.Value.Avg);
                    }
                }
            }
                

            // Lines are rebuilt on every refresh while the hour baseline is on and this node is
            // selected. They are also rebuilt once, regardless of selection, on the refresh where
            // RefreshCounter equals 3. Every counter recalculates its Avg first, and every list is
            // cleared, so the new points replace the old ones.
            if ((App.ShowHourBaseline && IsSelected) || ServerModel.RefreshCounter == 3)
            {
                foreach (var pair in RACountersDic)
                    pair.Value.Calculate();

                CpuMsRAList.Clear();
                TotalReadsRAList.Clear();
                TotalWritesRAList.Clear();
                TransactionsSecRAList.Clear();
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
                ShrinkDataMovementMBytesRAList.Clear();
                DeadLocksRAList.Clear();
                OsAvailableMbRAList.Clear();
                PhysicalMemoryInUseMbRAList.Clear();
                TempDbLogTotalRAList.Clear();
                TempDbLogUsedRAList.Clear();
                BufferRatioRAList.Clear();
                PlanRatioRAList.Clear();
                BufferTotalMbRAList.Clear();
                BufferPagePhysicalReadsSecRAList.Clear();
                BufferPagePhysicalWritesSecRAList.Clear();

                CommunitySessionsList.Clear();
                CommunityRequestsList.Clear();
                CommunityBlockedList.Clear();
                CommunityBlockingList.Clear();
                CommunityTransSecList.Clear();
                CommunityCpuMsList.Clear();
                CommunityCpuPcSqlList.Clear();
                CommunityCpuPcTotalList.Clear();
                CommunityDiskReadsList.Clear();
                CommunityDiskWritesList.Clear();
                CommunityBufferLookupsList.Clear();
                CommunityBufferWritesList.Clear();
                CommunityBufferReadAheadList.Clear();
                CommunityBatchesList.Clear();
                CommunityCompilationsList.Clear();
                CommunityReCompilationsList.Clear();
                CommunityTempDbSizeList.Clear();
                CommunityTempDbUsedList.Clear();
                CommunityNetworkSentList.Clear();
                CommunityNetworkReceivedList.Clear();
                CommunityIndexScansList.Clear();
                CommunityIndexSeeksList.Clear();
                CommunityIndexLookupsList.Clear();
                CommunityIndexUpdatesList.Clear();
                CommunityBufferRatioList.Clear();
                CommunityPlanRatioList.Clear();
                CommunityPhysicalMbUsedList.Clear();
                CommunityBackupList.Clear();
                CommunityBulkInsertList.Clear();
                CommunityBufferMbUsedList.Clear();
                CommunityBufferIoReadsList.Clear();
                CommunityBufferIoWritesList.Clear();


                // The community CPU lines follow the timestamps of ListRingBufferOtherCpu. The
                // total line adds the other-process and SQL averages; for example, an SQL average
                // of 20 and an other average of 15 plot a total line at 35.
                foreach (KeyValuePair<DateTime, Double> datum in ServerModel.ListRingBufferOtherCpu)
                {
                    CommunityCpuPcSqlList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgCpuPcSql));
                    CommunityCpuPcTotalList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgCpuPcOther + App.CommunitySqlMetrics.AvgCpuPcSql));
                }
                
                // Runs before the loop below, which reads each counter's Avg.
                AddRACounterValues();
                
                // One point is added to every RA list for each ListCpu timestamp. With 60 samples,
                // each list gets 60 points sharing one Y value. Every key used here must already
                // be in RACountersDic; the indexer throws KeyNotFoundException for a missing one.
                foreach (KeyValuePair<DateTime, Double> datum in ServerModel.ListCpu)
                {
                    CpuMsRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["TotalCpuMs"].Avg });
                    TotalReadsRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["TotalReads"].Avg });
                    TotalWritesRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["TotalWrites"].Avg });
                    TransactionsSecRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["TransactionsSec"].Avg });
                    SessionsTotalRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["SessionsTotal"].Avg });
                    SessionsActiveRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["SessionsActive"].Avg });
                    SessionsBlockingRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["SessionsBlocking"].Avg });
                    SessionsBlockedRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["SessionsBlocked"].Avg });
                    BufferLazyWritesRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BufferLazyWrites"].Avg });
                    BufferPageLookupsRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BufferPageLookups"].Avg });
                    BufferReadaheadPagesRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BufferReadaheadPages"].Avg });
                    PacketErrorsRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["PacketErrors"].Avg });
                    PacketsReceivedRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["PacketsReceived"].Avg });
                    PacketsSentRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["PacketsSent"].Avg });
                    IndexLookupsRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["IndexLookups"].Avg });
                    IndexScansRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["IndexScans"].Avg });
                    IndexSeeksRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["IndexSeeks"].Avg });
                    IndexUpdatesRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["IndexUpdates"].Avg });
                    BatchRequestsRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BatchRequests"].Avg });
                    ReCompilationsRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["ReCompilations"].Avg });
                    CompilationsRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["Compilations"].Avg });
                    BulkCopyThroughputRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BulkCopyThroughput"].Avg });
                    BackupRestoreThroughputRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BackupRestoreThroughput"].Avg });
                    ShrinkDataMovementMBytesRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["ShrinkDataMovementMBytes"].Avg });
                    DeadLocksRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["DeadLocks"].Avg });
                    OsAvailableMbRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["OsAvailableMb"].Avg });
                    PhysicalMemoryInUseMbRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["PhysicalMemoryInUseMb"].Avg });
                    BufferRatioRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BufferRatio"].Avg });
                    PlanRatioRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["PlanRatio"].Avg });
                    TempDbLogTotalRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["TempDbLogTotal"].Avg });
                    TempDbLogUsedRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["TempDbLogUsed"].Avg });
                    BufferTotalMbRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BufferTotalMb"].Avg });
                    BufferPagePhysicalReadsSecRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BufferPagePhysicalReadsSec"].Avg });
                    BufferPagePhysicalWritesSecRAList.AddLast(new IgSeriesDataPoint { X = datum.Key, Y = RACountersDic["BufferPagePhysicalWritesSec"].Avg });



                    // Community values are repeated at each timestamp, just like the averages. The
                    // tempdb size line is free plus used; for example, 300 free and 200 used plot
                    // a size line at 500 and a used line at 200.
                    CommunitySessionsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgAllSessions));
                    CommunityRequestsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgActiveSessions));
                    CommunityBlockingList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBlockingSessions));
                    CommunityBlockedList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBlockedSessions));
                    CommunityTransSecList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgTransSec));
                    CommunityCpuMsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgCpuMs));
                    CommunityDiskReadsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgDiskReads));
                    CommunityDiskWritesList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgDiskWrites));
                    CommunityBufferLookupsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBufferLookups));
                    CommunityBufferWritesList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBufferWrites));
                    CommunityBufferReadAheadList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBufferReadAhead));
                    CommunityBatchesList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBatches));
                    CommunityCompilationsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgCompilations));
                    CommunityReCompilationsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgReCompilations));
                    CommunityTempDbSizeList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgTempDbFree + App.CommunitySqlMetrics.AvgTempDbUsed));
                    CommunityTempDbUsedList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgTempDbUsed));
                    CommunityNetworkSentList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgNetworkSent));
                    CommunityNetworkReceivedList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgNetworkReceived));
                    CommunityIndexScansList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgIndexScans));
                    CommunityIndexSeeksList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgIndexSeeks));
                    CommunityIndexLookupsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgIndexLookups));
                    CommunityIndexUpdatesList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgIndexUpdates));
                    CommunityBufferRatioList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBufferRatio));
                    CommunityPlanRatioList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgPlanRatio));
                    CommunityPhysicalMbUsedList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgPhysicalMbUsed));
                    CommunityBackupList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBackup));
                    CommunityBulkInsertList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBulkInsert));
                    CommunityBufferMbUsedList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBufferMbUsed));
                    CommunityBufferIoReadsList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBufferIoReads));
                    CommunityBufferIoWritesList.AddLast(new KeyValuePair<DateTime, double>(datum.Key, App.CommunitySqlMetrics.AvgBufferIoWrites));
                }
            }
            // A refresh does not undo a user's pause: the running look is applied only while
            // IsStoppedByUser is false.
            if (!IsStoppedByUser)
                SetUiRunning();

            // The status shows the number of displayed alerts in brackets, for example "(3)", and
            // is empty when there are none.
            if (AlerterVm != null)
            {
                if (AlerterVm.CurrentDisplayedAlertsCollection.Count > 0)
                    AlertsCountStatus = $"({AlerterVm.CurrentDisplayedAlertsCollection.Count})";
                else
                    AlertsCountStatus = "";
            }

            base.OnDataRefreshed(e);
        }

        /// <summary>
        /// Detaches the deadlock and CPU child view models from their refresh events and drops the
        /// references. The nodes themselves stay in Children. Each check for null lets this run
        /// again after an earlier Disconnect has already cleared them.
        /// </summary>
        private void DestroyChildObjects()
        {
            if (DeadlocksVm != null)
            {
                DeadlocksVm.SqlServer.DataRefreshed -= DeadlocksVm.SqlServerDataRefreshed;
                DeadlocksVm = null;
            }

            if (SqlCpuVm != null)
            {
                SqlCpuVm.SqlServerVM.DataRefreshed -= SqlCpuVm.SqlServerDataRefreshed;
                SqlCpuVm = null;
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the full set of tree nodes under this server. It returns at once when
        /// unlicensed or when a load is already running. The whole rebuild runs inside a
        /// synchronous dispatcher Invoke while holding a lock on Children, so the calling thread
        /// waits until it is done. The order of the Add calls is the order the nodes appear in the
        /// tree.
        /// </summary>
        public override async Task CallLoadChildren()
        {
            if (!IsLicensed)
                return;

            if (_isLoadingChildren)
                return;

            _isLoadingChildren = true;
            Debug.WriteLine($"LoadChildren()...server{Name}, isconn: {App.IsConnectedToPriteZaService}");

            Application.Current.Dispatcher.Invoke((Action) (() =>
            {
                lock (Children)
                {
                    try
                    {
                        // Without a server model nothing is rebuilt and the existing children are
                        // left in place.
                        if (ServerModel != null)
                        {
                            // Already on the UI thread here, so ClearChildren's inner Invoke runs
                            // inline.
                            ClearChildren();

                            if (SqlDbSummaryVm == null)
                                SqlDbSummaryVm = new SqlDbSummaryVM(this);
                            Children.Add(SqlDbSummaryVm);
                            SqlServerActivityVm = new SqlServerActivityVM(this);
                            Children.Add(SqlServerActivityVm);
                            Children.Add(new SqlServerProfilerVM(this));
                            Children.Add(new SqlQueriesVM(this));
                            SqlServerQueryStoreVm = new SqlServerQueryStoreVM(this);
                            Children.Add(SqlServerQueryStoreVm);
                            SqlCpuVm = new SqlServerCpuVM(this);
                            Children.Add(SqlCpuVm);
                            SqlMemoryVm = new SqlServerMemoryVM(this);
                            Children.Add(SqlMemoryVm);

                            // Managed instances get no drives node; every other node is added in
                            // both cases.
                            if (!ServerModel.IsManagedInstance)
                            {
                                SqlDrivesVm = new DrivesVM(this);
                                Children.Add(SqlDrivesVm);
                            }
                
                            SqlIoVm = new SqlServerIOVM(this);
                            Children.Add(SqlIoVm);
                            Children.Add(new WaitsVM(this));
                            DeadlocksVm = new SqlServerDeadlocksVM(this);
                            Children.Add(DeadlocksVm);
                            Children.Add(new SqlServerHealthCheckVM(this));
                            ErrorLogVm = new ErrorLogVM(this);
                            Children.Add(ErrorLogVm);
                            Children.Add(new AgentVM(this));
                            Children.Add(new AlwaysOnVM(this));
                            Children.Add(new SsrsVM(this));
                            Children.Add(new SqlLoginPermissionsVM(this));
                            // The alerter's database ignore list becomes the summary's filter
                            // object, so filtering a database in the summary also applies to its
                            // alerts. AlerterVm must already exist here. If it is null, the
                            // exception is caught and logged, and the nodes added before this
                            // point remain.
                            AlerterVm.Alerts.DbIgnoreList = SqlDbSummaryVm.DbFilter;
                            Children.Add(AlerterVm);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
            }));
            
            Debug.WriteLine($"LoadChildren() fin server{Name}, isconn: {App.IsConnectedToPriteZaService}");
            
            // The guard is released only after Invoke returns, so the whole rebuild counts as one
            // load.
            _isLoadingChildren = false;
        }

        /// <summary>
        /// Builds a CryptoLicense set to keep its license data in the registry and returns it typed
        /// as object.
        /// </summary>
        private object CreateLicense()
        {
            CryptoLicense lic = new CryptoLicense();
            lic.ValidationKey = "YOUR_VALIDATION_KEY";
            lic.LicenseServiceURL = "https://licensing.example/license_service/service.asmx";
            lic.StorageMode = LicenseStorageMode.ToRegistry;
            return lic;
        }

        /// <summary>
        /// Returns the activity node. It is null until CallLoadChildren has run and again after
        /// Dispose.
        /// </summary>
        public TreeViewItemVM GetActivityVm()
        {
            return SqlServerActivityVm;
        }

        /// <summary>
        /// Explicit interface members forward to the class's own members, so code holding the
        /// interface reads and writes the same state.
        /// </summary>
        bool IControllableServerObjectVm.IsInBackgroundSleepingMode
        {
            get { return IsInBackgroundSleepingMode; }
            set { IsInBackgroundSleepingMode = value; }
        }

        InstanceType IControllableServerObjectVm.InstanceType
        {
            get { return InstanceType; }
        }

        /// <summary>
        /// The history logger sees the same instance type as the rest of the class.
        /// </summary>
        InstanceType IHistoryLogger.InstanceType => InstanceType;
    }

    #endregion
}
