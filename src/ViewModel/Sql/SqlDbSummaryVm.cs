/*
 * Keeps a SQL Server's database-summary tree node in step with the server model. It builds one
 * SqlDbVM child per visible database and maintains a per-database filter and a metrics list. The
 * constructor captures the current dispatcher and subscribes to the server view model's
 * DataRefreshed event. Each refresh calls TryLoadChildren, which loads the children once, and also
 * refreshes the bound collections if this node is selected. CallLoadChildren reads permissions and
 * ignore lists, either from the remote service or locally, then rebuilds DbFilter and Children on
 * the UI thread. SyncFilteredDbs rebuilds Children after DbFilter has been edited.
 */
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace quateRo.ViewModel.Sql
{
    public class SqlDbSummaryVM : priteZaCommon.Vm.Sql.SqlDbSummaryVM
    {
        /// <summary>
        /// Set while CallLoadChildren runs. A call that finds it true returns at once, so
        /// overlapping refreshes don't rebuild Children twice.
        /// </summary>
        protected bool _isPopulatingChildren;
        public bool HasUpdatedCollections = false;
        /// <summary>
        /// Holds one entry per database. A database is shown only when it has an entry here with
        /// IsIncluded true, so a database with no entry stays hidden. It stays null when the
        /// constructor returned early.
        /// </summary>
        public List<priteZaCommon.DbIgnore> DbFilter;
        private string _filterStatusLabel;

        public string FilterStatusLabel
        {
            get => _filterStatusLabel;
            set
            {
                if (_filterStatusLabel == value) return;
                _filterStatusLabel = value;
                OnPropertyChanged("FilterStatusLabel");
            }
        }
        private bool _hasEverRefreshedService;
        public bool HasEverRefreshedService
        {
            get => _hasEverRefreshedService;
            set
            {
                if (_hasEverRefreshedService == value) return;
                _hasEverRefreshedService = value;
                OnPropertyChanged("HasEverRefreshedService");
            }
        }

        private string _controlTitle;

        public string ControlTitle => _controlTitle;

        protected NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public object PopulateChildDbsLock = new object();
        private bool _showSysDbs;
        private string _myServerPerms;
        private string _hasViewServerState;
        /// <summary>
        /// Set once CallLoadChildren finishes its load path. While it is false, every DataRefreshed
        /// event tries the load again.
        /// </summary>
        private bool _hasLoadedChildren;
        /// <summary>
        /// Dispatcher of the thread that ran the two-argument constructor, used to apply collection
        /// changes after awaits. The parameterless constructor leaves it null.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private SqlAlertsVM _sqlAlertsVM;

        public SqlDbSummaryVM()
        {

        }

        public SqlDbSummaryVM(SqlServerVMDt sqlServerVM) :
            base(sqlServerVM)
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            SqlServerVM = sqlServerVM;
            SqlServer = sqlServerVM.ServerModel;

            // With no server model the node stays inert: no title, icon, event subscription or
            // DbFilter list is set up.
            if (SqlServer == null)
                return;

            _controlTitle = this.SqlServer.DisplayName;
            _enabledIconPath = "Images\\folder_database_blue.png";
            _disabledIconPath = "Images\\Greyed\\folder_database_grey.png";
            EnableIcon();

            // always show sys dbs
            ShowSysDbs = true;
            ShowSysDbsText = "Hide Sys DBs";

            // Lite and Demo editions start expanded. CallLoadChildren also expands the first
            // database child in these editions.
            if (App.EngineVersion == App.EngineVersionEnum.Lite ||
                App.EngineVersionName == "Demo" ||
                App.EngineVersionName == "Lite")
            {
                // automatically show children for lite edition
                IsExpanded = true;
            }

            SqlServerVM.DataRefreshed += SqlServerDataRefreshed;
            DbFilter = new List<priteZaCommon.DbIgnore>();
        }

        /// <summary>
        /// Unsubscribes first, then disposes and removes every child. Nulling SqlServer at the end
        /// makes CallLoadChildren and GetServiceDbMetaData return early afterwards.
        /// </summary>
        public override void Dispose()
        {
            if (SqlServerVM != null)
                SqlServerVM.DataRefreshed -= SqlServerDataRefreshed;

            foreach (TreeViewItemVM child in this.Children)
            {
                if (child != null)
                    child.Dispose();
            }

            while (this.Children.Count > 0)
            {
                var removeChild = this.Children[0];
                this.Children.Remove(removeChild);
                removeChild = null;
            }

            SqlServerVM = null;
            SqlServer = null;
        }

        public async Task GetServiceDbMetaData()
        {
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    if (SqlServer == null) return;
                    var dbMetaList = await App.PriteZaServerProxy.Service.RequestSqlDbSummaries(SqlServer.Name);
                    HasEverRefreshedService = true;
                    // since this changes collections that are bound to the UI, need to use
                    // the main thread Dispatcher
                    await _dispatcher.BeginInvoke(DispatcherPriority.Background,
                        new Action(() =>
                        {
                            // Merges by database name. A new name is appended, and an existing
                            // entry has its metric fields overwritten in place. Names the service
                            // no longer reports stay in the list: existing [A, B] merged with [B,
                            // C] gives [A, B (updated), C].
                            foreach (var db in dbMetaList)
                            {
                                var dbExisting = DbMetaDataList.FirstOrDefault(x => x.Name == db.Name);
                                if (dbExisting == null)
                                {
                                    DbMetaDataList.Add(db);
                                }
                                else
                                {
                                    dbExisting.Connections = db.Connections;
                                    dbExisting.SizeMb = db.SizeMb;
                                    dbExisting.LogMb = db.LogMb;
                                    dbExisting.LogUsedPc = db.LogUsedPc;
                                    dbExisting.IOChange = db.IOChange;
                                    dbExisting.IndexChange = db.IndexChange;
                                    dbExisting.RecoveryModel = db.RecoveryModel;
                                    dbExisting.State = db.State;
                                    dbExisting.TransactionsSec = db.TransactionsSec;
                                    dbExisting.LastFullBackup = db.LastFullBackup;
                                }
                            }
                        }
                    ));
                }            
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting service db metadata for " + this.SqlServer?.Name);
            }
        }

        /// <summary>
        /// TryLoadChildren starts loading without awaiting it, so the collection update below can
        /// run before a first load has finished.
        /// </summary>
        private async void SqlServerDataRefreshed(object sender, EventArgs e)
        {
            TryLoadChildren();
            if (!IsSelected) return;
            await _dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() =>
                {
                    UpdateCollections();
                }
            ));
        }

        /// <summary>
        /// Loads the children the first time, or whenever force is true. The task is not awaited,
        /// so this returns before loading ends and errors are only logged inside CallLoadChildren.
        /// </summary>
        public void TryLoadChildren(bool force = false)
        {
            if (!_hasLoadedChildren || force)
            {
                CallLoadChildren();                
            }
        }

        /// <summary>
        /// Runs synchronously on the application's UI dispatcher. The label counts entries that are
        /// not included: 10 entries with 3 excluded gives "Filtering 3 databases", and a null or
        /// empty DbFilter gives "No database filters applied".
        /// </summary>
        public override void UpdateCollections()
        {
            // ensure this runs on main thread
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                new Action(() =>
                {
                    if ((DbFilter?.Count ?? 0) > 0)
                    {
                        FilterStatusLabel = "Filtering " + DbFilter.Where(x => !x.IsIncluded).ToList().Count.ToString() + " databases";
                    }
                    else
                    {
                        FilterStatusLabel = "No database filters applied";
                    }
                    HasUpdatedCollections = true;

                    if (this.SqlServer != null)
                    {
                        _controlTitle = this.SqlServer.DisplayName;
                        base.UpdateCollections();
                    }
                }
            ));
        }

        /// <summary>
        /// Only local mode asks the server model to refresh; when connected to the service this
        /// does nothing.
        /// </summary>
        public void RefreshData()
        {
            if (!App.IsConnectedToPriteZaService)
            {
                this.SqlServer.RefreshData();
            }
        }

        /// <summary>
        /// Rebuilds Children from the current DbFilter without reloading permissions. Children keep
        /// ChildSqlDbs order here rather than being sorted by name.
        /// </summary>
        public void SyncFilteredDbs()
        {
            lock (Children)
            {
                Children.Clear();
                lock (SqlServer.ChildDbsLock)
                {
                    foreach (var db in SqlServer.ChildSqlDbs)
                    {
                        if (DbFilter.Find(x => x.Name == db.Name && x.IsIncluded) != null)
                        {
                            Children.Add(new SqlDbVM(db, (SqlServerVMDt)SqlServerVM));
                        }
                    }
                }
            }
            UpdateCollections();
            if (!App.IsConnectedToPriteZaService)
            {
                // In local mode this clears the stored filters for this server, then writes one
                // per excluded database, so the store mirrors DbFilter's excluded names.
                SqlServerVM.AlerterVm.TriggerDb.RemoveDbFilters(SqlServerVM.Name, priteZaCommon.InstanceType.SqlServer);
                foreach (var db in DbFilter.Where(x => !x.IsIncluded).ToList())
                {
                    SqlServerVM.AlerterVm.TriggerDb.WriteDbFilter(SqlServerVM.Name,
                        priteZaCommon.InstanceType.SqlServer,
                        db.Name);
                }
            }
        }

        public override async Task CallLoadChildren()
        {
            if (SqlServer == null) return;
            if (SqlServer.Name == null) return;

            if (_isPopulatingChildren)
                return;
            _isPopulatingChildren = true;
            try
            {
                try
                {
                    // Every early return inside the try leaves _hasLoadedChildren false, so the
                    // next refresh tries again. The finally block still clears
                    // _isPopulatingChildren.
                    if (App.IsConnectedToPriteZaService)
                    {
                        if (SqlServer == null) return;
                        if (App.PriteZaServerProxy.InternalProxy.State != CommunicationState.Opened) return;
                        var dbPerms = await App.PriteZaServerProxy.Service.RequestRefreshDbPerms(SqlServer.Name);
                        // Checked again after the await because Dispose may have cleared SqlServer
                        // in the meantime.
                        if (SqlServer == null) return;
                        lock (SqlServer.DbPermsLock)
                        {
                            SqlServer?.DbPerms.Clear();
                            if (dbPerms != null)
                                dbPerms.ForEach(x => SqlServer?.DbPerms?.Rows.Add(x.db, x.perm));
                        }
                        SqlServer.SyncChildDbMembersFromPerms();
                    }
                    else
                    {
                        await SqlServer.GetDbPerms();
                    }

                    // Stays empty in service mode or when there is no trigger store, so every
                    // database is then included.
                    List<string> dbsToIgnore = new List<string>();

                    if (!App.IsConnectedToPriteZaService)
                    {
                        if (SqlServerVM.AlerterVm.TriggerDb != null)
                        {
                            var dbFilters = await SqlServerVM.AlerterVm.TriggerDb.GetDbFilters(SqlServerVM.Name, priteZaCommon.InstanceType.SqlServer);
                            dbsToIgnore = dbFilters;
                        }
                    }

                    // Runs synchronously on the UI thread. DbFilter is replaced with a fresh list,
                    // so any earlier IsIncluded edits give way to the ignore list just read.
                    lock (PopulateChildDbsLock)
                    {
                        try
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                if (SqlServer == null) return;
                                lock (Children)
                                {
                                    Children.Clear();
                                    DbFilter = new List<priteZaCommon.DbIgnore>();

                                    lock (SqlServer.ChildSqlDbs)
                                    {
                                        foreach (var db in SqlServer.ChildSqlDbs)
                                        {
                                            // Every database gets an entry, included unless its
                                            // exact name is in the ignore list.
                                            var itm = new priteZaCommon.DbIgnore() { Name = db.Name, IsIncluded = !dbsToIgnore.Contains(db.Name) };
                                            DbFilter.Add(itm);
                                        }

                                        if (SqlServer.ChildSqlDbs.Count == 0)
                                            Debug.WriteLine("no child sql dbs");

                                        // Children are added sorted by name, and only databases
                                        // whose filter entry is included are added.
                                        foreach (SqlDb db in
                                            from x in SqlServer.ChildSqlDbs
                                            orderby x.Name
                                            select x)
                                        {
                                            if (DbFilter.Find(x => x.Name == db.Name && x.IsIncluded) != null)
                                            {
                                                var f = new SqlDbVM(db, (SqlServerVMDt)SqlServerVM);
                                                this.Children.Add(f);
                                                if (App.EngineVersion == App.EngineVersionEnum.Lite ||
                                                    App.EngineVersionName == "Demo" ||
                                                    App.EngineVersionName == "Lite")
                                                {
                                                    if (this.Children.Count == 1)
                                                    {
                                                        f.IsExpanded = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                UpdateCollections();
                            }));
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex);
                        }
                    }

                    // Reached even if the UI-thread rebuild threw, because that exception is
                    // caught and logged above.
                    _hasLoadedChildren = true;
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }
            finally
            {
                // Always clears the guard, including after early returns, so a later call can load
                // again.
                _isPopulatingChildren = false;
            }
        }
    }
}
