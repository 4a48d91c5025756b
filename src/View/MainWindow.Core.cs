using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Infragistics.Controls.Charts;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Base;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.Azure.AzureDbActivity;
using quateRo.ViewModel.Azure.AzureDbQueries;
using quateRo.ViewModel.MariaDb;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;

namespace quateRo.View
{
    /// <summary>
    /// The main window's own state: its construction, the child views it creates on demand, and
    /// the dashboards that the explorer tree shows in the working area. A view is created with a
    /// null DataContext, so that it never inherits the window's EnvironmentVM in place of its own
    /// view model.
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static Point _mouseStartPoint;

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly BackgroundWorker _bwInitLogOpenUi = new BackgroundWorker();

        public EnvironmentVM EnvVm;
        public GlobalMetricsVM GlobalMetricsVm;
        public PriteZaServerStatus PriteZaServerStatus;
        public string WcfConnectionError = string.Empty;
        public DateTime ConnectedToWcfAt;
        public bool LoadHasSetUiElement;
        public int ServiceFaultRetrys;

        public event EventHandler WcfConnectionComplete;

        private bool dontConnectWcf;
        private bool _donePingHome;
        private bool _isBusyConnectingWcf;
        private bool _isBusyPopulatingTreeviewFromService;
        private bool _isGettingServiceOptions;
        private bool _isTryingReconnectWcf;
        private string _serviceIp;
        private string _serviceUserRole;
        private string _serviceUserEncodedPWord;
        private string _serverLogType;
        private string _serverLogContent;
        private ConnectService _connectServiceDialog;
        private ServiceStatus _serviceStatusWindow;
        private ServiceLogReader _logWindow;
        private MetricsHubPopup _metricsHubPopup;

        private List<SqlServerStatusResponse> currentServiceSqlServerStatuses;
        private List<AzureServerStatusResponse> currentServiceAzureServerStatuses;
        private List<PgServerStatusResponse> currentServicePgServerStatuses;
        private List<MySqlServerStatusResponse> currentServiceMySqlServerStatuses;
        private List<ServerLicenseState> _serviceServerLicenseStates;

        // Explorer node selection: which node started a long scan, and whether moving away is blocked.
        private TreeViewItemVM _currentTreeViewDataItem;
        private SqlDbIndexesVM _currentlySelectedIndexNode;
        private SqlDbQueriesVM _currentlySelectedDbQueryNode;
        private SqlQueriesVM _currentlySelectedQueryNode;
        private TablesVM _currentlySelectedTableNode;
        private bool _disableIndexNodeSelection;
        private bool _disableQueryNodeSelection;
        private bool _disableTableNodeSelection;

        // Performance history requested from a node or an alert, and the logged days of the local logs.
        public string PerfHistoryRequestedInstance;
        public InstanceType PerfHistoryRequestedInstanceType;
        public DateTime? PerfHistoryRequestedStart;
        public DateTime? PerfHistoryRequestedEnd;
        public DateTime? PerfHistoryRequestedAlertTime;
        public Alert PerfHistoryRequestedAlert;
        private List<HistoryInstanceDate> InstanceLoggedDaysList = new List<HistoryInstanceDate>();
        private List<string> _listLoggedInstances = new List<string>();
        private priteZaCommon.LogManager _logManager;
        private List<LogDbFileSql> _logs;
        private UserControl liveControlToHide;
        private string _selectedSqlHistoryTimeFrame;
        private int _selectedSqlHistoryTimeFrameIndex;

        #region child views, created on first use

