/*
 * Mirrors the server model's active, sleeping, blocked and blocking session lists into four
 * UI-bound collections and fetches per-session detail. Server refreshes (unless
 * IsManualRefreshMode is set) and RefreshSessionsAsync both go through CopyDbSessionsToLocal. That
 * method works only while this node is selected, merges each list on the UI thread by connection
 * id, and rewrites the tab headers with counts. GetSessionDetailAsync asks the remote service when
 * connected and the local session model otherwise.
 */
using priteZaCommon.Model.MySql;
using priteZaCommon.Vm.MySql;
using priteZaCommon;
using priteZaCommon.Model.Pg;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using priteZaCommon.Model;
using priteZaCommon.DTO.Sql;

namespace quateRo.ViewModel.MySql
{
    public class MySqlServerActivityVmDt : MySqlServerActivityVm
    {
        public bool IncludeMiniDbaSessions
        {
            get { return includeMinidbaSessions; }
            set
            {
                if (includeMinidbaSessions == value)
                    return;
                includeMinidbaSessions = value;
                OnPropertyChanged("IncludeMiniDbaSessions");
            }
        }
        /// <summary>
        /// Holds the last detail fetched by GetSessionDetailAsync; a failed fetch leaves the
        /// previous value.
        /// </summary>
        public MySqlSession SessionDetail { get; set; }
        bool includeMinidbaSessions = true;

        /// <summary>
        /// When true, server refreshes stop updating the lists; RefreshSessionsAsync still copies
        /// them.
        /// </summary>
        public bool IsManualRefreshMode;
        public ObservableCollection<SessionRequest> CurrentTreeMapSourceRequests;
        public ObservableCollection<MySqlSession> ActiveSessions { get; set; } = new ObservableCollection<MySqlSession>();
        public ObservableCollection<MySqlSession> BlockedSessions { get; set; } = new ObservableCollection<MySqlSession>();
        public ObservableCollection<MySqlSession> BlockingSessions { get; set; } = new ObservableCollection<MySqlSession>();
        public ObservableCollection<MySqlSession> IdleSessions { get; set; } = new ObservableCollection<MySqlSession>();

        public MySqlServerActivityVmDt(MySqlServerVm parent, bool lazyLoadChildren) : base(parent, lazyLoadChildren)
        {
            IconPath = _enabledIconPath;
            if (App.IsLiteModeEnabled)
                IconPath = _disabledIconPath;
        }
        /// <summary>
        /// Completes synchronously. An exception from the copy is logged and swallowed, and
        /// HasEverRefreshed becomes true either way.
        /// </summary>
        public override Task RefreshSessionsAsync()
        {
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

        /// <summary>
        /// On any exception the error is logged and the session passed in is returned, giving
        /// callers the list row instead of its detail.
        /// </summary>
        public async Task<MySqlSession> GetSessionDetailAsync(MySqlSession session)
        {
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    SessionDetail = await App.PriteZaServerProxy.Service.GetMySqlSessionDetail(ParentServerVm.Name, session);
                }
                else
                {
                    SessionDetail = await ServerModel.Sessions.GetQueryPlan(session);
                }
                return SessionDetail;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return session;
        }
        public void CopyDbSessionsToLocal()
        {
            // Unselected nodes skip the copy, so their collections keep the state from their last
            // refresh while selected.
            if (!IsSelected) return;
            // Invoke blocks the caller until the merge has run on the UI thread, where the bound
            // collections must be changed.
            App.Current.Dispatcher.Invoke(() =>
            {
                SyncMySqlRequestsListToCollection(ServerModel.Sessions.ActiveSessions, ActiveSessions);
                SyncMySqlRequestsListToCollection(ServerModel.Sessions.IdleSessions, IdleSessions);
                SyncMySqlRequestsListToCollection(ServerModel.Sessions.BlockedSessions, BlockedSessions);
                SyncMySqlRequestsListToCollection(ServerModel.Sessions.BlockingSessions, BlockingSessions);

                // E.g. four idle sessions give the header "Sleeping (4)".
                AllTabHeader = $"Sleeping ({IdleSessions.Count})";
                ActiveTabHeader = $"Active ({ActiveSessions.Count})";
                BlockedTabHeader = $"Blocked ({BlockedSessions.Count})";
                BlockingTabHeader = $"Blocking ({BlockingSessions.Count})";
            });
        }
        protected override void ServerDataRefreshed(object sender, EventArgs e)
        {
            if (!IsManualRefreshMode)
                CopyDbSessionsToLocal();
            base.ServerDataRefreshed(sender, e);
        }
        
        /// <summary>
        /// Merge keyed by conn_id: a match is updated in place via UpdateFrom, a new id is
        /// appended, then target rows whose id no longer appears in source are removed. E.g. target
        /// {1,2} and source {2,3}: 2 is updated, 3 added and 1 removed, leaving {2,3}. A null
        /// source or target leaves everything unchanged.
        /// </summary>
        public static void SyncMySqlRequestsListToCollection(IList<MySqlSession> source, ObservableCollection<MySqlSession> target, bool includeMiniDbaSessions = true)
        {
            if (source == null) return;
            if (target == null) return;
            var ignoreList = new List<string>();
            ignoreList.Add("MINIDBA");
            ignoreList.Add("MINI DBA");
            ignoreList.Add("WFS");

            // This excludes only other code that locks the same list instance.
            lock (source)
            {

                foreach (var s in source)
                {
                    var found = target.FirstOrDefault(x => x.conn_id == s.conn_id);
                    if (found != null)
                        found.UpdateFrom(s);
                    else
                        target.Add(s);
                }

                // Removals are collected first because removing from target while enumerating it
                // would throw.
                List<MySqlSession> remList = new List<MySqlSession>();
                foreach (var t in target)
                {

                    var found = source.FirstOrDefault(x => x.conn_id == t.conn_id);
                    if (found == null)
                    {
                        remList.Add(t);
                    }

                }

                foreach (MySqlSession r in remList)
                {
                    target.Remove(r);
                }
            }
        }

    }
}
