/*
 * Holds the tree node and dashboard state for one MySQL server. The constructor builds the server
 * model and seeds eleven dashboard series. It then creates the alerts node and builds the child
 * nodes only when licensed; unlicensed nodes are shown stopped. Connect either hooks the model to
 * the service's MySQL refresh event or starts the local Refresher. Each DataRefreshed event on the
 * node is handled by ServerVmDataRefreshed, which sets the status, may write the local log,
 * appends one point to every series and updates the connection averages. Disconnect and Dispose
 * undo the subscription or timer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using NLog;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Vm.MySql;
using quateRo.Model.MySql;

namespace quateRo.ViewModel.MySql
{
    /// <summary>
    /// MySQL server node of the tree (MariaDB derives from it). In direct mode it samples the server
    /// every interval itself; in service mode its model is filled from the service's snapshots. Each
    /// refresh adds a point to the dashboard series.
    /// </summary>
    public class MySqlServerVmDt : MySqlServerVm, IControllableServerObjectVm, IHistoryLogger
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Seed length passed to InitListRetro for each dashboard series, together with the current
        /// time, the interval and a value of 0.
        /// </summary>
        private const int DataPoints = 120;
        /// <summary>
        /// Rolling averages of all and of active session counts, fed once per successful refresh
        /// and read through AvgConnectionsAll and AvgConnectionsActive.
        /// </summary>
        private readonly RollingAverage _avgAll = new RollingAverage();
        private readonly RollingAverage _avgActive = new RollingAverage();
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

        public MySqlServerVmDt(string name, string username, string password, string osUsername, string osPassword,
            int interval, XElement serverConfigXml = null, bool isDirect = true, bool isLicensed = false) : base(name)
        {
            UserName = username;
            Interval = interval;
            ServerConfigXml = serverConfigXml;
            IsDirect = isDirect;
            IsLicensed = isLicensed;
            ServerGroupName = App.DefaultServerGroupName;
            // The model receives all the credentials; the node itself keeps only the user name.
            ServerModel = new MySqlServerDt(name, interval, username, password, osUsername, osPassword);
            // Subscribed here, before Connect can start refreshes, so the first sample reaches the
            // handler; Dispose removes it.
            DataRefreshed += ServerVmDataRefreshed;

            var now = DateTime.Now;
            // Every series is seeded the same way before the first real sample, so all eleven
            // start out aligned.
            foreach (var series in new[] { StatementsSec, SelectsSec, InsertsSec, UpdatesSec, DeletesSec, RowsReadSec,
                         BytesReceivedSec, BytesSentSec, BufferPoolReadsSec, SlowQueriesSec, CpuPc })
            {
                priteZaCommon.Helper.InitListRetro(series, DataPoints, now, interval, 0d);
            }

            // Because this virtual call runs from the constructor, an override runs before the
            // derived class's own constructor body.
            SetupDesktopUi();
            AlerterVm = new MySqlServerAlertsVmDt(this, serverConfigXml);
            // Unlicensed servers still get the alerts node, but no children, and they are shown as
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
        /// Virtual so that a derived server type reports its own kind; UniqueLoggingName and the
        /// servers-file writes below follow the override.
        /// </summary>
        public virtual InstanceType InstanceType => InstanceType.MySql;
        public string UniqueLoggingName => $"{Name} ({InstanceType})";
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

        public MySqlServerAlertsVmDt AlerterVm { get; }
        public MySqlDbSummaryVmDt DbSummaryVm { get; private set; }
        public MySqlServerActivityVmDt ActivityVm { get; private set; }
        public MySqlServerQueryAnalysisVmDt QueryAnalysisVm { get; private set; }

        // Dashboard series, one point per refresh.
        public List<KeyValuePair<DateTime, double>> StatementsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> SelectsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> InsertsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> UpdatesSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> DeletesSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> RowsReadSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> BytesReceivedSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> BytesSentSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> BufferPoolReadsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> SlowQueriesSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> CpuPc { get; } = new List<KeyValuePair<DateTime, double>>();
        public double AvgConnectionsAll => _avgAll.Avg;
        public double AvgConnectionsActive => _avgActive.Avg;

        protected virtual void SetupDesktopUi()
        {
            _enabledIconPath = "Images\\mysql.png";
            _disabledIconPath = "Images\\mysql_disconnected.png";
            _stoppedIconPath = "Images\\mysql_stopped.png";
            // Starts on the disconnected icon until a refresh reports the server's state.
            IconPath = _disabledIconPath;
        }

        public override Task CallLoadChildren()
        {
            // Cleared first, so a repeated call rebuilds the children instead of duplicating them;
            // the alerts node is reused rather than recreated.
            Children.Clear();
            DbSummaryVm = new MySqlDbSummaryVmDt(this);
            ActivityVm = new MySqlServerActivityVmDt(this, false);
            QueryAnalysisVm = new MySqlServerQueryAnalysisVmDt(this, false);
            Children.Add(DbSummaryVm);
            Children.Add(ActivityVm);
            Children.Add(QueryAnalysisVm);
            Children.Add(new MySqlInnoDbVmDt(this, false));
            Children.Add(new MySqlDeadlocksVmDt(this, false));
            Children.Add(new MySqlServerIoVmDt(this, false));
            Children.Add(new MySqlDrivesVmDt(this, false));
            Children.Add(new MySqlServerMemoryVmDt(this, false));
            Children.Add(new MySqlServerHealthCheckVmDt(this, false));
            Children.Add(AlerterVm);
            return Task.CompletedTask;
        }

        /// <summary>
        /// In service mode the service's snapshots fill the model; otherwise the server is sampled
        /// every interval from here.
        /// </summary>
        public override Task Connect()
        {
            // Cleared so that the refresh handler again shows the stopped look when a connection
            // fails.
            IsStoppedByUser = false;
            if (App.IsConnectedToPriteZaService)
            {
                // Removed before added, so repeated calls keep one subscription.
                App.PriteZaServerProxy.MySqlServerRefreshed -= ((MySqlServerDt)ServerModel).OnRefreshServiceData;
                App.PriteZaServerProxy.MySqlServerRefreshed += ((MySqlServerDt)ServerModel).OnRefreshServiceData;
            }
            else
            {
                // Direct mode: the local Refresher samples the server at this node's Interval.
                Refresher.Start(Interval);
            }

            // Stays on until the next refresh, successful or failed, reaches
            // ServerVmDataRefreshed.
            DisplayBusyIndicator = true;
            return Task.CompletedTask;
        }

        public void Disconnect()
        {
            // The refresh handler reads this flag: after a user stop, a connection error no longer
            // calls SetUiStopped there.
            IsStoppedByUser = true;
            // Stopped in both modes; in service mode the subscription is also removed, so
            // snapshots stop reaching the model.
            Refresher.Stop();
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.MySqlServerRefreshed -= ((MySqlServerDt)ServerModel).OnRefreshServiceData;
            }

            // Marked disconnected, so a refresh handled after this point takes the failure branch.
            ServerModel.IsConnected = false;
            DisplayBusyIndicator = false;
            SetUiStopped();
        }

        public void UserRequestStartRefreshing()
        {
            // Connect's task is not awaited because it completes synchronously; the choice is then
            // recorded as the StoppedByUser attribute in the servers file.
            Connect();
            Helper.WriteServersFileAttribute(Name, InstanceType.ToString(), "StoppedByUser", "false", true);
        }

        public void UserRequestStopRefreshing()
        {
            Helper.WriteServersFileAttribute(Name, InstanceType.ToString(), "StoppedByUser", "true", true);
            Disconnect();
        }

        public void HandleServiceStoppedByUser(string serverName)
        {
            // Only a notice carrying this server's name has an effect; notices for other servers
            // are ignored.
            if (serverName == Name) Disconnect();
        }

        public void HandleServiceStartedByUser(string serverName)
        {
            if (serverName == Name) Connect();
        }

        /// <summary>Applies a snapshot from the service, as at start-up.</summary>
        public void UpdateFromServerStatusResponse(MySqlServerStatusResponse status)
        {
            ((MySqlServerDt)ServerModel).OnRefreshServiceData(status);
        }

        public async Task SaveServerGroup(string groupName)
        {
            // Set before the await, so the node already shows the new group if
            // AddServerGroupInstance throws.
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
                    // app-data folder, with the server name mapped to a file name.
                    priteZaCommon.Helper.WriteConnectivityLog(App.LocalAppDataFolder, priteZaCommon.Helper.MapServerNameToFileName(Name), Name + ": " + ServerModel.SqlConnectionErrorMessage);
                    if (!IsStoppedByUser) SetUiStopped();
                    return;
                }

                SetUiRunning();
                // The local log is written only when the service is not connected; the write's
                // task is discarded, so the handler does not wait for it.
                if (!App.IsConnectedToPriteZaService && WriteToLog)
                    _ = _logManager.WriteMySqlServerLogDb(ServerModel, InstanceType);
                // The MySQL series take their values from the model's metrics and CPU from the
                // host OS metrics, and all eleven share one timestamp.
                var m = ServerModel.Metrics;
                var now = DateTime.Now;
                priteZaCommon.Helper.AddValueToList(StatementsSec, m.statements_sec, now);
                priteZaCommon.Helper.AddValueToList(SelectsSec, m.com_select, now);
                priteZaCommon.Helper.AddValueToList(InsertsSec, m.com_insert, now);
                priteZaCommon.Helper.AddValueToList(UpdatesSec, m.com_update, now);
                priteZaCommon.Helper.AddValueToList(DeletesSec, m.com_delete, now);
                priteZaCommon.Helper.AddValueToList(RowsReadSec, m.innodb_rows_read, now);
                priteZaCommon.Helper.AddValueToList(BytesReceivedSec, m.bytes_received, now);
                priteZaCommon.Helper.AddValueToList(BytesSentSec, m.bytes_sent, now);
                priteZaCommon.Helper.AddValueToList(BufferPoolReadsSec, m.buffer_pool_reads, now);
                priteZaCommon.Helper.AddValueToList(SlowQueriesSec, m.slow_queries, now);
                priteZaCommon.Helper.AddValueToList(CpuPc, ServerModel.HostOsMetrics.CpuPc, now);

                // The current session counts are added first and the averages recalculated after,
                // so each reading includes this refresh.
                _avgAll.Add(m.all_sessions);
                _avgActive.Add(m.active_sessions);
                _avgAll.Calculate();
                _avgActive.Calculate();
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
