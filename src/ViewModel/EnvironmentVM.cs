/*
 * Holds the data behind the server tree: the tree source list holds one enterprise node, and a
 * master list holds the server view models, which InsertMasterListServer keeps in ordinal name
 * order and which is also published as App.ServerVmsList. Every change to the master list triggers
 * a resync. In flat mode the resync adds missing servers as enterprise children; in group mode it
 * rebuilds the server groups and refreshes each group's instances. Lookups by instance name scan
 * the master list to find a server's alerter or its controllable view model. A two-minute timer
 * forces a full garbage collection and can log how long it took.
 */
using quateRo.ViewModel.MariaDb;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using quateRo.ViewModel.Azure;
using priteZaCommon;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace quateRo.ViewModel
{
    /// <summary>
    /// The topmost root visual of the TreeView in MainWindowV2.xaml
    /// </summary>
    public partial class EnvironmentVM : TreeViewItemVM
    {
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public EnterpriseVm EntVm { get; set; }
        private string _connectingIndicatorMessage;
        public string ConnectingIndicatorMessage
        {
            get { return _connectingIndicatorMessage; }
            set
            {
                if (_connectingIndicatorMessage == value) return;
                _connectingIndicatorMessage = value;
                OnPropertyChanged(nameof(ConnectingIndicatorMessage));
            }
        }
 
        private bool _isTreeViewGroupMode;
        public bool IsTreeViewGroupMode
        {
            get { return _isTreeViewGroupMode; }
            set
            {
                if (_isTreeViewGroupMode == value) return;
                // The field is set before the sync because SyncServerMasterListToTreeVms branches
                // on IsTreeViewGroupMode. The sync is started without being awaited, so the setter
                // returns before it finishes and its errors are only logged. Group mode switches
                // the tree to multiple selection and flat mode switches it back to single.
                _isTreeViewGroupMode = value;
                EntVm.SetServerGroupMode(_isTreeViewGroupMode);
                SyncServerMasterListToTreeVms();
                OnPropertyChanged(nameof(IsTreeViewGroupMode));

                if (_isTreeViewGroupMode)
                    TreeViewSelectionMode = System.Windows.Controls.SelectionMode.Multiple;
                else
                    TreeViewSelectionMode = System.Windows.Controls.SelectionMode.Single;
            }
        }

        private System.Windows.Controls.SelectionMode _treeViewSelectionMode;
        public System.Windows.Controls.SelectionMode TreeViewSelectionMode
        {
            get { return _treeViewSelectionMode; }
            set
            {
                if (_treeViewSelectionMode == value) return;
                _treeViewSelectionMode = value;
                OnPropertyChanged(nameof(TreeViewSelectionMode));
            }
        }

        public ObservableCollection<TreeViewItemVM> TreeviewSourceVmList { get; set; }
        public ObservableCollection<TreeViewItemVM> ServerVmsMasterList { get; set; }

        public EnvironmentVM()
        {
            TreeviewSourceVmList = new ObservableCollection<TreeViewItemVM>();
            EntVm = new EnterpriseVm(this);

            // The enterprise node is the only root item of the tree.
            TreeviewSourceVmList.Add(EntVm);

            TreeViewSelectionMode = System.Windows.Controls.SelectionMode.Single;
            ServerVmsMasterList = new ObservableCollection<TreeViewItemVM>();
            // The handler is attached before anything is inserted, so every later insertion
            // resyncs the tree.
            ServerVmsMasterList.CollectionChanged += ServerVmsList_CollectionChanged;
            // EntVm must already exist here because the setter calls into it. When the saved
            // setting is false, the setter sees no change from the field's default and returns
            // early, so no sync runs at start-up; single selection is set above for that case.
            IsTreeViewGroupMode = quateRo.Properties.Settings.Default.ShowServerGroups;

         
            // The same collection instance is shared, so servers added through App.ServerVmsList
            // also raise this class's CollectionChanged handler.
            App.ServerVmsList = ServerVmsMasterList;
            
            // 120000 ms is two minutes; Elapsed fires on a thread-pool thread, not the UI thread.
            _gcTimer = new Timer(120000); 
            _gcTimer.Elapsed += _gcTimer_Elapsed;
            _gcTimer.Start();
        }

        /// <summary>
        /// Returns the server's name followed by a type tag for the five known server view model
        /// types; any other type gets an empty list.
        /// </summary>
        private List<string> GetTreeViewItemVmServerDetails(TreeViewItemVM treeViewItemVm)
        {
            List<string> o = new List<string>();
            if (treeViewItemVm is SqlServerVMDt)
            {
                SqlServerVMDt sqlServerVmDt = (SqlServerVMDt)treeViewItemVm;
                o.Add(sqlServerVmDt.Name);
                o.Add("SqlServerVM");
            }
   
            else if (treeViewItemVm is DesktopAzureServerVM)
            {
                DesktopAzureServerVM azSqlDesktopVm = (DesktopAzureServerVM)treeViewItemVm;
                o.Add(azSqlDesktopVm.Name);
                o.Add("AzureServerVM");
            }

            else if (treeViewItemVm is PgServerVmDt)
            {
                PgServerVmDt pgVm = (PgServerVmDt)treeViewItemVm;
                o.Add(pgVm.Name);
                o.Add("PgServerVm");
            }

            else if (treeViewItemVm is MySqlServerVmDt)
            {
                MySqlServerVmDt pgVm = (MySqlServerVmDt)treeViewItemVm;
                o.Add(pgVm.Name);
                o.Add("MySqlServerVm");
            }

            else if (treeViewItemVm is MariaDbServerVmDt)
            {
                MariaDbServerVmDt mariaDbVm = (MariaDbServerVmDt)treeViewItemVm;
                o.Add(mariaDbVm.Name);
                o.Add("MariaDbServerVmDt");
            }

            return o;
        }

        public void InsertMasterListServer(TreeViewItemVM vm)
        {
            try
            {
                int index = 0;
                // Element 0 is the server's name, so ordering is by name. For a type not handled
                // above, the list is empty, the index throws, the catch logs it and nothing is
                // inserted.
                string typeName = GetTreeViewItemVmServerDetails(vm)[0];
                foreach (TreeViewItemVM listVm in ServerVmsMasterList)
                {
                    List<string> listVmDetails = GetTreeViewItemVmServerDetails(listVm);
                    // Scans until the first existing name that sorts after the new one. With
                    // "alpha", "delta" present, inserting "beta" gives alpha < beta (index 1),
                    // then delta > beta breaks, so it lands at index 1. A name equal to an
                    // existing one goes after it, and ordinal order puts "Zeta" before "alpha".
                    int compareVal = string.CompareOrdinal(listVmDetails[0], typeName);
                    if (compareVal > 0)
                    {
                        break;
                    }

                    index++;
                }

                // Insert raises CollectionChanged, which starts a resync; group mode also
                // repopulates the groups here directly.
                ServerVmsMasterList.Insert(index, vm);
                if (IsTreeViewGroupMode)
                {
                    EntVm.ServerGroupHeaderVM.PopulateGroups();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public async Task SyncServerMasterListToTreeVms()
        {
            try
            {
                // Server groups are reloaded first, so the group views below build from current
                // group data.
                await App.GetServerGroups();

                if (IsTreeViewGroupMode)
                {
                    EntVm.ServerGroupHeaderVM.PopulateGroups();

                    // DateTime.MinValue marks an enterprise node that has never refreshed, so
                    // Refresh is awaited only the first time.
                    if (EntVm.LastRefreshTime == DateTime.MinValue)
                    {
                        await EntVm.Refresh();
                    }
                    
                    foreach (ServerGroupVM group in EntVm.ServerGroupHeaderVM.Children.OfType<ServerGroupVM>())
                    {
                        group.RefreshEnterpriseInstances();
                    }
                }
                else
                {
                    // Flat mode only adds; this loop removes no enterprise children.
                    foreach (TreeViewItemVM treeViewItemVm in ServerVmsMasterList)
                    {
                        // The check keeps children unique, since this runs on every change to the
                        // master list.
                        if (!EntVm.Children.Contains(treeViewItemVm))
                        {
                            EntVm.Children.Add(treeViewItemVm);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public AlerterVM GetAlerterVmFromInstance(string instanceName, priteZaCommon.InstanceType instanceType)
        {
            try
            {
                // This pass matches on UniqueLoggingName alone, ignoring instanceType, and returns
                // the first server that matches.
                foreach (TreeViewItemVM treeViewItemVm in ServerVmsMasterList)
                {
                    if (treeViewItemVm is IHistoryLogger)
                    {
                        IHistoryLogger historyLogger = (IHistoryLogger)treeViewItemVm;
                        if (historyLogger.UniqueLoggingName == instanceName)
                        {
                            return historyLogger.GetAlerterVm();
                        }
                    }
                }

                // An Azure SQL instance name is split by TVIHelper into server and database names.
                // The alerter is that database's child named "AzureDbAlertsVM". If the database is
                // missing, the result is null; if the child is not an AzureDbAlertsVMDt, the cast
                // throws and the catch also yields null.
                if (instanceType == priteZaCommon.InstanceType.AzureSql)
                {
                    AzureDbVM azureDbVm = TVIHelper.GetAzureDbVm(TVIHelper.GetAzServerNameFromInstance(instanceName), TVIHelper.GetAzDbNameFromInstance(instanceName), ServerVmsMasterList.ToList());
                    if (azureDbVm == null)
                    {
                        return null;
                    }
                    AzureDbAlertsVMDt sqlAlerter = (AzureDbAlertsVMDt)TVIHelper.GetTVIChildVm(azureDbVm, "AzureDbAlertsVM");
                    return sqlAlerter;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }


        public IControllableServerObjectVm GetControllableServerVmFromInstance(string instanceName, priteZaCommon.InstanceType instanceType)
        {
            try
            {
                // For Azure SQL the database view model itself is the controllable object; casting
                // a null result stays null.
                if (instanceType == priteZaCommon.InstanceType.AzureSql)
                {
                    AzureDbVM azureDbVm = TVIHelper.GetAzureDbVm(TVIHelper.GetAzServerNameFromInstance(instanceName), TVIHelper.GetAzDbNameFromInstance(instanceName), ServerVmsMasterList.ToList());
                    return (IControllableServerObjectVm)azureDbVm;
                }

                foreach (TreeViewItemVM treeViewItemVm in ServerVmsMasterList)
                {
                    // Each master-list item is expected to implement IControllableServerObjectVm.
                    // One that does not throws on the cast, which ends the search with a logged
                    // error and null.
                    IControllableServerObjectVm controllableServerVm = (IControllableServerObjectVm)treeViewItemVm;
                    if (controllableServerVm.UniqueLoggingName == instanceName && controllableServerVm.InstanceType == instanceType)
                    {
                        return controllableServerVm;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// The tree resync is awaited before the enterprise node syncs its own children from the
        /// master list.
        /// </summary>
        private async void ServerVmsList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            await SyncServerMasterListToTreeVms();
            EntVm.SyncServerMasterListToChildren();
        }

        private void _gcTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // A forced generation-2 collection; the stopwatch measures only the collection itself.
            GC.Collect(2, GCCollectionMode.Forced);
            string gcMessage = "Garbage collected in ms: " + sw.ElapsedMilliseconds.ToString() + ", Memory: " + priteZaCommon.Helper.GetCurrentMb() + " Mb";
            // The timing and memory line is logged only when the LogFirstChangeExceptions setting
            // is on.
            if (quateRo.Properties.Settings.Default.LogFirstChangeExceptions)
            {
                _logger.Info(gcMessage);
            }
        }
    }

}
