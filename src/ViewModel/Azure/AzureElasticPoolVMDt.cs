using priteZaCommon;
using priteZaCommon.Model.Azure;
using quateRo.ViewModel.Sql;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using System.Data.SqlClient;
using priteZaCommon.Vm.Azure;

namespace quateRo.ViewModel.Azure
{
    /// <summary>
    /// Pool node that keeps the desktop server VM, so pool history can be read directly when the
    /// central service is not connected.
    /// </summary>
    public class AzureElasticPoolVMDt: AzureElasticPoolVM
    {
        // This class needs to be a desktop vm so that we have a SqlConnection
        public DesktopAzureServerVM ParentAzureServerVM { get; set; }
        public AzureElasticPoolVMDt(DesktopAzureServerVM parentAzureServerVM, string poolName) : base(parentAzureServerVM, poolName)
        {
            if (parentAzureServerVM == null)
            {
                Debug.WriteLine("ddd");
            }
            this.ParentAzureServerVM = parentAzureServerVM;
            this.PoolName = poolName;
            this.UiTitle = "Elastic Pool: " + this.PoolName;

            _enabledIconPath = "Images\\elastic_pool.png";
            _disabledIconPath = "Images\\Greyed\\elastic_pool_grey.png";

            EnableIcon();
            if (App.IsLiteModeEnabled)
            {
                DisableIcon();
            }
        }


        // same as DataBase VM:
        public void UpdateUiLists()
        {
            // "All Databases" is always the first combo entry, followed by the pool's databases
            // sorted by name. Filtering works on this text, not on the index.
            AllDatabasesComboText = "All Databases";

            {
                // we may have creted empty metric lists in case no data was returned (for example right after login)
                // so we should protect against future attempts to populate datagrids with null objects
                DbMetaDataList.Clear();
            }

            // Locks are nested in this order: DbComboList, then the parent's DbMetaDataList.
            lock (this.DbComboList)
            {
                this.DbComboList.Clear();

                // 24.2.16 Adding the drop down first item as "Server". Filtering will be based on text instead of index
                this.DbComboList.Add(AllDatabasesComboText);

                // Only databases whose ElasticPoolName equals PoolName exactly are listed.
                lock (this.ParentAzureServerVM.DbMetaDataList)
                {
                    // note this will include the "master" database too

                    foreach (var db in this.ParentAzureServerVM.DbMetaDataList.Where(x => x.ElasticPoolName == PoolName).OrderBy(x => x.Name))
                    {
                        Debug.WriteLine(string.Format("DbComboList.count: {0}, adding {1}", this.DbComboList.Count, db.Name));
                        DbMetaDataList.Add(db);
                        DbComboList.Add(db.Name);
                    }
                }

            }
        }
        /// <summary>
        /// Reads from the central service when connected, otherwise from the server model. The same
        /// argument 7 is passed on both paths. Exceptions are not caught here.
        /// </summary>
        protected override async Task GetPoolResourceHistory()
        {
            if (this.ParentAzureServerVM == null)
            {
                return;
            }

            if (App.IsConnectedToPriteZaService)
            {
                if (this.ParentAzureServerVM != null)
                {
                    HourlyPoolResourceStats = await Task.Run(() =>
                    {
                        return App.PriteZaServerProxy.Service.GetPoolResourceHistory(this.ParentAzureServerVM.Name, PoolName, 7);
                    });

                    // Stamped only after the stats are assigned, so a throw leaves the last
                    // refresh time unchanged.
                    _lastHourlyPoolResourceDataRefresh = DateTime.Now;
                }
            }
            else
            {
                HourlyPoolResourceStats = ParentAzureServerVM.AzureServer.GetPoolResourceHistory(PoolName, 7);
                _lastHourlyPoolResourceDataRefresh = DateTime.Now;
            }
        }

    }

}
