/*
 * Displays which permissions the login holds on an Azure SQL database and its server, one tab per
 * permission. The window is built from an AzureDbVM, and the server view model is taken from that
 * VM's parent. Refresh fetches the permission flags in one of two ways: through the service proxy,
 * in which case InjectPermissions copies the returned dictionary onto the database model and its
 * parent server, or directly through the database model. It then calls UpdateUi, which reads those
 * flags, colours each tab header green when granted and red or orange when missing, and records
 * the granted count as feature usage. A busy indicator keeps a second refresh from starting while
 * one is running.
 */
using System.Windows;
using System.Windows.Media;
using MahApps.Metro.Controls;
using priteZaCommon.Vm.Azure;
using System;
using Microsoft.Data.SqlClient;
using Infragistics.Controls.Interactions;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Navigation;
using System.Windows.Controls;

namespace quateRo.View.Azure
{
    public partial class AzurePermissions : MetroWindow
    {
        /// <summary>
        /// One logger shared by all instances of this window.
        /// </summary>
        protected static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Granted-permission count, rebuilt from zero on every UpdateUi call and reported together
        /// with _totalPermCount in the feature-use tag.
        /// </summary>
        private int _okPermCount;
        private int _totalPermCount = 9;
        /// <summary>
        /// Counts SideTabs selection changes so the first one can be skipped.
        /// </summary>
        private int _tabChangeCount;
        private bool _wmiConnected;
        private AzureDbVM _azDbVm;
        private AzureServerVM _azServerVm;

        /// <summary>
        /// The server view model comes from azDbVm.ParentAzureServerVM, so that parent must be set
        /// before this window is created; the database VM also becomes the DataContext.
        /// </summary>
        public AzurePermissions(AzureDbVM azDbVm)
        {
            InitializeComponent();
            Owner = App.Mw;
            _azDbVm = azDbVm;
            _azServerVm = azDbVm.ParentAzureServerVM;
            DataContext = _azDbVm;
        }

