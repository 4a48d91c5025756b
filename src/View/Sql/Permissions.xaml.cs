/*
 * Shows which SQL Server permissions and monitoring features the current connection has, with one
 * tab per check. Refresh starts a BackgroundWorker that gathers server data in parallel tasks,
 * either through the connected service proxy or directly against the server. When the worker
 * completes, UpdateUi reads the resulting flags from the server model and colors each tab header.
 * The WMI result travels from worker to UI in a shared field, while the other results are read
 * back from the model. The DataContext must be a SqlServerVMDt whose ServerModel is a SqlServerDt,
 * or the casts throw.
 */
using System;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using quateRo.ViewModel.Sql;
using NLog;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using quateRo.Model.Sql;

namespace quateRo.View.Sql
{
    public partial class Permissions : MetroWindow
    {
        /// <summary>
        /// Errors on both the worker path and the UI path are logged here instead of being
        /// rethrown.
        /// </summary>
        protected static Logger _logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Number of checks that passed in the latest UpdateUi; it is reported together with
        /// _totalPermCount in the feature-use string.
        /// </summary>
        private int _okPermCount = 0;
        /// <summary>
        /// Fixed denominator for that report, set once in the constructor.
        /// </summary>
        private int _totalPermCount;
        /// <summary>
        /// Counts SideTabs selection changes so that the first change is skipped and only later
        /// ones are recorded.
        /// </summary>
        private int _tabChangeCount = 0;

        /// <summary>
        /// Written by a worker task and read by UpdateUi after completion; if a refresh fails
        /// before the test assigns it, the field keeps its previous value.
        /// </summary>
        private bool _wmiConnected = false;

        /// <summary>
        /// Assigned from the view model's ServerModel in both DoWork and UpdateUi.
        /// </summary>
        private SqlServerDt _sqlServer;
        /// <summary>
        /// One worker is created per window; Refresh checks IsBusy so that only one refresh runs at
        /// a time.
        /// </summary>
        private BackgroundWorker _bgwRefresh;

        public Permissions()
        {
            _totalPermCount = 9;

            InitializeComponent();
            // The main application window becomes the owner, so this window stays in front of it.
            this.Owner = App.Mw;
            
            LogonTitle1.Text = App.AppTitleShort + " is currently using the";

            _bgwRefresh = new BackgroundWorker();
            _bgwRefresh.DoWork += _bgwRefresh_DoWork;
            _bgwRefresh.RunWorkerCompleted += _bgwRefresh_RunWorkerCompleted;
        }

