/*
 * Per-database SQL Server perf tuning node. It collects index fragmentation, index usage, Query
 * Store slow queries, health check warnings, missing and unused indexes, deadlocks and blocking
 * queries, and turns findings into TuningSuggestion rows and tab header counts. Each collector
 * guards itself with its own IsBusy flag, returns at once if that flag is already set, and clears
 * it when done. RefreshFrag and ProcessIndexes share IsBusyFrag, and CancelFrag stops a
 * ProcessIndexes loop through _requestStopDefrag. Most collectors push their summary row and
 * header text onto the UI thread through the application dispatcher. Database, server and index
 * data come from the SqlDbVM given to the constructor, and blocking history comes from the parent
 * server node.
 */
using priteZaCommon;
using priteZaCommon.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel.MariaDb;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Sql;

namespace quateRo.ViewModel.PerfTuning
{
    public class PerfTuningSqlDBNodeVM : PerfTuningNodeVM
    {
        public SqlDbVM SqlDbVM;
        public SqlDb SqlDb;
        public string Server;
        SqlServer SqlServer;
        public SqlDbIndexesVM SqlDbIndexesVM;

        /// <summary>
        /// Job id passed to every AnalSqlServerIndex call in RefreshFrag; a new GUID is made for
        /// each refresh run.
        /// </summary>
        protected string _currentFragJobId;
        /// <summary>
        /// Created for each ProcessIndexes run; its Id reaches the analysis calls through
        /// IndexJobState.
        /// </summary>
        private IndexJob _currentDefragJob;
        /// <summary>
        /// Set by CancelFrag and cleared at the start of ProcessIndexes; the loop there checks it
        /// before each index and after each defrag or analysis call.
        /// </summary>
        private bool _requestStopDefrag;

        /// <summary>
        /// These three lists are filled by QS, MissingIndexes2 and UnusedIndexes2, and ClearUi
        /// empties all of them.
        /// </summary>
        public AsyncObservableCollection<QueryStoreQuery> QueryStoreQueries { get; set; } = new AsyncObservableCollection<QueryStoreQuery>();
        public AsyncObservableCollection<IndexMissing> MissingIndexes { get; set; } = new AsyncObservableCollection<IndexMissing>();
        public AsyncObservableCollection<IndexUnused> UnusedIndexes { get; set; } = new AsyncObservableCollection<IndexUnused>();

        private PerfTuningSqlServerNodeVM
            _parentServerNodeVm;
        /// <summary>
        /// Taken from the parent node; it stays null when the constructor gets a null parent.
        /// </summary>
        private ServerHistoryVM SqlServerHistoryVM { get; set; }

        /// <summary>
        /// Copies the names and the server and database models out of the view model, then calls
        /// the three Add...IfRequired methods before it reads SqlDbQueryStoreVM into QueryStoreVm.
        /// </summary>
        public PerfTuningSqlDBNodeVM(SqlDbVM sqlDbVM, PerfTuningSqlServerNodeVM parentServerNode)
        {
            SqlDbVM = sqlDbVM;
            Name = sqlDbVM.DbName;
            Server = sqlDbVM.Name;
            SqlDb = SqlDbVM.SqlDb;
            SqlServer = SqlDb.ParentSqlServer;
            SqlDbIndexesVM = SqlDbVM.SqlDbIndexesVM;
            SchemaObject = sqlDbVM;

            _parentServerNodeVm = parentServerNode;
            // The null-conditional lets the node be built without a parent instead of throwing.
            SqlServerHistoryVM =
                _parentServerNodeVm?.ServerHistoryVM;

            SqlDbVM.AddHealthcheckVmIfRequired();
            SqlDbVM.AddSqlDbIndexesVMIfRequired();
            SqlDbVM.AddSqlDbQueryStoreVMIfRequired();

            QueryStoreVm = SqlDbVM.SqlDbQueryStoreVM;

            // Database nodes show the fragmentation UI and hide the server-level UI.
            ShowFragUI = true;
            ShowServerLevelUI = false;
        }

