/*
 * Fetches the InnoDB status text for one MySQL server and exposes it on a tree-view item, raising
 * change notifications so bound views update. Refresh picks the source. When the app is connected
 * to the remote service, it asks the service proxy, keyed by the server's name. Otherwise it asks
 * the server model directly. IsRefreshing both drives the busy state and blocks overlapping
 * refreshes.
 */
using System;
using System.Threading.Tasks;

namespace quateRo.ViewModel.MySql
{
    public class MySqlInnoDbVmDt : priteZaCommon.Vm.TreeViewItemVM
    {
        public string ControlTitle { get; set; }
        private string _statusString;
        public bool HasRefreshed { get; set; }

        private bool _isRefreshing { get; set; }
        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        public priteZaCommon.Vm.MySql.MySqlServerVm ParentServerVm;

        public string StatusString
        {
            get { return _statusString; }
            set
            {
                _statusString = value;
                OnPropertyChanged("StatusString");
            }
        }

        public MySqlInnoDbVmDt(priteZaCommon.Vm.MySql.MySqlServerVm parentServer, bool lazyLoadChildren)
        {
            ParentServerVm = parentServer;
            // The title is the parent's name plus a suffix, so a server named db1 gives "db1
            // InnoDb".
            ControlTitle = ParentServerVm.Name + " InnoDb";

            _enabledIconPath = @"Images\database_healthcheck.png";
            _disabledIconPath = @"Images\Greyed\database_healthcheck_grey.png";
            EnableIcon();
            // Lite mode replaces whatever icon EnableIcon chose with the grey one.
            if (App.IsLiteModeEnabled)
            {
                IconPath = _disabledIconPath;
            }
        }

        public async Task Refresh()
        {
            // A call made while another refresh is pending returns at once without waiting, so
            // finishing the await does not mean fresh text has arrived.
            if (IsRefreshing)
            {
                return;
            }

            IsRefreshing = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    StatusString = await App.PriteZaServerProxy.Service.GetMySqlInnoDbStatus(
                        ParentServerVm.ServerModel.Name);
                }
                else
                {
                    StatusString = await ParentServerVm.ServerModel.GetInnoDbStatus();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, and StatusString keeps its previous value.
                _logger.Error(e, @"Error refreshing InnoDb");
            }
            finally
            {
                IsRefreshing = false;
            }

            // This is set after every attempt that passed the guard, including one that logged an
            // error.
            HasRefreshed = true;
        }
    }
}
