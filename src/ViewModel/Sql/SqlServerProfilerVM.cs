/*
 * Profiler view model for a server's extended-event sessions. Built from a server VM, it takes the
 * server model as both its ExEvents source and its event producer. It starts with a disconnected
 * placeholder session so the display has a session object to show. Listing, connecting and
 * disconnecting sessions are delegated to App.ExEventManager by session name. After a connect or
 * disconnect, the NT user-name visibility is recomputed from the session's published actions and
 * that session becomes the displayed one.
 */
using System;
using System.Threading.Tasks;
using quateRo;
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using priteZaCommon.Model.Sql;
using NLog;
using System.Windows.Threading;
using priteZaCommon.Interfaces;

namespace quateRo.ViewModel.Sql
{
    public class SqlServerProfilerVM : TreeViewItemVM
    {
        protected static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public IExEventsProducer ExEventsProducer { get; set; }
        public ExEvents ExEvents { get; set; }
        public SqlServerVMDt SqlServerVM { get; set; }
        public bool NtUserNameVisibility { get; set;  }
        public ExEvent CurrentlyDisplayedExEvent { get; set; }

        private ExEventsSession _currentlyDisplayedExSession;
        public ExEventsSession CurrentlyDisplayedExSession
        {
            get { return _currentlyDisplayedExSession; }
            set
            {
                if (_currentlyDisplayedExSession == value)
                    return;
                _currentlyDisplayedExSession = value;
                OnPropertyChanged("CurrentlyDisplayedExSession");
            }
        }

        private bool _autoScrollEnabled;
        public bool AutoScrollEnabled
        {
            get { return _autoScrollEnabled; }
            set
            {
                if (_autoScrollEnabled == value)
                    return;
                _autoScrollEnabled = value;
                OnPropertyChanged("AutoScrollEnabled");
            }
        }

        private bool _isBusyRefreshingSessions = false;
        public bool IsBusyRefreshingSessions
        {
            get { return _isBusyRefreshingSessions; }
            set
            {
                if (_isBusyRefreshingSessions == value)
                    return;
                _isBusyRefreshingSessions = value;
                OnPropertyChanged("IsBusyRefreshingSessions");
            }
        }
        public bool HasRefreshedSessions { get; set; }

        protected string _controlTitle;
        public string ControlTitle
        {
            get { return _controlTitle; }
        }
        /// <summary>
        /// Leaves SqlServerVM, ExEvents and the producer unset. RefreshAvailableExSessions
        /// therefore returns early, and GetQueryPlan ends in its catch and returns an empty string.
        /// </summary>
        public SqlServerProfilerVM() : base(null, true, "Images\\application_lightning.png", "Images\\Greyed\\application_lightning_grey.png", App.IsLiteModeEnabled)
        {

        }

        public SqlServerProfilerVM(SqlServerVMDt sqlServerVM) : base(null, true, "Images\\application_lightning.png", "Images\\Greyed\\application_lightning_grey.png", App.IsLiteModeEnabled)
        {
            this.SqlServerVM = sqlServerVM;
            this.ExEvents = SqlServerVM.ServerModel.ExEvents;
            this.ExEventsProducer = SqlServerVM.ServerModel;
            _controlTitle = SqlServerVM.ServerModel.DisplayName;
            AutoScrollEnabled = true;
            // Placeholder shown until a real session is connected. Dispose treats it like any
            // other displayed session.
            CurrentlyDisplayedExSession = new ExEventsSession("fakeserver", "fakesession")
            {
                IsConnected = false,
                Status = "N/A"
            };
        }

        /// <summary>
        /// Delegates to the server's activity view model. That method returns null on its own
        /// errors, while an exception here yields an empty string, so callers can receive either.
        /// </summary>
        public async virtual Task<string> GetQueryPlan(string planHandle)
        {
            string returnString = String.Empty;
            try
            {
                return await SqlServerVM.SqlServerActivityVm.GetQueryPlan(planHandle);
            }
            catch (Exception exc)
            {
                _logger.Error(exc);
            }
            return returnString;
        }

        /// <summary>
        /// Skips when there is no event source or a sync is already running. Because the catch
        /// takes every exception, the busy flag is always cleared and HasRefreshedSessions is set
        /// even after a failed sync.
        /// </summary>
        public async virtual Task RefreshAvailableExSessions()
        {
            if (this.ExEvents == null)
                return;

            if (IsBusyRefreshingSessions)
                return;
            
            IsBusyRefreshingSessions = true;
            

            try
            {
                await App.ExEventManager.SyncServerExEventSessions(this.ExEvents);
            }
            catch (Exception exc)
            {
                _logger.Error(exc);
            }
            HasRefreshedSessions = true;
            IsBusyRefreshingSessions = false;
        }

        /// <summary>
        /// If the manager call throws, the visibility flag and displayed session are left unchanged
        /// and the error is only logged.
        /// </summary>
        public async Task ConnectExEventSession(ExEventsSession exSession)
        {
            try
            {
                await App.ExEventManager.ConnectExEventSession(this.ExEvents, exSession.Name);

                SetNtUserNameVisibility(exSession);

                CurrentlyDisplayedExSession = exSession;
                
            }
            catch (Exception exc)
            {
                _logger.Error(exc);
            }
        }

        /// <summary>
        /// Case-insensitive match on the action name; any one match turns visibility on. A null
        /// action list leaves it off.
        /// </summary>
        private void SetNtUserNameVisibility(ExEventsSession exSession)
        {
            NtUserNameVisibility = false;
            
            if (exSession.PublishedActionNamesList != null)
                foreach (string _eventName in exSession.PublishedActionNamesList)
                {
                    if (_eventName.ToUpper() == "NT_USERNAME")
                    {
                        NtUserNameVisibility = true;
                    }
                }
        }

        /// <summary>
        /// Has no error handling, so a failing manager call propagates and the session's status is
        /// not updated.
        /// </summary>
        public void DisConnectExEventSession(ExEventsSession exSession)
        {
            App.ExEventManager.DisConnectExEventSession(this.ExEvents, exSession.Name);
            exSession.Status = "Disconnected";
            exSession.IsConnected = false;
            SetNtUserNameVisibility(exSession);

            CurrentlyDisplayedExSession = exSession;         
        }

        /// <summary>
        /// Disconnects whatever session is displayed, including the placeholder if no real session
        /// was connected, then clears the reference.
        /// </summary>
        public override void Dispose()
        {
            if (CurrentlyDisplayedExSession != null)
            {
                DisConnectExEventSession(CurrentlyDisplayedExSession);
                CurrentlyDisplayedExSession = null;
            }
        }

    }
}
