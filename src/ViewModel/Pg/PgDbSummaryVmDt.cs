/*
 * Builds the "Databases" folder under a Postgres server: one expanded PgDbVmDt child per database
 * in the server model, plus DbMetaDataList, a grid of per-database metric rows. Each server data
 * refresh is marshalled to the UI thread. It rebuilds the children when the server's database list
 * no longer matches them, and then, only while this node is selected, copies the latest metrics
 * into the rows. Rows are matched by database name and added for new names; nothing in this class
 * removes them. The refresh check and the rebuild both lock the server model's ChildDbs while
 * reading it.
 */
using System;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Windows;
using priteZaCommon;
using priteZaCommon.Vm;
using priteZaCommon.Model;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.Db;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Vm.Pg;

namespace quateRo.ViewModel.Pg
{
    public class PgDbSummaryVmDt : TreeViewItemVM
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private bool _showSysDbs;
        private string _myServerPerms;
        private string _hasViewServerState;
        /// <summary>
        /// Taken from the server view model at construction and used for the refresh comparison and
        /// metric rows.
        /// </summary>
        public PgServer ServerModel { get; set; }
        private PgServerVmDt _pgServerVM;
        /// <summary>
        /// One row per database name seen while this node was selected; rows of databases that
        /// disappear stay in the list.
        /// </summary>
        public AsyncObservableCollection<PgDbMetaData> DbMetaDataList { get; set; } = new AsyncObservableCollection<PgDbMetaData>();
        public PgDbSummaryVmDt(PgServerVmDt serverVM) : base(null, true, null, null, false)
        {
            _enabledIconPath = "Images\\folder_database_blue.png";
            _disabledIconPath = "Images\\Greyed\\folder_database_grey.png";

            if(App.EngineVersion == App.EngineVersionEnum.Lite)
                DisableIcon();

            IconPath = _enabledIconPath;
            ServerModel = serverVM.ServerModel;
            _pgServerVM = serverVM;
            ShowSysDbs = true;
            ShowSysDbsText = "Hide Sys DBs";

            // Lite and Developer editions show the folder already expanded.
            if(App.EngineVersion == App.EngineVersionEnum.Lite || App.EngineVersion == App.EngineVersionEnum.Developer)
                IsExpanded = true;   
            
            // CallLoadChildren has no awaits, so it runs to completion here before the
            // subscription below. Later server samples then keep the children in step.
            CallLoadChildren();

            _pgServerVM.ServerModel.DataRefreshed += ServerDataRefreshed;
        }