        public Alerts.Alerts Alerts1;
        public Reports Reports1;
        public SqlServerDashboard SqlServerDashboard1;
        public Sql.NewServerWizard NewServerWizard1;
        public Sql.IndexMaintenanceDash IndexDash1;
        public AutoUpdateDialog AutoUpdateDialog1;
        public Sql.EstPlanPopoutWindow EstPlanPopoutWindow1;
        private Sql.Agent Agent1;
        private Sql.AlwaysOn AlwaysOn1;
        private AzureCosts AzureCosts1;
        private Azure.AzureDb AzureDb1;
        public Sql.AzureDbActivity AzureDbActivity1;
        private Sql.Deadlocks AzureDbDeadlocks1;
        private Sql.Indexes AzureDbIndexes1;
        private Azure.AzureDbLocks AzureDbLocks1;
        private Azure.AzureDbMemory AzureDbMemory1;
        private Sql.SqlDbQueries AzureDbQueries1;
        private Azure.AzureDbSummary AzureDbSummary1;
        private Sql.Tables AzureDbTables1;
        private Sql.Waits AzureDbWaits1;
        private Azure.AzureElasticPool AzureElasticPool1;
        private Azure.AzurePermissions AzurePermissions1;
        private Azure.AzureServer AzureServer1;
        private Sql.Deadlocks Deadlocks1;
        private Sql.DefaultTrace DefaultTrace1;
        private Sql.SqlServerDrives Drives1;
        private Sql.ErrorLog ErrorLog1;
        private Sql.SqlServerIO Files1;
        private Sql.IndexCompleteTasks IndexCompleteTasks1;
        private Sql.IndexSchedules IndexSchedules1;
        private Sql.IndexTasksLive IndexTasksLive1;
        private Sql.IndexTreeDetails IndexTreeDetails1;
        private Sql.LogicalDrive LogicalDrive1;
        private MetricsHub MetricsHub1;
        private HostDrives HostDrives1;
        private MySql.MySqlActivity MySqlActivity1;
        private MySql.MySqlDbSummary MySqlDbSummary1;
        private MySql.MySqlDeadlocks MySqlDeadlocks1;
        private MySql.MySqlInnoDb MySqlInnoDb1;
        private MySql.MySqlPermissions MySqlPermissions1;
        private MySql.MySqlQueries MySqlQueries1;
        public MySql.MySqlServerDashboard MySqlServer1;
        private MySql.MySqlServerIo MySqlServerIo1;
        private MySql.MySqlServerMemory MySqlServerMemory1;
        private PerfTuningDash PerfTuningDash1;
        private Sql.Permissions Permissions1;
        private Sql.PhysicalDrive PhysicalDrive1;
        private Pg.PgActivity PgActivity1;
        private Pg.PgDb PgDb1;
        private Pg.PgDbSummary PgDbSummary1;
        private Pg.PgDeadlocks PgDeadlocks1;
        private Pg.PgPermissions PgPermissions1;
        private Pg.PgQueries PgQueries1;
        public Pg.PgServerDashboard PgServer1;
        private Pg.PgServerIo PgServerIo1;
        private Pg.PgServerLog PgServerLog1;
        private Pg.PgServerSettings PgServerSettings1;
        private ServerGroupSummary ServerGroupSummary1;
        private Sql.SqlDb SqlDbDashboard1;
        private HealthChecks SqlDbHealthCheck1;
        private Sql.SqlDbLocks SqlDbLocks1;
        private Sql.SqlDbMemory SqlDbMemory1;
        private Sql.SqlDbQueryStore SqlDbQueryStore1;
        private Sql.SqlDbSummary SqlDbSummary1;
        private Sql.SqlLoginPermissions SqlLoginPermissions1;
        public Sql.SqlQueries SqlQueries1;
        public Sql.SqlServerActivity SqlServerActivity1;
        public Sql.SqlServerCpu SqlServerCpu1;
        private HealthChecks SqlServerHealthCheck1;
        private Sql.SqlServerIO SqlServerIO1;
        public Sql.SqlServerMemory SqlServerMemory1;
        private Sql.SqlServerProfiler SqlServerProfiler1;
        private Sql.Ssrs Ssrs1;
        private Sql.TranLog TranLog1;
        private Sql.Waits Waits1;

        public Settings.SettingsContainer SettingsContainer1;
        private Settings.DesktopApplication DesktopApp1;
        private Settings.DesktopEmail DesktopEmail1;
        private Settings.EmailUsers EmailUsers1;
        private Settings.PerfDataLogging PerfDataLogging1;
        private Settings.DefaultSqlOptions DefaultSqlOptions1;
        private Settings.SlackSettings SlackSettings1;
        private Settings.CloudProviders CloudProvidersSettings1;
        private Settings.ServerGroups ServerGroups1;
        private Settings.WebHookSettings WebHookSettings1;
        private Settings.PagerDutySettings PagerDutySettings1;
        private Settings.JiraSettings JiraSettings1;
        private Settings.WebProxySettings WebProxySettings1;
        private Settings.ServerSecuritySettings ServerSecuritySettings1;

        private Sql.Indexes _indexes1;
        private Sql.SqlDbQueries _sqlDbQueries1;
        private Sql.Tables _tables1;

