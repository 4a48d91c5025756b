/*
 * Tree-node view model for a PostgreSQL server's settings that mirrors the server model's settings
 * list into a collection for display. When the remote service is connected, Refresh replaces the
 * model's list with the service's result. In either case, it then rebuilds the collection from the
 * model's list. IsBusy blocks overlapping refreshes and is cleared in finally, even on error.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using priteZaCommon;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm;
using quateRo;

namespace quateRo.ViewModel.Pg
{
    public class PgServerSettingsVmDt : TreeViewItemVM
    {
        public bool HasLoaded;
        public priteZaCommon.Vm.Pg.PgServerVm ParentPgServerVm;
        public priteZaCommon.Model.Pg.PgServer.PgServer ServerModel;

        public PgSettings SelectedSetting
        {
            get => _selectedSetting;
            set
            {
                _selectedSetting = value;
                OnPropertyChanged("SelectedSetting");
            }
        }

        public AsyncObservableCollection<PgSettings> SettingsCollection { get; set; } = new AsyncObservableCollection<PgSettings>();
        
        public PgServerSettingsVmDt(priteZaCommon.Vm.Pg.PgServerVm parent, bool lazyLoadChildren) : base(parent, lazyLoadChildren, null, null, false)
        {
            ParentPgServerVm = parent;
            ServerModel = parent.ServerModel;
            ControlTitle = "Settings";
            // The enabled and disabled states share one image.
            _enabledIconPath = @"Images\cog.png";
            _disabledIconPath = @"Images\cog.png";

            EnableIcon();
        }

        public bool IsBusy { get; private set; }

        private PgSettings _selectedSetting;

        public async Task Refresh()
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    var result = await App.PriteZaServerProxy.Service.GetPgServerSettings(this.ServerModel.Name);

                    // A null result keeps the previously held list instead of wiping it.
                    if (result != null) this.ServerModel.PgSettingsList = result;
                }

                // When not connected, the collection is rebuilt from whatever list the model
                // already holds; a null list throws here and is caught below.
                SettingsCollection.Clear();
                foreach (var pgSetting in ServerModel.PgSettingsList)
                {
                    SettingsCollection.Add(pgSetting);
                }

                // Set only after the rebuild finishes without an exception.
                HasLoaded = true;
            }
            catch (Exception e)
            {
                // Failures go only to debug output, and no error is shown in the UI.
                Debug.WriteLine($"Error refreshing settings for server {ServerModel.Name}", e);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
