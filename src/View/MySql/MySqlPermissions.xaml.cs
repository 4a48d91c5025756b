/*
 * Shows which MySQL permissions the server's account holds and lets the user test an OS login for
 * the host. The window is built around one server view model, which is also its data context.
 * Refresh fetches permissions either through the remote service, whose dictionary
 * InjectPermissions stores on the server model, or directly from the model, and then UpdateUi
 * redraws every tab header from the model's flags. Refresh and the OS login test each guard
 * against re-entry, using the busy indicator and _isBusyTesting respectively. Tab changes, button
 * clicks and the final permission score are recorded through App.AddFeatureUse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using Microsoft.ApplicationInsights;
using quateRo.ViewModel.Sql;
using System.Diagnostics;
using quateRo.ViewModel.MySql;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.MySqlServer;
using System.Windows.Navigation;

namespace quateRo.View.MySql
{
    /// <summary>
    /// Interaction logic for MySqlPermissions.xaml
    /// </summary>
    public partial class MySqlPermissions : MetroWindow
    {
        private int _okPermCount = 0;
        /// <summary>
        /// Denominator of the score UpdateUi records; it matches the ten checks in UpdateUi that
        /// can each add one to _okPermCount.
        /// </summary>
        private int _totalPermCount = 10;
        /// <summary>
        /// Counts every selection change of the side tabs, including the one the control makes when
        /// the window first shows.
        /// </summary>
        private int _tabChangeCount = 0;
        private bool _wmiConnected = false;
        private bool _sshConnected = false;
        /// <summary>
        /// Set while an OS login test is awaiting its result, so further clicks on the test button
        /// return at once.
        /// </summary>
        private bool _isBusyTesting = false;

        private MySqlServerVmDt _serverVm;

        protected static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();



        /// <summary>
        /// Construction only binds the view model; the tab headers keep their XAML defaults until
        /// UpdateUi or Refresh runs.
        /// </summary>
        public MySqlPermissions(MySqlServerVmDt serverVm )
        {
            
            InitializeComponent();
            App.AddFeatureUse("MySql Permissions");
            // Owning the window by the main window keeps it above that window and closes it along
            // with it.
            this.Owner = App.Mw;
            _serverVm = serverVm;
            this.DataContext = _serverVm;
        }

        // This is the final method called for the main UI
        public void UpdateUi()
        {
           
            App.PermissionPageLoads++;
            App.AddFeatureUse("AzurePermissionsPage");
                

            // Clearing the busy indicator here lets results show even when UpdateUi is called on
            // its own rather than from Refresh.
            BusyIndicator1.IsBusy = false;
            try
            {
                string username = _serverVm.UserName;

                // The score restarts from zero on every call, so repeated refreshes do not
                // accumulate.
                _okPermCount = 0;

                // The dictionary indexer throws when a permission type is missing; the catch below
                // then logs it, leaving later headers as they were and the score counting only the
                // checks already passed.
                if (_serverVm.ServerModel.PermissionsDic[MySqlServer.MySqlPermissionType.SELECT])
                {
                    _okPermCount++;
                    TabHeaderSELECT.Text  = "SELECT - OK";
                    TabHeaderSELECT.Foreground = new SolidColorBrush(Colors.Green); ;
                }
                else
                {
                    TabHeaderSELECT.Text = "SELECT - NO";
                    // SELECT is the only permission whose absence is shown in red; the others turn
                    // orange.
                    TabHeaderSELECT.Foreground = new SolidColorBrush(Colors.Red); ;
                }

                if (_serverVm.ServerModel.PermissionsDic[MySqlServer.MySqlPermissionType.PROCESS])
                {
                    _okPermCount++;
                    TabHeaderPROCESS.Text  = "PROCESS - OK";
                    TabHeaderPROCESS.Foreground = new SolidColorBrush(Colors.Green); ;
                }
                else
                {
                    TabHeaderPROCESS.Text  = "PROCESS - NO";
                    TabHeaderPROCESS.Foreground = new SolidColorBrush(Colors.Orange); ;
                }

                // SUPER and UPDATE add to the score but have no header of their own here.
                if (_serverVm.ServerModel.PermissionsDic[MySqlServer.MySqlPermissionType.SUPER])
                {
                    _okPermCount++;
                   
                }

                if (_serverVm.ServerModel.PermissionsDic[MySqlServer.MySqlPermissionType.UPDATE])
                {
                    _okPermCount++;
                    
                }

                if (_serverVm.ServerModel.PermissionsDic[MySqlServer.MySqlPermissionType.SHOW_DATABASES])
                {
                    _okPermCount++;
                    TabHeaderSHOWDATABASES.Text  = "SHOW DATABASES - OK";
                    TabHeaderSHOWDATABASES.Foreground = new SolidColorBrush(Colors.Green); ;
                    
                }
                else
                {
                    TabHeaderSHOWDATABASES.Text  = "SHOW DATABASES - NO";
                    TabHeaderSHOWDATABASES.Foreground = new SolidColorBrush(Colors.Orange); ;
                }

                if (_serverVm.ServerModel.PermissionsDic[MySqlServer.MySqlPermissionType.SHOW_VIEW])
                {
                    _okPermCount++;
                    TabHeaderSHOWVIEW.Text  = "SHOW VIEW - OK";
                    TabHeaderSHOWVIEW.Foreground = new SolidColorBrush(Colors.Green); ;
                    
                }
                else
                {
                    TabHeaderSHOWVIEW.Text  = "SHOW VIEW - NO";
                    TabHeaderSHOWVIEW.Foreground = new SolidColorBrush(Colors.Orange); ;
                }
                
                if (_serverVm.ServerModel.PermissionsDic[MySqlServer.MySqlPermissionType.EXECUTE])
                {
                    _okPermCount++;
                    TabHeaderEXECUTE.Text  = "EXECUTE - OK";
                    TabHeaderEXECUTE.Foreground = new SolidColorBrush(Colors.Green); ;
                    
                }
                else
                {
                    TabHeaderEXECUTE.Text  = "EXECUTE - NO";
                    TabHeaderEXECUTE.Foreground = new SolidColorBrush(Colors.Orange); ;
                }

                // KILL is judged by the model's own flag rather than by the permissions
                // dictionary.
                if (_serverVm.ServerModel.HasKillDatabaseConnection)
                {
                    _okPermCount++;
                    TabHeaderKILL.Text  = "KILL - OK";
                    TabHeaderKILL.Foreground = new SolidColorBrush(Colors.Green); ;

                }
                else
                {
                    TabHeaderKILL.Text  = "KILL - NO";
                    TabHeaderKILL.Foreground = new SolidColorBrush(Colors.Orange); ;
                }

                // Defaults are set first and then overridden for RDS or Azure hosts, so each call
                // derives the tab layout from the current model instead of from the previous call.
                TabOSLogin.Visibility = Visibility.Visible;

                TextBoxKillMySql.Visibility = Visibility.Visible;
                TextBoxKillRDS.Visibility = Visibility.Collapsed;
                TabCloudHostLogin.Visibility = Visibility.Collapsed;

                if (_serverVm.ServerModel.Properties.IsRds || _serverVm.ServerModel.Properties.IsAzure)
                {
                    TextBoxKillMySql.Visibility = Visibility.Collapsed;
                    TextBoxKillRDS.Visibility = Visibility.Visible;

                    TabOSLogin.Visibility = Visibility.Collapsed;
                    TabCloudHostLogin.Visibility = Visibility.Visible;
                    
                }

                // Both the OS Login and Cloud Host checks add to the score whichever of their two
                // tabs is visible.
                if (_serverVm.ServerModel.HostOsMetrics.CanLogin)
                {
                    _okPermCount++;
                    TabHeaderOSLogin.Text = "OS Login - OK";
                    TabHeaderOSLogin.Foreground = new SolidColorBrush(Colors.Green); ;

                }
                else
                {
                    TabHeaderOSLogin.Text = "OS Login - NO";
                    TabHeaderOSLogin.Foreground = new SolidColorBrush(Colors.Orange); ;
                }

                if (_serverVm.ServerModel.HostOsMetrics.HasGotMetrics)
                {
                    _okPermCount++;
                    TabHeaderCloudHostLogin.Text = "Cloud Host - OK";
                    TabHeaderCloudHostLogin.Foreground = new SolidColorBrush(Colors.Green); ;

                }
                else
                {
                    TabHeaderCloudHostLogin.Text = "Cloud Host - NO";
                    TabHeaderCloudHostLogin.Foreground = new SolidColorBrush(Colors.Orange); ;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // With all ten checks passing this records "Perms:(10/10)"; an account with only
            // SELECT and PROCESS records "Perms:(2/10)".
            App.AddFeatureUse("Perms:("+ _okPermCount.ToString() + "/" + _totalPermCount.ToString()  +")");
        }



        private void PopulatePerfmonText()
        {

        }

        /// <summary>
        /// Binds the data context to the main window's dashboard, then hides this window rather
        /// than closing it.
        /// </summary>
        private async void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SqlServerVMDt server = (SqlServerVMDt)DataContext;

            if (server != null)
            {
                server.IsSelected = true;
                await App.Mw.BindSqlServerVmToDashboard(server);
                this.Visibility = Visibility.Hidden;


            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("MySql PermissionsPageRefreshClick");
            Refresh();
        }

        public async void Refresh()
        {
            // The busy indicator doubles as a re-entry guard, since this async void method can be
            // started by the button or by outside callers while an earlier run is still awaiting.
            if (BusyIndicator1.IsBusy)
                return;

            this.Cursor = System.Windows.Input.Cursors.Wait;
            RefreshButton.IsEnabled = false;
            BusyIndicator1.IsBusy = true;

            try
            {

                if (App.IsConnectedToPriteZaService)
                {
                    // Passing an async lambda to Task.Run gives a task that completes only after
                    // the service call and InjectPermissions finish, so WhenAll waits until the
                    // dictionary is stored.
                    Task t1 = System.Threading.Tasks.Task.Run(async () =>
                    {
                        //////LIVE PERM/////////
                        var perms = await App.PriteZaServerProxy.Service.GetMySqlServerPerms(_serverVm.Name);
                        
                        InjectPermissions(perms);
                    });

                    Task t2 = System.Threading.Tasks.Task.Run(() =>
                    {
                    });

                    try
                    {
                        await Task.WhenAll(t1, t2);
                    }
                    catch (AggregateException ae)
                    {
                        throw ae.Flatten();
                    }
                }
                else
                {
                   
                    // In this branch a failure is logged inside the task, so WhenAll completes
                    // normally and UpdateUi still reads from the server model.
                    Task t1 = System.Threading.Tasks.Task.Run(async () =>
                   {
                       try
                       {
                            //////LIVE PERM/////////
                            var perms = await _serverVm.ServerModel.GetPermissions();
                       }
                       catch (Exception ex3)
                       {
                           _logger.Error(ex3);
                       }


                    });

                    Task t2 = System.Threading.Tasks.Task.Run(() =>
                   {
                   });

                    try
                    {
                        await Task.WhenAll(t1, t2);
                    }
                    catch (AggregateException ae)
                    {
                        throw ae.Flatten();
                    }
                }


            }
            catch (Exception ex)
            {
                // Any failure of the service path lands here and is only logged; the redraw below
                // still runs with the dictionary the model already held.
                _logger.Error(ex);
            }
            
            // After the await the method resumes on the UI thread, so UpdateUi and the control
            // resets below touch the window directly, and they run whether the fetch succeeded or
            // failed.
            UpdateUi();
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            RefreshButton.IsEnabled = true;
            BusyIndicator1.IsBusy = false;
        }

        private void InjectPermissions(Dictionary<MySqlServer.MySqlPermissionType, bool> dic)
        {
            // A null result leaves the model's previous dictionary in place, so the next UpdateUi
            // shows the last known permissions.
            if (dic == null)
            {
                _logger.Error(new Exception(), "AzurePermissions.refresh direct dic is null");
                return;
            }

            // The whole dictionary is replaced, not merged; UpdateUi indexes it by each permission
            // type it checks, so it must contain every one of those keys.
            _serverVm.ServerModel.PermissionsDic = dic;

            
        }

        public void SelectTab(MySqlPermissionWindowTab tab)
        {
            // Super, Update, Execute and any unlisted value leave the current tab selection
            // unchanged.
            switch (tab)
            {

                case MySqlPermissionWindowTab.Select:
                    this.TabSELECT.IsSelected = true;
                    break;
                case MySqlPermissionWindowTab.Process:
                    this.TabPROCESS.IsSelected = true;
                    break;
                case MySqlPermissionWindowTab.ShowDatabases:
                    this.TabSHOWDATABASES.IsSelected = true;
                    break;
                case MySqlPermissionWindowTab.ShowView:
                    this.TabSHOWVIEW.IsSelected = true;
                    break;
                case MySqlPermissionWindowTab.Super:
                case MySqlPermissionWindowTab.Update:
                case MySqlPermissionWindowTab.Execute:
                    break;

            }

        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.AddFeatureUse("PermsPageOpenHyperlnk");
            // The link's absolute URI is handed to Process.Start, and marking the event handled
            // keeps the hosting element from navigating as well.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

     

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MetroAnimatedSingleRowTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void SideTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _tabChangeCount++;

            // Ignore first instance as the tab control selects the first tab when window is shown
            if (_tabChangeCount == 1)
                return;
            // SelectedItem is cast to TabItem, so the side tabs are expected to hold TabItem
            // controls directly.
            TabItem selectedTab = (TabItem)SideTabs.SelectedItem;

            if (selectedTab == null)
            {
                return;
            }

            // The tab's Name, not its header text, goes into the usage record.
            App.AddFeatureUse("AzPermsPageTab:" + selectedTab.Name);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {

        }

        private async void ConnectOsButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("MySql ConnectOsButtonClick");
           
            // Need to actually attempt login otherwise user has to restart app to get updated permissions

            if (_isBusyTesting)
                return;

            // The flag is set before the first await and cleared after the catch below, so an
            // exception from either test path never leaves the button blocked.
            _isBusyTesting = true;

            try
            {
                OsTestResultTest.Text = "Testing...";

                string result = "";
                if (App.IsConnectedToPriteZaService)
                {

                    // The service receives the password as Base64 of its UTF-8 bytes; for example
                    // "abc" is sent as "YWJj".
                    byte[] pwd = Encoding.UTF8.GetBytes(OSPasswordText.Password);
                    string encPwd = Convert.ToBase64String(pwd);

                    // In this branch the result text is only displayed; no local flag or stored
                    // credential changes.
                    result = await App.PriteZaServerProxy.Service.TestMySqlOSLogin(_serverVm.Name, OSUserNameText.Text, encPwd);

                    
                }
                else
                {
                    result = await _serverVm.ServerModel.HostOsMetrics.TestLogin(OSUserNameText.Text, OSPasswordText.Password);

                    // Success is decided by the word "successful" appearing anywhere in the
                    // returned text; on success the user name and the Helper.ProtectPw form of the
                    // password are written to the servers file for this server and instance type.
                    if (result.Contains("successful"))
                    {
                        Helper.WriteServersFileAttribute(_serverVm.ServerModel.Name, _serverVm.InstanceType.ToString(), "OSUserName", OSUserNameText.Text, true);
                        Helper.WriteServersFileAttribute(_serverVm.ServerModel.Name, _serverVm.InstanceType.ToString(), "OSHash", Helper.ProtectPw(OSPasswordText.Password), true);
                    }
                    else
                    {
                        // A failed test clears CanLogin, so the next UpdateUi shows "OS Login -
                        // NO".
                        _serverVm.ServerModel.HostOsMetrics.CanLogin = false;
                    }
                }

               
                // The result text from either branch is shown as returned, failures included.
                OsTestResultTest.Text = result;



            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            _isBusyTesting = false;
        }

        private void CloudSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the main window's settings on the cloud provider page before closing this
            // window.
            App.Mw.SettingsBar.IsSelected = true;
            App.Mw.ShowSettings();
            App.Mw.ShowCloudProviderSettings();
            this.Close();
        }
    }
}