        /// <summary>
        /// While a database's index scan runs, the explorer keeps that node selected.
        /// </summary>
        public Sql.Indexes Indexes1
        {
            get { return _indexes1; }
            set
            {
                _indexes1 = value;
                _indexes1.IndexScanStarted += HandleDisableIndexNodes;
                _indexes1.IndexScanComplete += HandleEnableIndexNodes;
            }
        }

        /// <summary>
        /// While a database's queries load, the explorer keeps that node selected.
        /// </summary>
        public Sql.SqlDbQueries SqlDbQueries1
        {
            get { return _sqlDbQueries1; }
            set
            {
                _sqlDbQueries1 = value;
                _sqlDbQueries1.QueryScanStarted += HandleDisableQueryNodes;
                _sqlDbQueries1.QueryScanComplete += HandleEnableQueryNodes;
            }
        }

        /// <summary>
        /// While a database's tables load, the explorer keeps that node selected.
        /// </summary>
        private Sql.Tables Tables1
        {
            get { return _tables1; }
            set
            {
                _tables1 = value;
                _tables1.QueryScanStarted += HandleDisableTableNodes;
                _tables1.QueryScanComplete += HandleEnableTableNodes;
            }
        }

        #endregion

        internal Enterprise Enterprise1;

        public MainWindow()
        {
            InitializeComponent();
            // The window's view models and the estate dashboard (which reads App.Mw's DataContext
            // in its constructor) reach the window through App.Mw.
            App.Mw = this;
            EnvVm = new EnvironmentVM();
            DataContext = EnvVm;
            Enterprise1 = new Enterprise(this);
            AddControlToMainWindow(Enterprise1);
            SqlServerDashboard1 = new SqlServerDashboard();
            AddControlToMainWindow(SqlServerDashboard1);
            GlobalMetricsVm = new GlobalMetricsVM();
            EnvVm.EntVm.DataRefreshed += HandleEnterpriseRefresh;

            // SourceInitialized restores what is saved here.
            Closing += (s, e) =>
            {
                Properties.Settings.Default.MainWindowPlacement = WindowPlacement.GetPlacement(this);
                Properties.Settings.Default.Save();
            };

            _bwInitLogOpenUi.DoWork += bwInitLogOpenUi_DoWork;
            _bwInitLogOpenUi.RunWorkerCompleted += bwInitLogOpenUi_RunWorkerCompleted;
            _bwPopulateLogDaysList.DoWork += bwPopulateLogDaysList_DoWork;
            _bwPopulateLogDaysList.RunWorkerCompleted += bwPopulateLogDaysList_RunWorkerCompleted;

            // Started once connected to the service; the live servers are shown once, on the UI thread.
            _wcfConnectionCheckTimer.AutoReset = false;
            _wcfConnectionCheckTimer.Elapsed += (s, e) => Dispatcher.BeginInvoke(new Action(() => HandleMinidbaServiceConnectivity(s, e)));
        }

        /// <summary>
        /// True once the window is loaded; views ask before they load history.
        /// </summary>
        public bool HasLoaded => IsLoaded;

        public string SelectedSqlHistoryTimeFrame
        {
            get { return _selectedSqlHistoryTimeFrame; }
            set
            {
                _selectedSqlHistoryTimeFrame = value;
                OnPropertyChanged(nameof(SelectedSqlHistoryTimeFrame));
            }
        }

        public int SelectedSqlHistoryTimeFrameIndex
        {
            get { return _selectedSqlHistoryTimeFrameIndex; }
            set
            {
                _selectedSqlHistoryTimeFrameIndex = value;
                OnPropertyChanged(nameof(SelectedSqlHistoryTimeFrameIndex));
            }
        }

        /// <summary>
        /// Direct mode: adds every server of the local servers file to the tree by its Type, then
        /// connects them.
        /// </summary>
        private void PopulateTreeViewFromLocalXml()
        {
            foreach (XElement server in App.ServersXMLFile.Elements("Server"))
            {
                var type = (string)server.Attribute("Type");
                if (type == InstanceType.SqlServer.ToString() || type == "sql")
                {
                    AddSqlServer(server);
                }
                else if (type == InstanceType.AzureSqlServer.ToString() || type == "azure")
                {
                    AddAzureServer(server);
                }
                else if (type == InstanceType.Postgres.ToString())
                {
                    AddPgServer(server);
                }
                else if (type == InstanceType.MySql.ToString())
                {
                    AddMySqlServer(server);
                }
                else if (type == InstanceType.MariaDb.ToString())
                {
                    AddMariaDbServer(server);
                }
                else if (type == InstanceType.Oracle.ToString())
                {
                    AddOracleServer(server);
                }
            }

            ConnectTreeViewServers();
        }

