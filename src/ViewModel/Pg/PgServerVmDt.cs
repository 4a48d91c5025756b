/*
 * Holds the tree node and dashboard state for one PostgreSQL server. The constructor builds the
 * server model, seeds eleven dashboard series and creates the alerts node, and it builds the child
 * nodes only when licensed. Connect either hooks the model to the service's Pg refresh event or
 * starts the local Refresher. Each DataRefreshed event is handled by ServerVmDataRefreshed, which
 * sets the status and may write the local log. It also appends one point to every series, updates
 * four session averages and adds a wait-type sample to a history capped at DataPoints entries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using NLog;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Pg;
using quateRo.Model.Pg;

namespace quateRo.ViewModel.Pg
{
    /// <summary>
    /// PostgreSQL server node of the tree. In direct mode it samples the server every interval
    /// itself; in service mode its model is filled from the service's snapshots. Each refresh adds a
    /// point to the dashboard series.
    /// </summary>
    public class PgServerVmDt : PgServerVm, IControllableServerObjectVm, IHistoryLogger
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used both as the seed length of every series and as the cap on WaitTypeHistory; for
        /// example, once the 121st wait sample is added, the oldest one is dropped and 120 remain.
        /// </summary>
        public const int DataPoints = 120;
        /// <summary>
        /// Four rolling averages (all, active, blocked and blocking sessions), each fed once per
        /// successful refresh and read through the AvgConnections properties.
        /// </summary>
        private readonly RollingAverage _avgAll = new RollingAverage();
        private readonly RollingAverage _avgActive = new RollingAverage();
        private readonly RollingAverage _avgBlocked = new RollingAverage();
        private readonly RollingAverage _avgBlocking = new RollingAverage();
        private string _serverStatus = "";
        /// <summary>
        /// Local history log writer, built from the app's log folder, the logtemplate.db template
        /// and the log size and plan-threshold settings; it is used only in direct mode when
        /// WriteToLog is set.
        /// </summary>
        private readonly priteZaCommon.LogManager _logManager = new priteZaCommon.LogManager(App.LogFolder,
            priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"), Properties.Settings.Default.TotalLogsMaxSizeMb,
            Properties.Settings.Default.IndividualLogMaxSizeMb, Properties.Settings.Default.LogExePlanThresholdSeconds, App.AITelemetry);
        private bool _displayBusyIndicator;

        public PgServerVmDt(string name, string username, string password, string osUsername, string osPassword,
            int interval, XElement serverConfigXml = null, bool isDirect = true, bool isLicensed = false) : base(name)
        {
            UserName = username;
            Interval = interval;
            ServerConfigXml = serverConfigXml;
            IsDirect = isDirect;
            IsLicensed = isLicensed;
            ServerGroupName = App.DefaultServerGroupName;
            // The model receives all the credentials; the node itself keeps only the user name.
            ServerModel = new PgServerDt(name, interval, username, password, osUsername, osPassword);
            // Subscribed before Connect can start any refreshes; Dispose removes it.
            DataRefreshed += ServerVmDataRefreshed;

            var now = DateTime.Now;
            // All eleven series are seeded through InitListRetro with DataPoints, the current
            // time, the interval and a value of 0, so they start out aligned.
            foreach (var series in new[] { ReadsSec, WritesSec, TransactionsSec, TuplesFetched, TuplesReturned, TempBytes,
                         BlocksEvicted, BlocksWritten, BlocksRead, BlocksHit, DeadlocksCol })
            {
                priteZaCommon.Helper.InitListRetro(series, DataPoints, now, interval, 0d);
            }

            // Because this virtual call runs from the constructor, an override runs before any
            // derived constructor body.
            SetupDesktopUi();
            AlerterVm = new PgServerAlertsVmDt(this, serverConfigXml);
            // Unlicensed servers still get the alerts node, but no children, and they are shown
            // stopped.
            if (!isLicensed)
            {
                SetUiStopped();
                return;
            }

            CallLoadChildren();
        }

        public string UserName { get; }
        public int Interval { get; }
        public XElement ServerConfigXml { get; }
        public bool IsDirect { get; }
        public bool IsLicensed { get; }
        public string ServerGroupName { get; set; }
        /// <summary>
        /// Fixed to Postgres; UniqueLoggingName and the servers-file writes use the same value, so
        /// a server named db1 logs as "db1 (Postgres)".
        /// </summary>
        public InstanceType InstanceType => InstanceType.Postgres;
        public string UniqueLoggingName => $"{Name} ({InstanceType.Postgres})";
        public bool IsInBackgroundSleepingMode { get; set; }

        public string ServerStatus
        {
            get => _serverStatus;
            set { _serverStatus = value; OnPropertyChanged(nameof(ServerStatus)); }
        }

        public bool DisplayBusyIndicator
        {
            get => _displayBusyIndicator;
            set { _displayBusyIndicator = value; OnPropertyChanged(nameof(DisplayBusyIndicator)); }
        }

        public PgServerAlertsVmDt AlerterVm { get; }
        public PgDbSummaryVmDt DbSummaryVm { get; private set; }
        public PgServerActivityVmDt ActivityVm { get; private set; }
        public PgServerQueryAnalysisVmDt QueryAnalVmDt { get; private set; }
        public PgServerLogVmDt LogVmDt { get; private set; }
        public PgServerDeadlocksVmDt DeadlocksVm { get; private set; }

        // Dashboard series, one point per refresh.
        public List<KeyValuePair<DateTime, double>> ReadsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> WritesSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> TransactionsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> TuplesFetched { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> TuplesReturned { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> TempBytes { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> BlocksEvicted { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> BlocksWritten { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> BlocksRead { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> BlocksHit { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> DeadlocksCol { get; } = new List<KeyValuePair<DateTime, double>>();
        /// <summary>
        /// Wait-type samples, one per successful refresh and capped at DataPoints; the writer locks
        /// the list itself, so a reader on another thread needs the same lock to see a consistent
        /// list.
        /// </summary>
        public List<WaitTypeGraphPoint> WaitTypeHistory { get; } = new List<WaitTypeGraphPoint>();
        public double AvgConnectionsAll => _avgAll.Avg;
        public double AvgConnectionsActive => _avgActive.Avg;
        public double AvgConnectionsBlocked => _avgBlocked.Avg;
        public double AvgConnectionsBlocking => _avgBlocking.Avg;

        protected virtual void SetupDesktopUi()
        {
            _enabledIconPath = "Images\\postgres.png";
            _disabledIconPath = "Images\\postgres_disconnected.png";
            _stoppedIconPath = "Images\\postgres_stopped.png";
            // Starts on the disconnected icon until a refresh reports the server's state.
            IconPath = _disabledIconPath;
        }

        public override Task CallLoadChildren()
        {
            // Cleared first, so a repeated call rebuilds the children instead of duplicating them;
            // the summary, activity, query-analysis, log and deadlocks nodes are also kept in
            // properties.
            Children.Clear();
            DbSummaryVm = new PgDbSummaryVmDt(this);
            ActivityVm = new PgServerActivityVmDt(this, false);
            QueryAnalVmDt = new PgServerQueryAnalysisVmDt(this, false);
            LogVmDt = new PgServerLogVmDt(this, false);
            DeadlocksVm = new PgServerDeadlocksVmDt(this, false);
            Children.Add(DbSummaryVm);
            Children.Add(ActivityVm);
            Children.Add(QueryAnalVmDt);
            Children.Add(new PgServerIoVmDt(this, false));
            Children.Add(new PgServerDrivesVmDt(this, false));
            Children.Add(LogVmDt);
            Children.Add(DeadlocksVm);
            Children.Add(new PgServerSettingsVmDt(this, false));
            Children.Add(new PgServerHealthCheckVmDt(this, false));
            Children.Add(AlerterVm);
            return Task.CompletedTask;
        }

        /// <summary>
        /// In service mode the service's snapshots fill the model; otherwise the server is sampled
        /// every interval from here.
        /// </summary>
        public override Task Connect()
        {
            // Cleared so that a connection failure in the refresh handler shows the stopped look
            // again.
            IsStoppedByUser = false;
            if (App.IsConnectedToPriteZaService)
            {
                // Removed before added, so repeated calls keep one subscription.
                App.PriteZaServerProxy.PgServerRefreshed -= ((PgServerDt)ServerModel).OnRefreshServiceData;
                App.PriteZaServerProxy.PgServerRefreshed += ((PgServerDt)ServerModel).OnRefreshServiceData;
            }
            else
            {
                // Direct mode: the local Refresher samples the server at this node's Interval.
                Refresher.Start(Interval);
            }

            // Stays on until the next refresh reaches ServerVmDataRefreshed.
            DisplayBusyIndicator = true;
            return Task.CompletedTask;
        }

        public void Disconnect()
        {
            // The refresh handler reads this flag and skips SetUiStopped on connection errors
            // after a user stop.
            IsStoppedByUser = true;
            // Stopped in both modes; in service mode the handler is also removed, so service
            // snapshots stop updating this model.
            Refresher.Stop();
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.PgServerRefreshed -= ((PgServerDt)ServerModel).OnRefreshServiceData;
            }

            // Marked disconnected, so any later refresh takes the failure branch in the handler.
            ServerModel.IsConnected = false;
            DisplayBusyIndicator = false;
            SetUiStopped();
        }

        public void UserRequestStartRefreshing()
        {
            // Connect's task is not awaited because it completes synchronously; the choice is then
            // recorded as the StoppedByUser attribute in the servers file.
            Connect();
            Helper.WriteServersFileAttribute(Name, InstanceType.Postgres.ToString(), "StoppedByUser", "false", true);
        }

        public void UserRequestStopRefreshing()
        {
            Helper.WriteServersFileAttribute(Name, InstanceType.Postgres.ToString(), "StoppedByUser", "true", true);
            Disconnect();
        }

        public void HandleServiceStoppedByUser(string serverName)
        {
            // Only a notice carrying this server's name has an effect.
            if (serverName == Name) Disconnect();
        }

        public void HandleServiceStartedByUser(string serverName)
        {
            if (serverName == Name) Connect();
        }

        /// <summary>Applies a snapshot from the service, as at start-up.</summary>
        public void UpdateFromServerStatusResponse(PgServerStatusResponse status)
        {
            ((PgServerDt)ServerModel).OnRefreshServiceData(status);
        }

        public async Task SaveServerGroup(string groupName)
        {
            // Set before the await, so the node keeps the new group name even if saving it throws.
            ServerGroupName = groupName;
            await App.TriggerManager.AddServerGroupInstance(new ServerGroupInstance { groupname = groupName, instancename = Name });
        }

        public AlerterVM GetAlerterVm()
        {
            return AlerterVm;
        }

        public TreeViewItemVM GetActivityVm()
        {
            return ActivityVm;
        }

        private void ServerVmDataRefreshed(object sender, EventArgs e)
        {
            try
            {
                // Every refresh, good or failed, ends the busy indicator that Connect turned on.
                DisplayBusyIndicator = false;
                // An empty status means connected; otherwise the model's connection error text is
                // shown.
                ServerStatus = ServerModel.IsConnected ? "" : ServerModel.SqlConnectionErrorMessage;
                if (!ServerModel.IsConnected)
                {
                    // Each failure is appended to a per-server connectivity log under the local
                    // app-data folder, with the name mapped to a file name.
                    priteZaCommon.Helper.WriteConnectivityLog(App.LocalAppDataFolder, priteZaCommon.Helper.MapServerNameToFileName(Name), Name + ": " + ServerModel.SqlConnectionErrorMessage);
                    if (!IsStoppedByUser) SetUiStopped();
                    return;
                }

                SetUiRunning();
                // The local log is written only in direct mode and only when WriteToLog is set.
                if (!App.IsConnectedToPriteZaService && WriteToLog)
                    _logManager.WritePgServerLogDb(ServerModel);
                // All eleven series get their point from the model's metrics, under one shared
                // timestamp.
                var m = ServerModel.Metrics;
                var now = DateTime.Now;
                priteZaCommon.Helper.AddValueToList(ReadsSec, m.ReadsSec, now);
                priteZaCommon.Helper.AddValueToList(WritesSec, m.WritesSec, now);
                priteZaCommon.Helper.AddValueToList(TransactionsSec, m.TransactionsSec, now);
                priteZaCommon.Helper.AddValueToList(TuplesFetched, m.TupFetchedSec, now);
                priteZaCommon.Helper.AddValueToList(TuplesReturned, m.TupReturnedSec, now);
                priteZaCommon.Helper.AddValueToList(TempBytes, m.TempBytes, now);
                priteZaCommon.Helper.AddValueToList(BlocksEvicted, m.BlocksEvicted, now);
                priteZaCommon.Helper.AddValueToList(BlocksWritten, m.BlocksWritten, now);
                priteZaCommon.Helper.AddValueToList(BlocksRead, m.BlksReadSec, now);
                priteZaCommon.Helper.AddValueToList(BlocksHit, m.BlksHitSec, now);
                priteZaCommon.Helper.AddValueToList(DeadlocksCol, m.DeadlocksSec, now);

                // The all-sessions figure counts the entries in the session master list, while the
                // active, blocked and blocking figures come from the metrics.
                _avgAll.Add(ServerModel.Sessions.SessionsMasterList.Count);
                _avgActive.Add(m.ActiveSessions);
                _avgBlocked.Add(m.BlockedSessions);
                _avgBlocking.Add(m.BlockingSessions);
                // All four averages are recalculated after their new values are added, so each
                // reading includes this refresh.
                foreach (var avg in new[] { _avgAll, _avgActive, _avgBlocked, _avgBlocking }) avg.Calculate();

                // W looks up the current count for a wait type and returns 0 for a type missing
                // from the map; with no Lock waits, for example, LockCount is 0.
                var waits = ServerModel.Waits.CurrentCountsByType;
                int W(string type) => waits.TryGetValue(type, out var n) ? n : 0;
                // The add and the trim happen under one lock, so a reader never sees the list
                // holding more than DataPoints entries.
                lock (WaitTypeHistory)
                {
                    WaitTypeHistory.Add(new WaitTypeGraphPoint(now)
                    {
                        ActivityCount = W("Activity"), LWLockCount = W("LWLock"), TimeoutCount = W("Timeout"),
                        ClientCount = W("Client"), ExtensionCount = W("Extension"), BufferPinCount = W("BufferPin"),
                        IOCount = W("IO"), IPCCount = W("IPC"), LockCount = W("Lock")
                    });
                    // The history is trimmed from the front, so it keeps the most recent
                    // DataPoints samples.
                    if (WaitTypeHistory.Count > DataPoints) WaitTypeHistory.RemoveAt(0);
                }

                OnPropertyChanged(nameof(AvgConnectionsAll));
            }
            catch (Exception ex)
            {
                // Errors in one refresh are logged here and not rethrown to whatever raised
                // DataRefreshed.
                logger.Error(ex);
            }
        }

        public override void Dispose()
        {
            // Disposes the timer before removing the handler and disposing the base.
            Refresher.Dispose();
            DataRefreshed -= ServerVmDataRefreshed;
            base.Dispose();
        }
    }
}
