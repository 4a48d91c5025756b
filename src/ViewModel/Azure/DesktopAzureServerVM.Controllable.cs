using System.Threading.Tasks;
using System.Windows;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Azure
{
    /// <summary>
    /// The explorer's server commands (start/stop, disconnect, server groups) reach an Azure server
    /// as they reach the other servers. Its alerts and activity belong to its databases.
    /// </summary>
    public partial class DesktopAzureServerVM : IControllableServerObjectVm
    {
        private Visibility _pngIconVisibility = Visibility.Visible;
        private Visibility _gifIconVisibility = Visibility.Collapsed;

        public InstanceType InstanceType => InstanceType.AzureSqlServer;
        public string UniqueLoggingName => Name;
        public bool IsInBackgroundSleepingMode { get; set; }

        public AlerterVM GetAlerterVm()
        {
            return null;
        }

        public TreeViewItemVM GetActivityVm()
        {
            return null;
        }

        public async Task SaveServerGroup(string groupName)
        {
            ServerGroupName = groupName;
            await App.TriggerManager.AddServerGroupInstance(new ServerGroupInstance { groupname = groupName, instancename = Name });
        }

        /// <summary>
        /// The tree node's still icon; shown while running or paused.
        /// </summary>
        public Visibility PngIconVisibility
        {
            get => _pngIconVisibility;
            set
            {
                if (value == _pngIconVisibility) return;
                _pngIconVisibility = value;
                OnPropertyChanged("PngIconVisibility");
            }
        }

        /// <summary>
        /// The tree node's animated loading icon.
        /// </summary>
        public Visibility GifIconVisibility
        {
            get => _gifIconVisibility;
            set
            {
                if (value == _gifIconVisibility) return;
                _gifIconVisibility = value;
                OnPropertyChanged("GifIconVisibility");
            }
        }
    }
}
