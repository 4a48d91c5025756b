using System.Threading.Tasks;
using System.Windows;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Azure
{
    /// <summary>
    /// The database node as a controllable server object: alerts for an Azure database name the
    /// database (server.db), so it is started, stopped and grouped on its own.
    /// </summary>
    public partial class DesktopAzureDbVM : IControllableServerObjectVm
    {
        private Visibility _pngIconVisibility = Visibility.Visible;
        private Visibility _gifIconVisibility = Visibility.Collapsed;
        private string _serverGroupName;

        /// <summary>
        /// The group saved for this database, else its server's group.
        /// </summary>
        public string ServerGroupName
        {
            get => _serverGroupName ?? ParentAzureServerVM?.ServerGroupName;
            set => _serverGroupName = value;
        }

        public bool IsInBackgroundSleepingMode { get; set; }

        /// <summary>
        /// In direct mode the node's timer resumes refreshing once IsStoppedByUser is cleared.
        /// </summary>
        public void UserRequestStartRefreshing()
        {
            IsStoppedByUser = false;
            Helper.SaveAzureDbAttribute(InstanceName, "StoppedByUser", "False", true);
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.Service.RequestStartServer(InstanceName, InstanceType.AzureSql);
            }
            SetUiRunning();
        }

        public void UserRequestStopRefreshing()
        {
            Helper.SaveAzureDbAttribute(InstanceName, "StoppedByUser", "True", true);
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.Service.RequestStopServer(InstanceName, InstanceType.AzureSql);
            }
            Disconnect();
        }

        /// <summary>
        /// Stops the timer's refreshes (they skip a node stopped by the user) and shows it paused.
        /// </summary>
        public void Disconnect()
        {
            IsStoppedByUser = true;
            if (AzureDb != null)
            {
                AzureDb.IsConnected = false;
            }
            DisplayBusyIndicator = false;
            SetUiStopped();
        }

        public TreeViewItemVM GetActivityVm()
        {
            return AzureDbActivityVM;
        }

        public async Task SaveServerGroup(string groupName)
        {
            _serverGroupName = groupName;
            OnPropertyChanged("ServerGroupName");
            await App.TriggerManager.AddServerGroupInstance(new ServerGroupInstance { groupname = groupName, instancename = InstanceName });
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
