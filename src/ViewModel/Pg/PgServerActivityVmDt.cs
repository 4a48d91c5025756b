/*
 * Gives a Postgres server's activity views four observable collections of sessions (active, idle,
 * blocked and blocking), copied from the server model's session lists with counts shown in the tab
 * headers. On each server data refresh the copy runs on the UI thread, unless manual refresh mode
 * is set. Copying matches sessions by pid, so existing rows are updated in place. Session detail
 * comes from the PriteZa service when connected, otherwise from the server model's query-plan
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Model.Pg;
using priteZaCommon.Vm.Pg;
using System.Windows;
using System.Threading.Tasks;
using NLog;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;

namespace quateRo.ViewModel.Pg
{
    public class PgServerActivityVmDt : PgServerActivityVm
    {
        public bool IsManualRefreshMode;
        public PgSessionDetail SessionDetail { get; set; }
        public ObservableCollection<SessionRequest> CurrentTreeMapSourceRequests;

        public ObservableCollection<PgStatActivity> ActiveSessions {get; set;} = new ObservableCollection<PgStatActivity>();
        public ObservableCollection<PgStatActivity> BlockedSessions { get; set; } = new ObservableCollection<PgStatActivity>();
        public ObservableCollection<PgStatActivity> BlockingSessions { get; set; } = new ObservableCollection<PgStatActivity>();
        public ObservableCollection<PgStatActivity> IdleSessions { get; set; } = new ObservableCollection<PgStatActivity>();

        public PgServerActivityVmDt(PgServerVm parent, bool lazyLoadChildren)
          : base(parent, lazyLoadChildren)
        {
        }

        /// <summary>
        /// Refresh the data display for the active instances views.
        /// </summary>
        public override Task RefreshSessionsAsync()
        {
            // The copy runs synchronously and a completed task is returned; HasEverRefreshed is
            // set even when the copy fails and is only logged.
            try
            {                
               CopyDbSessionsToLocal();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
           
            HasEverRefreshed = true;

            return Task.CompletedTask;
        }

        public async Task<PgSessionDetail> GetSessionDetailAsync(PgStatActivity session)
        {
            try
            {
                // The service path stores its result in SessionDetail inside Task.Run; the local
                // path passes the session's query and database name.
                if (App.IsConnectedToPriteZaService)
                {
                    await Task.Run(async () =>
                    {
                        PgSessionDetail sessionDetail = await App.PriteZaServerProxy.Service.GetPgSessionDetail(ParentServerVm.Name, session.query);
                        SessionDetail = sessionDetail;
                    });
                }
                else
                {
                    SessionDetail = await ServerModel.Sessions.GetQueryPlan(session.query, session.datname);
                }
         
                // The query text and pid are stamped onto whichever detail came back. A null
                // detail throws here, and the catch returns an empty PgSessionDetail instead.
                SessionDetail.SqlText = session.query;
                SessionDetail.pid = session.pid;
                SessionDetail.SessionId = session.pid;
                return SessionDetail;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            

            return new PgSessionDetail(); ;
        }
        public void CopyDbSessionsToLocal()
        {
            SyncPgRequestsListToCollection(ServerModel.Sessions.ActiveSessions, ActiveSessions);
            SyncPgRequestsListToCollection(ServerModel.Sessions.IdleSessions, IdleSessions);
            SyncPgRequestsListToCollection(ServerModel.Sessions.BlockedSessions, BlockedSessions);
            SyncPgRequestsListToCollection(ServerModel.Sessions.BlockingSessions, BlockingSessions);

            // The headers show collection counts: with 3 idle sessions AllTabHeader reads "Idle
            // (3)".
            AllTabHeader = $"Idle ({IdleSessions.Count})";
            ActiveTabHeader = $"Active ({ActiveSessions.Count})";
            BlockedTabHeader = $"Blocked ({BlockedSessions.Count})";
            BlockingTabHeader = $"Blocking ({BlockingSessions.Count})";
        }

        protected override void ServerDataRefreshed(object sender, EventArgs e)
        {
            // Manual mode skips the copy, but the base handler still runs. Invoke blocks the
            // raising thread until the UI thread finishes copying.
            if(!IsManualRefreshMode)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    CopyDbSessionsToLocal();
                }));
            }

            base.ServerDataRefreshed(sender, e);
        }    
       
        /// <summary>
        /// Makes target hold the same pids as source. A null source or target makes it a no-op, and
        /// source is locked for both passes. With target pids {10, 11} and source {11, 12}: 11 is
        /// updated in place through UpdateFrom, source's object for 12 is appended, and 10 is
        /// removed.
        /// </summary>
        public static void SyncPgRequestsListToCollection(IList<PgStatActivity> source, ObservableCollection<PgStatActivity> target, bool includeMiniDbaSessions = true)
        {
            if (source == null) { return; }
            if (target == null) { return; }
            lock (source)
            {
                foreach (PgStatActivity t in source)
                {
                    PgStatActivity matchedQr = target.FirstOrDefault(x => x.pid == t.pid);
                    if (matchedQr != null)
                    {                        
                        matchedQr.UpdateFrom(t);
                    }
                    else
                    {
                        target.Add(t);
                    }
                }
                
                // Removals are collected first because removing from the collection while
                // enumerating it would throw.
                List<PgStatActivity> removedRequests = new List<PgStatActivity>();
                foreach (PgStatActivity t in target)
                {
                    PgStatActivity matchedQr = source.FirstOrDefault(x => x.pid == t.pid);
                    if (matchedQr == null)
                    {                        
                        removedRequests.Add(t);
                    }
                }
                
                foreach (var removedRequest in removedRequests)
                {
                    target.Remove(removedRequest);
                }
            }
        }
    }
}
