using System;
using System.Collections.Generic;
using System.Linq;
using priteZaCommon.Model;

namespace priteZaCommon.Vm.Abstract
{
    /// <summary>
    /// Base of the server I/O nodes.
    /// </summary>
    public abstract class AbstractIoVm : TreeViewItemVM
    {
        protected AbstractIoVm(TreeViewItemVM parent, bool lazyLoadChildren) : base(parent, lazyLoadChildren)
        {
        }
    }

    /// <summary>
    /// Base of the server memory nodes; they show the memory chip icon.
    /// </summary>
    public abstract class AbstractMemoryVm : TreeViewItemVM
    {
        protected AbstractMemoryVm(TreeViewItemVM parent, bool lazyLoadChildren)
            : base(parent, lazyLoadChildren, "Images\\mem_chip.png", "Images\\Greyed\\mem_chip_grey.png")
        {
        }
    }
}

namespace priteZaCommon.Vm.Base
{
    /// <summary>
    /// Base of the host disk nodes: the host's file systems and their I/O history, refreshed on each
    /// server data refresh.
    /// </summary>
    public abstract class DrivesVmDtBase : TreeViewItemVM
    {
        private string _errorMessagesText;

        protected DrivesVmDtBase(TreeViewItemVM parent, bool lazyLoadChildren)
            : base(parent, lazyLoadChildren, "Images\\drive.png", "Images\\Greyed\\drive_grey.png")
        {
        }

        public AsyncObservableCollection<DiskFileSystem> DiskFileSystems { get; } = new AsyncObservableCollection<DiskFileSystem>();

        public List<DiskFileSystemUIMetrics> ListDiskFileSystemMetrics { get; } = new List<DiskFileSystemUIMetrics>();

        /// <summary>
        /// Why no disk data can be shown; empty when there is none.
        /// </summary>
        public string ErrorMessagesText
        {
            get => _errorMessagesText;
            set
            {
                _errorMessagesText = value;
                OnPropertyChanged(nameof(ErrorMessagesText));
            }
        }

        /// <summary>
        /// Copies the server model's current disk figures into the node.
        /// </summary>
        public abstract void RefreshData();

        /// <summary>
        /// Handler of the server model's refresh event. The history keeps growing while the node is
        /// not shown, so a failure is logged rather than passed back to the model.
        /// </summary>
        public void ServerDataRefreshed(object sender, EventArgs e)
        {
            try
            {
                RefreshData();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}

namespace priteZaCommon.Helpers
{
    using priteZaCommon.Vm;
    using priteZaCommon.Vm.Azure;

    /// <summary>
    /// Finds nodes in the server tree.
    /// </summary>
    public static class TVIHelper
    {
        /// <summary>
        /// The server part of an Azure database's instance name: "server/database" (or the
        /// fully qualified "server.database", where the server name itself contains dots).
        /// </summary>
        public static string GetAzServerNameFromInstance(string instanceName)
        {
            var split = SplitIndex(instanceName);
            return split < 0 ? instanceName : instanceName.Substring(0, split);
        }

        /// <summary>
        /// The database part of an Azure database's instance name.
        /// </summary>
        public static string GetAzDbNameFromInstance(string instanceName)
        {
            var split = SplitIndex(instanceName);
            return split < 0 ? "" : instanceName.Substring(split + 1);
        }

        private static int SplitIndex(string instanceName)
        {
            var slash = instanceName.LastIndexOf('/');
            return slash >= 0 ? slash : instanceName.LastIndexOf('.');
        }

        /// <summary>
        /// The Azure database node with this server and database name, searched through the given
        /// nodes and their descendants; null when there is none.
        /// </summary>
        public static AzureDbVM GetAzureDbVm(string serverName, string dbName, List<TreeViewItemVM> nodes)
        {
            foreach (var node in nodes)
            {
                if (node is AzureDbVM dbVm && dbVm.AzureDb?.ServerName == serverName && dbVm.AzureDb?.Name == dbName)
                {
                    return dbVm;
                }

                var found = GetAzureDbVm(serverName, dbName, node.Children.ToList());
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The first child whose class, or one of its base classes, has the given name.
        /// </summary>
        public static TreeViewItemVM GetTVIChildVm(TreeViewItemVM vm, string vmType)
        {
            return vm?.Children.FirstOrDefault(c => IsOfTypeName(c, vmType));
        }

        private static bool IsOfTypeName(object o, string typeName)
        {
            for (var t = o?.GetType(); t != null; t = t.BaseType)
            {
                if (t.Name == typeName) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The match, create and update steps used to sync alert lists into displayed collections.
    /// </summary>
    public static class CollectionHelper
    {
        /// <summary>
        /// The same alert: same name, instance and start time.
        /// </summary>
        public static Func<Alert, Alert, bool> MatchAlertByNameAndTime()
        {
            return (shown, alert) => shown.Name == alert.Name && shown.Instance == alert.Instance && shown.StartedTime == alert.StartedTime;
        }

        /// <summary>
        /// The collection shows the alert objects themselves.
        /// </summary>
        public static Func<Alert, Alert> MapAlertToViewModel()
        {
            return alert => alert;
        }

        /// <summary>
        /// Copies a shown alert's changing state (status and stop time) from the newer copy.
        /// </summary>
        public static Action<Alert, Alert> UpdateAlertStatus()
        {
            return (shown, alert) =>
            {
                shown.Status = alert.Status;
                shown.StoppedTime = alert.StoppedTime;
            };
        }
    }
}
