/*
 * Base view model for one node of the performance-tuning tree, holding everything a tuning view
 * shows for it: tab header counts, busy flags, selection labels and the collections of
 * suggestions, fragmented indexes, deadlocks, blockers, health checks and index usage statistics.
 * Every notifying property raises its change event only when the new value differs, so reassigning
 * the same value does nothing. The refresh, fragmentation and index-processing entry points are
 * virtual with empty or near-empty bodies here; subclasses supply the work and can use ClearUi,
 * the protected cancellation source and AddResourcePressure. ClearUi and CancelRefresh bracket a
 * refresh: the first sets IsBusyRefreshing and empties results, the second cancels and resets the
 * busy flags.
 */
using priteZaCommon;
using priteZaCommon.DTO.Azure;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm;
using quateRo.ViewModel.MariaDb;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace quateRo.ViewModel
{
    public class PerfTuningNodeVM : TreeViewItemVM
    {
        /// <summary>
        /// Cancellation source for running queries; this class never creates it, and CancelRefresh
        /// cancels it only when one has been assigned.
        /// </summary>
        protected CancellationTokenSource _qsTopResourcesCancelTokenSrc;
        protected Task[] _queryTasks;
        /// <summary>
        /// Backing field for SelectedIndexUsageStat, which is mirrored into
        /// SelectedIndexUsageStatList.
        /// </summary>
        private IndexUsageStat _selectedIndexUsageStat;

        private string _indexAnalysisProgressHeader;
        private string _indexAnalysisProgressMessage;
        private string _name;
        /// <summary>
        /// Labels for the selected missing, unused and fragmented index; SelectUnusedIndex and
        /// SelectIndexUsage set the unused and fragmented ones with a "Selected: " prefix.
        /// </summary>
        private string _selectedMissingIndexName;
        private string _selectedUnusedIndexName;
        private string _selectedFragIndexName;
        /// <summary>
        /// Tab header count strings; the constructor sets each one to "(?)".
        /// </summary>
        private string _tabHeaderNumberSummary;
        private string _tabHeaderNumberSlowQueries;
        private string _tabHeaderNumberMissingIndexes;
        private string _tabHeaderNumberUnusedIndexes;
        private string _tabHeaderNumberFragmentedIndexes;
        private string _tabHeaderNumberDeadlocks;
        private string _tabHeaderNumberBlockers;
        private string _tabHeaderNumberResourcePressure;
        private string _tabHeaderGeneralWarnings;
        private bool _showFragUI;
        private bool _showServerLevelUI;
        /// <summary>
        /// Busy flags, one per activity; CancelRefresh resets every one of them to false except
        /// _isBusyDefragging.
        /// </summary>
        private bool _isBusyRefreshing;
        private bool _isBusySlowQueries;
        private bool _isBusyHistory;
        private bool _isBusyBlocking;
        private bool _isBusyDeadlocks;
        private bool _isBusyMissingIndexes;
        private bool _isBusyUnusedIndexes;
        private bool _isBusyHealthChecks;
        private bool _isBusyFrag;
        private bool _isBusyDefragging;
        private bool _isBusyUnusedIndexDetails;
        private bool _isBusyMissingIndexDetails;        
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real load time.
        /// </summary>
        protected DateTime _lastHistoryLoadTime = DateTime.MinValue;
        protected int _historyCurrentMinutes = -10;

        /// <summary>
        /// The SelectedIndexUsageStat setter keeps this as a collection of exactly one item, the
        /// current value, which can be null; it is a public field, not a property.
        /// </summary>
        public ObservableCollection<IndexUsageStat> SelectedIndexUsageStatList = new ObservableCollection<IndexUsageStat>();

        public ServerHistoryVM ServerHistoryVM { get; set; }

        // Slow Queries section
        public int SlowQueryTotalMsThreshold { get; set; } = 100;
        public int SlowQueryTopCount { get; set; } = 5;

        // Index Details
        public IndexUsageStat SelectedIndexUsageStat
        {
            get
            {
                return _selectedIndexUsageStat;
            }
            set
            {
                // Reselecting the current stat leaves the list untouched and raises no
                // notification.
                if (_selectedIndexUsageStat == value)
                    return;

                _selectedIndexUsageStat = value;
                // Clearing and then adding keeps the list at one element; setting null leaves a
                // single null entry instead of an empty list.
                SelectedIndexUsageStatList.Clear();
                SelectedIndexUsageStatList.Add(value);
                OnPropertyChanged("SelectedIndexUsageStat");
            }
        }
        public event EventHandler AddedSummaryRow;
        /// <summary>
        /// Raises AddedSummaryRow with this node as sender and null event args; it does nothing
        /// when there are no subscribers, and subclasses may override it.
        /// </summary>
        protected virtual void OnAddedSummaryRow()
        {
            AddedSummaryRow?.Invoke(this, null);
        }

        public string IndexAnalysisProgressHeader
        {
            get { return _indexAnalysisProgressHeader; }
            set
            {
                if (_indexAnalysisProgressHeader == value)
                    return;

                _indexAnalysisProgressHeader = value;
                OnPropertyChanged("IndexAnalysisProgressHeader");
            }
        }

        public string IndexAnalysisProgressMessage
        {
            get { return _indexAnalysisProgressMessage; }
            set
            {
                if (_indexAnalysisProgressMessage == value)
                    return;

                _indexAnalysisProgressMessage = value;
                OnPropertyChanged("IndexAnalysisProgressMessage");
            }
        }
        public TreeViewItemVM SchemaObject { get; set; }
        public IDbQueryStoreVM QueryStoreVm { get; set; }
        /// <summary>
        /// PerfTuningManagerVM reads this name to fill CurrentServerName and CurrentDatabaseName.
        /// </summary>
        public string Name 
        { 
            get { return _name; }
            set
            {
                if (_name == value)
                    return;

                _name = value;
                OnPropertyChanged("Name");
            }
        }
        public string SelectedMissingIndexName
        {
            get { return _selectedMissingIndexName; }
            set
            {
                if (_selectedMissingIndexName == value)
                    return;

                _selectedMissingIndexName = value;
                OnPropertyChanged("SelectedMissingIndexName");
            }
        }
        public string SelectedUnusedIndexName
        {
            get { return _selectedUnusedIndexName; }
            set
            {
                if (_selectedUnusedIndexName == value)
                    return;

                _selectedUnusedIndexName = value;
                OnPropertyChanged("SelectedUnusedIndexName");
            }
        }
        public string SelectedFragIndexName
        {
            get { return _selectedFragIndexName; }
            set
            {
                if (_selectedFragIndexName == value)
                    return;

                _selectedFragIndexName = value;
                OnPropertyChanged("SelectedFragIndexName");
            }
        }
        public string TabHeaderNumberSummary
        {
            get { return _tabHeaderNumberSummary; }
            set
            {
                if (_tabHeaderNumberSummary == value)
                    return;

                _tabHeaderNumberSummary = value;
                OnPropertyChanged("TabHeaderNumberSummary");
            }
        }
        public string TabHeaderNumberSlowQueries
        {
            get { return _tabHeaderNumberSlowQueries; }
            set
            {
                if (_tabHeaderNumberSlowQueries == value)
                    return;

                _tabHeaderNumberSlowQueries = value;
                OnPropertyChanged("TabHeaderNumberSlowQueries");
            }
        }
        public string TabHeaderNumberMissingIndexes
        {
            get { return _tabHeaderNumberMissingIndexes; }
            set
            {
                if (_tabHeaderNumberMissingIndexes == value)
                    return;

                _tabHeaderNumberMissingIndexes = value;
                OnPropertyChanged("TabHeaderNumberMissingIndexes");
            }
        }
        public string TabHeaderNumberUnusedIndexes
        {
            get { return _tabHeaderNumberUnusedIndexes; }
            set
            {
                if (_tabHeaderNumberUnusedIndexes == value)
                    return;

                _tabHeaderNumberUnusedIndexes = value;
                OnPropertyChanged("TabHeaderNumberUnusedIndexes");
            }
        }
        public string TabHeaderNumberFragmentedIndexes
        {
            get { return _tabHeaderNumberFragmentedIndexes; }
            set
            {
                if (_tabHeaderNumberFragmentedIndexes == value)
                    return;

                _tabHeaderNumberFragmentedIndexes = value;
                OnPropertyChanged("TabHeaderNumberFragmentedIndexes");
            }
        }
        public string TabHeaderNumberDeadlocks
        {
            get { return _tabHeaderNumberDeadlocks; }
            set
            {
                if (_tabHeaderNumberDeadlocks == value)
                    return;

                _tabHeaderNumberDeadlocks = value;
                OnPropertyChanged("TabHeaderNumberDeadlocks");
            }
        }
        public string TabHeaderNumberBlockers
        {
            get { return _tabHeaderNumberBlockers; }
            set
            {
                if (_tabHeaderNumberBlockers == value)
                    return;

                _tabHeaderNumberBlockers = value;
                OnPropertyChanged("TabHeaderNumberBlockers");
            }
        }
        public string TabHeaderNumberResourcePressure
        {
            get { return _tabHeaderNumberResourcePressure; }
            set
            {
                if (_tabHeaderNumberResourcePressure == value)
                    return;

                _tabHeaderNumberResourcePressure = value;
                OnPropertyChanged("TabHeaderNumberResourcePressure");
            }
        }
        public string TabHeaderGeneralWarnings
        {
            get { return _tabHeaderGeneralWarnings; }
            set
            {
                if (_tabHeaderGeneralWarnings == value)
                    return;

                _tabHeaderGeneralWarnings = value;
                OnPropertyChanged("TabHeaderGeneralWarnings");
            }
        }
        public bool ShowFragUI
        {
            get { return _showFragUI; }
            set
            {
                if (_showFragUI == value)
                    return;

                _showFragUI = value;
                OnPropertyChanged("ShowFragUI");
            }
        }
        public bool ShowServerLevelUI
        {
            get { return _showServerLevelUI; }
            set
            {
                if (_showServerLevelUI == value)
                    return;

                _showServerLevelUI = value;
                OnPropertyChanged("ShowServerLevelUI");
            }
        }
        public string guid { get; set; }
        /// <summary>
        /// ClearUi sets this flag as its reentry guard and CancelRefresh clears it; while it is
        /// true, ClearUi returns without clearing anything.
        /// </summary>
        public bool IsBusyRefreshing
        {
            get { return _isBusyRefreshing; }
            set
            {
                if (_isBusyRefreshing == value)
                    return;

                _isBusyRefreshing = value;
                OnPropertyChanged("IsBusyRefreshing");
            }
        }
        public bool IsBusySlowQueries
        {
            get { return _isBusySlowQueries; }
            set
            {
                if (_isBusySlowQueries == value)
                    return;

                _isBusySlowQueries = value;
                OnPropertyChanged("IsBusySlowQueries");
            }
        }
        public bool IsBusyHistory
        {
            get { return _isBusyHistory; }
            set
            {
                if (_isBusyHistory == value)
                    return;

                _isBusyHistory = value;
                OnPropertyChanged("IsBusyHistory");
            }
        }
        public bool IsBusyBlocking
        {
            get { return _isBusyBlocking; }
            set
            {
                if (_isBusyBlocking == value)
                    return;

                _isBusyBlocking = value;
                OnPropertyChanged("IsBusyBlocking");
            }
        }
        public bool IsBusyDeadlocks
        {
            get { return _isBusyDeadlocks; }
            set
            {
                if (_isBusyDeadlocks == value)
                    return;

                _isBusyDeadlocks = value;
                OnPropertyChanged("IsBusyDeadlocks");
            }
        }
        public bool IsBusyMissingIndexes
        {
            get { return _isBusyMissingIndexes; }
            set
            {
                if (_isBusyMissingIndexes == value)
                    return;

                _isBusyMissingIndexes = value;
                OnPropertyChanged("IsBusyMissingIndexes");
            }
        }
        public bool IsBusyUnusedIndexes
        {
            get { return _isBusyUnusedIndexes; }
            set
            {
                if (_isBusyUnusedIndexes == value)
                    return;

                _isBusyUnusedIndexes = value;
                OnPropertyChanged("IsBusyUnusedIndexes");
            }
        }
        public bool IsBusyHealthChecks
        {
            get { return _isBusyHealthChecks; }
            set
            {
                if (_isBusyHealthChecks == value)
                    return;

                _isBusyHealthChecks = value;
                OnPropertyChanged("IsBusyHealthChecks");
            }
        }
        public bool IsBusyFrag
        {
            get { return _isBusyFrag; }
            set
            {
                if (_isBusyFrag == value)
                    return;

                _isBusyFrag = value;
                OnPropertyChanged("IsBusyFrag");
            }
        }
        public bool IsBusyDefragging
        {
            get { return _isBusyDefragging; }
            set
            {
                if (_isBusyDefragging == value)
                    return;

                _isBusyDefragging = value;
                OnPropertyChanged("IsBusyDefragging");
            }
        }
        /// <summary>
        /// Guards SelectUnusedIndex: while this is true, another call returns null immediately.
        /// </summary>
        public bool IsBusyUnusedIndexDetails
        {
            get { return _isBusyUnusedIndexDetails; }
            set
            {
                if (_isBusyUnusedIndexDetails == value)
                    return;

                _isBusyUnusedIndexDetails = value;
                OnPropertyChanged("IsBusyUnusedIndexDetails");
            }
        }
        public bool IsBusyMissingIndexDetails
        {
            get { return _isBusyMissingIndexDetails; }
            set
            {
                if (_isBusyMissingIndexDetails == value)
                    return;

                _isBusyMissingIndexDetails = value;
                OnPropertyChanged("IsBusyMissingIndexDetails");
            }
        }
        /// <summary>
        /// The suggestion, fragmented-index and health-check sets are AsyncObservableCollection
        /// instances; the other collections are plain List and Dictionary objects, which raise no
        /// change events when altered.
        /// </summary>
        public AsyncObservableCollection<TuningSuggestion> TuningSuggestions { get; set; } = new AsyncObservableCollection<TuningSuggestion>();
        public AsyncObservableCollection<FragmentIndex> FragmentedIndexes { get; set; } = new AsyncObservableCollection<FragmentIndex>();
        public List<FragmentIndex> TopFragmentedIndexes { get; set; } = new List<FragmentIndex>();
        public List<Deadlock> Deadlocks { get; set; } = new List<Deadlock>();
        public List<MySqlDeadlock> MySqlDeadlocks { get; set; } = new List<MySqlDeadlock>();
        public List<PgDeadlock> PgDeadlocks { get; set; } = new List<PgDeadlock>();
        public List<BlockerSummary> Blockers { get; set; } = new List<BlockerSummary>();
        public List<Session> LongRunners { get; set; } = new List<Session>();
        public AsyncObservableCollection<HealthCheck> HealthChecks { get; set; } = new AsyncObservableCollection<HealthCheck>();
        /// <summary>
        /// String-keyed counts that ClearUi empties together with ResourcePressuresDic.
        /// </summary>
        public Dictionary<string, int> DbMissingIndexCountsDic { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> DbUnusedIndexCountsDic { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Maps a resource-pressure name to its description; AddResourcePressure fills it with
        /// Dictionary.Add, so names must be unique until ClearUi empties it.
        /// </summary>
        public Dictionary<string, string> ResourcePressuresDic { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Source list for SelectUnusedIndex and SelectIndexUsage; ClearUi does not empty it.
        /// </summary>
        public List<IndexUsageStat> IndexUsageStats { get; set; } = new List<IndexUsageStat>();

        /// <summary>
        /// The header fields start as null, so each "(?)" assignment passes the equality guard and
        /// raises a notification.
        /// </summary>
        public PerfTuningNodeVM() : base()
        {
            TabHeaderNumberSummary = "(?)";
            TabHeaderNumberDeadlocks = "(?)";
            TabHeaderNumberFragmentedIndexes = "(?)";
            TabHeaderNumberMissingIndexes = "(?)";
            TabHeaderNumberResourcePressure = "(?)";
            TabHeaderNumberSlowQueries = "(?)";
            TabHeaderNumberUnusedIndexes = "(?)";
            TabHeaderGeneralWarnings = "(?)";
            TabHeaderNumberBlockers = "(?)";

            // These fields are already false, so each assignment stops at the equality guard,
            // raises no notification and leaves the state unchanged.
            IsBusyDeadlocks = false;
            IsBusyBlocking = false;
            IsBusyDefragging = false;
            IsBusyFrag = false;
            IsBusyHealthChecks = false;
            IsBusyHistory = false;
            IsBusyMissingIndexes = false;
            IsBusyMissingIndexDetails = false;
            IsBusyRefreshing = false;
            IsBusySlowQueries = false;
            IsBusyUnusedIndexDetails = false;
            IsBusyUnusedIndexes = false;

            // Each instance gets a fresh GUID string, so guid differs from node to node.
            guid = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Starts a refresh by setting IsBusyRefreshing and emptying the result collections; if a
        /// refresh is already marked busy, it returns without clearing anything. Within this class,
        /// only CancelRefresh sets the flag back to false.
        /// </summary>
        protected virtual void ClearUi()
        {
            if(IsBusyRefreshing)
                return;

            IsBusyRefreshing = true;

            // TopFragmentedIndexes, MySqlDeadlocks, PgDeadlocks and IndexUsageStats are not
            // cleared here and keep their earlier contents.
            TuningSuggestions.Clear();
            FragmentedIndexes.Clear();
            HealthChecks.Clear();
            ResourcePressuresDic.Clear();
            DbMissingIndexCountsDic.Clear();
            DbUnusedIndexCountsDic.Clear();
            Deadlocks.Clear();
            Blockers.Clear();
            LongRunners.Clear();
        }

        /// <summary>
        /// Returns the usage stats for every index on the given index's schema and table, or null
        /// when an earlier call is still marked busy. The body contains no await, so it runs to
        /// completion synchronously and the returned task is already finished.
        /// </summary>
        public async Task<List<IndexUsageStat>> SelectUnusedIndex(IndexUnused index)
        {
            // This button click unblocks itself shortly afterward, so don't allow another click in the meantime
            if(IsBusyUnusedIndexDetails)
                return null;

            IsBusyUnusedIndexDetails = true;
            // With a null index, the ?. operators give "Selected: ." instead of throwing; the
            // filter below then dereferences index and throws only when IndexUsageStats has at
            // least one element, and the catch logs that and leaves the empty list.
            SelectedUnusedIndexName = "Selected: " + index?.Table + "." + index?.Index;

            List<IndexUsageStat> usageStatList = new List<IndexUsageStat>();

            try
            {
                // Matches on schema and table only, so for index IX_A on dbo.Orders the result
                // holds the stats of every dbo.Orders index, not just IX_A.
                usageStatList = IndexUsageStats.Where(a => a.Schema == index.Schema && a.TableName == index.Table).ToList();                
            }
            catch(Exception ex)
            {
                _logger.Error(ex);
            }

            // Reset after the try/catch so the guard is released even when the filter throws.
            IsBusyUnusedIndexDetails = false;
            return usageStatList;
        }

        /// <summary>
        /// Looks up the usage stat for one fragmented index by schema, table and index name and
        /// publishes it through SelectedIndexUsageStat; the task's own result is always null, so
        /// the stat it finds is reachable only through that property. Like SelectUnusedIndex, it
        /// runs synchronously.
        /// </summary>
        public async Task<IndexUsageStat> SelectIndexUsage(FragmentIndex index)
        {
            SelectedFragIndexName = "Selected: " + index?.IndexName;

            try
            {              
                // FirstOrDefault returns null when nothing matches, and the setter stores that as
                // a single null entry in SelectedIndexUsageStatList; a null index throws inside
                // the lambda only when IndexUsageStats is non-empty, and the catch logs it.
                SelectedIndexUsageStat = IndexUsageStats.FirstOrDefault(a=> a.Schema == index.Schema && a.TableName == index.TableName && a.IndexName == index.IndexName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return null;
        }

        // General Refresh button click
        public virtual async Task RefreshData()
        {                                  
        }

        // Refresh frag button click
        public virtual async Task RefreshFrag()
        {
        }

        /// <summary>
        /// The base version does nothing and completes immediately; subclasses supply the handling
        /// of indexList for the given defragType, with postDefragAnal defaulting to true.
        /// </summary>
        public async virtual Task ProcessIndexes(List<FragmentIndex> indexList, DefragActionType defragType, bool postDefragAnal = true)
        {
        }

        // From Cancel Click
        public virtual void CancelRefresh()
        {
            // The ?. skips cancellation when no source has been assigned; the busy flags below are
            // reset either way.
            _qsTopResourcesCancelTokenSrc?.Cancel();

            // Every busy flag except IsBusyDefragging returns to false, so a defrag in progress
            // stays marked busy; CancelFrag is the separate hook for that.
            IsBusyRefreshing = false;
            IsBusyBlocking = false;
            IsBusyDeadlocks = false;
            IsBusyFrag = false;
            IsBusyHealthChecks = false;
            IsBusyHistory = false;
            IsBusyMissingIndexes = false;
            IsBusyMissingIndexDetails = false;
            IsBusySlowQueries = false;
            IsBusyUnusedIndexDetails = false;
            IsBusyUnusedIndexes = false;
            // Also calls CancelQueries on the application-wide App.IndexManager.
            App.IndexManager.CancelQueries();
        }

        /// <summary>
        /// Empty in the base class; nodes that override it supply its behaviour.
        /// </summary>
        public virtual void CancelFrag()
        {
        }

        /// <summary>
        /// Records a pressure in both ResourcePressuresDic and TuningSuggestions. Dictionary.Add
        /// throws ArgumentException on a repeated name, so a second call with "CPU" throws before
        /// its suggestion is added, leaving one dictionary entry and one suggestion.
        /// </summary>
        protected void AddResourcePressure(string type, string name, int priority, string description)
        {
            ResourcePressuresDic.Add(name, description);

            // Only Type, Priority and Description are filled; SchemaObject and Database stay null.
            TuningSuggestions.Add(new TuningSuggestion() { Type = type, Priority = priority, Description = description});
        }
    }

    /// <summary>
    /// Plain data row for one tuning suggestion, with no change notification; AddResourcePressure
    /// creates these.
    /// </summary>
    public class TuningSuggestion
    {
        public int Priority { get; set; }
        public string Type { get; set; }
        public string SchemaObject { get; set; }
        public string Description { get; set; }
        public string Database { get; set; }
    }
}
