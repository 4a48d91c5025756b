/*
 * Tree nodes for a PostgreSQL server and its child views. The abstract server node holds the
 * server model and re-raises that model's DataRefreshed event as its own, with itself as the
 * sender. The activity, CPU, memory, health-check and database nodes each keep the server node as
 * their parent, and the activity and health-check nodes reach the model through it. Because the
 * activity node subscribes to the model and the health-check node builds its checks from it in
 * their constructors, a subclass must set ServerModel before either child is created. The activity
 * node removes its handler in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.Db;

namespace priteZaCommon.Vm.Pg
{
    /// <summary>
    /// A PostgreSQL server node: owns the server model, passes its refreshes on through
    /// DataRefreshed and, in direct mode, drives its sampling.
    /// </summary>
    public abstract class PgServerVm : AbstractServerVm
    {
        private Model.Pg.PgServer.PgServer _serverModel;

        protected PgServerVm(string name)
        {
            base.Name = name;
            // The lambda reads ServerModel each time it runs rather than capturing it, so the
            // refresher always refreshes whichever model is current; a model must be set before
            // the refresher runs.
            Refresher = new ServerRefresher(() => ServerModel.RefreshData());
        }

        public event EventHandler DataRefreshed;

        public ServerRefresher Refresher { get; }

        public Model.Pg.PgServer.PgServer ServerModel
        {
            get => _serverModel;
            protected set
            {
                // Unhooking the old model before the swap stops a replaced model from still
                // raising this node's event. Assigning the same model again leaves exactly one
                // subscription, because the handler is removed and then added back.
                if (_serverModel != null) _serverModel.DataRefreshed -= ModelDataRefreshed;
                _serverModel = value;
                if (_serverModel != null) _serverModel.DataRefreshed += ModelDataRefreshed;
            }
        }

        protected virtual void ModelDataRefreshed(object sender, EventArgs e)
        {
            // Listeners get this view model as the sender instead of the model, and the event args
            // pass through unchanged.
            DataRefreshed?.Invoke(this, e);
        }

        /// <summary>Whether the next samples read each statement's whole text.</summary>
        public void SetIncludeQueryFullQueryText(bool include)
        {
            // Requires ServerModel to be set; the flag is stored on the model and takes effect on
            // its later refreshes.
            ServerModel.IncludeQueryFullQueryText = include;
        }
    }

    /// <summary>Session tabs of a server; subclasses copy the model's lists on each refresh.</summary>
    public abstract class PgServerActivityVm : TreeViewItemVM
    {
        private string _activeTabHeader = "Active";
        private string _allTabHeader = "Idle";
        private string _blockedTabHeader = "Blocked";
        private string _blockingTabHeader = "Blocking";

        protected PgServerActivityVm(PgServerVm parent, bool lazyLoadChildren)
            : base(parent, lazyLoadChildren, "Images\\server_go.png", "Images\\Greyed\\server_go_grey.png")
        {
            ParentServerVm = parent;
            // Reads the parent's model now, so the parent's ServerModel must already be set;
            // Dispose removes this same handler.
            ServerModel.DataRefreshed += ServerDataRefreshed;
        }

        public PgServerVm ParentServerVm { get; }
        public Model.Pg.PgServer.PgServer ServerModel => ParentServerVm.ServerModel;
        /// <summary>
        /// ServerDataRefreshed sets this to true after a refresh while connected, and nothing in
        /// this class sets it back to false.
        /// </summary>
        public bool HasEverRefreshed { get; set; }

        public event EventHandler DataRefreshed;

        /// <summary>Backends that hold up at least one other backend.</summary>
        public List<PgStatActivity> BlockingRequests => ServerModel.Sessions.BlockingSessions;

        public string ActiveTabHeader
        {
            get => _activeTabHeader;
            // This setter and the other header setters raise PropertyChanged even when the value
            // is unchanged.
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

        /// <summary>
        /// Marks the tabs as filled once the server has answered, then tells the views that the
        /// sessions were refreshed.
        /// </summary>
        protected virtual void ServerDataRefreshed(object sender, EventArgs e)
        {
            // A refresh that finds the server disconnected still raises DataRefreshed but leaves
            // the tabs unmarked, so a node that has never connected keeps HasEverRefreshed false.
            if (ServerModel.IsConnected) HasEverRefreshed = true;
            DataRefreshed?.Invoke(this, e);
        }

        public override void Dispose()
        {
            // The handler is removed before base disposal so the model keeps no reference to a
            // disposed node.
            ServerModel.DataRefreshed -= ServerDataRefreshed;
            base.Dispose();
        }
    }

    /// <summary>Host CPU node of a PostgreSQL server.</summary>
    public class PgServerCpuVm : TreeViewItemVM
    {
        public PgServerCpuVm(PgServerVm parent, bool lazyLoadChildren) : base(parent, lazyLoadChildren)
        {
            ParentServerVm = parent;
        }

        public PgServerVm ParentServerVm { get; }
    }

    /// <summary>Memory node of a PostgreSQL server.</summary>
    public class PgServerMemoryVm : TreeViewItemVM
    {
        public PgServerMemoryVm(PgServerVm parent, bool lazyLoadChildren)
            : base(parent, lazyLoadChildren, "Images\\mem_chip.png", "Images\\Greyed\\mem_chip_grey.png")
        {
            ParentServerVm = parent;
        }

        public PgServerVm ParentServerVm { get; }
    }

    /// <summary>Health checks of a PostgreSQL server, run directly against it.</summary>
    public class PgServerHealthCheckVm : DbHealthChecksVm
    {
        public PgServerHealthCheckVm(PgServerVm pgServerVm, bool lazyLoadChildren)
            : base(pgServerVm, lazyLoadChildren, PgHealthChecks.Create(pgServerVm.ServerModel))
        {
            PgServerVm = pgServerVm;
        }

        public PgServerVm PgServerVm { get; }
    }

    /// <summary>A database node under a PostgreSQL server.</summary>
    public class PgDbVm : TreeViewItemVM
    {
        public PgDbVm(PgDb dbModel, PgServerVm parentServerVm, bool lazyLoadChildren, string enabledIconPath,
            string disabledIconPath, bool isLiteMode)
            : base(parentServerVm, lazyLoadChildren, enabledIconPath, disabledIconPath, isLiteMode)
        {
            DbModel = dbModel;
            ParentServerVM = parentServerVm;
        }

        public PgDb DbModel { get; }
        public PgServerVm ParentServerVM { get; }
        /// <summary>
        /// The name is read from the database model on every get, not stored here.
        /// </summary>
        public string Name => DbModel.Name;
    }
}
