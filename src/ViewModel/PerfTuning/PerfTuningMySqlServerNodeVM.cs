/*
 * Builds the performance-tuning node for a MySQL-family server. RefreshData empties the result
 * lists, then awaits four steps in a fixed order: health checks, unused indexes, history
 * (deadlocks and blockers) and slow queries. Each step adds rows to the shared TuningSuggestions
 * list and updates its tab header counts on the UI dispatcher. Each step also has its own busy
 * flag, so a step that is already running is skipped rather than run twice. History and unused
 * indexes come from the remote service when App.IsConnectedToPriteZaService is set, and from local
 * sources otherwise.
 */
using priteZaCommon;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Sql;
using quateRo.ViewModel.MySql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel.PerfTuning
{
    public class PerfTuningMySqlServerNodeVM : PerfTuningNodeVM
    {
        private MySqlServerVmDt _mySqlServerVm { get; set; }
        private priteZaCommon.Model.MySql.MySqlServer.MySqlServer _mySqlServer { get; set; }
        /// <summary>
        /// Holds the most recent history returned by GetMySqlServerHistory; RefreshHistory reads
        /// deadlocks and blocking queries from it.
        /// </summary>
        private MySqlHistory _mySqlServerHistory { get; set; }
        public List<priteZaCommon.Model.MySql.MySqlSession> SlowSessions { get; set; } = new List<priteZaCommon.Model.MySql.MySqlSession>();
        /// <summary>
        /// RefreshUnusedIndexesFromService replaces this list outright instead of appending to it,
        /// so ClearUi does not need to empty it.
        /// </summary>
        public List<priteZaCommon.Model.MySql.Dapper.MySqlIndex> UnusedIndexes = new List<priteZaCommon.Model.MySql.Dapper.MySqlIndex>();
        public List<priteZaCommon.Model.MySql.Dapper.MySqlStatementAnalysis> SlowQueries = new List<priteZaCommon.Model.MySql.Dapper.MySqlStatementAnalysis>();

        public PerfTuningMySqlServerNodeVM(MySqlServerVmDt mySqlServerVm) : base()
        {
            _mySqlServerVm = mySqlServerVm;
            Name = mySqlServerVm.Name;

            SchemaObject = _mySqlServerVm;
            // GetMySqlServerHistory loads into this instance and returns its MySqlHistoryData, so
            // it must exist before any refresh runs.
            ServerHistoryVM = new ServerHistoryVM();

            ShowFragUI = false;
            ShowServerLevelUI = true;
            IsBusyFrag = false;
        }

        public async Task<MySqlHistory> GetMySqlServerHistory()
        {
            try
            {
                Debug.WriteLine($"Start mysql tune gethistory 2...");
                // Three day keys in ascending order: two days ago, yesterday and today, taken from
                // local time. Each is formatted as yyyyMMdd and parsed into an eight-digit int.
                List<int> listDates = new List<int> { int.Parse(DateTime.Now.AddDays(-2).ToString("yyyyMMdd")), 
                        int.Parse(DateTime.Now.AddDays(-1).ToString("yyyyMMdd")), 
                        int.Parse(DateTime.Now.ToString("yyyyMMdd")) };
                // Both sources are queried with the same key: the server's logged name and type
                // (MySql or MariaDb).
                if (App.IsConnectedToPriteZaService)
                {
                    await ServerHistoryVM.GetHistoryFromService(_mySqlServerVm.UniqueLoggingName, _mySqlServerVm.InstanceType, listDates);
                }
                else
                {
                    await ServerHistoryVM.GetHistoryFromLocal(_mySqlServerVm.UniqueLoggingName, _mySqlServerVm.InstanceType, listDates);
                }
                Debug.WriteLine($"Complete mysql tune 2.");
                // This is set only when the load finishes without throwing, because it sits after
                // the awaits inside the try.
                _lastHistoryLoadTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // This return also runs after a logged failure, handing back whatever MySqlHistoryData
            // already holds; RefreshHistory checks the result for null.
            return ServerHistoryVM.MySqlHistoryData;
        }

        protected override void ClearUi()
        {
            // The base class clears the shared collections first; the MySQL-only deadlock,
            // slow-session and slow-query lists are then emptied so the next refresh does not
            // duplicate them.
            base.ClearUi();
            MySqlDeadlocks.Clear();
            SlowSessions.Clear();
            SlowQueries.Clear();
        }

        public override void CancelRefresh()
        {
            base.CancelRefresh();
        }

        public override async Task RefreshData()
        {
            // Each step catches its own errors and appends to the lists ClearUi has emptied.
            ClearUi();
            await RefreshHealthChecksFromService();
            await RefreshUnusedIndexesFromService();
            await RefreshHistory();
            await RefreshSlowQueries();
            // The summary rows appear in the order the steps above run. The overall refreshing
            // flag drops only after all four steps have been awaited.
            IsBusyRefreshing = false;
        }

        private async Task RefreshHealthChecksFromService()
        {
            if (IsBusyHealthChecks)
            {
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            _logger.Info("Perf starting MySqlServerHC...");

            IsBusyHealthChecks = true;
            try
            {
                // Only children of type MySqlServerHealthCheckVmDt are used, and each one is
                // refreshed before its raw results are read.
                foreach (var testVm in _mySqlServerVm.Children)
                {
                    if (testVm is MySqlServerHealthCheckVmDt)
                    {
                        MySqlServerHealthCheckVmDt hcVm = (MySqlServerHealthCheckVmDt)testVm;
                        await hcVm.RefreshHealthChecks();

                        foreach (var healthCheck in hcVm.ListRawHealthChecks)
                        {

                            // Only Warning, High and Medium results become rows; any other Result
                            // value, including null, is dropped. Each kept result becomes a
                            // priority-3 summary row with Database set to "N/A".
                            if (healthCheck.Result == "Warning" || healthCheck.Result == "High" || healthCheck.Result == "Medium")
                            {
                                HealthChecks.Add(healthCheck);
                                TuningSuggestions.Add(new TuningSuggestion() { Type = "Health Check", Priority = 3, SchemaObject = "", Description = healthCheck.Description, Database = "N/A" });
                            }
                        }
                    }
                }

                // Dispatcher.Invoke runs the header updates on the UI thread and blocks until they
                // finish. Counts are shown in parentheses, so four warnings give "(4)".
                System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    OnAddedSummaryRow();
                    TabHeaderGeneralWarnings = "(" + HealthChecks.Count.ToString() + ")";
                    TabHeaderNumberSummary = "(" + TuningSuggestions.Count().ToString() + ")";
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            // Placed after the catch, so the flag clears even when a health check throws.
            IsBusyHealthChecks = false;
            Debug.WriteLine($"Perf Healthchecks complete in {sw.Elapsed.Seconds}");
        }

        private async Task RefreshUnusedIndexesFromService()
        {
            if (IsBusyUnusedIndexes)
            {
                return;
            }
            _logger.Info("Perf starting MySqlServerUnusedIndexes...");
            Stopwatch sw = Stopwatch.StartNew();
            IsBusyUnusedIndexes = true;

            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // The service is queried by the server's Name. The local path awaits the
                    // server model's query and then reads the list that query filled.
                    UnusedIndexes = await App.PriteZaServerProxy.Service.GetMySqlUnusedIndexes(_mySqlServerVm.Name);
                }
                else
                {
                    await _mySqlServerVm.ServerModel.GetUnusedIndexes();
                    UnusedIndexes = _mySqlServerVm.ServerModel.UnusedIndexList;
                }

                // All unused indexes share one summary row; for example, 12 indexes give "12
                // unused indexes". No row is added when the count is zero.
                if (UnusedIndexes.Count > 0)
                {
                    TuningSuggestions.Add(new TuningSuggestion() { Type = "Unused Indexes", Priority = 3, SchemaObject = "", Description = $"{UnusedIndexes.Count} unused indexes", Database = "" });
                }

                System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    OnAddedSummaryRow();
                    TabHeaderNumberUnusedIndexes = "(" + UnusedIndexes.Count.ToString() + ")";
                    TabHeaderNumberSummary = "(" + TuningSuggestions.Count().ToString() + ")";
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            IsBusyUnusedIndexes = false;

            Debug.WriteLine($"Perf unused Indexes complete in {sw.Elapsed.Seconds}");
        }

        private async Task RefreshHistory()
        {
            if (IsBusyHistory)
            {
                return;
            }

            try
            {
                Debug.WriteLine($"Start mysql tune 1 history...");
                _logger.Info("Perf starting SqlServerHistory...");
                Stopwatch sw = Stopwatch.StartNew();
                IsBusyHistory = true;
                _mySqlServerHistory = await GetMySqlServerHistory();
                Debug.WriteLine($"after GetMySqlServerHistory()");
                IsBusyHistory = false;
                if (_mySqlServerHistory == null)
                {
                    _logger.Error(new Exception(), "Server returned null HistoryData for perf tuning");
                }
                else
                {
                    // Takes the ten most recent deadlocks by Time. A deadlock is skipped when its
                    // DeadlockInfo text equals that of an entry already in MySqlDeadlocks. Since
                    // that list grows inside the loop, repeats within this batch are also added
                    // only once.
                    foreach (var dl in _mySqlServerHistory.DeadlockList.OrderByDescending(x => x.Time).Take(10))
                    {
                        bool skip = false;
                        foreach (var existingDl in MySqlDeadlocks)
                        {
                            if (existingDl.DeadlockInfo == dl.DeadlockInfo)
                            {
                                skip = true;
                            }
                        }

                        if (!skip)
                        {
                            MySqlDeadlocks.Add(dl);
                            TuningSuggestions.Add(new TuningSuggestion() { Type = "Deadlock", Priority = 4, SchemaObject = "", Description = dl.DeadlockInfo ?? "", Database = "" });
                        }
                    }

                    // Blocking rows are grouped by SqlText, and the first row of each group
                    // supplies Sql and Database. cpu_latency and current_memory are summed and
                    // cast to long. For example, three rows of the same text with cpu_latency 10,
                    // 20 and 30 give Count 3 and TotalCpuMs 60. At most ten summaries are kept.
                    Blockers = _mySqlServerHistory.BlockingQueriesList
                        .GroupBy(x => x.SqlText)
             .Select(bs => new BlockerSummary()
             {
                 Sql = bs.First().SqlText,
                 Database = bs.First().db,
                 Count = bs.Count(),
                 TotalCpuMs = (long)bs.Sum(c => c.cpu_latency),
                 TotalMemKb = (long)bs.Sum(c => c.current_memory),
             }).OrderByDescending(x => x.TotalWaitMs).Take(10).ToList();

                    Debug.WriteLine($"Found Blockers: {Blockers.Count}");
                    // Each kept blocker becomes its own priority-3 row, tagged with its group's
                    // database.
                    foreach (BlockerSummary blocker in Blockers)
                    {
                        TuningSuggestions.Add(new TuningSuggestion() { Type = "Blocking Query", Priority = 3, SchemaObject = "", Description = $"Query: {blocker.Sql}", Database = blocker.Database });
                    }

                    Debug.WriteLine($"Found Slow Sessions: {SlowSessions.Count}");

                    System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        OnAddedSummaryRow();
                        TabHeaderNumberBlockers = "(" + Blockers.Count.ToString() + ")";
                        TabHeaderNumberDeadlocks = "(" + MySqlDeadlocks.Count.ToString() + ")";
                        TabHeaderNumberSummary = "(" + TuningSuggestions.Count().ToString() + ")";
                    }));
                }
                Debug.WriteLine($"Complete mysql tune history 1.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private async Task RefreshSlowQueries()
        {
            if (IsBusySlowQueries)
            {
                return;
            }
            IsBusySlowQueries = true;

            try
            {
                Debug.WriteLine($"Start mysql tune 1 history...");
                _logger.Info("Perf starting SqlServerHistory...");
                Stopwatch sw = Stopwatch.StartNew();
                // The analysis is refreshed before it is read, so the ranking uses fresh statement
                // statistics; the eight entries with the largest total_latency are appended.
                await _mySqlServerVm.QueryAnalysisVm.RefreshAnalysis();
                var slowestQueries = _mySqlServerVm.QueryAnalysisVm.StatementAnalysisList.OrderByDescending(x => x.total_latency).ToList().Take(8);
                SlowQueries.AddRange(slowestQueries);
                // One summary row covers the whole set, for example "8 slow queries"; none is
                // added when the analysis returns no statements.
                if (slowestQueries.Count() > 0)
                {
                    TuningSuggestions.Add(new TuningSuggestion() { Type = "Slow Queries", Priority = 3, SchemaObject = "", Description = $"{slowestQueries.Count()} slow queries", Database = "" });
                }
                System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    OnAddedSummaryRow();
                    TabHeaderNumberSummary = "(" + TuningSuggestions.Count().ToString() + ")";
                    TabHeaderNumberSlowQueries = "(" + SlowQueries.Count.ToString() + ")";
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            // Placed after the catch, so a failed analysis still lets the next refresh run this
            // step.
            IsBusySlowQueries = false;
        }
    }

}
