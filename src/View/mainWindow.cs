/*
 * Wires the main window to the remote service through the shared App.PriteZaServerProxy:
 * connecting and subscribing, retrying after channel faults, loading server options, syncing
 * configured servers into the tree, and running the service menu commands. ConnectToWcf is the
 * central path: it builds the proxy, subscribes, records role and licence state, then switches the
 * UI to service mode or falls back to the connect dialog or a silent retry. TryReconnectWcf and
 * ConnectToWcf call each other, and the ServiceFaultRetrys counter decides when this loop stops
 * and the dialog is shown. The fields _isBusyConnectingWcf, _isTryingReconnectWcf and
 * _isGettingServiceOptions stop a second call from running while one is already in progress. Most
 * command CanExecute handlers enable service actions only when connected and the role is not a
 * reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;

namespace quateRo.View
{
public partial class MainWindow
{
/// <summary>
/// Fills the instance list either from the service's history or, when not connected, through
/// PopulateInstanceList.
/// </summary>
private void InitializeLogOpenUI()
{
    if (App.IsConnectedToPriteZaService)
    {
        // The returned dictionary is keyed by instance name; only its keys are used here, and the
        // HistoryInstanceDate lists are ignored.
        _serviceHistoryAvailable = App.PriteZaServerProxy.Service.RequestHistoryAvailable();

        // The list is cleared and rebuilt on each call, and the Contains check keeps each instance
        // name in it only once.
        _listLoggedInstances.Clear();
        foreach (KeyValuePair<string, List<HistoryInstanceDate>> entry in _serviceHistoryAvailable)
        {
            if (!_listLoggedInstances.Contains(entry.Key))
            {
                _listLoggedInstances.Add(entry.Key);
            }
        }

        // The ItemsSource assignment is queued on the control's dispatcher so it runs on the UI
        // thread whatever thread calls this method.
        this.ListInstances.Dispatcher.BeginInvoke(new Action(delegate()
        {
            this.ListInstances.ItemsSource = _listLoggedInstances;
        }));
    }
    else
    {
        PopulateInstanceList();
    }
}

/// <summary>
/// If connected to server then collect server options.
/// </summary>
public async Task GetServerOptions()
{
    // Reentrancy guard: a second caller returns at once without waiting, so it may find
    // App.ServiceOptionsData still null.
    if (_isGettingServiceOptions)
    {
        return;
    }

    _isGettingServiceOptions = true;
    try
    {
        App.ServiceOptionsData = await App.PriteZaServerProxy.Service.RequestServiceOptions();

        if (App.ServiceOptionsData == null)
        {
            System.Diagnostics.Debug.WriteLine("ServiceOptionsData is null!");
        }
        
    }
    catch (Exception ex)
    {
        logger.Error(ex);
    }

    // Any exception is caught above, so the flag is always cleared and later calls can fetch
    // again.
    _isGettingServiceOptions = false;
}

public void ShowConnectToPriteZaService(bool isReconnecting=false)
{
    // One dialog instance is reused while it is alive; Reset prepares an existing one for another
    // attempt.
    if (_connectServiceDialog == null)
    {
        _connectServiceDialog = new ConnectService(isReconnecting);

        // The dialog listens to WcfConnectionComplete, which OnWcfConnectionComplete raises at the
        // end of ConnectToWcf, so it learns the outcome of each attempt.
        this.WcfConnectionComplete += this._connectServiceDialog.ConnectionAttemtComplete;

        // Clearing the field on close means the next call builds a new dialog and does not reuse a
        // closed window.
        _connectServiceDialog.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _connectServiceDialog = null;
        };
        _connectServiceDialog.Owner = this;
    }
    else
    {
        _connectServiceDialog.Reset();
    }

    // Shows the error from the last ConnectToWcf attempt, if any, before the dialog opens.
    if (!string.IsNullOrEmpty(WcfConnectionError))
    {
        _connectServiceDialog.DisplayError(WcfConnectionError);
    }
    // WPF's ShowDialog refuses a window that is already visible, so the reused dialog is hidden
    // before it is shown modally again.
    _connectServiceDialog.Hide();
    _connectServiceDialog.ShowDialog();

    // If not connected to the service and no servers listed then populate from the local xml
    if (!App.IsConnectedToPriteZaService && EnvVm.ServerVmsMasterList.Count == 0)
    {
        PopulateTreeViewFromLocalXml();
    }
}

/// <summary>
/// Sends the whole in-memory servers XML document to the service; failures are logged and not
/// rethrown.
/// </summary>
public void SaveServersXmlToService()
{
    var serversMeta = new ServersMeta();
    serversMeta.ServersXMLFile = App.ServersXMLFile;

    try
    {
        System.Diagnostics.Debug.WriteLine("Sending SaveServersXmlToService()");
        App.PriteZaServerProxy.Service.SaveServers(serversMeta);
    }
    catch (Exception ex)
    {
        logger.Error(ex);
    }
}

public async Task ConnectToWcf(string ip, string u, string encodedPassword)
{
    // Guard so overlapping connect attempts, such as one from the dialog and one from a fault
    // retry, do not build two proxies.
    if (_isBusyConnectingWcf)
    {
        return;
    }

    _isBusyConnectingWcf = true;

    try
    {
        
        // These three fields are stored before validation so TryReconnectWcf can later reconnect
        // with the same address, role and encoded password.
        _serviceUserRole = u;
        _serviceUserEncodedPWord = encodedPassword;
        _serviceIp = ip;
        this.WcfConnectionError = string.Empty;

        // An empty username ends the attempt here; the finally block still clears the busy flag,
        // but no UI update or completion event follows.
        if (string.IsNullOrEmpty(u))
        {
            this.WcfConnectionError += "No username specified\n";
        }

        if (!string.IsNullOrEmpty(this.WcfConnectionError))
        {
            return;
        }

        // The proxy constructor writes any setup error into WcfConnectionError through the ref
        // argument; an empty string afterwards means the proxy was built.
        App.PriteZaServerProxy = new WcfProxy<priteZaCommon.IWcfService>(_serviceIp, ref this.WcfConnectionError);

        if (WcfConnectionError == string.Empty)
        {
            // A 5-second timeout keeps the subscribe handshake from blocking long; the finally
            // block below sets it back to 1 minute.
            App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 0, 5));
            try
            {
                // Check version of priteZaService matches - since 3.9.9p
                System.Diagnostics.Debug.WriteLine("Exe version: " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
                logger.Info("Attempting to subscribe to service...");
                // Subscribe returns an error text, and an empty string means success; the client's
                // entry-assembly version is sent with the role and encoded password.
                WcfConnectionError =
                    await App.PriteZaServerProxy.Service.Subscribe(_serviceUserRole, _serviceUserEncodedPWord, false, System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(), App.WinPrincipals);

                if (WcfConnectionError != "")
                {
                    logger.Info("Server subscribe error: " + WcfConnectionError);

                    // On a rejected subscription the proxy is unsubscribed, disposed and cleared
                    // so no half-open proxy stays on App.
                    App.PriteZaServerProxy.Service.Unsubscribe();
                    App.PriteZaServerProxy.Dispose();
                    App.PriteZaServerProxy = null;

                    App.SetDisconnectedFromPritezaServer(WcfConnectionError);
                }
                else
                {
                    ConnectedToWcfAt = DateTime.Now;
                    // Faulted is wired to HandleServiceFaulted, which starts the TryReconnectWcf
                    // retry loop when the channel fails.
                    App.PriteZaServerProxy.InternalProxy.Faulted += this.HandleServiceFaulted;
                    
                    App.PriteZaServerProxy.SqlServerStopped += this.HandleServiceSqlServerStopped;
                    App.PriteZaServerProxy.SqlServerStarted += this.HandleServiceSqlServerStarted;
                    App.ServiceRoleIsReader = false;
                    // The reader check ignores case, so "Reader" and "READER" both match; readers
                    // also get their allowed group names added to App.AllowedServerGroups, which
                    // SyncServiceServersToTree filters on.
                    if (_serviceUserRole.ToUpper().Contains("READER"))
                    {
                        App.ServiceRoleIsReader = true;
                        List<ServerGroup> g = await App.PriteZaServerProxy.Service.GetServerGroups(App.WinPrincipals);
                        foreach (ServerGroup group in g)
                        {
                            App.AllowedServerGroups.Add(group.name);
                            Console.WriteLine("Server giving access to group: " + group.name);
                        }
                    }
                    string serviceAccount = await App.PriteZaServerProxy.Service.RequestServiceAccount();
                    string serverAssemblyVersion = await App.PriteZaServerProxy.Service.RequestServerAssemblyVersion();
                    PriteZaServerStatus = await App.PriteZaServerProxy.Service.RequestpriteZaServerStatus();

                    // A licensee lookup failure is logged only and does not abort the connection.
                    try
                    {
                        App.ServerLicensee = await App.PriteZaServerProxy.Service.RequestServerLicensee();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }

                    if (EnvVm.EntVm != null)
                    {
                        EnvVm.EntVm.Clear();
                        this.Enterprise1.UpdateUI();
                        EnvVm.EntVm.ServiceAccount = serviceAccount;
                        EnvVm.EntVm.ServiceVersion = serverAssemblyVersion;
                        EnvVm.EntVm.ConnectedText = "Connected [" + _serviceIp + "]";
                    }
                    logger.Info("Connected to server, version: " + serverAssemblyVersion + ", running under account: " + serviceAccount);

                    // Connection state and the "server" run mode are saved only after all the
                    // service queries above have succeeded.
                    App.IsConnectedToPriteZaService = true;
                    App.DisconnectedFromPriteZaServiceWithExceptionMessage = null;
                    Properties.Settings.Default.ConnectedServiceVersion = serverAssemblyVersion;
                    Properties.Settings.Default.PreviousRunConnMode = "server";
                    Properties.Settings.Default.Save();

                    // A successful connection resets the fault counter, so a later fault starts a
                    // fresh series of retries.
                    ServiceFaultRetrys = 0; // reset on successful connection
                    // An expiry date is only checked when it is later than DateTime.MinValue, so
                    // an unset date never counts as expired; the demo date applies to demo
                    // licences and the licence date to all others.
                    if ((PriteZaServerStatus.IsDemoLicense && PriteZaServerStatus.DemoExpiryDt > DateTime.MinValue && PriteZaServerStatus.DemoExpiryDt < DateTime.Now)
                        || (!PriteZaServerStatus.IsDemoLicense && PriteZaServerStatus.LicenseExpiryDt > DateTime.MinValue && PriteZaServerStatus.LicenseExpiryDt < DateTime.Now))
                    {
                        ShowServiceStatusDialog();
                    }

                    await App.GetServerGroups();
                }
            }
            catch (Exception ex)
            {
                this.WcfConnectionError = "Can't connect to service: \n" + ex.Message;
                System.Diagnostics.Debug.WriteLine(this.WcfConnectionError);
                logger.Info(ex, WcfConnectionError);
                App.SetDisconnectedFromPritezaServer(this.WcfConnectionError);
            }
            finally
            {
                // Runs on success and failure alike; the proxy is null here only when a rejected
                // subscription disposed it.
                if (App.PriteZaServerProxy != null)
                {
                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
                }
            }
        }

        try
        {
            if (this.NewServerWizard1 != null)
            {
                this.NewServerWizard1.BusyIndicator1.IsBusy = false;
            }

            // From here the UI follows the result: service mode on success, otherwise the connect
            // dialog or a silent retry, depending on ServiceFaultRetrys.
            if (App.IsConnectedToPriteZaService)
            {
                if (this.NewServerWizard1 != null)
                {
                    this.NewServerWizard1.Close();
                }

                this.SetTitle(string.Format("SERVICE ({0})", this._serviceUserRole));
                this.ServiceLogsMenuItem.IsEnabled = true;
                this.ConnectionModeCombo.SelectedIndex = 1;
                this.ServiceOptionsMenuItem.IsEnabled = true;
                this.ServiceStatusMenuItem.IsEnabled = true;
                this.ReconnectServiceButton.Visibility = Visibility.Visible;

                // Unlike the reader check, this Contains test is case-sensitive, so only roles
                // containing "Admin" exactly get the sample-interval combo and the Add Server
                // button.
                if (_serviceUserRole.Contains("Admin"))
                {
                    this.SqlServerDashboard1.comboBoxSampleSeconds.IsEnabled = true;
                    this.AddServerButton.Visibility = Visibility.Visible;
                }
                else
                {
                    this.SqlServerDashboard1.comboBoxSampleSeconds.IsEnabled = false;
                    this.AddServerButton.Visibility = Visibility.Collapsed;
                }

                // Connection details are saved to user settings only after a successful
                // connection, so a failed attempt never overwrites the last good ones.
                Properties.Settings.Default.ServiceIpAddress = _serviceIp;
                Properties.Settings.Default.ServiceRole = _serviceUserRole;
                Properties.Settings.Default.ServicePw = _serviceUserEncodedPWord;
                Properties.Settings.Default.Save();

                await InitializeMinidbaServiceWhereEnabled();
                _wcfConnectionCheckTimer.Start();
                if (EnvVm.EntVm != null)
                    {
                    await EnvVm.EntVm.GetAlertsHistory();
                 }
                    
                // The index manager proxy is subscribed to the service's index job and schema
                // events; the trigger, event and query store managers are rebuilt on each
                // successful connection.
                App.IndexManager = new IndexManagerProxy(App.LocalAppDataFolder + "\\Index Jobs\\");
                App.PriteZaServerProxy.IndexJobUpdated += ((IndexManagerProxy)App.IndexManager).JobStatusChange;
                App.PriteZaServerProxy.GotDbSchema += ((IndexManagerProxy)App.IndexManager).GotDbSchema;

                App.TriggerManager = new TriggerManagerProxy(false);
                App.ExEventManager = new ExEventManagerProxy();
                App.QueryStoreManager = new QueryStoreManagerProxy();
                // Tell the index dashboard to reload if connecting to different server
                if (IndexDash1 != null)
                {
                    IndexDash1.ReloadUi();
                }
            }
            else
            {
                this.ServiceLogsMenuItem.IsEnabled = false;
                // ServiceFaultRetrys is 0 for a user-started attempt, so the connect dialog is
                // shown; 1 or 2 means TryReconnectWcf called this, so a silent retry follows; at 3
                // or more neither branch runs.
                if (ServiceFaultRetrys == 0)
                {
                    this.SqlServerDashboard1.comboBoxSampleSeconds.IsEnabled = true;
                    this.ConnectionModeCombo.SelectedIndex = 0;
                    if (this.NewServerWizard1 != null)
                    {
                        this.NewServerWizard1.Close();
                        NewServerWizard1 = null;
                    }

                    // The modal dialog blocks here, so the busy flag is cleared first to let its
                    // connect attempts run.
                    _isBusyConnectingWcf = false;
                    // If the dialog is open and still trying to connect, only the new error is
                    // shown in it; otherwise the dialog is shown or built again.
                    if (this._connectServiceDialog == null)
                    {
                        ShowConnectToPriteZaService();
                    }
                    else if (!this._connectServiceDialog.ConnectAttemptIsCancelled && this._connectServiceDialog.IsTryingToConnect)
                    {
                        this._connectServiceDialog.DisplayError(this.WcfConnectionError);
                    }
                    else
                    {
                        ShowConnectToPriteZaService();
                    }
                }
                else if (ServiceFaultRetrys < 3)
                {
                    // Both guard flags are cleared first because this ConnectToWcf call is still
                    // inside a TryReconnectWcf call, whose guard would otherwise reject the nested
                    // retry.
                    logger.Info("Silently retrying connection to Server (no popup window). _serviceFaultRetrys: " + ServiceFaultRetrys.ToString());
                    _isBusyConnectingWcf = false;
                    _isTryingReconnectWcf = false;
                    await TryReconnectWcf();
                }
            }

            // Listeners, including the connect dialog, get the completion event on success and on
            // every failure path that reaches this block.
            this.UpdateSettingServerWarning();
            OnWcfConnectionComplete(new EventArgs());
        }
        catch (Exception ex)
        {
            logger.Error(ex);
            App.EnqueueException(ex, "");
        }

        UpdateNonLiteEditionUi();
        
    }
    catch (Exception ex)
    {
        logger.Error(ex);
    }
    finally
    {
        _isBusyConnectingWcf = false;
    }
}

protected virtual void OnWcfConnectionComplete(EventArgs e)
    {
        // The handler is copied to a local first so a listener unsubscribing between the null
        // check and the call cannot cause a null invocation.
        EventHandler handler = this.WcfConnectionComplete;
        if (handler != null)
        {
            handler(this, e);
        }
    }

public async Task SyncServiceServersToTree()
{
    // Get servers in servers config.
    if (App.ServersXMLFile != null)
    {
        List<System.Xml.Linq.XElement> serversList = new List<System.Xml.Linq.XElement>();
        // Ordering by the Name attribute assumes every Server element has one; a missing attribute
        // throws here before any server is added.
        var allXmlServers = App.ServersXMLFile.Descendants("Server").OrderBy(server => server.Attribute("Name").Value);

        // If not in server options data then request from server.
        if (App.ServiceOptionsData == null)
        {
            await GetServerOptions();
        }

        // Based on group membership exclude servers not in list of allowed servers.
        if (App.ServiceRoleIsReader && (App.ServiceOptionsData == null || App.ServiceOptionsData.RequireExplicitGroupMembership))
        {
            // For readers the XML list is narrowed to instances whose group is in
            // App.AllowedServerGroups. If options could not be loaded, explicit group membership
            // is assumed.
            List<ServerGroupInstance> g = await App.PriteZaServerProxy.Service.GetServerGroupsInstances();
            var allowedInstances = g.Where(x => App.AllowedServerGroups.Contains(x.groupname)).Select(x => x.instancename).ToList();
            serversList = allXmlServers.Where(x => allowedInstances.Contains(x.Attribute("Name").Value)).ToList();
        }
        else
        {
            foreach (var instance in allXmlServers)
            {
                serversList.Add(instance);
            }
        }

        // The licence states are kept in _serviceServerLicenseStates for other code; nothing in
        // this method reads them.
        List<ServerLicenseState> s = await App.PriteZaServerProxy.Service.RequestServerLicenseStates();
        _serviceServerLicenseStates = s;
        // Add server node from xml if not already in ServerVmsMasterList -> treeview
        foreach (var server in serversList)
        {
            // Names are upper-cased before comparison, so an XML entry differing only in case from
            // an existing tree node is not added twice.
            var stringName = server.Attribute("Name").Value.ToUpper();

            if (EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().ToList().FirstOrDefault(x => x.Name == stringName) == null)
            {
                // Each node has its own try, so one malformed server element is logged and queued,
                // and the loop carries on with the rest.
                try
                {
                    // The Type checks are independent ifs; "sql" and "azure" are also accepted as
                    // alternative spellings, and an unknown type adds nothing.
                    if (server.Attribute("Type").Value == priteZaCommon.InstanceType.SqlServer.ToString()
                        || server.Attribute("Type").Value == "sql")
                    {
                        AddSqlServer(server);
                    }

                    if (server.Attribute("Type").Value == priteZaCommon.InstanceType.AzureSqlServer.ToString()
                        || server.Attribute("Type").Value == "azure")
                    {
                        AddAzureServer(server, false);
                    }

                    if (server.Attribute("Type").Value == priteZaCommon.InstanceType.Postgres.ToString())
                    {
                        AddPgServer(server, false);
                    }

                    if (server.Attribute("Type").Value == priteZaCommon.InstanceType.MySql.ToString())
                    {
                        AddMySqlServer(server, false);
                    }
                    
                    if (server.Attribute("Type").Value == priteZaCommon.InstanceType.MariaDb.ToString())
                    {
                        AddMariaDbServer(server, false);
                    }
                    
                }
                catch (Exception ex)
                {
                    logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Exception: \n" + ex);
                    App.EnqueueException(ex, "mainwindow Window_Loaded, Reading conf.xml failed while reading a node");
                }
            }
        }
    }
}

private async Task BindFirstDashboard()
{
    // Select the enterprise node
    this.EnvVm.EntVm.IsSelected = true;
}

private void ShowInitialNode()
{
    // Returns at once if the load has already set a UI element.
    if (this.LoadHasSetUiElement)
    {
        return;
    }

    try
    {
        // Set the initial UI server node, this must also trigger binding the server dashboard via OnPropertyChanged for IsSelected
        TreeViewItemVM sele = null;
        // Assumes the tree source holds at least one root; an empty list throws and is logged by
        // the catch below.
        var root = EnvVm.TreeviewSourceVmList[0];

        if (root is quateRo.ViewModel.Sql.SqlServerVMDt || root is quateRo.ViewModel.Azure.DesktopAzureServerVM)
        {
            sele = (TreeViewItemVM) root;
        }
        else
        {
            // The loop runs from the last child down to index 0, so the final pick is the first
            // matching child. For children [Azure, Sql, Sql] sele ends as the Azure node, and
            // nothing is selected.
            for (int i = root.Children.Count - 1; i >= 0; i--)
            {
                if (root.Children[i] is quateRo.ViewModel.Sql.SqlServerVMDt || root.Children[i] is quateRo.ViewModel.Azure.DesktopAzureServerVM)
                {
                    sele = (TreeViewItemVM)root.Children[i];
                }
            }
        }
        // Only a SQL Server node is selected; an Azure pick is left unselected.
        if (sele != null && sele is quateRo.ViewModel.Sql.SqlServerVMDt)
        {
            sele.IsSelected = true;
        }
    }
    catch (Exception ex)
    {
        logger.Error(ex);
    }
}

private void ExpandIfSingleNode()
{
    // The initial node is only chosen automatically when exactly one server is registered.
    if (EnvVm.ServerVmsMasterList.Count == 1)
    {
        ShowInitialNode();
    }
}

// Handling WCF Channel timeout
private async void HandleServiceFaulted(object o, EventArgs e)
 {
     logger.Info("HandleServiceFaulted");
    // The reconnect is queued on the window's dispatcher, so TryReconnectWcf runs on the UI thread
    // whatever thread raised Faulted.
    await this.Dispatcher.BeginInvoke(new Action( async delegate()
    {
        await TryReconnectWcf();
    }));
 }

public async Task TryReconnectWcf()
 {
     // Guard so multiple fault events or a manual reconnect during a retry start only one
     // reconnect loop.
     if (_isTryingReconnectWcf)
     {
         return;
     }

    _isTryingReconnectWcf = true;

     logger.Info(string.Format("TryReconnectWcf, serviceFaultRetrys: {0}", this.ServiceFaultRetrys));
     try
     {
         // The old proxy is torn down and the connected flag cleared before any new attempt, so
         // commands are disabled while reconnecting.
         await DisconnectWcfProxy();
         App.IsConnectedToPriteZaService = false;
         await this.Dispatcher.BeginInvoke(new Action(delegate()
         {
             this.ServiceLogsMenuItem.IsEnabled = false;
         }));
         
         // Counts attempts: a fault gives 1 and 2 on the first two calls, and each runs
         // ConnectToWcf; if those fail, the third call reaches 3 and stops.
         ServiceFaultRetrys++;
         if (ServiceFaultRetrys < 3)
         {
             logger.Info(string.Format("TryReconnectWcf calling ConnectToWcf, _serviceFaultRetrys: {0}", this.ServiceFaultRetrys));
             await ConnectToWcf(_serviceIp, _serviceUserRole, _serviceUserEncodedPWord);
         }
         else
         {    
            logger.Info("Giving up retrying to connect after 2 attempts");
            // The counter is reset so a later manual attempt through the dialog takes the
            // user-driven path in ConnectToWcf.
            this.ServiceFaultRetrys = 0;

            // TryReconnectWcf was triggering a failed ConnectToWcf
            _isTryingReconnectWcf = false;

            await this.Dispatcher.BeginInvoke(new Action(delegate()
            {
                // The dialog is opened with isReconnecting set; it is queued on the dispatcher,
                // and the guard was cleared first so attempts from the dialog are not rejected.
                ShowConnectToPriteZaService(true);
            }));
         }

         
     }
     catch (Exception ex)
     {
         logger.Error(ex);
     }
    finally
    {
        // Holding the flag for another second after each attempt absorbs fault events that arrive
        // soon after.
        await Task.Delay(1000);
        _isTryingReconnectWcf = false;
     }
    }

private void HandleServiceSqlServerStopped(string serverName)
 {
     logger.Info("HandleServiceSqlServerStopped for server: " + serverName);
 }

 private void HandleServiceSqlServerStarted(string serverName)
 {
     logger.Info("HandleServiceSqlServerStarted for server: " + serverName);
 }

 private async void HandleEnterpriseRefresh(object sender, EventArgs e)
 {
    await this.Dispatcher.InvokeAsync(CommandManager.InvalidateRequerySuggested);
 }

private void ServiceOptions_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
{
    // UI element will be enabled by the service log connect combo
    if (App.IsConnectedToPriteZaService && !App.ServiceRoleIsReader)
    {
        e.CanExecute = true;
    }
    else
    {
        e.CanExecute = false;
    }
}

private void ServiceOptions_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
 {
    // Opens the settings bar and reuses a single PerfDataLogging control, created on first use.
    this.SettingsBar.IsSelected = true;
    if (PerfDataLogging1 == null)
    {
        PerfDataLogging1 = new quateRo.View.Settings.PerfDataLogging();
    }
    AddSettingControlToContainer(PerfDataLogging1, "Performance Data Logging (" + App.AppTitleShort + " Server)");

    // Expands the server settings section when connected, or the desktop section otherwise.
    this.ExpandSettingsForServerConnectionStatus();
}

private void ServiceReconnect_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
{
    if (App.IsConnectedToPriteZaService)
    {
        e.CanExecute = true;
    }
    else
    {
        e.CanExecute = false;
    }
}

private async void ServiceReconnect_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
 {
    // Have to defer this through the dispatcher because binding PriteZaServerProxy to the 
    // ServiceEnabledconfigControlProxyBinding requires this thread to be free
    await this.Dispatcher.BeginInvoke(new Action(async delegate()
    {
        await TryReconnectWcf();
    }));

 }

public void ExpandSettingsForServerConnectionStatus()
 {
     //If service connection close and re-open settings
     if (App.IsConnectedToPriteZaService)
     {
         // Exactly one of the two expanders is open at a time, chosen by the current connection
         // state.
         this.SettingsDesktopExpander.IsExpanded = false;
         this.SettingsServerExpander.IsExpanded = true;
     }
     else
     {
         this.SettingsDesktopExpander.IsExpanded = true;
         this.SettingsServerExpander.IsExpanded = false;
     }
}

private void ServiceStatus_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
{
    // UI element will be enabled by the service log connect combo
    if (App.IsConnectedToPriteZaService && !App.ServiceRoleIsReader)
    {
        e.CanExecute = true;
    }
    else
    {
        e.CanExecute = false;
    }
}

private async void ServiceStatus_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
{
    try
    {
        if (App.IsConnectedToPriteZaService)
        {
            // The status is refreshed with a short 4-second timeout, then set back to 60 seconds.
            // If the refresh fails, the dialog shows the last status held in PriteZaServerStatus.
            App.PriteZaServerProxy.SetProxyTimeout(TimeSpan.FromSeconds(4));
            PriteZaServerStatus = await App.PriteZaServerProxy.Service.RequestpriteZaServerStatus();
        }
    }
    catch (Exception ex)
    {
        logger.Error(ex);
    }
    App.PriteZaServerProxy.SetProxyTimeout(TimeSpan.FromSeconds(60));
    ShowServiceStatusDialog();
}

public void ShowServiceStatusDialog()
{
    // A new status window is created on each call and bound to the last fetched status, so it
    // shows whatever ConnectToWcf or ServiceStatus_Executed last stored.
    this._serviceStatusWindow = new ServiceStatus();
    _serviceStatusWindow.DataContext = PriteZaServerStatus;
    _serviceStatusWindow.ShowDialog();
}

private void ServiceInfoLog_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
{
     // UI element will be enabled by the service log connect combo
     if (App.IsConnectedToPriteZaService && !App.ServiceRoleIsReader)
		{
             e.CanExecute = true;
		}
        else
        {
            e.CanExecute = false;
        }
}

public async Task RequestServerLog(string logType)
{
    if (!App.IsConnectedToPriteZaService)
    {
        return;
    }

    // The log type and text are kept in fields; the text is cleared first so a failed request
    // leaves no stale content in them.
    _serverLogType = logType;
    _serverLogContent = "";
    this.Cursor = Cursors.Wait;

    try
    {
        // One log window is reused across requests and shown again if it was closed or hidden.
        if (_logWindow == null)
        {
            _logWindow = new ServiceLogReader();
        }
        if (!_logWindow.IsVisible)
        {
            _logWindow.Show();
        }

        // The service call runs through Task.Run, and the wait cursor stays until the text has
        // been set.
        await Task.Run(async () => this._serverLogContent = await App.PriteZaServerProxy.Service.RequestServiceLog(logType));
        _logWindow.SetText(_serverLogType, _serverLogContent, LogReaderType.Standard);

        
    }
    catch (Exception ex)
    {
        logger.Error(ex);
    }

    // The cursor is restored after the try/catch, so it is reset even when the request fails.
    this.Cursor = Cursors.Arrow;
}

private async void ServiceInfoLog_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
{
    await RequestServerLog("info");
}

private void ServiceErrorLog_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
 {
     // UI element will be enabled by the service log connect combo
     if (App.IsConnectedToPriteZaService && !App.ServiceRoleIsReader)
         {
             e.CanExecute = true;
         }
        else
        {
            e.CanExecute = false;
        }
 }

private async void ServiceErrorLog_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
{
    await RequestServerLog("error");
}      

private void Options_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
{
    e.CanExecute = true;
}

private void Options_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
{
    quateRo.View.Sql.Options dlg= new quateRo.View.Sql.Options();
    
    // Configure the dialog box
    dlg.Owner = this;

    dlg.LoadOptions();

    // Open the dialog box modally
    try
    {
        bool? optionsBool = dlg.ShowDialog();
    }
    catch (Exception ex)
    {
        App.EnqueueException(ex, "error waiting for options dialog: bool? optionsBool = dlg.ShowDialog(); ");
        logger.Error(ex, "error waiting for options dialog");
    }

    dlg = null;
}

private void Help_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
{
    e.CanExecute = true;
}

private void Help_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
{
    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(Infrastructure.Common.appGettingStartedUri);
    System.Diagnostics.Process.Start(psi);
    e.Handled = true;
}

private void ConnectDb_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
{
    // Readers cannot register databases; ServiceRoleIsReader keeps its last value even after a
    // disconnect.
    if (App.ServiceRoleIsReader)
		{
        e.CanExecute = false;
		}
        else
        {
            e.CanExecute = true;
        }
}


private void ConnectDb_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
{
     RegisterServer("","");
}

private void StartAll_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
{
    // Returning early leaves CanExecute at its default of false while the environment view model
    // is not yet built.
    if (EnvVm == null)
    {
        return;
    }

    // if Server mode - has ServiceConf section
    if (App.IsConnectedToPriteZaService)
    {
        // In service mode readers can never start servers, and only SQL Server nodes without a
        // live connection count.
        if (App.ServiceRoleIsReader)
			{
            e.CanExecute = false;
			}
            else
            {
                bool connectableServers = false;
                foreach (TreeViewItemVM node in EnvVm.ServerVmsMasterList)
                {
                    if (node is quateRo.ViewModel.Sql.SqlServerVMDt)
                    {
                        quateRo.ViewModel.Sql.SqlServerVMDt sqlServerVm = node as quateRo.ViewModel.Sql.SqlServerVMDt;
                        if (sqlServerVm.ServerModel == null || !sqlServerVm.ServerModel.IsConnected)
                        {
                            connectableServers = true;
                        }
                    }
                }
                e.CanExecute = connectableServers;
            }
    }
    else
    {
        // if no servers in list then false
        bool connectableServers = false;
        // In desktop mode both SQL Server and Azure nodes count; any node whose model is missing
        // or not connected enables the command.
        foreach (TreeViewItemVM node in EnvVm.ServerVmsMasterList)
        {   
            if (node is quateRo.ViewModel.Sql.SqlServerVMDt)
            {
                quateRo.ViewModel.Sql.SqlServerVMDt sqlServerVm = (quateRo.ViewModel.Sql.SqlServerVMDt)node;
                if (sqlServerVm.ServerModel == null || !sqlServerVm.ServerModel.IsConnected)
                {
                    connectableServers = true;
                }
            }
            if (node is quateRo.ViewModel.Azure.DesktopAzureServerVM)
            {
                quateRo.ViewModel.Azure.DesktopAzureServerVM azureServerVm = 
                    (quateRo.ViewModel.Azure.DesktopAzureServerVM)node;
                if (azureServerVm.AzureServer == null || !azureServerVm.AzureServer.IsConnected)
                {
                    connectableServers = true;
                }
            }
        }
        e.CanExecute = connectableServers;
    }
}
}
}
