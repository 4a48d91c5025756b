/*
 * View models for a MySQL/MariaDB server in the tree. The server node owns the server model and a
 * ServerRefresher whose callback refreshes whichever model is current, and it re-raises the
 * model's DataRefreshed as its own. The activity and health-check nodes read the model through
 * their parent server node and use it in their constructors, so the server node's model must be
 * set before they are built. The activity node listens to the model until it is disposed. The
 * schema node only pairs a MySqlDb with its server node.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.Db;
using priteZaCommon.Model;

namespace priteZaCommon.Vm.MySql
{
    /// <summary>
    /// A MySQL/MariaDB server node: owns the server model, passes its refreshes on through
    /// DataRefreshed and, in direct mode, drives its sampling.
    /// </summary>
    public abstract class MySqlServerVm : AbstractServerVm
    {
        private Model.MySql.MySqlServer.MySqlServer _serverModel;

        protected MySqlServerVm(string name)
        {
            base.Name = name;
            // The lambda reads ServerModel at each tick, not here, so the refresher always
            // refreshes the model most recently given to the protected setter.
            Refresher = new ServerRefresher(() => ServerModel.RefreshData());
        }

        public event EventHandler DataRefreshed;

        public ServerRefresher Refresher { get; }

        public Model.MySql.MySqlServer.MySqlServer ServerModel
        {
            get => _serverModel;
            protected set
            {
                // Unhooks the old model before the swap, so a replaced model no longer raises this
                // node's DataRefreshed. Setting the same model again unsubscribes and then
                // resubscribes, which still leaves one handler.
                if (_serverModel != null) _serverModel.DataRefreshed -= ModelDataRefreshed;
                _serverModel = value;
                if (_serverModel != null) _serverModel.DataRefreshed += ModelDataRefreshed;
            }
        }

        protected virtual void ModelDataRefreshed(object sender, EventArgs e)
        {
            // Re-raised with this node as sender and the model's own event args, so listeners on
            // the node need no access to the model.
            DataRefreshed?.Invoke(this, e);
        }
    }

    /// <summary>Session tabs of a server; subclasses copy the model's lists on each refresh.</summary>
    public abstract class MySqlServerActivityVm : TreeViewItemVM
    {
        private string _activeTabHeader = "Active";
        private string _allTabHeader = "Sleeping";
        private string _blockedTabHeader = "Blocked";
        private string _blockingTabHeader = "Blocking";

        protected MySqlServerActivityVm(MySqlServerVm parent, bool lazyLoadChildren)
            : base(parent, lazyLoadChildren, "Images\\server_go.png", "Images\\Greyed\\server_go_grey.png")
        {
            ParentServerVm = parent;
            // Subscribes only to the model current at construction. If the server node later swaps
            // its model, this handler stays on the old one while ServerModel reads the new one.
            ServerModel.DataRefreshed += ServerDataRefreshed;
        }

        public MySqlServerVm ParentServerVm { get; }
        public Model.MySql.MySqlServer.MySqlServer ServerModel => ParentServerVm.ServerModel;
        public bool HasEverRefreshed { get; set; }

        public string ActiveTabHeader
        {
            get => _activeTabHeader;
            set { _activeTabHeader = value; OnPropertyChanged(nameof(ActiveTabHeader)); }
        }

        public string AllTabHeader
        {
            get => _allTabHeader;
            set { _allTabHeader = value; OnPropertyChanged(nameof(AllTabHeader)); }
        }

        public string BlockedTabHeader
        {
            get => _blockedTabHeader;
            set { _blockedTabHeader = value; OnPropertyChanged(nameof(BlockedTabHeader)); }
        }

        public string BlockingTabHeader
        {
            get => _blockingTabHeader;
            set { _blockingTabHeader = value; OnPropertyChanged(nameof(BlockingTabHeader)); }
        }

        public abstract Task RefreshSessionsAsync();

        /// <summary>Marks the tabs as filled once the server has answered.</summary>
        protected virtual void ServerDataRefreshed(object sender, EventArgs e)
        {
            // Only a refresh made while connected counts. This handler only ever sets the flag to
            // true, so once set it stays set unless something assigns it directly.
            if (ServerModel.IsConnected) HasEverRefreshed = true;
        }

        public override void Dispose()
        {
            // Undoes the constructor's subscription, so the model's event no longer holds a
            // reference to this node and no longer calls into it after disposal.
            ServerModel.DataRefreshed -= ServerDataRefreshed;
            base.Dispose();
        }
    }

    /// <summary>Health checks of a MySQL/MariaDB server, run directly against it.</summary>
    public class MySqlServerHealthCheckVm : DbHealthChecksVm
    {
        /// <summary>
        /// The check set is built from the server node's model while the base constructor is
        /// called, so that model must already be set when this node is created.
        /// </summary>
        public MySqlServerHealthCheckVm(MySqlServerVm mySqlServerVm, bool lazyLoadChildren)
            : base(mySqlServerVm, lazyLoadChildren, MySqlHealthChecks.Create(mySqlServerVm.ServerModel))
        {
            MySqlServerVm = mySqlServerVm;
        }

        public MySqlServerVm MySqlServerVm { get; }
    }

    /// <summary>A schema node under a MySQL/MariaDB server.</summary>
    public class MySqlDbVm : TreeViewItemVM
    {
        public MySqlDbVm(MySqlDb dbModel, MySqlServerVm parentServerVm, bool lazyLoadChildren, string enabledIconPath,
            string disabledIconPath, bool isLiteMode)
            : base(parentServerVm, lazyLoadChildren, enabledIconPath, disabledIconPath, isLiteMode)
        {
            DbModel = dbModel;
            ParentServerVM = parentServerVm;
        }

        public MySqlDb DbModel { get; }
        public MySqlServerVm ParentServerVM { get; }
        public string Name => DbModel.Name;
    }
}
