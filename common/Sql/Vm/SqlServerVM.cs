/*
 * Wraps one SqlServer model as a tree node: it hands the node's settings to the model, runs
 * collection passes on timers and keeps the bound status properties in step with each pass. The
 * full constructor clamps the interval and creates one RollingAverage per name in RACounterNames.
 * It then asks the subclass to build the model and the alerter. SetServerModel is where a model
 * receives the interval, query timeout and deadlock setting and gets subscribed to. Connect builds
 * a refresh timer and a connection-check timer, each built once per node, and both call
 * RefreshOnce, whose _isRefreshing flag keeps passes from overlapping. Most setting setters write
 * through to ServerModel only when it already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Vm.Sql
{
    /// <summary>
    /// Tree node of one SQL Server instance. In direct mode Connect starts a timer that runs the
    /// model's RefreshSqlData every RefreshIntervalSecs; the model's DataRefreshed then flows
    /// through ModelDataRefreshed and OnDataRefreshed to this node's own DataRefreshed event.
    /// </summary>
    public abstract class SqlServerVM : AbstractServerVm
    {
        /// <summary>
        /// The keys of RACountersDic. AddRACounterValues feeds only keys found in the dictionary,
        /// so a new counter needs its name both here and in a matching Add call there.
        /// </summary>
        private static readonly string[] RACounterNames =
        {
            "TotalCpuMs", "TotalReads", "TotalWrites", "BufferRatio", "PlanRatio", "TransactionsSec", "SessionsTotal",
            "SessionsActive", "SessionsBlocking", "SessionsBlocked", "BufferLazyWrites", "BufferPageLookups",
            "BufferReadaheadPages", "PacketErrors", "PacketsReceived", "PacketsSent", "IndexLookups", "IndexScans",
            "IndexSeeks", "IndexUpdates", "BatchRequests", "ReCompilations", "Compilations", "BulkCopyThroughput",
            "BackupRestoreThroughput", "ShrinkDataMovementMBytes", "DeadLocks", "OsAvailableMb", "PhysicalMemoryInUseMb",
            "TempDbLogTotal", "TempDbLogUsed", "BufferTotalMb", "BufferPagePhysicalReadsSec", "BufferPagePhysicalWritesSec"
        };

        /// <summary>
        /// Defaults to 5 seconds. Both the constructor and the setter clamp it to at least 1, so
        /// the timer period in milliseconds is never zero or negative.
        /// </summary>
        private int _refreshIntervalSecs = 5;
        /// <summary>
        /// True for the whole of one RefreshSqlData call. RefreshOnce returns at once while it is
        /// set, so a tick that lands during a slow pass is dropped, not queued.
        /// </summary>
        private bool _isRefreshing;
        private string _serverStatus;
        private string _treeDisplayedStatus;
        private string _busyIndicatorContent;
        private bool _displayBusyIndicator;
        private bool _showErrorPanel;
        private string _alertsCountStatus;
        private string _refreshMenuItemText;
        private string _startStopMenuIconPath;
        private string _serverGroupName;
        private string _connectingIconPath;
        protected DateTime _stoppedRefreshingTime;

        public event EventHandler DataRefreshed;
        public event EventHandler QueryStatsRefreshed;

        /// <summary>
        /// This constructor leaves the model, the alerter and the rolling averages unset. Connect
        /// does nothing until a model is assigned, and AddRACounterValues adds nothing because the
        /// dictionary has no keys.
        /// </summary>
        protected SqlServerVM(bool isLicensed)
        {
            IsLicensed = isLicensed;
            SqlServerDashboardVm = new SqlServerDashboardVM(this);
        }

        /// <summary>
        /// The order matters: the settings are stored and the averages seeded before
        /// CreateServerModel runs, because SetServerModel reads RefreshIntervalSecs,
        /// QueryTimeoutSeconds and DetectDeadlockDetails from this node. CreateAlerter runs after
        /// that.
        /// </summary>
        protected SqlServerVM(string name, string guid, string username, string password, int interval, string localAppDataFolder,
            LogManager logManager, XElement serverConfigXml, bool isLicensed) : base(null, true)
        {
            Name = name;
            UniqueReportingGuid = guid;
            LocalAppDataFolder = localAppDataFolder;
            LogManager = logManager;
            ServerConfigXml = serverConfigXml;
            IsLicensed = isLicensed;
            SqlServerDashboardVm = new SqlServerDashboardVM(this);
            // Writes the field directly, so nothing is pushed to a model and no change is raised.
            // An interval of 0 or -3 becomes 1, and 30 stays 30.
            _refreshIntervalSecs = Math.Max(1, interval);
            foreach (var key in RACounterNames)
                RACountersDic[key] = new RollingAverage();
            // The OS credentials are passed as null here.
            CreateServerModel(username, password, null, null);
            CreateAlerter();
        }

        #region settings

        public SqlServer ServerModel { get; set; }
        public InstanceType InstanceType => InstanceType.SqlServer;

        /// <summary>The name the history logs are kept under: the instance name.</summary>
        public string UniqueLoggingName => ServerModel?.Name ?? Name;
        public LogManager LogManager { get; set; }
        public XElement ServerConfigXml { get; set; }
        public string LocalAppDataFolder { get; }
        public string UniqueReportingGuid { get; set; }
        public bool IsLicensed { get; protected set; }
        public AlerterVM AlerterVm { get; set; }
        public SqlServerDashboardVM SqlServerDashboardVm { get; set; }
        public Timer ConnectionCheckTimer { get; set; }
        public bool IsInBackgroundSleepingMode { get; set; }
        public bool AllowClientHeavyServiceQueries { get; set; } = true;
        private bool _detectDeadlockDetails = true;

        /// <summary>Whether deadlock graphs are read when deadlocks occur; passed on to the model.</summary>
        public bool DetectDeadlockDetails
        {
            get => _detectDeadlockDetails;
            set
            {
                _detectDeadlockDetails = value;
                // With no model yet, the value is only stored here. SetServerModel copies it to
                // the model later.
                if (ServerModel != null)
                    ServerModel.DetectDeadlockDetails = value;
            }
        }
        public bool WriteAlerts { get; set; }
        public bool MasterEnableAlerts { get; set; } = true;
        private string _perfmonInstanceOveride;

        /// <summary>A perfmon object prefix (e.g. "MSSQL$SALES") that replaces the one derived from the instance name.</summary>
        public string PerfmonInstanceOveride
        {
            get => _perfmonInstanceOveride;
            set
            {
                _perfmonInstanceOveride = value;
                // A null or empty value is stored but not pushed, so the model keeps its current
                // PerfmonInstanceName. SetServerModel does not copy this field, so an override set
                // before the model exists stays on the node only.
                if (ServerModel != null && !string.IsNullOrEmpty(value))
                    ServerModel.PerfmonInstanceName = value;
            }
        }
        public List<int> SampleFrequencyValues { get; set; }
        public Dictionary<string, RollingAverage> RACountersDic { get; protected set; } = new Dictionary<string, RollingAverage>();

        public int RefreshIntervalSecs
        {
            get => _refreshIntervalSecs;
            set
            {
                // Clamped like in the constructor. A timer that already exists takes the new
                // period at once (10 becomes 10,000 ms), and the model gets the same clamped
                // value.
                _refreshIntervalSecs = Math.Max(1, value);
                if (ServerModel != null)
                    ServerModel.RefreshIntervalSecs = _refreshIntervalSecs;
                if (_timer != null)
                    _timer.Interval = _refreshIntervalSecs * 1000;
                OnPropertyChanged(nameof(RefreshIntervalSecs));
            }
        }

        /// <summary>
        /// The base class keeps the value and the model gets a copy when one exists. SetServerModel
        /// copies it too, but only when it is above 0.
        /// </summary>
        public override int QueryTimeoutSeconds
        {
            get => base.QueryTimeoutSeconds;
            set
            {
                base.QueryTimeoutSeconds = value;
                if (ServerModel != null)
                    ServerModel.QueryTimeoutSeconds = value;
            }
        }

        /// <summary>
        /// Unlike the query timeout, SetServerModel does not copy this value.
        /// SetupConnectionCheckTimer reads it only when it first builds its timer, so later changes
        /// don't alter the period of a timer that already exists.
        /// </summary>
        public override int RetryConnectionMinutes
        {
            get => base.RetryConnectionMinutes;
            set
            {
                base.RetryConnectionMinutes = value;
                if (ServerModel != null)
                    ServerModel.RetryConnectionMinutes = value;
            }
        }

        /// <summary>
        /// Written through only to a model that already exists; SetServerModel does not copy it.
        /// </summary>
        public override int BackgroundSamplingIntervalMinutes
        {
            get => base.BackgroundSamplingIntervalMinutes;
            set
            {
                base.BackgroundSamplingIntervalMinutes = value;
                if (ServerModel != null)
                    ServerModel.BackgroundSamplingIntervalMinutes = value;
            }
        }

        #endregion

        #region display

        /// <summary>
        /// Each display property goes through Set, so PropertyChanged fires only when the value
        /// really changes.
        /// </summary>
        public string ServerStatus
        {
            get => _serverStatus;
            set => Set(ref _serverStatus, value, nameof(ServerStatus));
        }

        public string TreeDisplayedStatus
        {
            get => _treeDisplayedStatus;
            set => Set(ref _treeDisplayedStatus, value, nameof(TreeDisplayedStatus));
        }

        public string BusyIndicatorContent
        {
            get => _busyIndicatorContent;
            set => Set(ref _busyIndicatorContent, value, nameof(BusyIndicatorContent));
        }

        public bool DisplayBusyIndicator
        {
            get => _displayBusyIndicator;
            set => Set(ref _displayBusyIndicator, value, nameof(DisplayBusyIndicator));
        }

        public bool ShowErrorPanel
        {
            get => _showErrorPanel;
            set => Set(ref _showErrorPanel, value, nameof(ShowErrorPanel));
        }

        public string AlertsCountStatus
        {
            get => _alertsCountStatus;
            set => Set(ref _alertsCountStatus, value, nameof(AlertsCountStatus));
        }

        public string RefreshMenuItemText
        {
            get => _refreshMenuItemText;
            set => Set(ref _refreshMenuItemText, value, nameof(RefreshMenuItemText));
        }

        public string StartStopMenuIconPath
        {
            get => _startStopMenuIconPath;
            set => Set(ref _startStopMenuIconPath, value, nameof(StartStopMenuIconPath));
        }

        public string ServerGroupName
        {
            get => _serverGroupName;
            set => Set(ref _serverGroupName, value, nameof(ServerGroupName));
        }

        public string ConnectingIconPath
        {
            get => _connectingIconPath;
            set => Set(ref _connectingIconPath, value, nameof(ConnectingIconPath));
        }

        /// <summary>
        /// Null when there is no model; otherwise the flag as the text "True" or "False".
        /// </summary>
        public string HasViewServerState => ServerModel?.HasViewServerState.ToString();
        public string AccessLevel => ServerModel?.AccessLevel;

        /// <summary>How many of the seven monitoring permissions the login holds.</summary>
        public int PermissionsOkCount
        {
            get
            {
                var m = ServerModel;
                if (m == null)
                    return 0;
                // Each true flag counts as one, so the result runs from 0 to 7. For example,
                // holding only view-server-state and read-error-log gives 2.
                return new[]
                {
                    m.HasViewServerState, m.HasViewAnyDatabase, m.HasViewAnyDefinition, m.HasAlterAnyEventSession,
                    m.HasReadErrorLog, m.HasAlterTrace, m.HasSysJobs
                }.Count(x => x);
            }
        }

        protected void Set<T>(ref T field, T value, string name)
        {
            // Uses the default comparer, so for strings this is a value comparison: setting the
            // same text again raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(name);
        }

        #endregion

        #region model

        protected abstract void CreateServerModel(string username, string password, string osUsername, string osPassword);

        protected abstract void CreateAlerter();

        /// <summary>Takes the model and its settings, and follows its events.</summary>
        protected void SetServerModel(SqlServer model)
        {
            // The model is stored even when it is null, which clears it. Only a non-null model
            // gets the settings and the event subscriptions.
            ServerModel = model;
            if (model == null)
                return;
            model.RefreshIntervalSecs = RefreshIntervalSecs;
            // A node timeout of 0 or less keeps whatever timeout the model already had.
            model.QueryTimeoutSeconds = QueryTimeoutSeconds > 0 ? QueryTimeoutSeconds : model.QueryTimeoutSeconds;
            model.DetectDeadlockDetails = DetectDeadlockDetails;
            // These two subscriptions are how the model's passes and connection failures reach
            // this node's handlers.
            model.DataRefreshed += ModelDataRefreshed;
            model.ConnectivityExceptionEmitted += ConnectivityException;
        }

        /// <summary>
        /// Logs the failure to the connectivity file, shows the disconnected state and raises the
        /// error panel. It does not stop either timer.
        /// </summary>
        protected void ConnectivityException(object sender, Exception exception)
        {
            LogConnectivityMessage(Name + ": " + exception.Message);
            ServerStatus = "Connection failed: " + exception.Message;
            TreeDisplayedStatus = "(Disconnected)";
            ShowErrorPanel = true;
            DisableIcon();
        }

        /// <summary>Writes a line to the server's connectivity log (Helper.ConnectivityLogFile).</summary>
        public void LogConnectivityMessage(string message)
        {
            _logger.Info(message);
            // The file name comes from the node's Name through MapServerNameToFileName, not from
            // UniqueLoggingName.
            Helper.WriteConnectivityLog(LocalAppDataFolder, Helper.MapServerNameToFileName(Name), message);
        }

        /// <summary>Runs after each model pass: error state and status first, then OnDataRefreshed.</summary>
        protected virtual void ModelDataRefreshed(object sender, EventArgs e)
        {
            // Reads ServerModel once into a local, so every check below sees the same model even
            // if the property is reassigned meanwhile.
            var model = ServerModel;
            if (model == null)
                return;
            DisplayBusyIndicator = false;
            ShowErrorPanel = !model.IsConnected;
            if (model.IsConnected)
            {
                // While connected, a non-empty model ErrorMessage replaces "Running..." so that a
                // partial failure stays visible. While disconnected, the SQL connection error is
                // shown, falling back to ErrorMessage only when that error is null, not when it is
                // empty.
                ServerStatus = string.IsNullOrEmpty(model.ErrorMessage) ? "Running..." : model.ErrorMessage;
                EnableIcon();
            }
            else
            {
                ServerStatus = model.SqlConnectionErrorMessage ?? model.ErrorMessage;
                DisableIcon();
            }

            // Raised after the status updates, so subscribers to DataRefreshed see the new state.
            OnDataRefreshed(e);
        }

        protected virtual void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        protected void OnQueryStatsRefreshed()
        {
            QueryStatsRefreshed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Adds the model's current values to the rolling averages.</summary>
        public void AddRACounterValues()
        {
            var m = ServerModel;
            if (m == null || RACountersDic == null)
                return;
            // Keys missing from RACountersDic are skipped without error. The dictionary is empty
            // when the licensed-only constructor was used.
            void Add(string key, double value)
            {
                if (RACountersDic.TryGetValue(key, out var ra))
                    ra.Add(value);
            }

            Add("TotalCpuMs", m.TotalCpuMs);
            Add("TotalReads", m.TotalReads);
            Add("TotalWrites", m.TotalWrites);
            Add("BufferRatio", m.BufferCacheHitRatio);
            Add("PlanRatio", m.PlanCacheHitRatio);
            Add("TransactionsSec", m.TransactionsSec);
            Add("SessionsTotal", m.AllProcessesCount);
            Add("SessionsActive", m.ActiveProcessesCount);
            Add("SessionsBlocking", m.BlockingProcessesCount);
            Add("SessionsBlocked", m.BlockedProcessesCount);
            Add("BufferLazyWrites", m.BufferLazyWritesSec);
            Add("BufferPageLookups", m.BufferPageLookupsSec);
            Add("BufferReadaheadPages", m.BufferReadaheadPagesSec);
            Add("PacketErrors", m.TotalPacketErrors);
            Add("PacketsReceived", m.TotalPacketsReceived);
            Add("PacketsSent", m.TotalPacketsSent);
            Add("IndexLookups", m.IndexLookupsSec);
            Add("IndexScans", m.IndexScansSec);
            Add("IndexSeeks", m.IndexSeeksSec);
            Add("IndexUpdates", m.IndexUpdatesSec);
            Add("BatchRequests", m.BatchRequestsSec);
            Add("ReCompilations", m.SQLReCompilationsSec);
            Add("Compilations", m.SQLCompilationsSec);
            Add("BulkCopyThroughput", m.BulkCopyThroughputSec);
            Add("BackupRestoreThroughput", m.BackupRestoreThroughputSec);
            Add("ShrinkDataMovementMBytes", m.ShrinkDataMovementMBytesSec);
            Add("DeadLocks", m.DeadLocksSec);
            Add("OsAvailableMb", m.OsAvailableMb);
            Add("PhysicalMemoryInUseMb", m.PhysicalMemoryInUseMb);
            // tempdb is matched without regard to case.
            var tempdb = m.ChildSqlDbs.FirstOrDefault(x => string.Equals(x.Name, "tempdb", StringComparison.OrdinalIgnoreCase));
            // The KB figures are divided by 1024 to give MB, so 51,200 KB becomes 50 MB. A missing
            // tempdb counts as 0.
            Add("TempDbLogTotal", (tempdb?.LogFilesSizeKb ?? 0) / 1024);
            Add("TempDbLogUsed", (tempdb?.LogFilesUsedSizeKb ?? 0) / 1024);
            // Buffer pages are 8 KB each, so pages × 8 / 1024 is MB: 131,072 pages is 1,048,576
            // KB, which is 1,024 MB.
            Add("BufferTotalMb", m.BufferTotalPages * 8 / 1024);
            Add("BufferPagePhysicalReadsSec", m.BufferPagePhysicalReadsSec);
            Add("BufferPagePhysicalWritesSec", m.BufferPagePhysicalWritesSec);
        }

        /// <summary>Raises the bound properties' change events from the model's current data.</summary>
        public virtual Task UpdateUIData()
        {
            // Raising a change for ServerModel itself makes bindings re-read every path below it.
            OnPropertyChanged(nameof(ServerModel));
            OnPropertyChanged(nameof(PermissionsOkCount));
            return Task.CompletedTask;
        }

        #endregion

        #region running

        /// <summary>Starts direct-mode collection: one pass now, then one every RefreshIntervalSecs.</summary>
        public override Task Connect()
        {
            // An unlicensed node, or one with no model, returns a completed task and starts no
            // timers.
            if (!IsLicensed || ServerModel == null)
                return Task.CompletedTask;
            // This must be cleared before the first pass, because RefreshOnce returns at once
            // while IsStoppedByUser is set.
            IsStoppedByUser = false;
            DisplayBusyIndicator = true;
            // The timer and its handler are built only once, so repeated Connect calls don't stack
            // Elapsed handlers. A later call just restarts the same timer.
            if (_timer == null)
            {
                _timer = new Timer(RefreshIntervalSecs * 1000) { AutoReset = true };
                // Elapsed is raised on a thread-pool thread, so passes run off the UI thread. A
                // tick that arrives mid-pass is dropped by the guard in RefreshOnce.
                _timer.Elapsed += async (s, e) => await RefreshOnce();
            }

            _timer.Start();
            SetupConnectionCheckTimer();
            // The returned task is the first pass, so awaiting Connect waits for one full
            // collection.
            return RefreshOnce();
        }

        private async Task RefreshOnce()
        {
            if (_isRefreshing || IsStoppedByUser || ServerModel == null)
                return;
            _isRefreshing = true;
            try
            {
                await ServerModel.RefreshSqlData();
            }
            finally
            {
                // The finally block clears the flag even when RefreshSqlData throws. Without it,
                // every later tick would be skipped.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// While disconnected, the refresh timer is paused and a check every RetryConnectionMinutes
        /// resumes it.
        /// </summary>
        protected virtual void SetupConnectionCheckTimer()
        {
            // Returns when a timer already exists, so that timer is neither rebuilt nor restarted
            // here.
            if (ConnectionCheckTimer != null)
                return;
            // A value of 0 or less falls back to 5 minutes. For example, 2 minutes gives 120,000
            // ms.
            var minutes = RetryConnectionMinutes > 0 ? RetryConnectionMinutes : 5;
            ConnectionCheckTimer = new Timer(minutes * 60000) { AutoReset = true };
            ConnectionCheckTimer.Elapsed += async (s, e) =>
            {
                // Retries only a model that reports itself disconnected and was not stopped by the
                // user. RefreshOnce still drops the retry if a pass is already running.
                if (ServerModel != null && !ServerModel.IsConnected && !IsStoppedByUser)
                {
                    LogConnectivityMessage("Retrying connection to " + Name);
                    await RefreshOnce();
                }
            };
            ConnectionCheckTimer.Start();
        }

        /// <summary>Stops collection until Connect is called again.</summary>
        public void StopRefreshing()
        {
            // The timers are stopped but kept, so Connect can start the refresh timer again
            // without rebuilding it.
            _timer?.Stop();
            ConnectionCheckTimer?.Stop();
        }

        /// <summary>Marks the user's interest, waking a server that samples in the background.</summary>
        public virtual void SetUserInterest()
        {
            IsInBackgroundSleepingMode = false;
        }

        /// <summary>An unlicensed server shows why it does not collect, and never starts.</summary>
        protected void SetUnlicensed()
        {
            // Connect returns at once while IsLicensed is false, so no timer is started after
            // this.
            IsLicensed = false;
            ServerStatus = "Not licensed";
            TreeDisplayedStatus = "(Not licensed)";
            DisplayBusyIndicator = false;
            DisableIcon();
        }

        public AlerterVM GetAlerterVm()
        {
            return AlerterVm;
        }

        public bool IsThisOrAnyChildSelected()
        {
            // Checks only direct children, not deeper descendants, and skips null entries.
            return IsSelected || Children.Any(c => c != null && c.IsSelected);
        }

        protected virtual void ClearChildren()
        {
            Children.Clear();
        }

        /// <summary>Runs a query for a custom alert and returns the first column of the first row as text.</summary>
        public async Task<string> ExecuteQuery(string sql, int timeoutSeconds)
        {
            // Opens its own connection with the model's connection string, separate from the
            // collection pass.
            using (var conn = new SqlConnection(ServerModel.ConnectionString))
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeoutSeconds })
            {
                await conn.OpenAsync();
                var result = await cmd.ExecuteScalarAsync();
                // A null or DBNull first cell, or an empty result set, returns null. Any other
                // value is returned through ToString.
                return result == null || result == DBNull.Value ? null : result.ToString();
            }
        }

        public override void Dispose()
        {
            // Stops the timer before the base class is disposed. A null _timer means a later
            // Connect would build a new one, and a null RACountersDic makes AddRACounterValues
            // return early.
            _timer?.Stop();
            base.Dispose();
            _timer = null;
            RACountersDic = null;
        }

        #endregion
    }
}
