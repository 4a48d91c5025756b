/*
 * Rebuilds the main window's server tree from the remote service, and handles timer ticks and tree
 * selections. InitializeMinidbaServiceWhereEnabled uses a busy flag as a guard, fetches the server
 * list and then status lists for four server kinds, syncs them into the tree and picks a dashboard
 * to show. Any exception marks the app disconnected and queues the error. The timer handler and
 * ShowSelectedTreeNode record feature use only once the process has run past a set number of
 * seconds.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using priteZaCommon.Vm;
using static quateRo.App;

namespace quateRo.View
{
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns at once when not connected or while a population is already running, so
        /// overlapping calls never clear and refill the tree together.
        /// </summary>
        private async Task InitializeMinidbaServiceWhereEnabled()
        {
            if (!App.IsConnectedToPriteZaService || _isBusyPopulatingTreeviewFromService )
            {
                return;
            }

            // Set before the first await, so a call that arrives during any await sees the flag
            // and returns.
            _isBusyPopulatingTreeviewFromService = true;
            ClearTreeView();
            ConnectingIndicator.IsBusy = true;
            this.Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // Each group of requests is timed on its own and logged under its label through
                // AddOperationTime.
                var start = DateTime.Now;
                var servers = await App.PriteZaServerProxy.Service.RequestServers();

                App.ServersXMLFile = servers.ServersXMLFile;
                App.AddOperationTime("Service.RequestServers()", start );
                start = DateTime.Now;
                // Only the SQL Server request differs by role: readers pass WinPrincipals, other
                // roles pass null. The Azure, Pg and MySql requests are the same in both branches.
                if (App.ServiceRoleIsReader)
                {
                    currentServiceSqlServerStatuses = await App.PriteZaServerProxy.Service.RequestAllCurrentSqlServerStatuses(App.WinPrincipals ); //only those assigned to the reader
                    currentServiceAzureServerStatuses = await App.PriteZaServerProxy.Service.RequestAllCurrentAzureServerStatuses();
                    currentServicePgServerStatuses = await App.PriteZaServerProxy.Service.RequestAllCurrentPgServerStatuses();
                    currentServiceMySqlServerStatuses= await App.PriteZaServerProxy.Service.RequestAllCurrentMySqlServerStatuses();
                }
                else
                {
                    currentServiceSqlServerStatuses = await App.PriteZaServerProxy.Service.RequestAllCurrentSqlServerStatuses(null);
                    currentServiceAzureServerStatuses = await App.PriteZaServerProxy.Service.RequestAllCurrentAzureServerStatuses();
                    currentServicePgServerStatuses = await App.PriteZaServerProxy.Service.RequestAllCurrentPgServerStatuses();
                    currentServiceMySqlServerStatuses = await App.PriteZaServerProxy.Service.RequestAllCurrentMySqlServerStatuses();
                }
                App.AddOperationTime("Service.RequestAllCurrentStatuses()", start );

                // Runs only after all four status fields have been assigned.
                await SyncServiceServersToTree();

                ConnectingIndicator.IsBusy = false;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                ConnectTreeViewServers();
                // After a reconnect attempt the enterprise dashboard is shown instead of expanding
                // a single node and binding the first dashboard.
                if (_isTryingReconnectWcf)
                {
                    ShowEnterpriseDashboard();
                }else
                {
                    ExpandIfSingleNode();

                    BindFirstDashboard();
                }
                // When the master list holds no servers, RegisterSqlServer is called with two
                // empty strings.
                if (EnvVm.ServerVmsMasterList.Count == 0)
                {
                    RegisterSqlServer("", "");
                }

                UnSelectServerNodes();

            }

            catch (System.ServiceModel.ActionNotSupportedException ex)
            {
                App.SetDisconnectedFromPritezaServer(ex.Message);
                App.EnqueueException(ex, $"Error conecting to service - Suspected wrong version of the server!" );
                logger.Info("Error conecting to service - Suspected wrong version of the server!" + "\n" + $"{ex}");

            }
            catch (Exception ex)
            {
                App.SetDisconnectedFromPritezaServer(ex.Message);
                App.EnqueueException(ex, $"error conecting to service");
                logger.Info("error conecting to service: \n" + $"{ex}");

            }
            // Reached after success and after either catch, resetting the flag, busy indicator and
            // cursor.
            _isBusyPopulatingTreeviewFromService = false;
            ConnectingIndicator.IsBusy = false;
            this.Cursor = System.Windows.Input.Cursors.Arrow;

            // Makes WPF re-query CanExecute on commands, since the connection state may have
            // changed.
            CommandManager.InvalidateRequerySuggested();

        }

        async void HandleMinidbaServiceConnectivity(object sender, ElapsedEventArgs e)
        {
            TimeSpan elapsed;

            // For example, 15 seconds after start no feature use is recorded, but ShowLiveServers
            // still runs.
            elapsed = DateTime.Now - Process.GetCurrentProcess().StartTime;
            if (elapsed.TotalSeconds > 20)
            {
                AddFeatureUse("ShowLiveServers");
            }
            await ShowLiveServers();
        }

        private async void ShowSelectedTreeNode()
        {
            // Does nothing with an empty selection or on the Lite engine.
            if (TreeViewDbExplorer.SelectedItems.Count <= 0 || App.EngineVersion == App.EngineVersionEnum.Lite)
            {
                return;
            }

            // Matches on the runtime class name string, so any other type name falls through with
            // no action.
            switch (TreeViewDbExplorer.SelectedItems[0].GetType().Name)
            {
                case "SqlServerVM":
                    TimeSpan elapsed = DateTime.Now - Process.GetCurrentProcess().StartTime;
                    // Counted only after 30 seconds of uptime and once the main window exists and
                    // is loaded.
                    if (elapsed.TotalSeconds > 30 && App.Mw != null && App.Mw.IsLoaded)
                    {
                        AddFeatureUse("SqlServerDash");
                    }
                    await BindSqlServerVmToDashboard((quateRo.ViewModel.Sql.SqlServerVMDt)TreeViewDbExplorer.SelectedItems[0]);
                    break;
                case "SqlAlertsVM":
                    AlerterVM alerter = null;
                    ShowSqlAlerts(alerter);
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                    break;
                case "HistoryShortcutVM":
                    HistoryShortcutSelected();
                    break;
            }
        }
    }
}
