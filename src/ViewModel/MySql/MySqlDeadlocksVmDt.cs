/*
 * Keeps a growing list of distinct InnoDB deadlocks for one MySQL server node. Each Refresh
 * fetches one latest deadlock, either by parsing the InnoDB status text the service returns or by
 * taking the first deadlock the server model reports. It appends that deadlock unless an entry
 * with the same DeadlockInfo text is already held. Errors are logged and swallowed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon.Model.MySql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.MySql;

namespace quateRo.ViewModel.MySql
{
    /// <summary>
    /// The InnoDB deadlocks seen on a server since the node was opened, each kept once. InnoDB
    /// reports only its latest deadlock, read from the service or straight from the server.
    /// </summary>
    public class MySqlDeadlocksVmDt : TreeViewItemVM
    {
        private bool _isRefreshing;

        public MySqlDeadlocksVmDt(MySqlServerVm parentServer, bool lazyLoadChildren)
            : base(parentServer, lazyLoadChildren, "Images\\deadlock.png", "Images\\Greyed\\deadlock_grey.png", App.IsLiteModeEnabled)
        {
            ParentServerVm = parentServer;
        }

        public MySqlServerVm ParentServerVm { get; }
        public ObservableCollection<MySqlDeadlock> DeadLocksCollection { get; } = new ObservableCollection<MySqlDeadlock>();
        public MySqlDeadlock SelectedDeadlock { get; set; }

        public async Task Refresh()
        {
            // A call that arrives while an earlier one is still awaiting returns at once; the flag
            // is reset in finally, so a failed refresh does not block later ones.
            if (_isRefreshing) return;
            _isRefreshing = true;
            try
            {
                var deadlock = App.IsConnectedToPriteZaService
                    ? priteZaCommon.Model.MySql.MySqlServer.MySqlServer.ParseLatestDeadlock(
                        await App.PriteZaServerProxy.Service.GetMySqlInnoDbStatus(ParentServerVm.ServerModel.Name))
                    : (await ParentServerVm.ServerModel.GetDeadlocks()).FirstOrDefault();
                // Duplicates are judged by the DeadlockInfo text alone, so refreshing twice with
                // no new deadlock adds nothing, and a null result leaves the list unchanged.
                if (deadlock != null && DeadLocksCollection.All(x => x.DeadlockInfo != deadlock.DeadlockInfo))
                {
                    DeadLocksCollection.Add(deadlock);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                _isRefreshing = false;
            }
        }
    }
}
