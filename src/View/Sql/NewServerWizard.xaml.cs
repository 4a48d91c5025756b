/*
 * Registers a database server with the desktop app, either by checking a direct connection or by
 * connecting to a service that holds the server list. On the direct path, a Connect click runs
 * TryAddServer, which rejects duplicates held by the owning MainWindow and calls VerifyConnection.
 * VerifyConnection picks a check from the server-type text and treats an empty error message as
 * success. On success it either re-syncs the tree from the service or appends a Server element to
 * the XML servers file and adds a new view model to the tree. On the service path, Connect_OnClick
 * starts MainWindow.ConnectToWcf, and ConnectionAttemtComplete reads the outcome from
 * MainWindow.WcfConnectionError. The window hides rather than closes in most paths, switching its
 * grids between form and error panels, so the same instance can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Infragistics.Controls.Interactions;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using quateRo.Properties;
using quateRo.View.Alerts;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Cursors = System.Windows.Input.Cursors;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Mouse = System.Windows.Input.Mouse;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using PasswordBox = System.Windows.Controls.PasswordBox;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;

namespace quateRo.View.Sql
{
    using Settings = quateRo.Properties.Settings;
    /// <summary>
    /// Interaction logic for NewServerWizard.xaml
    /// </summary>
    public partial class NewServerWizard
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private string _serviceConnectionErrorMessage;
        private string _connectionErrorMessage;
        private string _sqlConnectionException;
        private string _sqlConnectionPermsError;
        /// <summary>
        /// Owning main window. Methods reassign it from Owner before use, because the constructor's
        /// cast runs before any caller can set Owner.
        /// </summary>
        private MainWindow _mw;

        /// <summary>
        /// Public flags for the service-connect path: set in Connect_OnClick and Cancel_OnClick,
        /// and read by ConnectionAttemtComplete to decide whether a late error should still be
        /// displayed.
        /// </summary>
        public bool IsTryingToConnect = false;
        public bool IsCancelled = false;
        /// <summary>
        /// Server-type text that drives every Contains check in VerifyConnection; TryAddServer
        /// overwrites it from the combo before each verification.
        /// </summary>
        private string connectionType = "SQL Server";

        /// <summary>
        /// Builds the window in step-one state and fills the product-specific texts; SetUI runs
        /// again on Loaded, so defaults are reapplied once the window is shown.
        /// </summary>
        public NewServerWizard()
        {
            InitializeComponent();
            _mw = (MainWindow) Owner;
            SetUI();
            ChooseText.Text = "Choose how " + App.AppTitleShort + " Desktop gets it's data";
            ServerButton.Content = "Connect to " + App.AppTitleShort + " Server";
        }

        /// <summary>
        /// Puts keyboard focus in the server name box once the visual tree exists, after resetting
        /// the form through SetUI.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetUI();
            serverNameTextBox.Focus();
            serverNameTextBox.Focusable = true;
            Keyboard.Focus(serverNameTextBox);
        }

        /// <summary>
        /// Resets the direct-connection form to step one, with timeouts, retry, refresh interval
        /// and log options taken from the user settings, and the Back button removed.
        /// </summary>
        private void SetUI()
        {   
            wizFinishButton.IsEnabled = true;
            ServerTypeOptionAzure.Visibility = Visibility.Hidden;
            ServerTypeOptionAzure.Visibility = Visibility.Visible;
            refreshIntervalSeconds.Value = Settings.Default.DefaultRefreshInterval;
            checkWriteToLog.IsChecked = Settings.Default.WriteToLog;
            checkWriteToEventLog.IsChecked = false;
            queryTimeoutSecondsPicker.Value = Settings.Default.QueryTimeoutSeconds;
            retryConnectionMinutes.Value = Settings.Default.RetryConnectionMinutes;
            wizBackButton.Visibility = Visibility.Collapsed;
            GridWizard1.Visibility = Visibility.Visible;
            GridWizard2.Visibility = Visibility.Hidden;
            GridWizard3.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Preselects the second server type and second authentication entry, letting a caller open
        /// the wizard ready for that type.
        /// </summary>
        public void SetAzureMode()
        {
            ServerTypeCombo.SelectedIndex = 1;
            authenticationTypeCombo.SelectedIndex = 1;
        }

        /// <summary>
        /// Shows the direct SQL connection panel and collapses the empty-server, choice and service
        /// panels; the four Show methods switch between these top-level grids.
        /// </summary>
        public void ShowSqlServerConnect()
        {
            GridEmptyServer.Visibility = Visibility.Collapsed;
            GridSqlServerConnection.Visibility = Visibility.Visible;

            GridConnectionChoice.Visibility = Visibility.Collapsed;
            GridServerConnect.Visibility = Visibility.Collapsed;
        }

        public void ShowEmptyServer()
        {
            GridEmptyServer.Visibility = Visibility.Visible;
            GridSqlServerConnection.Visibility = Visibility.Collapsed;

            GridConnectionChoice.Visibility = Visibility.Collapsed;
            GridServerConnect.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Leaves GridEmptyServer untouched, unlike the other Show methods, so whatever state it
        /// had remains.
        /// </summary>
        public void ShowConnectChoice()
        {
            GridSqlServerConnection.Visibility = Visibility.Collapsed;
            GridConnectionChoice.Visibility = Visibility.Visible;
            GridServerConnect.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the service login panel and fills it from saved settings; when no service address
        /// is saved it falls back to localhost on port 50050.
        /// </summary>
        public void ShowConnectServer()
        {
            GridSqlServerConnection.Visibility = Visibility.Collapsed;
            GridConnectionChoice.Visibility = Visibility.Collapsed;
            GridServerConnect.Visibility = Visibility.Visible;

            IpAddress.Text = Settings.Default.ServiceIpAddress;
            if (string.IsNullOrEmpty(Settings.Default.ServiceIpAddress))
            {
                IpAddress.Text = "localhost:50050";
            }

            logger.Info("App.EngineVersion: " + App.EngineVersion);
            ServiceRole.Text = Settings.Default.ServiceRole;
            Password.Password = Settings.Default.ServicePw;

            IpAddress.Focus();
        }

        /// <summary>
        /// Puts the form back on step one with buttons re-enabled and a wait cursor cleared, and
        /// swaps the wizard grid for the error grid showing the given text.
        /// </summary>
        private void ShowError(string error)
        {
            Cursor = Cursors.Arrow;
            wizFinishButton.IsEnabled = true;
            wizNextButton.IsEnabled = true;

            GridWizard1.Visibility = Visibility.Visible;
            GridWizard2.Visibility = Visibility.Hidden;
            GridWizard3.Visibility = Visibility.Hidden;

            GridDirectError.Visibility = Visibility.Visible;
            GridDirectWizard.Visibility = Visibility.Collapsed;
            DirectError.Text = error;
        }

        /// <summary>
        /// Validates the name, checks it against already registered servers, and then runs
        /// VerifyConnection. The returned true only means a verification was attempted; connection
        /// failures are reported on screen by VerifyConnection itself.
        /// </summary>
        private async Task<Boolean> TryAddServer()
        {

            // An empty name stops here, before the name is uppercased or indexed, so Substring
            // below always has at least one character.
            if (serverNameTextBox.Text.Length < 1)
            {
                ShowError("Must specify a name");
                return false;
            }

            serverNameTextBox.Text = serverNameTextBox.Text.ToUpper();

            // A leading dot is turned into LOCALHOST. Because Replace acts on every dot,
            // ".\SQL2019" becomes "LOCALHOST\SQL2019".
            if (serverNameTextBox.Text.Substring(0, 1) == ".")
            {
                serverNameTextBox.Text = serverNameTextBox.Text.Replace(".", "LOCALHOST");
            }

            Debug.WriteLine(AppDomain.CurrentDomain.BaseDirectory);
            Debug.WriteLine(Application.Current.Properties["ServersFile"]);

            // Clears the previous error state and disables both wizard buttons while the check
            // runs; VerifyConnection or ShowError turn them back on.
            DirectError.ToolTip = null;
            _sqlConnectionException = null;
            Cursor = Cursors.Wait;
            wizFinishButton.IsEnabled = false;
            wizNextButton.IsEnabled = false;

            var alreadyPresent = false;
            _mw = (MainWindow) Owner;
            // Scans the main window's master list for a server of the same kind as the selected
            // type; the kind is matched by runtime type name and by a substring of the combo
            // value.
            foreach (var serverVm in _mw.EnvVm.ServerVmsMasterList)
            {
                if (serverVm.GetType().Name == "SqlServerVMDt" &&
                    ServerTypeCombo.SelectedValue.ToString().Contains("Sql Server"))
                {
                    var sqlServerVm = (quateRo.ViewModel.Sql.SqlServerVMDt) serverVm;
                    // Names are compared with exact case here; the entered name is already
                    // uppercased above.
                    if (sqlServerVm.Name == serverNameTextBox.Text)
                    {
                        alreadyPresent = true;
                    }

                }
                if (serverVm.GetType().Name == "AzureServerVM" &&
                    ServerTypeCombo.SelectedValue.ToString().Contains("Azure SQL"))
                {
                    var azureServerVm = (AzureServerVM) serverVm;
                    if (azureServerVm.Name == serverNameTextBox.Text )
                    {
                        alreadyPresent = true;
                    }
                }
                if (serverVm.GetType().Name == "MySqlServerVmDt" &&
                    ServerTypeCombo.SelectedValue.ToString().Contains("MySQL"))
                {
                    var serverVmDt = (quateRo.ViewModel.MySql.MySqlServerVmDt) serverVm;
                    if (serverVmDt.Name == serverNameTextBox.Text)
                    {
                        alreadyPresent = true;
                    }
                }
                if (serverVm.GetType().Name == "PgServerVmDt" &&
                    ServerTypeCombo.SelectedValue.ToString().Contains("Postgres"))
                {
                    var serverVmDt = (quateRo.ViewModel.Pg.PgServerVmDt) serverVm;
                    if (serverVmDt.Name == serverNameTextBox.Text)
                    {
                        alreadyPresent = true;
                    }
                }
            }

            if (!alreadyPresent)
            {
                // Bundles the connection parameters under the keys server, username and password,
                // which VerifyConnection reads by name.
                Dictionary<string, string> dict = new Dictionary<string, string>
                {
                    {"server", serverNameTextBox.Text.ToUpper()},
                    {"username", userNameTextBox.Text},
                    {"password", passwordTextBox.Password}
                };

                connectionType = ServerTypeCombo.Text;
                                
                await VerifyConnection(dict);
                
            }
            else
            {
                ShowError("Server Already Registered");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that the entered server can be reached, then registers it. The busy indicator
        /// works as a re-entry guard: a second call while one is running returns at once. Each
        /// matching type branch stores an error message, and an empty or null message counts as
        /// success.
        /// </summary>
        private async Task VerifyConnection(Dictionary<string, string> loginparams)
        {
            if (BusyIndicatorDirectConnect.IsBusy) return;
            BusyIndicatorDirectConnect.IsBusy = true;
            try
            {
                _sqlConnectionException = null;

                _serviceConnectionErrorMessage = string.Empty;
                _connectionErrorMessage = string.Empty;

                // SQL Server is refused here too if the tree already holds the name. Otherwise the
                // check goes through the service proxy when connected to the service, else through
                // local data access, and its duration is recorded.
                if (connectionType.Contains("SQL Server"))
                {
                    DateTime st = DateTime.Now;
                    if (_mw.SqlServerExistsInTree(loginparams["server"]) )
                    {
                        _connectionErrorMessage = "Server registered already!";
                    }
                    else if (App.IsConnectedToPriteZaService)
                    {
                        _connectionErrorMessage = await App.PriteZaServerProxy.Service.RequestConnectSqlServer(loginparams["server"], loginparams["username"], loginparams["password"]);
                    }
                    else
                    {
                        // The single-argument check runs when no username was typed; the Windows
                        // option clears and disables the username box, which leads here.
                        if (loginparams["username"].Length > 0)
                        {
                            _connectionErrorMessage = await SqlDataAccess.VerifySqlConnection(loginparams["server"], loginparams["username"], loginparams["password"]);
                        }
                        else
                        {
                            _connectionErrorMessage = await SqlDataAccess.VerifySqlConnection(loginparams["server"]);
                        }
                        
                    }

                    App.AddOperationTime("VerifySqlConnection", st);
                }

                if (connectionType.Contains("Azure SQL Database"))
                {
                    if (App.IsConnectedToPriteZaService)
                    {
                        _connectionErrorMessage = await App.PriteZaServerProxy.Service.RequestConnectAzureServer(loginparams["server"], loginparams["username"], loginparams["password"]);
                    }   
                    else
                    {
                        _connectionErrorMessage = await SqlDataAccess.VerifyAzureConnection(loginparams["server"], loginparams["username"], loginparams["password"]);
                    }       
                }

                if (connectionType.Contains("PostgreSQL"))
                {
                    if (App.IsConnectedToPriteZaService)
                    {
                        _connectionErrorMessage = await App.PriteZaServerProxy.Service.RequestConnectPgServer(loginparams["server"], loginparams["username"], loginparams["password"]);
                    }
                    else
                    {
                        _connectionErrorMessage = await priteZaCommon.Helpers.PgDataAccess.VerifyConnectionAsync(loginparams["server"], loginparams["username"], loginparams["password"]);
                    }
                }

                // MySQL and MariaDB share one verification call and differ only in how they are
                // registered below.
                if (connectionType.Contains("MySQL") || connectionType.Contains("MariaDB"))
                {
                    if (App.IsConnectedToPriteZaService)
                    {
                        _connectionErrorMessage = await App.PriteZaServerProxy.Service.RequestConnectMySqlServer(loginparams["server"], loginparams["username"], loginparams["password"]);
                    }
                    else
                    {
                        _connectionErrorMessage = await priteZaCommon.Helpers.MySqlDataAccess.VerifyConnectionAsync(loginparams["server"], loginparams["username"], loginparams["password"]);
                    }

                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "Problem around VerifyConnection.");
                _connectionErrorMessage = ex.Message;
            }

            // The busy flag, cursor and buttons are restored whether verification succeeded or
            // failed.
            BusyIndicatorDirectConnect.IsBusy = false;
            Cursor = Cursors.Arrow;
            wizFinishButton.IsEnabled = true;
            wizNextButton.IsEnabled = true;

            if (string.IsNullOrEmpty(_connectionErrorMessage))
            {
                DirectError.Text = "";
                DirectError.ToolTip = null;
                string username = userNameTextBox.Text;
                string hashedPw = "";
                // Only a non-empty password is protected with Helper.ProtectPw; an empty one is
                // stored as an empty hash.
                if (passwordTextBox.Password.Length > 0)
                {
                    hashedPw = Helper.ProtectPw(passwordTextBox.Password);
                }
                // In service mode nothing is written locally: the service's server list replaces
                // App.ServersXMLFile, and the tree is rebuilt from it.
                if (App.IsConnectedToPriteZaService)
                {
                    ServersMeta serversMeta = await Task.Run(async () =>
                    {
                        var data = await App.PriteZaServerProxy.Service.RequestServers();
                        return data;
                    });

                    App.ServersXMLFile = serversMeta.ServersXMLFile;

                    await _mw.SyncServiceServersToTree();
                    _mw.ConnectTreeViewServers();
                }
                else
                {
                    App.AddFeatureUse("NewServerRegisteredOK (" + connectionType + ")");
                    // One new GUID per registration identifies the server in the XML file and, for
                    // SQL Server, in its view model.
                    var guid = Guid.NewGuid().ToString();
                    // Each branch first persists the server with AddServerToFile and then adds it
                    // to the tree; only the SQL Server branch passes the saved XML element on to
                    // the view model.
                    if (connectionType.Contains("SQL Server"))
                    {
                        XElement serverConfigXml = AddServerToFile(username, hashedPw, InstanceType.SqlServer, guid);
                        AddVerifiedSqlServerToUi(guid, serverConfigXml);
                    }

                    if (connectionType.Contains("Azure SQL Database"))
                    {
                        AddServerToFile(username, hashedPw, InstanceType.AzureSqlServer, guid);
                        AddVerifiedAzureServerToUi();
                    }

                    if (connectionType.Contains("PostgreSQL"))
                    {
                        AddServerToFile(username, hashedPw, InstanceType.Postgres, guid);
                        AddVerifiedServerToUi(InstanceType.Postgres);
                    }

                    if (connectionType.Contains("MySQL"))
                    {
                        AddServerToFile(username, hashedPw, InstanceType.MySql, guid);
                        AddVerifiedServerToUi(InstanceType.MySql);
                    }

                    if (connectionType.Contains("MariaDB"))
                    {
                        AddServerToFile(username, hashedPw, InstanceType.MariaDb, guid);
                        AddVerifiedServerToUi(InstanceType.MariaDb);
                    }

                    if (connectionType.Contains("Oracle"))
                    {
                        AddServerToFile(username, hashedPw, InstanceType.Oracle, guid);
                        AddVerifiedServerToUi(InstanceType.Oracle);
                    }
                }

                // Success hides the wizard; a failure keeps it open on the error panel.
                Hide();
            }
            else
            {
                ShowDirectConnError();
            }
        }


        /// <summary>
        /// Shows the last verification error on step one and logs it. A message that mentions
        /// fn_my_permissions is replaced with a fixed explanation about that permission; otherwise
        /// the raw message, prefixed with "Error: ", goes into both the text and its tooltip.
        /// </summary>
        private void ShowDirectConnError()
        {
            App.AddFeatureUse("NewSqlServerFailed");
            if (!string.IsNullOrEmpty(_connectionErrorMessage) && _connectionErrorMessage.Contains("fn_my_permissions"))
            {
                DirectError.Text = "Error: server found but it is either Azure or you have lost SELECT permissions on fn_my_permissions. Please ask your dba about this required permission.";
            }
            else if (!string.IsNullOrEmpty(_connectionErrorMessage))
            {
                if (_sqlConnectionException != null)
                {
                    DirectError.Text = "Error: " + _sqlConnectionException;
                    DirectError.ToolTip = "Error: " + _sqlConnectionException;
                }
                else
                {
                    DirectError.Text = "Error: " + _connectionErrorMessage;
                    DirectError.ToolTip = "Error: " + _connectionErrorMessage;
                }
            }


            GridWizard1.Visibility = Visibility.Visible;
            GridWizard2.Visibility = Visibility.Hidden;
            GridWizard3.Visibility = Visibility.Hidden;
            GridDirectError.Visibility = Visibility.Visible;
            GridDirectWizard.Visibility = Visibility.Collapsed;

            logger.Info("Attempted connection error: " + DirectError.Text);
        }

        /// <summary>
        /// Builds the SQL Server view model from the form and the saved XML element and adds it to
        /// the main window tree. It then counts the connection, starts connecting, and selects and
        /// expands the new node.
        /// </summary>
        private void AddVerifiedSqlServerToUi(string guid, XElement serverConfigXml)
        {
            _mw = (MainWindow) Owner;
            var sqlServerVm = new quateRo.ViewModel.Sql.SqlServerVMDt(serverNameTextBox.Text,  guid, 
                userNameTextBox.Text, passwordTextBox.Password,
                Settings.Default.DefaultRefreshInterval,
                App.PriteZaServerProxy, serverConfigXml, true);
            // Each picker value is nullable; an empty picker falls back to the matching user
            // setting.
            sqlServerVm.QueryTimeoutSeconds = queryTimeoutSecondsPicker.Value ?? Settings.Default.QueryTimeoutSeconds;
            sqlServerVm.RefreshIntervalSecs = refreshIntervalSeconds.Value ?? Settings.Default.DefaultRefreshInterval;
            sqlServerVm.RetryConnectionMinutes = retryConnectionMinutes.Value ?? Settings.Default.RetryConnectionMinutes;
            // the engine will not have this explosing in the settings GUI, so don't make it overide to false
            if (App.EngineVersion != App.EngineVersionEnum.Lite)
                sqlServerVm.WriteToLog = (bool) checkWriteToLog.IsChecked;
            sqlServerVm.BackgroundSamplingIntervalMinutes =
                Settings.Default.BackgroundSamplingIntervalMinutes;

            _mw.AddNewServerVm(sqlServerVm);
            App.CurrentConnections++;
            App.AddedConnections++;
            sqlServerVm.Connect();
            sqlServerVm.IsExpanded = true;
            sqlServerVm.IsSelected = true;

            // The alert setup dialog opens only in local mode and is modal, so this method returns
            // only after it closes.
            if (!App.IsConnectedToPriteZaService)
            {
                var ai = new SetupAlertsChoice(sqlServerVm);
                ai.ShowDialog();
            }
        }

        /// <summary>
        /// Azure variant of the registration: the same settings copying as the SQL Server path,
        /// except that no refresh interval is copied from the form, and the connect call is awaited
        /// before the node is selected.
        /// </summary>
        private async Task AddVerifiedAzureServerToUi()
        {
            var azureServerVm = new quateRo.ViewModel.Azure.DesktopAzureServerVM(serverNameTextBox.Text, 
                userNameTextBox.Text, passwordTextBox.Password,
                Settings.Default.DefaultRefreshInterval, null, true);
            azureServerVm.QueryTimeoutSeconds = queryTimeoutSecondsPicker.Value ?? Settings.Default.QueryTimeoutSeconds;
            azureServerVm.RetryConnectionMinutes = retryConnectionMinutes.Value ?? Settings.Default.RetryConnectionMinutes;
            // the engine will not have this explosing in the settings GUI, so don't make it overide to false
            if (App.EngineVersion != App.EngineVersionEnum.Lite)
                azureServerVm.WriteToLog = (bool) checkWriteToLog.IsChecked;
            azureServerVm.BackgroundSamplingIntervalMinutes =
                Settings.Default.BackgroundSamplingIntervalMinutes;

            _mw = (MainWindow) Owner;
            _mw.AddNewServerVm(azureServerVm);
            App.CurrentConnections++;
            App.AddedConnections++;
            await azureServerVm.Connect();
            azureServerVm.IsExpanded = true;
            azureServerVm.IsSelected = true;
        }

        /// <summary>
        /// Creates a Postgres, MySQL or MariaDB view model and adds it to the tree; any other type
        /// throws ArgumentOutOfRangeException. It is called only from the local branch of
        /// VerifyConnection, so the argument built from !App.IsConnectedToPriteZaService is true
        /// there.
        /// </summary>
        private void AddVerifiedServerToUi(InstanceType instanceType)
        {
            AbstractServerVm serverVm;
            switch (instanceType)
            {
                case InstanceType.Postgres:
                    serverVm = new quateRo.ViewModel.Pg.PgServerVmDt(
                        serverNameTextBox.Text,
                        userNameTextBox.Text, passwordTextBox.Password, "",
                        "", Settings.Default.DefaultRefreshInterval,
                        null,
                        !App.IsConnectedToPriteZaService, true);
                    break;
                case InstanceType.MySql:
                    serverVm = new quateRo.ViewModel.MySql.MySqlServerVmDt(
                        serverNameTextBox.Text,
                        userNameTextBox.Text, passwordTextBox.Password, "",
                        "", Settings.Default.DefaultRefreshInterval,
                        null,
                        !App.IsConnectedToPriteZaService, true);
                    break;
                case InstanceType.MariaDb:
                    serverVm = new quateRo.ViewModel.MariaDb.MariaDbServerVmDt(
                        serverNameTextBox.Text,
                        userNameTextBox.Text, passwordTextBox.Password, "", "",
                        Settings.Default.DefaultRefreshInterval, null,
                        !App.IsConnectedToPriteZaService, true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(instanceType), instanceType, null);
            }
            
            // Settings are copied after the switch, through the shared base type, so all three
            // kinds get the same timeouts and logging options.
            serverVm.QueryTimeoutSeconds = queryTimeoutSecondsPicker.Value ?? Settings.Default.QueryTimeoutSeconds;
            serverVm.RetryConnectionMinutes = retryConnectionMinutes.Value ?? Settings.Default.RetryConnectionMinutes;
            // the engine will not have this explosing in the settings GUI, so don't make it overide to false
            if (App.EngineVersion != App.EngineVersionEnum.Lite)
                serverVm.WriteToLog = (bool) checkWriteToLog.IsChecked;
            serverVm.BackgroundSamplingIntervalMinutes =
                Settings.Default.BackgroundSamplingIntervalMinutes;

            _mw = (MainWindow) Owner;
            _mw.AddNewServerVm(serverVm);
            App.CurrentConnections++;
            App.AddedConnections++;
            serverVm.Connect();
            serverVm.IsExpanded = true;
            serverVm.IsSelected = true;
        }

        /// <summary>
        /// Returns the Server element for this name and type in the servers XML, adding and saving
        /// a new one when none exists. Returns null when the name is empty or when any step throws.
        /// </summary>
        private XElement AddServerToFile(string username, string password, InstanceType instanceType, string guid)
        {
            if (String.IsNullOrEmpty(serverNameTextBox.Text)) 
                return null;

                IEnumerable<XElement> row;
                try
                {
                    // A match needs the same Type text and the same Name ignoring case; an element
                    // missing either attribute raises NullReferenceException, which the catch
                    // turns into a null result.
                    row = from server in App.ServersXMLFile.Descendants("Server")
                        where server.Attribute("Type").Value == instanceType.ToString() &&
                              server.Attribute("Name").Value.ToUpper() == serverNameTextBox.Text.ToUpper()
                        select server;

                    if (row.Any())
                    {
                        // An existing entry is returned as it is and nothing is saved, so the new
                        // GUID and form values are not written for it.
                        return row.First();
                    }

                    // New entries get the entered values plus fixed defaults. The password
                    // argument is already the protected hash, and null picker values give empty
                    // attribute strings.
                    var serverElement = new XElement("Server",
                        new XAttribute("Name", serverNameTextBox.Text),
                        new XAttribute("Type", instanceType.ToString()),
                        new XAttribute("Guid", guid),
                        new XAttribute("Year", ""),
                        new XAttribute("RefreshInterval", refreshIntervalSeconds.Value.ToString()),
                        new XAttribute("Username", username),
                        new XAttribute("Hash", password),
                        new XAttribute("WriteAlerts", "FALSE"),
                        new XAttribute("EnableAlerts", "true"),
                        new XAttribute("SendEmails", "FALSE"),
                        new XAttribute("QueryTimeoutSeconds", queryTimeoutSecondsPicker.Value.ToString()),
                        new XAttribute("RetryConnectionMinutes", retryConnectionMinutes.Value.ToString()),
                        new XAttribute("IgnoreReoccuringAlertMinutes", Settings.Default.IgnoreReoccuringAlertMinutes.ToString()),
                        new XAttribute("WriteToLog", "TRUE"),
                        new XAttribute("BackgroundSamplingIntervalMinutes", "1"),
                        new XAttribute("StoppedByUser", "false"),
                        new XAttribute("PerfmonInstanceOveride", ""),
                        new XAttribute("DetectDeadlockDetails", "true"),
                        new XAttribute("AllowClientHeavyQueries", "true"),
                        new XAttribute("MaintWindowDailyStartTime", "23:00"),
                        new XAttribute("MaintWindowDailyDurationHours", "0"),
                        new XAttribute("MaintWindowWeeklyDay", "Sunday"),
                        new XAttribute("MaintWindowWeeklyStartTime", "16:00"),
                        new XAttribute("MaintWindowWeeklyDurationHours", "0"),
                        new XAttribute("AlertsSnoozeTime", DateTime.MinValue.ToString("yyyyMMddHHmmss")),
                        new XAttribute("ServerGroup", App.DefaultServerGroupName),
                        // empty, unused
                        new XAttribute("OSUserName", ""),
                        new XAttribute("OSHash", "")
                        );

                    Debug.WriteLine("serverElement: " + serverElement.ToString());
                    App.ServersXMLFile.Add(serverElement);
                    // The whole document is saved to the path stored in the application's
                    // ServersFile property after every added server.
                    App.ServersXMLFile.Save(Application.Current.Properties["ServersFile"].ToString());
                // The wizard is hidden here as well as by the caller after success.
                Hide();
                return serverElement;
            }
            catch (Exception ex0)
            {
                Debug.WriteLine(ex0.Message);
                logger.Error(ex0, "Problem around ServersXMLFile.Add.");
                App.EnqueueException(ex0, "Problem around ServersXMLFile.Add");

                // The failure is logged and queued through App.EnqueueException, and the cursor is
                // reset; the caller still goes on to add the server to the UI with a null element.
                Cursor = Cursors.Arrow;
            }
            return null;
        }

        /// <summary>
        /// Treats Return as a click on the finish button: focus moves to it, then a Click routed
        /// event is raised on it, so its Click handlers run as for a mouse click. Other keys are
        /// ignored.
        /// </summary>
        private void pressFinishButton(KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            wizFinishButton.Focus();
            wizFinishButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, wizFinishButton));
        }

        private void serverNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            pressFinishButton(e);
        }

        private void passwordTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            pressFinishButton(e);
        }

        /// <summary>
        /// Each authentication choice clears the typed credentials. Windows and multi-factor
        /// options disable both boxes and show their info image; SQL and password options enable
        /// them. The null check covers the selection event firing during InitializeComponent,
        /// before the username box exists.
        /// </summary>
        private void authenticationTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (userNameTextBox == null)
            {
            }
            else
            {
                MfaWarningImage.Visibility = Visibility.Hidden;
                WindowsAuthInfoImage.Visibility = Visibility.Hidden;

                if (AuthTypeSqlServer.IsSelected || AuthTypePassword.IsSelected)
                {
                    userNameTextBox.Text = string.Empty;
                    passwordTextBox.Password = string.Empty;
                    userNameTextBox.IsReadOnly = false;
                    userNameTextBox.IsEnabled = true;
                    passwordTextBox.IsEnabled = true;
                }

                if (AuthTypeWindows.IsSelected)
                {
                    userNameTextBox.Text = string.Empty;
                    passwordTextBox.Password = string.Empty;
                    userNameTextBox.IsEnabled = false;
                    passwordTextBox.IsEnabled = false;
                    WindowsAuthInfoImage.Visibility = Visibility.Visible;
                }

                if (AuthTypeAADMFA.IsSelected)
                {
                    userNameTextBox.Text = string.Empty;
                    passwordTextBox.Password = string.Empty;
                    userNameTextBox.IsEnabled = false;
                    passwordTextBox.IsEnabled = false;
                    MfaWarningImage.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Clears any global cursor override and hides the window so it can be reused.
        /// </summary>
        private void wizCancelButton_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = null;
            Mouse.SetCursor(Cursors.Arrow);
            Hide();
        }

        /// <summary>
        /// Steps the three-grid wizard back one page. From page two the Back button is removed;
        /// from page three the Next button, removed on reaching page three, is restored.
        /// </summary>
        private void wizBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (GridWizard2.Visibility == Visibility.Visible)
            {
                GridWizard2.Visibility = Visibility.Hidden;
                GridWizard1.Visibility = Visibility.Visible;
                wizBackButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                GridWizard3.Visibility = Visibility.Hidden;
                GridWizard2.Visibility = Visibility.Visible;
                wizNextButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Entry point of the direct-connect flow; async void, so errors not handled inside
        /// TryAddServer and VerifyConnection are not returned to any caller.
        /// </summary>
        private async void wizConnectButton_Click(object sender, RoutedEventArgs e)
        {
            await TryAddServer();
        }

        /// <summary>
        /// Steps forward one page. Leaving page one shows Back; reaching page three removes Next,
        /// the last page.
        /// </summary>
        private void wizNextButton_Click(object sender, RoutedEventArgs e)
        {
            if (GridWizard1.Visibility == Visibility.Visible)
            {
                GridWizard1.Visibility = Visibility.Hidden;
                GridWizard2.Visibility = Visibility.Visible;
                wizBackButton.Visibility = Visibility.Visible;
            }
            else
            {
                GridWizard2.Visibility = Visibility.Hidden;
                GridWizard3.Visibility = Visibility.Visible;
                wizNextButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows only the authentication options the chosen server type supports and selects a
        /// default entry by index. Non-SQL-Server types also set the refresh interval to 10
        /// seconds. Oracle keeps the current authentication entry, and only the SQL Server branch
        /// re-enables the combo.
        /// </summary>
        private void ServerTypeCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // fail on loading, guard...
            if(AuthTypeWindows == null) return;

            // hide all - set to visible by type
            AuthTypeWindows.Visibility = Visibility.Hidden;
            // Every option is hidden first so that only those made visible by the matching branch
            // remain.
            AuthTypeSqlServer.Visibility = Visibility.Hidden;
            AuthTypeAADMFA.Visibility = Visibility.Hidden;
            AuthTypePassword.Visibility = Visibility.Hidden;

            if (ServerTypeCombo.SelectedValue.ToString().Contains("Azure SQL Database"))
            {
                AuthTypeSqlServer.Visibility = Visibility.Visible;

                // AAD type has limitations in the PaaS architecture including:
                // No naked access. MFA must be configured.
                // Commands in an automation job won't work, such as:
                // Invoke-SqlCmd
                // Start-AzSqlDatabaseExportOperation
                // Load from BACPAC file
                if (!App.IsConnectedToPriteZaService)
                {
                    AuthTypeAADMFA.Visibility = Visibility.Visible;
                }

                // Setting the index raises authenticationTypeCombo_SelectionChanged, which clears
                // the credential boxes.
                authenticationTypeCombo.SelectedIndex = 1;

                refreshIntervalSeconds.Value = 10;
            }
            else if (ServerTypeCombo.SelectedValue.ToString().Contains("PostgreSQL"))
            {
                AuthTypePassword.Visibility = Visibility.Visible;
                authenticationTypeCombo.SelectedIndex = 3;
                refreshIntervalSeconds.Value = 10;
            }
            else if (ServerTypeCombo.SelectedValue.ToString().Contains("MySQL") || ServerTypeCombo.SelectedValue.ToString().Contains("MariaDB"))
            {
                AuthTypePassword.Visibility = Visibility.Visible;
                authenticationTypeCombo.SelectedIndex = 3;
                refreshIntervalSeconds.Value = 10;
            }
            else if (ServerTypeCombo.SelectedValue.ToString().Contains("Oracle"))
            {
                AuthTypePassword.Visibility = Visibility.Visible;
                refreshIntervalSeconds.Value = 10;
            }
            else
            {
                AuthTypeWindows.Visibility = Visibility.Visible;
                AuthTypeSqlServer.Visibility = Visibility.Visible;

                if (authenticationTypeCombo != null) 
                    authenticationTypeCombo.IsEnabled = true;
            }
        }

        /// <summary>
        /// Records the choice of the direct path and switches to the SQL connection panel.
        /// </summary>
        private void Direct_OnClick(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ConnChoiceModalDirect");
            ShowSqlServerConnect();
        }

        /// <summary>
        /// Records the choice of the service path and switches to the service login panel,
        /// prefilled from settings.
        /// </summary>
        private void Server_OnClick(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ConnChoiceModalServer");
            ShowConnectServer();
        }
        
        /// <summary>
        /// Handles the end of a service connection attempt. An empty WcfConnectionError means
        /// success: the main window shows live servers, is activated, and the wizard hides.
        /// Otherwise the error is displayed unless Cancel was pressed. The wizard calls Activate on
        /// itself in every case.
        /// </summary>
        public async void ConnectionAttemtComplete(object sender, EventArgs e)
        {
            IsTryingToConnect = false;
            BusyIndicator1.IsBusy = false;
            Cursor = Cursors.Arrow;
           
            _mw = (MainWindow) Owner;

            if (string.IsNullOrEmpty(_mw.WcfConnectionError))
            {
                await _mw.ShowLiveServers();
                _mw.Activate();
                Hide();
            }
            else if (!IsCancelled)
            {
                DisplayError(_mw.WcfConnectionError);
            }

            Activate();
        }
        
        /// <summary>
        /// Starts the service connection with a wait cursor and busy indicator. Neither is cleared
        /// here; ConnectionAttemtComplete or Reset clears them.
        /// </summary>
        private async void Connect_OnClick(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ServiceConnectClick");
            Cursor = Cursors.Wait;
            BusyIndicator1.IsBusy = true;

            _mw = (MainWindow) Owner;
            IsTryingToConnect = true;
            IsCancelled = false;
            ToolTip = "";
            string hashedPw = "";
            if (Password.Password.Length > 0)
            {
                // The service password is encoded with Helper.StringEncode, not with ProtectPw,
                // which is used for passwords written to the local servers file.
                hashedPw = priteZaCommon.Helper.StringEncode(Password.Password);
            }

            await _mw.ConnectToWcf(IpAddress.Text, ServiceRole.Text, hashedPw);
        }

        /// <summary>
        /// Shows a service error in the Error text block and tooltip, swapping the wizard grid for
        /// the error grid, and logs it.
        /// </summary>
        public void DisplayError(string errorString)
        {
            GridDirectError.Visibility = Visibility.Visible;
            GridDirectWizard.Visibility = Visibility.Collapsed;
            Error.Text = errorString;
            ToolTip = errorString;
            Debug.WriteLine(errorString);
            logger.Info(errorString);
        }

        /// <summary>
        /// Setting IsCancelled before hiding makes a later ConnectionAttemtComplete skip showing
        /// its error.
        /// </summary>
        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ServiceConnectCancelClick");
            IsTryingToConnect = false;
            IsCancelled = true;
            _mw = (MainWindow) Owner;
            _mw.Activate();
            Hide();
        }

        /// <summary>
        /// Raises a Click on the Ok button after focusing it, in the same way pressFinishButton
        /// does for the direct form.
        /// </summary>
        private void pressServiceFinishButton(KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            Ok.Focus();
            Ok.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, Ok));
        }

        /// <summary>
        /// Return submits the service login through the Ok button; Escape hides the window without
        /// setting IsCancelled.
        /// </summary>
        private void ConnectService_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                pressServiceFinishButton(e);
            }
            else if (e.Key == Key.Escape)
            {
                Hide();
            }
        }

        private void TryAgain_OnClick(object sender, RoutedEventArgs e)
        {
           Reset();
        }

        /// <summary>
        /// Returns from the error grid to the wizard grid and clears the busy indicator and error
        /// text, leaving typed values in place.
        /// </summary>
        public void Reset()
        {
            BusyIndicator1.IsBusy = false;
            GridDirectWizard.Visibility = Visibility.Visible;
            GridDirectError.Visibility = Visibility.Collapsed;
            Error.Text = "";
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            ShowSqlServerConnect();
        }

        /// <summary>
        /// Close is used here instead of Hide; under WPF a closed window cannot be shown again.
        /// </summary>
        private void CloseWindowButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens a LoginHelper window for the selected server type, defaulting to SQL Server when
        /// none of the listed options is selected. Marking the event handled stops the mouse-up
        /// from bubbling further.
        /// </summary>
        private void PermissionsInfoImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            InstanceType loginType = InstanceType.SqlServer;
            if (ServerTypeOptionAzure.IsSelected)
            {
                loginType = InstanceType.AzureSql;
            }
            else if (ServerTypeOptionMySql.IsSelected)
            {
                loginType = InstanceType.MySql;
            }
            else if (ServerTypeOptionMariaDb.IsSelected)
            {
                loginType = InstanceType.MariaDb;
            }
            else if (ServerTypeOptionPg.IsSelected)
            {
                loginType = InstanceType.Postgres;
            }

            LoginHelper viewer = new LoginHelper(loginType);
            viewer.Show();
            e.Handled = true;
        }
    }
}
