/*
 * Models one Azure SQL database as a tree node that keeps timed chart series of the database's
 * counters. In direct mode a System.Timers timer calls HandleDirectConnectionTick, which asks the
 * AzureDb model to refresh. The model's DataRefreshed event then runs UpdateCollections, which
 * appends one point per new sample to the sessions chart and to every counter series and trims
 * points older than an hour; only after that is this node's own DataRefreshed raised. The
 * service-mode constructor starts the same timer but neither sets AzureDb nor subscribes to the
 * model's events. SetPropertiesFromServerConfigXml loads per-database settings from the parent
 * server's XML, and Dispose detaches the node from the model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>One point of the sessions chart of a database dashboard.</summary>
    public class ConnectionsChartPoint
    {
        /// <summary>
        /// The four counts are the sizes of the model's SessionRequests, Requests, BlockedRequests
        /// and BlockingRequests collections at the sample time, stored as double so the chart can
        /// plot them directly.
        /// </summary>
        public DateTime Time { get; set; }
        public double Sessions { get; set; }
        public double Requests { get; set; }
        public double Blocked { get; set; }
        public double Blocking { get; set; }
    }

    /// <summary>
    /// Tree node of one Azure SQL database: its model, the rolling averages of its counters (one
    /// RollingAverage per counter name in RACountersDic, drawn as the ...RAList series) and its
    /// settings from the servers file. In direct mode its timer refreshes the model.
    /// </summary>
    public class AzureDbVM : TreeViewItemVM, IHistoryLogger
    {
        /// <summary>
        /// Backs Name. The direct constructor seeds it from the model's name, and DbName falls back
        /// to it when AzureDb is null.
        /// </summary>
        private string _name;
        private string _errorMessagesText;
        private string _refreshMenuItemText;
        private string _serverStatus;
        private string _treeDisplayedStatus;
        private bool _displayBusyIndicator;
        /// <summary>
        /// Backs IsStoppedByUser. While it is true, HandleDirectConnectionTick returns without
        /// refreshing. It can also be loaded from the StoppedByUser setting.
        /// </summary>
        private bool _isStoppedByUser;
        /// <summary>
        /// Set for the length of one tick. A timer Elapsed that fires while the previous refresh is
        /// still running then returns at once instead of starting a second refresh of the same
        /// model.
        /// </summary>
        private bool _isTickBusy;
        /// <summary>
        /// Time of the last sample that was charted. MinValue lets the first sample through.
        /// UpdateCollections compares the model's newest sample time with it, so a refresh that
        /// took no new sample adds no duplicate points.
        /// </summary>
        private DateTime _lastChartSampleTime = DateTime.MinValue;
        /// <summary>
        /// Optional icon for the paused state. SetUiStopped uses the disabled icon when this is
        /// null.
        /// </summary>
        protected string _stoppedIconPath;

        /// <summary>
        /// Raised after the chart collections have been updated for a model refresh, so listeners
        /// already see the new points.
        /// </summary>
        public event EventHandler DataRefreshed;

        /// <summary>
        /// Builds a node with no model. It starts no timer and wires no model events.
        /// </summary>
        public AzureDbVM()
        {
        }

        /// <summary>Service mode: the derived node creates the model from the name.</summary>
        public AzureDbVM(AzureServerVM parentAzureServerVM, string enabledIconPath, string disabledIconPath, bool isLiteMode)
            : base(null, true, enabledIconPath, disabledIconPath, isLiteMode)
        {
            // In service mode the node takes its log manager and licence state from the parent
            // server. With no parent it is unlicensed, so every direct tick returns early.
            ParentAzureServerVM = parentAzureServerVM;
            LogManager = parentAzureServerVM?.LogManager;
            IsLicensed = parentAzureServerVM?.IsLicensed ?? false;
            // Runs before any derived constructor body, so AzureDb is still null here. The
            // interval therefore comes from the parent's Interval, or 5 seconds when there is no
            // parent.
            StartTimer();
        }

        /// <summary>Direct mode: wraps a model the server found and refreshes it on a timer.</summary>
        public AzureDbVM(AzureDb database, AzureServerVM parentAzureServerVM, string localAppDataFolder, LogManager logManager,
            string enabledIconPath, string disabledIconPath, bool isLiteMode)
            : base(null, true, enabledIconPath, disabledIconPath, isLiteMode)
        {
            AzureDb = database;
            ParentAzureServerVM = parentAzureServerVM;
            LocalAppDataFolder = localAppDataFolder;
            LogManager = logManager;
            IsLicensed = parentAzureServerVM?.IsLicensed ?? false;
            _name = database.Name;
            // Removing before adding keeps the handler from being attached twice to the same
            // model. Removing a handler that is not attached does nothing.
            AzureDb.DataRefreshed -= AzureDbDataRefreshed;
            AzureDb.DataRefreshed += AzureDbDataRefreshed;
            // Each model exception is written to the connectivity log, keyed by the
            // server.database name and prefixed with that name and a colon.
            AzureDb.ExceptionEmitted += (s, ex) =>
                Helper.WriteConnectivityLog(LocalAppDataFolder, FullyQualifiedDbName, FullyQualifiedDbName + ": " + ex.Message);
            // Called only after AzureDb is set, so the first interval uses the model's
            // RefreshIntervalSecs.
            StartTimer();
        }

        private void StartTimer()
        {
            // Uses the model's RefreshIntervalSecs, else the parent's Interval, else 5, and never
            // goes below 1 second. For example, a value of 0 gives 1000 ms and 30 gives 30000 ms.
            int secs = Math.Max(AzureDb?.RefreshIntervalSecs ?? ParentAzureServerVM?.Interval ?? 5, 1);
            _timer = new Timer(secs * 1000) { AutoReset = true };
            // Elapsed is raised on a thread-pool thread, so ticks and model refreshes run off the
            // UI thread. AutoReset keeps the timer firing until it is stopped.
            _timer.Elapsed += (s, e) => ConnectionCheckTimerElapsed(s, e);
            _timer.Start();
        }

        #region properties

        public AzureDb AzureDb { get; set; }
        public AzureServerVM ParentAzureServerVM { get; set; }
        public AzureDbActivityVM AzureDbActivityVM { get; set; }
        public LogManager LogManager { get; set; }
        public string LocalAppDataFolder { get; }
        public bool IsLicensed { get; protected set; }
        /// <summary>
        /// Starts empty. SetPropertiesFromServerConfigXml replaces it as a whole when a matching
        /// database element exists.
        /// </summary>
        public MaintenanceWindows MaintenanceWindows { get; set; } = new MaintenanceWindows();

        public string DbName => AzureDb?.Name ?? Name;
        /// <summary>
        /// When there is no parent server, the null name concatenates as empty, so the result
        /// starts with the dot.
        /// </summary>
        public string FullyQualifiedDbName => ParentAzureServerVM?.Name + "." + DbName;
        public string UniqueLoggingName => AzureDb?.InstanceName;
        public InstanceType InstanceType => InstanceType.AzureSql;

        /// <summary>
        /// Rolling averages keyed by counter name. CalculateRollingAverages recalculates every
        /// entry. This class itself never adds entries.
        /// </summary>
        public Dictionary<string, RollingAverage> RACountersDic { get; } = new Dictionary<string, RollingAverage>();

        /// <summary>
        /// Locked while UpdateCollections adds and trims points, so any other code that locks it
        /// sees a whole update.
        /// </summary>
        public ObservableCollection<ConnectionsChartPoint> ChartDataConnections { get; } = new ObservableCollection<ConnectionsChartPoint>();
        /// <summary>
        /// Y-axis bounds of the sessions chart. UpdateCollections recomputes them on each new
        /// sample; ConnectionMin stays at 0.
        /// </summary>
        public double ConnectionMin { get; private set; }
        /// <summary>
        /// Starts at 10, which is also the lowest value UpdateCollections ever sets.
        /// </summary>
        public double ConnectionMax { get; private set; } = 10;

        // The timed points of the dashboard's and the memory page's charts, one list per series.
        public ObservableCollection<IgSeriesDataPoint> TransSecPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CpuPcPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> DataIoPcPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> LogWritePcPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> MemoryPcPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferRatioPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> PlanRatioPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> WaitsMsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BatchesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> CompilationsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> RecompilationsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> LogFlushWaitsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        // The resource nearest its limit (CPU, data IO, log write, sessions, workers), in percent:
        // at 100 the database is throttled on it.
        public ObservableCollection<IgSeriesDataPoint> ThrottlingPcPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> LogTotalPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> LogUsedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IndexLookupsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IndexScansPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IndexSeeksPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IndexUpdatesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> DeadlocksPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> TempDbTotalPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> TempDbUsedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> TempDbLogTotalPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> TempDbLogUsedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IoReadsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> IoWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> NetworkSentPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> NetworkReceivedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> NetworkErrorPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> ServerLatencyMsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BackupPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> InstanceTargetPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> InstanceTotalPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferFreePoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> PlanCachePoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> WorkspaceGrantedPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> FreeListStallsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferPageLookupsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferLazyWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferReadAheadPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferPagePhysicalReadsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> BufferPagePhysicalWritesPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> PlePoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> GrantsOutstandingPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> GrantsPendingPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();
        public ObservableCollection<IgSeriesDataPoint> AvgGrantWaitMsPoints { get; } = new ObservableCollection<IgSeriesDataPoint>();

        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// This setter and the other status setters below raise PropertyChanged only when the value
        /// actually changes. Re-assigning the same status on every tick therefore does not notify
        /// bindings.
        /// </summary>
        public string ErrorMessagesText
        {
            get => _errorMessagesText;
            set
            {
                if (_errorMessagesText == value) return;
                _errorMessagesText = value;
                OnPropertyChanged(nameof(ErrorMessagesText));
            }
        }

        public string RefreshMenuItemText
        {
            get => _refreshMenuItemText;
            set
            {
                if (_refreshMenuItemText == value) return;
                _refreshMenuItemText = value;
                OnPropertyChanged(nameof(RefreshMenuItemText));
            }
        }

        public string ServerStatus
        {
            get => _serverStatus;
            set
            {
                if (_serverStatus == value) return;
                _serverStatus = value;
                OnPropertyChanged(nameof(ServerStatus));
            }
        }

        public string TreeDisplayedStatus
        {
            get => _treeDisplayedStatus;
            set
            {
                if (_treeDisplayedStatus == value) return;
                _treeDisplayedStatus = value;
                OnPropertyChanged(nameof(TreeDisplayedStatus));
            }
        }

        public bool DisplayBusyIndicator
        {
            get => _displayBusyIndicator;
            set
            {
                if (_displayBusyIndicator == value) return;
                _displayBusyIndicator = value;
                OnPropertyChanged(nameof(DisplayBusyIndicator));
            }
        }

        public bool IsStoppedByUser
        {
            get => _isStoppedByUser;
            set
            {
                if (_isStoppedByUser == value) return;
                _isStoppedByUser = value;
                OnPropertyChanged(nameof(IsStoppedByUser));
            }
        }

        /// <summary>
        /// Time-stamped rolling-average series, one per counter, each paired with an entry in
        /// RACountersDic. Nothing in this class appends to them.
        /// </summary>
        public LinkedList<KeyValuePair<DateTime, double>> CpuMsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> TotalReadsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> TotalWritesRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> TransactionsSecRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> DtuCpuRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> DtuDataIoRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> DtuLogIoRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> DtuMemoryRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> SessionsTotalRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> SessionsActiveRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> SessionsBlockingRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> SessionsBlockedRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> BufferLazyWritesRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> BufferPageLookupsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> BufferReadaheadPagesRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> PacketErrorsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> PacketsReceivedRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> PacketsSentRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> IndexLookupsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> IndexScansRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> IndexSeeksRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> IndexUpdatesRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> BatchRequestsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> ReCompilationsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> CompilationsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> BulkCopyThroughputRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> BackupRestoreThroughputRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> DeadLocksRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> PhysicalMemoryInUseMbRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> BufferRatioRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> PlanRatioRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> WaitsMsRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> LogSizeRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> LogUsedRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> TempDbLogTotalRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> TempDbLogUsedRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> TempDbTotalRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> TempDbUsedRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> LogFlushWaitsSecRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> BufferTotalMbRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();
        public LinkedList<KeyValuePair<DateTime, double>> ServerLatencyMsSecRAList { get; } = new LinkedList<KeyValuePair<DateTime, double>>();

        #endregion

        /// <summary>
        /// Invokes through a null-conditional call, so raising the event with no subscribers does
        /// nothing.
        /// </summary>
        public void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        /// <summary>The model refreshed: update the node and tell the listeners.</summary>
        protected virtual void AzureDbDataRefreshed(object sender, EventArgs e)
        {
            // The order matters: the collections are updated first, so handlers of this node's
            // DataRefreshed already see the new sample's points.
            UpdateCollections();
            OnDataRefreshed(e);
        }

        /// <summary>
        /// Virtual so that the service-mode subclass can replace the direct refresh. By default
        /// every timer tick is a direct tick.
        /// </summary>
        protected virtual void ConnectionCheckTimerElapsed(object sender, ElapsedEventArgs e)
        {
            HandleDirectConnectionTick();
        }

        /// <summary>
        /// One direct-mode tick: refreshes the model unless this database or its server is stopped
        /// (by the user or disconnected) or unlicensed. Overlapping ticks are skipped.
        /// </summary>
        protected void HandleDirectConnectionTick()
        {
            // A tick refreshes nothing when one is already running, when there is no model, when
            // the user stopped this database, or when it is unlicensed.
            if (_isTickBusy || AzureDb == null || IsStoppedByUser || !IsLicensed)
            {
                return;
            }
            // A database under a server that is stopped by the user, or whose IsRefreshing is
            // false, is not refreshed. A node with no parent server checks only its own state.
            if (ParentAzureServerVM != null && (ParentAzureServerVM.IsStoppedByUser || !ParentAzureServerVM.IsRefreshing))
            {
                return;
            }
            _isTickBusy = true;
            try
            {
                // Re-syncs the timer when the model's RefreshIntervalSecs differs from the current
                // interval by more than 1 ms. For example, a setting changed from 5 to 15 moves
                // the timer from 5000 to 15000 ms on the next tick. A zero or negative setting
                // leaves the timer as it is.
                if (_timer != null && AzureDb.RefreshIntervalSecs > 0 && Math.Abs(_timer.Interval - AzureDb.RefreshIntervalSecs * 1000) > 1)
                {
                    _timer.Interval = AzureDb.RefreshIntervalSecs * 1000;
                }
                // The refresh runs inside the busy window, so the next tick cannot start a second
                // refresh of the same model.
                AzureDb.RefreshData();
                // A lost connection only switches the display to paused. IsStoppedByUser stays
                // false, so later ticks keep trying to refresh.
                if (!AzureDb.IsConnected)
                {
                    SetUiStopped();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged rather than thrown, and the finally still clears the
                // busy flag, so one failed refresh does not stop later ticks.
                _logger.Error(ex, "Azure db tick failed: " + AzureDb.InstanceName);
            }
            finally
            {
                _isTickBusy = false;
            }
        }

        /// <summary>
        /// Each sample the model took (the time of its last ListCpu entry) adds one point to the
        /// sessions chart and to every charted counter; points older than an hour go. A refresh
        /// that took no new sample adds nothing.
        /// </summary>
        public virtual void UpdateCollections()
        {
            if (AzureDb == null)
            {
                return;
            }
            DateTime sampleTime;
            // The list itself is the lock object. Reading its count and last entry under the lock
            // keeps them consistent with any writer that locks the same list.
            lock (AzureDb.ListCpu)
            {
                if (AzureDb.ListCpu.Count == 0)
                {
                    return;
                }
                // The key of the newest ListCpu entry is taken as the sample time for every
                // series, including those that do not come from ListCpu.
                sampleTime = AzureDb.ListCpu[AzureDb.ListCpu.Count - 1].Key;
            }
            // An equal or older time means no new sample was taken since the last update, so
            // nothing is charted.
            if (sampleTime <= _lastChartSampleTime)
            {
                return;
            }
            _lastChartSampleTime = sampleTime;
            // The one-hour window is measured from the sample time, not from the clock. A sample
            // at 10:30 removes points stamped before 09:30.
            var oldest = sampleTime.AddHours(-1);
            lock (ChartDataConnections)
            {
                ChartDataConnections.Add(new ConnectionsChartPoint
                {
                    Time = sampleTime,
                    Sessions = AzureDb.SessionRequests.Count,
                    Requests = AzureDb.Requests.Count,
                    Blocked = AzureDb.BlockedRequests.Count,
                    Blocking = AzureDb.BlockingRequests.Count
                });
                // This loop always stops: the point just added has Time equal to sampleTime, which
                // is later than oldest, so the collection never empties.
                while (ChartDataConnections[0].Time < oldest)
                {
                    ChartDataConnections.RemoveAt(0);
                }
                ConnectionMin = 0;
                // The maximum is 10% above the largest session count still in the window, rounded
                // up, and never below 10. For example, a peak of 23 gives Ceiling(25.3) = 26,
                // while a peak of 4 gives 10.
                ConnectionMax = Math.Max(10, Math.Ceiling(ChartDataConnections.Max(x => x.Sessions) * 1.1));
            }
            // Every series gets exactly one point at the same X, so all the counter charts share a
            // time axis with the sessions chart.
            foreach (var (points, value) in ChartCounters(AzureDb))
            {
                points.Add(new IgSeriesDataPoint { X = sampleTime, Y = value });
                // As with the sessions chart, the new point is never older than oldest, so
                // trimming cannot empty the series.
                while (points[0].X < oldest)
                {
                    points.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Rebuilt on each call from the model's current values. Each pair is independent, so the
        /// order of the array does not matter. For the throttling series the largest of five
        /// percentages wins: CPU 40, data IO 85, log 10, sessions 5 and requests 20 chart as 85.
        /// Server latency is 0 when the model has no parent server.
        /// </summary>
        private (ObservableCollection<IgSeriesDataPoint> Points, double Value)[] ChartCounters(AzureDb db)
        {
            return new[]
            {
                (TransSecPoints, db.TransactionsSec),
                (CpuPcPoints, db.DbAvgCpuPc),
                (DataIoPcPoints, db.DbAvgDataIoPc),
                (LogWritePcPoints, db.DbAvgLogIoPc),
                (MemoryPcPoints, db.DbAvgMemoryPc),
                (BufferRatioPoints, db.BufferHitRatio),
                (PlanRatioPoints, db.PlanHitRatio),
                (WaitsMsPoints, db.WaitMs),
                (BatchesPoints, db.BatchRequestsSec),
                (CompilationsPoints, db.SQLCompilationsSec),
                (RecompilationsPoints, db.SQLReCompilationsSec),
                (LogFlushWaitsPoints, db.LogFlushWaitsSec),
                (ThrottlingPcPoints, new[] { db.DbAvgCpuPc, db.DbAvgDataIoPc, db.DbAvgLogIoPc, db.DbMaxSessionsPc, db.DbMaxRequestsPc }.Max()),
                (LogTotalPoints, db.LogFilesSizeMb),
                (LogUsedPoints, db.LogFilesUsedSizeMb),
                (IndexLookupsPoints, db.IndexLookups),
                (IndexScansPoints, db.IndexScans),
                (IndexSeeksPoints, db.IndexSeeks),
                (IndexUpdatesPoints, db.IndexUpdates),
                (DeadlocksPoints, db.CurrentDeadlockCount),
                (TempDbTotalPoints, db.TempDbSizeMb),
                (TempDbUsedPoints, db.TempDbUsedMb),
                (TempDbLogTotalPoints, db.TempDbLogFilesSizeMb),
                (TempDbLogUsedPoints, db.TempDbLogFilesUsedMb),
                (IoReadsPoints, db.TotalReads),
                (IoWritesPoints, db.TotalWrites),
                (NetworkSentPoints, db.TotalPacketsSent),
                (NetworkReceivedPoints, db.TotalPacketsReceived),
                (NetworkErrorPoints, db.TotalPacketErrors),
                (ServerLatencyMsPoints, db.ParentAzureServer?.ServerLatencyMs ?? 0),
                (BackupPoints, db.BackupRestoreThroughputSec),
                (InstanceTargetPoints, db.InstanceTargetMb),
                (InstanceTotalPoints, db.InstanceTotalMb),
                (BufferFreePoints, db.FreeMb),
                (PlanCachePoints, db.PlanCacheMb),
                (WorkspaceGrantedPoints, db.GrantedWorkspaceMemoryMb),
                (FreeListStallsPoints, db.FreeListStallsSec),
                (BufferPageLookupsPoints, db.BufferPageLookupsSec),
                (BufferLazyWritesPoints, db.BufferLazyWritesSec),
                (BufferReadAheadPoints, db.BufferReadaheadPagesSec),
                (BufferPagePhysicalReadsPoints, db.BufferPagePhysicalReadsSec),
                (BufferPagePhysicalWritesPoints, db.BufferPagePhysicalWritesSec),
                (PlePoints, db.PageLifeExpectancy),
                (GrantsOutstandingPoints, db.MemoryGrantsOutstanding),
                (GrantsPendingPoints, db.MemoryGrantsPending),
                (AvgGrantWaitMsPoints, db.AvgMemoryGrantWaitMs)
            };
        }

        /// <summary>
        /// Recalculates each rolling average in dictionary order. An empty dictionary does nothing.
        /// </summary>
        public virtual void CalculateRollingAverages()
        {
            foreach (var ra in RACountersDic.Values)
            {
                ra.Calculate();
            }
        }

        /// <summary>
        /// An empty TreeDisplayedStatus removes the paused suffix that SetUiStopped shows in the
        /// tree.
        /// </summary>
        protected virtual void SetUiRunning()
        {
            RefreshMenuItemText = "Stop Refreshing";
            ServerStatus = "Running...";
            TreeDisplayedStatus = "";
            IconPath = _enabledIconPath;
        }

        /// <summary>
        /// The menu text offers to restart refreshing, and the status strings show the node as
        /// paused in the detail view and the tree.
        /// </summary>
        protected virtual void SetUiStopped()
        {
            RefreshMenuItemText = "Start Refreshing";
            ServerStatus = "Paused";
            TreeDisplayedStatus = "(Paused)";
            IconPath = _stoppedIconPath ?? _disabledIconPath;
        }

        /// <summary>
        /// Virtual so that derived nodes can release their own children before or after clearing.
        /// </summary>
        protected virtual void ClearChildren()
        {
            Children.Clear();
        }

        public virtual AlerterVM GetAlerterVm()
        {
            // Returns null in this class, so callers must handle a node that has no alerter.
            return null;
        }

        /// <summary>Whether session queries return the whole batch text or only the statement.</summary>
        public virtual void SetIncludeQueryFullQueryText(bool flag)
        {
            // Virtual so that service mode can route the flag elsewhere. By default it goes
            // straight to the model.
            SetIncludeQueryFullQueryTextDirect(flag);
        }

        /// <summary>
        /// Sets the flag on the model only. With no model it does nothing.
        /// </summary>
        protected void SetIncludeQueryFullQueryTextDirect(bool flag)
        {
            if (AzureDb != null)
            {
                AzureDb.IncludeQueryFullQueryText = flag;
            }
        }

        /// <summary>
        /// Reads this database's element (Databases/Database[@Name]) of the parent server's
        /// settings: refresh interval, stopped by user and maintenance windows.
        /// </summary>
        public void SetPropertiesFromServerConfigXml()
        {
            // Picks the first Database element whose Name attribute equals DbName with an exact,
            // case-sensitive match. A missing parent, config, Databases element or matching entry
            // all yield null.
            var dbXml = ParentAzureServerVM?.ServerConfigXml?.Element("Databases")?.Elements("Database")
                .FirstOrDefault(x => (string)x.Attribute("Name") == DbName);
            if (dbXml == null)
            {
                return;
            }
            // Applied only for a positive integer and an existing model. The timer picks up the
            // new value on the next tick through the interval re-sync.
            if (int.TryParse((string)dbXml.Attribute("RefreshInterval"), out var interval) && interval > 0 && AzureDb != null)
            {
                AzureDb.RefreshIntervalSecs = interval;
            }
            // bool.TryParse accepts "true" or "false" in any letter case. A missing or invalid
            // attribute leaves IsStoppedByUser unchanged.
            if (bool.TryParse((string)dbXml.Attribute("StoppedByUser"), out var stopped))
            {
                IsStoppedByUser = stopped;
            }
            // Replaced as a whole. Missing time or day attributes give null strings, and missing
            // or non-numeric durations give 0 hours.
            MaintenanceWindows = new MaintenanceWindows
            {
                DailyStartTime = (string)dbXml.Attribute("MaintWindowDailyStartTime"),
                DailyDurationHours = ReadInt(dbXml, "MaintWindowDailyDurationHours"),
                WeeklyDay = (string)dbXml.Attribute("MaintWindowWeeklyDay"),
                WeeklyStartTime = (string)dbXml.Attribute("MaintWindowWeeklyStartTime"),
                WeeklyDurationHours = ReadInt(dbXml, "MaintWindowWeeklyDurationHours")
            };
        }

        private static int ReadInt(XElement element, string attributeName)
        {
            // A missing attribute casts to null, and TryParse fails on it, so the value is 0. The
            // same holds for non-numeric text.
            return int.TryParse((string)element.Attribute(attributeName), out var value) ? value : 0;
        }

        public override void Dispose()
        {
            if (AzureDb != null)
            {
                // Unsubscribing means a model that outlives this node no longer calls
                // UpdateCollections on it.
                AzureDb.DataRefreshed -= AzureDbDataRefreshed;
            }
            // Dropping this node's own listeners releases their references before the base class
            // disposes.
            DataRefreshed = null;
            base.Dispose();
        }
    }
}