        /// <summary>
        /// Queries nothing itself. It reads the permission flags already held on the server and
        /// database models, so it shows whatever the last Refresh or earlier load put there.
        /// </summary>
        public void UpdateUi()
        {
            App.PermissionPageLoads++;

            App.AddFeatureUse("AzurePermissionsPage", null);

            BusyIndicator1.IsBusy = false;

            try
            {
                var userName = _azServerVm.UserName;

                // Reset here so repeated calls do not add to the previous count.
                _okPermCount = 0;

                //server-scoped
                //VIEW SERVER PERFORMANCE STATE
                if (_azServerVm.AzureServer.HasViewServerPerformanceState)
                {                  
                    // A missing server-scoped permission is shown in red, while missing
                    // database-scoped permissions below are shown in orange.
                    _okPermCount++;
                    TabHeaderViewServerState.Text = "VIEW SERVER STATE - OK";
                    TabHeaderViewServerState.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {                   
                    TabHeaderViewServerState.Text = "VIEW SERVER STATE - NO";
                    TabHeaderViewServerState.Foreground = new SolidColorBrush(Colors.Red);
                }

                //database-scoped
                //VIEW DATABASE STATE
                if (_azDbVm.AzureDb.HasViewDatabaseState)
                {
                    _okPermCount++;
                    TabHeaderViewAnyDatabase.Text = "VIEW DATABASE STATE - OK";
                    TabHeaderViewAnyDatabase.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderViewAnyDatabase.Text = "VIEW DATABASE STATE - NO";
                    TabHeaderViewAnyDatabase.Foreground = new SolidColorBrush(Colors.Orange);
                }


                //VIEW DEFINITION
                if (_azDbVm.AzureDb.HasViewDefinition)
                {
                    _okPermCount++;
                    TabHeaderViewAnyDefinition.Text = "VIEW DATABASE DEFINITION - OK";
                    TabHeaderViewAnyDefinition.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderViewAnyDefinition.Text = "VIEW DATABASE DEFINITION - NO";
                    TabHeaderViewAnyDefinition.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // ALTER ANY EVENT SESSION
                if (_azDbVm.AzureDb.HasAlterEventSession)
                {
                    _okPermCount++;
                    TabHeaderAlterAnyEventSession.Text = "ALTER ANY EVENT SESSION - OK";
                    TabHeaderAlterAnyEventSession.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderAlterAnyEventSession.Text = "ALTER ANY EVENT SESSION - NO";
                    TabHeaderAlterAnyEventSession.Foreground = new SolidColorBrush(Colors.Orange);
                }

                //KILL CONNECTION
                if (_azDbVm.AzureDb.HasKillDatabaseConnection)
                {
                    // The kill-connection status is written into the header named
                    // TabHeaderDefaultTrace.
                    _okPermCount++;                    
                    TabHeaderDefaultTrace.Text = "KILL CONNECTION - OK";
                    TabHeaderDefaultTrace.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {                    
                    TabHeaderDefaultTrace.Text = "KILL CONNECTION - NO";
                    TabHeaderDefaultTrace.Foreground = new SolidColorBrush(Colors.Orange);
                }
            }
            catch (Exception ex)
            {
                // Headers already set before the exception keep their new values. The count stops
                // where the failure happened, and the feature-use tag below still records that
                // partial count.
                _logger.Error(ex);
            }

            // With three permissions granted, the recorded tag is "Perms:(3/9)".
            App.AddFeatureUse("Perms:(" + _okPermCount + "/" + _totalPermCount + ")", null);
        }

        private void PopulatePerfmonText()
        {
        }

        /// <summary>
        /// Acts only when DataContext is a SqlServerVMDt; for any other DataContext the cast yields
        /// null and nothing happens.
        /// </summary>
        private async void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // add sqlserver to dashboard and select it

            var model = DataContext as quateRo.ViewModel.Sql.SqlServerVMDt;
            if (model != null)
            {
                model.IsSelected = true;
                await App.Mw.BindSqlServerVmToDashboard(model);
                // Hides the window instead of closing it, so the same instance can be shown again.
                Visibility = Visibility.Hidden;
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("PermissionsPageRefreshClick", null);
            Refresh();
        }

        public async void Refresh()
        {
            // The busy flag and the disabled button are both set on the UI thread before the first
            // await, so a second click made during a refresh returns at once.
            if (BusyIndicator1.IsBusy) return;
            Cursor = Cursors.Wait;

            RefreshButton.IsEnabled = false;
            BusyIndicator1.IsBusy = true;

            try
            {
                // Two task slots; the second holds an empty task, so WhenAll effectively waits on
                // the first alone.
                var taskArray = new Task[2];

                if (App.IsConnectedToPriteZaService)
                {
                    //SERVICE START

                    taskArray[0] = Task.Run(async () =>
                    {
                        // Service mode: the proxy returns permission names mapped to flags, and
                        // the lambda writes them straight onto the models from the thread-pool
                        // thread.
                        var dic = await App.PriteZaServerProxy.Service.GetAzureDbPerms(_azServerVm.Name, _azDbVm.DbName);
                        InjectPermissions(dic);
                    });

                    // for future
                    taskArray[1] = Task.Run(() => { });

                    try
                    {
                        await Task.WhenAll(taskArray);
                    }
                    catch (AggregateException ae)
                    {
                        throw ae.Flatten();
                    }
                }
                else
                {
                    // DIRECT MODE

                    taskArray[0] = Task.Run(async () =>
                    {
                        try
                        {
                            // Direct mode: the database model fetches its own permissions.
                            // Failures are logged inside the task, so they do not reach WhenAll.
                            var dic = await _azDbVm.AzureDb.GetPermissions();
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                    });

                    // for future
                    taskArray[1] = Task.Run(() => { });

                    try
                    {
                        await Task.WhenAll(taskArray);
                    }
                    catch (AggregateException ae)
                    {
                        throw ae.Flatten();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the UI is then refreshed from whatever flags the
                // models hold.
                _logger.Error(ex);
            }

            // Runs after the await resumes on the calling WPF context, so the header updates and
            // button re-enabling happen on the UI thread.
            UpdateUi();

            Cursor = Cursors.Arrow;
            RefreshButton.IsEnabled = true;
            BusyIndicator1.IsBusy = false;
        }

        /// <summary>
        /// Copies known permission keys onto the models; a key that is absent leaves its flag
        /// unchanged. A null or empty dictionary is logged and changes nothing.
        /// </summary>
        private void InjectPermissions(Dictionary<string, bool> dic)
        {
            if (dic == null || dic.Count == 0)
            {
                _logger.Error(new Exception(),
                    $"{nameof(AzurePermissions)}.refresh direct dic is null or empty");
                return;
            }

            if (dic.TryGetValue("HasAlterEventSession", out var value))
            {
                _azDbVm.AzureDb.HasAlterEventSession = value;
            }

            if (dic.TryGetValue("HasViewDatabaseState", out value))
            {
                _azDbVm.AzureDb.HasViewDatabaseState = value;
            }

            if (dic.TryGetValue("HasViewDefinition", out value))
            {
                _azDbVm.AzureDb.HasViewDefinition = value;
            }

            if (dic.TryGetValue("HasKillDatabaseConnection", out value))
            {
                _azDbVm.AzureDb.HasKillDatabaseConnection = value;
            }

            // The server-scoped flag is stored on the database model's parent server rather than
            // on the database itself.
            if (dic.TryGetValue("HasViewServerPerformanceState", out value))
            {
                _azDbVm.AzureDb.ParentAzureServer.HasViewServerPerformanceState = value;
            }
        }

        /// <summary>
        /// Selects the tab matching the requested permission; a value not listed leaves the current
        /// tab selected.
        /// </summary>
        public void SelectTab(AzurePermissionWindowTab tab)
        {
            switch (tab)
            {
                case AzurePermissionWindowTab.AlterEventSession:
                    TabAlterAnyEventSession.IsSelected = true;
                    break;
                case AzurePermissionWindowTab.KillConnection:
                    TabKillConnection.IsSelected = true;
                    break;
                case AzurePermissionWindowTab.DatabaseState:
                    TabDatabaseState.IsSelected = true;
                    break;
                case AzurePermissionWindowTab.ServerState:
                    TabServerState.IsSelected = true;
                    break;
                case AzurePermissionWindowTab.ViewDefinition:
                    TabViewDefinition.IsSelected = true;
                    break;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.AddFeatureUse("PermsPageOpenHyperlnk", null);
            // Starts a process for the link's absolute URI. Marking the event handled stops the
            // Hyperlink from navigating by itself.
            var psInfo = new ProcessStartInfo(e.Uri.AbsoluteUri);
            Process.Start(psInfo);
            e.Handled = true;
        }

        #region Events

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MetroAnimatedSingleRowTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void SideTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _tabChangeCount++;
            // The first selection change is not recorded; later ones log the selected tab's name.
            if (_tabChangeCount == 1) return;

            var tabItem = (TabItem)SideTabs.SelectedItem;
            if (tabItem != null)
                App.AddFeatureUse("AzPermsPageTab:" + tabItem.Name, null);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        
    }
}
