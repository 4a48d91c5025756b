/*
 * Builds the "<server> Databases" tree node and keeps DbMetaDataList, one display row per
 * database, in step with the server model. The constructor takes the model from the server view
 * model and subscribes to its DataRefreshed event. Each refresh received while the node is
 * selected runs UpdateCollections, which on the UI dispatcher finds or creates each database's row
 * by name and overwrites its metrics and session counts. MySqlDbMetaData holds those figures in
 * properties that notify only on an actual change.
 */
using priteZaCommon.Model.MySql.Db;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model;
using priteZaCommon;
using priteZaCommon.Vm;
using priteZaCommon.Vm.MySql;
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel.MySql
{
    public class MySqlDbSummaryVmDt : TreeViewItemVM
    {
        bool _showSysDbs;
        public priteZaCommon.Model.MySql.MySqlServer.MySqlServer ServerModel { get; set; }
        /// <summary>
        /// Rows are matched by database name and only ever added, so a database that later leaves
        /// ServerModel.ChildDbs keeps its last row.
        /// </summary>
        public AsyncObservableCollection<MySqlDbMetaData> DbMetaDataList { get; set; } = new AsyncObservableCollection<MySqlDbMetaData>();
        string _myServerPerms;
        string _hasViewServerState;
        MySqlServerVmDt _mySqlServerVM;

        public MySqlDbSummaryVmDt(MySqlServerVmDt serverVM) : base(null, false, null)
        {
            _enabledIconPath = "Images\\folder_database_blue.png";
            _disabledIconPath = "Images\\Greyed\\folder_database_grey.png";

            // Lite builds disable the icon, and Lite and Developer builds start the node expanded.
            if (App.EngineVersion == App.EngineVersionEnum.Lite)
            {
                DisableIcon();
            }

            // Name reads ServerModel without a null check, so it must be set here before anything
            // binds to Name.
            ServerModel = serverVM.ServerModel;
            _mySqlServerVM = serverVM;
            ShowSysDbs = true;
            ShowSysDbsText = "Hide Sys DBs";
            IconPath = _enabledIconPath;
            if (App.IsLiteModeEnabled)
                IconPath = _disabledIconPath;

            if (App.EngineVersion == App.EngineVersionEnum.Lite || App.EngineVersion == App.EngineVersionEnum.Developer)
                IsExpanded = true;

            CallLoadChildren();
            // This is the same object as ServerModel at this point; the subscription keeps a
            // reference to this node for as long as the server model lives.
            _mySqlServerVM.ServerModel.DataRefreshed += ServerDataRefreshed;
        }
        /// <summary>
        /// Returns at once unless this node is selected, so unselected database folders do no work
        /// on a server refresh; UpdateCollections is started without being awaited.
        /// </summary>
        async void ServerDataRefreshed(object sender, EventArgs e)
        {
            if (!IsSelected)
                return;

            UpdateCollections();
        }
        /// <summary>
        /// All work happens inside one Dispatcher.BeginInvoke, so DbMetaDataList, which the UI
        /// binds to, changes only on the UI thread. Awaiting the returned operation waits for that
        /// delegate to finish. Does nothing when ServerModel is null.
        /// </summary>
        public async Task UpdateCollections()
        {
            if (ServerModel != null)
            {
                await App.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (MySqlDb db in ServerModel.ChildDbs)
                    {
                        // information_schema never gets a row; every other database does.
                        if (db.Name == "information_schema")
                            continue;

                        db.MarkAsNeedsRefreshing();
                        var dbmd = new MySqlDbMetaData();
                        // The first sight of a name adds a row, and later refreshes update that
                        // same row in place. E.g. databases a and b give two rows on the first
                        // call and still two after the next.
                        var fdbmd = DbMetaDataList.FirstOrDefault(x => x.Database == db.Name);
                        if (fdbmd == null)
                        {
                            dbmd = new MySqlDbMetaData();
                            dbmd.Database = db.Name;
                            DbMetaDataList.Add(dbmd);
                        }
                        else
                        {
                            dbmd = fdbmd;
                        }


                        dbmd.ActiveTimeSec = db.Metrics.ActiveTimeSec;
                        dbmd.ReadsSec = db.Metrics.ReadsSec;
                        dbmd.WritesSec = db.Metrics.WritesSec;
                        // Counted afresh on each refresh by matching each session's db to this
                        // name. E.g. three active and one idle session on shop give the shop row
                        // ActiveSessions 3 and IdleSessions 1; sessions with another or no
                        // database count toward no row here.
                        dbmd.ActiveSessions = _mySqlServerVM.ServerModel.Sessions.ActiveSessions.Where(x => x.db == db.Name).Count();
                        dbmd.IdleSessions = _mySqlServerVM.ServerModel.Sessions.IdleSessions.Where(x => x.db == db.Name).Count();
                        dbmd.SessionTimeSec = db.Metrics.SessionTimeSec;
                        // Size, table and update-time figures are copied from db.Metrics without
                        // unit conversion.
                        dbmd.SizeMB = db.Metrics.SizeMb;
                        dbmd.DataMb = db.Metrics.DataMb;
                        dbmd.IndexMb = db.Metrics.IndexMb;
                        dbmd.TableCount = db.Metrics.TableCount;
                        dbmd.TableRows = db.Metrics.TableRows;
                        dbmd.MaxUpdateTime = db.Metrics.MaxUpdateTime;
                    }
                }));

            }
        }
        /// <summary>
        /// E.g. a server named prod01 shows "prod01 Databases".
        /// </summary>
        public string Name
        {
            get { return ServerModel.Name + " Databases"; }
        }
        public bool ShowSysDbs
        {
            get { return _showSysDbs; }
            // Stores the value without raising PropertyChanged; the constructor sets it to true
            // alongside the text "Hide Sys DBs".
            set
            {
                _showSysDbs = value;
            }
        }
        public string ShowSysDbsText { get; set; }
        public async override Task CallLoadChildren()
        {
        }

        static Logger logger = NLog.LogManager.GetCurrentClassLogger();


    }

    /// <summary>
    /// Each property here compares the new value with the stored one and raises PropertyChanged
    /// only when they differ, so a refresh with identical metrics triggers no UI update. Because
    /// NaN never equals itself, assigning NaN notifies every time.
    /// </summary>
    public class MySqlDbMetaData : priteZaCommon.Model.Pg.MySqlSysDatabase
    {
        private double _sessions;
        public double Sessions
        {
            get { return _sessions; }
            set
            {
                if (_sessions == value)
                    return;
                _sessions = value;
                OnPropertyChanged("Sessions");
            }
        }
        private double _activeSessions;
        public double ActiveSessions
        {
            get { return _activeSessions; }
            set
            {
                if (_activeSessions == value)
                    return;
                _activeSessions = value;
                OnPropertyChanged("ActiveSessions");
            }
        }
        private double _idleSessions;
        public double IdleSessions
        {
            get { return _idleSessions; }
            set
            {
                if (_idleSessions == value)
                    return;
                _idleSessions = value;
                OnPropertyChanged("IdleSessions");
            }
        }
        private double _readsSec;
        public double ReadsSec
        {
            get { return _readsSec; }
            set
            {
                if (_readsSec == value)
                    return;
                _readsSec = value;
                OnPropertyChanged("ReadsSec");
            }
        }
        private double _writesSec;
        public double WritesSec
        {
            get { return _writesSec; }
            set
            {
                if (_writesSec == value)
                    return;
                _writesSec = value;
                OnPropertyChanged("WritesSec");
            }
        }
        private double _sessionTimeSec;
        public double SessionTimeSec
        {
            get { return _sessionTimeSec; }
            set
            {
                if (_sessionTimeSec == value)
                    return;
                _sessionTimeSec = value;
                OnPropertyChanged("SessionTimeSec");
            }
        }
        private float _logMb;
        public float LogMb
        {
            get { return _logMb; }
            set
            {
                if (_logMb == value)
                    return;
                _logMb = value;
                OnPropertyChanged("LogMb");
            }
        }
        private double _activeTimeSec;
        public double ActiveTimeSec
        {
            get { return _activeTimeSec; }
            set
            {
                if (_activeTimeSec == value)
                    return;
                _activeTimeSec = value;
                OnPropertyChanged("ActiveTimeSec");
            }
        }

        private double _IOChange;
        public double IOChange
        {
            get { return _IOChange; }
            set
            {
                if (_IOChange == value)
                    return;
                _IOChange = value;
                OnPropertyChanged("IOChange");
            }
        }
        private double _indexChange;
        public double IndexChange
        {
            get { return _indexChange; }
            set
            {
                if (_indexChange == value)
                    return;
                _indexChange = value;
                OnPropertyChanged("IndexChange");
            }
        }

        private string _state;
        public string State
        {
            get { return _state; }
            set
            {
                if (_state == value)
                    return;
                _state = value;
                OnPropertyChanged("State");
            }
        }

    }
}
