/*
 * Serves the query-analysis views for one SQL server: slow, recent, CPU-expensive and
 * read-expensive query lists, execution plans and Query Store data. Each list getter checks
 * App.IsConnectedToPriteZaService. When connected it asks the remote service and stores the answer
 * in the matching list of the SqlQueries model. Otherwise it calls the model's own refresh. Either
 * way it returns the model's list and sets the matching Has...Refreshed flag. The List properties
 * read straight from that model, so they show whatever the last getter stored. Dispose sets the
 * model to null, so the getters must not be called afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using NLog;

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// Tree item that also implements IDbQueriesVM, so query views can work against that interface.
    /// </summary>
    public class SqlQueriesVM : TreeViewItemVM, IDbQueriesVM
    {
        /// <summary>
        /// Static, so every instance writes through the same logger.
        /// </summary>
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private string _controlTitle;

        private bool displayBusyIndicator;

        /// <summary>
        /// Owns every query list. The getters write into it, and the read-only List properties read
        /// back from it.
        /// </summary>
        public SqlQueries SqlQueries { get; set; }

        public SqlServerVMDt SqlServerVm { get; set; }

        /// <summary>
        /// Each flag is set only after its getter finishes without throwing, so it marks a
        /// completed fetch even when the list is empty.
        /// </summary>
        public bool HasSlowestRefreshed { get; set; }
        public bool HasRecentRefreshed { get; set; }
        public bool HasExpensiveCpuRefreshed { get; set; }
        public bool HasExpensiveReadsRefreshed { get; set; }

        public string ControlTitle => _controlTitle;

        public SqlQueriesVM(SqlServerVMDt vm) : base(null, true, "Images\\script_code.png",
            "Images\\Greyed\\script_code_grey.png", App.IsLiteModeEnabled)
        {
            SqlServerVm = vm;
            SqlQueries = new SqlQueries(SqlServerVm.ServerModel);
            // The title is the server's display name, unlike the Name property, which uses the
            // view model's Name.
            _controlTitle = vm.ServerModel.DisplayName;
        }

        public override void Dispose()
        {
            // The null-conditional call lets Dispose run twice: the second time the model is
            // already null.
            SqlQueries?.Dispose();
            SqlQueries = null;

            if (SqlServerVm != null) SqlServerVm = null;
        }

        public string Name => SqlServerVm.Name;

        public async Task<string> GetExePlan(string planHandle)
        {
            _logger.Info("SqlQueriesVM.GetExePlan...");

            if (App.IsConnectedToPriteZaService)
            {
                // Runs the service call through Task.Run so that the work starts on a thread-pool
                // thread and not on the caller's context.
                var s = await Task.Run(async () =>
                {
                    var p = await App.PriteZaServerProxy.Service.GetExePlan(SqlServerVm.ServerModel.Name, planHandle);
                    return p;
                });
                return s;
            }

            // Reached only without a service connection. The model fetches the plan itself.
            var ss = await SqlQueries.GetExePlan(planHandle);

            return ss;
        }

        public async Task<QueryStorePlanHistory> GetQueryStoreHistory(string db, string planHash, DateTime startDate,
            DateTime endDate)
        {
            _logger.Info("SqlQueriesVM.GetQueryStoreHistory...");
            // Exact match on the database name, and the first match wins. If nothing matches, null
            // is returned and the Query Store manager is never called.
            var dB = SqlServerVm.ServerModel.ChildSqlDbs.FirstOrDefault(x => x.Name == db);
            if (dB != null)
            {
                // Passes the matched database's QueryStore object along with the names, so the
                // manager works on that database's store.
                var result = await App.QueryStoreManager.GetPlanHistory(SqlServerVm.ServerModel.Name, db, dB.QueryStore,
                    planHash, startDate, endDate);

                return result;
            }

            return null;
        }

        public async Task<QueryStoreProperties> QsGetQueryStoreProperties(string db)
        {
            _logger.Info("SqlQueriesVM.QsGetQueryStoreProperties...");
            // Same lookup as for plan history: an unknown database name gives null.
            var dB = SqlServerVm.ServerModel.ChildSqlDbs.FirstOrDefault(x => x.Name == db);
            if (dB != null)
            {
                var result = await App.QueryStoreManager.GetQueryStoreProperties(SqlServerVm.ServerModel.Name, db,
                    dB.QueryStore);
                return result;
            }

            return null;
        }

        public void RefreshExePlanDetails(string planHandle)
        {
            if (App.IsConnectedToPriteZaService)
            {
                // A synchronous service call whose result replaces the model's operation list. The
                // return stops the local refresh from running as well.
                SqlQueries.ListExecutionPlanOperations =
                    App.PriteZaServerProxy.Service.RequestExePlanOperations(SqlServerVm.ServerModel.Name, planHandle);
                return;
            }

            // Without a service connection, the model fills ListExecutionPlanOperations itself.
            SqlQueries.RefreshExePlanOperationsAsync(planHandle);
        }

        public async Task<List<SqlQuery>> GetSlowQueries()
        {

            if (App.IsConnectedToPriteZaService)
            {
                _logger.Info("Slow queries being called from service...");
                //slow
                SqlQueries.ListSlowQueries = await Task.Run(async () =>
                {
                    // An empty second argument and the kind string "slow" pick the list. The other
                    // getters differ only in this kind string and the list they fill.
                    var result = await App.PriteZaServerProxy.Service.RequestSqlQueries(SqlServerVm.Name,
                        string.Empty, "slow");
                    return result;
                });
                
                // Logs the returned row count for the service path only.
                _logger.Info("Slow queries returned from service: " + SqlQueries.ListSlowQueries.Count);
            }
            else
            {
                // Local path: the model runs the query and fills ListSlowQueries itself.
                await SqlQueries.RefreshSlowQueries();
            }
            

            // No catch here, so if the fetch throws, the exception reaches the caller and the flag
            // stays unchanged.
            HasSlowestRefreshed = true;
            return SqlQueries.ListSlowQueries;
        }

        public async Task<List<SqlQuery>> GetRecentQueries()
        {
            

            if (App.IsConnectedToPriteZaService)
            {
                //recent
                SqlQueries.ListRecentQueries = await Task.Run(async () =>
                {
                    // The kind string "recent" selects the most recently executed queries on the
                    // service.
                    var result = await App.PriteZaServerProxy.Service.RequestSqlQueries(SqlServerVm.Name,
                        string.Empty, "recent");
                    return result;
                });
            }
            else
            {
                await SqlQueries.RefreshRecentQueries();
            }

            HasRecentRefreshed = true;
            return SqlQueries.ListRecentQueries;
        }

        public async Task<List<SqlQuery>> GetExpensiveCpu()
        {
            if (App.IsConnectedToPriteZaService)
            {
                //expensive cpu
                SqlQueries.ListCpuQueries = await Task.Run(async () =>
                {
                    // The kind string "expensivecpu" selects the CPU-heavy list, stored in
                    // ListCpuQueries.
                    var result = await App.PriteZaServerProxy.Service.RequestSqlQueries(SqlServerVm.Name,
                        string.Empty, "expensivecpu");
                    return result;
                });
            }
            else
            {
                await SqlQueries.RefreshExpensiveCpu();
            }

            HasExpensiveCpuRefreshed = true;
            return SqlQueries.ListCpuQueries;
        }

        public async Task<List<SqlQuery>> GetExpensiveReads()
        {
            if (App.IsConnectedToPriteZaService)
            {
                //expensive reads
                SqlQueries.ListReadsQueries = await Task.Run(async () =>
                {
                    // The kind string "expensivereads" selects the read-heavy list, stored in
                    // ListReadsQueries.
                    var result = await App.PriteZaServerProxy.Service.RequestSqlQueries(SqlServerVm.Name,
                        string.Empty, "expensivereads");
                    return result;
                });
            }
            else
            {
                await SqlQueries.RefreshExpensiveReads();
            }

            HasExpensiveReadsRefreshed = true;
            return SqlQueries.ListReadsQueries;
        }

        public bool DisplayBusyIndicator
        {
            get => displayBusyIndicator;
            set
            {
                // Raises PropertyChanged only on a real change, so setting the same value twice
                // doesn't refresh the bindings.
                if (displayBusyIndicator == value) return;
                displayBusyIndicator = value;
                this.OnPropertyChanged("DisplayBusyIndicator");
            }
        }

        /// <summary>
        /// A pass-through to the model. It shows the last stored list, which can still be the
        /// pre-refresh one.
        /// </summary>
        public List<SqlQuery> ListSlowQueries => SqlQueries.ListSlowQueries;

        public List<SqlQuery> ListRecentQueries => SqlQueries.ListRecentQueries;


        public List<SqlQuery> ListCpuQueries => SqlQueries.ListCpuQueries;


        public List<SqlQuery> ListReadsQueries => SqlQueries.ListReadsQueries;
    }
}
