/*
 * Narrows the server activity view to a single database. It is built from a database view model
 * and passes that model's parent server VM to the base class. A manual refresh reloads the
 * server's full session list, from the remote service when connected or directly otherwise. It
 * then has the database model refresh and copies that model's session, request, blocked and
 * blocking lists into the inherited collections, also deriving the sessions that have no running
 * request. The server's data-refreshed handler only stamps the sample time and re-reads the
 * database model, and does so only while this item is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quateRo;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.Model.Sql;
using NLog;


namespace quateRo.ViewModel.Sql
{
    public class SqlDbActivityVM : SqlServerActivityVM
    {
        /// <summary>
        /// Reassigned from SqlDbVM.SqlDb on every RefreshData, so it follows whichever model the
        /// database VM holds at that moment.
        /// </summary>
        private SqlDb _sqlDb;
        public SqlDb SqlDb { get { return _sqlDb; } }


        public SqlDbVM SqlDbVM { get; set; }
        public SqlDbActivityVM(SqlDbVM sqlDbVM) : base(sqlDbVM.ParentSqlServerVM)
        {
            this.SqlDbVM = sqlDbVM;
            this._sqlDb = this.SqlDbVM.SqlDb;
            _controlTitle = _sqlDb.Name;
        }

        /// <summary>
        /// Replaces the base handler without calling it, so a server data refresh never triggers
        /// the server-wide session reload here. The handler only acts while the item is selected.
        /// </summary>
        protected override void SqlServerDataRefreshed(object sender, EventArgs e)
        {
            if (!IsSelected)
                return;
            RefreshData();
        }

        public void RefreshData()
        {
            SampleTime = DateTime.Now.ToString("dd MMM HH:mm:ss");
            this._sqlDb = this.SqlDbVM.SqlDb;
        }

        /// <summary>
        /// Overrides the base refresh to work through the database model. The server lists are
        /// reloaded first, then _sqlDb.RefreshData runs, and only then are the database lists
        /// copied locally. Errors inside the service task are logged and swallowed, so the database
        /// refresh and copy still run on whatever the server lists hold.
        /// </summary>
        public async override Task ManualRefreshSessions()
        {
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    await Task.Run(async () =>
                    {
                        try
                        {
                            List<SessionRequest> result =
                                await App.PriteZaServerProxy.Service.GetRefreshedSessions(this.SqlServer.Name);

                            if (result != null)
                            {
                                // Locks the same list object that CopyRequestsList locks, so a
                                // concurrent copy never sees it half cleared or half refilled.
                                lock (SqlServer.SessionRequests)
                                {
                                    SqlServer.SessionRequests.Clear();
                                    foreach (SessionRequest sessionRequest in result)
                                    {
                                        SqlServer.SessionRequests.Add(sessionRequest);
                                    }
                                }

                                // Runs after the lock is released and rebuilds the server's
                                // derived lists from the refilled main list.
                                SqlServer.BuildRequestsFromMainList();
                            }
                        }
                        catch (Exception exc)
                        {
                            logger.Error(exc);
                        }
                    });
                }
                else
                {
                    await SqlServer.RefreshSessions();
                }

                _sqlDb.RefreshData();
                CopyDbSessionsToLocal();
            }
            catch (Exception exc)
            {
                _logger.Error(exc);
            }

            // Set after every attempt, including one that failed and was logged.
            HasEverRefreshed = true;
        }

        /// <summary>
        /// Copies synchronously on the calling thread, unlike the base CopySessionsToLocal, which
        /// posts to a dispatcher. No internal-session filter is applied here, so
        /// IncludeMiniDbaSessions has no effect on these lists.
        /// </summary>
        public void CopyDbSessionsToLocal()
        {
            SessionRequests.Clear();
            Requests.Clear();
            BlockedRequests.Clear();
            BlockingRequests.Clear();

            foreach (SessionRequest sessionRequest in _sqlDb.SessionRequests)
            {
                SessionRequests.Add(sessionRequest);
            }
            foreach (SessionRequest sessionRequest in _sqlDb.Requests)
            {
                Requests.Add(sessionRequest);
            }

            foreach (SessionRequest sessionRequest in _sqlDb.BlockedRequests)
            {
                BlockedRequests.Add(sessionRequest);
            }
            foreach (SessionRequest sessionRequest in _sqlDb.BlockingRequests)
            {
                BlockingRequests.Add(sessionRequest);
            }

            // A session is kept when no request shares its SessionId. For example, sessions 51, 52
            // and 53 with a single request on 52 leave 51 and 53. The lookup scans Requests once
            // per session.
            SessionsNoRequests.Clear();
            foreach (var sessionRequest in SessionRequests)
            {
                if (Requests.FirstOrDefault(x => x.SessionId == sessionRequest.SessionId) == null)
                    SessionsNoRequests.Add(sessionRequest);
            }
        }

    }
}