        /// <summary>
        /// Extends the base clearing with the three database-level lists.
        /// </summary>
        protected override void ClearUi()
        {
            base.ClearUi();
            QueryStoreQueries.Clear();
            MissingIndexes.Clear();
            UnusedIndexes.Clear();
        }

        /// <summary>
        /// After the base cancellation, also cancels the queries of the shared App.IndexManager.
        /// </summary>
        public override void CancelRefresh()
        {
            base.CancelRefresh();
            App.IndexManager.CancelQueries();
        }

        /// <summary>
        /// Stops a running defrag before its next index and clears the busy flag at once, so a new
        /// RefreshFrag or ProcessIndexes can start without waiting for cancelled queries to return.
        /// </summary>
        public override void CancelFrag()
        {
            // Only the ProcessIndexes loop reads this flag; RefreshFrag does not, so there only
            // the query cancellation applies.
            _requestStopDefrag = true;
            IsBusyFrag = false;
            App.IndexManager.CancelQueries();
        }

        /// <summary>
        /// Lists the index partitions, re-analyses each one in parallel, then keeps the most
        /// fragmented ones in TopFragmentedIndexes; index usage totals load on a separate task at
        /// the same time.
        /// </summary>
        public override async Task RefreshFrag()
        {
            // Because ProcessIndexes uses the same flag, a call made while either method is
            // running returns at once.
            if (IsBusyFrag) return;

            IsBusyFrag = true;

            // Not awaited, so usage stats load alongside the fragmentation work, and RefreshFrag
            // can finish before IndexUsageStats is set.
            var tskGetIndexUsage = Task.Run(() => GetIndexUsage());


            //This func is too inflexible. separating out thresholds
            var thresholdAvgFragPc = 10;
            var thresholdSizeMb = 10;
            var topIndexCount = 10;

            // These overwrite the values above, so the filter keeps indexes with at least 1%
            // fragmentation and at least 1 MB in size, up to 30 of them.
            thresholdAvgFragPc = 1;
            thresholdSizeMb = 1;
            topIndexCount = 30;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // A new id is made for each run and passed to every analysis call below.
            _currentFragJobId = Guid.NewGuid().ToString();

            try
            {
                //Create Index objects from a list of index names
                var rows = await App.IndexManager.GetSqlServerIndexPartitionsListAsync(SqlServer.Name, SqlDb.Name,
                     SqlDbVM.SqlDbIndexesVM.Indexes, InstanceType.SqlServer);
                // Cleared only after the partition list arrives, so the previous list stays on
                // screen during the fetch.
                FragmentedIndexes.Clear();

                foreach (var i in rows)
                {
                    i.Database = SqlDb.Name;
                    i.Server = SqlServer.Name;
                    FragmentedIndexes.Add(i);
                }

                //Update the frag stats & post frag anal in parallel
                await Task.Run(() =>
                {
                    // Runs inside Task.Run so the blocking .Result calls below happen on pool
                    // threads, not on the caller; at most six indexes are analysed at once.
                    Parallel.ForEach(FragmentedIndexes,
                        new ParallelOptions { MaxDegreeOfParallelism = 6 },
                        (i, state) =>
                        {
                            var data = App.IndexManager.AnalSqlServerIndex(i, _currentFragJobId).Result;

                            // On a null result the index keeps its earlier values, and it can
                            // still pass the top filter with them.
                            if (data != null)
                            {
                                var newAvgFrag = data.AvgFragPc;

                                i.AvgFragPc = data.AvgFragPc;
                                i.AvgFragPcDecimal = data.AvgFragPcDecimal;
                                i.SizeMb = data.SizeMb;
                                i.TaskStatus = "Analyzed";
                                // While analysis runs this shows the full count; the top count
                                // replaces it after the loop.
                                TabHeaderNumberFragmentedIndexes = string.Format("({0})", FragmentedIndexes.Count);
                            }
                            else
                            {
                                Debug.WriteLine("No frag returned for index");
                            }
                        });
                });

                // Example: indexes at 45% and 200 MB, 0% and 500 MB, and 80% and 0 MB; only the
                // first passes both thresholds, and the survivors are ordered by fragmentation,
                // highest first.
                TopFragmentedIndexes = FragmentedIndexes
                .Where( x => x.AvgFragPc >= thresholdAvgFragPc && x.SizeMb >= thresholdSizeMb)
                .OrderByDescending(x => x.AvgFragPc)
                .Take(topIndexCount)
                .ToList();

                TabHeaderNumberFragmentedIndexes = string.Format("({0})", TopFragmentedIndexes.Count);

                OnAddedSummaryRow();
            }
            catch (Exception ex)
            {
                // Errors are only logged; the busy flag is still cleared below.
                _logger.Error(ex);
            }

            IsBusyFrag = false;

            Debug.WriteLine($"Perf Frag complete in {sw.Elapsed.Seconds}");
        }

