/*
 * Drives a database's index views: usage, unused and missing indexes, and partition fragmentation.
 * SetupUi fills names, title and icons and subscribes to exception events, and Dispose
 * unsubscribes them. Each Refresh method follows one pattern: skip if its IsRefreshing flag is
 * set, set it, query App.IndexManager with server, database, Indexes and instance type, store the
 * result, set a HasRefreshed flag, record timing, log errors and clear the flag. For
 * fragmentation, PopulateCurrentFragmentationList copies partitions into ListIndexFragPartitions,
 * AnalCurrentFragmentationList analyzes them six at a time and sorts them into FragmentedIndexes,
 * and ProcessIndexes defragments and re-analyzes a given list one index at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dasync.Collections;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Abstract;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Sql;

namespace quateRo.ViewModel.Sql
{
    public partial class SqlDbIndexesVM : priteZaCommon.Vm.Sql.SqlDbIndexesVM
    {
        /// <summary>
        /// Dispose unsubscribes SqlServerDataRefreshed from this view model's DataRefreshed event,
        /// and IsHeavyServiceQueryingAllowed reads its flag, so it must be set before either is
        /// used.
        /// </summary>
        public priteZaCommon.Vm.Sql.SqlServerVM ParentSqlServerVM;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first LazyRefreshTotalUsage call always refreshes.
        /// </summary>
        protected DateTime _lastRefreshTotalUsage;

        string _currentManualDefragJobGuid;
        /// <summary>
        /// A new job is created on each ProcessIndexes call, and its Id is passed as the job id for
        /// post-defrag analysis.
        /// </summary>
        IndexJob _currentDefragJob;
        /// <summary>
        /// Set by CancelDefragmentation and cleared at the start of ProcessIndexes; the loop checks
        /// it before each index and after each awaited call.
        /// </summary>
        bool _requestStopDefrag;
        /// <summary>
        /// Passed to every IndexManager query and to CancelIndexWorker; AzureSql also makes
        /// PopulateCurrentFragmentationList mark copies as Azure.
        /// </summary>
        protected InstanceType _instanceType;

        public DataTable IndexListDt;

        bool isRefreshingMissing;
        /// <summary>
        /// Guards RefreshMissing against running twice at once; like the other flags here, the
        /// setter raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsRefreshingMissing
        {
            get => isRefreshingMissing;

            set
            {
                if (value != isRefreshingMissing)
                {
                    isRefreshingMissing = value;
                    OnPropertyChanged("IsRefreshingMissing");
                }
            }
        }

        bool _isBusyMissingIndexDetails;

        public bool IsBusyMissingIndexDetails
        {
            get { return _isBusyMissingIndexDetails; }
            set
            {
                if (_isBusyMissingIndexDetails == value) return;
                _isBusyMissingIndexDetails = value;
                OnPropertyChanged("IsBusyMissingIndexDetails");
            }
        }

        string _selectedMissingIndexName;

        public string SelectedMissingIndexName
        {
            get { return _selectedMissingIndexName; }
            set
            {
                if (_selectedMissingIndexName == value) return;
                _selectedMissingIndexName = value;
                OnPropertyChanged("SelectedMissingIndexName");
            }
        }

        bool isRefreshingUnused;
        public bool IsRefreshingUnused
        {
            get => isRefreshingUnused;

            set
            {
                if (value != isRefreshingUnused)
                {
                    isRefreshingUnused = value;
                    OnPropertyChanged("IsRefreshingUnused");
                }
            }
        }
        bool isRefreshingCurrent;
        public bool IsRefreshingCurrent
        {
            get => isRefreshingCurrent;

            set
            {
                if (value != isRefreshingCurrent)
                {
                    isRefreshingCurrent = value;
                    OnPropertyChanged("IsRefreshingCurrent");
                }
            }
        }

        /// <summary>
        /// Filled by RefreshTotalUsage and searched by SelectMissingIndex, so missing-index details
        /// are empty until total usage has loaded.
        /// </summary>
        public AsyncObservableCollection<IndexUsageStat> TotalUsageStats { get; set; }

        bool isRefreshingTotal;
        public bool IsRefreshingTotal
        {
            get => isRefreshingTotal;

            set
            {
                if (value != isRefreshingTotal)
                {
                    isRefreshingTotal = value;
                    OnPropertyChanged("IsRefreshingTotal");
                }
            }
        }

        bool isRefreshingFrag;
        public bool IsRefreshingFrag
        {
            get => isRefreshingFrag;

            set
            {
                if (value != isRefreshingFrag)
                {
                    isRefreshingFrag = value;
                    OnPropertyChanged("IsRefreshingFrag");
                }
            }
        }

        string _indexAnalysisProgressMessage;

        public string IndexAnalysisProgressMessage
        {
            get { return _indexAnalysisProgressMessage; }
            set
            {
                if (_indexAnalysisProgressMessage == value) return;
                _indexAnalysisProgressMessage = value;
                OnPropertyChanged("IndexAnalysisProgressMessage");
            }
        }

        string _indexAnalysisProgressHeader;

        public string IndexAnalysisProgressHeader
        {
            get { return _indexAnalysisProgressHeader; }
            set
            {
                if (_indexAnalysisProgressHeader == value) return;
                _indexAnalysisProgressHeader = value;
                OnPropertyChanged("IndexAnalysisProgressHeader");
            }
        }


        /// <summary>
        /// Working copies of partitions shown for fragmentation; analysis writes its results onto
        /// these objects, not onto Indexes.ListIndexFragPartitions.
        /// </summary>
        public AsyncObservableCollection<FragmentIndex> ListIndexFragPartitions { get; set; }

        public List<FragmentIndex> CurrentFragmentationListForTreeChart;

        /// <summary>
        /// Holds only the analyzed items above the reorganize threshold; cleared at the start of
        /// each analysis run.
        /// </summary>
        public List<FragmentIndex> FragmentedIndexes { get; set; }

        /// <summary>
        /// Static, so these are shared by every instance: stopping analysis in one view model also
        /// stops a run started by another, and each new run replaces the token source.
        /// </summary>
        static bool _requestStopAnal = false;
        static CancellationTokenSource _analCancellationTokenSource;
        static CancellationTokenSource _defragCancellationTokenSource;

        /// <summary>
        /// Static id of the latest analysis run, passed with each AnalSqlServerIndex call.
        /// </summary>
        static string _currentManualAnalGuid;

        /// <summary>
        /// Percentage above which an analyzed index is marked Reorganize; if never set it stays 0,
        /// so any index with fragmentation above 0 is listed.
        /// </summary>
        int _manualReorganizethreshold;

        public int ManualReorganizethreshold
        {
            get => _manualReorganizethreshold;

            set
            {
                if (_manualReorganizethreshold == value) return;
                _manualReorganizethreshold = value;
                OnPropertyChanged("ManualReorganizethreshold");
            }
        }

        /// <summary>
        /// PutIndexIntoFragList sets this to 100 on every call, so any other value it holds is
        /// replaced before it is compared.
        /// </summary>
        int _manualRebuildthreshold;

        public int ManualRebuildthreshold
        {
            get => _manualRebuildthreshold;

            set
            {
                if (_manualRebuildthreshold == value) return;
                _manualRebuildthreshold = value;
                OnPropertyChanged("ManualRebuildthreshold");
            }
        }


        public bool HasRefreshedFragmentation { get; set; }
        public bool HasRefreshedUnused { get; set; }
        public bool HasRefreshedMissing { get; set; }
        public bool HasRefreshedTotalUsage { get; set; }
        protected string _controlTitle;

        public string ControlTitle
        {
            get
            {
                return _controlTitle;
            }
        }

        public string DbName { get; set; }
        public string ServerName { get; set; }

        /// <summary>
        /// Setting this to true will result in RefreshCurrent() being called when sqlserver data is refreshed
        /// </summary>
        public bool RefreshCurrentUsageFlag { get; set; }

        /// <summary>
        /// Counts RefreshCurrent calls that finished without an exception; together with the result
        /// count it decides when the stale warning is hidden.
        /// </summary>
        private int currentUsageUpdateCount;

        bool _showStaleCurrentIndexesWarning;

        public bool ShowStaleCurrentIndexesWarning
        {
            get { return _showStaleCurrentIndexesWarning; }
            set
            {
                if (_showStaleCurrentIndexesWarning == value) return;
                _showStaleCurrentIndexesWarning = value;
                OnPropertyChanged("ShowStaleCurrentIndexesWarning");
            }
        }



        public CollectionViewSource CurrentIndexesViewSource { get; set; }
        public CollectionViewSource TotalIndexesViewSource { get; set; }

        public int IndexFoundCount { get; set; }
        public int IndexAnalyzedCount { get; set; }

        public int IndexFragmentedCount { get; set; }

        /// <summary>
        /// sqlDb must not be null because its ServerName and Name are read, and Indexes must
        /// already be set because its event is subscribed here.
        /// </summary>
        protected void SetupUi(AbstractDb sqlDb)
        {
            this.DbName = sqlDb?.Name;
            this.ServerName = sqlDb.ServerName;

            Indexes.ExceptionEmitted += App.HandleExceptionsEmitted;
            _controlTitle = sqlDb.Name + " > Indexes";
            this.SelectedMissingIndexName = "None Selected";
            _enabledIconPath = @"Images\chart_organisation.png";
            _disabledIconPath = @"Images\Greyed\chart_organisation_grey.png";

            // The icon is enabled first and then disabled again in lite mode, leaving the greyed
            // icon shown.
            this.EnableIcon();

            if (App.IsLiteModeEnabled)
            {
                DisableIcon();
            }
            // The stale warning stays shown until RefreshCurrent has run twice or returns some
            // rows.
            this.currentUsageUpdateCount = 0;
            this.ShowStaleCurrentIndexesWarning = true;
        }

        /// <summary>
        /// dispose servermodel & unhook events
        /// </summary>
        public override void Dispose()
        {
            // Handlers are removed before Indexes is set to null, since removing them afterwards
            // would read a null reference.
            Indexes.ExceptionEmitted -= App.HandleExceptionsEmitted;
            ParentSqlServerVM.DataRefreshed -= SqlServerDataRefreshed;
            Indexes = null;
        }

        /// <summary>
        /// The flag stops ProcessIndexes at its next check and CancelQueries stops queries already
        /// running; IsRefreshingFrag is cleared right away instead of when the loop ends.
        /// </summary>
        public void CancelDefragmentation()
        {
            _requestStopDefrag = true;
            this.IsRefreshingFrag = false;

            App.IndexManager.CancelQueries();


        }

        /// <summary>
        /// Works through the indexes one at a time: defragment unless defragType is Analyze, then
        /// re-analyze when defragType is Analyze or postDefragAnal is true. The loop ends early on
        /// cancellation or when either call returns null; exceptions are logged, and
        /// IsRefreshingFrag is cleared in every case.
        /// </summary>
        public async Task ProcessIndexes(List<FragmentIndex> indexList, DefragActionType defragType, bool postDefragAnal = true)
        {
            Debug.WriteLine("DefragManualSelectedIndexesAsync");

            App.AddFeatureUse("ProcessIndexes");
            IsRefreshingFrag = true;
            _requestStopDefrag = false;

            try
            {
                // The enum name gets "ing" appended, so a value named X shows "Xing indexes...".
                IndexAnalysisProgressHeader = defragType.ToString() + "ing indexes...";

                // The loop runs over a copy, so changes the caller makes to indexList during the
                // awaits cannot break the foreach with an InvalidOperationException.
                List<FragmentIndex> indexCopyList = new List<FragmentIndex>();
                indexCopyList.AddRange(indexList);

                this._currentDefragJob = new IndexJob();
                this._currentDefragJob.Id = Guid.NewGuid().ToString();
                this._currentDefragJob.DefragType = defragType;
                IndexJobState defragState = new IndexJobState(this._currentDefragJob);
                int completeCount = 0;
                foreach (FragmentIndex i in indexCopyList)
                {
                    // Checked only between indexes, so an index already being defragmented runs to
                    // the end before the loop stops.
                    if (_requestStopDefrag)
                        break;
                    if (defragType != DefragActionType.Analyze)
                    {
                        Debug.WriteLine(string.Format("defragging {0} from {1}%", i.IndexName, i.AvgFragPc));
                        i.TaskStatus = "defragging...";

                        IndexAnalysisProgressMessage = i.IndexName + "...";

                        FragmentIndex defragmentedIndex = await App.IndexManager.DefragmentSqlServerIndex(i, defragType);
                        completeCount++;

                        if (_requestStopDefrag)
                        {
                            i.TaskStatus = "Cancelled";
                        }
                        // A null result stops the whole loop, leaving the remaining indexes with
                        // their current status.
                        if (defragmentedIndex == null)
                        {
                            break;
                        }

                        i.TaskStatus = "Defragged";

                    }

                    // The non-short-circuit | evaluates both sides but gives the same result as
                    // ||: analysis runs for Analyze or whenever postDefragAnal is true, which it
                    // is by default.
                    if (defragType == DefragActionType.Analyze | postDefragAnal)
                    {
                        i.TaskStatus = "Analyzing Fragmentation...";
                        // Kept only for the debug line below, to show fragmentation before and
                        // after.
                        int originalPc = int.Parse(i.AvgFragPc.ToString());
                        FragmentIndex analResult = await App.IndexManager.AnalSqlServerIndex(i, defragState.Job.Id);
                        if (_requestStopDefrag)
                        {
                            i.TaskStatus = "Cancelled";
                        }
                        if (analResult == null)
                        {
                            break;
                        }
                        // The fresh fragmentation is copied onto the item itself, so the bound
                        // grid shows the new value in both the post-defrag and the current
                        // columns.
                        i.PostDefragFragPc = analResult.AvgFragPc;
                        i.PostDefragFragPcDesc = analResult.AvgFragPc.ToString();
                        i.AvgFragPc = analResult.AvgFragPc;
                        Debug.WriteLine($"analyzed {i.IndexName} from {originalPc}% to {i.PostDefragFragPc}%");

                    }


                    if (defragType == DefragActionType.Analyze)
                    {
                        i.TaskStatus = "Analyzed";
                    }
                    else
                    {
                        i.TaskStatus = "Defragged";
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so callers awaiting this method see it
                // finish normally.
                _logger.Error(ex);
            }
            IsRefreshingFrag = false;

        }

        /// <summary>
        /// Runs on the parent's data refresh, but only reloads current usage when this node is
        /// selected and RefreshCurrentUsageFlag is set.
        /// </summary>
        private async void SqlServerDataRefreshed(object sender, EventArgs e)
        {

            if (!IsSelected)
            {
                return;
            }

            if (RefreshCurrentUsageFlag)
            {
                await RefreshCurrent();
            }
        }

        /// <summary>
        /// Skips if a refresh is in progress. Through the service it replaces ListCurrentUsageStats
        /// with the returned rows; otherwise Indexes refreshes its own list locally.
        /// </summary>
        public async Task RefreshCurrent()
        {

            if (IsRefreshingCurrent)
            {
                return;
            }

            IsRefreshingCurrent = true;

            try
            {
                List<IndexUsageStat> currentUsageResult;
                DateTime st;
                if (App.IsConnectedToPriteZaService)
                {
                    //have to clear manually to see effect in UI
                    Indexes.ListCurrentUsageStats.Clear();

                    st = DateTime.Now;

                    currentUsageResult = await App.IndexManager.GetSqlServerIndexCurrentUsageAsync(ServerName, DbName, Indexes, _instanceType);
                    
                    // Cleared again after the await so the list holds only this result, even if
                    // rows were added while the query ran.
                    Indexes.ListCurrentUsageStats.Clear();

                    foreach (IndexUsageStat i in currentUsageResult)
                    {
                        Indexes.ListCurrentUsageStats.Add(i);
                    }

                    App.AddOperationTime("IndexCurrentUseageServer", st);
                }
                else
                {
                    st = DateTime.Now;

                    await Indexes.RefreshCurrentUsage();

                    App.AddOperationTime("IndexCurrentUseageLocal", st);
                }

                // An example: a first refresh with no rows leaves the count at 1 and the warning
                // shown; a second refresh makes it 2 and hides the warning.
                currentUsageUpdateCount++;

                if (this.currentUsageUpdateCount > 1 || Indexes.ListCurrentUsageStats.Count > 0)
                {
                    this.ShowStaleCurrentIndexesWarning = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Reached after the catch too, so a failed refresh does not block later ones.
            IsRefreshingCurrent = false;
        }

        /// <summary>
        /// Refreshes only if the last refresh was more than five minutes ago: with the last one at
        /// 10:00, a call at 10:04 does nothing and one at 10:06 reloads.
        /// </summary>
        public async Task LazyRefreshTotalUsage()
        {
            if (_lastRefreshTotalUsage < DateTime.Now.AddMinutes(-5))
            {
                await RefreshTotalUsage();
            }
        }

        public override async Task RefreshTotalUsage()
        {
                   Debug.WriteLine("RefreshTotalUsage() 1");
            if (IsRefreshingTotal)
            {
                return;
            }

            IsRefreshingTotal = true;

            // Cleared before querying, so the view is empty while loading and stays empty if the
            // query fails.
            TotalUsageStats.Clear();

            try
            {

                IndexAnalysisProgressMessage = "Reading Index Data";

                Debug.WriteLine("RefreshTotalUsage() 2");
                DateTime st = DateTime.Now;

                // The inner catch lets the partition list still refresh and HasRefreshedTotalUsage
                // still be set when the usage query fails.
                try
                {
                    List<IndexUsageStat> totalUsageResult = await App.IndexManager.GetSqlServerIndexTotalUsageAsync(ServerName, DbName, Indexes, _instanceType);

                    // Items are added from an array snapshot of the result rather than from the
                    // returned list itself.
                    IndexUsageStat[] copyOfIndexStats = totalUsageResult.ToArray();

                    foreach (IndexUsageStat stat in copyOfIndexStats)
                    {
                        TotalUsageStats.Add(stat);
                    }
                }
                catch (Exception ex)
                {

                    _logger.Error(ex);
                }

                Debug.WriteLine("RefreshTotalUsage() 5");
                App.AddOperationTime("IndexTotalUsage", st);

                // Loading total usage always reloads the partition list as well, which the
                // fragmentation views copy from.
                await RefreshIndexPartitionsList();

                HasRefreshedTotalUsage = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            IsRefreshingTotal = false;
            // Set even after a failure, so LazyRefreshTotalUsage also waits five minutes before
            // retrying after an error.
            _lastRefreshTotalUsage = DateTime.Now;
        }


        /// <summary>
        /// Replaces Indexes.ListIndexFragPartitions with the server's partitions; errors are queued
        /// to the app with an "index proxy error" message instead of logged, and the time is
        /// recorded either way.
        /// </summary>
        public async Task RefreshIndexPartitionsList()
        {
            DateTime st =  DateTime.Now;

            try
            {
                this.Indexes.ListIndexFragPartitions = await App.IndexManager.GetSqlServerIndexPartitionsListAsync(ServerName, DbName, Indexes, _instanceType);
            }
            catch (Exception er)
            {
                string msg = "index proxy error: \n" + er.Message;
                App.EnqueueException(er, msg);
            }

            App.AddOperationTime("RefreshIndexPartitionsList", st);


        }


        /// <summary>
        /// Returns at once after Dispose, because Indexes is then null, or while another
        /// unused-index refresh is running.
        /// </summary>
        public override async Task RefreshUnused()
        {
            if (Indexes == null)
            {
                return;
            }

            if (IsRefreshingUnused)
            {
                return;
            }
            IsRefreshingUnused = true;
            try
            {
                DateTime st = DateTime.Now;
                Indexes.ListUnused = await App.IndexManager.GetSqlServerIndexUnusedAsync(ServerName, DbName, Indexes, _instanceType);

                HasRefreshedUnused = true;

                App.AddOperationTime("RefreshUnused", st);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);

            }
            IsRefreshingUnused = false;
        }

        /// <summary>
        /// Same guards as RefreshUnused; the result replaces Indexes.ListMissing.
        /// </summary>
        public override async Task RefreshMissing()
        {
            if (Indexes == null)
            {
                return;
            }

            if (IsRefreshingMissing)
            {
                return;
            }

            IsRefreshingMissing = true;
            try
            {
                DateTime st = DateTime.Now;
                Indexes.ListMissing = await App.IndexManager.GetSqlServerIndexMissingAsync(ServerName, DbName, Indexes, _instanceType);


                HasRefreshedMissing = true;
                App.AddOperationTime("RefreshMissing", st);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            IsRefreshingMissing = false;

        }

        /// <summary>
        /// Returns null while a previous call is busy; otherwise returns the TotalUsageStats rows
        /// whose table and schema match the missing index. A null index gives an empty list, with
        /// an error logged when any stats exist.
        /// </summary>
        public async Task<List<IndexUsageStat>> SelectMissingIndex(IndexMissing index)
        {
            if (IsBusyMissingIndexDetails)
            {
                return null;
            }

            IsBusyMissingIndexDetails = true;
            SelectedMissingIndexName = "Selected: " + index?.Table;
            List<IndexUsageStat> lst = new List<IndexUsageStat>();

            try
            {
                lst = TotalUsageStats.Where(a => a.TableName == index.Table && a.Schema == index.Schema).ToList();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            IsBusyMissingIndexDetails = false;
            return lst;
        }




        /// <summary>
        /// Through the service this asks it to stop the index worker for this server, database and
        /// instance type; locally it cancels the Indexes query and also stops fragmentation
        /// analysis.
        /// </summary>
        public void CancelQuery()
        {
            if (App.IsConnectedToPriteZaService)
            {
                try
                {
                    App.PriteZaServerProxy.Service.CancelIndexWorker(ServerName, DbName,_instanceType);
                }
                catch (Exception er)
                {
                    string msg = "index proxy error: \n" + er.Message;
                    App.EnqueueException(er, msg);
                }
            }
            else
            {
                Indexes.CancelQuery();
                RequestStopAnal();
            }

        }


        public List<IndexPhysicalStat> GetListPhysicalUsageStats()
        {
            return Indexes.ListPhysicalUsageStats;
        }

        /// <summary>
        /// Fills the working list only when it is empty and the source has data, so an already
        /// analyzed list is not wiped.
        /// </summary>
        public void PopIfNecessaryFragmentedIndexes()
        {
            if (ListIndexFragPartitions.Count == 0 && Indexes.ListIndexFragPartitions.Count > 0)
            {
                PopulateCurrentFragmentationList();
            }


        }

        public List<priteZaCommon.DTO.Sql.IndexUsageStat> GetListTotalUsageStats()
        {
            return Indexes.ListTotalUsageStats;
        }

        public AsyncObservableCollection<priteZaCommon.DTO.Sql.IndexUsageStat> GetListCurrentUsageStats()
        {
            return Indexes.ListCurrentUsageStats;
        }

        public List<IndexUnused> GetListUnused()
        {
            return Indexes.ListUnused;
        }

        public List<IndexMissing> GetListMissing()
        {
            return Indexes.ListMissing;
        }

        /// <summary>
        /// Virtual so subclasses can change the rule; here it follows the parent server's
        /// AllowClientHeavyServiceQueries.
        /// </summary>
        public virtual bool IsHeavyServiceQueryingAllowed()
        {
            return ParentSqlServerVM.AllowClientHeavyServiceQueries;
        }

        private void ResetAnalUi()
        {
            this.IndexFoundCount = 0;
            this.IndexAnalyzedCount = 0;
            this.IndexFragmentedCount = 0;
            this.IndexAnalysisProgressMessage = "";

        }


        /// <summary>
        /// Clears the working list even when Indexes is null. Entries with an empty IndexName are
        /// skipped, and the rest are copied into new objects marked "Not Analyzed", so analysis
        /// results do not change Indexes.ListIndexFragPartitions.
        /// </summary>
        public void PopulateCurrentFragmentationList()
        {
            this.ListIndexFragPartitions.Clear();

            if (Indexes == null)
            {
                return;
            }



            foreach (FragmentIndex index in Indexes.ListIndexFragPartitions)
            {
                if (!String.IsNullOrEmpty(index.IndexName))
                {
                    FragmentIndex newIndex = new FragmentIndex();
                    newIndex.IndexName = index.IndexName;
                    newIndex.Server = ServerName;
                    newIndex.Database = this.DbName;
                    newIndex.Schema = index.Schema;
                    newIndex.IsAzureServer = false;

                    if (this._instanceType == InstanceType.AzureSql)
                    {
                        newIndex.IsAzureServer = true;
                    }

                    newIndex.TableName = index.TableName;
                    newIndex.TaskStatus = "Not Analyzed";
                    newIndex.PageCount = index.PageCount;
                    newIndex.PartitionNum = index.PartitionNum;
                    newIndex.IsPartitioned = index.IsPartitioned;
                    newIndex.StatsUpdated = index.StatsUpdated;
                    newIndex.StatsAge = index.StatsAge;
                    newIndex.StatsAgeHours = index.StatsAgeHours;
                    newIndex.PartitionFunction = index.PartitionFunction;
                    newIndex.PartitionScheme = index.PartitionScheme;
                    newIndex.PartitionRange = index.PartitionRange;
                    newIndex.PartitionLowerBoundaryValue = index.PartitionLowerBoundaryValue;
                    newIndex.PartitionUpperBoundaryValue = index.PartitionUpperBoundaryValue;
                    ListIndexFragPartitions.Add(newIndex);
                }
            }
        }

        /// <summary>
        /// Both the static flag and the static token source are hit, so every analysis run in
        /// progress stops, whichever instance started it.
        /// </summary>
        public void RequestStopAnal()
        {
            _requestStopAnal = true;
            _analCancellationTokenSource?.Cancel();
        }


        /// <summary>
        /// Resets counters, fills the working list if needed, clears FragmentedIndexes and starts a
        /// new run id and token. It then analyzes each partition, at most six at once, and
        /// classifies each result into FragmentedIndexes.
        /// </summary>
        public async Task AnalCurrentFragmentationList()
        {
            this.ResetAnalUi();
            this.PopIfNecessaryFragmentedIndexes();

            this.FragmentedIndexes.Clear();
            _requestStopAnal = false;

            _currentManualAnalGuid = Guid.NewGuid().ToString();

            int analCompletions = 0;
            // Iterates the bound collection itself, so results land on the objects the UI shows.
            AsyncObservableCollection<FragmentIndex> _indexes = this.ListIndexFragPartitions;

            _analCancellationTokenSource = new CancellationTokenSource();

            await _indexes.ParallelForEachAsync(async i =>
            {
                try
                {
                    // The item body runs off the UI thread, so bound properties are changed
                    // through the dispatcher; analCompletions is also only changed there, one step
                    // at a time. The label shows the count before this item, so the first item
                    // shows "Complete 0/N".
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.UpdateAnalCompleteLabel(analCompletions);
                        Debug.WriteLine("desktopVm analising " + i.IndexName);
                        i.TaskStatus = "Analyzing...";
                        i.Action = "";
                        analCompletions++;
                    });

                    // A separate object is sent for analysis, so the query code never touches the
                    // bound item from a worker thread.
                    FragmentIndex forAnalIndex = new FragmentIndex();
                    forAnalIndex.TaskStatus = i.TaskStatus.ToString();
                    forAnalIndex.PartitionNum = i.PartitionNum;
                    forAnalIndex.IsAzureServer = i.IsAzureServer;
                    forAnalIndex.Server = i.Server;
                    forAnalIndex.Database = i.Database;
                    forAnalIndex.Schema = i.Schema;
                    forAnalIndex.TableName = i.TableName;
                    forAnalIndex.IndexName = i.IndexName;

                    DateTime dt = DateTime.Now;
                    FragmentIndex fragi = await App.IndexManager.AnalSqlServerIndex(forAnalIndex, _currentManualAnalGuid);
                    TimeSpan elapsed = DateTime.Now - dt;
                    Debug.WriteLine($"returned from analindex in {elapsed.Milliseconds}ms @ {DateTime.Now.ToString("O")}");

                 
                    // Results are applied on the UI thread; a stop request marks the item
                    // Cancelled, but a returned result still overwrites that status below.
                    Application.Current.Dispatcher.Invoke(async () =>

                    {
                        if (_requestStopAnal)
                        {
                            i.TaskStatus = "Cancelled";
                        }

                        this.UpdateAnalCompleteLabel(analCompletions);

                       

                        // A null result marks the item but leaves it out of FragmentedIndexes.
                        if (fragi == null)

                        {
                            i.TaskStatus = "Analyzed - No Index Data";
                            
                            return;
                        }

                        i.AvgFragPc = fragi.AvgFragPc;
                        i.SizeMb = fragi.SizeMb;
                        i.PageCount = fragi.PageCount;

                        if (!i.PageCount.HasValue)
                        {
                            Debug.WriteLine("null page!");
                        }

                        i.TaskStatus = "Analyzed";

                        this.PutIndexIntoFragList(i);

                    });

                    // Checked after each item as well as by ParallelForEachAsync, so the items
                    // still running finish their own work after a stop.
                    if (_analCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return;
                    }

                }
                catch (Exception ex)
                {
                    // Per-item exceptions only go to debug output; the other items keep running.
                    Debug.WriteLine("Index anal: " + ex);
                }
            }, 6, _analCancellationTokenSource.Token);

            Debug.WriteLine("returned from parallel @ " + DateTime.Now.ToString("O"));

            // With ten partitions and three above the threshold, the message ends as "Complete
            // 10/10, Found 3 Fragmented Indexes."
            this.IndexAnalysisProgressMessage = this.IndexAnalysisProgressMessage + ", Found " + this.FragmentedIndexes.Count + " Fragmented Indexes.";
            this.HasRefreshedFragmentation = true;
            Debug.WriteLine("RefreshFragmentation Completed in VM");


        }




        /// <summary>
        /// With the rebuild threshold forced to 100, only values above 100 get "Rebuild", and
        /// anything above the reorganize threshold gets "Reorganize". For example, with a threshold
        /// of 30, 45% is listed as Reorganize and 20% is not listed.
        /// </summary>
        private void PutIndexIntoFragList(FragmentIndex i)
        {
            this.ManualRebuildthreshold = 100;

            lock (this.FragmentedIndexes)
            {
                if (i.AvgFragPc > this.ManualRebuildthreshold)
                {
                    i.Action = "Rebuild";
                    this.FragmentedIndexes.Add(i);
                }
                else
                {
                    if (i.AvgFragPc > this.ManualReorganizethreshold)
                    {
                        i.Action = "Reorganize";
                        this.FragmentedIndexes.Add(i);
                    }
                }

            }
        }

        /// <summary>
        /// For 3 completed out of 10 partitions this shows "Complete 3/10".
        /// </summary>
        private void UpdateAnalCompleteLabel(int completeCount)
        {
            this.IndexAnalysisProgressMessage = "Complete " + completeCount + "/" + this.ListIndexFragPartitions.Count;
        }

        private void UpdateAnalCompleteLabel(int completeCount, int total)
        {
        }
    }
}
