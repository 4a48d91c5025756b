/*
 * Tree-node view model that loads PostgreSQL query statistics from the pg_stat_statements
 * extension for its parent server and fetches query plans for sessions. RefreshAnalysis first
 * checks that the server has the library preloaded and the extension installed, reporting a UI
 * error and stopping if either is missing. It then fills the server model's statement list, either
 * through the remote service proxy or directly through the model, and copies that list into the
 * bound collection. GetSessionDetailAsync branches the same way on the service connection.
 * Exceptions are logged, and an empty detail is returned in their place.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm;
using NLog;

namespace quateRo.ViewModel.Pg
{
    public class PgServerQueryAnalysisVmDt : TreeViewItemVM
    {
        public priteZaCommon.Model.Pg.PgServer.PgServerLog ServerLogModel;
        public bool HasRefreshed { get; set; }
        public PgServerVmDt ParentServerVm { get; set; }

        public ObservableCollection<PgStatStatement> StatementAnalysisList { get; set; } = new ObservableCollection<PgStatStatement>(); 

        public PgServerQueryAnalysisVmDt()
        {
        }

        public PgServerQueryAnalysisVmDt(PgServerVmDt serverVm, bool lazyLoadChildren) : base(serverVm, lazyLoadChildren, @"Images\script_code.png", @"Images\Greyed\script_code_grey.png", App.IsLiteModeEnabled)
        {
            ParentServerVm = serverVm;
            // Requires a parent whose ServerModel is already set; the parameterless constructor
            // assigns none of these fields.
            this.ServerLogModel = this.ParentServerVm.ServerModel.ServerLog;
            this.EnableIcon();
            this.IconPath = base._enabledIconPath;
        }

        /// <summary>
        /// Re-entry guard: a call made while a refresh is still running returns at once instead of
        /// waiting for it.
        /// </summary>
        bool _isRefreshingAnalysis = false;

        public async Task RefreshAnalysis()
        {
            if (_isRefreshingAnalysis) return;
            _isRefreshingAnalysis = true;
            try
            {
                var result = App.IsConnectedToPriteZaService;
                this.ClearErrorMessages();
                var server = this.ParentServerVm.ServerModel;
                // Case-insensitive substring match, so "pg_stat_statements,auto_explain" passes; a
                // null setting makes the expression null, which the "!= true" test treats as
                // missing.
                if (server.Properties.SharedPreloadLibraries?.ToLower().Contains("pg_stat_statements") != true)
                {
                    this.AddErrorToUi("Missing shared preload library in postgres.conf. Please add to pg_stat_statements setting.");
                    _isRefreshingAnalysis = false;
                    return;
                }
                // The extension name must match exactly, and a null extension list counts as not
                // installed.
                if (server.PgExtensions == null || !server.PgExtensions.Any(e => e.extname == "pg_stat_statements"))
                {
                    this.AddErrorToUi("pg_stat_statements required, please enable.");
                    _isRefreshingAnalysis = false;
                    return;
                }


                if (App.IsConnectedToPriteZaService)
                {
                    var queries = this.ParentServerVm.ServerModel.Queries;
                    var result1 = await App.PriteZaServerProxy.Service.GetPgServerStatementAnalysis(this.ParentServerVm.ServerModel.Name);
                    // Writing the service result onto the model makes both branches leave their
                    // data in the same list, which the copy loop below reads.
                    queries.StatementAnalysisList = result1;
                }
                else
                {
                    await this.ParentServerVm.ServerModel.Queries.GetStatementAnalysis();
                }
                this.HasRefreshed = true;
                // The collection is cleared and refilled in place rather than replaced, so UI
                // bindings to this instance see the new rows.
                this.StatementAnalysisList.Clear();
                foreach (var queryStatPostgreStatement in this.ParentServerVm.ServerModel.Queries.StatementAnalysisList)
                {
                    this.StatementAnalysisList.Add(queryStatPostgreStatement);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            // Reset after the catch so a failed refresh does not leave the guard set.
            _isRefreshingAnalysis = false;
        }

        public async Task<PgSessionDetail> GetSessionDetailAsync(PgStatActivity session)
        {
            return await GetSessionDetailAsync(session.query, session.datname, session.pid);
        }

        public async Task<PgSessionDetail> GetSessionDetailAsync(string query, string database,
            int pid = 0)
        {
            var sessionDetail = new PgSessionDetail();
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // The service call runs on a thread-pool thread and is awaited there; only the
                    // server name and the query are sent, and the database is not.
                    await Task.Run(async () =>
                    {
                        sessionDetail = await App.PriteZaServerProxy.Service
                            .GetPgSessionDetail(ParentServerVm.Name, query);
                    });
                }
                else
                {
                    sessionDetail =
                        await ParentServerVm.ServerModel.Sessions.GetQueryPlan(query, database);
                }

                // The query text and pid are stamped on after either branch; a null result reaches
                // the catch and yields an empty detail.
                sessionDetail.SqlText = query;
                sessionDetail.pid = pid;
                return sessionDetail;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            // Reached only after an exception, so callers always get a non-null object.
            return new PgSessionDetail();
        }
    }
}
