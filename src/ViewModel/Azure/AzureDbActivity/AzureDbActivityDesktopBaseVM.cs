/*
 * Desktop view-model for an Azure database's sessions, adding a title, tab header texts and a
 * manual-refresh switch to a shared activity view-model. RefreshData stamps the sample time.
 * Outside manual mode it also copies the database's session, request, blocked and blocking lists
 * into the bound collections on the UI thread. It then derives the sessions that have no running
 * request.
 */
using System;
using System.Linq;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm.Azure;

namespace quateRo.ViewModel.Azure.AzureDbActivity
{
    public abstract class AzureDbActivityDesktopBaseVM : AzureDbActivityVM
    {
        public bool IncludeQueryText { get; set; }
        public DesktopAzureDbVM AzureDbVM { get; set; }

        private string _controlTitle;
        public string ControlTitle
        {
            get { return _controlTitle; }
            set
            {
                if (_controlTitle == value) return;
                _controlTitle = value;
                OnPropertyChanged("ControlTitle");
            }
        }

        private string _allProcessTabHeader;
        public string AllProcessTabHeader
        {
            get { return _allProcessTabHeader; }
            set
            {
                if (_allProcessTabHeader == value) return;
                _allProcessTabHeader = value;
                OnPropertyChanged("AllProcessTabHeader");
            }
        }

        private string _activeProcessTabHeader;
        public string ActiveProcessTabHeader
        {
            get { return _activeProcessTabHeader; }
            set
            {
                if (_activeProcessTabHeader == value) return;
                _activeProcessTabHeader = value;
                OnPropertyChanged("ActiveProcessTabHeader");
            }
        }

        private string _blockedProcessTabHeader;
        public string BlockedProcessTabHeader
        {
            get { return _blockedProcessTabHeader; }
            set
            {
                if (_blockedProcessTabHeader == value) return;
                _blockedProcessTabHeader = value;
                OnPropertyChanged("BlockedProcessTabHeader");
            }
        }

        private string _blockingProcessTabHeader;
        public string BlockingProcessTabHeader
        {
            get { return _blockingProcessTabHeader; }
            set
            {
                if (_blockingProcessTabHeader == value) return;
                _blockingProcessTabHeader = value;
                OnPropertyChanged("BlockingProcessTabHeader");
            }
        }

        /// <summary>
        /// Defaults to true, so RefreshData only updates SampleTime until this is cleared or
        /// CopyDbSessionsToLocal is called directly.
        /// </summary>
        public bool IsManualRefreshMode { get; set; } = true;

        public AzureDbActivityDesktopBaseVM(DesktopAzureDbVM sqlDbVM)
            : base(sqlDbVM)
        {
            // Backing fields are written directly, so no change events fire during construction.
            // AzureDb is readable here because the base constructor has already run; a database
            // named Sales gets the title "Sales > Sessions".
            _controlTitle = this.AzureDb.Name + " > Sessions";

            _enabledIconPath = @"Images\arrow_refresh.png";
            _disabledIconPath = @"Images\Greyed\arrow_refresh_grey.png";

            this.AzureDbVM = sqlDbVM;
        }

        public override void RefreshData()
        {
            // Day, abbreviated month and 24-hour time, with no year.
            this.SampleTime = DateTime.Now.ToString("dd MMM HH:mm:ss");
            if (!IsManualRefreshMode) CopyDbSessionsToLocal();
        }

        public override void CopyDbSessionsToLocal()
        {
            // Invoke runs the block synchronously on the UI thread, so the caller waits until all
            // five collections are updated.
            System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    priteZaCommon.Helper.SyncRequestsListToCollection(this.AzureDb.SessionRequests, this.SessionRequests, true);
                    priteZaCommon.Helper.SyncRequestsListToCollection(this.AzureDb.Requests, this.Requests, true);
                    priteZaCommon.Helper.SyncRequestsListToCollection(this.AzureDb.BlockedRequests, this.BlockedRequests, true);
                    priteZaCommon.Helper.SyncRequestsListToCollection(this.AzureDb.BlockingRequests, this.BlockingRequests, true);

                    // Rebuilt from scratch after the four syncs, since it depends on the freshly
                    // synced SessionRequests and Requests.
                    this.SessionsNoRequests.Clear();
                    foreach (var s in this.SessionRequests)
                    {
                        // A session is kept only if no request shares its SessionId; with sessions
                        // 51 and 52 and one request for 52, only 51 is added. Each session scans
                        // all requests.
                        var inRequest = this.Requests.FirstOrDefault(x => x.SessionId == s.SessionId);
                        if (inRequest == null) this.SessionsNoRequests.Add(s);
                    }
                }));
        }
    }
}
