/*
 * Starts the WPF program and holds the static state that its windows and view models share.
 * OnStartup runs a splash window on its own STA thread and waits on ResetSplashCreated until that
 * window exists. It then reports progress through the splash window while it reads the licence,
 * settings, volatile.xml and conf.xml and sets up the local managers, and finally opens the main
 * window. SetDisconnectedFromPritezaServer puts the managers back to local ones. The remaining
 * static helpers send logging to NLog and send telemetry to Application Insights only when the
 * user allows it. They also handle grid layouts, clipboard copies, Excel exports and e-mailed
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml.Linq;
using Hardcodet.Wpf.TaskbarNotification;
using Infragistics.Controls.Grids;
using Infragistics.Persistence;
using Infragistics.Windows.DataPresenter;
using LogicNP.CryptoLicensing;
using Microsoft.ApplicationInsights;
using NLog;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Interfaces;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.Model;
using quateRo.Properties;
using quateRo.View;

namespace quateRo
{
    /// <summary>
    /// The program's start and the state that its windows share.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Every logging helper below writes through this one NLog logger.
        /// </summary>
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// SetLMetaData picks Demo for a valid evaluation licence, Enterprise for any other valid
        /// licence, and Lite otherwise.
        /// </summary>
        public enum EngineVersionEnum
        {
            Lite,
            Developer,
            Enterprise,
            Demo
        }

        public const string AppTitleShort = "quateRo";
        public const string AppTitleLong = "quateRo Database Monitor";
        public const string CompanyUrl = "https://quatero.example/";
        public const string DefaultServerGroupName = "Default";
        public const bool IsAppWhiteLabel = false;

        public static MainWindow Mw;
        /// <summary>
        /// Created and shown on the splash thread started in OnStartup, not on the UI thread that
        /// runs the rest of startup.
        /// </summary>
        public static View.Splash SplashWindow;
        /// <summary>
        /// Set once the splash window is shown and again when it closes. Because it is auto-reset,
        /// each Set releases at most one waiter.
        /// </summary>
        public static readonly AutoResetEvent ResetSplashCreated = new AutoResetEvent(false);

        public static WcfProxy<IWcfService> PriteZaServerProxy;
        /// <summary>
        /// GetServerGroups reads this to decide whether WinPrincipals are passed on.
        /// </summary>
        public static bool IsConnectedToPriteZaService;
        /// <summary>
        /// Filled by SetDisconnectedFromPritezaServer together with clearing the connected flag.
        /// </summary>
        public static string DisconnectedFromPriteZaServiceWithExceptionMessage;
        public static bool ServiceRoleIsReader;
        public static string ServerLicensee;
        public static priteZaCommon.DTO.ServiceOptions ServiceOptionsData;
        public static List<string> AllowedServerGroups = new List<string>();
        public static List<string> WinPrincipals = new List<string>();
        public static List<ServerGroup> ServerGroups = new List<ServerGroup>();
        public static List<ServerGroupInstance> ServerGroupInstances = new List<ServerGroupInstance>();

        /// <summary>
        /// Root element of conf.xml as loaded at startup. If the file was missing, it is an empty
        /// Servers element.
        /// </summary>
        public static XElement ServersXMLFile;
        /// <summary>
        /// For example, C:\Users\&lt;user&gt;\AppData\Local\quateRo. The grid settings,
        /// volatile.xml, conf.xml and index job folders all sit under it.
        /// </summary>
        public static readonly string LocalAppDataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppTitleShort);
        /// <summary>
        /// Either the LogFolder setting or a logs folder under LocalAppDataFolder, chosen in
        /// OnStartup.
        /// </summary>
        public static string LogFolder;

        public static CryptoLicense License;
        public static EngineVersionEnum EngineVersion = EngineVersionEnum.Lite;
        public static string Licensee = "";
        public static bool ShowingFreeEditionLimitWarning;
        public static int ConcurrentConnectionsLimit = 2;

        /// <summary>
        /// UseLocalManagers fills these four, and callers reach the managers only through the
        /// interfaces.
        /// </summary>
        public static IIndexManager IndexManager;
        public static ITriggerManager TriggerManager;
        public static IQueryStoreManager QueryStoreManager;
        public static IExEventManager ExEventManager;
        public static AlertsDbFile AlertsDb;

        public static ObservableCollection<TreeViewItemVM> ServerVmsList = new ObservableCollection<TreeViewItemVM>();
        public static readonly List<UserClickedDatabase> UserClickedDatabases = new List<UserClickedDatabase>();
        public static GridClipboardCopyType GridCopyType = GridClipboardCopyType.SelectedCells;
        /// <summary>
        /// Created when the type is first used. TrackEvent and TrackMetric send through it only
        /// when anonymised metrics are allowed.
        /// </summary>
        public static TelemetryClient AITelemetry = new TelemetryClient();
        public static CommunitySqlMetrics CommunitySqlMetrics = new CommunitySqlMetrics();
        public static WaitInfoHelper WaitInfoHelper = new WaitInfoHelper();

        /// <summary>
        /// This flag and the next are saved to volatile.xml by SaveVolatileProperties and read back
        /// at startup.
        /// </summary>
        public static bool ShowHourBaseline;
        public static bool ShowCommunityAverages;
        public static bool BackgroundSamplingMode;
        public static long? RequestedAlertId;
        public static string FeedbackMessage;

        public static int CurrentConnections;
        public static int AddedConnections;
        public static int PermissionPageLoads;
        public static int ExEventsRefreshesInUi;
        public static int AlertConfigCopys;
        public static int SuccessfulPrevMinErrorLogReads;
        public static int FailedPrevMinErrorLogReads;
        public static int PrevMinErrorLogTimeouts;
        public static int MostRowsInPrevMinErrorLog;
        public static TimeSpan LongestPrevMinuteErrorLogRead;

        /// <summary>
        /// Created on the UI thread by the first balloon and reused for every later one.
        /// </summary>
        private static TaskbarIcon _taskbarIcon;

        public static string EngineVersionName => EngineVersion.ToString();

        public static bool IsLiteModeEnabled => EngineVersion == EngineVersionEnum.Lite;

        private static string GridSettingsFolder => Path.Combine(LocalAppDataFolder, "GridSettings");

        private static string VolatilePropertiesFile => Path.Combine(LocalAppDataFolder, "volatile.xml");

        /// <summary>
        /// The steps run in order. The data folder comes first because everything else is stored
        /// under it. The splash window must exist before the first AddMessage. The licence sets the
        /// edition before settings are read. The managers are in place before the main window is
        /// built.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(LocalAppDataFolder);
            // An empty setting gives the logs subfolder, for example ...\Local\quateRo\logs.
            LogFolder = string.IsNullOrEmpty(Settings.Default.LogFolder)
                ? Path.Combine(LocalAppDataFolder, "logs")
                : Settings.Default.LogFolder;
            // This default is only held in memory until the settings are saved, as happens below
            // when a new InstallationId is created.
            if (string.IsNullOrEmpty(Settings.Default.ExcelOutputFolder))
                Settings.Default.ExcelOutputFolder = Path.Combine(LocalAppDataFolder, "Exports");
            // Marking the exception handled keeps the program running after a UI-thread exception,
            // which is only logged.
            DispatcherUnhandledException += (s, args) =>
            {
                EnqueueException(args.Exception, "DispatcherUnhandledException");
                args.Handled = true;
            };

            // The splash window runs its own dispatcher loop on this thread, so it keeps
            // repainting while the UI thread is busy loading.
            var splashThread = new Thread(() =>
            {
                SplashWindow = new View.Splash();
                SplashWindow.Closed += (s, args) =>
                {
                    // Shutting the dispatcher down ends Dispatcher.Run and with it the thread.
                    SplashWindow.Dispatcher.InvokeShutdown();
                    ResetSplashCreated.Set();
                };
                SplashWindow.Show();
                // Signalled only after Show, so the WaitOne below returns once SplashWindow is
                // assigned and visible.
                ResetSplashCreated.Set();
                Dispatcher.Run();
            });
            // WPF windows need a single-threaded apartment thread.
            splashThread.SetApartmentState(ApartmentState.STA);
            // As a background thread it cannot keep the process alive once the program exits.
            splashThread.IsBackground = true;
            splashThread.Start();
            // Without this wait, SplashWindow could still be null on the next line.
            ResetSplashCreated.WaitOne();

            SplashWindow.AddMessage("Reading licence");
            // The licence is kept in the registry. Load reads it from there, and SetLMetaData
            // turns its status into the edition.
            License = new CryptoLicense
            {
                ValidationKey = "YOUR_VALIDATION_KEY",
                LicenseServiceURL = "https://licensing.example/license_service/service.asmx",
                StorageMode = LicenseStorageMode.ToRegistry
            };
            License.Load();
            SetLMetaData();

            SplashWindow.AddMessage("Reading settings");
            // A GUID is made on first run and saved at once, so later runs keep the same id.
            if (string.IsNullOrEmpty(Settings.Default.InstallationId))
            {
                Settings.Default.InstallationId = Guid.NewGuid().ToString();
                Settings.Default.Save();
            }
            LoadVolatileProperties();
            UseWebProxy();
            var serversFile = Path.Combine(LocalAppDataFolder, "conf.xml");
            // The path is also published in Application.Properties under ServersFile.
            Properties["ServersFile"] = serversFile;
            // A missing file is written with an empty Servers root so that XElement.Load succeeds.
            if (!File.Exists(serversFile))
            {
                new XElement("Servers").Save(serversFile);
            }
            ServersXMLFile = XElement.Load(serversFile);
            Helper.CopyTemplateGraphicalPlanFiles();

            SplashWindow.AddMessage("Starting local managers");
            // Set before UseLocalManagers takes TriggerManager.Instance.
            priteZaCommon.TriggerManager.DataFolder = LocalAppDataFolder;
            AlertsDb = AlertsDbFile.Open(LocalAppDataFolder);
            UseLocalManagers();

            SplashWindow.AddMessage("Opening main window");
            Mw = new MainWindow();
            // Also makes it the Application's MainWindow.
            MainWindow = Mw;
            Mw.Show();
        }

        /// <summary>
        /// The program's own web calls (HttpClient, WebClient, WebRequest) go through the proxy
        /// saved in the web proxy settings, if one is set.
        /// </summary>
        private static void UseWebProxy()
        {
            // With no URL, the default proxy is left as it was.
            if (string.IsNullOrEmpty(Settings.Default.WebProxyUrl))
                return;
            try
            {
                // Credentials are attached only when a user name is set. A malformed URL makes the
                // WebProxy constructor throw, which is logged, and startup continues.
                System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy(Settings.Default.WebProxyUrl)
                {
                    Credentials = string.IsNullOrEmpty(Settings.Default.WebProxyUserName) ? null
                        : new System.Net.NetworkCredential(Settings.Default.WebProxyUserName, Settings.Default.WebProxyPassword)
                };
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Web proxy " + Settings.Default.WebProxyUrl);
            }
        }

        /// <summary>
        /// Reads the edition and licensee from the licence. Anything but a valid licence leaves the
        /// unlicensed (Lite) edition.
        /// </summary>
        public static void SetLMetaData()
        {
            // A null licence or any status other than Valid leads to Lite. Only that branch clears
            // Licensee.
            if (License != null && License.Status == LicenseStatus.Valid)
            {
                EngineVersion = License.IsEvaluationLicense() ? EngineVersionEnum.Demo : EngineVersionEnum.Enterprise;
            }
            else
            {
                EngineVersion = EngineVersionEnum.Lite;
                Licensee = "";
            }
        }

        /// <summary>
        /// Removes the stored licence if there is one, then recomputes the edition from what
        /// remains.
        /// </summary>
        public static void Deactive()
        {
            License?.Remove();
            SetLMetaData();
        }

        public static bool IsEnterpriseEnabled()
        {
            // Helper decides which editions count as having enterprise features.
            return Helper.HasEnterpriseFeatures(EngineVersion);
        }

        /// <summary>
        /// Clears the connected flag, keeps the message, and switches the four managers back to
        /// local ones.
        /// </summary>
        public static void SetDisconnectedFromPritezaServer(string message)
        {
            IsConnectedToPriteZaService = false;
            DisconnectedFromPriteZaServiceWithExceptionMessage = message;
            UseLocalManagers();
        }

        /// <summary>
        /// The managers that work directly against the servers, used whenever no service is connected.
        /// </summary>
        private static void UseLocalManagers()
        {
            // TriggerManager is the shared instance. The other three are new objects on each call
            // and replace the ones set before.
            TriggerManager = priteZaCommon.TriggerManager.Instance;
            // Index jobs are kept under LocalAppDataFolder\Index Jobs\.
            IndexManager = new priteZaCommon.Sql.IndexManager(LocalAppDataFolder + "\\Index Jobs\\", AITelemetry);
            QueryStoreManager = new priteZaCommon.Sql.QueryStoreManager();
            ExEventManager = new priteZaCommon.Sql.ExEventManager();
        }

        #region Logging and usage

        public static void EnqueueException(Exception ex, string context = null)
        {
            // Without a context, the exception's message is used as the log text.
            logger.Error(ex, context ?? ex?.Message);
        }

        public static void HandleExceptionsEmitted(object sender, Exception ex)
        {
            // The sender's type name serves as the context, and a null sender gives none.
            EnqueueException(ex, sender?.GetType().Name);
        }

        public static void LogMainWindow(string message)
        {
            logger.Info(message);
        }

        public static void AddFeatureUse(string feature, string detail = null)
        {
            // For example, ("Export", "Excel") logs "Export: Excel" at trace level.
            logger.Trace(detail == null ? feature : feature + ": " + detail);
        }

        public static void AddOperationTime(string operation, DateTime started)
        {
            // For example, a start 2.5 s ago logs "Load took 2500 ms".
            logger.Trace(operation + " took " + (DateTime.Now - started).TotalMilliseconds + " ms");
        }

        public static void TrackEvent(string name, Dictionary<string, string> properties = null, Dictionary<string, double> metrics = null)
        {
            // Does nothing unless the user has allowed anonymised metrics.
            if (!Settings.Default.ReportAnonymizedMetrics) return;
            AITelemetry.TrackEvent(name, properties, metrics);
        }

        public static void TrackMetric(string name, double value)
        {
            if (!Settings.Default.ReportAnonymizedMetrics) return;
            // GetMetric aggregates the values locally before they are sent.
            AITelemetry.GetMetric(name).TrackValue(value);
        }

        #endregion

        #region Metrics hub
        // The SQL metrics hub is the maker's web service, which this program can't reach: these
        // stand in for it. Nothing is gathered or sent, so the hub reports no usage data.

        public static void GenerateUsageStats()
        {
        }

        public static void SubmitSqlUsageStats()
        {
            logger.Info("No SQL metrics hub to submit usage statistics to");
        }

        public static bool HasExistingSqlUsageStats()
        {
            return false;
        }

        #endregion

        public static void SaveVolatileProperties()
        {
            // Overwrites the file with both flags as attributes.
            new XElement("Volatile",
                new XAttribute("ShowHourBaseline", ShowHourBaseline),
                new XAttribute("ShowCommunityAverages", ShowCommunityAverages)).Save(VolatilePropertiesFile);
        }

        private static void LoadVolatileProperties()
        {
            // A missing file leaves both flags as they are. A missing attribute reads as false
            // through the nullable cast.
            if (!File.Exists(VolatilePropertiesFile)) return;
            var x = XElement.Load(VolatilePropertiesFile);
            ShowHourBaseline = (bool?)x.Attribute("ShowHourBaseline") ?? false;
            ShowCommunityAverages = (bool?)x.Attribute("ShowCommunityAverages") ?? false;
        }

        #region Server groups and instances

        public static async Task GetServerGroups()
        {
            // Principals are passed only while the service is connected, and null otherwise.
            // Groups are fetched before their instances.
            ServerGroups = await TriggerManager.GetServerGroups(IsConnectedToPriteZaService ? WinPrincipals : null);
            ServerGroupInstances = await TriggerManager.GetServerGroupsInstances();
        }

        public static Task RefreshTreeViewServerGroups()
        {
            // The main window's view model rebuilds the tree from the server master list.
            return Mw.EnvVm.SyncServerMasterListToTreeVms();
        }

        /// <summary>
        /// The servers offered to reports; Azure SQL is offered per database, by its instance name.
        /// </summary>
        public static IEnumerable<UIInstance> GetUIServerInstances()
        {
            // For example, two ordinary servers plus one Azure server holding three databases give
            // five entries. The Azure server itself is left out, and each database is listed by
            // its instance name.
            return ServerVmsList.OfType<IControllableServerObjectVm>().Where(vm => !(vm is ViewModel.Azure.DesktopAzureServerVM))
                .Select(vm => new UIInstance { Name = vm.Name, Type = vm.InstanceType })
                .Concat(ServerVmsList.OfType<ViewModel.Azure.DesktopAzureServerVM>().SelectMany(s => s.Children.OfType<ViewModel.Azure.DesktopAzureDbVM>())
                    .Select(db => new UIInstance { Name = db.AzureDb.InstanceName, Type = InstanceType.AzureSql }));
        }

        /// <summary>
        /// Drops every server's collected data by reconnecting the tree's servers, then lets the
        /// garbage collector hand the memory back.
        /// </summary>
        public static Task DumpMemoryAndReconnect()
        {
            // ToList takes a snapshot, so the loop is unaffected if the tree collection changes
            // during a stop or start. Stopping and then starting each server drops its collected
            // data.
            foreach (var vm in ServerVmsList.OfType<IControllableServerObjectVm>().ToList())
            {
                vm.UserRequestStopRefreshing();
                vm.UserRequestStartRefreshing();
            }
            // WaitForPendingFinalizers lets finalizers found by the collection finish before
            // returning. All of the work is done by the time the completed task is returned.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return Task.CompletedTask;
        }

        #endregion

        #region Notifications

        public static void ShowAlertsBalloon(string title, string message)
        {
            // Nothing is shown while pop-up notifications are turned off.
            if (!Settings.Default.DisplayPopupNotifications) return;
            // Invoke moves the work onto the UI thread, so any thread can call this.
            Current.Dispatcher.Invoke(() =>
            {
                if (_taskbarIcon == null) _taskbarIcon = new TaskbarIcon();
                var balloon = new NotifyIconPopupBalloon { Mw = Mw };
                balloon.TitleText.Text = title;
                balloon.BodyText.Text = message;
                // The balloon stays up for 10000 ms, that is 10 seconds.
                _taskbarIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, 10000);
            });
        }

        public static void ShowPerfmonConnectionAdvice()
        {
            new AlertWindow
            {
                // Shown as a modal dialog owned by the main window.
                Owner = Mw,
                TxtMessage =
                {
                    Text = "Performance counters could not be read from the server. The account running " + AppTitleShort +
                           " needs to be a member of the server's Performance Monitor Users group, and the Remote Registry " +
                           "service must be running on the server."
                },
                OkButton = { Visibility = Visibility.Visible }
            }.ShowDialog();
        }

        #endregion

        #region Grids

        public static void SaveDataGridSettings(DataGrid grid, string key)
        {
            // Nothing is saved while grid persistence is off. Failures are logged, not thrown.
            if (!Settings.Default.PersistGridUi) return;
            try
            {
                Directory.CreateDirectory(GridSettingsFolder);
                using (MemoryStream stream = PersistenceManager.Save(grid))
                {
                    // One file per key, for example key Waits gives GridSettings\Waits.config,
                    // replacing any earlier file.
                    File.WriteAllBytes(Path.Combine(GridSettingsFolder, key + ".config"), stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "SaveDataGridSettings " + key);
            }
        }

        public static void LoadDataGridSettings(DataGrid grid, string key)
        {
            var file = Path.Combine(GridSettingsFolder, key + ".config");
            // With persistence off or no saved file, the grid keeps its current layout.
            if (!Settings.Default.PersistGridUi || !File.Exists(file)) return;
            try
            {
                using (var stream = new FileStream(file, FileMode.Open))
                {
                    PersistenceManager.Load(grid, stream);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "LoadDataGridSettings " + key);
            }
        }

        public static void CopySelectedCells(XamDataGrid grid)
        {
            UIHelper.CopySelectedXamDataGridCells(grid);
        }

        public static void CopyAllCells(XamDataGrid grid, bool includeHeaders)
        {
            // Headers come from the first field layout.
            var fields = grid.FieldLayouts[0].Fields;
            var text = new StringBuilder();
            if (includeHeaders)
            {
                // Rows are tab-separated. For fields Name and Count and a record holding a and 3,
                // the text is "Name\tCount" followed by "a\t3".
                text.AppendLine(string.Join("\t", fields.Select(f => f.Name)));
            }
            foreach (DataRecord record in grid.Records)
            {
                // A null cell value becomes an empty column.
                text.AppendLine(string.Join("\t", record.Cells.Select(c => c.Value?.ToString())));
            }
            Clipboard.Clear();
            Clipboard.SetDataObject(text.ToString());
        }

        public static async void AddDataGridToReport(XamDataGrid grid, string title)
        {
            await Mw.AddDataGridToReportWorkBook(grid, title);
        }

        public static async void AddGridToReport(XamGrid grid, string title)
        {
            // The reports view is shown first so that Reports1 is ready to take the grid.
            await Mw.ShowReports();
            Mw.Reports1.AddGridToWorkBook(grid, title);
        }

        public static void ExportDataGridToExcel(XamDataGrid grid, string title)
        {
            // Each export builds its own workbook holding just this grid.
            var report = new Reports();
            report.AddDataGridToWorkBook(grid, title);
            OpenSavedReport(report.SaveExcelFile());
        }

        public static void ExportGridToExcel(XamGrid grid, string title)
        {
            var report = new Reports();
            report.AddGridToWorkBook(grid, title);
            OpenSavedReport(report.SaveExcelFile());
        }

        public static void EmailDataGrid(XamDataGrid grid, string title)
        {
            // Like the export, this builds a one-grid workbook, but it is e-mailed instead of
            // saved.
            var report = new Reports();
            report.AddDataGridToWorkBook(grid, title);
            report.EmailCurrentSpreadsheet();
        }

        public static void EmailGrid(XamGrid grid, string title)
        {
            var report = new Reports();
            report.AddGridToWorkBook(grid, title);
            report.EmailCurrentSpreadsheet();
        }

        private static void OpenSavedReport(string fileName)
        {
            // An empty file name opens nothing.
            if (!string.IsNullOrEmpty(fileName)) Process.Start(fileName);
        }

        #endregion
    }
}
