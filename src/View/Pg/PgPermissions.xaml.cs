/*
 * Window that shows which Postgres roles, host logins and extensions a monitored server has. Each
 * check becomes a tab header that reads "OK" in green, or "NO" in orange (red for Pg Monitor), and
 * passing checks are counted. Refresh loads permissions in a background task, either through the
 * PriteZa service proxy or straight from the server model. It then calls UpdateUi to redraw the
 * headers from ServerModel. The OS login test sends the password base64-encoded to the service, or
 * tests it locally. On local success it saves the user name and protected password.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using NLog;
using priteZaCommon.Model.Pg.PgServer;
using static quateRo.App;
using static quateRo.Helper;

namespace quateRo.View.Pg
{
    /// <summary>
    /// Interaction logic for PgPermissions.xaml
    /// </summary>
    public partial class PgPermissions
    {
        /// <summary>
        /// Number of checks that passed in the latest UpdateUi. It is reset to zero at the start of
        /// each call and reported together with _totalPermCount.
        /// </summary>
        private int _okPermCount;

        /// <summary>
        /// Denominator in the feature-use string, for example "Perms:(7/12)" when seven checks
        /// pass.
        /// </summary>
        private int _totalPermCount = 12;
        /// <summary>
        /// Counts SelectionChanged events on SideTabs so that the first one can be skipped.
        /// </summary>
        private int _tabChangeCount;

        private bool _wmiConnected;

        /// <summary>
        /// Static, so all windows of this class share one logger; "new" hides an inherited member
        /// of the same name.
        /// </summary>
        protected static new Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards against starting a second OS login test while one is still awaiting.
        /// </summary>
        private bool _isBusyTesting;

        /// <summary>
        /// The same object is set as DataContext, so XAML bindings and code read one view model.
        /// </summary>
        public PgServerVmDt ServerVm;

        /// <summary>
        /// Owner is set to the main window, so this window is tied to that window's lifetime and
        /// position.
        /// </summary>
        public PgPermissions(PgServerVmDt pgServerVm)
        {
            InitializeComponent();

            Owner = App.Mw;

            ServerVm = pgServerVm;

            DataContext = ServerVm;
        }

        /// <summary>
        /// Updat UI only
        /// </summary>
        public void UpdateUi()
        {
            // Counters and feature use are recorded on every call, including the calls from
            // Refresh and ConnectOsButton_Click.
            App.PermissionPageLoads++;
            App.AddFeatureUse("AzurePermissionsPage");

            // Clears the busy indicator even when UpdateUi is called without Refresh.
            BusyIndicator1.IsBusy = false;

            // An exception here is logged and stops the remaining checks, so later headers keep
            // their earlier text. The feature-use line below still records the partial count.
            try
            {
                var login = ServerVm.UserName;
                _okPermCount = 0;

                // Each block follows the same pattern: a true flag adds one to the count and shows
                // a green "OK", a false flag shows "NO".
                if (ServerVm.ServerModel.IsSuperUser)
                {
                    _okPermCount++;
                    TabHeaderSuperUser.Text = "Super User - OK";
                    TabHeaderSuperUser.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderSuperUser.Text = "Super User - NO";
                    TabHeaderSuperUser.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // VIEWl SERVER STATE

                if (ServerVm.ServerModel.HasPgMonitor)
                {
                    _okPermCount++;
                    TabHeaderViewServerState.Text = "Pg Monitor - OK";
                    TabHeaderViewServerState.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    // A missing Pg Monitor is shown in red, while other missing checks are orange.
                    TabHeaderViewServerState.Text = "Pg Monitor - NO";
                    TabHeaderViewServerState.Foreground = new SolidColorBrush(Colors.Red);
                }

                // PgStatScanTables
                if (ServerVm.ServerModel.HasPgStatScanTables)
                {
                    _okPermCount++;
                    TabHeaderPgStatScanTables.Text = "Pg Stat Scan Tables - OK";
                    TabHeaderPgStatScanTables.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderPgStatScanTables.Text = "Pg Stat Scan Tables - NO";
                    TabHeaderPgStatScanTables.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // PgReadAllSettings
                if (ServerVm.ServerModel.HasPgReadAllSettings)
                {
                    _okPermCount++;
                    TabHeaderPgReadAllSettings.Text = "Pg Read All Settings - OK";
                    TabHeaderPgReadAllSettings.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderPgReadAllSettings.Text = "Pg Read All Settings - NO";
                    TabHeaderPgReadAllSettings.Foreground = new SolidColorBrush(Colors.Orange);
                }


                // HasPgReadAllStats
                if (ServerVm.ServerModel.HasPgReadAllStats)
                {
                    _okPermCount++;
                    TabHeaderPgReadAllStats.Text = "Pg Read All Stats - OK";
                    TabHeaderPgReadAllStats.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderPgReadAllStats.Text = "Pg Read All Stats - NO";
                    TabHeaderPgReadAllStats.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // PgReadServerFiles
                if (ServerVm.ServerModel.HasPgReadServerFiles)
                {
                    _okPermCount++;
                    TabHeaderPgReadServerFiles.Text = "Pg Read Server Files - OK";
                    TabHeaderPgReadServerFiles.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderPgReadServerFiles.Text = "Pg Read Server Files - NO";
                    TabHeaderPgReadServerFiles.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // PgSignalBackend
                if (ServerVm.ServerModel.HasPgSignalBackend)
                {
                    _okPermCount++;
                    TabHeaderPgSignalBackend.Text = "Pg Signal Backend - OK";
                    TabHeaderPgSignalBackend.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderPgSignalBackend.Text = "Pg Signal Backend - NO";
                    TabHeaderPgSignalBackend.Foreground = new SolidColorBrush(Colors.Orange);
                }



                // Visibility is reset on every call so it follows the current cloud properties. By
                // default the on-premises tabs are shown and the cloud tab is hidden.
                TabOSLogin.Visibility = Visibility.Visible;
                TabPgReadServerFiles.Visibility = Visibility.Visible;
                TabCloudHostLogin.Visibility = Visibility.Collapsed;

                // RDS or Azure servers swap the server-files and OS-login tabs for the cloud host
                // tab.
                if (ServerVm.ServerModel.Properties.IsRds || ServerVm.ServerModel.Properties.IsAzure)
                {
                    TabPgReadServerFiles.Visibility = Visibility.Collapsed;
                    TabOSLogin.Visibility = Visibility.Collapsed;
                    TabCloudHostLogin.Visibility = Visibility.Visible;
                }

                // OS LOGIN
                if (ServerVm.ServerModel.HostOsMetrics.CanLogin)
                {
                    _okPermCount++;
                    TabHeaderOSLogin.Text = "OS Login - OK";
                    TabHeaderOSLogin.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderOSLogin.Text = "OS Login - NO";
                    TabHeaderOSLogin.Foreground = new SolidColorBrush(Colors.Orange);
                }

                if (ServerVm.ServerModel.HostOsMetrics.HasGotMetrics)
                {
                    _okPermCount++;
                    TabHeaderCloudHostLogin.Text = "Cloud Host - OK";
                    TabHeaderCloudHostLogin.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderCloudHostLogin.Text = "Cloud Host - NO";
                    TabHeaderCloudHostLogin.Foreground = new SolidColorBrush(Colors.Orange);
                }


                // PgStatStatements
                if (ServerVm.ServerModel.PgExtensions.Any(e => e.extname == "pg_stat_statements"))
                {
                    _okPermCount++;
                    TabHeaderExtensionStatsStatements.Text = "Extension Stat Statements - OK";
                    TabHeaderExtensionStatsStatements.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderExtensionStatsStatements.Text = "Extension Stat Statements - NO";
                    TabHeaderExtensionStatsStatements.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // PgBufferCache
                if (ServerVm.ServerModel.PgExtensions.Any(e => e.extname == "pg_buffercache"))
                {
                    _okPermCount++;
                    TabHeaderExtensionBuffer.Text = "Extension Buffer - OK";
                    TabHeaderExtensionBuffer.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderExtensionBuffer.Text = "Extension Buffer - NO";
                    TabHeaderExtensionBuffer.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // PgFileFdw
                if (ServerVm.ServerModel.PgExtensions.Any(e => e.extname == "file_fdw"))
                {
                    _okPermCount++;
                    TabHeaderExtensionFileFdw.Text = "Extension File FDW - OK";
                    TabHeaderExtensionFileFdw.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderExtensionFileFdw.Text = "Extension File FDW - NO";
                    TabHeaderExtensionFileFdw.Foreground = new SolidColorBrush(Colors.Orange);
                }


            }
            catch (Exception ex)
            {
                _logger.Error(ex);

            }

            // With 11 passing checks this records "Perms:(11/12)".
            App.AddFeatureUse(@"Perms:(" + _okPermCount.ToString() + @"/" + _totalPermCount.ToString() + @")");
        }


        private void PopulatePerfmonText()
        {
        }

        /// <summary>
        /// When DataContext is non-null it is marked selected and bound to the dashboard, and then
        /// this window is hidden, not closed.
        /// </summary>
        private async  void DisplayNameText_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var svm = (SqlServerVMDt)DataContext;
            if (svm != null)
            {
                svm.IsSelected = true;
                await App.Mw.BindSqlServerVmToDashboard(svm);
                this.Visibility = Visibility.Hidden;
            }

        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("PermissionsPageRefreshClick");
            Refresh();
        }

        /// <summary>
        /// async void, so callers cannot await it; exceptions are caught and logged inside. An
        /// active busy indicator makes a repeated call return at once.
        /// </summary>
        public async void Refresh()
        {
            // don't do it if it's busy
            if (BusyIndicator1.IsBusy)
                return;

            Cursor = Cursors.Wait;
            RefreshButton.IsEnabled = false;
            BusyIndicator1.IsBusy = true;

            try
            {
                // tansks
                List<Task> tasks;

                // Service path: permissions are fetched by server name and handed to
                // InjectPermissions on a thread-pool thread.
                if (App.IsConnectedToPriteZaService)
                {
                    tasks = new List<Task>();

                    // DB STuff
                    tasks.Add(Task.Run(async () =>
                    {
                        var dic = await App.PriteZaServerProxy.Service.GetPgServerPerms(ServerVm.Name);
                        InjectPermissions(dic);
                    }));

                    // dummy add as the mini dba call is async we go another one

                    tasks.Add(Task.Run(() => { }));


                    // RUN
                    try
                    {
                        // Whatever WhenAll throws reaches the outer catch and is logged, so
                        // UpdateUi still runs.
                        await Task.WhenAll(tasks);
                    }
                    catch (AggregateException ae)
                    {
                        throw ae.Flatten();
                    }
                }
                else
                {
                    tasks = new List<Task>();

                    // DB STuff
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            // Errors in the direct call are logged inside the task and do not
                            // reach the outer catch.
                            var dic = await ServerVm.ServerModel.GetPermissions();
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                    }));

                    // dummy add as the mini dba call is async we go another one

                    tasks.Add(Task.Run(() => { }));


                    // RUN
                    try
                    {
                        await Task.WhenAll(tasks);
                    }
                    catch (AggregateException ae)
                    {
                        throw ae.Flatten();
                    }

                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Runs after either path, even after a failure, so the headers show whatever
            // ServerModel currently holds.
            UpdateUi();

            // Restores the controls that the start of Refresh disabled.
            Cursor = Cursors.Arrow;
            RefreshButton.IsEnabled = true;
            BusyIndicator1.IsBusy = false;

        }

        /// <summary>
        /// A null DTO is logged with a new Exception, so the log entry has an exception object.
        /// </summary>
        private void InjectPermissions(PgRoleDto dic)
        {
            if (dic == null)
            {
                _logger.Error(new Exception(), @"AzurePermissions.refresh direct dic is null");
                return;
            }

        }

        /// <summary>
        /// Maps the enum to its tab. Any value without a case leaves the current selection as it
        /// is.
        /// </summary>
        public void SelectTab(PgPermissionWindowTab tab)
        {
            switch (tab)
            {
                case PgPermissionWindowTab.PgMonitor:
                    TabPgMonitor.IsSelected = true;
                    break;
                case PgPermissionWindowTab.PgStatScanTables:
                    TabPgStatScanTables.IsSelected = true;
                    break;
                case PgPermissionWindowTab.PgSignalBackend:
                    TabPgSignalBackend.IsSelected = true;
                    break;
                case PgPermissionWindowTab.PgReadAllSettings:
                    TabPgReadAllSettings.IsSelected = true;
                    break;
                case PgPermissionWindowTab.PgReadAllStats:
                    TabPgReadAllStats.IsSelected = true;
                    break;
                case PgPermissionWindowTab.PgReadServerFiles:
                    TabPgReadServerFiles.IsSelected = true;
                    break;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.AddFeatureUse("PermsPageOpenHyperlnk");

            // Opens the link's absolute URI as a new process. Handled stops the event from being
            // processed further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MetroAnimatedSingleRowTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

        }

        private void SideTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _tabChangeCount++;

            // The first selection change is ignored. Every later one records the selected tab's
            // Name.
            if (_tabChangeCount == 1)
                return;

            var tabItem = (System.Windows.Controls.TabItem)SideTabs.SelectedItem;

            if (tabItem == null)
                return;

            App.AddFeatureUse(@"AzPermsPageTab:" + tabItem.Name);
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The busy flag is set before the try and cleared after the catch, so a failed test does
        /// not block later clicks.
        /// </summary>
        private async void ConnectOsButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("Postgres ConnectOsButtonClick");

            if (_isBusyTesting) return;
            _isBusyTesting = true;
            try
            {
                OsTestResultTest.Text = @"Testing...";
                var testing = "";

                // mini dbaservice
                if (IsConnectedToPriteZaService)
                {
                    // encode the clear text , this is a bad part of json encoding and we are working around it by encoding the pw in base64 whic for some reasion will get through, when clear text wont
                    var ba = System.Text.Encoding.UTF8.GetBytes(OSPasswordText.Password);
                    // For example, the UTF-8 bytes of "abc" encode to "YWJj".
                    var encodedString = System.Convert.ToBase64String(ba);

                    // Service path: the result text is only displayed; nothing is saved locally.
                    var t = await App.PriteZaServerProxy.Service.TestPgOSLogin(ServerVm.Name,OSUserNameText.Text, encodedString);
                    testing = t;

                }
                else
                {

                    var t = await ServerVm.ServerModel.HostOsMetrics.TestLogin(OSUserNameText.Text, OSPasswordText.Password);
                    testing = t;

                    // Local success is detected by the word "successful" in the result text. The
                    // user name and the ProtectPw output are then stored per server name and
                    // instance type.
                    if (testing.Contains("successful"))
                    {
                        WriteServersFileAttribute(ServerVm.ServerModel.Name, ServerVm.InstanceType.ToString(), @"OSUserName",OSUserNameText.Text);
                        WriteServersFileAttribute(ServerVm.ServerModel.Name, ServerVm.InstanceType.ToString(), @"OSHash", ProtectPw(OSPasswordText.Password));
                    }
                    else
                    {
                        // A failed local test sets CanLogin to false, so the UpdateUi call below
                        // shows OS Login as "NO".
                        ServerVm.ServerModel.HostOsMetrics.CanLogin = false;
                    }

                }

                OsTestResultTest.Text = testing;


                // Recounts and redraws after the test result is shown.
                UpdateUi();

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            _isBusyTesting = false;
        }

        private void CloudSettingsButton_Click(object sender, RoutedEventArgs e)
        {

            // Selects the settings bar and opens the cloud provider settings on the main window
            // before this window closes.
            App.Mw.SettingsBar.IsSelected = true;
            App.Mw.ShowSettings();
            App.Mw.ShowCloudProviderSettings();
            this.Close();

        }
    }
}