        /// <summary>
        /// The argument is the DataContext passed in by Refresh. Task failures are flattened and
        /// rethrown to the outer catch, which only logs them, so the worker always completes
        /// without an error and UpdateUi still runs with whatever the model holds.
        /// </summary>
        private void _bgwRefresh_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var vm = (SqlServerVMDt)e.Argument;
                _sqlServer = (SqlServerDt)vm.ServerModel;
                if (App.IsConnectedToPriteZaService)
                {
                    var ts = new Task[2];
                    // In service mode the properties are fetched remotely by server name and
                    // injected into the local model, while the WMI test runs in parallel.
                    ts[0] = Task.Run(() =>
                    {
                        var serverProps 
                            = App.PriteZaServerProxy.Service.RefreshProperties(vm.ServerModel.Name);
                        _sqlServer.InjectServerProperties(serverProps);
                    });

                    ts[1] = Task.Run(() =>
                    {
                        _wmiConnected =
                            App.PriteZaServerProxy.Service.TestWmiConnection(vm.ServerModel.Name);
                    });

                    try
                    {
                        Task.WaitAll(ts);
                    }
                    catch (AggregateException ex)
                    {
                        throw ex.Flatten();
                    }
                }
                else
                {
                    // In direct mode the counter connection, the property load and the WMI test
                    // run as three parallel tasks.
                    var ts = new Task[3];
                    ts[0] = Task.Run(() =>
                    {
                        // Counter failures are logged inside the task so they never fault WaitAll;
                        // failures in the other two tasks still propagate.
                        try
                        {
                            // Counters that are already connected are not reconnected on a repeat
                            // refresh.
                            if (!vm.ServerModel.PerfmonServerCountersConnected)
                            {
                                vm.ServerModel?.PerfmonCounters?.ConnectCounters(vm.ServerModel.ProductYear);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                    });
                    ts[1] = Task.Run(() => { vm.ServerModel.GetProps(); });
                    ts[2] = Task.Run(() =>
                    {
                        // The direct-mode WMI test goes through the CPU view model's process list
                        // rather than the server model.
                        _wmiConnected = vm.SqlCpuVm.Processes.TestWmiConnection();
                    });
                    try
                    {
                        Task.WaitAll(ts);
                    }
                    catch (AggregateException ex)
                    {
                        throw ex.Flatten();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Runs after every DoWork because DoWork swallows its exceptions; it restores the cursor
        /// and re-enables the button that Refresh disabled.
        /// </summary>
        private void _bgwRefresh_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UpdateUi();
            this.Cursor = Cursors.Arrow;
            RefreshButton.IsEnabled = true;
        }

        /// <summary>
        /// Each passed check turns its header green with "OK" and adds one to _okPermCount. A
        /// failed VIEW SERVER STATE check turns red; every other failed check turns orange. For
        /// example, if only VIEW SERVER STATE and WMI pass, the count ends at 2 and "Perms:(2/9)"
        /// is recorded. Each call also counts as a page load, including calls that don't come from
        /// a refresh.
        /// </summary>
        public void UpdateUi()
        {
            App.PermissionPageLoads++;
            App.AddFeatureUse("PermissionsPage");

            // Clears the busy indicator that Refresh set.
            BusyIndicator1.IsBusy = false;
            
            try
            {
                // The server is read again from DataContext rather than taken from the worker, so
                // a direct call shows the model's current flags.
                var vm = (SqlServerVMDt)this.DataContext;
                _sqlServer = (SqlServerDt)vm.ServerModel;

                string  loginUserName = _sqlServer.UserName;
                // Reset so that repeated refreshes don't add up.
                _okPermCount = 0;

                if (_sqlServer.HasViewServerState)
                {
                    _okPermCount += 1;
                    TabHeaderViewServerState.Text = "VIEW SERVER STATE - OK";
                    TabHeaderViewServerState.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderViewServerState.Text = "VIEW SERVER STATE - NO";
                    TabHeaderViewServerState.Foreground = new SolidColorBrush(Colors.Red);
                }

                if (_sqlServer.PerfmonServerCountersConnected)
                {
                    _okPermCount += 1;
                    TabHeaderPerfmonServerCounters.Text = "WINDOWS COUNTERS - OK";
                    TabHeaderPerfmonServerCounters.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderPerfmonServerCounters.Text = "WINDOWS COUNTERS - NO";
                    TabHeaderPerfmonServerCounters.Foreground = new SolidColorBrush(Colors.Orange);
                }

                if (_sqlServer.HasReadErrorLog)
                {
                    _okPermCount += 1;
                    TabHeaderXpReadErrorLog.Text = "XP_READERRORLOG - OK";
                    TabHeaderXpReadErrorLog.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderXpReadErrorLog.Text = "XP_READERRORLOG - NO";
                    TabHeaderXpReadErrorLog.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // can read any databases?
                if (_sqlServer.HasViewAnyDatabase)
                {
                    _okPermCount += 1;
                    TabHeaderViewAnyDatabase.Text = "VIEW ANY DATABASE - OK";
                    TabHeaderViewAnyDatabase.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderViewAnyDatabase.Text = "VIEW ANY DATABASE - NO";
                    TabHeaderViewAnyDatabase.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // can view definitions?
                if (_sqlServer.HasViewAnyDefinition)
                {
                    _okPermCount += 1;
                    TabHeaderViewAnyDefinition.Text = "VIEW ANY DEFINITION - OK";
                    TabHeaderViewAnyDefinition.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderViewAnyDefinition.Text = "VIEW ANY DEFINITION - NO";
                    TabHeaderViewAnyDefinition.Foreground = new SolidColorBrush(Colors.Orange);
                }


                // can alter traces?
                if (_sqlServer.HasAlterTrace)
                {
                    _okPermCount += 1;
                    TabHeaderTraces.Text = "ALTER TRACE - OK";
                    TabHeaderTraces.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderTraces.Text = "ALTER TRACE - NO";
                    TabHeaderTraces.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // event sessions?
                if (_sqlServer.HasAlterAnyEventSession)
                {
                    _okPermCount += 1;
                    TabHeaderAlterAnyEventSession.Text = "ALTER ANY EVENT SESSION - OK";
                    TabHeaderAlterAnyEventSession.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderAlterAnyEventSession.Text = "ALTER ANY EVENT SESSION - NO";
                    TabHeaderAlterAnyEventSession.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // can read sysjobs?
                if (_sqlServer.HasSysJobs)
                {
                    _okPermCount += 1;
                    TabHeaderSysJobs.Text = "READ SYSJOBS - OK";
                    TabHeaderSysJobs.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderSysJobs.Text = "READ SYSJOBS - NO";
                    TabHeaderSysJobs.Foreground = new SolidColorBrush(Colors.Orange);
                }

                // default trace
                if (_sqlServer.DefaultTraceRunning)
                {
                    _okPermCount += 1;
                    TabHeaderDefaultTrace.Text = "DEFAULT TRACE - OK";
                    TabHeaderDefaultTrace.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderDefaultTrace.Text = "DEFAULT TRACE - NO";
                    TabHeaderDefaultTrace.Foreground = new SolidColorBrush(Colors.Orange);
                }


                // Unlike the other checks, WMI comes from the field the worker set, not from the
                // model.
                if (_wmiConnected)
                {
                    _okPermCount += 1;
                    TabHeaderWmi.Text = "READ WMI - OK";
                    TabHeaderWmi.Foreground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    TabHeaderWmi.Text = "READ WMI - NO";
                    TabHeaderWmi.Foreground = new SolidColorBrush(Colors.Orange);
                }
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the remaining headers unchanged and the
                // count partial; the count is still reported below.
                _logger.Error(ex);
            }

            App.AddFeatureUse("Perms:(" + _okPermCount + "/" + _totalPermCount + ")");
        }



        private void PopulatePerfmonText()
        {
        }

        /// <summary>
        /// Binds this server to the main dashboard and, only after that await finishes, hides the
        /// window rather than closing it, so the window can be shown again.
        /// </summary>
        private async void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = (SqlServerVMDt)this.DataContext;
            if (vm != null)
            {
                vm.IsSelected = true;
                await App.Mw.BindSqlServerVmToDashboard(vm);
                this.Visibility = Visibility.Hidden;
            }
        }



        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("PermissionsPageRefreshClick");
            Refresh();
        }

        /// <summary>
        /// On Linux the Windows counters and WMI tabs are collapsed, even if a refresh is already
        /// running. While the worker is busy, the call starts nothing new.
        /// </summary>
        public void Refresh()
        {
            var vm = (SqlServerVMDt)this.DataContext;
            if (vm.ServerModel.IsOsLinux)
            {
                this.TabPerfmon.Visibility = Visibility.Collapsed;
                this.TabWmi.Visibility = Visibility.Collapsed;
            }

            if (_bgwRefresh.IsBusy == false)
            {
                Cursor = Cursors.Wait;
                RefreshButton.IsEnabled = false;
                BusyIndicator1.IsBusy = true;
                // DataContext is read here on the UI thread and passed as the argument, so DoWork
                // never reads the element's property from the background thread.
                _bgwRefresh.RunWorkerAsync(DataContext);
            }
        }

        /// <summary>
        /// Selects the tab that matches the value; Logon has no case and leaves the current
        /// selection unchanged.
        /// </summary>
        public void SelectTab(PermissionWindowTab tab)
        {
            switch (tab)
            {
                case PermissionWindowTab.Server:
                    TabVSState.IsSelected = true;
                    break;
                case PermissionWindowTab.Database:
                    TabViewAnyDb.IsSelected = true;
                    break;
                case PermissionWindowTab.Definition:
                    TabViewAnyDef.IsSelected = true;
                    break;
                case PermissionWindowTab.ReadErrorLog:
                    TabXpReadErrorLog.IsSelected = true;
                    break;
                case PermissionWindowTab.AlterTrace:
                    TabTraces.IsSelected = true;
                    break;
                case PermissionWindowTab.SysJobs:
                    TabSysJobs.IsSelected = true;
                    break;
                case PermissionWindowTab.DefaultTrace:
                    TabDefaultTrace.IsSelected = true;
                    break;
                case PermissionWindowTab.WindowsCounters:
                    TabPerfmon.IsSelected = true;
                    break;
                case PermissionWindowTab.Wmi:
                    TabWmi.IsSelected = true;
                    break;
                default:
                    break;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.AddFeatureUse("PermsPageOpenHyperlnk");
            // Starts a process for the link's absolute URI; setting Handled stops the element from
            // also navigating.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MetroAnimatedSingleRowTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The first selection change only increments the counter and returns; later ones record
        /// the selected tab's Name.
        /// </summary>
        private void SideTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _tabChangeCount += 1;
            if (_tabChangeCount == 1)
            {
                return;
            }

            // Assumes every item is a TabItem; a null selection is ignored below.
            TabItem tab = (TabItem)this.SideTabs.SelectedItem;
            if (tab == null)
            {
                return;
            }

            App.AddFeatureUse("PermsPageTab:" + tab.Name);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
        }
    }

    /// <summary>
    /// Values passed to SelectTab to choose which permission tab to show.
    /// </summary>
    public enum PermissionWindowTab
    {
        Logon,
        Server,
        Database,
        Definition,
        ReadErrorLog,
        AlterTrace,
        SysJobs,
        DefaultTrace,
        WindowsCounters,
        Wmi,
    }
}
