/*
 * Defines two property-change-notifying models of an Ssas database: SsasDbMetaData, a plain set of
 * bindable values, and SsasDb, which is tied to a parent SsasServer. The SsasDb constructor splits
 * a "server/name" identifier and subscribes to the parent's DataRefreshed event, so every parent
 * refresh recounts this database's sessions from the parent's SessionsDt rows. Memory figures come
 * from the parent's MemoryDt, but only when RefreshMemFromParent is called explicitly. Setters
 * raise PropertyChanged only when the value actually differs, and computed title strings are
 * notified together with the counts they format.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using NLog;
using priteZaCommon;
using priteZaCommon.Model.Sql;

using System.ComponentModel;

namespace quateRo.Model.Ssas
{
    /// <summary>
    /// Bindable set of database figures with no logic beyond change notification; nothing in this
    /// class fills it, so callers assign every value themselves.
    /// </summary>
    public class SsasDbMetaData : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                // Each setter in this class returns early when the new value equals the stored
                // one, so PropertyChanged fires only on real changes; for the float and double
                // properties NaN never equals itself, so assigning NaN raises the event every
                // time.
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private float _estimatedSize;
        public float EstimatedSize
        {
            get => _estimatedSize;
            set
            {
                if (_estimatedSize == value) return;
                _estimatedSize = value;
                OnPropertyChanged(nameof(EstimatedSize));
            }
        }

        private DateTime _lastProcessed;
        public DateTime LastProcessed
        {
            get => _lastProcessed;
            set
            {
                if (_lastProcessed == value) return;
                _lastProcessed = value;
                OnPropertyChanged(nameof(LastProcessed));
            }
        }

        private string _state;
        public string State
        {
            get => _state;
            set
            {
                if (_state == value) return;
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        private bool _isLoaded;
        public bool IsLoaded
        {
            get => _isLoaded;
            set
            {
                if (_isLoaded == value) return;
                _isLoaded = value;
                OnPropertyChanged(nameof(IsLoaded));
            }
        }

        private long _nonShrinkableMemMb;
        public long NonShrinkableMemMb
        {
            get => _nonShrinkableMemMb;
            set
            {
                if (_nonShrinkableMemMb == value) return;
                _nonShrinkableMemMb = value;
                OnPropertyChanged(nameof(NonShrinkableMemMb));
            }
        }

        private long _shrinkableMemMb;
        public long ShrinkableMemMb
        {
            get => _shrinkableMemMb;
            set
            {
                if (_shrinkableMemMb == value) return;
                _shrinkableMemMb = value;
                OnPropertyChanged(nameof(ShrinkableMemMb));
            }
        }

        private long _totalMemMb;
        public long TotalMemMb
        {
            get => _totalMemMb;
            set
            {
                if (_totalMemMb == value) return;
                _totalMemMb = value;
                OnPropertyChanged(nameof(TotalMemMb));
            }
        }

        private double _ssasStorageMb;
        public double SsasStorageMb
        {
            get => _ssasStorageMb;
            set
            {
                if (_ssasStorageMb == value) return;
                _ssasStorageMb = value;
                OnPropertyChanged(nameof(SsasStorageMb));
            }
        }

        private double _sessions;
        public double Sessions
        {
            get => _sessions;
            set
            {
                if (_sessions == value) return;
                _sessions = value;
                OnPropertyChanged(nameof(Sessions));
            }
        }

        private double _blockedSessions;
        public double BlockedSessions
        {
            get => _blockedSessions;
            set
            {
                if (_blockedSessions == value) return;
                _blockedSessions = value;
                OnPropertyChanged(nameof(BlockedSessions));
            }
        }

        private double _activeSessions;
        public double ActiveSessions
        {
            get => _activeSessions;
            set
            {
                if (_activeSessions == value) return;
                _activeSessions = value;
                OnPropertyChanged(nameof(ActiveSessions));
            }
        }

        private float _sizeMb;
        public float SizeMb
        {
            get => _sizeMb;
            set
            {
                if (_sizeMb == value) return;
                _sizeMb = value;
                OnPropertyChanged(nameof(SizeMb));
            }
        }

        private double _iOChange;
        public double IOChange
        {
            get => _iOChange;
            set
            {
                if (_iOChange == value) return;
                _iOChange = value;
                OnPropertyChanged(nameof(IOChange));
            }
        }

        private double _fileReads;
        public double FileReads
        {
            get => _fileReads;
            set
            {
                if (_fileReads == value) return;
                _fileReads = value;
                OnPropertyChanged(nameof(FileReads));
            }
        }

        private double _fileWrites;
        public double FileWrites
        {
            get => _fileWrites;
            set
            {
                if (_fileWrites == value) return;
                _fileWrites = value;
                OnPropertyChanged(nameof(FileWrites));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Virtual so a subclass can react to or extend notification; the null-conditional invoke
        /// makes raising with no subscribers a no-op.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Live view of one database on a parent SsasServer: session counts are pushed in by the
    /// parent's refresh event, memory totals are pulled on demand, and time-series lists are
    /// exposed for charts.
    /// </summary>
    public class SsasDb : DbObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by OnDataRefreshed at the end of QueryDatabase, whether or not its body threw.
        /// </summary>
        public event EventHandler DataRefreshed;
        private string _dbPerms;
        public string DbConnectionstring;
        /// <summary>
        /// Public field, so changing it raises no notification; QueryDatabase sets it for the
        /// duration of the call.
        /// </summary>
        public bool IsBusy;

        private double _allSessionsCount;
        private double _activeSessionsCount;
        private double _blockedSessionsCount;

        private double _fileReads;
        private double _fileWrites;

        private float _storageSize;
        private DataTable DbIndexActivity { get; set; }
        public DataTable DbProperties { get; set; }
        public DataTable AllSessions { get; set; }
        private DataTable Properties { get; set; }

        private string _userAccessDesc;
        private string _standby;

        /// <summary>
        /// One static logger shared by every SsasDb instance.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Time series of (timestamp, value) pairs; the constructor creates only the all-sessions
        /// and active-sessions lists, so the others stay null until assigned through their
        /// properties.
        /// </summary>
        private AsyncObservableCollection<KeyValuePair<DateTime, double>> _listAllSessions;
        private AsyncObservableCollection<KeyValuePair<DateTime, double>> _listActiveSessions;
        private AsyncObservableCollection<KeyValuePair<DateTime, double>> _listActiveTransactions;
        private AsyncObservableCollection<KeyValuePair<DateTime, double>> _listFileReads;
        private AsyncObservableCollection<KeyValuePair<DateTime, double>> _listFileWrites;
        private AsyncObservableCollection<KeyValuePair<DateTime, double>> _listStorageSize;
        private AsyncObservableCollection<KeyValuePair<DateTime, double>> _listStorageData;
        private AsyncObservableCollection<KeyValuePair<DateTime, double>> _listTransactions;

        public SsasServer ParentSsasServer { get; set; }

        /// <summary>
        /// Child lists start empty and are emptied again by GetChildObjects.
        /// </summary>
        public List<SsasDim> ChildSsasDims = new List<SsasDim>();
        public List<SsasCube> ChildSsasCubes = new List<SsasCube>();

        public string UniqueName { get; set; }
        public string ServerName { get; set; }

        public string DbPerms
        {
            get => _dbPerms;
            set
            {
                // String comparison here is ordinal and case-sensitive, so changing only letter
                // case still counts as a change and notifies.
                if (_dbPerms == value) return;
                _dbPerms = value;
                onPropertyChanged(nameof(DbPerms));
            }
        }

        public string UserAccessDesc
        {
            get => _userAccessDesc;
            set
            {
                if (_userAccessDesc == value) return;
                _userAccessDesc = value;
                onPropertyChanged(nameof(UserAccessDesc));
            }
        }

        public string Standby
        {
            get => _standby;
            set
            {
                if (_standby == value) return;
                _standby = value;
                onPropertyChanged(nameof(Standby));
            }
        }

        private long _nonShrinkableMemMb;
        public long NonShrinkableMemMb
        {
            get => _nonShrinkableMemMb;
            set
            {
                if (_nonShrinkableMemMb == value) return;
                _nonShrinkableMemMb = value;
                onPropertyChanged(nameof(NonShrinkableMemMb));
            }
        }

        private long _shrinkableMemMb;
        public long ShrinkableMemMb
        {
            get => _shrinkableMemMb;
            set
            {
                if (_shrinkableMemMb == value) return;
                _shrinkableMemMb = value;
                onPropertyChanged(nameof(ShrinkableMemMb));
            }
        }

        public double FileReads
        {
            get => _fileReads;
            set
            {
                if (_fileReads == value) return;
                _fileReads = value;
                onPropertyChanged(nameof(FileReads));
            }
        }

        public double FileWrites
        {
            get => _fileWrites;
            set
            {
                if (_fileWrites == value) return;
                _fileWrites = value;
                onPropertyChanged(nameof(FileWrites));
            }
        }

        public AsyncObservableCollection<KeyValuePair<DateTime, double>> ListTransactions
        {
            get => _listTransactions;
            set
            {
                // Only a different collection instance is stored, and no PropertyChanged is
                // raised, so a binding keeps showing the old collection after a swap unless it
                // rereads the property; adding items to the existing collection is the path that
                // notifies.
                if (ReferenceEquals(_listTransactions, value)) return;
                _listTransactions = value;
            }
        }

        public AsyncObservableCollection<KeyValuePair<DateTime, double>> ListAllSessions
        {
            get => _listAllSessions;
            set
            {
                if (ReferenceEquals(_listAllSessions, value)) return;
                _listAllSessions = value;
            }
        }

        public AsyncObservableCollection<KeyValuePair<DateTime, double>> ListActiveSessions
        {
            get => _listActiveSessions;
            set
            {
                if (ReferenceEquals(_listActiveSessions, value)) return;
                _listActiveSessions = value;
            }
        }

        public AsyncObservableCollection<KeyValuePair<DateTime, double>> ListActiveTransactions
        {
            get => _listActiveTransactions;
            set
            {
                if (ReferenceEquals(_listActiveTransactions, value)) return;
                _listActiveTransactions = value;
            }
        }

        public AsyncObservableCollection<KeyValuePair<DateTime, double>> ListFileReads
        {
            get => _listFileReads;
            set
            {
                if (ReferenceEquals(_listFileReads, value)) return;
                _listFileReads = value;
            }
        }

        public AsyncObservableCollection<KeyValuePair<DateTime, double>> ListFileWrites
        {
            get => _listFileWrites;
            set
            {
                if (ReferenceEquals(_listFileWrites, value)) return;
                _listFileWrites = value;
            }
        }

        public AsyncObservableCollection<KeyValuePair<DateTime, double>> ListStorageSize
        {
            get => _listStorageSize;
            set
            {
                if (ReferenceEquals(_listStorageSize, value)) return;
                _listStorageSize = value;
            }
        }

        public AsyncObservableCollection<KeyValuePair<DateTime, double>> ListStorageData
        {
            get => _listStorageData;
            set
            {
                if (ReferenceEquals(_listStorageData, value)) return;
                _listStorageData = value;
            }
        }

        public double AllSessionsCount
        {
            get => _allSessionsCount;
            set
            {
                if (_allSessionsCount == value) return;
                _allSessionsCount = value;
                // AllSessionsCountTitle is computed from the same field, so it must be notified
                // here too or a bound title would keep its old text.
                onPropertyChanged(nameof(AllSessionsCount));
                onPropertyChanged(nameof(AllSessionsCountTitle));
            }
        }

        /// <summary>
        /// Formats the raw double, for example a count of 5 gives "All (5)"; double.ToString uses
        /// the current culture.
        /// </summary>
        public string AllSessionsCountTitle => $"All ({_allSessionsCount.ToString()})";

        public double ActiveSessionsCount
        {
            get => _activeSessionsCount;
            set
            {
                if (_activeSessionsCount == value) return;
                _activeSessionsCount = value;
                onPropertyChanged(nameof(ActiveSessionsCount));
                onPropertyChanged(nameof(ActiveSessionsCountTitle));
            }
        }

        public string ActiveSessionsCountTitle => $"Active ({_activeSessionsCount.ToString()})";

        public double BlockedSessionsCount
        {
            get => _blockedSessionsCount;
            set
            {
                if (_blockedSessionsCount == value) return;
                _blockedSessionsCount = value;
                onPropertyChanged(nameof(BlockedSessionsCount));
                onPropertyChanged("BlockedSessionsCountTitle");
            }
        }

        /// <summary>
        /// Set only from outside this class; no method here computes it.
        /// </summary>
        public float StorageSize
        {
            get => _storageSize;
            set
            {
                if (_storageSize == value) return;
                _storageSize = value;
                onPropertyChanged(nameof(StorageSize));
            }
        }

        private float _estimatedSize;
        public float EstimatedSize
        {
            get => _estimatedSize;
            set
            {
                if (_estimatedSize == value) return;
                _estimatedSize = value;
                onPropertyChanged(nameof(EstimatedSize));
            }
        }

        private DateTime _lastProcessed;
        public DateTime LastProcessed
        {
            get => _lastProcessed;
            set
            {
                if (_lastProcessed == value) return;
                _lastProcessed = value;
                onPropertyChanged(nameof(LastProcessed));
            }
        }

        private string _state;
        public string State
        {
            get => _state;
            set
            {
                if (_state == value) return;
                _state = value;
                onPropertyChanged(nameof(State));
            }
        }

        private bool _isLoaded;
        public bool IsLoaded
        {
            get => _isLoaded;
            set
            {
                if (_isLoaded == value) return;
                _isLoaded = value;
                onPropertyChanged(nameof(IsLoaded));
            }
        }

        /// <summary>
        /// Requires a non-null uniquename containing "/" and a non-null parent, because the name is
        /// split at the last slash and the parent's event is subscribed to immediately.
        /// </summary>
        public SsasDb(string uniquename, SsasServer parentSsasServer)
        {
            UniqueName = uniquename;
            // The part after the last "/" becomes the inherited Name, for example "srv/inst/Sales"
            // gives Name "Sales" and ServerName "srv/inst".
            Name = uniquename.Substring(uniquename.LastIndexOf("/") + 1);
            IsBusy = false;
            // With no "/" LastIndexOf returns -1 and Substring(0, -1) throws
            // ArgumentOutOfRangeException, so construction fails.
            ServerName = uniquename.Substring(0, uniquename.LastIndexOf("/"));
            ParentSsasServer = parentSsasServer;

            DbProperties = new DataTable();
            AllSessions = new DataTable();
            DbIndexActivity = new DataTable();
            Properties = new DataTable();

            // Only these two series are created here; other list properties must be assigned
            // before use.
            ListAllSessions = new AsyncObservableCollection<KeyValuePair<DateTime, double>>();
            ListActiveSessions = new AsyncObservableCollection<KeyValuePair<DateTime, double>>();

            // From here on every parent DataRefreshed runs RefreshDataFromParent, so session
            // counts follow the parent without this class polling; the subscription also keeps
            // this instance reachable from the parent.
            ParentSsasServer.DataRefreshed += RefreshDataFromParent;
        }

        /// <summary>
        /// Marks the instance busy, then always clears the flag and raises DataRefreshed in the
        /// finally block; an exception is only written to debug output and is not rethrown.
        /// </summary>
        public void QueryDatabase()
        {
            IsBusy = true;
            try
            {
                var timestamp = DateTime.Now;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
            finally
            {
                // Running in finally means listeners hear DataRefreshed and IsBusy is reset even
                // after a failure.
                IsBusy = false;
                OnDataRefreshed(new EventArgs());
            }
        }

        /// <summary>
        /// Protected virtual so subclasses can intercept the event; nothing is raised when no one
        /// subscribed.
        /// </summary>
        protected virtual void OnDataRefreshed(EventArgs e)
        {
            DataRefreshed?.Invoke(this, e);
        }

        /// <summary>
        /// Recomputes the three session counts from the parent's SessionsDt each time the parent
        /// refreshes, using local tallies so each property is set once and notifies at most once.
        /// </summary>
        public void RefreshDataFromParent(object sender, EventArgs eventArgs)
        {
            double allSessionsCount = 0;
            double activeSessionsCount = 0;
            double blockedSessionsCount = 0;

            foreach (DataRow dr in ParentSsasServer.SessionsDt.Rows)
            {
                // Column 2 holds the database name of a session; only exact, case-sensitive
                // matches on this database's Name are counted.
                if (dr[2].ToString() != Name) continue;
                allSessionsCount++;
                // For parent ProductYear "2005" a session counts only toward the total, so active
                // and blocked stay 0.
                if (ParentSsasServer.ProductYear == "2005") continue;
                // Column 10 value "1" counts as active and "2" as blocked; any other value counts
                // only toward the total, so with values "1", "2" and "0" the counts are All 3,
                // Active 1, Blocked 1.
                if (dr[10].ToString() == "1")
                    activeSessionsCount++;
                else if (dr[10].ToString() == "2")
                    blockedSessionsCount++;
            }

            // Setting through the properties notifies bound views, but only for counts that
            // changed since the last refresh.
            AllSessionsCount = allSessionsCount;
            ActiveSessionsCount = activeSessionsCount;
            BlockedSessionsCount = blockedSessionsCount;
        }

        /// <summary>
        /// Sums this database's rows of the parent's MemoryDt and converts the totals with two
        /// integer divisions by 1024.
        /// </summary>
        public void RefreshMemFromParent()
        {
            // The backing fields serve as accumulators and are reset first, otherwise each call
            // would add to the previous totals.
            _shrinkableMemMb = 0;
            _nonShrinkableMemMb = 0;
            foreach (DataRow dr in ParentSsasServer.MemoryDt.Rows)
            {
                // Substring match anywhere in column 0; the trailing dot keeps "Databases.Sales."
                // from also matching a database named "Sales2".
                if (!dr[0].ToString().Contains($"Databases.{Name}.")) continue;
                // Field<long> throws InvalidCastException if a cell is DBNull or not stored as a
                // long, which aborts the refresh with the fields partly summed.
                _shrinkableMemMb += dr.Field<long>(1);
                _nonShrinkableMemMb += dr.Field<long>(2);
            }

            // Integer division truncates, for example 3,500,000 gives 3417 and then 3; because the
            // field still holds the raw sum, any nonzero sum differs from its quotient, so the
            // setter notifies on every such call even when the megabyte value is unchanged.
            ShrinkableMemMb = _shrinkableMemMb / 1024 / 1024;
            NonShrinkableMemMb = _nonShrinkableMemMb / 1024 / 1024;
        }

        private void UpdateParentMetaData()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; the name is passed as text, so it is not
        /// checked against a real property.
        /// </summary>
        private void onPropertyChanged(string fieldName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(fieldName));
        }

        /// <summary>
        /// Empties both child collections; callers that want children again must refill them
        /// afterwards.
        /// </summary>
        public void GetChildObjects()
        {
            ChildSsasDims.Clear();
            ChildSsasCubes.Clear();
        }
    }
}
