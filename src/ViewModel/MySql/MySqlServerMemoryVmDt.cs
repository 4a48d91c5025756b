/*
 * Loads three memory-usage tables for one MySQL server (by user, by host and global, each by
 * current bytes) into observable collections that a view binds to. Each table has its own refresh
 * method, loading flag and refreshed flag, so the three can load independently and at the same
 * time. Every refresh follows the same path. It fetches from the remote service by server name
 * when connected, or otherwise has the server model's SysViews object fetch, and then copies the
 * model's list into the collection. The SysViews lists are the shared state: collections are
 * always rebuilt from them, not from a returned value.
 */
using System;
using System.Collections.ObjectModel;
using priteZaCommon.Model.MySql.Dapper.SysViews;
using priteZaCommon.Vm.Abstract;
using priteZaCommon.Vm.MySql;

namespace quateRo.ViewModel.MySql
{
    public class MySqlServerMemoryVmDt : AbstractMemoryVm
    {
        /// <summary>
        /// Every refresh reads the server's model and name through this.
        /// </summary>
        public MySqlServerVm ParentServerVm;
        private bool _isMemoryByUserByCurrentBytesLoading;
        private bool _isMemoryByHostByCurrentBytesLoading;
        private bool _isMemoryGlobalByCurrentBytesLoading;
        /// <summary>
        /// This class only clears and refills these collections and never replaces them, so view
        /// bindings to them stay attached.
        /// </summary>
        public ObservableCollection<memory_by_user_by_current_bytes> MemoryByUserByCurrentBytes { get; set; } = new ObservableCollection<memory_by_user_by_current_bytes>();
        public ObservableCollection<memory_by_host_by_current_bytes> MemoryByHostByCurrentBytes { get; set; } = new ObservableCollection<memory_by_host_by_current_bytes>();
        public ObservableCollection<memory_global_by_current_bytes> MemoryGlobalByCurrentBytes { get; set; } = new ObservableCollection<memory_global_by_current_bytes>();

        public bool IsMemoryByUserByCurrentBytesLoading
        {
            get { return _isMemoryByUserByCurrentBytesLoading; }
            set
            {
                _isMemoryByUserByCurrentBytesLoading = value;
                OnPropertyChanged("IsMemoryByUserByCurrentBytesLoading");
            }
        }

        public bool IsMemoryByHostByCurrentBytesLoading
        {
            get { return _isMemoryByHostByCurrentBytesLoading; }
            set
            {
                _isMemoryByHostByCurrentBytesLoading = value;
                OnPropertyChanged("IsMemoryByHostByCurrentBytesLoading");
            }
        }

        public bool IsMemoryGlobalByCurrentBytesLoading
        {
            get { return _isMemoryGlobalByCurrentBytesLoading; }
            set
            {
                _isMemoryGlobalByCurrentBytesLoading = value;
                OnPropertyChanged("IsMemoryGlobalByCurrentBytesLoading");
            }
        }

        /// <summary>
        /// Each flag is set true after the first attempt that passes its loading guard, even one
        /// that failed and was logged, and nothing here resets it.
        /// </summary>
        public bool HasMemoryByUserByCurrentBytesRefreshed { get; set; }
        public bool HasMemoryByHostByCurrentBytesRefreshed { get; set; }
        public bool HasMemoryGlobalByCurrentBytesRefreshed { get; set; }

        public MySqlServerMemoryVmDt(MySqlServerVm parentServer, bool lazyLoadChildren)
            : base(parentServer, lazyLoadChildren)
        {
            ParentServerVm = parentServer;
            // Lite mode forces the grey icon over the enabled one.
            IconPath = _enabledIconPath;
            if (App.IsLiteModeEnabled)
            {
                IconPath = _disabledIconPath;
            }
        }

        public async System.Threading.Tasks.Task RefreshMemoryByUserByCurrentBytes()
        {
            // A call while this table is loading returns at once without waiting. The other two
            // tables have their own flags and are not blocked.
            if (IsMemoryByUserByCurrentBytesLoading)
            {
                return;
            }

            IsMemoryByUserByCurrentBytesLoading = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // The service result is stored on the model, so the copy below reads the same
                    // property in both branches.
                    ParentServerVm.ServerModel.SysViews.MemByUserByCurrentBytes =
                        await App.PriteZaServerProxy.Service.GetMySqlServerMemByUserByCurrentBytes(
                            ParentServerVm.ServerModel.Name);
                }
                else
                {
                    // Nothing is assigned here, and the loop below copies whatever
                    // MemByUserByCurrentBytes holds on the model after this call.
                    await ParentServerVm.ServerModel.SysViews.GetMemoryByUserByCurrentBytes();
                }

                // Clearing only after the fetch has returned keeps the previous rows when the
                // fetch throws. Rows are then added one at a time, so observers get one change
                // notification per row.
                MemoryByUserByCurrentBytes.Clear();
                foreach (var stat in ParentServerVm.ServerModel.SysViews.MemByUserByCurrentBytes)
                {
                    MemoryByUserByCurrentBytes.Add(stat);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a caller awaiting this method never sees
                // them.
                _logger.Error(e);
            }
            finally
            {
                IsMemoryByUserByCurrentBytesLoading = false;
            }

            HasMemoryByUserByCurrentBytesRefreshed = true;
        }

        public async System.Threading.Tasks.Task RefreshMemoryByHostByCurrentBytes()
        {
            if (IsMemoryByHostByCurrentBytesLoading)
            {
                return;
            }

            IsMemoryByHostByCurrentBytesLoading = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // This follows the same steps as the per-user refresh, using the host list and
                    // the host flags.
                    ParentServerVm.ServerModel.SysViews.MemByHostByCurrentBytes =
                        await App.PriteZaServerProxy.Service.GetMySqlServerMemByHostByCurrentBytes(
                            ParentServerVm.ServerModel.Name);
                }
                else
                {
                    await ParentServerVm.ServerModel.SysViews.GetMemoryByHostByCurrentBytes();
                }

                MemoryByHostByCurrentBytes.Clear();
                foreach (var stat in ParentServerVm.ServerModel.SysViews.MemByHostByCurrentBytes)
                {
                    MemoryByHostByCurrentBytes.Add(stat);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                IsMemoryByHostByCurrentBytesLoading = false;
            }

            HasMemoryByHostByCurrentBytesRefreshed = true;
        }

        public async System.Threading.Tasks.Task RefreshMemoryGlobalByCurrentBytes()
        {
            if (IsMemoryGlobalByCurrentBytesLoading)
            {
                return;
            }

            IsMemoryGlobalByCurrentBytesLoading = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // This follows the same steps for the global table, using its own list and
                    // flags.
                    ParentServerVm.ServerModel.SysViews.MemGlobalByCurrentBytes =
                        await App.PriteZaServerProxy.Service.GetMySqlServerMemGlobalByCurrentBytes(
                            ParentServerVm.ServerModel.Name);
                }
                else
                {
                    await ParentServerVm.ServerModel.SysViews.GetMemoryGlobalByCurrentBytes();
                }

                MemoryGlobalByCurrentBytes.Clear();
                foreach (var stat in ParentServerVm.ServerModel.SysViews.MemGlobalByCurrentBytes)
                {
                    MemoryGlobalByCurrentBytes.Add(stat);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                IsMemoryGlobalByCurrentBytesLoading = false;
            }

            HasMemoryGlobalByCurrentBytesRefreshed = true;
        }
    }
}
