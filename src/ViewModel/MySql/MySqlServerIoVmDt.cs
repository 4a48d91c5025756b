/*
 * IO tree node showing three IO statistics lists: file latencies, wait latencies and latest file
 * IOs. Each Refresh method follows the same steps. A loading flag blocks re-entry, then data is
 * either fetched from the remote service into the model's SysViews or queried by the model itself.
 * The local collection is then cleared and refilled from SysViews, and the matching Has…Refreshed
 * flag is set.
 */
using priteZaCommon.Vm.MySql;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using priteZaCommon.Vm.Abstract;
using priteZaCommon.Model.MySql.Dapper.SysViews;
using priteZaCommon.Model.MySql.SysViews;

namespace quateRo.ViewModel.MySql
{
    public class MySqlServerIoVmDt : AbstractIoVm
    {
        /// <summary>
        /// Used by every refresh to reach ServerModel.SysViews and the server name.
        /// </summary>
        public MySqlServerVm ParentServerVm;

        /// <summary>
        /// Each collection is cleared and refilled on every successful refresh, not merged by key.
        /// </summary>
        public ObservableCollection<io_global_by_file_by_latency> IoGlobalByFileByLatencies { get; set; } = new ObservableCollection<io_global_by_file_by_latency>();

        public ObservableCollection<io_global_by_wait_by_latency> IoGlobalByWaitByLatencies { get; set; } = new ObservableCollection<io_global_by_wait_by_latency>();

        public ObservableCollection<latest_file_io> LatestFileIos { get; set; } = new ObservableCollection<latest_file_io>();

        bool _isIoGlobalByFileByLatenciesLoading;
        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged; the flag is also
        /// RefreshFileLatencies' re-entry guard.
        /// </summary>
        public bool IsIoGlobalByFileByLatenciesLoading
        {
            get { return _isIoGlobalByFileByLatenciesLoading; }
            set
            {
                _isIoGlobalByFileByLatenciesLoading = value;
                OnPropertyChanged("IsIoGlobalByFileByLatenciesLoading");
            }
        }
        /// <summary>
        /// Set after the first attempt ends, whether or not it succeeded, because the assignment
        /// follows the finally block.
        /// </summary>
        public bool HasIoGlobalByFileByLatenciesRefreshed { get; set; }

        bool _isIoGlobalByWaitByLatenciesLoading;
        public bool IsIoGlobalByWaitByLatenciesLoading
        {
            get { return _isIoGlobalByWaitByLatenciesLoading; }
            set
            {
                _isIoGlobalByWaitByLatenciesLoading = value;
                OnPropertyChanged("IsIoGlobalByWaitByLatenciesLoading");
            }
        }
        public bool HasIoGlobalByWaitByLatenciesRefreshed { get; set; }
        bool _isLatestFileIosLoading;
        public bool IsLatestFileIosLoading
        {
            get { return _isLatestFileIosLoading; }
            set
            {
                _isLatestFileIosLoading = value;
                OnPropertyChanged("IsLatestFileIosLoading");
            }
        }
        public bool HasLatestFileIosRefreshed { get; set; }

        public MySqlServerIoVmDt(MySqlServerVm parentServer, bool lazyLoadChildren) : base(parentServer, lazyLoadChildren)
        {
            ParentServerVm = parentServer;
            ControlTitle = $"{ParentServerVm.Name} IO";
            // Subscribes to the server view model's DataRefreshed, not its model's.
            parentServer.DataRefreshed += PgServer_DataRefreshed;

            _enabledIconPath = "Images\\page_copy.png";
            _disabledIconPath = "Images\\Greyed\\page_copy_grey.png";

            IconPath = _enabledIconPath;
            if (App.IsLiteModeEnabled)
                IconPath = _disabledIconPath;
        }
        /// <summary>
        /// Both branches leave the data in SysViews, from which the collection is rebuilt. On an
        /// exception the error is logged, finally still clears the loading flag, and
        /// HasIoGlobalByFileByLatenciesRefreshed is set anyway.
        /// </summary>
        public async Task RefreshFileLatencies()
        {
            if (IsIoGlobalByFileByLatenciesLoading) return;

            IsIoGlobalByFileByLatenciesLoading = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    ParentServerVm.ServerModel.SysViews.IoGlobalByFileByLatencies = await App.PriteZaServerProxy.Service.GetMySqlIoGlobalByFileByLatencies(ParentServerVm.ServerModel.Name);
                }
                else
                    await ParentServerVm.ServerModel.SysViews.GetIoGlobalByFileByLatencies();

                // Clear and Add raise CollectionChanged on the calling thread, so for a bound
                // collection this must run on the UI thread; after an await that holds when the
                // call started there.
                IoGlobalByFileByLatencies.Clear();
                foreach (var item in ParentServerVm.ServerModel.SysViews.IoGlobalByFileByLatencies)
                {
                    IoGlobalByFileByLatencies.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                IsIoGlobalByFileByLatenciesLoading = false;
            }

            HasIoGlobalByFileByLatenciesRefreshed = true;
        }
        /// <summary>
        /// Same sequence as RefreshFileLatencies, applied to wait latencies. Each refresh has its
        /// own flag, so the three refreshes do not block one another.
        /// </summary>
        public async Task RefreshWaitLatencies()
        {
            if (IsIoGlobalByWaitByLatenciesLoading) return;

            IsIoGlobalByWaitByLatenciesLoading = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    ParentServerVm.ServerModel.SysViews.IoGlobalByWaitByLatencies = await App.PriteZaServerProxy.Service.GetMySqlIoGlobalByWaitByLatencies(ParentServerVm.ServerModel.Name);
                }
                else
                    await ParentServerVm.ServerModel.SysViews.GetIoGlobalByWaitByLatencies();

                IoGlobalByWaitByLatencies.Clear();
                foreach (var item in ParentServerVm.ServerModel.SysViews.IoGlobalByWaitByLatencies)
                {
                    IoGlobalByWaitByLatencies.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                IsIoGlobalByWaitByLatenciesLoading = false;
            }

            HasIoGlobalByWaitByLatenciesRefreshed = true;
        }
        /// <summary>
        /// Same sequence for the latest file IO list, with loading and Has flags independent of the
        /// other two.
        /// </summary>
        public async Task RefreshLatestFileIos()
        {
            if (IsLatestFileIosLoading) return;

            IsLatestFileIosLoading = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    ParentServerVm.ServerModel.SysViews.LatestFileIos = await App.PriteZaServerProxy.Service.GetMySqlLatestFileIos(ParentServerVm.ServerModel.Name);
                }
                else
                    await ParentServerVm.ServerModel.SysViews.GetLatestFileIos();

                LatestFileIos.Clear();
                foreach (var item in ParentServerVm.ServerModel.SysViews.LatestFileIos)
                {
                    LatestFileIos.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                IsLatestFileIosLoading = false;
            }

            HasLatestFileIosRefreshed = true;
        }
        /// <summary>
        /// Ignores refreshes while the node is not selected; otherwise BeginInvoke queues the sync
        /// on the UI thread without waiting for it.
        /// </summary>
        async void PgServer_DataRefreshed(object sender, EventArgs e)
        {
            if (!IsSelected)
                return;

            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                SyncModelDataToVmCollection();
            }));
        }
        public void SyncModelDataToVmCollection()
        {

        }
    }
}