        /// <summary>
        /// In direct mode the Lite edition monitors up to the concurrent connection limit; every
        /// other edition, and the service, license each server.
        /// </summary>
        private bool IsLicenseValidForNewServer()
        {
            return App.EngineVersion != App.EngineVersionEnum.Lite || App.CurrentConnections < App.ConcurrentConnectionsLimit;
        }

        /// <summary>
        /// What the edition gates without the service (alerts, history, reports, tuning) is reached
        /// through commands: after a connection change they re-read whether they can run.
        /// </summary>
        private void UpdateNonLiteEditionUi()
        {
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        private void SlackSettings_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            ShowSlackSettings();
        }

        private void WebHookSettings_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            ShowWebHookSettings();
        }

        /// <summary>
        /// Leaves the service, if connected, and offers to connect to one again.
        /// </summary>
        private async void DisAndConnectService_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (App.IsConnectedToPriteZaService)
            {
                await DisconnectWcfProxy();
                App.SetDisconnectedFromPritezaServer(null);
            }
            ShowConnectToPriteZaService();
        }

        private void ShowStartupTipsBox()
        {
            FirstFlyout.IsOpen = true;
        }

        private object GetFirstTreeviewSelectedItem()
        {
            return TreeViewDbExplorer.SelectedItems.Count > 0 ? TreeViewDbExplorer.SelectedItems[0] : null;
        }

        /// <summary>
        /// Hides every view in the working area's dashboard column, then shows the given one.
        /// </summary>
        public void HideDashboards(UIElement show = null)
        {
            foreach (UIElement child in gridWorkingArea.Children)
            {
                if (Grid.GetColumn(child) == 2 && child != show)
                {
                    child.Visibility = Visibility.Hidden;
                }
            }

            if (show != null)
            {
                show.Visibility = Visibility.Visible;
            }
        }

        public void ShowEnterpriseDashboard()
        {
            HideDashboards(Enterprise1);
        }

        public void ShowEnterpriseAlerts()
        {
            SetLiveControlToHide();
            ShowEnterpriseDashboard();
            Enterprise1.TabCurrent.IsSelected = true;
        }

        public async Task ViewConnectivityLog()
        {
            await LauncConnectivityLog_OnClick(this, null);
        }

        private void AddHistoryUi()
        {
            if (!(SqlServerHistory1.DataContext is ServerHistoryVM))
            {
                SqlServerHistory1.DataContext = new ServerHistoryVM();
            }
        }

        private void HistoryShortcutSelected()
        {
            var shortcut = (HistoryShortcutVM)GetFirstTreeviewSelectedItem();
            ShowLastHour(shortcut.SqlServerVM, HistoryTab.Server);
        }

        #region SQL Server nodes

        /// <summary>
        /// The host's drive and processor counters are connected once a page asks for them, here and,
        /// when connected, on the service.
        /// </summary>
        private static void AskForHostCounters(priteZaCommon.Model.Sql.SqlServer server)
        {
            server.IncludeDriveCounters = true;
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.Service.SetFlagIncludeDriveCounters(server.Name, true);
            }
        }

        public async void ShowCpu()
        {
            App.AddFeatureUse("Cpu");
            var vm = (SqlServerCpuVM)GetFirstTreeviewSelectedItem();
            if (SqlServerCpu1 == null)
            {
                SqlServerCpu1 = new Sql.SqlServerCpu { DataContext = null };
                AddControlToMainWindow(SqlServerCpu1);
            }

            // The Cores chart comes from the host's processor counters.
            AskForHostCounters(vm.SqlServerVM.ServerModel);

            if (SqlServerCpu1.DataContext != vm)
            {
                SqlServerCpu1.DataContext = vm;
                if (vm.SqlServerVM.ServerModel != null)
                {
                    vm.SqlServerVM.ServerModel.DataRefreshed += SqlServerCpu1.HandleSqlServerRefresh;
                }
            }

            HideDashboards(SqlServerCpu1);
            SqlServerCpu1.SetExecuteProcessesRefresh();
            SqlServerCpu1.RefreshWmi();
            SqlServerCpu1.LoadUi();
            await SqlServerCpu1.UpdateYAxis();
        }

        public void ShowServerMemory()
        {
            App.AddFeatureUse("ServerMemory");
            var vm = (SqlServerMemoryVM)GetFirstTreeviewSelectedItem();
            if (SqlServerMemory1 == null)
            {
                SqlServerMemory1 = new Sql.SqlServerMemory { DataContext = null };
                AddControlToMainWindow(SqlServerMemory1);
            }

            if (SqlServerMemory1.DataContext != vm)
            {
                SqlServerMemory1.DataContext = vm;
                if (vm.SqlServerVM.ServerModel != null)
                {
                    vm.SqlServerVM.ServerModel.DataRefreshed += SqlServerMemory1.HandleSqlServerRefresh;
                }
                SqlServerMemory1.RefreshBuffers();
            }

            HideDashboards(SqlServerMemory1);
            SqlServerMemory1.SetYAxis(true);
            SqlServerMemory1.LoadUi();
        }

        public async Task ShowServerIo()
        {
            App.AddFeatureUse("ServerIo");
            var vm = (SqlServerIOVM)GetFirstTreeviewSelectedItem();
            if (SqlServerIO1 == null)
            {
                SqlServerIO1 = new Sql.SqlServerIO { DataContext = null };
                AddControlToMainWindow(SqlServerIO1);
            }

            // The drive nodes under this page come from the host's drive counters.
            AskForHostCounters(vm.SqlServerVM.ServerModel);

            if (SqlServerIO1.DataContext != vm)
            {
                SqlServerIO1.DataContext = vm;
                if (vm.SqlServerVM.ServerModel != null)
                {
                    vm.SqlServerVM.ServerModel.DataRefreshed += SqlServerIO1.HandleSqlServerRefresh;
                }
            }

            HideDashboards(SqlServerIO1);
            await SqlServerIO1.BindControls();
            SqlServerIO1.LoadUi();
        }

        /// <summary>
        /// Shows a drive node of a server's I/O page, redrawn on each refresh of that server.
        /// </summary>
        private void ShowDrive(TreeViewItemVM vm)
        {
            App.AddFeatureUse("ServerDrive");
            var model = EnvVm.ServerVmsMasterList.OfType<SqlServerVMDt>().First(s => s.SqlIoVm?.Children.Contains(vm) == true).ServerModel;
            if (vm is SqlServerLogicalDriveVM)
            {
                if (LogicalDrive1 == null)
                {
                    LogicalDrive1 = new Sql.LogicalDrive();
                    AddControlToMainWindow(LogicalDrive1);
                }

                model.DataRefreshed -= LogicalDrive1.HandleSqlServerRefresh;
                model.DataRefreshed += LogicalDrive1.HandleSqlServerRefresh;
                LogicalDrive1.DataContext = vm;
                HideDashboards(LogicalDrive1);
                return;
            }

            if (PhysicalDrive1 == null)
            {
                PhysicalDrive1 = new Sql.PhysicalDrive();
                AddControlToMainWindow(PhysicalDrive1);
            }

            model.DataRefreshed -= PhysicalDrive1.HandleSqlServerRefresh;
            model.DataRefreshed += PhysicalDrive1.HandleSqlServerRefresh;
            PhysicalDrive1.DataContext = vm;
            HideDashboards(PhysicalDrive1);
        }

        private async Task ShowServerDrives()
        {
            App.AddFeatureUse("ServerDrives");
            var vm = (DrivesVM)GetFirstTreeviewSelectedItem();
            if (Drives1 == null)
            {
                Drives1 = new Sql.SqlServerDrives { DataContext = null };
                AddControlToMainWindow(Drives1);
            }

            // Direct mode reads the host's drive counters only once they are asked for.
            AskForHostCounters(vm.SqlServerVM.ServerModel);

            if (Drives1.DataContext != vm)
            {
                Drives1.DataContext = vm;
                if (vm.SqlServerVM.ServerModel != null)
                {
                    vm.SqlServerVM.ServerModel.DataRefreshed += Drives1.HandleSqlServerRefresh;
                }
            }

            HideDashboards(Drives1);
            await Drives1.BindControls();
            Drives1.SelectFirstGridRow();
            Drives1.LoadUi();
        }

        /// <summary>
        /// Shows the given server's activity, or that of the selected activity node.
        /// </summary>
        public async Task ShowSqlActivity(TreeViewItemVM activityVm = null)
        {
            App.AddFeatureUse("SqlActivity");
            var vm = (SqlServerActivityVM)(activityVm ?? GetFirstTreeviewSelectedItem());
            if (SqlServerActivity1 == null)
            {
                SqlServerActivity1 = new Sql.SqlServerActivity { DataContext = null };
                AddControlToMainWindow(SqlServerActivity1);
            }

            if (SqlServerActivity1.DataContext != vm)
            {
                if (SqlServerActivity1.DataContext != null && !(SqlServerActivity1.DataContext is EnterpriseVm))
                {
                    UnbindActivityEvents();
                }

                SqlServerActivity1.DataContext = vm;
                SqlServerActivity1.SetVmRefreshMode();
                if (vm.SqlServer != null)
                {
                    vm.SqlServer.DataRefreshed += SqlServerActivity1.HandleServerRefresh;
                }
            }

            HideDashboards(SqlServerActivity1);
            SqlServerActivity1.LoadUi();
            await SqlServerActivity1.RefreshManualIfRequired();
        }

        public async Task ShowDeadlocks()
        {
            App.AddFeatureUse("Deadlocks");
            var vm = (SqlServerDeadlocksVM)GetFirstTreeviewSelectedItem();
            if (Deadlocks1 == null)
            {
                Deadlocks1 = new Sql.Deadlocks { DataContext = null };
                AddControlToMainWindow(Deadlocks1);
            }

            if (Deadlocks1.DataContext != vm)
            {
                Deadlocks1.DataContext = vm;
                if (vm.SqlServer != null)
                {
                    vm.SqlServer.DataRefreshed += Deadlocks1.HandleSqlServerRefresh;
                }
            }

            HideDashboards(Deadlocks1);
            if (!vm.HasRefreshed)
            {
                await Deadlocks1.RefreshDeadlocks();
            }
            else
            {
                Deadlocks1.SetDefaultSelectedDeadlock();
            }
        }

        /// <summary>
        /// Shows a database's dashboard, and records the database as clicked so that its server
        /// refreshes it first.
        /// </summary>
        public void BindSqlDbVmToDashboard(SqlDbVM sqlDbVm)
        {
            if (SqlDbDashboard1 == null)
            {
                SqlDbDashboard1 = new Sql.SqlDb { DataContext = null };
                AddControlToMainWindow(SqlDbDashboard1);
            }

            App.UserClickedDatabases.Add(new UserClickedDatabase(DateTime.Now, sqlDbVm.SqlDb.ParentSqlServer.DisplayName, sqlDbVm.SqlDb.Name));
            if (SqlDbDashboard1.DataContext != sqlDbVm)
            {
                if (SqlDbDashboard1.DataContext is SqlDbVM currentVm)
                {
                    currentVm.SqlDb.DataRefreshed -= SqlDbDashboard1.HandleDbRefresh;
                    currentVm.CurrentlyDatabound = false;
                }

                sqlDbVm.CurrentlyDatabound = true;
                sqlDbVm.UpdateUIData();
                sqlDbVm.SqlDb.DataRefreshed += SqlDbDashboard1.HandleDbRefresh;
                SqlDbDashboard1.DataContext = sqlDbVm;
                SqlDbDashboard1.SetServiceDbMetricsFlag();
            }

            HideDashboards(SqlDbDashboard1);
            SqlDbDashboard1.UpdateGraphs(true);
        }

        /// <summary>
        /// Releases the dashboard's column charts before it is bound to another instance.
        /// </summary>
        private void UnbindBarCharts()
        {
            foreach (var series in UIHelper.FindVisualChildren<ColumnSeries>(SqlServerDashboard1))
            {
                series.ItemsSource = null;
            }
        }

        /// <summary>
        /// The instance's query statistics arrived: the dashboard redraws its charts with them.
        /// </summary>
        private async void OtherVm_SqlQueryStatsRefreshed(object sender, EventArgs e)
        {
            await Dispatcher.InvokeAsync(async () =>
            {
                if (SqlServerDashboard1 != null && SqlServerDashboard1.IsVisible)
                {
                    await SqlServerDashboard1.BindControls();
                }
            });
        }

        #endregion

        #region Azure SQL database nodes

        /// <summary>
        /// Shows the given Azure database's activity, or that of the selected activity node.
        /// </summary>
        public void ShowAzureDbActivity(TreeViewItemVM activityVm = null)
        {
            App.AddFeatureUse("AzureDbActivity");
            var vm = (AzureDbActivityDesktopBaseVM)(activityVm ?? GetFirstTreeviewSelectedItem());
            if (AzureDbActivity1 == null)
            {
                AzureDbActivity1 = new Sql.AzureDbActivity { DataContext = null };
                AddControlToMainWindow(AzureDbActivity1);
            }

            if (AzureDbActivity1.DataContext != vm)
            {
                if (AzureDbActivity1.DataContext is AzureDbActivityDesktopBaseVM oldVm)
                {
                    oldVm.AzureDb.DataRefreshed -= AzureDbActivity1.HandleServerRefresh;
                }

                AzureDbActivity1.DataContext = vm;
                AzureDbActivity1.SetVmRefreshMode();
                vm.AzureDb.DataRefreshed += AzureDbActivity1.HandleServerRefresh;
            }

            HideDashboards(AzureDbActivity1);
            AzureDbActivity1.LoadUi();
            AzureDbActivity1.RefreshManualIfRequired();
        }

        public void ShowAzureDbMemory(AzureDbMemoryDesktopVM vm)
        {
            App.AddFeatureUse("AzureDbMemoryVM");
            if (AzureDbMemory1 == null)
            {
                AzureDbMemory1 = new Azure.AzureDbMemory { DataContext = null };
                AddControlToMainWindow(AzureDbMemory1);
            }

            if (AzureDbMemory1.DataContext != vm)
            {
                AzureDbMemory1.SetDataContext(vm);
            }

            vm.DisplayAverages = App.ShowHourBaseline;
            HideDashboards(AzureDbMemory1);
            AzureDbMemory1.SetYAxis(false);
            AzureDbMemory1.LoadUi();
        }

        private void ShowAzureDbQueries()
        {
            App.AddFeatureUse("AzureDbQueries");
            var vm = (AzureDbQueriesDesktopBaseVM)GetFirstTreeviewSelectedItem();
            if (AzureDbQueries1 == null)
            {
                AzureDbQueries1 = new Sql.SqlDbQueries { DataContext = null };
                AddControlToMainWindow(AzureDbQueries1);
            }

            AzureDbQueries1.DataContext = vm;
            AzureDbQueries1.DataGridSlowest.ItemsSource = vm.ListSlowQueries;
            AzureDbQueries1.DataGridRecent.ItemsSource = vm.ListRecentQueries;
            AzureDbQueries1.DataGridExpensiveCpu.ItemsSource = vm.ListCpuQueries;
            AzureDbQueries1.DataGridExpensiveReads.ItemsSource = vm.ListReadsQueries;
            HideDashboards(AzureDbQueries1);
            AzureDbQueries1.Refresh(false);
            AzureDbQueries1.LoadUi();
        }

        private void ShowAzureDbTables()
        {
            App.AddFeatureUse("AzureDbTables");
            var vm = (AzureDbTablesDesktopBaseVM)GetFirstTreeviewSelectedItem();
            if (AzureDbTables1 == null)
            {
                AzureDbTables1 = new Sql.Tables { DataContext = null };
                AddControlToMainWindow(AzureDbTables1);
            }

            if (AzureDbTables1.DataContext != vm)
            {
                AzureDbTables1.DataContext = vm;
                AzureDbTables1.Refresh();
            }

            HideDashboards(AzureDbTables1);
            AzureDbTables1.LoadUi();
            AzureDbTables1.RadioButtonTablesGrid.IsChecked = true;
            AzureDbTables1.RadioButtonTablesChart.IsChecked = false;
        }

        private async void ShowAzureDbLocks()
        {
            App.AddFeatureUse("AzureDbLocks");
            var vm = (AzureDbLocksDesktopBaseVM)GetFirstTreeviewSelectedItem();
            if (AzureDbLocks1 == null)
            {
                AzureDbLocks1 = new Azure.AzureDbLocks { DataContext = null };
                AddControlToMainWindow(AzureDbLocks1);
            }

            AzureDbLocks1.DataContext = vm;
            HideDashboards(AzureDbLocks1);
            AzureDbLocks1.LoadUi();
            await AzureDbLocks1.Refresh();
        }

        #endregion

        #region MySQL, MariaDB and PostgreSQL nodes

        public void BindMySqlServerVmToDashboard(MySqlServerVmDt vm)
        {
            App.AddFeatureUse("MySqlServerDash");
            if (MySqlServer1 == null)
            {
                MySqlServer1 = new MySql.MySqlServerDashboard { DataContext = null };
                AddControlToMainWindow(MySqlServer1);
            }

            MySqlServer1.DataContext = vm;
            HideDashboards(MySqlServer1);
        }

        private void BindMariaDbServerVmToDashboard(MariaDbServerVmDt vm)
        {
            BindMySqlServerVmToDashboard(vm);
        }

        private async void BindMySqlServerIoVmToDashboard(MySqlServerIoVmDt vm)
        {
            App.AddFeatureUse("MySqlServerIo");
            if (MySqlServerIo1 == null)
            {
                MySqlServerIo1 = new MySql.MySqlServerIo { DataContext = null };
                AddControlToMainWindow(MySqlServerIo1);
            }

            MySqlServerIo1.DataContext = vm;
            HideDashboards(MySqlServerIo1);
            await MySqlServerIo1.Refresh();
        }

        private void BindMySqlServerMemoryVmToDashboard(MySqlServerMemoryVmDt vm)
        {
            App.AddFeatureUse("MySqlServerMemory");
            if (MySqlServerMemory1 == null)
            {
                MySqlServerMemory1 = new MySql.MySqlServerMemory { DataContext = null };
                AddControlToMainWindow(MySqlServerMemory1);
            }

            MySqlServerMemory1.DataContext = vm;
            HideDashboards(MySqlServerMemory1);
        }

        private async void BindMySqlActivityToDashboard(MySqlServerActivityVmDt vm)
        {
            App.AddFeatureUse("MySqlActivity");
            if (MySqlActivity1 == null)
            {
                MySqlActivity1 = new MySql.MySqlActivity { DataContext = null };
                AddControlToMainWindow(MySqlActivity1);
            }

            MySqlActivity1.DataContext = vm;
            HideDashboards(MySqlActivity1);
            await vm.RefreshSessionsAsync();
        }

        public void BindPgServerVmToDashboard(PgServerVmDt vm)
        {
            App.AddFeatureUse("PgServerDash");
            if (PgServer1 == null)
            {
                PgServer1 = new Pg.PgServerDashboard { DataContext = null };
                AddControlToMainWindow(PgServer1);
            }

            PgServer1.DataContext = vm;
            HideDashboards(PgServer1);
        }

        private async void BindPgServerIoVmToDashboard(PgServerIoVmDt vm)
        {
            App.AddFeatureUse("PgServerIo");
            if (PgServerIo1 == null)
            {
                PgServerIo1 = new Pg.PgServerIo { DataContext = null };
                AddControlToMainWindow(PgServerIo1);
            }

            PgServerIo1.DataContext = vm;
            HideDashboards(PgServerIo1);
            await PgServerIo1.Refresh();
        }

        private async void BindPgActivityToDashboard(PgServerActivityVmDt vm)
        {
            App.AddFeatureUse("PgActivity");
            if (PgActivity1 == null)
            {
                PgActivity1 = new Pg.PgActivity { DataContext = null };
                AddControlToMainWindow(PgActivity1);
            }

            if (PgActivity1.DataContext != vm)
            {
                UnbindActivityEvents();
                PgActivity1.DataContext = vm;
                PgActivity1.SetVmRefreshMode();
                vm.DataRefreshed += PgActivity1.HandleServerRefresh;
            }

            HideDashboards(PgActivity1);
            PgActivity1.LoadUi();
            await PgActivity1.RefreshManualIfRequired();
        }

        /// <summary>
        /// The host disks of a MySQL or PostgreSQL server.
        /// </summary>
        private void BindDrivesVmToDashboard(DrivesVmDtBase vm)
        {
            App.AddFeatureUse("HostDrives");
            if (HostDrives1 == null)
            {
                HostDrives1 = new HostDrives { DataContext = null };
                AddControlToMainWindow(HostDrives1);
            }

            HostDrives1.DataContext = vm;
            HideDashboards(HostDrives1);
        }

        #endregion
    }
}
