/*
 * Serves one database's query lists (slow, recent, most CPU, most reads) and its execution plans.
 * It takes each from the service through App.PriteZaServerProxy when
 * App.IsConnectedToPriteZaService is set, and from its own SqlQueries object otherwise. Each fetch
 * method stores its result on SqlQueries, sets the matching Has...Refreshed flag and records its
 * elapsed time with App.AddOperationTime. It then returns the list from SqlQueries, which the List
 * properties also pass through. SqlQueries is created in the constructor and is disposed and
 * cleared in Dispose.
 */
using Microsoft.Extensions.DependencyInjection;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Interfaces;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quateRo.ViewModel.Sql
{
    public class SqlDbQueriesVM : TreeViewItemVM, IDbQueriesVM
    {

        public SqlQueries SqlQueries { get; set; }

        public bool HasSlowestRefreshed { get; set; }
        public bool HasRecentRefreshed { get; set; }
        public bool HasExpensiveCpuRefreshed { get; set; }
        public bool HasExpensiveReadsRefreshed { get; set; }

        protected SqlDb SqlDb;

        private string _controlTitle;
        public string ControlTitle { get { return _controlTitle; } }

        /// <summary>
        /// Builds its own SqlQueries from the database name and connection string. This VM owns it,
        /// and once Dispose nulls it, neither the fetch methods nor the List properties can be
        /// used.
        /// </summary>
        public SqlDbQueriesVM(SqlDb sqlDb)
            : base(null, true, "Images\\script_code.png", "Images\\Greyed\\script_code_grey.png", App.IsLiteModeEnabled)
        {
            SqlDb = sqlDb;
            SqlQueries = new SqlQueries(sqlDb.Name, sqlDb.ConnectionString);
            _controlTitle = sqlDb.Name + " > SQL";
        }

        public override void Dispose()
        {
            SqlQueries.Dispose();
            SqlQueries = null;
        }

        public string Name
        {
            get { return SqlDb.Name; }
        }

        /// <summary>
        /// Service mode runs the proxy call inside Task.Run, off the calling thread, while direct
        /// mode awaits SqlQueries. Neither path stores the plan XML.
        /// </summary>
        public async Task<string> GetExePlan(string planHandle)
        {
            string sXml;
            if (App.IsConnectedToPriteZaService)
            {
                sXml = await  Task.Run(async () =>
                {
                    var xml = await App.PriteZaServerProxy.Service.GetExePlan(SqlDb.ParentSqlServer.Name, planHandle);
                    return xml;
                });
                return sXml;
            }

            sXml = await SqlQueries.GetExePlan(planHandle);
            return sXml;
        }

        public async Task RefreshExePlanDetails(string planHandle)
        {
            var st = DateTime.Now;
            if (App.IsConnectedToPriteZaService)
            {
                // This service call is made synchronously on the calling thread. Both branches
                // leave the operations in SqlQueries.ListExecutionPlanOperations.
                SqlQueries.ListExecutionPlanOperations = App.PriteZaServerProxy.Service.RequestExePlanOperations(SqlDb.ParentSqlServer.Name, planHandle);
            }
            else
            {
                await SqlQueries.RefreshExePlanOperationsAsync(planHandle);
            }

            // The recorded time starts before the branch, so it covers either path; a throw before
            // this line records nothing.
            App.AddOperationTime("DbQueriesExePlanDetails", st);
        }

        public async Task<List<SqlQuery>> GetSlowQueries()
        {
            var st = DateTime.Now;
            if (App.IsConnectedToPriteZaService)
            {
                // Service mode assigns the list directly. Direct mode relies on RefreshSlowQueries
                // filling ListSlowQueries, since that property is what gets returned in both
                // cases.
                SqlQueries.ListSlowQueries = await Task.Run(async () =>
                {
                    // The last argument picks the list on the service side; the other fetch
                    // methods pass recent, expensivecpu and expensivereads.
                    List<SqlQuery> list = await App.PriteZaServerProxy.Service.RequestSqlQueries(SqlDb.ParentSqlServer.Name, SqlDb.Name, "slow");
                    return list;
                });
            }
            else 
            {
                await SqlQueries.RefreshSlowQueries();
            }

            // Set only after the fetch completes without throwing, and never reset to false by
            // this class.
            HasSlowestRefreshed = true;

            App.AddOperationTime("DbQueriesSlowQueries", st);
            return SqlQueries.ListSlowQueries;
        }

        public async Task<List<SqlQuery>> GetRecentQueries()
        {
            var st = DateTime.Now;
            if (App.IsConnectedToPriteZaService)
            {
                SqlQueries.ListRecentQueries = await Task.Run(async () =>
                {
                    List<SqlQuery> list = await App.PriteZaServerProxy.Service.RequestSqlQueries(SqlDb.ParentSqlServer.Name, SqlDb.Name, "recent");
                    return list;
                });
            }
            else
            {
                await SqlQueries.RefreshRecentQueries();
            }

            HasRecentRefreshed = true;

            App.AddOperationTime("DbQueriesRecentQueries", st);
            return SqlQueries.ListRecentQueries;
        }

        bool displayBusyIndicator;
        /// <summary>
        /// Raises the change event only when the value actually changes.
        /// </summary>
        public bool DisplayBusyIndicator
        {
            get { return displayBusyIndicator; }
            set
            {
                if (displayBusyIndicator == value)
                    return;

                displayBusyIndicator = value;
                OnPropertyChanged("DisplayBusyIndicator");
            }
        }

        public async Task<List<SqlQuery>> GetExpensiveCpu()
        {
            var st = DateTime.Now;
            if (App.IsConnectedToPriteZaService)
            {
                // Same pattern as GetSlowQueries, storing into ListCpuQueries.
                SqlQueries.ListCpuQueries = await Task.Run(async () =>
                {
                    List<SqlQuery> list = await App.PriteZaServerProxy.Service.RequestSqlQueries(SqlDb.ParentSqlServer.Name, SqlDb.Name, "expensivecpu");
                    return list;
                });
            }
            else
            {
                await SqlQueries.RefreshExpensiveCpu();
            }

            HasExpensiveCpuRefreshed = true;

            App.AddOperationTime("DbQueriesExpensiveCpu", st);
            return SqlQueries.ListCpuQueries;
        }

        public async Task<List<SqlQuery>> GetExpensiveReads()
        {
            var st = DateTime.Now;
            if (App.IsConnectedToPriteZaService)
            {
                SqlQueries.ListReadsQueries = await Task.Run(async () =>
                {
                    List<SqlQuery> list = await App.PriteZaServerProxy.Service.RequestSqlQueries(SqlDb.ParentSqlServer.Name, SqlDb.Name, "expensivereads");
                    return list;
                });
            }
            else
            {
                await SqlQueries.RefreshExpensiveReads();
            }

            HasExpensiveReadsRefreshed = true;

            App.AddOperationTime("DbQueriesExpensiveReads", st);
            return SqlQueries.ListReadsQueries;
        }

        /// <summary>
        /// These getters pass through to SqlQueries and raise no change events, so a view sees new
        /// lists only when it reads them again after a fetch.
        /// </summary>
        public List<SqlQuery> ListSlowQueries
        {
            get
            {
                return SqlQueries.ListSlowQueries;
            }
        }

        public List<SqlQuery> ListRecentQueries
        {
            get
            {
                return SqlQueries.ListRecentQueries;
            }
        }

        public List<SqlQuery> ListCpuQueries
        {
            get
            {
                return SqlQueries.ListCpuQueries;
            }
        }
        public List<SqlQuery> ListReadsQueries
        {
            get
            {
                return SqlQueries.ListReadsQueries;
            }
        }
    }
}
