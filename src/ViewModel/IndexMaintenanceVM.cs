/*
 * Drives an index-maintenance screen. It builds a server, database, table and index tree, narrows
 * a flat list of fragmentation records to the selected node, analyses those records in parallel,
 * sorts the fragmented ones into a defrag list and defragments them one at a time, with all
 * database work going through App.IndexManager. Selecting a node goes through SetCurrentTreeNode,
 * which narrows CurrentDetailsList and then calls SetCurrentServer to find the live server view
 * model and decide whether defrag is allowed. Analysis and defrag runs share the counter
 * properties, whose setters rebuild the progress strings, so the setter that runs last decides
 * what the busy indicator shows. Each run records a fresh guid and clears a stop flag, and
 * StopAnal or RequestStopDefrag set that flag and hand the guid to the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;

namespace quateRo.ViewModel
{
    /// <summary>
    /// Combines the state a view binds to with the run logic that feeds it. Because it derives from
    /// TreeViewItemVM, property changes are raised through the inherited OnPropertyChanged.
    /// </summary>
    public class IndexMaintenanceVM : TreeViewItemVM
    {
        /// <summary>
        /// Guid of the latest manual defrag run. RequestStopDefrag passes it to the manager, so
        /// only the most recent defrag run is targeted.
        /// </summary>
        private string _currentManualDefragJobGuid;
        /// <summary>
        /// Guid of the latest analysis run. It is sent with every AnalSqlServerIndex call of that
        /// run and passed to the manager by StopAnal.
        /// </summary>
        private string _currentManualAnalGuid;
        /// <summary>
        /// Read by every parallel analysis iteration and reset to false at the start of each
        /// analysis run, so an old stop request does not carry over.
        /// </summary>
        private bool _requestStopAnal;
        /// <summary>
        /// Tested around each defrag step and reset to false at the start of each defrag run.
        /// </summary>
        private bool _requestStopDefrag;
        private IndexJob _currentJob;

        public TreeViewItemVM CurrentSelectedIndexTreeNode { get; set; }

        /// <summary>
        /// Location of the node selected last. SetCurrentTreeNode writes these fields and
        /// SetCurrentServer reads CurrentDatabase to pick an Azure database. Only CurrentServer is
        /// cleared on each selection; the others keep their last value until a node sets them.
        /// </summary>
        public string CurrentServer;
        public string CurrentDatabase;
        public string CurrentTable;
        public string CurrentIndex;
        public string CurrentPartition;

        /// <summary>
        /// Raises a change only when a different job reference is assigned.
        /// </summary>
        public IndexJob CurrentJob
        {
            get => _currentJob;
            set
            {
                if (_currentJob == value) return;
                _currentJob = value;
                OnPropertyChanged("CurrentJob");
            }
        }

        /// <summary>
        /// Written by SetCurrentServer. Every branch there requires a different
        /// CurrentInstanceType, so after a call at most one kind of server is selected; the Azure
        /// branch may also set SelectedAzureDb.
        /// </summary>
        public SqlServerVMDt SelectedSqlServer { get; set; }
        public DesktopAzureServerVM SelectedAzureServer { get; set; }
        public DesktopAzureDbVM SelectedAzureDb { get; set; }

        /// <summary>
        /// tempdb view model of the matched SQL Server instance, looked up by Helper only when a
        /// SQL Server is matched.
        /// </summary>
        public SqlDbVM SelectedTempdbVm { get; set; }
        public DesktopAzureDbVM SelectedAzureDbTempdbVm { get; set; }

        public MySqlServerVmDt SelectedMySqlServer { get; set; }
        public PgServerVmDt SelectedPgServer { get; set; }


        /// <summary>
        /// Decides which branch of SetCurrentServer can match and whether SetCurrentDetailsList
        /// fills the Postgres list or the SQL list.
        /// </summary>
        public InstanceType CurrentInstanceType { get; set; }

        private bool _isDefragEnabled;

        /// <summary>
        /// Set to true only after SetCurrentServer matches a SQL Server instance, or an Azure
        /// server that has a child database named CurrentDatabase.
        /// </summary>
        public bool IsDefragEnabled
        {
            get => _isDefragEnabled;
            set
            {
                if (_isDefragEnabled == value) return;
                _isDefragEnabled = value;
                OnPropertyChanged("IsDefragEnabled");
            }
        }

        private double? _analysisGraphProgress;

        /// <summary>
        /// Fraction from 0 to 1 of a manual defrag run, written by the two-argument
        /// UpdateDefragCompleteLabel.
        /// </summary>
        public double? AnalysisGraphProgress
        {
            get => _analysisGraphProgress;
            set
            {
                if (_analysisGraphProgress == value) return;
                _analysisGraphProgress = value;
                OnPropertyChanged("AnalysisGraphProgress");
            }
        }

        private int _selectedJobIndexCount;

        /// <summary>
        /// Also raises SelectedJobIndexCountDesc, because that text is derived from this count and
        /// has no change of its own otherwise.
        /// </summary>
        public int SelectedJobIndexCount
        {
            get => _selectedJobIndexCount;
            set
            {
                if (_selectedJobIndexCount == value) return;
                _selectedJobIndexCount = value;
                OnPropertyChanged("SelectedJobIndexCount");
                OnPropertyChanged("SelectedJobIndexCountDesc");
            }
        }

        private string _selectedJobIndexCountDesc;

        /// <summary>
        /// The getter formats the count and does not read the backing field: a count of 0 gives
        /// None, and 7 gives 7.
        /// </summary>
        public string SelectedJobIndexCountDesc
        {
            get
            {
                if (_selectedJobIndexCount == 0)
                {
                    return "None";
                }

                return _selectedJobIndexCount.ToString();
            }
            set
            {
                if (_selectedJobIndexCountDesc == value) return;
                _selectedJobIndexCountDesc = value;
                OnPropertyChanged("SelectedJobIndexCountDesc");
            }
        }

        private string _defragTabHeader;

        public string DefragTabHeader
        {
            get => _defragTabHeader;
            set
            {
                if (_defragTabHeader == value) return;
                _defragTabHeader = value;
                OnPropertyChanged("DefragTabHeader");
            }
        }

        private int _manualReorganizethreshold;

        /// <summary>
        /// Fragmentation percentage above which PutIndexIntoFragList marks an index Reorganize. It
        /// starts at 10.
        /// </summary>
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
        private int _manualRebuildthreshold;

        /// <summary>
        /// Fragmentation percentage above which an index is marked Rebuild. It starts at 30 and is
        /// copied into RebuildThreshold of each manual defrag job.
        /// </summary>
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
        private int _totalIndexFoundCount;

        public int TotalIndexFoundCount
        {
            get => _totalIndexFoundCount;
            set
            {
                if (_totalIndexFoundCount == value) return;
                _totalIndexFoundCount = value;
                OnPropertyChanged("TotalIndexFoundCount");
                UpdateIndexAnalysisProgressMessage();
            }
        }

        private int _indexFragmentedCount;

        /// <summary>
        /// Serves as the denominator of the defrag labels and counts fragmented indexes during
        /// analysis. Its setter runs both label helpers, and the defrag helper runs second, so its
        /// Defragmented text replaces the Analysed text in the busy indicator.
        /// </summary>
        public int IndexFragmentedCount
        {
            get => _indexFragmentedCount;
            set
            {
                if (_indexFragmentedCount == value) return;
                _indexFragmentedCount = value;
                OnPropertyChanged("IndexFragmentedCount");
                UpdateIndexAnalysisProgressMessage();
                UpdateDefragProcessStatusLabel();
            }
        }

        /// <summary>
        /// Builds the analysis text from the counters. For example, 4 analysed and 2 fragmented out
        /// of 10 details gives Analysed: 4/10   Fragmented: 2/10. CurrentDetailsList may be a
        /// deferred query, so each Count() enumerates it again.
        /// </summary>
        private void UpdateIndexAnalysisProgressMessage()
        {
            IndexBusyindicatorProgressMessage = "Analysed: " + IndexAnalyzedCount + "/" +
                                                CurrentDetailsList.Count() + "" +
                                                "   Fragmented: " + IndexFragmentedCount + "/" +
                                                CurrentDetailsList.Count();

            // The tab header follows the live size of the fragmented list, not the counters.
            DefragTabHeader = string.Format("Defrag ({0} Indexes)", CurrentFragmentedList.Count);
        }

        /// <summary>
        /// Rewrites CompleteTasksCountLabel from IndexCompleteCount, whatever the label held
        /// before.
        /// </summary>
        private void UpdateCompleteIndexLabel()
        {
            CompleteTasksCountLabel = "Complete " + IndexCompleteCount;
        }


        /// <summary>
        /// With 3 started, 8 fragmented, 2 active and 1 complete, this gives Started: 3/8
        /// Active: 2, then Complete: 1/8 and Defragmented: 1/8.
        /// </summary>
        private void UpdateDefragProcessStatusLabel()
        {
            DefragProcessStatusLabel = "Started: " + IndexStartedCount + "/" + IndexFragmentedCount + "    Active: " + ActiveTasksCount;
            DefragCompleteStatusLabel = "Complete: " + IndexCompleteCount + "/" + IndexFragmentedCount;
            IndexBusyindicatorProgressMessage = "Defragmented: " + IndexCompleteCount + "/" + IndexFragmentedCount;
            DefragTabHeader = string.Format("Defrag ({0} Indexes)", CurrentFragmentedList.Count);
        }

        private string _analysisProgressLabel;

        public string AnalysisProgressLabel
        {
            get => _analysisProgressLabel;
            set
            {
                if (_analysisProgressLabel == value) return;
                _analysisProgressLabel = value;
                OnPropertyChanged("AnalysisProgressLabel");
            }
        }




        private string _selectedIndexSummary;
        /// <summary>
        /// Names the selected tree node together with its detail count. It is set by
        /// SetCurrentTreeNode.
        /// </summary>
        public string SelectedIndexSummary
        {
            get => _selectedIndexSummary;
            set
            {
                if (_selectedIndexSummary == value) return;
                _selectedIndexSummary = value;
                OnPropertyChanged("SelectedIndexSummary");
            }
        }

        private string _selectedIndexCount;
        public string SelectedIndexCount
        {
            get => _selectedIndexCount;
            set
            {
                if (_selectedIndexCount == value) return;
                _selectedIndexCount = value;
                OnPropertyChanged("SelectedIndexCount");
            }
        }
        private string _indexBusyindicatorProgressMessage;
        /// <summary>
        /// Written by both the analysis helpers and the defrag helpers, so it shows the text of
        /// whichever ran last.
        /// </summary>
        public string IndexBusyindicatorProgressMessage
        {
            get => _indexBusyindicatorProgressMessage;
            set
            {
                if (_indexBusyindicatorProgressMessage == value) return;
                _indexBusyindicatorProgressMessage = value;
                OnPropertyChanged("IndexBusyindicatorProgressMessage");
            }
        }

        private int _indexAnalyzedCount;
        /// <summary>
        /// Incremented by UpdateAnalyzedIndex and zeroed by ResetAnalUi. Each change rewrites the
        /// analysis progress text.
        /// </summary>
        public int IndexAnalyzedCount
        {
            get => _indexAnalyzedCount;
            set
            {
                if (_indexAnalyzedCount == value) return;
                _indexAnalyzedCount = value;
                OnPropertyChanged("IndexAnalyzedCount");
                UpdateIndexAnalysisProgressMessage();
            }
        }


        private int _indexFoundCount;
        /// <summary>
        /// Besides raising its own change, it writes two derived labels: a value of 12 gives Found
        /// Indexes: 12 and Pending Defrag Tasks: 12.
        /// </summary>
        public int IndexFoundCount
        {
            get => _indexFoundCount;
            set
            {
                if (_indexFoundCount == value) return;
                _indexFoundCount = value;
                OnPropertyChanged("IndexFoundCount");
                IndexFoundCountMessage = "Found Indexes: " + value;
                PendingTasksCountLabel = "Pending Defrag Tasks: " + value;

                UpdateIndexAnalysisProgressMessage();
            }
        }

        private string _indexFoundCountMessage;
        public string IndexFoundCountMessage
        {
            get => _indexFoundCountMessage;
            set
            {
                if (_indexFoundCountMessage == value) return;
                _indexFoundCountMessage = value;
                OnPropertyChanged("IndexFoundCountMessage");
            }
        }

        private string _pendingTasksCountLabel;
        public string PendingTasksCountLabel
        {
            get => _pendingTasksCountLabel;
            set
            {
                if (_pendingTasksCountLabel == value) return;
                _pendingTasksCountLabel = value;
                OnPropertyChanged("PendingTasksCountLabel");
            }
        }

        private int _activeTasksCount;
        /// <summary>
        /// Shown as the Active part of DefragProcessStatusLabel. Each change rewrites the defrag
        /// labels.
        /// </summary>
        public int ActiveTasksCount
        {
            get => _activeTasksCount;
            set
            {
                if (_activeTasksCount == value) return;
                _activeTasksCount = value;
                OnPropertyChanged("ActiveTasksCount");
                UpdateDefragProcessStatusLabel();
            }
        }

        private string _defragProcessStatusLabel;
        public string DefragProcessStatusLabel
        {
            get => _defragProcessStatusLabel;
            set
            {
                if (_defragProcessStatusLabel == value) return;
                _defragProcessStatusLabel = value;
                OnPropertyChanged("DefragProcessStatusLabel");
            }
        }

        private string _defragCompleteStatusLabel;
        public string DefragCompleteStatusLabel
        {
            get => _defragCompleteStatusLabel;
            set
            {
                if (_defragCompleteStatusLabel == value) return;
                _defragCompleteStatusLabel = value;
                OnPropertyChanged("DefragCompleteStatusLabel");
            }
        }

        private int _indexCompleteCount;
        /// <summary>
        /// Counts the finished indexes of a defrag run. Both defrag methods set it to 0 at the
        /// start and add one after each awaited manager call.
        /// </summary>
        public int IndexCompleteCount
        {
            get => _indexCompleteCount;
            set
            {
                if (_indexCompleteCount == value) return;
                _indexCompleteCount = value;
                OnPropertyChanged("IndexCompleteCount");
                UpdateCompleteIndexLabel();
            }
        }

        private int _indexStartedCount;
        /// <summary>
        /// Shown as the Started part of DefragProcessStatusLabel.
        /// </summary>
        public int IndexStartedCount
        {
            get => _indexStartedCount;
            set
            {
                if (_indexStartedCount == value) return;
                _indexStartedCount = value;
                OnPropertyChanged("IndexStartedCount");
                UpdateDefragProcessStatusLabel();
            }
        }

        private string _completeTasksCountLabel;
        /// <summary>
        /// Any value assigned here is replaced by Complete plus IndexCompleteCount. The nested call
        /// writes that text once more, and the equality check then returns, which ends the
        /// re-entry.
        /// </summary>
        public string CompleteTasksCountLabel
        {
            get => _completeTasksCountLabel;
            set
            {
                if (_completeTasksCountLabel == value) return;
                _completeTasksCountLabel = value;
                OnPropertyChanged("CompleteTasksCountLabel");
                UpdateCompleteIndexLabel();
            }
        }

        /// <summary>
        /// Root node of the tree. The constructor places it in EnterpriseNodeVMList, which gives a
        /// list with one item.
        /// </summary>
        public IndexEnterpriseVM EnterpriseNodeVM { get; set; } = new IndexEnterpriseVM { Name = "Enterprise" };
        public List<IndexEnterpriseVM> EnterpriseNodeVMList { get; set; } = new List<IndexEnterpriseVM>();
        /// <summary>
        /// Scheduled jobs, filled by LoadJobs or by CreateDefaultJobs.
        /// </summary>
        public List<IndexJob> JobList { get; set; } = new List<IndexJob>();


        /// <summary>
        /// Server nodes of the schema tree. PopulateSchemaTreeData rebuilds this list, and
        /// AddDbSchemas and AddPgDbSchemas add any nodes that are missing.
        /// </summary>
        public AsyncObservableCollection<IndexServerVM> ServersVmsList { get; set; } = new AsyncObservableCollection<IndexServerVM>();
        public List<IndexServerVM> JobServersVmsList { get; set; } = new List<IndexServerVM>();

        /// <summary>
        /// Every SQL index record received through AddDbSchemas, with one entry per server,
        /// database, table and index name.
        /// </summary>
        private List<FragmentIndex> _rawIndexList = new List<FragmentIndex>();
        private List<priteZaCommon.Model.Pg.PgIndex> _rawPgIndexList = new List<priteZaCommon.Model.Pg.PgIndex>();
        /// <summary>
        /// The records under the selected node. It is often a deferred Where over _rawIndexList, so
        /// records added later appear the next time it is enumerated.
        /// </summary>
        public IEnumerable<FragmentIndex> CurrentDetailsList = new List<FragmentIndex>();
        public IEnumerable<priteZaCommon.Model.Pg.PgIndex> CurrentPgDetailsList = new List<priteZaCommon.Model.Pg.PgIndex>();
        /// <summary>
        /// Indexes whose fragmentation passed a threshold, each tagged Rebuild or Reorganize.
        /// DefragCurrentFragmentedListAsync works from this list.
        /// </summary>
        public AsyncObservableCollection<FragmentIndex> CurrentFragmentedList { get; set; } =
            new AsyncObservableCollection<FragmentIndex>();

        /// <summary>
        /// Field initialisers have already created the lists by this point, so the label helpers
        /// can read CurrentFragmentedList. The helper call overwrites the Defrag header set just
        /// before it with Defrag (0 Indexes).
        /// </summary>
        public IndexMaintenanceVM() : base(null)
        {
            PendingTasksCountLabel = "Pending Defrag Tasks: 0";
            DefragTabHeader = "Defrag";
            UpdateDefragProcessStatusLabel();
            UpdateCompleteIndexLabel();
            EnterpriseNodeVMList.Add(EnterpriseNodeVM);
            // With these values an index is rebuilt above 30 percent fragmentation and reorganized
            // above 10 percent.
            ManualRebuildthreshold = 30;
            ManualReorganizethreshold = 10;
        }

        /// <summary>
        /// Looks up the live server view model with the given display name in
        /// App.Mw.EnvVm.ServerVmsMasterList. CurrentInstanceType, and for Azure also
        /// CurrentDatabase, must be set before the call, because each branch tests them. An empty
        /// name returns before anything is cleared, so the previous selections remain.
        /// </summary>
        public void SetCurrentServer(string serverName, string database = null)
        {
            if (string.IsNullOrEmpty(serverName)) return;
            // All selections and the defrag flag are cleared first, so a name that matches nothing
            // leaves defrag disabled.
            SelectedSqlServer = null;
            SelectedAzureServer = null;
            SelectedAzureDb = null;
            SelectedMySqlServer = null;
            SelectedPgServer = null;
            IsDefragEnabled = false;



            // The loop does not stop at a match, so a later item with the same name and kind
            // replaces an earlier one.
            foreach (TreeViewItemVM item in App.Mw.EnvVm.ServerVmsMasterList)
            {
                if (item is SqlServerVMDt && CurrentInstanceType == InstanceType.SqlServer)
                {
                    SqlServerVMDt vm = (SqlServerVMDt)item;
                    if (vm.ServerModel.DisplayName == serverName)
                    {
                        SelectedSqlServer = vm;
                        SelectedTempdbVm = Helper.GetSqlDbVmFromSqlServerVm(vm, "tempdb");
                        IsDefragEnabled = true;

                        System.Diagnostics.Debug.WriteLine("name: " + SelectedSqlServer.ServerModel.DisplayName + ", SelectedTempdbVm.SqlDbModel.PercentLogUsed: " + SelectedTempdbVm?.SqlDb?.LogSize);
                    }
                }

                if (item is DesktopAzureServerVM && CurrentInstanceType == InstanceType.AzureSqlServer)
                {
                    DesktopAzureServerVM vm = (DesktopAzureServerVM)item;
                    if (vm.AzureServer.Name == serverName)
                    {
                        SelectedAzureServer = vm;
                        System.Diagnostics.Debug.WriteLine("name: " + SelectedAzureServer.AzureServer.Name);

                        // For Azure, defrag is enabled only when a child database named
                        // CurrentDatabase exists. Without a database name the server is still
                        // selected, but defrag stays off.
                        if (!string.IsNullOrEmpty(CurrentDatabase))
                        {
                            foreach (TreeViewItemVM childItem in vm.Children)
                            {
                                if (childItem is DesktopAzureDbVM)
                                {
                                    DesktopAzureDbVM childVM = (DesktopAzureDbVM)childItem;
                                    if (childVM.Name == CurrentDatabase)
                                    {
                                        SelectedAzureDb = childVM;
                                        IsDefragEnabled = true;

                                    }
                                }
                            }
                        }

                    }
                }

                if (item is MySqlServerVmDt && CurrentInstanceType == InstanceType.MySql)
                {
                    MySqlServerVmDt vm = (MySqlServerVmDt)item;
                    if (vm.ServerModel.DisplayName == serverName)
                    {
                        SelectedMySqlServer = vm;
                        // MySQL and Postgres servers can be selected, but they never enable
                        // defrag.
                        IsDefragEnabled = false;
                    }
                }

                if (item is PgServerVmDt && CurrentInstanceType == InstanceType.Postgres)
                {
                    PgServerVmDt vm = (PgServerVmDt)item;
                    if (vm.ServerModel.DisplayName == serverName)
                    {
                        SelectedPgServer = vm;
                        IsDefragEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Creates three disabled default jobs, each with a new guid, adding each one to JobList
        /// and saving it straight away. The first job becomes CurrentJob. If a save throws, the
        /// remaining jobs are not created, the jobs already added stay in JobList, and the error is
        /// logged.
        /// </summary>
        private void CreateDefaultJobs()
        {
            try
            {
                IndexJob defaultSmall = new IndexJob(Guid.NewGuid().ToString());
                defaultSmall.Name = "Default Daily - Small Conservative";
                defaultSmall.StartHour = 23;
                defaultSmall.StartMinute = 0;
                defaultSmall.MaxDurationMinutes = 60;
                defaultSmall.ScheduleType = IndexJobScheduleEnum.Daily;
                defaultSmall.Enabled = false;
                defaultSmall.ObjectsDesc = "some";
                defaultSmall.IgnoreMaxMb = 9999;
                defaultSmall.IgnoreMinMb = 5;
                defaultSmall.IgnoreModifyOpWithinMins = 2;
                defaultSmall.IgnoreNoUserOperations = true;
                defaultSmall.StopActiveRequests = 5;
                defaultSmall.StopActiveTransactions = 10;
                defaultSmall.StopConnectedSessions = 50;
                defaultSmall.StopInstanceCpuOverPc = 95;
                defaultSmall.StopInstanceCpuOverMinutes = 2;
                defaultSmall.StopServerCpuOverPc = 98;
                defaultSmall.StopServerCpuOverMinutes = 2;
                defaultSmall.StopTranLogFillPc = 98;
                defaultSmall.PausePeriodMinutes = 15;

                JobList.Add(defaultSmall);
                App.IndexManager.SaveJob(defaultSmall);
                CurrentJob = defaultSmall;

                IndexJob defaultMedium = new IndexJob(Guid.NewGuid().ToString());
                defaultMedium.Name = "Default Weekly";
                defaultMedium.StartHour = 22;
                defaultMedium.StartMinute = 0;
                defaultMedium.MaxDurationMinutes = 0;
                defaultMedium.ScheduleType = IndexJobScheduleEnum.Weekly;
                defaultMedium.WeeklyDay = "Saturday";
                defaultMedium.Enabled = false;
                defaultMedium.ObjectsDesc = "otherds";
                defaultMedium.IgnoreMaxMb = 7000;
                defaultMedium.IgnoreMinMb = 10;
                defaultMedium.IgnoreModifyOpWithinMins = 10;
                defaultMedium.IgnoreNoUserOperations = false;
                defaultMedium.StopActiveRequests = 10;
                defaultMedium.StopActiveTransactions = 20;
                defaultMedium.StopConnectedSessions = 150;
                defaultMedium.StopInstanceCpuOverPc = 95;
                defaultMedium.StopInstanceCpuOverMinutes = 10;
                defaultMedium.StopServerCpuOverPc = 98;
                defaultMedium.StopServerCpuOverMinutes = 10;
                defaultMedium.StopTranLogFillPc = 99;
                defaultMedium.PausePeriodMinutes = 5;
                JobList.Add(defaultMedium);
                App.IndexManager.SaveJob(defaultMedium);

                IndexJob defaultLarge = new IndexJob(Guid.NewGuid().ToString());
                defaultLarge.Name = "Default Monthly";
                defaultLarge.StartHour = 14;
                defaultLarge.StartMinute = 0;
                defaultLarge.MaxDurationMinutes = 300;
                defaultLarge.ScheduleType = IndexJobScheduleEnum.Monthly;
                defaultLarge.WeeklyDay = "Sunday";
                defaultLarge.MonthlyDay = "Wednesday";
                defaultLarge.MonthlyUseDate = false;
                defaultLarge.Enabled = false;
                defaultLarge.ObjectsDesc = "loads";
                defaultLarge.IgnoreMaxMb = 0;
                defaultLarge.IgnoreMinMb = 0;
                defaultLarge.IgnoreModifyOpWithinMins = 1;
                defaultLarge.IgnoreNoUserOperations = false;
                defaultLarge.StopActiveRequests = 0;
                defaultLarge.StopActiveTransactions = 0;
                defaultLarge.StopConnectedSessions = 0;
                defaultLarge.StopInstanceCpuOverPc = 0;
                defaultLarge.StopInstanceCpuOverMinutes = 0;
                defaultLarge.StopServerCpuOverPc = 0;
                defaultLarge.StopServerCpuOverMinutes = 0;
                defaultLarge.StopTranLogFillPc = 0;
                defaultLarge.PausePeriodMinutes = 0;

                JobList.Add(defaultLarge);
                App.IndexManager.SaveJob(defaultLarge);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }



        /// <summary>
        /// Replaces JobList with the stored jobs. When the store returns none, the default jobs are
        /// created and saved instead; that is the only path here that sets CurrentJob. Each stored
        /// job has UpdateDescFields called on it before it is listed.
        /// </summary>
        public void LoadJobs()
        {
            try
            {
                List<IndexJob> indexJobsList = App.IndexManager.LoadIndexJobs();

                // Cleared before the empty check, so the defaults are not appended to stale
                // entries.
                JobList.Clear();
                if (indexJobsList.Count == 0)
                {
                    CreateDefaultJobs();
                    return;
                }

                foreach (IndexJob job in indexJobsList)
                {
                    job.UpdateDescFields();
                    JobList.Add(job);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Raises the flag that the parallel analysis loop reads, and asks the manager to stop the
        /// work tagged with the current analysis guid.
        /// </summary>
        public void StopAnal()
        {
            _requestStopAnal = true;
            App.IndexManager.RequestStopAnal(_currentManualAnalGuid);
        }

        /// <summary>
        /// Zeroing the counters runs their setters, which rewrite the progress text and the tab
        /// header. The last two assignments come after the counters so that the blank message and
        /// the plain Defrag header are what remain.
        /// </summary>
        private void ResetAnalUi()
        {
            IndexFoundCount = 0;
            IndexAnalyzedCount = 0;
            IndexFragmentedCount = 0;
            IndexBusyindicatorProgressMessage = "";
            DefragTabHeader = "Defrag";
        }

        /// <summary>
        /// Analyses every record in CurrentDetailsList, up to six at a time, and refills
        /// CurrentFragmentedList from the results. The loop runs inside Task.Run so the UI thread
        /// stays free while each worker blocks on its manager call. Item and label updates,
        /// including the insert into the fragmented list, go through Dispatcher.Invoke and so run
        /// on the UI thread.
        /// </summary>
        public async Task AnalCurrentDetailsList()
        {
            ResetAnalUi();
            // Cleared first because PutIndexIntoFragList only appends.
            CurrentFragmentedList.Clear();
            _requestStopAnal = false;
            // Each run gets a new guid, so StopAnal reaches only this run.
            _currentManualAnalGuid = Guid.NewGuid().ToString();

            int analCompletions = 0;

            await Task.Run(() =>
            {
                System.Threading.Tasks.Parallel.ForEach(CurrentDetailsList,
                new ParallelOptions { MaxDegreeOfParallelism = 6 }, (i, state) =>
                 {
                   try
                   {
                     // Stop keeps new iterations from starting, but this iteration still goes on
                     // to analyse its own index.
                     if (_requestStopAnal)
                     {
                         state.Stop();
                     }

                     Application.Current.Dispatcher.Invoke(() =>
                     {
                         UpdateAnalCompleteLabel(analCompletions);
                         System.Diagnostics.Debug.WriteLine("IndexMngVm analysing " + i.IndexName);
                         i.TaskStatus = "Analyzing...";
                         i.Action = "";
                     });

                     // The worker blocks on Result, so it holds one of the six parallel slots
                     // until the manager returns.
                     var fragi = App.IndexManager.AnalSqlServerIndex(i, _currentManualAnalGuid).Result;
                     analCompletions++;


                     Application.Current.Dispatcher.Invoke(() =>
                     {
                         if (_requestStopAnal)
                         {
                             i.TaskStatus = "Cancelled";
                         }

                         UpdateAnalCompleteLabel(analCompletions);
                         // A null result leaves the record without new figures and keeps it out of
                         // the fragmented list.
                         if (fragi == null) return;
                         i.AvgFragPc = fragi.AvgFragPc;
                         i.SizeMb = fragi.SizeMb;
                         i.TaskStatus = "Analyzed";
                         PutIndexIntoFragList(i);
                     });
                   }
                   catch (Exception e)
                   {
                       _logger.Error(e);
                   }
                 });




            });
            // Runs after all workers have finished and appends to the last progress text, giving
            // for example Complete 10/10, Found 3 Fragmented Indexes.
            IndexBusyindicatorProgressMessage += ", Found " + CurrentFragmentedList.Count + " Fragmented Indexes.";

        }

        /// <summary>
        /// Follows the same steps as AnalCurrentDetailsList for a set supplied by the caller, with
        /// the total taken from indexes.Count() instead of CurrentDetailsList.
        /// </summary>
        public async Task AnalManuallySelectedAnalList(IEnumerable<FragmentIndex> indexes)
        {
            ResetAnalUi();
            CurrentFragmentedList.Clear();
            _requestStopAnal = false;
            _currentManualAnalGuid = Guid.NewGuid().ToString();

            int analCompletions = 0;

            await Task.Run(() =>
            {
                System.Threading.Tasks.Parallel.ForEach(indexes,
                 new ParallelOptions { MaxDegreeOfParallelism = 6 }, (i, state) =>
                {
                  try
                  {
                    if (_requestStopAnal)
                    {
                        state.Stop();
                    }

                    // indexes is counted again on each call, so a deferred query is enumerated
                    // afresh each time.
                    UpdateAnalCompleteLabel(analCompletions, indexes.Count());

                    System.Diagnostics.Debug.WriteLine("indmngvm analising " + i.IndexName);
                    i.TaskStatus = "Analyzing...";
                    i.Action = "";
                    var fragi = App.IndexManager.AnalSqlServerIndex(i, _currentManualAnalGuid).Result;
                    analCompletions++;

                    if (_requestStopAnal)
                    {
                        i.TaskStatus = "Cancelled";
                    }



                    UpdateAnalCompleteLabel(analCompletions, indexes.Count());
                    if (fragi == null) return;

                    i.AvgFragPc = fragi.AvgFragPc;
                    i.SizeMb = fragi.SizeMb;
                    i.TaskStatus = "Analyzed";
                    PutIndexIntoFragList(i);
                  }
                  catch (Exception e)
                  {
                      _logger.Error(e);
                  }
                });

            });


            IndexBusyindicatorProgressMessage += ", Found " + CurrentFragmentedList.Count + " Fragmented Indexes.";

        }

        private void PutIndexIntoFragList(FragmentIndex i)
        {
            // The parallel analysis loops call this from several worker threads at once, so the
            // whole check-and-add is done under a lock on the list.
            // DefragCurrentFragmentedListAsync takes the same lock only while it copies the list.
            lock (CurrentFragmentedList)
            {
                // The thresholds are strict. With the defaults of 30 and 10, 45 percent gives
                // Rebuild, 20 gives Reorganize, and exactly 10 is not added.
                if (i.AvgFragPc > ManualRebuildthreshold)
                {
                    i.Action = "Rebuild";
                    CurrentFragmentedList.Add(i);
                }
                else
                {
                    if (i.AvgFragPc > ManualReorganizethreshold)
                    {
                        i.Action = "Reorganize";
                        CurrentFragmentedList.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the fragmented list from the figures already stored on the current details,
        /// without calling the manager, so changed thresholds apply to existing results.
        /// </summary>
        public void SyncAnalIndexesToFragmentedList()
        {
            CurrentFragmentedList.Clear();

            foreach (var i in CurrentDetailsList)
            {
                PutIndexIntoFragList(i);
            }

        }

        /// <summary>
        /// Takes the total from CurrentDetailsList; the two-argument form takes it from the caller.
        /// </summary>
        private void UpdateAnalCompleteLabel(int completeCount)
        {
            IndexBusyindicatorProgressMessage = "Complete " + completeCount + "/" + CurrentDetailsList.Count();
        }

        private void UpdateAnalCompleteLabel(int completeCount, int total)
        {
            IndexBusyindicatorProgressMessage = "Complete " + completeCount + "/" + total;
        }

        /// <summary>
        /// Defragments the given indexes one after another, awaiting each manager call, so no two
        /// run at once. Auto passes each index and the shared job state to
        /// ManualDefragSqlServerIndex; any other action type goes to DefragmentSqlServerIndex with
        /// that type. A null result from either call, or from the analysis after the defrag, ends
        /// the whole run and leaves the later indexes untouched.
        /// </summary>
        public async Task DefragManualSelectedIndexesAsync(bool postDefragAnal, bool sortInTempDb, bool onlineRebuild, List<FragmentIndex> indexList, DefragActionType defragType)
        {

            System.Diagnostics.Debug.WriteLine("DefragSingleIndex");
            _requestStopDefrag = false;
            UpdateDefragProcessStatusLabel();

            // The run iterates its own copy, so changes to the caller's list during the awaits do
            // not affect it.
            var localIndexList = new List<FragmentIndex>();
            localIndexList.AddRange(indexList);
            IndexCompleteCount = 0;
            // Sets the denominator of the shared defrag labels to the size of this selection.
            IndexFragmentedCount = indexList.Count;
            // A job created only for this run carries its guid and options into IndexJobState for
            // the manager calls.
            IndexJob managerJob = new IndexJob();
            managerJob.Id = Guid.NewGuid().ToString();
            _currentManualDefragJobGuid = managerJob.Id;
            IndexJobState managerState = new IndexJobState(managerJob);

            if (sortInTempDb)
            {
                managerJob.SortInTempDb = true;
            }

            if (onlineRebuild)
            {
                managerJob.OnlineRebuild = true;
            }

            // The current rebuild threshold is sent to the manager with the job.
            managerJob.RebuildThreshold = ManualRebuildthreshold;


            foreach (var i in localIndexList)
            {
                UpdateDefragCompleteLabel(IndexCompleteCount, localIndexList.Count);

                System.Diagnostics.Debug.WriteLine("defragging " + i.IndexName);
                i.TaskStatus = "Defragging...";
                FragmentIndex repi = null;

                if (defragType == DefragActionType.Auto)
                {
                    var indexResult = await App.IndexManager.ManualDefragSqlServerIndex(i, managerState);
                    repi = indexResult;
                }
                else
                {
                    var indexResult = await App.IndexManager.DefragmentSqlServerIndex(i, defragType);
                    repi = indexResult;
                }


                IndexCompleteCount++;



                if (_requestStopDefrag)
                {
                    i.TaskStatus = "Cancelled";
                }

                if (repi == null)
                {
                    UpdateDefragCompleteLabel(IndexCompleteCount, localIndexList.Count);
                    return;
                }

                i.TaskStatus = "Defragged";

                if (!postDefragAnal)
                {
                    UpdateDefragCompleteLabel(IndexCompleteCount, localIndexList.Count);
                    continue;
                }

                i.TaskStatus = "Analyzing Defrag...";
                // The analysis after the defrag is tagged with the job guid, not with the analysis
                // guid.
                var analResult = await App.IndexManager.AnalSqlServerIndex(i, managerState.Job.Id);
                var fragi = analResult;
                if (_requestStopDefrag)
                {
                    i.TaskStatus = "Cancelled";
                }

                if (fragi == null)
                {
                    UpdateDefragCompleteLabel(IndexCompleteCount, localIndexList.Count);
                    return;
                }

                i.PostDefragFragPc = fragi.AvgFragPc;
                i.PostDefragFragPcDesc = fragi.AvgFragPc.ToString();
                // Here the record's fragmentation is replaced by the figure measured after the
                // defrag. The fragmented-list run instead keeps the value from before.
                i.AvgFragPc = fragi.AvgFragPc;
                i.AvgFragPcDecimal = fragi.AvgFragPcDecimal;
                i.TaskStatus = "Defragged & Analyzed";
                UpdateDefragCompleteLabel(IndexCompleteCount, localIndexList.Count);
            }
        }

        /// <summary>
        /// Defragments a snapshot of CurrentFragmentedList one index at a time through
        /// ManualDefragSqlServerIndex with the run's job state. A stop request is checked before
        /// each index and ends the run, and so does a null record. A null defrag or analysis result
        /// only skips to the next index. An exception for one index is logged and the loop moves
        /// on.
        /// </summary>
        public async Task DefragCurrentFragmentedListAsync(bool postDefragAnal, bool sortInTempDb, bool onlineRebuild)
        {
            System.Diagnostics.Debug.WriteLine("DefragCurrentFragmentedList");
            _requestStopDefrag = false;
            IndexCompleteCount = 0;
            // The denominator is the size of the list at the start of the run.
            IndexFragmentedCount = CurrentFragmentedList.Count;
            UpdateDefragProcessStatusLabel();
            IndexJob managerJob = new IndexJob();
            managerJob.Id = Guid.NewGuid().ToString();
            _currentManualDefragJobGuid = managerJob.Id;
            IndexJobState managerState = new IndexJobState(managerJob);

            if (sortInTempDb)
            {
                managerJob.SortInTempDb = true;
            }

            if (onlineRebuild)
            {
                managerJob.OnlineRebuild = true;
            }

            managerJob.RebuildThreshold = ManualRebuildthreshold;

            // The list is copied under its lock, and the run then works through the copy,
            // awaiting each manager call.
            List<FragmentIndex> fragmentedSnapshot;
            lock (CurrentFragmentedList)
            {
                fragmentedSnapshot = CurrentFragmentedList.ToList();
            }
            foreach (var i in fragmentedSnapshot)
            {
                try
                {
                    if (i == null) return;
                    UpdateDefragCompleteLabel(IndexCompleteCount);
                    if (_requestStopDefrag) return;
                    System.Diagnostics.Debug.WriteLine("defragging " + i.IndexName);
                    i.TaskStatus = "defragging...";
                    var repi = await App.IndexManager.ManualDefragSqlServerIndex(i, managerState);

                    IndexCompleteCount++;

                    if (_requestStopDefrag)
                    {
                        i.TaskStatus = "Cancelled";
                    }

                    if (repi == null)
                    {
                        UpdateDefragCompleteLabel(IndexCompleteCount);
                        continue;
                    }

                    // The defrag duration is copied onto the record only in this run.
                    i.DefragSeconds = repi.DefragSeconds;
                    i.TaskStatus = "Defragged";

                    if (!postDefragAnal)
                    {
                        UpdateDefragCompleteLabel(IndexCompleteCount);
                        continue;
                    }

                    i.TaskStatus = "Analyzing Defrag...";
                    // The before value is kept so the record shows both figures. For example, 42
                    // before and 3 after leaves AvgFragPc at 42 and PostDefragFragPc at 3.
                    var beforeFrag = i.AvgFragPc;
                    System.Diagnostics.Debug.WriteLine(i.IndexName + " before frag: " + beforeFrag);
                    var fragi = await App.IndexManager.AnalSqlServerIndex(i, managerState.Job.Id);

                    if (_requestStopDefrag)
                    {
                        i.TaskStatus = "Cancelled";
                    }

                    if (fragi == null)
                    {
                        UpdateDefragCompleteLabel(IndexCompleteCount);
                        continue;
                    }

                    System.Diagnostics.Debug.WriteLine(i.IndexName + " post frag: " + fragi.AvgFragPc);
                    i.PostDefragFragPc = fragi.AvgFragPc;
                    i.PostDefragFragPcDesc = fragi.AvgFragPc.ToString();
                    i.AvgFragPc = beforeFrag;
                    i.TaskStatus = "Defragged & Analyzed";
                    UpdateDefragCompleteLabel(IndexCompleteCount);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }
        }

        /// <summary>
        /// The total is the live size of CurrentFragmentedList, which can differ from the snapshot
        /// being processed.
        /// </summary>
        private void UpdateDefragCompleteLabel(int completeCount)
        {
            UpdateDefragProcessStatusLabel();
            DefragCompleteStatusLabel = "Complete " + completeCount + "/" + CurrentFragmentedList.Count;
        }

        /// <summary>
        /// Also sets the graph fraction. completeCount is cast to double before dividing, so 3 of
        /// 12 gives 0.25 instead of the integer result 0.
        /// </summary>
        private void UpdateDefragCompleteLabel(int completeCount, int total)
        {
            UpdateDefragProcessStatusLabel();
            DefragCompleteStatusLabel = "Complete " + completeCount + "/" + total;
            try
            {
                AnalysisGraphProgress = (double)completeCount / total;

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Sets the flag that the defrag loops test and asks the manager to stop the job with the
        /// latest defrag guid.
        /// </summary>
        public void RequestStopDefrag()
        {
            _requestStopDefrag = true;
            App.IndexManager.StopManualDefragIndex(_currentManualDefragJobGuid);
        }

        /// <summary>
        /// Records the instance type, then fills either the Postgres list or the SQL list. SQL
        /// Server, Azure SQL and MySQL all take the SQL path.
        /// </summary>
        public void SetCurrentDetailsList(string server, string database, string table, string index, InstanceType instanceType)
        {
            CurrentInstanceType = instanceType;

            if (instanceType == InstanceType.Postgres)
            {
                SetCurrentPgDetailsList(server, database, table, index);
                return;
            }

            SetCurrentSqlDetailsList(server, database, table, index);
        }


        /// <summary>
        /// Narrows _rawIndexList level by level, and the first empty argument decides how many of
        /// server, database, table and index are matched. For example, server S and database D with
        /// no table give every record of S/D. Null records are removed from the raw list first, so
        /// the filters can read their fields.
        /// </summary>
        public void SetCurrentSqlDetailsList(string server, string database, string table, string index)
        {
            try
            {
                _rawIndexList.RemoveAll(item => item == null);

                // With no server, the raw list itself is used, not a copy.
                if (string.IsNullOrEmpty(server))
                {
                    CurrentDetailsList = _rawIndexList;
                    return;
                }

                if (string.IsNullOrEmpty(database))
                {
                    // Where is deferred, so CurrentDetailsList stays a live view of _rawIndexList
                    // until the next call replaces it.
                    CurrentDetailsList = _rawIndexList.Where(x => x.Server == server);
                    return;
                }

                if (string.IsNullOrEmpty(table))
                {
                    CurrentDetailsList = _rawIndexList.Where(x => x.Server != null && x.Server == server && x.Database != null && x.Database == database);
                    return;
                }

                if (string.IsNullOrEmpty(index))
                {
                    CurrentDetailsList = _rawIndexList.Where(x => x.Server != null && x.Server == server && x.Database != null && x.Database == database && x.TableName != null && x.TableName == table);
                    return;
                }

                CurrentDetailsList = _rawIndexList.Where(x => x.Server != null && x.Server == server && x.Database != null && x.Database == database && x.TableName != null && x.TableName == table && x.IndexName != null && x.IndexName == index);

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Applies the same narrowing to _rawPgIndexList, with filters on server and database.
        /// </summary>
        public void SetCurrentPgDetailsList(string server, string database, string table, string index)
        {
            try
            {
                _rawPgIndexList.RemoveAll(item => item == null);

                if (string.IsNullOrEmpty(server))
                {
                    CurrentPgDetailsList = _rawPgIndexList;
                    return;
                }

                if (string.IsNullOrEmpty(database))
                {
                    CurrentPgDetailsList = _rawPgIndexList.Where(x => x.Server == server);
                    return;
                }

                if (string.IsNullOrEmpty(table))
                {
                    CurrentPgDetailsList = _rawPgIndexList.Where(x => x.Server != null && x.Server == server && x.Database != null && x.Database == database);
                    return;
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Copies the selected node's location into the Current fields, narrows the details list to
        /// it, writes the summary with its count, and then passes CurrentServer to
        /// SetCurrentServer. CurrentServer is reset to empty first, so for the Enterprise node
        /// SetCurrentServer returns without changing the selection.
        /// </summary>
        public void SetCurrentTreeNode(TreeViewItemVM vm)
        {
            CurrentServer = "";
            if (vm is IndexEnterpriseVM)
            {
                SetCurrentDetailsList(null, null, null, null, ((IndexEnterpriseVM)vm).InstanceType);
                // Enterprise passes null for every filter and so shows all raw records of its
                // instance type.
                SelectedIndexSummary = "Enterprise (" + CurrentDetailsList.Count() + ")";
            }

            if (vm is IndexServerVM)
            {
                IndexServerVM serverVm = (IndexServerVM)vm;
                CurrentServer = serverVm.Name;
                CurrentInstanceType = serverVm.InstanceType;
                SetCurrentDetailsList(serverVm.Name, null, null, null, serverVm.InstanceType);
                SelectedIndexSummary = serverVm.Name + " (" + CurrentDetailsList.Count() + ")";
            }

            if (vm is IndexDatabaseVM)
            {
                IndexDatabaseVM dbVm = (IndexDatabaseVM)vm;
                CurrentServer = dbVm.Server;
                CurrentDatabase = dbVm.Name;
                CurrentInstanceType = dbVm.InstanceType;
                SetCurrentDetailsList(dbVm.Server, dbVm.Name, null, null, dbVm.InstanceType);
                SelectedIndexSummary = dbVm.Name + " (" + CurrentDetailsList.Count() + ")";
            }

            if (vm is IndexTableVM)
            {
                IndexTableVM tableVm = (IndexTableVM)vm;
                CurrentServer = tableVm.Server;
                CurrentDatabase = tableVm.Database;
                CurrentTable = tableVm.Name;
                CurrentInstanceType = tableVm.InstanceType;
                SetCurrentDetailsList(tableVm.Server, tableVm.Database, tableVm.Name, null, tableVm.InstanceType);
                SelectedIndexSummary = tableVm.Name + " (" + CurrentDetailsList.Count() + ")";
            }

            if (vm is IndexIndexVM)
            {
                IndexIndexVM indVm = (IndexIndexVM)vm;
                CurrentServer = indVm.Server;
                CurrentDatabase = indVm.Database;
                CurrentTable = indVm.Table;
                CurrentIndex = indVm.Name;
                CurrentInstanceType = indVm.InstanceType;
                SetCurrentDetailsList(indVm.Server, indVm.Database, indVm.Table, indVm.Name, indVm.InstanceType);
                SelectedIndexSummary = indVm.Name;
            }

            // Called last so that it sees the instance type and database just assigned.
            SetCurrentServer(CurrentServer);
        }

        /// <summary>
        /// Applies one analysis result to the matching raw record, matched on server, database,
        /// table and index name. The analysed count rises even when no record matches. A fixed
        /// limit of 30 is used here instead of ManualRebuildthreshold: 31 marks the record Reindex
        /// and counts it as fragmented, while 30 marks it Nothing.
        /// </summary>
        public void UpdateAnalyzedIndex(FragmentIndex ind)
        {
            try
            {
                IndexAnalyzedCount++;
                FragmentIndex reind = _rawIndexList.FirstOrDefault(x => x.Server == ind.Server && x.Database == ind.Database && x.TableName == ind.TableName && x.IndexName == ind.IndexName);
                if (reind != null)
                {
                    reind.AvgFragPc = ind.AvgFragPc;
                    reind.AvgFragPcDesc = ind.AvgFragPc.ToString();
                    reind.TaskStatus = "Analyzed";

                    if (ind.AvgFragPc > 30)
                    {
                        IndexFragmentedCount++;
                        reind.Action = "Reindex";
                    }
                    else
                    {
                        reind.Action = "Nothing";
                    }

                    reind.SizeMb = ind.SizeMb;
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("weird");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Copies the size and fragmentation of a finished defrag onto the raw record. The second
        /// TaskStatus write wins, so 1234.6 seconds shows as Defragged (1,235 secs) in an English
        /// culture.
        /// </summary>
        public void UpdateCompleteIndex(FragmentIndex ind)
        {
            try
            {
                FragmentIndex reind = _rawIndexList.FirstOrDefault(x => x.Server == ind.Server && x.Database == ind.Database && x.TableName == ind.TableName && x.IndexName == ind.IndexName);
                if (reind != null)
                {
                    reind.SizeMb = ind.SizeMb;
                    reind.TaskStatus = ind.TaskStatus;
                    reind.AvgFragPc = ind.AvgFragPc;
                    reind.TaskStatus = "Defragged (" + ind.DefragSeconds.ToString("N0") + " secs)";
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Stores new SQL index records in _rawIndexList and makes sure the tree has nodes for
        /// their server, database, table and index. A record already present by server, database,
        /// table and index name is not stored again, but its tree path is still checked. Null
        /// records are skipped.
        /// </summary>
        public void AddDbSchemas(List<FragmentIndex> indexList)
        {

            foreach (FragmentIndex ind in indexList)
            {
                if (ind == null)
                {
                    System.Diagnostics.Debug.WriteLine("ind is null!!");
                    continue;
                }


                FragmentIndex reind = _rawIndexList.FirstOrDefault(x => x.Server == ind.Server && x.Database == ind.Database && x.TableName == ind.TableName && x.IndexName == ind.IndexName);

                if (reind == null)
                {
                    _rawIndexList.Add(ind);
                }


                if (ind?.Server == "" || ind?.Server == null)
                {
                    System.Diagnostics.Debug.WriteLine("ind server is null!!");
                }

                // Postgres servers are excluded here, so a SQL server and a Postgres server with
                // the same name get separate nodes. A node created here keeps the default
                // InstanceType.
                IndexServerVM serverVm = ServersVmsList.FirstOrDefault(x => x.Name == ind.Server && x.InstanceType != InstanceType.Postgres);

                if (serverVm == null)
                {
                    serverVm = new IndexServerVM
                    {
                        Name = ind.Server,
                        IsExpanded = true
                    };
                    ServersVmsList.Add(serverVm);
                }

                // The casts expect every child at each level to be of the node type of that level;
                // a child of any other type makes the cast throw.
                IndexDatabaseVM dbVm = (IndexDatabaseVM)serverVm.Children.FirstOrDefault(x => ((IndexDatabaseVM)x).Server == ind.Server && ((IndexDatabaseVM)x).Name == ind.Database);

                if (dbVm == null)
                {
                    dbVm = new IndexDatabaseVM
                    {
                        Name = ind.Database,
                        Server = ind.Server,
                        IsExpanded = false
                    };
                    serverVm.Children.Add(dbVm);
                }

                TreeViewItemVM tableVm = dbVm.Children.FirstOrDefault(x => ((IndexTableVM)x).Server == ind.Server && ((IndexTableVM)x).Database == ind.Database && ((IndexTableVM)x).Name == ind.TableName);
                if (tableVm == null)
                {
                    tableVm = new IndexTableVM
                    {
                        Name = ind.TableName,
                        Server = ind.Server,
                        Database = ind.Database,
                        IsExpanded = false
                    };
                    dbVm.Children.Add(tableVm);
                }

                TreeViewItemVM indexVm = tableVm.Children.FirstOrDefault(x => ((IndexIndexVM)x).Server == ind.Server && ((IndexIndexVM)x).Database == ind.Database && ((IndexIndexVM)x).Table == ind.TableName && ((IndexIndexVM)x).Name == ind.IndexName && ((IndexIndexVM)x).PartitionNum == ind.PartitionNum);
                // Index nodes are created only for partition 1, so a partitioned index appears
                // once in the tree. Records for other partitions exist only in the raw list.
                if (indexVm == null && ind.PartitionNum == 1)
                {
                    indexVm = new IndexIndexVM
                    {
                        Name = ind.IndexName,
                        Table = ind.TableName,
                        Server = ind.Server,
                        Database = ind.Database,
                        PartitionNum = ind.PartitionNum,
                        IsExpanded = false
                    };
                    tableVm.Children.Add(indexVm);
                }
            }
        }

        /// <summary>
        /// Postgres counterpart of AddDbSchemas. Raw records are unique by server, database and
        /// relname, and the tree stops at database level.
        /// </summary>
        public void AddPgDbSchemas(List<priteZaCommon.Model.Pg.PgIndex> indexList)
        {

            foreach (var ind in indexList)
            {
                if (ind == null)
                {
                    System.Diagnostics.Debug.WriteLine("ind is null!!");
                    continue;
                }


                var reind = _rawPgIndexList.FirstOrDefault(x => x.Server == ind.Server && x.Database == ind.Database && x.relname == ind.relname);

                if (reind == null)
                {
                    _rawPgIndexList.Add(ind);
                }


                if (ind?.Server == "" || ind?.Server == null)
                {
                    System.Diagnostics.Debug.WriteLine("ind server is null!!");
                }

                IndexServerVM serverVm = ServersVmsList.FirstOrDefault(x => x.Name == ind.Server && x.InstanceType == InstanceType.Postgres);

                if (serverVm == null)
                {
                    serverVm = new IndexServerVM
                    {
                        Name = ind.Server,
                        IsExpanded = true,
                        InstanceType = InstanceType.Postgres
                    };
                    ServersVmsList.Add(serverVm);
                }

                IndexDatabaseVM dbVm = (IndexDatabaseVM)serverVm.Children.FirstOrDefault(x => ((IndexDatabaseVM)x).Server == ind.Server && ((IndexDatabaseVM)x).Name == ind.Database);

                if (dbVm == null)
                {
                    dbVm = new IndexDatabaseVM
                    {
                        Name = ind.Database,
                        Server = ind.Server,
                        IsExpanded = false
                    };
                    serverVm.Children.Add(dbVm);
                }
            }
        }

        /// <summary>
        /// Rebuilds the schema tree from App.ServerVmsList in a fixed order: SQL Server, Azure SQL,
        /// MySQL, then Postgres, each sorted by name. Unlicensed servers are skipped, and so is a
        /// name already present for the same instance type. The method contains no await, so all of
        /// it runs on the calling thread before the returned task completes.
        /// </summary>
        public async Task PopulateSchemaTreeData()
        {
            try
            {
                ServersVmsList.Clear();
                // Counts across all four platforms, so only the first server added overall is
                // selected and expanded; every later one is collapsed.
                int serverCount = 0;

                #region sql server

                var sqlServerVms = App.ServerVmsList.Where(x => x is SqlServerVMDt).Cast<SqlServerVMDt>().ToList();

                foreach (SqlServerVMDt sqlServerVm in sqlServerVms.OrderBy(x => x.Name))
                {
                    if (!sqlServerVm.IsLicensed) continue;
                    var serverVm = new IndexServerVM
                    {
                        Name = sqlServerVm.ServerModel.DisplayName,
                        IsExpanded = true,
                        InstanceType = InstanceType.SqlServer,
                        DisplayName = sqlServerVm.ServerModel.DisplayName + " (SQL Server)"
                    };

                    // The node is built before this check, so a duplicate is simply dropped.
                    if (ServersVmsList.Any(x => x.Name == serverVm.Name && x.InstanceType == InstanceType.SqlServer)) continue;

                    ServersVmsList.Add(serverVm);
                    serverCount++;

                    if (serverCount == 1)
                    {
                        serverVm.IsSelected = true;
                        serverVm.IsExpanded = true;
                    }
                    else
                    {
                        serverVm.IsSelected = false;
                        serverVm.IsExpanded = false;
                    }

                    // SQL Server databases sit two levels down, under the summary nodes.
                    foreach (TreeViewItemVM item in sqlServerVm.Children)
                    {
                        if (item is SqlDbSummaryVM)
                        {
                            SqlDbSummaryVM childVm = (SqlDbSummaryVM)item;

                            foreach (TreeViewItemVM childChildVm in childVm.Children)
                            {
                                if (childChildVm is SqlDbVM)
                                {
                                    SqlDbVM dbVm = (SqlDbVM)childChildVm;

                                    var childChildVm2 = new IndexDatabaseVM
                                    {
                                        Name = dbVm.SqlDb.Name,
                                        Server = sqlServerVm.ServerModel.DisplayName,
                                        IsExpanded = false,
                                        InstanceType = InstanceType.SqlServer,
                                    };
                                    serverVm.Children.Add(childChildVm2);
                                }
                            }
                        }
                    }
                }

                #endregion

                #region azure sql

                var azureSqlServerVms = App.ServerVmsList.Where(x => x is DesktopAzureServerVM).Cast<DesktopAzureServerVM>().ToList();
                foreach (DesktopAzureServerVM sqlServerVm in azureSqlServerVms.OrderBy(x => x.Name))
                {
                    if (!sqlServerVm.IsLicensed) continue;
                    var serverVm = new IndexServerVM
                    {
                        Name = sqlServerVm.AzureServer.Name,
                        IsExpanded = true,
                        InstanceType = InstanceType.AzureSqlServer,
                        DisplayName = sqlServerVm.AzureServer.Name + " (Azure SQL)"
                    };

                    if (ServersVmsList.Any(x => x.Name == serverVm.Name && x.InstanceType == InstanceType.AzureSqlServer)) continue;
                    ServersVmsList.Add(serverVm);
                    serverCount++;

                    if (serverCount == 1)
                    {
                        serverVm.IsSelected = true;
                        serverVm.IsExpanded = true;
                    }
                    else
                    {
                        serverVm.IsSelected = false;
                        serverVm.IsExpanded = false;
                    }

                    foreach (TreeViewItemVM item in sqlServerVm.Children)
                    {
                        if (item is DesktopAzureDbVM)
                        {
                            DesktopAzureDbVM dbVm = (DesktopAzureDbVM)item;

                            // Unlicensed Azure databases are left out even when their server is
                            // licensed.
                            if (!dbVm.IsLicensed) continue;

                            var childChildVm = new IndexDatabaseVM
                            {
                                Name = dbVm.Name,
                                Server = sqlServerVm.AzureServer.Name,
                                IsExpanded = false,
                                InstanceType = InstanceType.AzureSqlServer
                            };
                            serverVm.Children.Add(childChildVm);
                        }
                    }
                }
                #endregion

                #region MySql

                var mySqlServerVms = App.ServerVmsList.Where(x => x is MySqlServerVmDt).Cast<MySqlServerVmDt>().ToList();

                foreach (MySqlServerVmDt sqlServerVm in mySqlServerVms.OrderBy(x => x.Name))
                {
                    if (!sqlServerVm.IsLicensed) continue;
                    var serverVm = new IndexServerVM
                    {
                        Name = sqlServerVm.ServerModel.Name,
                        IsExpanded = true,
                        InstanceType = InstanceType.MySql,
                        DisplayName = sqlServerVm.ServerModel.Name + " (MySql)"
                    };

                    if (ServersVmsList.Any(x => x.Name == serverVm.Name && x.InstanceType == InstanceType.MySql)) continue;
                    ServersVmsList.Add(serverVm);
                    serverCount++;

                    if (serverCount == 1)
                    {
                        serverVm.IsSelected = true;
                        serverVm.IsExpanded = true;
                    }
                    else
                    {
                        serverVm.IsSelected = false;
                        serverVm.IsExpanded = false;
                    }

                    // MySQL databases come from the server model's ChildDbs, not from child view
                    // models.
                    var dbs = sqlServerVm.ServerModel.ChildDbs;

                    foreach (var item in dbs)
                    {
                        var dbVm = item;

                        var childChildVm = new IndexDatabaseVM
                        {
                            Name = dbVm.Name,
                            Server = sqlServerVm.ServerModel.Name,
                            IsExpanded = false,
                            InstanceType = InstanceType.MySql
                        };
                        serverVm.Children.Add(childChildVm);
                    }
                }
                #endregion

                #region Postgres

                var pgServerVms = App.ServerVmsList.Where(x => x is PgServerVmDt).Cast<PgServerVmDt>().ToList();

                foreach (PgServerVmDt sqlServerVm in pgServerVms.OrderBy(x => x.Name))
                {
                    if (!sqlServerVm.IsLicensed) continue;
                    var instanceType = InstanceType.Postgres;
                    var serverVm = new IndexServerVM
                    {
                        Name = sqlServerVm.ServerModel.Name,
                        IsExpanded = true,
                        InstanceType = instanceType,
                        DisplayName = string.Format("{0} ({1})", sqlServerVm.ServerModel.Name, instanceType)
                    };

                    if (ServersVmsList.Any(x => x.Name == serverVm.Name && x.InstanceType == instanceType)) continue;
                    ServersVmsList.Add(serverVm);
                    serverCount++;

                    if (serverCount == 1)
                    {
                        serverVm.IsSelected = true;
                        serverVm.IsExpanded = true;
                    }
                    else
                    {
                        serverVm.IsSelected = false;
                        serverVm.IsExpanded = false;
                    }

                    // As with MySQL, Postgres databases come from ChildDbs on the server model.
                    var dbs = sqlServerVm.ServerModel.ChildDbs;

                    foreach (var item in dbs)
                    {
                        var dbVm = item;

                        var childChildVm = new IndexDatabaseVM
                        {
                            Name = dbVm.Name,
                            Server = sqlServerVm.ServerModel.Name,
                            IsExpanded = false,
                            InstanceType = instanceType
                        };
                        serverVm.Children.Add(childChildVm);
                    }
                }
                #endregion

                // A new list holding the same server node objects, so later adds and removals on
                // ServersVmsList do not change it.
                JobServersVmsList = ServersVmsList.ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

        }

        /// <summary>
        /// The status is set to Cancelling before the manager is asked to cancel the job.
        /// </summary>
        public void CancelJob(IndexJob job)
        {
            job.Status = IndexJobStatus.Cancelling;
            App.IndexManager.CancelJob(job);
        }
    }
}