        /// <summary>
        /// Loads total usage stats for this database's indexes into IndexUsageStats; on failure the
        /// error is logged and the property is left as it was.
        /// </summary>
        private async Task GetIndexUsage()
        {
            var sw = Stopwatch.StartNew();

            try
            {
                IndexUsageStats = await App.IndexManager.GetSqlServerIndexTotalUsageAsync(SqlServer.Name, SqlDb.Name,
                    SqlDbVM.SqlDbIndexesVM.Indexes, InstanceType.SqlServer);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            Debug.WriteLine($"Perf GetIndexUnusedAsync complete in {sw.Elapsed.Seconds}");
        }

        /// <summary>
        ///     Performs the defrag or analyze task, updating relevant properties
        /// </summary>
        public override async Task ProcessIndexes(List<FragmentIndex> indexList, DefragActionType defragType, bool postDefragAnal = true)
        {
            // Shares IsBusyFrag with RefreshFrag, so it returns at once if either method is
            // running.
            if (IsBusyFrag) return;

            IsBusyFrag = true;

            try
            {
                Debug.WriteLine("DefragManualSelectedIndexesAsync");
                App.AddFeatureUse("ProcessIndexes");

                IndexAnalysisProgressHeader = $"{defragType}ing indexes...";

                // Reset here so that a CancelFrag from an earlier run does not stop this run at
                // its first index.
                _requestStopDefrag = false;

                // The loop works on a copy, so changes to the caller's list during the awaits
                // below do not disturb the enumeration.
                var indexesToFragment = new List<FragmentIndex>(); //store Ui items in a different list
                indexesToFragment.AddRange(indexList);

                _currentDefragJob = new IndexJob
                {
                    Id = Guid.NewGuid().ToString(),
                    DefragType = defragType
                };

                // Wraps the job only to carry its Id into the analysis calls.
                var state = new IndexJobState(_currentDefragJob);

                var completeCount = 0;
                foreach (var i in indexesToFragment)
                {
                    // Checked before each index, so a cancel lets the current index finish and
                    // skips the rest.
                    if (_requestStopDefrag)
                        break;

                    if (defragType != DefragActionType.Analyze)
                    {
                        Debug.WriteLine($@"defragging {i.IndexName} from {i.AvgFragPc}%");

                        i.TaskStatus = "defragging...";
                        IndexAnalysisProgressMessage = i.IndexName + "...";

                        // Indexes are defragmented one at a time, each awaited before the next
                        // starts.
                        var defrag = await App.IndexManager.DefragmentSqlServerIndex(i, defragType);
                        completeCount++;

                        // Marks the index Cancelled when CancelFrag ran during the call.
                        if (_requestStopDefrag)
                            i.TaskStatus = "Cancelled";

                        // A null defrag result ends the whole run, and later indexes are left
                        // untouched.
                        if (defrag == null)
                            break;

                        i.TaskStatus = "Defragged";
                    }

                    // Analyze always runs this block; other actions run it only when
                    // postDefragAnal is true, which is the default.
                    if (defragType == DefragActionType.Analyze || postDefragAnal)
                    {
                        i.TaskStatus = "Analyzing Fragmentation...";

                        // Keeps the value from before analysis for the debug line; int.Parse
                        // throws if that value's text is not an integer, and the catch below then
                        // ends the run.
                        var originalPc = int.Parse(i.AvgFragPc.ToString());

                        var anal = await App.IndexManager.AnalSqlServerIndex(i, state.Job.Id);

                        if (_requestStopDefrag)
                            i.TaskStatus = "Cancelled";

                        // A null analysis result also ends the whole run.
                        if (anal == null)
                            break;

                        // The new value is stored both as the post-defrag figure and as the
                        // current fragmentation.
                        i.PostDefragFragPc = anal.AvgFragPc;
                        i.PostDefragFragPcDesc = anal.AvgFragPc.ToString();
                        i.AvgFragPc = anal.AvgFragPc;

                        Debug.WriteLine($"analyzed {i.IndexName} from {originalPc}% to {i.PostDefragFragPc}%");
                    }

                    // For a non-Analyze action with post analysis, the status goes
                    // "defragging...", "Defragged", "Analyzing Fragmentation..." and ends at
                    // "Defragged".
                    i.TaskStatus = defragType == DefragActionType.Analyze ? "Analyzed" : "Defragged";
                }//foreach
            }//try
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Reached after a break or a caught exception as well, so a stopped or failed run
            // still clears the flag.
            IsBusyFrag = false;
        }

        /************ QS *****************/
        private async Task QS()
        {
            // Each collector returns at once while its own busy flag is set.
            if (IsBusySlowQueries) return;

            _logger.Info("Perf starting SqlDbQS...");

            var sw = Stopwatch.StartNew();
            IsBusySlowQueries = true;

            try
            {
                // Asks Query Store for the top resource consumers over the three days up to now.
                var results = await App.QueryStoreManager.RefreshTopResources(SqlServer.Name, SqlDb.Name,
                    SqlDb.QueryStore, DateTime.Now.AddDays(-3), DateTime.Now);

                // The early return skips the reset at the end, so the flag is cleared here before
                // returning.
                if (results == null)
                {
                    _logger.Error(new Exception(), "QueryStoreManager returned null for slow queries");
                    IsBusySlowQueries = false;
                    return;
                }

                // Example: with a threshold of 1000 and a top count of 2, total durations 5000,
                // 800, 3000 and 1200 leave 5000 and 3000, in that order.
                results = results.Where(x => x.TotalDuration > SlowQueryTotalMsThreshold)
                    .OrderByDescending(a => a.TotalDuration)
                    .Take(SlowQueryTopCount)
                    .ToList();

                foreach (var q in results)
                {
                    QueryStoreQueries.Add(q);
                }//foreach

                // Walks the whole of QueryStoreQueries, which QS itself never clears, so every
                // entry in it, not only this run's results, becomes a priority 2 suggestion.
                foreach (var q in QueryStoreQueries)
                {
                    TuningSuggestions.Add(new TuningSuggestion
                    {
                        Type = "Query",
                        Priority = 2,
                        SchemaObject = "",
                        Description = q.SqlText,
                        Database = q.DbName,
                    });
                }

                // Invoke blocks until the summary row and header counts have been updated on the
                // UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    OnAddedSummaryRow();

                    TabHeaderNumberSlowQueries = "(" + QueryStoreQueries.Count.ToString() + ")";
                    TabHeaderNumberSummary = "(" + TuningSuggestions.Count.ToString() + ")";
                }));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            IsBusySlowQueries = false;
            Debug.WriteLine($"PerfQS complete in {sw.Elapsed.Seconds}");
        }

