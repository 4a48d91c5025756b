/*
 * Builds the performance-tuning view for one Postgres server node. RefreshData clears the previous
 * results, then runs four background tasks in parallel: health checks, unused indexes, blocking
 * queries from recent history and slow statements. Each task appends rows to the shared
 * TuningSuggestions list, all at priority 3. Each then updates its tab-header counters through the
 * WPF dispatcher, so they are written on the UI thread. The history task gets its data from
 * GetPgServerHistory, which loads the last three days either from the service or locally,
 * depending on connection state.
 */
using priteZaCommon.DTO.Pg;
using priteZaCommon.Model.Pg.PgServer;
using quateRo.ViewModel.Pg;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel.PerfTuning
{
    /// <summary>
    /// Tuning node bound to a PgServerVmDt, whose health-check children and QueryAnalVmDt supply
    /// what RefreshData reads.
    /// </summary>
    public class PerfTuningPgServerNodeVM : PerfTuningNodeVM
    {
        private PgServerVmDt _PgServerVm { get; set; }
        private PgServer _PgServer { get; set; }

        /// <summary>
        /// Set by the history task from GetPgServerHistory, so it may be null when no history data
        /// is available.
        /// </summary>
        private PgHistory _PgServerHistory { get; set; }
        public List<priteZaCommon.Model.Pg.PgStatActivity> SlowSessions { get; set; } = new List<global::priteZaCommon.Model.Pg.PgStatActivity>();
        /// <summary>
        /// RefreshData only counts its entries, for the summary suggestion and the tab header.
        /// </summary>
        public List<priteZaCommon.Model.Pg.PgIndex> UnusedIndexes = new List<global::priteZaCommon.Model.Pg.PgIndex>();
        /// <summary>
        /// Refilled by the slow-query task with at most eight statements per refresh, those with
        /// the highest total_exec_time.
        /// </summary>
        public List<priteZaCommon.Model.Pg.PgStatStatement> SlowQueries = new List<global::priteZaCommon.Model.Pg.PgStatStatement>();

        /// <summary>
        /// Starts on the server-level view with the fragmentation UI hidden. Each node gets its own
        /// ServerHistoryVM, so history loads do not share state between nodes.
        /// </summary>
        public PerfTuningPgServerNodeVM(PgServerVmDt PgServerVm)
        {
            _PgServerVm = PgServerVm;
            Name = PgServerVm.Name;
            SchemaObject = _PgServerVm;
            ServerHistoryVM = new ServerHistoryVM();
            ShowFragUI = false;
            ShowServerLevelUI = true;
            IsBusyFrag = false;

        }

        /// <summary>
        /// Returns ServerHistoryVM.PgHistoryData even when loading throws, after logging the
        /// exception, so callers get whatever that property holds, possibly null.
        /// _lastHistoryLoadTime is updated only when loading succeeds.
        /// </summary>
        public async Task<PgHistory> GetPgServerHistory()
        {
            try
            {
                Debug.WriteLine("Start Pg tune gethistory 2...");
                // Each day key is the date formatted yyyyMMdd and parsed as an eight-digit int.
                // Keys are built for two days ago, yesterday and today, so three days of history
                // are requested.
                List<int> iSelectedDaysOfHistoryList = new List<int>();
                iSelectedDaysOfHistoryList.Add(int.Parse(DateTime.Now.AddDays(-2).ToString("yyyyMMdd")));
                iSelectedDaysOfHistoryList.Add(int.Parse(DateTime.Now.AddDays(-1).ToString("yyyyMMdd")));
                iSelectedDaysOfHistoryList.Add(int.Parse(DateTime.Now.ToString("yyyyMMdd")));
                // History comes from the service when connected and from local storage otherwise.
                // Both calls identify the server by its name plus a " (Pg)" suffix and the
                // Postgres instance type.
                if (App.IsConnectedToPriteZaService)
                {
                    await ServerHistoryVM.GetHistoryFromService(_PgServerVm.Name + " (Pg)", priteZaCommon.InstanceType.Postgres, iSelectedDaysOfHistoryList, null, null, null);
                }
                else
                {
                    await ServerHistoryVM.GetHistoryFromLocal(_PgServerVm.Name + " (Pg)", priteZaCommon.InstanceType.Postgres, iSelectedDaysOfHistoryList, null, null, null);
                }
                Debug.WriteLine("Complete Pg tune 2.");
                _lastHistoryLoadTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return ServerHistoryVM.PgHistoryData;
        }

        /// <summary>
        /// Empties the per-refresh lists so a new RefreshData starts its counts from zero; the base
        /// clears its own state first.
        /// </summary>
        protected override void ClearUi()
        {
            base.ClearUi();

            PgDeadlocks.Clear();
            SlowSessions.Clear();
            SlowQueries.Clear();
        }

        public override async Task RefreshData()
        {
            // Resets SlowQueryTotalMsThreshold to 100 on every refresh, then clears earlier
            // results before any task adds new ones.
            SlowQueryTotalMsThreshold = 100;
            ClearUi();
            Stopwatch sw1 = Stopwatch.StartNew();

            Debug.WriteLine("Start Pg tune 0...");
            try
            {
                // Four independent tasks run on the thread pool. Each returns at once if its own
                // busy flag is already set, so an overlapping refresh skips work still in progress
                // rather than running it twice.
                _queryTasks = new Task[4];

                _queryTasks[0] = Task.Run(async () =>
                {
                    if (IsBusyHealthChecks)
                        return;

                    Stopwatch sw = Stopwatch.StartNew();
                    _logger.Info("Perf starting PgServerHC...");
                    IsBusyHealthChecks = true;
                    try
                    {
                        foreach (priteZaCommon.Vm.TreeViewItemVM c in _PgServerVm.Children)
                        {
                            if (c is PgServerHealthCheckVmDt)
                            {
                                PgServerHealthCheckVmDt hcVm = (PgServerHealthCheckVmDt)c;
                                await hcVm.RefreshHealthChecks();
                                foreach (priteZaCommon.DTO.Sql.HealthCheck hc in hcVm.ListRawHealthChecks)
                                {
                                    // Only checks whose Result is Warning, High or Medium are
                                    // kept. Each kept check becomes both a HealthChecks row and a
                                    // priority-3 suggestion.
                                    if (hc.Result == "Warning" || hc.Result == "High" || hc.Result == "Medium")
                                    {
                                        HealthChecks.Add(hc);
                                        this.TuningSuggestions.Add(new TuningSuggestion()
                                        {
                                            Type = "Health Check",
                                            Priority = 3,
                                            SchemaObject = "",
                                            Description = hc.Description,
                                            Database = "N/A"
                                        });
                                    }
                                }
                            }
                        }
                        // Dispatcher.Invoke runs synchronously on the UI thread, so the headers
                        // are set there and this task waits until they are.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            this.OnAddedSummaryRow();
                            TabHeaderGeneralWarnings = "(" + HealthChecks.Count.ToString() + ")";
                            TabHeaderNumberSummary = "(" + TuningSuggestions.Count.ToString() + ")";
                        }));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                    // The flag is cleared after the catch, so a failing health check does not stop
                    // the next refresh from running this task.
                    IsBusyHealthChecks = false;
                    Debug.WriteLine($"Perf Healthchecks complete in {sw.Elapsed.Seconds}");
                });
                _queryTasks[1] = Task.Run(async () =>
                {
                    if (IsBusyUnusedIndexes)
                        return;
                    _logger.Info("Perf starting PgServerUnusedIndexes...");
                    Stopwatch sw = Stopwatch.StartNew();
                    IsBusyUnusedIndexes = true;
                    try
                    {
                        // Summarizes whatever UnusedIndexes holds at this point as a single
                        // suggestion; for example, 5 entries give the description "5 unused
                        // indexes".
                        if (UnusedIndexes.Count > 0)
                        {
                            TuningSuggestions.Add(new TuningSuggestion()
                            {
                                Type = "Unused Indexes",
                                Priority = 3,
                                SchemaObject = "",
                                Description = $"{UnusedIndexes.Count} unused indexes",
                                Database = ""
                            });
                        }
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            this.OnAddedSummaryRow();
                            TabHeaderNumberUnusedIndexes = "(" + UnusedIndexes.Count.ToString() + ")";
                            TabHeaderNumberSummary = "(" + TuningSuggestions.Count.ToString() + ")";
                        }));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                    IsBusyUnusedIndexes = false;
                    Debug.WriteLine($"Perf unused Indexes complete in {sw.Elapsed.Seconds}");
                });
                _queryTasks[2] = Task.Run(async () =>
                {
                    if (IsBusyHistory)
                        return;
                    try
                    {
                        Debug.WriteLine("Start Pg tune 1 history...");
                        _logger.Info("Perf starting SqlServerHistory...");
                        Stopwatch sw = Stopwatch.StartNew();
                        // The flag is cleared right after the await. GetPgServerHistory catches
                        // its own exceptions, so the flag is reset even when loading fails.
                        IsBusyHistory = true;
                        _PgServerHistory = await this.GetPgServerHistory();
                        Debug.WriteLine("after GetPgServerHistory()");
                        IsBusyHistory = false;
                        // A null result is logged, and no blocker rows or header updates are
                        // produced.
                        if (_PgServerHistory == null)
                        {
                            _logger.Error(new Exception(), $"Server returned null HistoryData for perf tuning");
                        }
                        else
                        {
                            // Groups blocking rows by query text into one BlockerSummary per
                            // distinct query, with Count set to its number of rows. It then keeps
                            // the first ten ordered by TotalWaitMs; for example, 25 rows over 12
                            // distinct queries give 12 summaries, of which 10 are kept.
                            this.Blockers = _PgServerHistory.BlockingQueriesList
                               .GroupBy(x => x.query)
                               .Select(bs => new BlockerSummary()
                               {
                                   Sql = bs.First().query,
                                   Database = bs.First().datname,
                                   Count = bs.Count(),
                               })
                               .OrderByDescending(x => x.TotalWaitMs)
                               .Take(10)
                               .ToList();
                            Debug.WriteLine($"Found Blockers: {Blockers.Count}");
                            // Each kept blocker becomes its own suggestion, so this task adds at
                            // most ten rows.
                            foreach (BlockerSummary r in Blockers)
                            {
                                this.TuningSuggestions.Add(new TuningSuggestion()
                                {
                                    Type = "Blocking Query",
                                    Priority = 3,
                                    SchemaObject = "",
                                    Description = "Query: " + r.Sql,
                                    Database = r.Database
                                });
                            }

                            Debug.WriteLine($"Found Slow Sessions: {SlowSessions.Count}");
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                OnAddedSummaryRow();
                                TabHeaderNumberBlockers = $"({Blockers.Count.ToString()})";
                                TabHeaderNumberDeadlocks = $"({PgDeadlocks.Count.ToString()})";
                                TabHeaderNumberSummary = $"({TuningSuggestions.Count.ToString()})";
                            }));
                        }

                        Debug.WriteLine("Complete Pg tune history 1.");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                });

                _queryTasks[3] = Task.Run(async () =>
                {
                    if (IsBusySlowQueries)
                        return;
                    IsBusySlowQueries = true;
                    try
                    {
                        Debug.WriteLine("Start Pg tune 1 history...");
                        _logger.Info("Perf starting SqlServerHistory...");
                        Stopwatch sw = Stopwatch.StartNew();
                        await _PgServerVm.QueryAnalVmDt.RefreshAnalysis();
                        // Sorts the whole analysis list by total_exec_time descending and takes at
                        // most eight. Take is lazy over the materialized list, so each later
                        // Count() re-enumerates those same eight or fewer items.
                        var stmts = _PgServerVm.QueryAnalVmDt.StatementAnalysisList.OrderByDescending(x => x.total_exec_time).ToList().Take(8);
                        SlowQueries.AddRange(stmts);
                        // A summary suggestion is added only when at least one statement was
                        // found.
                        if (stmts.Count() > 0)
                        {
                            TuningSuggestions.Add(new TuningSuggestion()
                            {
                                Type = "Slow Queries",
                                Priority = 3,
                                SchemaObject = "",
                                Description = $"{stmts.Count()} slow queries",
                                Database = ""
                            });
                        }
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            this.OnAddedSummaryRow();
                            TabHeaderNumberSummary = "(" + TuningSuggestions.Count.ToString() + ")";
                            TabHeaderNumberSlowQueries = "(" + SlowQueries.Count.ToString() + ")";
                        }));

                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                    // Cleared after the catch, so a failed analysis does not block later
                    // refreshes.
                    IsBusySlowQueries = false;
                });
                try
                {
                    // Waits for all four tasks. Each task catches its own exceptions, so this
                    // normally completes once every task has finished.
                    await Task.WhenAll(_queryTasks);
                    Debug.WriteLine("Complete waiting for all perf tuning tasks");
                }
                catch (AggregateException ex)
                {
                    throw ex.Flatten();
                }

                // Runs only after all tasks are done, so this header and the final summary update
                // see the complete results.
                TabHeaderNumberResourcePressure = "(" + ResourcePressuresDic.Count.ToString() + ")";
                OnAddedSummaryRow();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            Debug.WriteLine("Complete Pg tune 0...");
            // IsBusyRefreshing is cleared whether or not an exception was logged above.
            IsBusyRefreshing = false;
            _logger.Info($"Complete PerfTuningServerNodeVM.RefreshData in {sw1.Elapsed.Seconds} seconds");
        }

        /// <summary>
        /// Adds nothing to the base cancellation.
        /// </summary>
        public override void CancelRefresh()
        {
            base.CancelRefresh();
        }
    }
}
