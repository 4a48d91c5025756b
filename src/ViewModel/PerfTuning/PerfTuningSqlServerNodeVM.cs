/*
 * Builds the performance-tuning view for one SQL Server node. A refresh clears earlier results,
 * then runs five loaders in parallel on the thread pool: slow Query Store queries, health-check
 * warnings, missing indexes, unused-index counts, and recent history (deadlocks and blocking).
 * Each loader fills its own collection, adds rows to the shared TuningSuggestions list and updates
 * its tab header count on the UI thread through the dispatcher. When all five finish, the perf
 * counter summaries held by ServerHistoryVM are checked against fixed thresholds to add further
 * suggestions. History loads are cached by time, and a selected missing index can be expanded into
 * the usage stats of its table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.ViewModel.Sql;

namespace quateRo.ViewModel.PerfTuning
{
    /// <summary>
    /// Tuning node for a whole server, as opposed to a single database; the server-level
    /// collections below are filled by RefreshData and emptied by ClearUi.
    /// </summary>
    public class PerfTuningSqlServerNodeVM : PerfTuningNodeVM
    {
        /// <summary>
        /// Tree view model of the server; its children are searched for the health-check node, and
        /// its database view models are looked up when a missing index is selected.
        /// </summary>
        public SqlServerVMDt SqlServerVm { get; set; }
        /// <summary>
        /// Slow queries kept by RefreshData after the duration threshold and count limit are
        /// applied; every entry here also becomes a priority 2 suggestion.
        /// </summary>
        AsyncObservableCollection<QueryStoreQuery> _queryStoreQueries = new AsyncObservableCollection<QueryStoreQuery>();
        public AsyncObservableCollection<QueryStoreQuery> QueryStoreQueries {
            get => _queryStoreQueries; 
            set => _queryStoreQueries = value; 
        }

        /// <summary>
        /// Holds at most ten missing indexes per refresh, highest estimated impact first.
        /// </summary>
        private AsyncObservableCollection<IndexMissing> _missingIndexes = new AsyncObservableCollection<IndexMissing>();
        public AsyncObservableCollection<IndexMissing> MissingIndexes {
            get => _missingIndexes;
            set => _missingIndexes = value;
        }

        /// <summary>
        /// Emptied on each refresh but not filled by RefreshData here; unused indexes are reported
        /// per database through DbUnusedIndexCountsDic instead.
        /// </summary>
        private AsyncObservableCollection<IndexUnused> _unusedIndexes = new AsyncObservableCollection<IndexUnused>();
        public AsyncObservableCollection<IndexUnused> UnusedIndexes {
            get => _unusedIndexes;
            set => _unusedIndexes = value;
        }

        /// <summary>
        /// Server model passed to the Query Store manager and used by name for history lookups and
        /// for cancelling this server's queries.
        /// </summary>
        SqlServer SqlServer { get; set; }

        /// <summary>
        /// Copies the server model, name and Query Store view model from the tree node, and starts
        /// in the server-level view with fragmentation UI hidden and not busy.
        /// </summary>
        public PerfTuningSqlServerNodeVM(SqlServerVMDt sqlServerVm)
        {
            SqlServerVm = sqlServerVm;
            SqlServer = SqlServerVm?.ServerModel;
            Name = SqlServerVm.Name;
            SchemaObject = sqlServerVm;
            
            QueryStoreVm = SqlServerVm.SqlServerQueryStoreVm;

            // Fresh history holder for this node; GetSqlServerHistory fills it, and RefreshData
            // reads its perf counter summaries after all loaders finish.
            ServerHistoryVM = new ServerHistoryVM();

            ShowFragUI = false;
            ShowServerLevelUI = true;
            IsBusyFrag = false;
        }

        // return cached data if loaded within N minutes
        public async Task<SqlServerHistory> GetSqlServerHistory()
        {
            // Reuses the last result when _lastHistoryLoadTime is later than now shifted by
            // _historyCurrentMinutes. For example, with a value of -5, a load at 10:00 is reused
            // for calls until 10:05.
            try
            {
                if (_lastHistoryLoadTime > DateTime.Now.AddMinutes(_historyCurrentMinutes))
                    return ServerHistoryVM.SqlHistoryData;
                
                // Requests three days of history: the day before yesterday, yesterday and today,
                // each as an eight-digit yyyyMMdd number, so a day is year × 10000 + month × 100 +
                // day.
                var appDateList = new List<int>
                {
                    Int32.Parse(DateTime.Now.AddDays(-2).ToString("yyyyMMdd")),
                    Int32.Parse(DateTime.Now.AddDays(-1).ToString("yyyyMMdd")),
                    Int32.Parse(DateTime.Now.ToString("yyyyMMdd"))
                };

                // The same request goes either to the connected service or to locally stored
                // history. In both cases the result lands in ServerHistoryVM.SqlHistoryData rather
                // than being returned by the call.
                if (App.IsConnectedToPriteZaService)
                    await ServerHistoryVM.GetHistoryFromService(SqlServer.Name, InstanceType.SqlServer, appDateList);
                else
                    await ServerHistoryVM.GetHistoryFromLocal(SqlServer.Name, InstanceType.SqlServer, appDateList);

                // The timestamp is set only after a load completes. After an exception it keeps
                // its old value, so the next call tries again instead of serving the cache.
                _lastHistoryLoadTime = DateTime.Now;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            // Returned even after a failure, so callers get whatever data was loaded earlier,
            // which may be null.
            return ServerHistoryVM.SqlHistoryData;
        }

        /// <summary>
        /// Empties the base collections plus the three server-level lists so a refresh starts from
        /// zero counts.
        /// </summary>
        protected override void ClearUi()
        {
            base.ClearUi();

            QueryStoreQueries.Clear();
            MissingIndexes.Clear();
            UnusedIndexes.Clear();
        }

        /// <summary>
        /// Order matters here: base refresh, cancel outstanding Query Store work, clear old
        /// results, run the five loaders together, then add perf counter suggestions once history
        /// is available.
        /// </summary>
        public override async Task RefreshData()
        {
            await base.RefreshData();

            Debug.WriteLine($"Beginning SQL Server table. Display elapsed: {Utils.SecondsElapsedSinceProgramStart()}. Thread: {Thread.CurrentThread}");
                
            if (SqlServerVm.ServerModel == null)
                _logger.Error("Loading SqlServer perf tuning with a null server");

            // Stops every Query Store query in progress, not only this server's, before new ones
            // are started.
            App.QueryStoreManager.CancelAllQueries();
            _loadCancelTokenSrc = new CancellationTokenSource();

            Stopwatch sw = Stopwatch.StartNew();

            // Cleared before the loaders start, because they append to the same collections and
            // would otherwise mix old and new rows.
            ClearUi();   // clear it so animation looks nicer
            
            // Each loader returns at once if its busy flag is already set, so a second refresh
            // does not run the same load twice. The flag is cleared after the catch, so a failure
            // does not leave it stuck.
            async Task Proc1()
            {
                if (IsBusySlowQueries)
                    return;
                
                _logger.Info("Perf starting SqlServerQS...");
                
                Stopwatch sw = Stopwatch.StartNew();
                IsBusySlowQueries = true;
                try
                {
                    // Asks for top resource queries over the last 24 hours; the list comes back in
                    // the manager's order and is not sorted here.
                    var sqlServerQSdatesList = await App.QueryStoreManager.RefreshServerTopResources(SqlServer,
                        DateTime.Now.AddDays(-1), DateTime.Now, _qsTopResourcesCancelTokenSrc.Token);
                    
                    var list = sqlServerQSdatesList;
                    
                    // Keeps only queries whose total duration exceeds SlowQueryTotalMsThreshold,
                    // then the first SlowQueryTopCount of those in the returned order.
                    list = list.Where(x => x.TotalDuration > SlowQueryTotalMsThreshold).Take(SlowQueryTopCount).ToList();

                    foreach (var query in list)
                        QueryStoreQueries.Add(query);

                    foreach(var item in QueryStoreQueries)
                        TuningSuggestions.Add(new TuningSuggestion { Type = "Query", Priority = 2,
                            SchemaObject = "", Description = item.SqlText, Database = item.DbName});

                    // The loaders run on thread pool threads, so header text and the summary-row
                    // callback are marshalled to the UI thread. Invoke blocks until that update is
                    // done.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        OnAddedSummaryRow();
                        TabHeaderNumberSlowQueries = $"({QueryStoreQueries.Count.ToString()})";
                        TabHeaderNumberSummary = $"({TuningSuggestions.Count.ToString()})";
                    });

                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                IsBusySlowQueries = false;
                
                Debug.WriteLine($"PerfQS complete in {sw.Elapsed.Seconds}");
            }
            // Only children that are SqlServerHealthCheckVM are refreshed. From those, only checks
            // whose Result is exactly "Warning" are kept, minus the name patterns excluded below;
            // Contains matching is case-sensitive.
            async Task Proc2()
            {
                if (IsBusyHealthChecks)
                    return;
                    
                Stopwatch sw = Stopwatch.StartNew();
                    
                _logger.Info("Perf starting SqlServerHC...");
                
                IsBusyHealthChecks = true;
                try
                {
                    foreach (TreeViewItemVM child in SqlServerVm.Children)
                    {
                        if (child is SqlServerHealthCheckVM)
                        {
                            var hcVm = (SqlServerHealthCheckVM) child;

                            await hcVm.RefreshHealthChecks();

                            foreach (HealthCheck item in hcVm.ListRawHealthChecks)
                            {
                                if (item.Result == "Warning" &&
                                    !item.Name.Contains("ExecSql") &&            // don't show execsql healthchecks, not useful
                                    !item.Name.Contains("Log Larger") &&         // don't show Log larger check
                                    !item.Name.Contains("Compatibility") &&
                                    !item.Name.Contains("Unused Indexes") &&     // don't show unused indexes because we will show them below spearately
                                    !item.Name.Contains("Sql Agent"))            // don't show jobs errored...issue when it doesn't have permission to view job history
                                {
                                    HealthChecks.Add(item);
                                    
                                    TuningSuggestions.Add(new TuningSuggestion { Type = "Health Check", Priority = 3, SchemaObject = "", 
                                        Description = item.Description, Database = "N/A"});
                                }
                            }
                        }
                    }
                    
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        OnAddedSummaryRow();
                        TabHeaderGeneralWarnings = $"({HealthChecks.Count.ToString()})";
                        TabHeaderNumberSummary = $"({TuningSuggestions.Count.ToString()})";
                    });
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                IsBusyHealthChecks = false;

                Debug.WriteLine($"Perf Healthchecks complete in {sw.Elapsed.Seconds}");
            }
            // Takes the ten missing indexes with the highest Impact; the header count equals the
            // number added, so it is never above ten.
            async Task Proc3()
            {
                if (IsBusyMissingIndexes)
                    return;
                
                _logger.Info("Perf starting SqlServerMissingIndexes...");
                
                Stopwatch sw = Stopwatch.StartNew();
                    
                IsBusyMissingIndexes = true;
                    
                try {
                    var idxs = await App.IndexManager.GetSqlServerTopMissingIndexes(SqlServerVm.ServerModel);
                
                    int missingIndexCount = 0;
                    foreach (var index in idxs.OrderByDescending(x=>x.Impact).Take(10))
                    {
                        TuningSuggestions.Add(new TuningSuggestion { Type = "Missing Indexes", Priority = 3, SchemaObject = index.FullTable, 
                            Description = $"Estimated impact {index.Impact}", Database = index.Database});
                        MissingIndexes.Add(index);
                        missingIndexCount++;
                    }
                
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        OnAddedSummaryRow();
                        TabHeaderNumberMissingIndexes = $"({missingIndexCount.ToString()})";
                        TabHeaderNumberSummary = $"({TuningSuggestions.Count.ToString()})";
                    });
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                IsBusyMissingIndexes = false;

                Debug.WriteLine($"Perf Missing Indexes complete in {sw.Elapsed.Seconds}");
            }
            // The header shows the sum of unused indexes over the ten databases with the most, not
            // the number of databases. For example, counts of 5 and 3 give "(8)". A null
            // dictionary gives "(0)".
            async Task Proc4()
            {
                if (IsBusyUnusedIndexes)
                    return;
                    
                Stopwatch sw = Stopwatch.StartNew();
                
                _logger.Info("Perf starting SqlServerUnusedIndexes...");
                
                IsBusyUnusedIndexes = true;
                try
                {
                    DbUnusedIndexCountsDic = await App.IndexManager.GetSqlServerUnusedIndexDbCounts(SqlServerVm.ServerModel);

                    int unusedIndexCount = 0;
                    if (DbUnusedIndexCountsDic != null)
                    {
                        foreach (var item in DbUnusedIndexCountsDic.OrderByDescending(x=>x.Value).Take(10))
                        {
                            TuningSuggestions.Add(new TuningSuggestion { Type = "Unused Indexes", Priority = 4, 
                                SchemaObject = "", Description = $"{item.Value} unused indexes", Database = item.Key});
                            unusedIndexCount += item.Value;
                        }
                    }
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        OnAddedSummaryRow();
                        TabHeaderNumberUnusedIndexes = $"({unusedIndexCount.ToString()})";
                        TabHeaderNumberSummary = $"({TuningSuggestions.Count.ToString()})";
                    });
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                IsBusyUnusedIndexes = false;

                Debug.WriteLine($"Perf Unused Indexes complete in {sw.Elapsed.Seconds}");
            }
            // The busy flag is cleared right after the history call returns, before deadlocks and
            // blockers are processed.
            async Task Proc5()
            {
                if (IsBusyHistory)
                    return;
                    
                try
                {
                    _logger.Info("Perf starting SqlServerHistory...");
                    
                    Stopwatch sw = Stopwatch.StartNew();
                    
                    IsBusyHistory = true;
                    
                    var history = await GetSqlServerHistory();
                        
                    IsBusyHistory = false;
                        
                    if (history == null)
                    {
                        _logger.Error(new Exception(), "Server returned null HistoryData for perf tuning");
                    }

                    else
                    {
                        // Newest ten deadlocks by time, each added both to Deadlocks and as a
                        // priority 4 suggestion naming the objects involved.
                        foreach (var item in history.DeadlocksGraphList.OrderByDescending(x=>x.Time).Take(10))
                        {
                            Deadlocks.Add(item);

                            TuningSuggestions.Add(new TuningSuggestion { Type = "Deadlock", Priority = 4,
                                SchemaObject = "", Description = "Deadlocked objects: " + item.ResourceObjects, Database = item.Database});
                        }

                        // One summary per distinct SQL text. Plan and database come from the first
                        // occurrence, and count, CPU, memory, IO and wait time are summed across every
                        // occurrence.
                        Blockers =
                            (from bs in history.BlockingQueriesList
                                    .GroupBy(x => x.Sql)
                                select new BlockerSummary
                                {
                                    Sql = bs.First().Sql,
                                    EstPlan = bs.First().EstimatedPlan,
                                    Database = bs.First().DbName,
                                    Count = bs.Count(),
                                    TotalCpuMs = bs.Sum(c => c.CpuMs),
                                    TotalMemKb = bs.Sum(c => c.MemUsage),
                                    TotalIo = bs.Sum(c => c.PhysicalIo),
                                    TotalWaitMs = bs.Sum(c => c.WaitTime)
                                } into x
                                orderby x.TotalWaitMs descending
                                select x).Take(10).ToList();
                        
                        // Blockers holds at most ten query groups, those with the largest summed
                        // wait time, and each becomes a priority 3 suggestion.
                        foreach (BlockerSummary item in Blockers)
                            TuningSuggestions.Add(new TuningSuggestion { Type = "Blocking Query", Priority = 3,
                                SchemaObject = "", Description = $"Query: {item.Sql}", Database = item.Database});

                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            OnAddedSummaryRow();
                            TabHeaderNumberBlockers = $"({Blockers.Count.ToString()})";
                            TabHeaderNumberDeadlocks = $"({Deadlocks.Count.ToString()})";
                            TabHeaderNumberSummary = $"({TuningSuggestions.Count.ToString()})";
                        });
                    }

                    Debug.WriteLine("Complete perf history get");
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }

            // Task.Run starts all five loaders at once, so the shared collections are written from
            // several threads. Each loader catches exceptions inside its own try block, so WhenAll
            // normally completes without faulting.
            var tasks = new List<Task>
            {
                Task.Run(Proc1), 
                Task.Run(Proc2), 
                Task.Run(Proc3),
                Task.Run(Proc4),
                Task.Run(Proc5)
            };

            await Task.WhenAll(tasks);

            // Thresholds are percentages. CPU counters are flagged when any sample is above the
            // value; the two ratio counters are flagged when any sample is below it.
            var highOtherCpuPc = 75; var highSqlCpuPc = 50;
            var lowBufferRatioPc = 85; var lowCacheRatioPc = 90;

            // Each check adds at most one suggestion, however many samples cross the threshold.
            // For example, SQL CPU samples of 40, 60 and 70 against 50 add a single row.
            // TabHeaderNumberSummary is not updated after these additions.
            if (ServerHistoryVM.PerfCountersSummaryList["Other Processes CPU %"].Any(x => x.Value > highOtherCpuPc))
                TuningSuggestions.Add(new TuningSuggestion
                {
                    Type = "Perf Counter", Priority = 3, SchemaObject = "",
                    Description =  $"Server 'Other Processes CPU No SQL' > {highOtherCpuPc}% at some time, look at performance counters"
                });

            if (ServerHistoryVM.PerfCountersSummaryList["SQL CPU %"].Any(x => x.Value > highSqlCpuPc))
                TuningSuggestions.Add(new TuningSuggestion
                {
                    Type = "Perf Counter", Priority = 3, SchemaObject = "",
                    Description = $"Server 'SQL CPU' > {highSqlCpuPc}% at some time, look at performance counters"
                });

            if (ServerHistoryVM.PerfCountersSummaryList["Page Life Expectancy Ratio"].Any(x => x.Value < lowBufferRatioPc))
                TuningSuggestions.Add(new TuningSuggestion
                {
                    Type = "Perf Counter", Priority = 3, SchemaObject = "",
                    Description = $"Server 'PLE Ratio' < {lowBufferRatioPc}% at some time, look at performance counters"
                });

            if (ServerHistoryVM.PerfCountersSummaryList["Cache Buffer Hit Ratio"].Any(x => x.Value < lowCacheRatioPc))
                TuningSuggestions.Add(new TuningSuggestion
                {
                    Type = "Perf Counter", Priority = 3, SchemaObject = "",
                    Description = $"Server 'Buffer Cache Hit Ratio' < {lowCacheRatioPc}% at some time, look at performance counters"
                });

            _logger.Info($"Complete all perf data get elapsed {sw.Elapsed}");
        }

        /// <summary>
        /// Unlike RefreshData, which cancels all Query Store queries, this cancels only those for
        /// this node's server.
        /// </summary>
        public override void CancelRefresh()
        {
            base.CancelRefresh();
            App.QueryStoreManager.CancelServerQsQueries(SqlServer);
        }

        /// <summary>
        /// Returns null when a lookup is already running, and an empty list when the database view
        /// model is not found or an error occurs. Otherwise it returns the usage stats whose table
        /// and schema both match the index. The finally block clears the busy flag on every path,
        /// including the early return.
        /// </summary>
        public async Task<List<IndexUsageStat>> SelectMissingIndex(IndexMissing index)
        {
            if (IsBusyMissingIndexDetails)
                return null;

            IsBusyMissingIndexDetails = true;
            SelectedMissingIndexName = "Selected: " + index?.Table;

            var returnList = new List<IndexUsageStat>();

            try
            {
                // Finds the database view model under this server by the index's database name. A
                // null index fails here inside the try and is logged, giving an empty list.
                SqlDbVM dbVm = Helper.GetSqlDbVmFromSqlServerVm(SqlServerVm, index.Database);
                if (dbVm == null)
                {
                    _logger.Error("Could not find SqlDbVM for " + index.Database + " in " + SqlServerVm.Name);
                    return returnList;
                }

                var indexesVm = (SqlDbIndexesVM)dbVm.IndexesVM;

                // Loads usage stats only if the database view model has not loaded them already,
                // then filters them locally.
                await indexesVm.LazyRefreshTotalUsage();

                returnList = indexesVm.TotalUsageStats.Where(a => { return a.TableName == index.Table && a.Schema == index.Schema; }).ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                IsBusyMissingIndexDetails = false;
            }

            return returnList;
        }
    }
}