        /************ Healthcheck ******************/
        private async Task RunHealthChecks()
        {
            // Returns at once if a health check run is already in progress.
            if (IsBusyHealthChecks) return;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            _logger.Info("Perf starting SqlDbHC...");
            IsBusyHealthChecks = true;

            try
            {
                //Execute on UI thread as SqlDbHealthCheckVM is a UI element
                await Application.Current.Dispatcher.InvokeAsync(new Func<Task>(async () =>
                {
                    var hcVm = SqlDbVM.SqlDbHealthCheckVM;
                    
                    // Refreshes every check in the database health check VM before its results are
                    // read.
                    await hcVm.RefreshHealthChecks(DbHealthcheckMode.All);
                    
                    var sqlDbHealthCheckResults = hcVm.Healthchecks.ListDbHealthChecks;

                    foreach (var r in sqlDbHealthCheckResults)
                    {
                        //Skip 'ExecSql' checks as they are user queries
                        //Skip 'Log Larger' checks as they are results of data orch processes

                        if (r.Result == "Warning" && !r.Name.Contains("ExecSql") && !r.Name.Contains("Log Larger") &&
                            !r.Name.Contains("Compatability") && !r.Name.Contains("Unused Indexes") &&
                            !r.Name.Contains("Sql Agent"))
                        {
                            // Kept only when Result equals "Warning" exactly and the name contains
                            // none of the five excluded phrases, matched case-sensitively.
                            HealthChecks.Add(r);
                            
                            TuningSuggestions.Add(new TuningSuggestion
                            {
                                Type = "Health Check",
                                Priority = 3,
                                SchemaObject = "",
                                Description = r.Description,
                                Database = SqlDb.Name,
                            });
                        }
                    }

                    OnAddedSummaryRow();

                    // Both headers are set inside the dispatcher call, since the collections above
                    // were changed there too.
                    TabHeaderGeneralWarnings = "(" + HealthChecks.Count.ToString() + ")";
                    TabHeaderNumberSummary = "(" + TuningSuggestions.Count.ToString() + ")";
                })).Task.Unwrap();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            IsBusyHealthChecks = false;

            Debug.WriteLine($"Perf Healthchecks complete in {sw.Elapsed.Seconds}");
        }

        /******************* Missing Indexes *******************/
        private async Task MissingIndexes2()
        {
            if (IsBusyMissingIndexes) return;

            _logger.Info("Perf starting SqlDbMissingIndexes...");

            var sw = System.Diagnostics.Stopwatch.StartNew();

            IsBusyMissingIndexes = true;

            try
            {
                var resultList = await App.IndexManager.GetSqlServerIndexMissingAsync(SqlServer.Name, SqlDb.Name,
                   SqlDbIndexesVM.Indexes, InstanceType.SqlServer);

                // Only this list is cleared; TuningSuggestions keeps whatever earlier collectors
                // added.
                MissingIndexes.Clear();

                foreach (var result in resultList)
                {
                    MissingIndexes.Add(result);

                    TuningSuggestions.Add(new TuningSuggestion
                    {
                        Type = "Missing Index",
                        Priority = 2,
                        SchemaObject = "",
                        Description = "T-SQL: " + result.CreateStatement,
                        Database = SqlDb.Name,
                    });
                }

                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    OnAddedSummaryRow();

                    TabHeaderNumberMissingIndexes = "(" + MissingIndexes.Count.ToString() + ")";
                    TabHeaderNumberSummary = "(" + TuningSuggestions.Count.ToString() + ")";
                }));


            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            IsBusyMissingIndexes = false;