        /// <summary>
        /// DataRefreshed can be raised off the UI thread, so the work is posted to the dispatcher
        /// and the returned operation is awaited.
        /// </summary>
        private async void ServerDataRefreshed(object sender, EventArgs e)
        {
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The database nodes are rebuilt when the sample's databases differ from them (the
                // first sample finds them all).
                bool changed;
                // SequenceEqual is order-sensitive and compares the children's models with the
                // server's database objects. Children [a, b] against ChildDbs [a, b, c], or [b,
                // a], both count as changed and cause a rebuild.
                lock (ServerModel.ChildDbs)
                    changed = !Children.OfType<PgDbVmDt>().Select(x => x.DbModel).SequenceEqual(ServerModel.ChildDbs);
                if (changed)
                    CallLoadChildren();
                // Metrics are copied on every refresh, whether or not the children were rebuilt.
                UpdateCollections();

            }));
        }

        /// <summary>
        /// Does nothing unless the folder is selected. Otherwise it flags each database model as
        /// needing a refresh and copies eleven metrics into that database's row. The row's other
        /// properties are not written here and keep whatever they hold.
        /// </summary>
        public void UpdateCollections()
        {
            if (IsSelected && ServerModel != null)
            {
                if (ServerModel != null)
                {                    
                    foreach (PgDb db in ServerModel.ChildDbs)
                    {
                        db.MarkAsNeedsRefreshing();
                        PgDbMetaData dbMetaData = new PgDbMetaData();

                        // Rows are found by a linear name search. On the first selected refresh
                        // with databases "postgres" and "app", two rows are added; on the next
                        // refresh both are updated in place.
                        PgDbMetaData metaData = DbMetaDataList.FirstOrDefault(x => x.Name == db.Name);
                        if (metaData == null)
                        {
                            dbMetaData = new PgDbMetaData();
                            dbMetaData.Name = db.Name;
                            DbMetaDataList.Add(dbMetaData);
                        }
                        else
                        {
                            dbMetaData = metaData;
                        }

                        // Each row setter notifies only when the value differs, so unchanged
                        // metrics cause no UI update.
                        dbMetaData.ActiveTimeSec = db.Metrics.ActiveTimeSec;
                        dbMetaData.DeadlocksSec = db.Metrics.DeadlocksSec;
                        dbMetaData.ReadsSec = db.Metrics.ReadsSec;
                        dbMetaData.WritesSec = db.Metrics.WritesSec;
                        dbMetaData.XactCommitsSec = db.Metrics.XactCommitsSec;
                        dbMetaData.Sessions = db.Metrics.Sessions;
                        dbMetaData.SessionTimeSec = db.Metrics.SessionTimeSec;
                        dbMetaData.TupReturnedSec = db.Metrics.TupReturnedSec;
                        dbMetaData.TupFetchedSec = db.Metrics.TupFetchedSec;
                        dbMetaData.TupInsertedSec = db.Metrics.TupInsertedSec;
                        dbMetaData.TupUpdatedSec = db.Metrics.TupUpdatedSec;                       
                    }
                }
            }
        }



        public string Name => ServerModel.Name + " Databases";

        /// <summary>
        /// In this class the flag is only stored: CallLoadChildren adds every database regardless
        /// of it.
        /// </summary>
        public bool ShowSysDbs {
            get
            {
                return _showSysDbs;
            }
            set
            {
                _showSysDbs = value;
            }
        }

        public string ShowSysDbsText { get; set; }

        /// <summary>
        /// Rebuilds the children under a lock on Children: it disposes and clears the old nodes,
        /// then adds one node per database while holding the ChildDbs lock. Nothing is awaited, so
        /// the whole rebuild runs synchronously on the caller's thread.
        /// </summary>
        public async override Task CallLoadChildren()
        {
            if (_pgServerVM.ServerModel != null)
            {
                lock (Children)
                {
                    // Disposing a PgDbVmDt detaches it from the server's DataRefreshed event, so
                    // removed nodes stop adding samples to their charts.
                    foreach (var child in Children)
                        child.Dispose();
                    Children.Clear();
                    try
                    {
                        lock (_pgServerVM.ServerModel.ChildDbs)
                        {
                            // The count is read once; the ChildDbs lock held around the loop keeps
                            // it valid against code that takes the same lock.
                            for (int i = 0, l = _pgServerVM.ServerModel.ChildDbs.Count; i < l; i++)
                                try
                                {
                                    PgDbVmDt newpgDbVmDt = new PgDbVmDt(_pgServerVM.ServerModel.ChildDbs[i], _pgServerVM);
                                    Children.Add(newpgDbVmDt);
                                    newpgDbVmDt.IsExpanded = true;
                                }
                                catch (Exception ex)
                                {
                                    string infoMessage = "Adding pg child db error" + ex.Message;
                                    logger.Error(infoMessage);
                                    App.EnqueueException(ex, infoMessage);
                                }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }
            }
        }

    }

    /// <summary>
    /// A grid row of one database's metrics. Each setter compares with == and raises
    /// PropertyChanged only on a change; for a double or float set to NaN the comparison is always
    /// false, so it notifies every time.
    /// </summary>
    public class PgDbMetaData : System.ComponentModel.INotifyPropertyChanged 
    {
        private string _name;
        private string _size;
        private double _sessions;
        private double _deadlocksSec;
        private double _readsSec;
        private double _writesSec;
        private double _xactCommitsSec;
        private double _sessionTimeSec;
        private double _tupReturnedSec;
        private double _tupFetchedSec;
        private double _tupInsertedSec;
        private double _tupUpdatedSec;
        private float _sizeMb;
        private float _logMb;
        private double _transactionsSec;
        private double _activeTimeSec;
        private double _logUsedPc;
        private double _IOChange;
        private double _indexChange;
        private string _lastFullBackup;
        private string _recoveryModel;
        private string _state;

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Size
        {
            get { return _size; }
            set
            {
                if (_size == value)
                    return;
                _size = value;
                OnPropertyChanged(nameof(Size));
            }
        }

        public double Sessions
        {
            get { return _sessions; }
            set
            {
                if (_sessions == value)
                    return;
                _sessions = value;
                OnPropertyChanged(nameof(Sessions));
            }
        }


        public double DeadlocksSec
        {
            get { return _deadlocksSec; }
            set
            {
                if (_deadlocksSec == value)
                    return;
                _deadlocksSec = value;
                OnPropertyChanged(nameof(DeadlocksSec));
            }
        }


        public double ReadsSec
        {
            get { return _readsSec; }
            set
            {
                if (_readsSec == value)
                    return;
                _readsSec = value;
                OnPropertyChanged(nameof(ReadsSec));
            }
        }


        public double WritesSec
        {
            get { return _writesSec; }
            set
            {
                if (_writesSec == value)
                    return;
                _writesSec = value;
                OnPropertyChanged(nameof(WritesSec));
            }
        }


        public double XactCommitsSec
        {
            get { return _xactCommitsSec; }
            set
            {
                if (_xactCommitsSec == value)
                    return;
                _xactCommitsSec = value;
                OnPropertyChanged(nameof(XactCommitsSec));
            }
        }


        public double SessionTimeSec
        {
            get { return _sessionTimeSec; }
            set
            {
                if (_sessionTimeSec == value)
                    return;
                _sessionTimeSec = value;
                OnPropertyChanged(nameof(SessionTimeSec));
            }
        }


        public double TupReturnedSec
        {
            get { return _tupReturnedSec; }
            set
            {
                if (_tupReturnedSec == value)
                    return;
                _tupReturnedSec = value;
                OnPropertyChanged(nameof(TupReturnedSec));
            }
        }


        public double TupFetchedSec
        {
            get { return _tupFetchedSec; }
            set
            {
                if (_tupFetchedSec == value)
                    return;
                _tupFetchedSec = value;
                OnPropertyChanged(nameof(TupFetchedSec));
            }
        }


        public double TupInsertedSec
        {
            get { return _tupInsertedSec; }
            set
            {
                if (_tupInsertedSec == value)
                    return;
                _tupInsertedSec = value;
                OnPropertyChanged(nameof(TupInsertedSec));
            }
        }

        public double TupUpdatedSec
        {
            get { return _tupUpdatedSec; }
            set
            {
                if (_tupUpdatedSec == value)
                    return;
                _tupUpdatedSec = value;
                OnPropertyChanged(nameof(TupUpdatedSec));
            }
        }


        public float SizeMb
        {
            get { return _sizeMb; }
            set
            {
                if (_sizeMb == value)
                    return;
                _sizeMb = value;
                OnPropertyChanged(nameof(SizeMb));
            }
        }


        public float LogMb
        {
            get { return _logMb; }
            set
            {
                if (_logMb == value)
                    return;
                _logMb = value;
                OnPropertyChanged(nameof(LogMb));
            }
        }



        public double TransactionsSec
        {
            get { return _transactionsSec; }
            set
            {
                if (_transactionsSec == value)
                    return;
                _transactionsSec = value;
                OnPropertyChanged(nameof(TransactionsSec));
            }
        }



        public double ActiveTimeSec
        {
            get { return _activeTimeSec; }
            set
            {
                if (_activeTimeSec == value)
                    return;
                _activeTimeSec = value;
                OnPropertyChanged(nameof(ActiveTimeSec));
            }
        }


        public double LogUsedPc
        {
            get { return _logUsedPc; }
            set
            {
                if (_logUsedPc == value)
                    return;
                _logUsedPc = value;
                OnPropertyChanged(nameof(LogUsedPc));
            }
        }

        public double IOChange
        {
            get { return _IOChange; }
            set
            {
                if (_IOChange == value)
                    return;
                _IOChange = value;
                OnPropertyChanged(nameof(IOChange));
            }
        }

        public double IndexChange
        {
            get { return _indexChange; }
            set
            {
                if (_indexChange == value)
                    return;
                _indexChange = value;
                OnPropertyChanged(nameof(IndexChange));
            }
        }


        public string LastFullBackup
        {
            get { return _lastFullBackup; }
            set
            {
                if (_lastFullBackup== value)
                    return;
                _lastFullBackup = value;
                OnPropertyChanged(nameof(LastFullBackup));
            }
        }


        public string RecoveryModel
        {
            get { return _recoveryModel; }
            set
            {
                if (_recoveryModel == value)
                    return;
                _recoveryModel = value;
                OnPropertyChanged(nameof(RecoveryModel));
            }
        }


        public string State
        {
            get { return _state; }
            set
            {
                if (_state == value)
                    return;
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call makes raising with no subscribers a no-op.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }


}
