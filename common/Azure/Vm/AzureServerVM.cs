/*
 * Represents one Azure SQL server in the tree and drives its periodic refresh. The constructor
 * reads settings from the server's XML element, builds an AzureServer model and a repeating timer
 * whose ticks call HandleDirectConnectionTick. A tick checks the licence, refreshes the model,
 * sets the error and running or paused texts, and reloads the database list when it is empty or at
 * least a minute old. Connect and UserRequestStartRefreshing start the timer and an immediate
 * tick; UserRequestStopRefreshing and Disconnect stop the timer and mark the model disconnected.
 * The model's DataRefreshed event is raised again from this node, and its connectivity errors put
 * the node in the paused look. DbMetaDataList holds one summary row per database name and is
 * guarded by a lock on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// Tree node of an Azure SQL logical server. In direct mode its timer refreshes the server
    /// model (ConnectionCheckTimerElapsed, HandleDirectConnectionTick) and keeps the database list
    /// current; each database node refreshes its own database. Start/stop follow the user's
    /// requests; an unlicensed server never refreshes.
    /// </summary>
    public class AzureServerVM : AbstractServerVm
    {
        /// <summary>
        /// Minimum minutes between two database-list reloads during ticks, compared against
        /// _lastChildDbsRefresh.
        /// </summary>
        private const int ChildDbsRefreshMinutes = 1;

        private string _userName;
        private string _alertsCountStatus;
        private string _serverGroupName;
        private string _errorMessage;
        private string _errorMessageShort;
        private bool _showErrorPanel;
        private string _refreshMenuItemText;
        private string _serverStatus;
        private string _treeDisplayedStatus;
        private string _startStopMenuIconPath;
        private bool _displayBusyIndicator;
        private string _refreshIntervalSecs;
        /// <summary>
        /// Set while a tick runs, so a timer event that fires before the previous tick ends returns
        /// at once instead of refreshing the model a second time.
        /// </summary>
        private bool _isTickBusy;
        /// <summary>
        /// MinValue makes the elapsed time huge, so the first connected tick always reloads the
        /// database list.
        /// </summary>
        private DateTime _lastChildDbsRefresh = DateTime.MinValue;

        public event EventHandler DataRefreshed;

        public AzureServerVM(bool lazyLoadChildren) : base(null, lazyLoadChildren)
        {
        }

        public AzureServerVM(string name, string username, string password, int interval, string localAppDataFolder,
            LogManager logManager, XElement serverConfigXml = null, bool isLicensed = false)
            : base(null, true)
        {
            Name = name;
            _userName = username;
            Interval = interval;
            RefreshIntervalSecs = interval.ToString();
            LocalAppDataFolder = localAppDataFolder;
            LogManager = logManager;
            ServerConfigXml = serverConfigXml;
            IsLicensed = isLicensed;
            // Defaults that ReadServerAttributes, called next, replaces when the XML carries valid
            // values.
            QueryTimeoutSeconds = 30;
            RetryConnectionMinutes = 5;
            // Runs before the model exists, so AzureServer is null and only this node's properties
            // change; CreateServerModel then passes the configured Interval and timeout on to the
            // new model.
            ReadServerAttributes();

            CreateServerModel(username, password);

            // Interval is in seconds and the timer wants milliseconds: 15 gives 15000 ms, while 0
            // or a negative value becomes 1000 ms because a zero timer interval is rejected. The
            // timer repeats but does not start until StartRefreshing.
            _timer = new Timer(Math.Max(interval, 1) * 1000) { AutoReset = true };
            _timer.Elapsed += (s, e) => ConnectionCheckTimerElapsed(s, e);
        }

        #region properties

        /// <summary>
        /// CreateServerModel stores the same instance in ServerModel and AzureServer;
        /// SetServerModel alone sets only AzureServer, which is the one ticks and loads use.
        /// </summary>
        public AzureServer ServerModel { get; set; }
        public AzureServer AzureServer { get; set; }
        public AzureServer AbstractServerModel => ServerModel;
        public LogManager LogManager { get; set; }
        public XElement ServerConfigXml { get; set; }
        public string LocalAppDataFolder { get; }
        public bool IsLicensed { get; protected set; }
        public int Interval { get; set; }
        public string UserName => _userName;

        /// <summary>True while the refresh timer runs (started, and not disconnected).</summary>
        public bool IsRefreshing => _timer != null && _timer.Enabled;

        public List<AzureDbMetaData> DbMetaDataList { get; } = new List<AzureDbMetaData>();

        public string RefreshIntervalSecs
        {
            get => _refreshIntervalSecs;
            set
            {
                if (_refreshIntervalSecs == value) return;
                _refreshIntervalSecs = value;
                OnPropertyChanged(nameof(RefreshIntervalSecs));
            }
        }

        public string AlertsCountStatus
        {
            get => _alertsCountStatus;
            set
            {
                if (_alertsCountStatus == value) return;
                _alertsCountStatus = value;
                OnPropertyChanged(nameof(AlertsCountStatus));
            }
        }

        public string ServerGroupName
        {
            get => _serverGroupName;
            set
            {
                if (_serverGroupName == value) return;
                _serverGroupName = value;
                OnPropertyChanged(nameof(ServerGroupName));
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (_errorMessage == value) return;
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public string ErrorMessageShort
        {
            get => _errorMessageShort;
            set
            {
                if (_errorMessageShort == value) return;
                _errorMessageShort = value;
                OnPropertyChanged(nameof(ErrorMessageShort));
            }
        }

        public bool ShowErrorPanel
        {
            get => _showErrorPanel;
            set
            {
                if (_showErrorPanel == value) return;
                _showErrorPanel = value;
                OnPropertyChanged(nameof(ShowErrorPanel));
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

        public string StartStopMenuIconPath
        {
            get => _startStopMenuIconPath;
            set
            {
                if (_startStopMenuIconPath == value) return;
                _startStopMenuIconPath = value;
                OnPropertyChanged(nameof(StartStopMenuIconPath));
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

        #endregion

        /// <summary>Creates the server model for these credentials and wires it to this node.</summary>
        protected virtual void CreateServerModel(string username, string password)
        {
            ServerModel = new AzureServer(Name, username, password, Interval);
            SetServerModel(ServerModel);
            // Removing before adding keeps the handler attached only once if this runs again for
            // the same model.
            AzureServer.DataRefreshed -= AzureServerDataRefreshed;
            AzureServer.DataRefreshed += AzureServerDataRefreshed;
        }

        protected void SetServerModel(AzureServer model)
        {
            AzureServer = model;
            model.RefreshIntervalSecs = Interval;
            model.QueryTimeoutSeconds = QueryTimeoutSeconds;
            // Same remove-then-add pattern, so one connectivity error calls ConnectivityException
            // only once.
            model.ConnectivityExceptionEmitted -= ConnectivityException;
            model.ConnectivityExceptionEmitted += ConnectivityException;
        }

        /// <summary>The server model lost its connection: show the error and pause the node.</summary>
        protected void ConnectivityException(object sender, Exception exception)
        {
            // Writes to a per-server log file whose name is derived from the server name.
            Helper.WriteConnectivityLog(LocalAppDataFolder, Helper.MapServerNameToFileName(Name), Name + ": " + exception.Message);
            ErrorMessage = exception.Message;
            // Keeps only the first line, trimmed: a message "Timeout\n details" shows as
            // "Timeout".
            ErrorMessageShort = exception.Message.Split('\n')[0].Trim();
            ShowErrorPanel = true;
            // Unlike Disconnect, this neither calls _timer.Stop nor marks the model disconnected.
            SetUiStopped();
        }

        /// <summary>Menu texts and the stopped or running look, before any refresh.</summary>
        protected virtual void SetupDesktopUi()
        {
            // Each text follows IsStoppedByUser, so a server saved as stopped opens showing Paused
            // and Start Refreshing.
            RefreshMenuItemText = IsStoppedByUser ? "Start Refreshing" : "Stop Refreshing";
            ServerStatus = IsStoppedByUser ? "Paused" : "Connecting...";
            TreeDisplayedStatus = IsStoppedByUser ? "(Paused)" : "";
            StartStopMenuIconPath = _enabledIconPath;
        }

        public void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        protected virtual void AzureServerDataRefreshed(object sender, EventArgs e)
        {
            // Copies the model's interval so the displayed value matches it; with no model the
            // text becomes null.
            RefreshIntervalSecs = AzureServer?.RefreshIntervalSecs.ToString();
            OnDataRefreshed(e);
        }

        protected virtual void ConnectionCheckTimerElapsed(object sender, ElapsedEventArgs e)
        {
            HandleDirectConnectionTick();
        }

        /// <summary>
        /// One direct-mode tick: checks the licence, refreshes the server model and, once a minute or
        /// while it has none, its database list. Overlapping ticks are skipped.
        /// </summary>
        protected void HandleDirectConnectionTick()
        {
            // Returns without touching the busy flag, so an in-progress tick keeps ownership of
            // it.
            if (_isTickBusy || IsStoppedByUser || AzureServer == null)
            {
                return;
            }
            _isTickBusy = true;
            try
            {
                // For an unlicensed server this stops the timer; the return below then skips the
                // refresh, and finally still clears the busy flag.
                AntiHack();
                if (!IsLicensed)
                {
                    return;
                }
                // Runs synchronously on the timer's thread; the busy flag keeps other ticks out
                // while it works.
                AzureServer.RefreshData();
                // On a failed refresh the model's own error text is shown and the node switches to
                // the paused look, skipping the list reload.
                if (!AzureServer.IsConnected)
                {
                    ErrorMessage = AzureServer.SqlConnectionErrorMessage;
                    SetUiStopped();
                    return;
                }
                // A successful refresh clears any earlier error and hides the panel.
                ErrorMessage = null;
                ShowErrorPanel = false;
                SetUiRunning();
                // With the last reload at 10:00:00, a tick at 10:00:40 (0.67 min) skips and one at
                // 10:01:05 (1.08 min) reloads; an empty list reloads on every tick. The timestamp
                // is set before loading, so a failing load still waits a minute unless the list is
                // empty.
                if (AzureServer.ChildAzureDbs.Count == 0 || (DateTime.Now - _lastChildDbsRefresh).TotalMinutes >= ChildDbsRefreshMinutes)
                {
                    _lastChildDbsRefresh = DateTime.Now;
                    // Blocks this tick until the list is read, keeping the busy flag set for the
                    // whole load.
                    LoadChildren().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so nothing escapes the timer's event
                // handler.
                _logger.Error(ex, "Azure server tick failed: " + Name);
            }
            finally
            {
                _isTickBusy = false;
            }
        }

        /// <summary>An unlicensed server is disconnected and marked so; the licence check stays in force.</summary>
        protected virtual void AntiHack()
        {
            if (!IsLicensed)
            {
                SetUnlicensed();
            }
        }

        protected void SetUnlicensed()
        {
            // Stopping the timer ends further ticks; the texts and disabled icon mark the node.
            _timer?.Stop();
            ServerStatus = "Unlicensed";
            TreeDisplayedStatus = "(Unlicensed)";
            RefreshMenuItemText = "Unlicensed";
            IconPath = _disabledIconPath;
        }

        /// <summary>Direct mode: starts refreshing the server and loads its databases.</summary>
        public override Task Connect()
        {
            // When unlicensed, StartRefreshing returns early and LoadChildren returns at once, so
            // nothing is read.
            StartRefreshing();
            return LoadChildren();
        }

        private void StartRefreshing()
        {
            if (!IsLicensed)
            {
                SetUnlicensed();
                return;
            }
            if (_timer != null)
            {
                // Reapplies Interval, which ReadServerAttributes may have changed since the
                // constructor.
                _timer.Interval = Math.Max(Interval, 1) * 1000;
                _timer.Start();
            }
            SetUiRunning();
            // Runs a first tick at once on a pool thread instead of waiting one interval; the busy
            // flag stops it overlapping a timer tick.
            Task.Run(() => HandleDirectConnectionTick());
        }

        public void UserRequestStartRefreshing()
        {
            // Must be cleared before starting, because a tick returns at once while
            // IsStoppedByUser is true.
            IsStoppedByUser = false;
            StartRefreshing();
        }

        public void UserRequestStopRefreshing()
        {
            // Set first so any tick fired after this returns at once.
            IsStoppedByUser = true;
            Disconnect();
        }

        /// <summary>Stops refreshing the server and its databases.</summary>
        public void Disconnect()
        {
            _timer?.Stop();
            if (AzureServer != null)
            {
                // Marks the model disconnected so its state matches the stopped timer.
                AzureServer.IsConnected = false;
            }
            SetUiStopped();
        }

        public override void SetUiRunning()
        {
            RefreshMenuItemText = "Stop Refreshing";
            ServerStatus = "Running...";
            TreeDisplayedStatus = "";
            base.SetUiRunning();
        }

        public override void SetUiStopped()
        {
            RefreshMenuItemText = "Start Refreshing";
            ServerStatus = "Paused";
            TreeDisplayedStatus = "(Paused)";
            base.SetUiStopped();
        }

        protected virtual void ClearChildren()
        {
            Children.Clear();
        }

        public override Task CallLoadChildren()
        {
            return LoadChildren();
        }

        /// <summary>Direct mode: reads the server's databases into the model.</summary>
        public virtual async Task LoadChildren()
        {
            if (!IsLicensed || AzureServer == null)
            {
                return;
            }
            await AzureServer.GetChildDbs();
            UpdatePropsFromXml();
        }

        /// <summary>Refreshes the database summary rows from the database nodes.</summary>
        public void UpdateCollections()
        {
            RefreshDbMetaData();
        }

        /// <summary>
        /// Copies Children before filtering so a change to the tree during enumeration does not
        /// break the loop; non-database nodes are skipped.
        /// </summary>
        private IEnumerable<AzureDbVM> ChildDbVms => Children.ToList().OfType<AzureDbVM>();

        /// <summary>Rebuilds DbMetaDataList from every database node; rows of dropped databases go.</summary>
        public void RefreshDbMetaData()
        {
            // One snapshot serves both the updates and the removal check, so both see the same
            // nodes.
            var dbVms = ChildDbVms.ToList();
            foreach (var dbVm in dbVms)
            {
                RefreshDbMeta(dbVm);
            }
            lock (DbMetaDataList)
            {
                // Removes rows whose name matches no node's database, e.g. nodes A and B with rows
                // A, B and C leave A and B. A node with no AzureDb matches no row.
                DbMetaDataList.RemoveAll(m => dbVms.All(vm => vm.AzureDb?.Name != m.Name));
            }
        }

        /// <summary>Updates (or adds) the summary row of one database from its model.</summary>
        public void RefreshDbMeta(AzureDbVM dbVm)
        {
            var db = dbVm?.AzureDb;
            if (db == null)
            {
                return;
            }
            // The lock keeps an add here from interleaving with RefreshDbMetaData's removal on
            // another thread.
            lock (DbMetaDataList)
            {
                // Rows are found by name, so a database has at most one row.
                var meta = DbMetaDataList.FirstOrDefault(x => x.Name == db.Name);
                if (meta == null)
                {
                    meta = new AzureDbMetaData { Name = db.Name };
                    DbMetaDataList.Add(meta);
                }
                meta.State = db.PropStateDesc;
                meta.ServiceTier = db.ServiceTier;
                meta.ServiceObjective = db.ServiceObjective;
                meta.ElasticPoolName = db.ElasticPoolName;
                meta.Sessions = db.AllSessionsCount;
                meta.SizeMb = db.StorageSize;
                meta.LogMb = db.LogFilesSizeMb;
                meta.LogUsedPc = db.PercentLogUsed;
                // Both are plain sums: 10 reads and 5 writes give an IOChange of 15; IndexChange
                // adds lookups, scans, seeks and updates the same way.
                meta.IOChange = db.FileReads + db.FileWrites;
                meta.IndexChange = db.IndexLookups + db.IndexScans + db.IndexSeeks + db.IndexUpdates;
            }
        }

        /// <summary>
        /// Applies the server's settings from the servers file, then each database node's own
        /// settings (refresh interval, stopped by user, maintenance windows).
        /// </summary>
        public void UpdatePropsFromXml()
        {
            // Server settings are read first, then each database node applies its own.
            ReadServerAttributes();
            foreach (var dbVm in ChildDbVms)
            {
                dbVm.SetPropertiesFromServerConfigXml();
            }
        }

        private void ReadServerAttributes()
        {
            if (ServerConfigXml == null)
            {
                return;
            }
            // A missing attribute casts to null and fails TryParse, so missing, non-numeric, zero
            // or negative values leave the interval unchanged. The running timer picks up a new
            // value on the next StartRefreshing.
            if (int.TryParse((string)ServerConfigXml.Attribute("RefreshInterval"), out var interval) && interval > 0)
            {
                Interval = interval;
                RefreshIntervalSecs = interval.ToString();
                if (AzureServer != null) AzureServer.RefreshIntervalSecs = interval;
            }
            if (int.TryParse((string)ServerConfigXml.Attribute("QueryTimeoutSeconds"), out var timeout) && timeout > 0)
            {
                QueryTimeoutSeconds = timeout;
                if (AzureServer != null) AzureServer.QueryTimeoutSeconds = timeout;
            }
            // Accepted as parsed, with no range check, so zero or a negative number is stored too.
            if (int.TryParse((string)ServerConfigXml.Attribute("RetryConnectionMinutes"), out var retry))
            {
                RetryConnectionMinutes = retry;
            }
            if (bool.TryParse((string)ServerConfigXml.Attribute("WriteToLog"), out var writeToLog))
            {
                WriteToLog = writeToLog;
            }
            if (int.TryParse((string)ServerConfigXml.Attribute("BackgroundSamplingIntervalMinutes"), out var sampling))
            {
                BackgroundSamplingIntervalMinutes = sampling;
            }
            // A stored true makes every tick return at once until the user starts refreshing
            // again.
            if (bool.TryParse((string)ServerConfigXml.Attribute("StoppedByUser"), out var stopped))
            {
                IsStoppedByUser = stopped;
            }
            // A missing or empty attribute keeps the current group name.
            var group = (string)ServerConfigXml.Attribute("ServerGroup");
            if (!string.IsNullOrEmpty(group))
            {
                ServerGroupName = group;
            }
        }
    }
}