            Debug.WriteLine($"Perf Missing Indexes complete in {sw.Elapsed.Seconds}");
        }

        /// <summary>
        /// Keeps only indexes with zero user scans, seeks and lookups; an index with 0 seeks but 3
        /// lookups is dropped. Each index kept becomes a suggestion that holds its drop statement.
        /// </summary>
        private async Task UnusedIndexes2()
        {
            if (IsBusyUnusedIndexes) return;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            _logger.Info("Perf starting SqlDbUnusedIndexes...");

            IsBusyUnusedIndexes = true;

            try
            {
                //for all indexes
                var resultList = await App.IndexManager.GetSqlServerIndexUnusedAsync(SqlServer.Name, SqlDb.Name,
                    SqlDbIndexesVM.Indexes, InstanceType.SqlServer);

                //for rule unused indexes
                resultList = resultList.Where(x => x.UserScans == 0 && x.UserSeeks == 0 && x.UserLookups == 0)
                    .ToList();

                // Cleared after the fetch, so the old list stays visible while the query runs.
                UnusedIndexes.Clear();

                foreach (var result in resultList)
                {
                    UnusedIndexes.Add(result);
                    // Priority 5 is the largest number used in this class; the other suggestions
                    // use 2 to 4.
                    TuningSuggestions.Add(new TuningSuggestion
                    {
                        Type = "Unused Index",
                        Priority = 5,
                        SchemaObject = "",
                        Description = "Index: " + result.Schema + "." + result.Index + ", T-SQL: " + result.DropStatement,
                        Database = SqlDb.Name,
                    });
                }

                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    OnAddedSummaryRow();

                    TabHeaderNumberUnusedIndexes = "(" + UnusedIndexes.Count.ToString() + ")";
                    TabHeaderNumberSummary = "(" + TuningSuggestions.Count.ToString() + ")";
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            IsBusyUnusedIndexes = false;

            Debug.WriteLine($"Perf Unused Indexes complete in {sw.Elapsed.Seconds}");
        }

        /****************** Blockers *******************/
        private async Task History()
        {
            if (IsBusyHistory) return;

            _logger.Info("Perf starting SqlDbHistory...");

            var sw = Stopwatch.StartNew();

            IsBusyHistory = true;

            // Calls the parent node directly, so it needs the non-null parent given to the
            // constructor.
            var historyData = await _parentServerNodeVm.GetSqlServerHistory();

            // Cleared as soon as the data arrives, so the filtering below runs with the flag
            // already off.
            IsBusyHistory = false;

            if (historyData == null)
            {
                _logger.Error(new Exception(), "Server returned null HistoryData for perf tuning");
                return;
            }

            #region Deadlocks

            // Matches the database name exactly and takes the newest entries first.
            foreach (var blocker in historyData.DeadlocksGraphList.Where(x => x.Database == SqlDb.Name).OrderByDescending(x => x.Time).Take(10))
            {
                Deadlocks.Add(blocker);

                TuningSuggestions.Add(new TuningSuggestion
                {
                    Type = "Deadlock",
                    Priority = 4,
                    SchemaObject = "",
                    Description = "Deadlocked objects: " + blocker.ResourceObjects,
                    Database = blocker.Database,
                });
            }
            #endregion
            #region Multi Blockers

            // Groups blocking rows by SQL text and sums their costs; for example, three rows of
            // one statement that waited 100, 200 and 300 ms become one summary with Count 3 and
            // TotalWaitMs 600.
            Blockers = historyData.BlockingQueriesList.Where(x => x.DbName == SqlDb.Name)
                    .GroupBy(x => x.Sql)
                    .Select(bs => new BlockerSummary
                    {
                        Sql = bs.First().Sql,
                        EstPlan = bs.First().EstimatedPlan,
                        Database = bs.First().DbName,
                        Count = bs.Count(),
                        TotalCpuMs = bs.Sum(c => c.CpuMs),
                        TotalMemKb = bs.Sum(c => c.MemUsage),
                        TotalIo = bs.Sum(c => c.PhysicalIo),
                        TotalWaitMs = bs.Sum(c => c.WaitTime)
                    })
                .OrderByDescending(x => x.TotalWaitMs)
                .Take(10)
                .ToList();

            foreach (var blocker in Blockers)
            {
                TuningSuggestions.Add(new TuningSuggestion
                {
                    Type = "Blocking Query",
                    Priority = 3,
                    SchemaObject = "",
                    Description = "Query: " + blocker.Sql,
                    Database = blocker.Database,
                });
            }
            #endregion

            // The summary row and all three header counts are updated on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                OnAddedSummaryRow();

                TabHeaderNumberBlockers = "(" + Blockers.Count.ToString() + ")";
                TabHeaderNumberDeadlocks = "(" + Deadlocks.Count.ToString() + ")";
                TabHeaderNumberSummary = "(" + TuningSuggestions.Count.ToString() + ")";
            }));
        }
    }
}
