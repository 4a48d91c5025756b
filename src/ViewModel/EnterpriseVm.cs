/*
 * Combines every monitored server in the environment's master list into one enterprise-wide
 * summary for the WPF tree and dashboard: per-instance rows, current and historic alerts, database
 * and instance online tallies, blocking sessions, and rolling CPU, IO and transaction histories. A
 * 2-second timer calls Refresh, which is throttled to one run per 5 seconds. When not connected to
 * the service, Refresh first registers RDS and Azure databases with the cloud metric monitors,
 * then rebuilds counts on the UI dispatcher and merges fresh EnterpriseInstance rows into
 * ListEnterpriseInstances. Clearing and saving an alert routes it to its own alerter, or else to
 * the SQL Server alerts view with the same instance name, and GetAlertsHistory reconciles history
 * from the service or the local alerts store into the bound collections. DataRefreshed fires after
 * each refresh that passes its guards, and MinuteDataRefreshed fires at most once per 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Helpers;
using priteZaCommon.Interfaces;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm;
using quateRo.Properties;
using NLog;

namespace quateRo.ViewModel
{
    public class EnterpriseVm : TreeViewItemVM
    {
        /// <summary>
        /// Hides the base member of the same name. UpdateHourlyAlertCountBuckets fills it from
        /// _listAlertHistory, so it stays empty until GetAlertsHistory has stored a list.
        /// </summary>
        public new ObservableCollection<HourlyAlertCount> HourlyAlertCountList { get; set; } = new ObservableCollection<HourlyAlertCount>();
        // Each refresh loads the cloud-provider settings into them; without settings they read nothing.
        public AWSMetricMonitor AWSMetricMonitor = new AWSMetricMonitor();
        public AzureMetricMonitor AzureMetricMonitor = new AzureMetricMonitor();
        /// <summary>
        /// Created in the constructor with this view model as its owner. In group mode it is the
        /// only entry in Children, and Clear leaves Children untouched while it sits first.
        /// </summary>
        public ServerGroupHeaderVM ServerGroupHeaderVM;
        /// <summary>
        /// Re-entry guard for GetAlertsHistory. It is reset in a finally block, so a failed fetch
        /// does not block later ones.
        /// </summary>
        private bool _isGettingAlertsHistory;
        /// <summary>
        /// Time of the last successful history fetch; GetAlertsHistory skips calls made within 5
        /// seconds of it. While it is DateTime.MinValue the throttle is bypassed, so the first call
        /// is not held back.
        /// </summary>
        private DateTime _lastAlertHistoryFetchTime;
        private double _areaSeriesOpacity;
        /// <summary>
        /// Counts the errors that the dispatcher block of Refresh has written to the logger. Once
        /// it reaches 100, further errors go only to Debug output.
        /// </summary>
        private int _loggedRefreshErrors;
        /// <summary>
        /// Stamped at the end of each Refresh that passes its guards. Refresh returns early while
        /// fewer than 5 seconds have passed since this time.
        /// </summary>
        public DateTime LastRefreshTime;
        /// <summary>
        /// Time the last alert balloon was shown, compared against
        /// Settings.Default.BalloonPopupMinIntervalSeconds. At DateTime.MinValue the cool-off is
        /// already met, so the first batch of new alerts can pop up at once.
        /// </summary>
        public DateTime LastPoppupTime;
        /// <summary>
        /// Drives the 15-second MinuteDataRefreshed cadence and is stamped in RefreshXSecondsData.
        /// </summary>
        private DateTime _lastGraphRefreshTime;
        /// <summary>
        /// Re-entry guard for RefreshLiveAlerts.
        /// </summary>
        private bool _isRefreshingAlerts;
        /// <summary>
        /// The latest history list from the service or the local store. GetAlertsHistory reverses
        /// it in place on the dispatcher, and UpdateHourlyAlertCountBuckets reads it.
        /// </summary>
        private List<Alert> _listAlertHistory;
        /// <summary>
        /// Filled from GetDistinctTriggers on the first GetAlertsHistory call and kept after that.
        /// </summary>
        private ObservableCollection<priteZaCommon.DTO.Trigger> _triggersList;
        public List<KeyValuePair<DateTime, double>> ListCpuHistory1;
        public List<InstanceAlerts> ListInstanceAlerts;
        /// <summary>
        /// Limits the thread-use debug report to once every 600 seconds. Because it starts at
        /// DateTime.MinValue, the first timer tick reports.
        /// </summary>
        private DateTime _lastThreadReportTime;
        private DateTime _lastAiMetricsReportTime;
        /// <summary>
        /// Used for the uptime sent with telemetry and for the 20-second start-up gate in
        /// _timer_Elapsed.
        /// </summary>
        private DateTime _timeStarted;
        private EnvironmentVM _environmentVM;
        /// <summary>
        /// Re-entry guard for Refresh. A tick that arrives while a refresh is running returns at
        /// once instead of queueing.
        /// </summary>
        private bool _isRefreshing;


        /// <summary>
        /// Every bindable property here follows one pattern: the setter returns early when the new
        /// value equals the stored one, so bindings see PropertyChanged only on a real change. For
        /// Brush properties this is reference equality, so a new brush of the same colour still
        /// notifies.
        /// </summary>
        public double AreaSeriesOpacity
        {
            get { return _areaSeriesOpacity; }
            set
            {
                if (_areaSeriesOpacity == value) return;
                _areaSeriesOpacity = value;
                OnPropertyChanged("AreaSeriesOpacity");
            }
        }



        private string _controlTitle;
        public DataTable TranLog;

        public string ControlTitle => _controlTitle;



        /// <summary>
        /// Rolling CPU series per instance, keyed by instance name and appended to on every
        /// Refresh, alongside the IO and transaction dictionaries below. The key ignores server
        /// type, so a SQL Server and a MySQL instance with the same name share one series. Clear
        /// empties all three dictionaries.
        /// </summary>
        public Dictionary<string, List<KeyValuePair<DateTime, double?>>> ServersCpuHistories { get; set; } = new Dictionary<string, List<KeyValuePair<DateTime, double?>>>();

        public Dictionary<string, List<KeyValuePair<DateTime, double?>>> ServersIoHistories { get; set; } = new Dictionary<string, List<KeyValuePair<DateTime, double?>>>();

        public Dictionary<string, List<KeyValuePair<DateTime, double?>>> ServersTransHistories { get; set; } = new Dictionary<string, List<KeyValuePair<DateTime, double?>>>();

        /// <summary>
        /// Holds the blocking sessions of every instance in one list. Each entry's Instance names
        /// its source, so RefreshInstanceBlockers can replace one instance's entries without
        /// touching the others.
        /// </summary>
        public ObservableCollection<EnterpriseSession> ListBlockingRequests { get; set; } = new ObservableCollection<EnterpriseSession>();

        /// <summary>
        /// Sessions waiting on a blocker, kept per instance in the same way as
        /// ListBlockingRequests. Each entry carries the blocking session id in its blocked field.
        /// </summary>
        public ObservableCollection<EnterpriseSession> ListBlockedRequests { get; set; } = new ObservableCollection<EnterpriseSession>();

        private Brush _majorAlertsBgBrush;
        private Brush _minorAlertsBgBrush;
        private Brush _instancesOnlineBgBrush;
        private Brush _dbOnlineBgBrush;
        private Brush _blockingSessionsBgBrush;
        private Brush _failedJobsBgBrush;
        private int _majorAlerts;
        private string _connectedText;
        private bool _showConnectedText;
        private bool _showDisconnectedText;
        private string _serviceConnectionStatus;
        private int _minorAlertCount;
        private int _majorAlertCount;
        private int _tileMinimizedFontSize;
        private string _majorAlertTileText;
        private string _instancesOnlineText;
        private string _instancesOfflineText;
        private string _dbsOfflineText;
        private string _dbOnlineCountText;
        private string _blockingSessionCountText;
        public string _failedJobText;
        private string _blockedSessionText;
        private int _dbTotalCount;
        private int _dbOnlineCount;
        private int _dbOfflineCount;
        private int _blockingSessionCount;
        private int _blockedSessionCount;
        private int _failedJobCount;
        private int _instancesOfflineCount;
        private int _minorHistoricAlertCount;
        private int _majorHistoricAlertCount;
        private int _monitoredInstanceCount;
        private string _currentAlertsTabHeader;
        private string _currentAlertsButtonText;
        private string _currentAlertsSummaryButtonText;
        private string _serviceAccount;
        private string _selectedMajorAlertTileDescription;
        private string _selectedMinorAlertTileDescription;
        private string _serviceVersion;
        private string _miniDBAServerMemoryMb;
        private string _treeNodeText;
        private string _unclearedAlertsTabHeader;

        public Brush MajorAlertsBgBrush
        {
            get { return _majorAlertsBgBrush; }
            set
            {
                if (_majorAlertsBgBrush == value) return;
                _majorAlertsBgBrush = value;
                OnPropertyChanged("MajorAlertsBgBrush");
            }
        }

        public Brush MinorAlertsBgBrush
        {
            get { return _minorAlertsBgBrush; }
            set
            {
                if (_minorAlertsBgBrush == value) return;
                _minorAlertsBgBrush = value;
                OnPropertyChanged("MinorAlertsBgBrush");
            }
        }

        public Brush InstancesOnlineBgBrush
        {
            get { return _instancesOnlineBgBrush; }
            set
            {
                if (_instancesOnlineBgBrush == value) return;
                _instancesOnlineBgBrush = value;
                OnPropertyChanged("InstancesOnlineBgBrush");
            }
        }

        public Brush DbOnlineBgBrush
        {
            get { return _dbOnlineBgBrush; }
            set
            {
                if (_dbOnlineBgBrush == value) return;
                _dbOnlineBgBrush = value;
                OnPropertyChanged("DbOnlineBgBrush");
            }
        }

        public Brush BlockingSessionsBgBrush
        {
            get { return _blockingSessionsBgBrush; }
            set
            {
                if (_blockingSessionsBgBrush == value) return;
                _blockingSessionsBgBrush = value;
                OnPropertyChanged("BlockingSessionsBgBrush");
            }
        }

        public Brush FailedJobsBgBrush
        {
            get { return _failedJobsBgBrush; }
            set
            {
                if (_failedJobsBgBrush == value) return;
                _failedJobsBgBrush = value;
                OnPropertyChanged("FailedJobsBgBrush");
            }
        }

        public int MajorAlerts
        {
            get { return _majorAlerts; }
            set
            {
                if (_majorAlerts == value) return;
                _majorAlerts = value;
                OnPropertyChanged("MajorAlerts");
            }
        }

        public string ConnectedText
        {
            get { return _connectedText; }
            set
            {
                if (_connectedText == value) return;
                _connectedText = value;
                OnPropertyChanged("ConnectedText");
            }
        }

        public bool ShowConnectedText
        {
            get { return _showConnectedText; }
            set
            {
                if (_showConnectedText == value) return;
                _showConnectedText = value;
                OnPropertyChanged("ShowConnectedText");
            }
        }

        public bool ShowDisconnectedText
        {
            get { return _showDisconnectedText; }
            set
            {
                if (_showDisconnectedText == value) return;
                _showDisconnectedText = value;
                OnPropertyChanged("ShowDisconnectedText");
            }
        }

        public string ServiceConnectionStatus
        {
            get { return _serviceConnectionStatus; }
            set
            {
                // Grid rows, one per licensed instance or Azure database. Refresh merges into this
                // list rather than replacing it. The cloud-metric section reads the previous
                // pass's rows, so cloud instances are registered from the second refresh on.
                if (_serviceConnectionStatus == value) return;
                _serviceConnectionStatus = value;
                OnPropertyChanged("ServiceConnectionStatus");
            }
        }

        public ObservableCollection<EnterpriseInstance> ListEnterpriseInstances { get; set; } = new ObservableCollection<EnterpriseInstance>();

        /// <summary>
        /// Rebuilt from scratch on every Refresh, sorted newest first, and patched between
        /// refreshes by RefreshLiveAlerts, which matches alerts on Instance, Name and Priority.
        /// </summary>
        public AsyncObservableCollection<Alert> CurrentAlertsCollection { get; set; } = new AsyncObservableCollection<Alert>();

        /// <summary>
        /// Splits CurrentAlertsCollection by priority. An alert whose Priority upper-cases to MAJOR
        /// goes here; every other priority goes to the minor list below.
        /// </summary>
        public ObservableCollection<Alert> ListCurrentMajorAlerts { get; set; } = new ObservableCollection<Alert>();

        public ObservableCollection<Alert> ListCurrentMinorAlerts { get; set; } = new ObservableCollection<Alert>();

        /// <summary>
        /// Filled by GetAlertsHistory. ClearAlert marks matching entries Cleared, and in service
        /// mode Refresh counts the Failed Job entries from the last hour.
        /// </summary>
        public AsyncObservableCollection<Alert> AlertHistoryCollection { get; set; } = new AsyncObservableCollection<Alert>();

        /// <summary>
        /// Alerts still awaiting a clear. GetAlertsHistory reconciles it from history, and Refresh
        /// adds uncleared history entries after emptying it when not connected to the service.
        /// ClearAlert and ClearAllAlerts remove entries from it.
        /// </summary>
        public AsyncObservableCollection<Alert> UnclearedAlertsCollection { get; set; } = new AsyncObservableCollection<Alert>();

        public int MinorAlertCount
        {
            get { return _minorAlertCount; }
            set
            {
                if (_minorAlertCount == value) return;
                _minorAlertCount = value;
                OnPropertyChanged("MinorAlertCount");
            }
        }

        public int MajorAlertCount
        {
            get { return _majorAlertCount; }
            set
            {
                if (_majorAlertCount == value) return;
                _majorAlertCount = value;
                OnPropertyChanged("MajorAlertCount");
            }
        }

        public int TileMinimizedFontSize
        {
            get { return _tileMinimizedFontSize; }
            set
            {
                if (_tileMinimizedFontSize == value) return;
                _tileMinimizedFontSize = value;
                OnPropertyChanged("TileMinimizedFontSize");
            }
        }

        public string MajorAlertTileText
        {
            get { return _majorAlertTileText; }
            set
            {
                if (_majorAlertTileText == value) return;
                _majorAlertTileText = value;
                OnPropertyChanged("MajorAlertTileText");
            }
        }

        public string InstancesOnlineText
        {
            get { return _instancesOnlineText; }
            set
            {
                if (_instancesOnlineText == value) return;
                _instancesOnlineText = value;
                OnPropertyChanged("InstancesOnlineText");
            }
        }

        public string InstancesOfflineText
        {
            get { return _instancesOfflineText; }
            set
            {
                if (_instancesOfflineText == value) return;
                _instancesOfflineText = value;
                OnPropertyChanged("InstancesOfflineText");
            }
        }

        public string DbsOfflineText
        {
            get { return _dbsOfflineText; }
            set
            {
                if (_dbsOfflineText == value) return;
                _dbsOfflineText = value;
                OnPropertyChanged("DbsOfflineText");
            }
        }

        public string DbOnlineCountText
        {
            get { return _dbOnlineCountText; }
            set
            {
                if (_dbOnlineCountText == value) return;
                _dbOnlineCountText = value;
                OnPropertyChanged("DbOnlineCountText");
            }
        }

        public string BlockingSessionCountText
        {
            get { return _blockingSessionCountText; }
            set
            {
                if (_blockingSessionCountText == value) return;
                _blockingSessionCountText = value;
                OnPropertyChanged("BlockingSessionCountText");
            }
        }

        public string FailedJobText
        {
            get { return _failedJobText; }
            set
            {
                if (_failedJobText == value) return;
                _failedJobText = value;
                OnPropertyChanged("FailedJobText");
            }
        }

        public string BlockedSessionText
        {
            get { return _blockedSessionText; }
            set
            {
                if (_blockedSessionText == value) return;
                _blockedSessionText = value;
                OnPropertyChanged("BlockedSessionText");
            }
        }

        public int DbTotalCount
        {
            get { return _dbTotalCount; }
            set
            {
                if (_dbTotalCount == value) return;
                _dbTotalCount = value;
                OnPropertyChanged("DbTotalCount");
            }
        }

        public int DbOnlineCount
        {
            get { return _dbOnlineCount; }
            set
            {
                if (_dbOnlineCount == value) return;
                _dbOnlineCount = value;
                OnPropertyChanged("DbOnlineCount");
            }
        }

        public int DbOfflineCount
        {
            get { return _dbOfflineCount; }
            set
            {
                if (_dbOfflineCount == value) return;
                _dbOfflineCount = value;
                OnPropertyChanged("DbOfflineCount");
            }
        }

        public int BlockingSessionCount
        {
            get { return _blockingSessionCount; }
            set
            {
                if (_blockingSessionCount == value) return;
                _blockingSessionCount = value;
                OnPropertyChanged("BlockingSessionCount");
            }
        }

        public int BlockedSessionCount
        {
            get { return _blockedSessionCount; }
            set
            {
                if (_blockedSessionCount == value) return;
                _blockedSessionCount = value;
                OnPropertyChanged("BlockedSessionCount");
            }
        }

        public int FailedJobCount
        {
            get { return _failedJobCount; }
            set
            {
                if (_failedJobCount == value) return;
                _failedJobCount = value;
                OnPropertyChanged("FailedJobCount");
            }
        }

        public int InstancesOfflineCount
        {
            get { return _instancesOfflineCount; }
            set
            {
                if (_instancesOfflineCount == value) return;
                _instancesOfflineCount = value;
                OnPropertyChanged("InstancesOfflineCount");
            }
        }

        public int MinorHistoricAlertCount
        {
            get { return _minorHistoricAlertCount; }
            set
            {
                if (_minorHistoricAlertCount == value) return;
                _minorHistoricAlertCount = value;
                OnPropertyChanged("MinorHistoricAlertCount");
            }
        }

        public int MajorHistoricAlertCount
        {
            get { return _majorHistoricAlertCount; }
            set
            {
                if (_majorHistoricAlertCount == value) return;
                _majorHistoricAlertCount = value;
                OnPropertyChanged("MajorHistoricAlertCount");
            }
        }

        public int MonitoredInstanceCount
        {
            get { return _monitoredInstanceCount; }
            set
            {
                if (_monitoredInstanceCount == value) return;
                _monitoredInstanceCount = value;
                OnPropertyChanged("MonitoredInstanceCount");
            }
        }

        public string CurrentAlertsTabHeader
        {
            get { return _currentAlertsTabHeader; }
            set
            {
                if (_currentAlertsTabHeader == value) return;
                _currentAlertsTabHeader = value;
                OnPropertyChanged("CurrentAlertsTabHeader");
            }
        }

        public string CurrentAlertsButtonText
        {
            get { return _currentAlertsButtonText; }
            set
            {
                if (_currentAlertsButtonText == value) return;
                _currentAlertsButtonText = value;
                OnPropertyChanged("CurrentAlertsButtonText");
            }
        }

        public string CurrentAlertsSummaryButtonText
        {
            get { return _currentAlertsSummaryButtonText; }
            set
            {
                if (_currentAlertsSummaryButtonText == value) return;
                _currentAlertsSummaryButtonText = value;
                OnPropertyChanged("CurrentAlertsSummaryButtonText");
            }
        }

        public string ServiceAccount
        {
            get { return _serviceAccount; }
            set
            {
                if (_serviceAccount == value) return;
                _serviceAccount = value;
                OnPropertyChanged("ServiceAccount");
            }
        }

        public string SelectedMajorAlertTileDescription
        {
            get { return _selectedMajorAlertTileDescription; }
            set
            {
                if (_selectedMajorAlertTileDescription == value) return;
                _selectedMajorAlertTileDescription = value;
                OnPropertyChanged("SelectedMajorAlertTileDescription");
            }
        }

        public string SelectedMinorAlertTileDescription
        {
            get { return _selectedMinorAlertTileDescription; }
            set
            {
                if (_selectedMinorAlertTileDescription == value) return;
                _selectedMinorAlertTileDescription = value;
                OnPropertyChanged("SelectedMinorAlertTileDescription");
            }
        }

        public string ServiceVersion
        {
            get { return _serviceVersion; }
            set
            {
                if (_serviceVersion == value) return;
                _serviceVersion = value;
                OnPropertyChanged("ServiceVersion");
            }
        }

        public string MiniDBAServerMemoryMb
        {
            get { return _miniDBAServerMemoryMb; }
            set
            {
                if (_miniDBAServerMemoryMb == value) return;
                _miniDBAServerMemoryMb = value;
                OnPropertyChanged("MiniDBAServerMemoryMb");
            }
        }

        public string TreeNodeText
        {
            get { return _treeNodeText; }
            set
            {
                if (_treeNodeText == value) return;
                _treeNodeText = value;
                OnPropertyChanged("TreeNodeText");
            }
        }

        public string UnclearedAlertsTabHeader
        {
            get { return _unclearedAlertsTabHeader; }
            set
            {
                if (_unclearedAlertsTabHeader == value) return;
                _unclearedAlertsTabHeader = value;
                OnPropertyChanged("UnclearedAlertsTabHeader");
            }
        }

        /// <summary>
        /// Raised at the end of every Refresh that passes its guards, including when the refresh
        /// threw.
        /// </summary>
        public event EventHandler DataRefreshed;

        /// <summary>
        /// Raised from RefreshXSecondsData on the first refresh, and after that only once 15
        /// seconds have passed.
        /// </summary>
        public event EventHandler MinuteDataRefreshed;

        /// <summary>
        /// The base receives null, the same image path twice, and a flag that is true only in the
        /// Lite engine edition. The constructor starts a 2-second System.Timers.Timer straight
        /// away, so refreshes begin with no call from the owner and continue until Kill stops the
        /// timer. Elapsed runs on a thread-pool thread, which is why Refresh marshals its UI work
        /// to the dispatcher.
        /// </summary>
        public EnterpriseVm(EnvironmentVM environmentVM)
      : base(null, true, "Images\\world.png", "Images\\world.png", App.EngineVersion == App.EngineVersionEnum.Lite)
        {
            TreeNodeText = "Enterprise";
            _environmentVM = environmentVM;
            ServerGroupHeaderVM = new ServerGroupHeaderVM(this);
            _controlTitle = "Enterprise";
            CurrentAlertsTabHeader = "Current Alerts";
            CurrentAlertsSummaryButtonText = "Alerts";
            UnclearedAlertsTabHeader = "Uncleared";
            CurrentAlertsButtonText = "Alerts";
            IsExpanded = true;
            AreaSeriesOpacity = 0.6;
            MonitoredInstanceCount = 0;
            BlockingSessionCountText = "0";
            BlockedSessionText = "0";
            _loggedRefreshErrors = 0;
            SelectedMajorAlertTileDescription = "Click row above for full description";
            SelectedMinorAlertTileDescription = "Click row above for full description";
            TileMinimizedFontSize = 32;
            // With 2-second ticks and the 5-second throttle, a quick refresh at t=0 is skipped at
            // t=2 and t=4 and runs again at t=6, so refreshes land on about every third tick.
            _timer = new System.Timers.Timer(2000.0);
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
            _timer.Start();
        }

        /// <summary>
        /// On each tick, runs Refresh, then writes thread use to Debug output every 600 seconds.
        /// Inside that same check, it sends a "Desktop Running" telemetry event once 30 minutes
        /// have passed since the last one and at least 20 seconds since _timeStarted. Because the
        /// telemetry check is nested, it is only evaluated on ticks that also write the thread
        /// report.
        /// </summary>
        private async void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            await Refresh();
            if ((DateTime.Now - _lastThreadReportTime).TotalSeconds >= 600.0)
            {
                Debug.WriteLine(Helper.GetThreadUseMessage());
                _lastThreadReportTime = DateTime.Now;
                if ((DateTime.Now - _lastAiMetricsReportTime).TotalMinutes >= 30.0 && (DateTime.Now - _timeStarted).TotalSeconds >= 20.0)
                {
                    try
                    {
                        _lastAiMetricsReportTime = DateTime.Now;
                        TimeSpan timeSpan = DateTime.Now - _timeStarted;
                        Dictionary<string, string> properties = Helper.GetDefaultAIProperties();
                        // Custom TimeSpan format with an escaped space and escaped colons: 1 day,
                        // 2 hours, 3 minutes and 4 seconds give "01 02:03:04".
                        properties.Add("Uptime", timeSpan.ToString("dd\\ hh\\:mm\\:ss"));
                        // Connections is the number of direct tree children. In group mode this is
                        // 1, since only the group header sits there.
                        properties.Add("Connections", Children.Count.ToString());
                        Dictionary<string, double> metrics = Helper.GetDefaultAIMetrics();
                        metrics.Add("Connections", Children.Count);
                        // Dictionary.Add throws if the default metrics already hold one of these
                        // keys. The empty catch swallows that, or any error reading the counters,
                        // so the event is still sent with whatever was added.
                        try
                        {
                            metrics.Add("ExEventsRefreshesInUi", App.ExEventsRefreshesInUi);
                            metrics.Add("ExEventsReceived", ExEventsSession.ExEventsReceivedCount);
                        }
                        catch (Exception)
                        {
                        }
                        App.TrackEvent("Desktop Running", properties, metrics);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
            }
        }

        public void ClearAllAlert()
        {
        }

        /// <summary>
        /// History entries are matched on Description and StartedTime. The instance-level copy is
        /// only queued for the service or the local alerts file, not sent, unlike SaveAlert, which
        /// flushes at once. The alert's own alerter is used, else the SQL Server one of that name.
        /// </summary>
        public void ClearAlert(Alert al)
        {
            try
            {
                // The enterprise list is updated before the instance lists. If a later step
                // throws, the alert is already gone from here but may still sit in the instance's
                // lists.
                UnclearedAlertsCollection.Remove(al);
                // Matching on values rather than on the reference finds a history entry that is a
                // separate object with the same Description and StartedTime. StartedTime must
                // match to the tick.
                var enterpriseAlert = AlertHistoryCollection.FirstOrDefault(x => x.Description == al.Description && x.StartedTime == al.StartedTime);
                if (enterpriseAlert != null)
                    enterpriseAlert.Status = AlertStatus.Cleared;

                var instanceAlertsVm = al.Alerter as DesktopAlerterVM ?? GetSqlAlertsVm(al.Instance);
                if (instanceAlertsVm != null)
                {
                    instanceAlertsVm.AddAlertToUpdateList(al);
                    // The lock is taken on the instance collection object itself, so it only
                    // excludes other code that locks that same object.
                    lock (instanceAlertsVm.UnclearedAlertsCollection)
                        instanceAlertsVm.UnclearedAlertsCollection.Remove(al);
                    var alert = instanceAlertsVm.AlertHistoryCollection.FirstOrDefault(x => x.Description == al.Description && x.StartedTime == al.StartedTime);
                    if (alert != null)
                        alert.Status = AlertStatus.Cleared;
                }
                // Keeps the Uncleared tab count in step with the removal above.
                UpdateUnclearedTabHeader();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("error clearing enterprise alert");
                _logger.Error(ex);
            }
        }
        /// <summary>
        /// Queues the alert on its alerter (else the SQL Server one of that name) and flushes right
        /// away. In direct mode an alert with neither is written to the local alerts store.
        /// </summary>
        public void SaveAlert(Alert al)
        {
            try
            {
                var instanceAlertsVm = al.Alerter as DesktopAlerterVM ?? GetSqlAlertsVm(al.Instance);
                if (instanceAlertsVm != null)
                {
                    instanceAlertsVm.AddAlertToUpdateList(al);
                    instanceAlertsVm.FlushAlertUpdates();
                }
                else if (!App.IsConnectedToPriteZaService)
                {
                    App.AlertsDb.SaveAlerts(new[] { al });
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("error saving enterprise alert");
                _logger.Error(ex);
            }
        }


        /// <summary>
        /// Empties the enterprise uncleared list and refreshes its tab header first. It then walks
        /// the server view models in the master list, looking for a DesktopAlerterVM child to
        /// clear.
        /// </summary>
        public void ClearAllAlerts()
        {
            UnclearedAlertsCollection.Clear();
            UpdateUnclearedTabHeader();
            foreach (TreeViewItemVM child in _environmentVM.ServerVmsMasterList)
            {
                if (child is AbstractServerVm)
                {
                    for (int i = 0; i < child.Children.Count; i++)
                    {
                        var vm = child.Children[i];
                        if (vm is DesktopAlerterVM)
                        {
                            // Clears that alerter's own uncleared list and then has it clear its
                            // enterprise alerts.
                            var alerterVm = (DesktopAlerterVM)vm;
                            alerterVm.Alerts.UnclearedAlerts.Clear();
                            alerterVm.ClearAllEnterpriseAlerts();
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the SqlAlertsVM of a master-list server whose runtime type is exactly SqlServerVMDt (a
        /// subclass fails the name test) and whose Name equals instanceName. Servers are searched
        /// whether or not group mode is on. The loop never breaks, so the last match wins; the
        /// result is null when there is none.
        /// </summary>
        public ViewModel.Sql.SqlAlertsVM GetSqlAlertsVm(string instanceName)
        {
            Sql.SqlAlertsVM result = null;
            foreach (TreeViewItemVM child in _environmentVM.ServerVmsMasterList)
            {


                if (child.GetType().Name == "SqlServerVMDt")
                {
                    var sqlServerVm = (Sql.SqlServerVMDt)child;
                    if (sqlServerVm.Name == instanceName)
                    {
                        for (int i = 0; i < sqlServerVm.Children.Count; i++)
                        {
                            var vm = sqlServerVm.Children[i];
                            if (vm is Sql.SqlAlertsVM)
                            {

                                result = (Sql.SqlAlertsVM)vm;

                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Stops the refresh timer. A Refresh that is already running is not cancelled and finishes
        /// on its own.
        /// </summary>
        public void Kill()
        {
            _timer.Stop();

        }

        /// <summary>
        /// Replaces one SQL Server instance's entries in the shared blocking and blocked lists.
        /// Entries whose Instance equals vm.Name are removed and rebuilt from the server model, and
        /// the counts are then recomputed over the whole lists, so they cover every instance.
        /// Example: instance A had 2 blocking entries and instance B had 1; after A reports only 1,
        /// the list holds 2 and BlockingSessionCountText becomes "2".
        /// </summary>
        public void RefreshInstanceBlockers(Sql.SqlServerVMDt vm)
        {
            // Iterating a ToList copy lets Remove run on the ObservableCollection, which would
            // otherwise throw for being modified during enumeration.
            foreach (var item in ListBlockingRequests.ToList())
            {
                if (item.Instance == vm.Name)
                    ListBlockingRequests.Remove(item);
            }
            foreach (var item in ListBlockedRequests.ToList())
            {
                if (item.Instance == vm.Name)
                    ListBlockedRequests.Remove(item);
            }

            // Locks the model's own list, so a writer that also locks it cannot change it while it
            // is being copied.
            lock (vm.ServerModel.BlockingRequests)
            {
                foreach (var b in vm.ServerModel.BlockingRequests)
                {
                    // Blocking entries default the trimmed text fields to empty strings. int.Parse
                    // treats a null OpenTranCount as 0 but throws FormatException on non-numeric
                    // text, which ends the method with this instance's entries only partly
                    // rebuilt.
                    EnterpriseSession es = new EnterpriseSession
                    {
                        Instance = vm.Name,
                        SqlServerVm = vm,
                        cmd = b.Command,
                        cpu_ms = b.CpuTime,
                        database = b.DbName,
                        hostname = b.Host,
                        lastwaittype = b.LastWaitType?.Trim() ?? "",
                        last_batch = b.LastRequestEndTime.ToShortTimeString(),
                        loginame = b.Login?.Trim() ?? "",
                        memusage = b.SessionMemUsage,
                        open_tran = int.Parse(b?.OpenTranCount ?? "0"),
                        physical_io = b.Reads + b.Writes,
                        program_name = b.Program?.Trim() ?? "",
                        spid = b.SessionId.ToString(),
                        status = b.Status,
                        text = b.Query,
                        waitresource = b.WaitType?.Trim() ?? ""
                    };
                    ListBlockingRequests.Add(es);
                }
            }

            lock (vm.ServerModel.BlockedRequests)
            {
                foreach (var b in vm.ServerModel.BlockedRequests)
                {
                    // An empty blocking session id is written back to the model as "0" so that
                    // int.Parse gets a number. For example, "" gives blocked = 0 and "57" gives
                    // 57.
                    if (string.IsNullOrEmpty(b.BlockingSpid))
                        b.BlockingSpid = "0";
                    // Unlike the blocking entries, the text fields here stay null when the source
                    // value is null.
                    EnterpriseSession es = new EnterpriseSession
                    {
                        Instance = vm.Name,
                        blocked = int.Parse(b?.BlockingSpid ?? "0"),
                        SqlServerVm = vm,
                        cmd = b.Command,
                        cpu_ms = b.CpuTime,
                        database = b.DbName,
                        hostname = b.Host,
                        lastwaittype = b.LastWaitType?.Trim(),
                        last_batch = b.LastRequestEndTime.ToShortTimeString(),
                        loginame = b.Login?.Trim(),
                        memusage = b.SessionMemUsage,
                        open_tran = int.Parse(b?.OpenTranCount ?? "0"),
                        physical_io = b.Reads + b.Writes,
                        program_name = b.Program?.Trim(),
                        spid = b.SessionId.ToString(),
                        status = b.Status,
                        text = b.Query,
                        waitresource = b.WaitType?.Trim()
                    };
                    ListBlockedRequests.Add(es);
                }
            }

            BlockingSessionCount = ListBlockingRequests.Count;
            BlockedSessionCount = ListBlockedRequests.Count;
            BlockingSessionCountText = BlockingSessionCount.ToString();
            // The blocked text carries a suffix: 3 entries give "3 Blocked", while the blocking
            // text is just "3".
            BlockedSessionText = BlockedSessionCount.ToString() + " Blocked";

        }


        /// <summary>
        /// Does the same rebuild for an Azure database, keyed on the database view model's Name and
        /// reading the Azure model's lists. Both overloads share the lists and the Instance key, so
        /// a SQL Server instance and an Azure database with the same name would remove each other's
        /// entries.
        /// </summary>
        public void RefreshInstanceBlockers(Azure.DesktopAzureDbVM vm)
        {
            foreach (var item in ListBlockingRequests.ToList())
            {
                if (item.Instance == vm.Name)
                    ListBlockingRequests.Remove(item);
            }
            foreach (var item in ListBlockedRequests.ToList())
            {
                if (item.Instance == vm.Name)
                    ListBlockedRequests.Remove(item);
            }

            lock (vm.AzureDb.BlockingRequests)
            {
                foreach (var b in vm.AzureDb.BlockingRequests)
                {
                    EnterpriseSession es = new EnterpriseSession
                    {
                        Instance = vm.Name,
                        AzureDbVM = vm,
                        cmd = b.Command,
                        cpu_ms = b.CpuTime,
                        database = b.DbName,
                        hostname = b.Host,
                        lastwaittype = b.LastWaitType?.Trim() ?? "",
                        last_batch = b.LastRequestEndTime.ToShortTimeString(),
                        loginame = b.Login?.Trim() ?? "",
                        memusage = b.SessionMemUsage,
                        open_tran = int.Parse(b?.OpenTranCount ?? "0"),
                        physical_io = b.Reads + b.Writes,
                        program_name = b.Program?.Trim() ?? "",
                        spid = b.SessionId.ToString(),
                        status = b.Status,
                        text = b.Query,
                        waitresource = b.WaitType?.Trim() ?? ""
                    };
                    ListBlockingRequests.Add(es);
                }
            }

            lock (vm.AzureDb.BlockedRequests)
            {
                foreach (var b in vm.AzureDb.BlockedRequests)
                {
                    if (string.IsNullOrEmpty(b.BlockingSpid))
                        b.BlockingSpid = "0";
                    EnterpriseSession es = new EnterpriseSession
                    {
                        Instance = vm.Name,
                        blocked = int.Parse(b?.BlockingSpid ?? "0"),
                        AzureDbVM = vm,
                        cmd = b.Command,
                        cpu_ms = b.CpuTime,
                        database = b.DbName,
                        hostname = b.Host,
                        lastwaittype = b.LastWaitType?.Trim(),
                        last_batch = b.LastRequestEndTime.ToShortTimeString(),
                        loginame = b.Login?.Trim(),
                        memusage = b.SessionMemUsage,
                        open_tran = int.Parse(b?.OpenTranCount ?? "0"),
                        physical_io = b.Reads + b.Writes,
                        program_name = b.Program?.Trim(),
                        spid = b.SessionId.ToString(),
                        status = b.Status,
                        text = b.Query,
                        waitresource = b.WaitType?.Trim()
                    };
                    ListBlockedRequests.Add(es);
                }
            }

            BlockingSessionCount = ListBlockingRequests.Count;
            BlockedSessionCount = ListBlockedRequests.Count;
            BlockingSessionCountText = BlockingSessionCount.ToString();
            BlockedSessionText = BlockedSessionCount.ToString() + " Blocked";

        }
        /// <summary>
        /// Rebuilds the flat tree. It returns at once when the saved setting says group mode is on;
        /// otherwise it replaces Children with every master-list item that implements
        /// IControllableServerObjectVm, ordered by Name. The cast assumes each such item is also a
        /// TreeViewItemVM and throws if not. The Contains check skips a view model that is listed
        /// twice.
        /// </summary>
        public void SyncServerMasterListToChildren()
        {
            if (Settings.Default.ShowServerGroups)
                return;

            Children.Clear();
            var serverVms = _environmentVM.ServerVmsMasterList.OfType<IControllableServerObjectVm>().ToList();
            foreach (var vm in serverVms.OrderBy(x => x.Name))
            {
                if (!Children.Contains((TreeViewItemVM)vm))
                    Children.Add((TreeViewItemVM)vm);
            }
        }

        /// <summary>
        /// Switches the tree between a single group-header child and the flat server list, then
        /// saves the choice to user settings. Exceptions are logged and not rethrown, so a failure
        /// leaves Children in whatever state it had reached.
        /// </summary>
        public void SetServerGroupMode(bool isGroupMode)
        {
            try
            {
                Children.Clear();
                if (isGroupMode)
                {
                    Children.Add(ServerGroupHeaderVM);
                    ServerGroupHeaderVM.PopulateGroups();
                }
                else
                {
                    SyncServerMasterListToChildren();
                }
                Settings.Default.ShowServerGroups = isGroupMode;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Lighter update between full refreshes. It gathers every alert currently displayed by the
        /// alerters under the master list, adds unseen ones to CurrentAlertsCollection, updates the
        /// descriptions of known ones, and then drops entries that no alerter reports. Identity is
        /// Instance, Name and Priority, so two alerts that differ only in Description count as one.
        /// The major and minor lists and counts are not touched here.
        /// </summary>
        public void RefreshLiveAlerts()
        {
            if (_isRefreshingAlerts)
                return;
            _isRefreshingAlerts = true;
            Debug.WriteLine("RefreshLiveAlerts...");
            try
            {
                List<Alert> UnsortedListCurrentAlerts = new List<Alert>();
                foreach (TreeViewItemVM serverGroupVm in _environmentVM.ServerVmsMasterList)
                {
                    ProcessTviChildrenAlertsCounts(UnsortedListCurrentAlerts, serverGroupVm);
                }


                // Example: the collection holds (A, Blocking, Major) and (B, Disk, Minor), but the
                // alerters now report only the first. The second is removed, and the headers fall
                // to "Current Alerts (1)" and "Alerts (1)".
                foreach (var item in CurrentAlertsCollection.ToList())
                {
                    Alert sameAlert = UnsortedListCurrentAlerts.FirstOrDefault(x => x.Instance == item.Instance && x.Name == item.Name && x.Priority == item.Priority);

                    if (sameAlert == null)
                    {
                        Debug.WriteLine("removing alert from enterprise as not found in UnsortedListCurrentAlerts: " + item.Description);
                        CurrentAlertsCollection.Remove(item);
                    }
                }
                CurrentAlertsTabHeader = "Current Alerts (" + CurrentAlertsCollection.Count.ToString() + ")";
                CurrentAlertsButtonText = "Alerts (" + CurrentAlertsCollection.Count.ToString() + ")";
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Every exception is caught above, so this reset is always reached.
            _isRefreshingAlerts = false;
        }

        /// <summary>
        /// Recursive walk of the tree. Alerter nodes contribute their CurrentDisplayedAlerts and
        /// are not descended into, while other nodes with non-null Children are searched further.
        /// Each alert is added to the caller's list and merged into CurrentAlertsCollection in
        /// place.
        /// </summary>
        private void ProcessTviChildrenAlertsCounts(List<Alert> UnsortedListCurrentAlerts, TreeViewItemVM treeViewItemVm)
        {
            if (treeViewItemVm.Children == null)
                return;
            foreach (var child in treeViewItemVm.Children)
            {
                if (child is DesktopAlerterVM)
                {
                    var alerterVm = (DesktopAlerterVM)child;

                    foreach (var alert in alerterVm.Alerts.CurrentDisplayedAlerts)
                    {
                        UnsortedListCurrentAlerts.Add(alert);
                        Alert sameAlert = CurrentAlertsCollection.FirstOrDefault(x => x.Instance == alert.Instance && x.Name == alert.Name && x.Priority == alert.Priority);
                        if (sameAlert == null)
                        {
                            CurrentAlertsCollection.Add(alert);
                        }
                        else
                        {
                            sameAlert.Description = alert.Description;
                        }
                    }
                }
                else
                {
                    if (child.Children != null)
                    {
                        ProcessTviChildrenAlertsCounts(UnsortedListCurrentAlerts, child);
                    }
                }
            }
        }

        /// <summary>
        /// Main refresh, called from the timer. Two guards prevent overlapping runs and keep runs
        /// at least 5 seconds apart. When not connected to the service, cloud metrics are handled
        /// first, and everything that touches bound collections then runs in one dispatcher call.
        /// DataRefreshed is raised and LastRefreshTime stamped whether or not that work failed, so
        /// a failing refresh still waits 5 seconds before the next try.
        /// </summary>
        public async Task Refresh()
        {
            if (_isRefreshing)
                return;
            //exit if have refresh alerts in last 5 secs
            double secondsSinceLastRefresh = (DateTime.Now - LastRefreshTime).TotalSeconds;
            // LastRefreshTime starts at DateTime.MinValue, so the first call passes this check.
            // After that, a call 3.2 seconds after the last refresh returns, while one 5.1 seconds
            // after runs.
            if (LastRefreshTime != DateTime.MinValue && secondsSinceLastRefresh < 5.0)
                return;
            _isRefreshing = true;
            try
            {
                // The service proxy's memory figure is shown with an "Mb" suffix: 512 gives
                // "512Mb".
                if (App.PriteZaServerProxy != null)
                    MiniDBAServerMemoryMb = App.PriteZaServerProxy.PriteZaServerMemoryMb + "Mb";
                //get aws metrics
                if (!App.IsConnectedToPriteZaService)
                {
                    AWSMetricMonitor.LoadCredentials(Settings.Default.AWSKey, Settings.Default.AWSSecretHash, Settings.Default.AWSRegion);

                    // Registers RDS-hosted MySQL and PostgreSQL rows. The AWS id is the text
                    // before the first dot, so "orders.x1.example" gives "orders". A name with no
                    // dot makes IndexOf return -1 and Substring throw; the outer catch logs this,
                    // and the rest of the refresh is skipped.
                    foreach (var instance in ListEnterpriseInstances)
                    {
                        if (instance.Vm is MySql.MySqlServerVmDt)
                        {
                            var instanceVm = (MySql.MySqlServerVmDt)instance.Vm;
                            if (instanceVm.ServerModel.Properties.IsRds)
                            {
                                var awsInstanceId = instance.InstanceName.Substring(0, instance.InstanceName.IndexOf('.'));
                                AWSMetricMonitor.AddDbInstance(awsInstanceId);
                            }
                        }

                        if (instance.Vm is Pg.PgServerVmDt)
                        {
                            var instanceVm = (Pg.PgServerVmDt)instance.Vm;
                            if (instanceVm.ServerModel.Properties.IsRds)
                            {
                                var awsInstanceId = instance.InstanceName.Substring(0, instance.InstanceName.IndexOf('.'));
                                AWSMetricMonitor.AddDbInstance(awsInstanceId);
                            }
                        }
                    }

                    // Metrics are copied into the rows only when the monitor reports that it needs
                    // refreshing.
                    if (AWSMetricMonitor.NeedsRefreshing())
                    {
                        // The refresh task is not awaited, so the loop below reads whatever metric
                        // values the monitor holds while that task runs, which may come from an
                        // earlier refresh.
                        Task taskRefreshAwsMetrics = Task.Run(() => { return AWSMetricMonitor.Refresh(); });

                        foreach (var instance in ListEnterpriseInstances)
                        {
                            if (instance.Vm is MySql.MySqlServerVmDt)
                            {
                                var instanceVm = (MySql.MySqlServerVmDt)instance.Vm;
                                if (instanceVm.ServerModel.Properties.IsRds)
                                {
                                    var awsInstanceId = instance.InstanceName.Substring(0, instance.InstanceName.IndexOf('.'));
                                    // The Average of the CPUUtilization metric becomes the host
                                    // CPU percent. The MySQL and PostgreSQL branches of the
                                    // dispatcher block later copy HostOsMetrics.CpuPc into the
                                    // row's PcCpu.
                                    var cpuMetric = AWSMetricMonitor.DbInstanceList[awsInstanceId].Metrics.FirstOrDefault(x => x.Label == "CPUUtilization");
                                    if (cpuMetric != null)
                                    {
                                        instanceVm.ServerModel.HostOsMetrics.CpuPc = cpuMetric.Average;
                                        instanceVm.ServerModel.HostOsMetrics.HasGotMetrics = true;
                                    }
                                }
                            }

                            if (instance.Vm is Pg.PgServerVmDt)
                            {
                                var instanceVm = (Pg.PgServerVmDt)instance.Vm;
                                if (instanceVm.ServerModel.Properties.IsRds)
                                {
                                    var awsInstanceId = instance.InstanceName.Substring(0, instance.InstanceName.IndexOf('.'));
                                    var cpuMetric = AWSMetricMonitor.DbInstanceList[awsInstanceId].Metrics.FirstOrDefault(x => x.Label == "CPUUtilization");
                                    if (cpuMetric != null)
                                    {
                                        instanceVm.ServerModel.HostOsMetrics.CpuPc = cpuMetric.Average;
                                        instanceVm.ServerModel.HostOsMetrics.HasGotMetrics = true;
                                    }
                                }
                            }
                        }

                    }

                    #region Azure Metrics

                    // Azure databases are registered under their full instance name, with no split
                    // at the dot.
                    AzureMetricMonitor.LoadCredentials(Settings.Default.AzureClientId, Settings.Default.AzureTenantId,
                        Settings.Default.AzureClientSecretHash, Settings.Default.AzureRegion);

                    foreach (var instance in ListEnterpriseInstances)
                    {
                        if (instance.Vm is MySql.MySqlServerVmDt)
                        {
                            var instanceVm = (MySql.MySqlServerVmDt)instance.Vm;
                            if (instanceVm.ServerModel.Properties.IsAzure)
                            {
                                AzureMetricMonitor.AddDbInstance(instance.InstanceName);
                            }
                        }

                        if (instance.Vm is Pg.PgServerVmDt)
                        {
                            var instanceVm = (Pg.PgServerVmDt)instance.Vm;
                            if (instanceVm.ServerModel.Properties.IsAzure)
                            {
                                AzureMetricMonitor.AddDbInstance(instance.InstanceName);
                            }
                        }
                    }



                    // A copy of the row view models, without nulls, is taken on this thread. The
                    // background refresh therefore never enumerates ListEnterpriseInstances, which
                    // the dispatcher block below rewrites.
                    var safeList = ListEnterpriseInstances
                        .Select(inst => inst.Vm)
                        .Where(vm => vm != null)
                        .Cast<object>()
                        .ToList();

                    // Fire-and-forget: because of the discard, nothing waits for the Azure refresh
                    // or observes its exceptions.
                    _ = Task.Run(() => AzureMetricMonitor.Refresh(safeList));

                    #endregion

                }


                //get sql instance stats
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    DateTime now = DateTime.Now;
                    List<Alert> listAllAlerts = new List<Alert>();
                    List<Alert> listAlertsHistoryLastHour = new List<Alert>();
                    int dbsOfflineCount = 0;
                    int dbsOnlineCount = 0;
                    int dbsTotalCount = 0;
                    int instancesOfflineCount = 0;
                    int instancesOnlineCount = 0;
                    int failedJobCount = 0;
                    string failedJobMessages = "";
                    string instancesOfflineMessages = "";
                    string dbsOfflineMessages = "";


                    // Counts direct tree children, so in group mode, where only the header sits
                    // there, it reads 1.
                    MonitoredInstanceCount = Children.Count;

                    try
                    {
                        if (App.IsConnectedToPriteZaService)
                        {
                            ShowConnectedText = true;
                            ShowDisconnectedText = false;
                        }
                        else
                        {
                            ShowConnectedText = false;
                            ShowDisconnectedText = true;
                            // When not connected, the uncleared list is rebuilt below from the
                            // history gathered in this pass.
                            UnclearedAlertsCollection.Clear();
                        }

                        // Snapshot of the previous pass's current alerts. It is compared later to
                        // decide which alerts count as new for the popup balloon.
                        var unsortedListOldAlerts = new Alert[CurrentAlertsCollection.Count];
                        CurrentAlertsCollection.CopyTo(unsortedListOldAlerts, 0);
                        CurrentAlertsCollection.Clear();
                        ListCurrentMajorAlerts.Clear();
                        ListCurrentMinorAlerts.Clear();
                        // The counters are reset here and then incremented per alert. Each
                        // increment raises PropertyChanged on the UI thread.
                        MajorAlertCount = 0;
                        MinorAlertCount = 0;
                        MajorHistoricAlertCount = 0;
                        MinorHistoricAlertCount = 0;
                        List<EnterpriseInstance> tempEnterpriseInstances = new List<EnterpriseInstance>();
                        foreach (TreeViewItemVM vm in _environmentVM.ServerVmsMasterList)
                        {
                            if (vm is Sql.SqlServerVMDt)
                            {
                                var instanceVm = (Sql.SqlServerVMDt)vm;
                                // A server with no model, or one that is unlicensed, adds no row
                                // and counts as neither online nor offline.
                                if (instanceVm.ServerModel != null && instanceVm.IsLicensed)
                                {
                                    EnterpriseInstance enterpriseInstance = new EnterpriseInstance();
                                    tempEnterpriseInstances.Add(enterpriseInstance);
                                    // Blockers are rebuilt here for each licensed SQL Server
                                    // instance, and below for each Azure database; the MySQL and
                                    // PostgreSQL branches rebuild none.
                                    RefreshInstanceBlockers(instanceVm);
                                    enterpriseInstance.Vm = instanceVm;
                                    enterpriseInstance.InstanceName = instanceVm.Name;
                                    // Type together with InstanceName is the row identity in the
                                    // merge below. A change of ProductYear, for example from "Sql
                                    // Server - 2019" to "Sql Server - 2022", therefore adds a new
                                    // row instead of updating the old one.
                                    enterpriseInstance.Type = "Sql Server - " + instanceVm.ServerModel.ProductYear.ToString();
                                    enterpriseInstance.ServerGroup = instanceVm.ServerGroupName;
                                    enterpriseInstance.Edition = instanceVm.ServerModel.Edition;
                                    if (instanceVm.ServerModel.IsManagedInstance)
                                        enterpriseInstance.Edition = "Managed Instance";
                                    enterpriseInstance.Version = instanceVm.ServerModel.ProductVersion;
                                    // Connected is stored as the text "True" or "False". An
                                    // instance stopped by the user reads "False" even while its
                                    // connection is up.
                                    if (instanceVm.ServerModel.IsConnected && !instanceVm.IsStoppedByUser)
                                        enterpriseInstance.Connected = "True";
                                    else
                                        enterpriseInstance.Connected = "False";
                                    // SQL Server pages are 8 KB, so 128 pages make 1 MB: 25,600
                                    // buffer pages give 200.0.
                                    enterpriseInstance.BufferMb = instanceVm.ServerModel.BufferTotalPages / 128.0;
                                    enterpriseInstance.PlanMb = instanceVm.ServerModel.PlanCachePages / 128.0;
                                    // Physical reads plus writes per second, rounded to a whole
                                    // number: 12.4 + 3.3 = 15.7 gives 16.
                                    enterpriseInstance.IosSec = Math.Round(instanceVm.ServerModel.BufferPagePhysicalReadsSec + instanceVm.ServerModel.BufferPagePhysicalWritesSec);
                                    // Shows the first wait in the model's list: wait type X with
                                    // wait time 1234 reads "X (1234)".
                                    if (instanceVm.ServerModel.ListCurrentWaits.Count > 0)
                                        enterpriseInstance.LargestWait = instanceVm.ServerModel.ListCurrentWaits[0].WaitType + " (" + instanceVm.ServerModel.ListCurrentWaits[0].WaitTime.ToString() + ")";

                                    foreach (var alert in instanceVm.AlerterVm.Alerts.CurrentDisplayedAlerts)
                                    {
                                        // The alert object is changed in place. Its Instance is
                                        // overwritten with the row name, which the alerter's own
                                        // list also sees.
                                        alert.Instance = enterpriseInstance.InstanceName;
                                        listAllAlerts.Add(alert);
                                        // Priority is compared case-insensitively through ToUpper.
                                        // Anything that is not MAJOR, including unknown values,
                                        // counts as minor, and a null Priority throws, which ends
                                        // the gathering for this pass.
                                        if (alert.Priority.ToUpper() == "MAJOR")
                                        {
                                            ++enterpriseInstance.MajorAlerts;
                                            ++MajorAlertCount;
                                        }
                                        else
                                        {
                                            ++enterpriseInstance.MinorAlerts;
                                            ++MinorAlertCount;
                                        }
                                    }

                                    {
                                        if (!App.IsConnectedToPriteZaService)
                                        {
                                            // Take(100) runs before the sort, so it keeps the
                                            // first 100 entries in the list's own order and only
                                            // then orders them newest first. Duplicates are
                                            // dropped on Instance, Name, Priority and StartedTime.
                                            // The historic counts are recomputed from the final
                                            // list after the loop, so the increments here are
                                            // provisional.
                                            foreach (Alert historicAlert in instanceVm.AlerterVm.Alerts.ListAlertHistory.Take(100).OrderByDescending(x => x.StartedTime))
                                            {
                                                historicAlert.Instance = enterpriseInstance.InstanceName;
                                                if (listAlertsHistoryLastHour.FirstOrDefault(x => x.Instance == historicAlert.Instance &&
                                                        x.Name == historicAlert.Name && x.Priority == historicAlert.Priority &&
                                                        x.StartedTime == historicAlert.StartedTime)
                                                    == null)
                                                {
                                                    listAlertsHistoryLastHour.Add(historicAlert);
                                                    if (historicAlert.Priority.ToUpper() == "MAJOR")
                                                        ++MajorHistoricAlertCount;
                                                    else
                                                        ++MinorHistoricAlertCount;
                                                }
                                            }

                                            // The failed-job tally scans the whole instance
                                            // history, not just the 100 entries taken above, and
                                            // counts entries named Failed Job that started within
                                            // the last hour. One that started 59 minutes ago
                                            // counts; one that started 61 minutes ago does not.
                                            DateTime dtNow = DateTime.Now;
                                            DateTime dtOneHourAgo = dtNow.AddHours(-1);
                                            foreach (Alert alert in instanceVm.AlerterVm.Alerts.ListAlertHistory)
                                            {
                                                if (alert.Name == "Failed Job")
                                                {
                                                    if (alert.StartedTime > dtOneHourAgo)
                                                    {
                                                        ++failedJobCount;
                                                        failedJobMessages += alert.Instance + " - " + alert.Description + "\n";
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Counter values are truncated to int: 12.9 transactions per
                                    // second are stored as 12.
                                    enterpriseInstance.Sessions = (int)instanceVm.ServerModel.UserConnections;
                                    enterpriseInstance.TransSec = (int)instanceVm.ServerModel.TransactionsSec;
                                    // Both parts are int?, so the sum is null if either part is
                                    // null; otherwise 30 SQL plus 12 other gives 42. A null value
                                    // is appended to the CPU history as null.
                                    enterpriseInstance.PcCpu = (int?)instanceVm.ServerModel.RingBufferCurrentSqlCpuPc + (int?)instanceVm.ServerModel.RingBufferCurrentNonSqlCpuPc;
                                    //update instance cpu history
                                    if (!ServersCpuHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersCpuHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var cpuHistory = ServersCpuHistories[enterpriseInstance.InstanceName];

                                    if (cpuHistory.Count == 0)
                                        Helper.InitListRetro(cpuHistory, 60, now, 2);

                                    Helper.AddValueToList(cpuHistory, (double?)enterpriseInstance.PcCpu, now);

                                    //update instance io history
                                    if (!ServersIoHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersIoHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var ioHistory = ServersIoHistories[enterpriseInstance.InstanceName];

                                    if (ioHistory.Count == 0)
                                        Helper.InitListRetro(ioHistory, 60, now, 2);

                                    Helper.AddValueToList(ioHistory, enterpriseInstance.IosSec, now);

                                    //update instance transaction history
                                    if (!ServersTransHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersTransHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var transHistory = ServersTransHistories[enterpriseInstance.InstanceName];

                                    if (transHistory.Count == 0)
                                        Helper.InitListRetro(transHistory, 60, now, 2);

                                    Helper.AddValueToList(transHistory, enterpriseInstance.TransSec, now);

                                    // The database list is read under the model's ChildDbsLock.
                                    // Each offline database adds a "server.database" line to the
                                    // offline text.
                                    lock (instanceVm.ServerModel.ChildDbsLock)
                                    {
                                        foreach (priteZaCommon.Model.Sql.SqlDb rdr in instanceVm.ServerModel.ChildSqlDbs)
                                        {
                                            ++dbsTotalCount;
                                            if (rdr.IsOnLine)
                                                ++dbsOnlineCount;
                                            else
                                            {
                                                ++dbsOfflineCount;
                                                dbsOfflineMessages = dbsOfflineMessages + instanceVm.ServerModel.Name + "." + rdr.Name + "\n";
                                            }
                                        }
                                    }

                                    // Instances stopped by the user count as offline even when
                                    // their connection is up.
                                    if (instanceVm.ServerModel.IsConnected && !instanceVm.IsStoppedByUser)
                                        ++instancesOnlineCount;
                                    else
                                    {
                                        ++instancesOfflineCount;
                                        instancesOfflineMessages = instancesOfflineMessages + instanceVm.ServerModel.Name + "\n";
                                    }

                                }


                            }
                            else if (vm is Azure.DesktopAzureServerVM)
                            {
                                //azure db server
                                var azureServerVm = (Azure.DesktopAzureServerVM)vm;
                                // Online state is counted once per Azure server. Each database
                                // beneath it becomes its own row of type "Azure DB", named from
                                // the database model.
                                if (azureServerVm.IsLicensed)
                                {
                                    if (azureServerVm.AzureServer.IsConnected && !azureServerVm.IsStoppedByUser)
                                        ++instancesOnlineCount;
                                    else
                                    {
                                        ++instancesOfflineCount;
                                        instancesOfflineMessages = instancesOfflineMessages + azureServerVm.Name + "\n";
                                    }

                                    foreach (var childVm in azureServerVm.Children)
                                    {
                                        if (childVm is Azure.DesktopAzureDbVM)
                                        {
                                            var desktopAzureDbVm = (Azure.DesktopAzureDbVM)childVm;
                                            AzureDb azureDb = desktopAzureDbVm.AzureDb;

                                            EnterpriseInstance enterpriseInstance = new EnterpriseInstance();
                                            tempEnterpriseInstances.Add(enterpriseInstance);
                                            RefreshInstanceBlockers(desktopAzureDbVm);
                                            enterpriseInstance.InstanceName = azureDb.InstanceName;
                                            enterpriseInstance.Version = azureDb.ParentAzureServer.ProductVersion;
                                            enterpriseInstance.Edition = "N/A";
                                            // Edition falls back to "N/A" when the database has no
                                            // service tier.
                                            if (!string.IsNullOrEmpty(azureDb.ServiceTier))
                                                enterpriseInstance.Edition = azureDb.ServiceTier;
                                            enterpriseInstance.BufferMb = azureDb.InstanceTotalMb;
                                            enterpriseInstance.PlanMb = azureDb.PlanCacheMb;
                                            enterpriseInstance.Vm = desktopAzureDbVm;
                                            enterpriseInstance.Type = "Azure DB";
                                            enterpriseInstance.ServerGroup = desktopAzureDbVm.ParentAzureServerVM.ServerGroupName;
                                            enterpriseInstance.IosSec = Math.Round(azureDb.TotalReads + azureDb.TotalWrites);
                                            // The row's Connected flag follows the parent server
                                            // and whether the user stopped it, not the database
                                            // itself.
                                            if (azureServerVm.AzureServer != null && azureServerVm.AzureServer.IsConnected && !azureServerVm.IsStoppedByUser)
                                                enterpriseInstance.Connected = "True";
                                            else
                                                enterpriseInstance.Connected = "False";

                                            if (azureDb != null)
                                                enterpriseInstance.Sessions = (int)azureDb.AllSessionsCount;

                                            enterpriseInstance.PcCpu = (int?)azureDb.DbAvgCpuPc;
                                            //update instance cpu history
                                            if (!ServersCpuHistories.ContainsKey(enterpriseInstance.InstanceName))
                                                ServersCpuHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                            var cpuHistory = ServersCpuHistories[enterpriseInstance.InstanceName];

                                            if (cpuHistory.Count == 0)
                                                Helper.InitListRetro(cpuHistory, 60, now, 2);

                                            Helper.AddValueToList(cpuHistory, (double?)enterpriseInstance.PcCpu, now);

                                            //update instance io history
                                            if (!ServersIoHistories.ContainsKey(enterpriseInstance.InstanceName))
                                                ServersIoHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                            var ioHistory = ServersIoHistories[enterpriseInstance.InstanceName];

                                            if (ioHistory.Count == 0)
                                                Helper.InitListRetro(ioHistory, 60, now, 2);

                                            Helper.AddValueToList(ioHistory, enterpriseInstance.IosSec, now);


                                            //update instance transaction history
                                            if (!ServersTransHistories.ContainsKey(enterpriseInstance.InstanceName))
                                                ServersTransHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                            var transHistory = ServersTransHistories[enterpriseInstance.InstanceName];

                                            if (transHistory.Count == 0)
                                                Helper.InitListRetro(transHistory, 60, now, 2);

                                            Helper.AddValueToList(transHistory, enterpriseInstance.TransSec, now);

                                            {
                                                // Databases without an alerts view model contribute
                                                // no current or historic alerts. Unlike the SQL
                                                // Server branch, history is gathered here whether or
                                                // not the desktop is connected to the service.
                                                if (desktopAzureDbVm.AzureDbAlertsVM != null)
                                                {
                                                    foreach (var alert in desktopAzureDbVm.AzureDbAlertsVM?.Alerts
                                                        .CurrentDisplayedAlerts)
                                                    {
                                                        alert.Instance = enterpriseInstance.InstanceName;
                                                        listAllAlerts.Add(alert);
                                                        if (alert.Priority.ToUpper() == "MAJOR")
                                                        {
                                                            ++enterpriseInstance.MajorAlerts;
                                                            ++MajorAlertCount;
                                                        }
                                                        else
                                                        {
                                                            ++enterpriseInstance.MinorAlerts;
                                                            ++MinorAlertCount;
                                                        }
                                                    }


                                                    foreach (Alert historicAlert in desktopAzureDbVm.AzureDbAlertsVM
                                                        ?.Alerts.ListAlertHistory.Take(100).OrderByDescending(x => x.StartedTime))
                                                    {
                                                        historicAlert.Instance = enterpriseInstance.InstanceName;

                                                        if (listAlertsHistoryLastHour.FirstOrDefault(x =>
                                                                x.Instance == historicAlert.Instance &&
                                                                x.Name == historicAlert.Name &&
                                                                x.Priority == historicAlert.Priority &&
                                                                x.StartedTime == historicAlert.StartedTime) == null)
                                                        {
                                                            listAlertsHistoryLastHour.Add(historicAlert);
                                                            if (historicAlert.Priority.ToUpper() == "MAJOR")
                                                                ++MajorHistoricAlertCount;
                                                            else
                                                                ++MinorHistoricAlertCount;
                                                        }
                                                    }
                                                }
                                            }
                                            ++dbsTotalCount;
                                            // A database counts as online from its own
                                            // IsConnected, independent of the server state used
                                            // for the row's Connected flag.
                                            if (azureDb.IsConnected)
                                                ++dbsOnlineCount;
                                            else
                                            {
                                                ++dbsOfflineCount;
                                                dbsOfflineMessages = dbsOfflineMessages + azureDb.InstanceName + "\n";
                                            }
                                        }
                                    }
                                }
                            }
                            else if (vm is MySql.MySqlServerVmDt)
                            {
                                var instanceVm = (MySql.MySqlServerVmDt)vm;
                                if (instanceVm.ServerModel != null && instanceVm.IsLicensed)
                                {
                                    EnterpriseInstance enterpriseInstance = new EnterpriseInstance();
                                    tempEnterpriseInstances.Add(enterpriseInstance);
                                    enterpriseInstance.Vm = instanceVm;
                                    enterpriseInstance.InstanceName = instanceVm.Name;
                                    enterpriseInstance.Type = "MySql Server";
                                    // MySQL rows take the InnoDB version as Version and the
                                    // version comment as Edition. PlanMb is set to 0.
                                    enterpriseInstance.Version = instanceVm.ServerModel.Properties.InnodbVersion;
                                    enterpriseInstance.Edition = instanceVm.ServerModel.Properties.VersionComment;

                                    enterpriseInstance.ServerGroup = instanceVm.ServerGroupName;
                                    enterpriseInstance.BufferMb = instanceVm.ServerModel.Metrics.buffer_pool_pages_total / 128.0;
                                    enterpriseInstance.PlanMb = 0;
                                    enterpriseInstance.IosSec = Math.Round(instanceVm.ServerModel.Metrics.os_data_reads + instanceVm.ServerModel.Metrics.os_data_writes);

                                    enterpriseInstance.Sessions = instanceVm.ServerModel.Sessions.IdleSessions.Count + instanceVm.ServerModel.Sessions.ActiveSessions.Count;
                                    // TransSec for MySQL is filled from the active_sessions
                                    // metric.
                                    enterpriseInstance.TransSec = (int)instanceVm.ServerModel.Metrics.active_sessions;
                                    // Host CPU comes from HostOsMetrics, which the AWS section
                                    // above fills for RDS instances. With no metrics object the
                                    // CPU shows 0.
                                    if (instanceVm.ServerModel.HostOsMetrics != null)
                                        enterpriseInstance.PcCpu = (int?)instanceVm.ServerModel.HostOsMetrics.CpuPc;
                                    else
                                        enterpriseInstance.PcCpu = 0;
                                    foreach (var alert in instanceVm.AlerterVm.Alerts.CurrentDisplayedAlerts)
                                    {
                                        alert.Instance = enterpriseInstance.InstanceName;
                                        listAllAlerts.Add(alert);
                                        if (alert.Priority.ToUpper() == "MAJOR")
                                        {
                                            ++enterpriseInstance.MajorAlerts;
                                            ++MajorAlertCount;
                                        }
                                        else
                                        {
                                            ++enterpriseInstance.MinorAlerts;
                                            ++MinorAlertCount;
                                        }
                                    }

                                    //update instance cpu history
                                    if (!ServersCpuHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersCpuHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var cpuHistory = ServersCpuHistories[enterpriseInstance.InstanceName];

                                    if (cpuHistory.Count == 0)
                                        Helper.InitListRetro(cpuHistory, 60, now, 2);

                                    Helper.AddValueToList(cpuHistory, (double?)enterpriseInstance.PcCpu, now);

                                    //update instance io history
                                    if (!ServersIoHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersIoHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var ioHistory = ServersIoHistories[enterpriseInstance.InstanceName];

                                    if (ioHistory.Count == 0)
                                        Helper.InitListRetro(ioHistory, 60, now, 2);

                                    Helper.AddValueToList(ioHistory, enterpriseInstance.IosSec, now);

                                    //update instance transaction history
                                    if (!ServersTransHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersTransHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var transHistory = ServersTransHistories[enterpriseInstance.InstanceName];

                                    if (transHistory.Count == 0)
                                        Helper.InitListRetro(transHistory, 60, now, 2);

                                    Helper.AddValueToList(transHistory, enterpriseInstance.TransSec, now);

                                    //do connected things
                                    if (instanceVm.ServerModel.IsConnected && !instanceVm.IsStoppedByUser)
                                    {
                                        ++instancesOnlineCount;
                                        enterpriseInstance.Connected = "True";
                                    }
                                    else
                                    {
                                        ++instancesOfflineCount;
                                        instancesOfflineMessages = instancesOfflineMessages + instanceVm.Name + "\n";
                                        enterpriseInstance.Connected = "False";
                                    }

                                    //do db things
                                    lock (instanceVm.ServerModel.ChildDbsLock)
                                    {
                                        foreach (priteZaCommon.Model.MySql.Db.MySqlDb rdr in instanceVm.ServerModel.ChildDbs)
                                        {
                                            // The information_schema and mysql schemas are
                                            // skipped. Every other database counts as online,
                                            // since no per-database state is read.
                                            if (rdr.Name == "information_schema" || rdr.Name == "mysql")
                                                continue;
                                            ++dbsTotalCount;
                                            ++dbsOnlineCount;
                                        }
                                    }
                                }



                            }

                            else if (vm is Pg.PgServerVmDt)
                            {

                                // PostgreSQL rows follow the MySQL branch, with the server version
                                // as Version and "NA" as Edition.
                                var instanceVm = (Pg.PgServerVmDt)vm;
                                if (instanceVm.ServerModel != null && instanceVm.IsLicensed)
                                {
                                    EnterpriseInstance enterpriseInstance = new EnterpriseInstance();
                                    tempEnterpriseInstances.Add(enterpriseInstance);
                                    enterpriseInstance.Vm = instanceVm;
                                    enterpriseInstance.InstanceName = instanceVm.Name;
                                    enterpriseInstance.Type = "PostgreSQL";
                                    enterpriseInstance.Version = instanceVm.ServerModel.Properties.ServerVersion;
                                    enterpriseInstance.Edition = "NA";

                                    enterpriseInstance.ServerGroup = instanceVm.ServerGroupName;
                                    enterpriseInstance.PlanMb = 0;

                                    enterpriseInstance.Sessions = instanceVm.ServerModel.Sessions.IdleSessions.Count + instanceVm.ServerModel.Sessions.ActiveSessions.Count;
                                    if (instanceVm.ServerModel.HostOsMetrics != null)
                                        enterpriseInstance.PcCpu = (int?)instanceVm.ServerModel.HostOsMetrics.CpuPc;
                                    else
                                        enterpriseInstance.PcCpu = 0;
                                    foreach (var alert in instanceVm.AlerterVm.Alerts.CurrentDisplayedAlerts)
                                    {
                                        alert.Instance = enterpriseInstance.InstanceName;
                                        listAllAlerts.Add(alert);
                                        if (alert.Priority.ToUpper() == "MAJOR")
                                        {
                                            ++enterpriseInstance.MajorAlerts;
                                            ++MajorAlertCount;
                                        }
                                        else
                                        {
                                            ++enterpriseInstance.MinorAlerts;
                                            ++MinorAlertCount;
                                        }
                                    }

                                    //update instance cpu history
                                    if (!ServersCpuHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersCpuHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var cpuHistory = ServersCpuHistories[enterpriseInstance.InstanceName];

                                    if (cpuHistory.Count == 0)
                                        Helper.InitListRetro(cpuHistory, 60, now, 2);

                                    Helper.AddValueToList(cpuHistory, (double?)enterpriseInstance.PcCpu, now);

                                    //update instance io history
                                    if (!ServersIoHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersIoHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var ioHistory = ServersIoHistories[enterpriseInstance.InstanceName];

                                    if (ioHistory.Count == 0)
                                        Helper.InitListRetro(ioHistory, 60, now, 2);

                                    Helper.AddValueToList(ioHistory, enterpriseInstance.IosSec, now);

                                    //update instance transaction history
                                    if (!ServersTransHistories.ContainsKey(enterpriseInstance.InstanceName))
                                        ServersTransHistories.Add(enterpriseInstance.InstanceName, new List<KeyValuePair<DateTime, double?>>());
                                    var transHistory = ServersTransHistories[enterpriseInstance.InstanceName];

                                    if (transHistory.Count == 0)
                                        Helper.InitListRetro(transHistory, 60, now, 2);

                                    Helper.AddValueToList(transHistory, enterpriseInstance.TransSec, now);

                                    //do connected things
                                    if (instanceVm.ServerModel.IsConnected && !instanceVm.IsStoppedByUser)
                                    {
                                        ++instancesOnlineCount;
                                        enterpriseInstance.Connected = "True";
                                    }
                                    else
                                    {
                                        ++instancesOfflineCount;
                                        instancesOfflineMessages = instancesOfflineMessages + instanceVm.Name + "\n";
                                        enterpriseInstance.Connected = "False";
                                    }

                                    //do db things
                                    lock (instanceVm.ServerModel.ChildDbsLock)
                                    {
                                        foreach (priteZaCommon.Model.Pg.Db.PgDb rdr in instanceVm.ServerModel.ChildDbs)
                                        {
                                            // information_schema and postgres are skipped, and all
                                            // other databases count as online.
                                            if (rdr.Name == "information_schema" || rdr.Name == "postgres")
                                                continue;
                                            ++dbsTotalCount;
                                            ++dbsOnlineCount;
                                        }
                                    }
                                }
                            }

                        }

                        //update ListEnterpriseInstances without clearing it first
                        for (int counter = ListEnterpriseInstances.Count - 1; counter >= 0; counter--)
                        {
                            var existingInstance = ListEnterpriseInstances[counter];
                            var newInstance = tempEnterpriseInstances.FirstOrDefault(y => y.InstanceName == existingInstance.InstanceName && y.Type == existingInstance.Type);
                            if (newInstance == null)
                            {
                                ListEnterpriseInstances.RemoveAt(counter);
                                continue;
                            }

                            // Only these fields are compared, so a change limited to Version,
                            // LargestWait or Vm keeps the old row object. Most EnterpriseInstance
                            // fields raise no change notice, so a changed row is swapped for the
                            // new object, which the grid sees as a replacement at the same index.
                            if (existingInstance.Connected == newInstance.Connected &&
                                existingInstance.Edition == newInstance.Edition &&
                                existingInstance.PcCpu == newInstance.PcCpu &&
                                existingInstance.BufferMb == newInstance.BufferMb &&
                                existingInstance.PlanMb == newInstance.PlanMb &&
                                existingInstance.IosSec == newInstance.IosSec &&
                                existingInstance.Sessions == newInstance.Sessions &&
                                existingInstance.TransSec == newInstance.TransSec &&
                                existingInstance.MajorAlerts == newInstance.MajorAlerts &&
                                existingInstance.MinorAlerts == newInstance.MinorAlerts &&
                                existingInstance.ServerGroup == newInstance.ServerGroup)
                            {

                                //don't update here else flickering in UI
                                continue;
                            }
                            else
                                ListEnterpriseInstances[counter] = newInstance;

                        }

                        //add any likely new ones
                        foreach (var newInstance in tempEnterpriseInstances)
                        {
                            var existingInstance = ListEnterpriseInstances.FirstOrDefault(y => y.InstanceName == newInstance.InstanceName && y.Type == newInstance.Type);
                            if (existingInstance == null)
                                ListEnterpriseInstances.Add(newInstance);
                        }

                        // In service mode, failed jobs are counted from AlertHistoryCollection,
                        // which GetAlertsHistory fills, because the per-instance scan above runs
                        // only when disconnected.
                        if (App.IsConnectedToPriteZaService)
                        {
                            DateTime dtNow = DateTime.Now;
                            DateTime dtOneHourAgo = dtNow.AddHours(-1);
                            foreach (Alert alert in AlertHistoryCollection)
                            {
                                if (alert.Name == "Failed Job")
                                {

                                    if (alert.StartedTime > dtOneHourAgo)
                                    {
                                        ++failedJobCount;
                                        failedJobMessages += alert.Instance + " - " + alert.Description + "\n";
                                    }
                                }
                            }
                        }
                        // The historic counts are rebuilt from the deduplicated list, replacing
                        // the provisional increments made while it was filled.
                        MajorHistoricAlertCount = 0;
                        MinorHistoricAlertCount = 0;
                        foreach (Alert alert in listAlertsHistoryLastHour)
                        {
                            if (alert.Priority.ToUpper() == "MAJOR")
                                ++MajorHistoricAlertCount;
                            else
                                ++MinorHistoricAlertCount;
                        }
                        // Uncleared history entries are appended newest first.
                        var newAlertHistory = listAlertsHistoryLastHour.OrderByDescending(x => x.StartedTime).ToList();
                        foreach (Alert enterpriseAlert in newAlertHistory)
                        {
                            if (enterpriseAlert.Status == AlertStatus.UnCleared)
                            {
                                UnclearedAlertsCollection.Add(enterpriseAlert);
                            }
                        }

                        // CurrentAlertsCollection was cleared at the start, so it ends up holding
                        // exactly the alerts gathered in this pass, newest first. Each alert is
                        // also filed under major or minor.
                        var sortedCurrentAlerts = listAllAlerts.OrderByDescending(x => x.StartedTime).ToList();

                        foreach (Alert alert in sortedCurrentAlerts)
                        {
                            CurrentAlertsCollection.Add(alert);
                            if (alert.Priority.ToUpper() == "MAJOR")
                                ListCurrentMajorAlerts.Add(alert);
                            else
                                ListCurrentMinorAlerts.Add(alert);
                        }
                        UpdateUnclearedTabHeader();
                        CurrentAlertsTabHeader = "Current Alerts (" + CurrentAlertsCollection.Count.ToString() + ")";
                        CurrentAlertsButtonText = "Alerts (" + CurrentAlertsCollection.Count.ToString() + ")";
                        // Summary examples: 2 major and 3 minor give "Alerts (2 Major, 3 Minor)";
                        // 2 major alone give "Alerts (2 Major)"; 3 minor alone give "Alerts (3
                        // Minor)"; none gives "Alerts (0)".
                        if (MajorAlertCount > 0)
                        {
                            if (MinorAlertCount > 0)
                                CurrentAlertsSummaryButtonText = "Alerts (" + MajorAlertCount.ToString() + " Major, " + MinorAlertCount.ToString() + " Minor)";
                            else
                                CurrentAlertsSummaryButtonText = "Alerts (" + MajorAlertCount.ToString() + " Major)";
                        }
                        else
                        {
                            if (MinorAlertCount > 0)
                                CurrentAlertsSummaryButtonText = "Alerts (" + MinorAlertCount.ToString() + " Minor)";
                            else
                                CurrentAlertsSummaryButtonText = "Alerts (0)";
                        }
                        TreeNodeText = "Enterprise";
                        if (CurrentAlertsCollection.Count > 0)
                        {
                            TreeNodeText = "Enterprise (" + CurrentAlertsCollection.Count.ToString() + " Alerts)";
                            // A balloon needs popups enabled and at least the configured number of
                            // seconds since the last one. An alert is new when no alert in the
                            // earlier snapshot has the same Instance, InstanceType, Name and
                            // Priority. Identical "name on instance" lines are listed once, though
                            // each still adds to newAlertCount.
                            var balloonSecondsCoolOff = (DateTime.Now - LastPoppupTime).TotalSeconds;
                            if (balloonSecondsCoolOff >= Settings.Default.BalloonPopupMinIntervalSeconds &&
                                Settings.Default.DisplayPopupNotifications)
                            {
                                int newAlertCount = 0;
                                string newAlerts = "";
                                var loggedBalloonsAlerts = new List<string>();
                                foreach (Alert alert in CurrentAlertsCollection)
                                {
                                    Alert oldAlert = unsortedListOldAlerts.FirstOrDefault(x => x.Instance == alert.Instance && x.InstanceType == alert.InstanceType && x.Name == alert.Name && x.Priority == alert.Priority);
                                    bool hasBeenReported = oldAlert != null;
                                    if (!hasBeenReported)
                                    {
                                        ++newAlertCount;
                                        string alertText = alert.Name + " on " + alert.Instance;
                                        if (loggedBalloonsAlerts.FirstOrDefault(x => x.Equals(alertText)) == null)
                                        {
                                            loggedBalloonsAlerts.Add(alertText);
                                            newAlerts = newAlerts + alertText + "\n";
                                        }
                                    }
                                }
                                if (newAlertCount > 0)
                                {
                                    // The Enterprise edition lists every new alert line. Other
                                    // editions show only a count, for example "3 SQL alerts
                                    // detected!".
                                    if (App.EngineVersion == App.EngineVersionEnum.Enterprise)
                                    {
                                        App.ShowAlertsBalloon("New SQL Alerts", newAlerts);

                                    }
                                    else
                                    {
                                        string message = newAlertCount.ToString() + " SQL alerts detected!";
                                        App.ShowAlertsBalloon("New SQL Alerts", message);
                                    }
                                    // The cool-off restarts only when a balloon is shown, so a
                                    // pass with no new alerts does not delay the next popup.
                                    LastPoppupTime = DateTime.Now;
                                }
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        string message = "enterprise refresh thread error: " + ex.Message;
                        Debug.WriteLine(message);
                        // Debug output gets every error, while the logger gets only the first 100
                        // over the object's lifetime.
                        if (_loggedRefreshErrors < 100)
                        {
                            _logger.Error(ex, message);
                            _loggedRefreshErrors++;
                        }
                    }

                    // These lines run after the catch, so the tiles are updated even when
                    // gathering failed part-way, using the counts reached so far. For example, 5
                    // of 7 databases online gives "5/7", and when no databases or instances are
                    // offline the lists show "0" instead of being empty.
                    DbOnlineCountText = dbsOnlineCount.ToString() + "/" + dbsTotalCount.ToString();
                    DbTotalCount = dbsTotalCount;
                    DbOnlineCount = dbsOnlineCount;
                    DbOfflineCount = dbsOfflineCount;
                    if (dbsOfflineMessages == "")
                        dbsOfflineMessages = "0";
                    DbsOfflineText = dbsOfflineMessages;
                    InstancesOfflineCount = instancesOfflineCount;
                    int instancesCount = instancesOnlineCount + instancesOfflineCount;
                    InstancesOnlineText = instancesOnlineCount.ToString() + "/" + instancesCount.ToString();
                    if (instancesOfflineMessages == "")
                        instancesOfflineMessages = "0";
                    InstancesOfflineText = instancesOfflineMessages;
                    //alerts            
                    FailedJobCount = failedJobCount;
                    FailedJobText = failedJobMessages;
                    // Graph data is signalled on the first refresh and then whenever 15 seconds or
                    // more have passed. With refreshes about 6 seconds apart, that is roughly
                    // every third refresh.
                    double secondsSinceMinuteDataRefresh = (DateTime.Now - _lastGraphRefreshTime).TotalSeconds;
                    if (_lastGraphRefreshTime == DateTime.MinValue || secondsSinceMinuteDataRefresh >= 15.0)
                        RefreshXSecondsData();
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                _logger.Error(ex);
            }
            // Raised even when the refresh failed. The timestamp and the flag are set last, so the
            // next tick measures the 5-second throttle from this point.
            OnDataRefreshed(new EventArgs());
            LastRefreshTime = DateTime.Now;
            _isRefreshing = false;
        }

        /// <summary>
        /// Stamps the time first, so the next 15-second check counts from this call, and then
        /// raises MinuteDataRefreshed.
        /// </summary>
        private void RefreshXSecondsData()
        {
            _lastGraphRefreshTime = DateTime.Now;

            OnMinuteDataRefreshed(new EventArgs());
        }

        /// <summary>
        /// Resets the dashboard synchronously on the UI thread. Children are kept when the first
        /// child is the group header, so group mode survives a clear; in flat mode the server nodes
        /// are removed. The alert collections and blocker lists are not emptied here.
        /// </summary>
        public void Clear()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Children.Count > 0)
                {
                    if (Children[0] != ServerGroupHeaderVM)
                        Children.Clear();
                }

                ListEnterpriseInstances.Clear();
                ServersTransHistories.Clear();
                ServersIoHistories.Clear();
                ServersCpuHistories.Clear();
                MajorAlerts = 0;
                MajorAlertCount = 0;
                MinorAlertCount = 0;
                DbOnlineCountText = "0";
                BlockingSessionCountText = "0";
                BlockedSessionText = "0 Blocked";
                FailedJobCount = 0;
                InstancesOnlineText = "";
                InstancesOfflineText = "";
                InstancesOfflineCount = 0;
            });
        }

        /// <summary>
        /// Returns the trigger list of the first SqlServerVMDt child, matched by exact type name,
        /// whose alerts view model has a non-null list. The list itself is returned, not a copy.
        /// When no child qualifies, including in group mode where Children holds only the header,
        /// the result is a new empty collection.
        /// </summary>
        public ObservableCollection<priteZaCommon.DTO.Trigger> GetDistinctTriggers()
        {
            ObservableCollection<priteZaCommon.DTO.Trigger> result = new ObservableCollection<priteZaCommon.DTO.Trigger>();
            foreach (TreeViewItemVM child in Children)
            {
                EnterpriseInstance instance = new EnterpriseInstance();
                if (child.GetType().Name == "SqlServerVMDt")
                {
                    Sql.SqlServerVMDt child1 = (Sql.SqlServerVMDt)child;
                    for (int index = 0; index < child1.Children.Count; ++index)
                    {
                        TreeViewItemVM vm = child1.Children[index];
                        if (vm is Sql.SqlAlertsVM)
                        {
                            Sql.SqlAlertsVM sqlAlertsVm = (Sql.SqlAlertsVM)vm;
                            if (sqlAlertsVm.Triggers.ListTriggers != null)
                            {
                                var items = sqlAlertsVm.Triggers.ListTriggers;
                                return items;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed between the
        /// check and the call cannot leave it null.
        /// </summary>
        protected virtual void OnDataRefreshed(EventArgs e)
        {
            EventHandler dataRefreshed = DataRefreshed;
            if (dataRefreshed == null)
                return;
            dataRefreshed(this, e);
        }

        public virtual void OnMinuteDataRefreshed(EventArgs e)
        {
            MinuteDataRefreshed?.Invoke(this, e);
        }
        /// <summary>
        /// For example, 0 uncleared alerts show "Uncleared" and 4 show "Uncleared (4)".
        /// </summary>
        public void UpdateUnclearedTabHeader()
        {
            if (UnclearedAlertsCollection.Count == 0)
                UnclearedAlertsTabHeader = "Uncleared";
            else
                UnclearedAlertsTabHeader = "Uncleared (" + UnclearedAlertsCollection.Count.ToString() + ")";
        }

        /// <summary>
        /// Loads enterprise alert history from the service when connected, and from the local
        /// alerts store otherwise, then reconciles both history collections on the dispatcher. A
        /// re-entry flag and a 5-second throttle limit how often it fetches. The UI update is
        /// queued with BeginInvoke and not awaited, so the method returns and resets its flag
        /// before the collections change.
        /// </summary>
        public async Task GetAlertsHistory()
        {
            if (_isGettingAlertsHistory)
                return;

            // If the last fetch was 3 seconds ago the call returns; after 6 seconds it fetches
            // again.
            if (_lastAlertHistoryFetchTime != DateTime.MinValue)
                if (_lastAlertHistoryFetchTime > DateTime.Now.AddSeconds(-5))
                    return;

            _isGettingAlertsHistory = true;
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                Debug.WriteLine("Service.RequestEnterpriseAlertsHistory()...");

                if (App.IsConnectedToPriteZaService)
                {
                    _listAlertHistory = await App.PriteZaServerProxy.Service.RequestEnterpriseAlertsHistory();
                }
                else
                {
                    _listAlertHistory = await App.AlertsDb.GetEnterpriseAlertsHistory();
                }

                _logger.Info("RequestEnterpriseAlertsHistory ms: " + sw.ElapsedMilliseconds.ToString());
                _lastAlertHistoryFetchTime = DateTime.Now;

                // The trigger list is taken only once, so triggers added to servers later are not
                // picked up by this cache.
                if (_triggersList == null)
                    _triggersList = GetDistinctTriggers();

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {

                    if (_listAlertHistory != null)
                    {
                        // Both collections are locked, the uncleared one first. Any other code
                        // that takes both of these locks should use the same order.
                        lock (UnclearedAlertsCollection)
                        {
                            lock (AlertHistoryCollection)
                            {
                                _listAlertHistory.Reverse(); // list needs to reversed so items cleared, show colour change

                                // The same three CollectionHelper delegates drive both updates.
                                // The uncleared collection receives only the entries whose Status
                                // is UnCleared.
                                AlertHistoryCollection.UpdateItems(
                                    _listAlertHistory,
                                    CollectionHelper.MatchAlertByNameAndTime(),
                                    CollectionHelper.MapAlertToViewModel(),
                                    CollectionHelper.UpdateAlertStatus());

                                UnclearedAlertsCollection.UpdateItems(
                                    _listAlertHistory.Where(x => x.Status == AlertStatus.UnCleared).ToList(),
                                    CollectionHelper.MatchAlertByNameAndTime(),
                                    CollectionHelper.MapAlertToViewModel(),
                                    CollectionHelper.UpdateAlertStatus());
                            }


                        }
                    }
                }));

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                _isGettingAlertsHistory = false;
            }
        }

        /// <summary>
        /// Rebuilds HourlyAlertCountList from the last fetched history, passing 96 (4*24) as the
        /// final argument. Call it after GetAlertsHistory has stored a list.
        /// </summary>
        public void UpdateHourlyAlertCountBuckets()
        {
            Helper.UpdateHourlyAlertCountBuckets(_listAlertHistory, HourlyAlertCountList, 4*24);
        }

        /// <summary>
        /// Fixed display name; assignments are ignored.
        /// </summary>
        public string Name
        {
            get
            {
                return "Enterprise";
            }
            set
            {

            }
        }

        /// <summary>
        /// Children are set by SyncServerMasterListToChildren and SetServerGroupMode, so loading
        /// does nothing here.
        /// </summary>
        public override async Task CallLoadChildren()
        {

        }
        /// <summary>
        /// Plain holder of a name and alert counts, with no change notification.
        /// </summary>
        public class InstanceAlerts
        {
            public string Name { get; set; }
            public int MajorAlerts { get; set; }
            public int MinorAlerts { get; set; }
        }

        /// <summary>
        /// Grid row for one instance or Azure database. Only PcCpu raises PropertyChanged; the
        /// other properties are plain auto-properties, which is why Refresh swaps changed rows for
        /// new objects instead of editing them.
        /// </summary>
        public class EnterpriseInstance : ObservableObject
        {
            public EnterpriseInstance()
            {
                // A row starts as "False" until Refresh sets it to "True".
                Connected = "False";
            }

            public string InstanceName { get; set; }
            public string ServerGroup { get; set; }
            public string Type { get; set; }
            public string Edition { get; set; }
            public string Version { get; set; }
            public string Connected { get; set; }
            public int MajorAlerts { get; set; }
            public int MinorAlerts { get; set; }
            public int Sessions { get; set; }
            private int? _pcCpu;
            /// <summary>
            /// Also notifies PcCpuDecimal, which is derived from this value and has no setter of
            /// its own.
            /// </summary>
            public int? PcCpu
            {
                get { return _pcCpu; }
                set
                {
                    if (_pcCpu == value) return;
                    _pcCpu = value;
                    OnPropertyChanged("PcCpu");
                    OnPropertyChanged("PcCpuDecimal");
                }
            }

            /// <summary>
            /// The CPU percent as a fraction: 45 gives 0.45, and null gives 0.0.
            /// </summary>
            public double PcCpuDecimal
            {
                get
                {
                    if (PcCpu == null)
                        return 0.0;
                    return PcCpu.Value * 0.01;
                }


            }

            public double BufferMb { get; set; }
            public double PlanMb { get; set; }
            public double IosSec { get; set; }
            public double TransSec { get; set; }
            public string LargestWait { get; set; }
            public TreeViewItemVM Vm { get; set; }
        }
    }

}
