/*
 * Tree node for one server group, whose children are server view models. Each DataRefreshed event
 * from the enterprise view model recounts the children's displayed alerts into
 * TreeDisplayedStatus. RefreshEnterpriseInstances copies the enterprise instances assigned to this
 * group, and RenameGroup renames the group in the database and in each child server.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using priteZaCommon;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using quateRo.ViewModel.Azure;

namespace quateRo.ViewModel
{
    public class ServerGroupVM : TreeViewItemVM
    {
        private string _groupName;

        public string GroupName
        {
            get => _groupName;
            set
            {
                if (_groupName == value) return;

                _groupName = value;
                OnPropertyChanged("GroupName");
            }
        }

        private string _treeDisplayedStatus;
        private readonly EnterpriseVm _entVm;

        public string TreeDisplayedStatus
        {
            get => _treeDisplayedStatus;
            set
            {
                if (_treeDisplayedStatus == value) return;

                _treeDisplayedStatus = value;
                OnPropertyChanged("TreeDisplayedStatus");
            }
        }

        protected NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public ObservableCollection<EnterpriseVm.EnterpriseInstance> ListEnterpriseInstances { get; set; } =
            new ObservableCollection<EnterpriseVm.EnterpriseInstance>();

        /// <summary>
        /// A null or empty name falls back to the default group name.
        /// </summary>
        public ServerGroupVM(EnterpriseVm entVm, string groupName)
            : base(entVm, false,
                @"Images\multi-server.png", @"Images\multi-server.png", false)
        {
            GroupName = groupName;
            if (string.IsNullOrEmpty(groupName))
            {
                GroupName = App.DefaultServerGroupName;
            }

            _entVm = entVm;
            entVm.DataRefreshed += EntVm_DataRefreshed;
        }

        /// <summary>
        /// Counts alerts on direct server children, then adds alerts from the database children of
        /// Azure servers; e.g. servers with 3 and 1 alerts plus an Azure database with 2 give "(6
        /// alerts)".
        /// </summary>
        private void EntVm_DataRefreshed(object sender, EventArgs e)
        {
            var alertCounter = 0;

            var serverVms = Children.OfType<IControllableServerObjectVm>().ToList();
            foreach (var instanceVm in serverVms)
            {
                var alerterVm = instanceVm.GetAlerterVm();
                if (alerterVm != null)
                {
                    foreach (var unused in alerterVm.Alerts.CurrentDisplayedAlerts)
                    {
                        alertCounter++;
                    }
                }
            }

            foreach (var item in Children)
            {
                if (item is AzureServerVM)
                {
                    var serverVm = item as DesktopAzureServerVM;

                    var dbVms = serverVm.Children.OfType<AzureDbVM>().ToList();
                    dbVms.ForEach(x =>
                    {
                        var alerterVm = x?.GetAlerterVm();
                        if (alerterVm != null)
                        {
                            alertCounter += alerterVm.CurrentDisplayedAlertsCollection.Count;
                        }
                    });
                }
            }

            TreeDisplayedStatus = $"({alertCounter} alerts)";
        }


        /// <summary>
        /// Runs on the UI dispatcher and awaits that operation; instances are chosen by an exact
        /// match of their ServerGroup to GroupName.
        /// </summary>
        public async Task RefreshEnterpriseInstances()
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ListEnterpriseInstances.Clear();
                foreach (var instance in _entVm.ListEnterpriseInstances.Where(x => x.ServerGroup == this.GroupName))
                {
                    ListEnterpriseInstances.Add(instance);
                }
            }));
        }

        /// <summary>
        /// Looks up the database row by the current name; if none matches, nothing changes, not
        /// even GroupName.
        /// </summary>
        public async void RenameGroup(string newName)
        {
            try
            {
                var serverGroups = await App.TriggerManager.GetServerGroups(null);
                var dbRecord = serverGroups.FirstOrDefault(x => x.name == this.GroupName);
                if (dbRecord == null)
                {
                    return;
                }

                await App.TriggerManager.UpsertServerGroup(new priteZaCommon.DTO.ServerGroup()
                {
                    id = dbRecord.id
                    ,name = newName
                });
                var serverVms = Children.OfType<IControllableServerObjectVm>().ToList();
                foreach (var item in serverVms)
                {
                    // Each child server records the new group name.
                    item.SaveServerGroup(newName);
                }
            }
            catch (Exception e)
            {
                // After a logged failure the displayed name still changes to the new one.
                _logger.Error(e, "Error renaming server group");
            }

            GroupName = newName;

        }
    }
}
