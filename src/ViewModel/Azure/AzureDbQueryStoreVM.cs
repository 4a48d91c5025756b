/*
 * Query Store view model for one Azure database. Every data call goes through
 * App.QueryStoreManager with the parent server name, the database name, the database's query store
 * object and the DtDtpStart–DtDtpEnd range, so the date pickers bound to those two properties
 * decide what each refresh returns. Results land in bindable collections: top resource queries,
 * plan buckets in time order, and the same buckets grouped per plan. Blitz and server-wide
 * property members of the interface are kept as no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Interfaces;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm;
using NLog;

namespace quateRo.ViewModel.Azure
{
    public class AzureDbQueryStoreVM : TreeViewItemVM, IDbQueryStoreVM, IControllableDateRange
    {
        /// <summary>
        /// Azure database model set in the constructor; its parent server name and own name
        /// identify the target in every QueryStoreManager call.
        /// </summary>
        protected AzureDb AzDb;

        public priteZaCommon.Model.QueryStore QueryStore { get; set; }
        public QueryStoreProperties QueryStoreProperties { get; set; }

        public QSGraphMetricType QSGraphMetricType { get; set; }

        #region state management fields

        private string _controlTitle;
        /// <summary>
        /// Reports Query Store support unconditionally, with no version check.
        /// </summary>
        public bool ProductVersionSupportsQs => true;

        private bool displayBusyIndicator;

        private bool _isBusy;

        private DateTime _dtDtpStart;
        private DateTime _dtDtpEnd;

        private bool _hasTopResourceQueriesRefreshed;

        #endregion

        /// <summary>
        /// IsBusy brackets the whole call and is cleared even after a logged error;
        /// HasTopResourceQueriesRefreshed is only set when the fetch and copy succeed.
        /// </summary>
        public async Task RefreshTopResources()
        {
            IsBusy = true;
            try
            {
                var st = DateTime.Now;

                // All the parsing logic is in the server:
                var list = await App.QueryStoreManager.RefreshTopResources(this.AzDb.ParentAzureServer.Name, AzDb.Name, AzDb.QueryStore, DtDtpStart, DtDtpEnd);

                // The list is cleared before the null check, so a null result leaves the grid
                // empty rather than showing the previous results.
                ListTopResourceQueries.Clear();
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        ListTopResourceQueries.Add(item);
                    }
                }

                else
                {
                    _logger.Info("QS Top resources found no queries.");
                }

                App.AddOperationTime("QsRefreshTopResources", st);
                HasTopResourceQueriesRefreshed = true;
            }
            // If an espcially distruptive error occurs, we're done here
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            IsBusy = false;
        }

        /// <summary>
        /// Completes at once; no work is cancelled.
        /// </summary>
        public Task CancelTopResources()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Has no try/catch, so a failure from QueryStoreManager reaches the caller with both
        /// bucket lists left as they were.
        /// </summary>
        public async Task RefreshQueryPlanBuckets(long queryId, string dnName = null)
        {

            var st = DateTime.Now;
            var list = await App.QueryStoreManager.RefreshQueryPlanBuckets(AzDb.ParentAzureServer.Name, AzDb.Name,
                AzDb.QueryStore, queryId, DtDtpStart, DtDtpEnd);

            ListAllQueriesPlanBuckets.Clear();
            ListIndividualQueriesPlanBuckets.Clear();

            // Both lists are already cleared, so an empty result shows nothing and no operation
            // time is recorded.
            if (list.Count == 0)
            {
                return;
            }

            foreach (var x in list.OrderBy(x => x.BucketStart).ToList())
            {
                ListAllQueriesPlanBuckets.Add(x);
            }

            // Groups buckets per plan, keeping time order inside each group. Example: plan 1 at
            // 10:00, plan 2 at 11:00, plan 1 at 12:00 gives the groups [plan 1 at 10:00, plan 1 at
            // 12:00] and [plan 2 at 11:00], with groups ordered by first appearance.
            var distinctPlanIds = ListAllQueriesPlanBuckets.Select(o => (o.PlanId)).Distinct();
            foreach (var planId in distinctPlanIds)
            {
                var childList = ListAllQueriesPlanBuckets.Where(x => x.PlanId == planId).ToList();
                ListIndividualQueriesPlanBuckets.Add(childList);
            }

            App.AddOperationTime("QsRefreshQueryPlanBuckets", st);
        }

        /// <summary>
        /// A null planId is passed through to QueryStoreManager unchanged.
        /// </summary>
        public async Task<string> GetExePlan(long queryId, long? planId, string dnName = null)
        {
            var st = DateTime.Now;
            var exePlan = await App.QueryStoreManager.GetExePlan(this.AzDb.ParentAzureServer.Name, this.AzDb.Name, this.AzDb.QueryStore, queryId, planId);
            return exePlan;
        }

        // API
        public async Task GetQueryStoreProperties()
        {
            var st = DateTime.Now;

            // HasRefreshedQsStatus is set only after this await returns, so a failure leaves the
            // flag as it was.
            QueryStoreProperties = await App.QueryStoreManager.GetQueryStoreProperties(this.AzDb.ParentAzureServer.Name, this.AzDb.Name, this.AzDb.QueryStore);

            App.AddOperationTime("GetQueryStoreProperties", st);

            HasRefreshedQsStatus = true;
        }



        #region Unused IDbQueryStoreVM Members

        /// <summary>
        /// Explicit no-op implementation; it can only be reached through the interface.
        /// </summary>
        Task IDbQueryStoreVM.RefreshSpBlitz()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a new empty list on each call.
        /// </summary>
        public Task<List<QueryStoreProperties>> GetServerQueryStoreProperties()
        {
            return Task.FromResult(new List<QueryStoreProperties>());
        }
        #endregion
        public AzureDbQueryStoreVM(DesktopAzureDbVM dbVm) : base(null, true, "Images\\query_store.png", "Images\\Greyed\\script_code_grey.png", App.IsLiteModeEnabled)
        {
            this.AzDb = dbVm.AzureDb;
            // The database's query store, which every QueryStoreManager call here is handed.
            this.AzDb?.CreateQueryStore();
            this.QueryStore = this.AzDb?.QueryStore;
            _controlTitle = this.AzDb.Name + " > Query Store";

            // The default range covers the last three days; the end is checked against this start
            // when set, and now is later, so it is accepted.
            DtDtpStart = DateTime.Now.AddDays(-3);
            DtDtpEnd = DateTime.Now;

            // to make the app run better in lite mode, disables some icons:
            EnableIcon();
            if (App.IsLiteModeEnabled)
            {
                DisableIcon();
            }
        }



        public string Name
        {
            get { return AzDb.Name; }
        }

        /// <summary>
        /// Strict comparison: an end equal to the start is rejected, as is any end before it.
        /// </summary>
        private bool IsDtpDateChangeValid(DateTime startDate, DateTime endDate)
        {
            if (startDate < endDate)
                return true;

            return false;
        }

        public AsyncObservableCollection<QueryStoreQuery> ListTopResourceQueries { get; set; } = new AsyncObservableCollection<QueryStoreQuery>();
        public AsyncObservableCollection<QueryStoreQueryPlanBucket> ListAllQueriesPlanBuckets { get; set; } = new AsyncObservableCollection<QueryStoreQueryPlanBucket>();
        public List<List<QueryStoreQueryPlanBucket>> ListIndividualQueriesPlanBuckets { get; set; } = new List<List<QueryStoreQueryPlanBucket>>();

        /// <summary>
        /// The start is stored without checking it against the end, so a start later than the
        /// current end is accepted.
        /// </summary>
        public DateTime DtDtpStart
        {
            get { return _dtDtpStart; }
            set
            {
                if (_dtDtpStart != value)
                {
                    _dtDtpStart = value;
                    OnPropertyChanged("DtDtpStart");
                }
            }
        }
        public DateTime DtDtpEnd
        {
            get
            {
                return _dtDtpEnd;
            }
            set
            {
                if (_dtDtpEnd != value)
                {
                    // An end that does not follow the start is dropped silently with no
                    // PropertyChanged, so a bound picker may show a value this property never
                    // took.
                    if (!IsDtpDateChangeValid(_dtDtpStart, value))
                    {
                        return;
                    }

                    _dtDtpEnd = value;
                    OnPropertyChanged("DtDtpEnd");
                }
            }
        }
        public string ControlTitle { get { return _controlTitle; } }
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;

                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }
        public bool HasTopResourceQueriesRefreshed
        {
            get { return _hasTopResourceQueriesRefreshed; }
            set
            {
                if (_hasTopResourceQueriesRefreshed == value)
                    return;

                _hasTopResourceQueriesRefreshed = value;
                OnPropertyChanged("HasTopResourceQueriesRefreshed");
            }
        }

        public bool HasRefreshedQsStatus { get; set; }

        /// <summary>
        /// Explicit interface property, visible only through IDbQueryStoreVM.
        /// </summary>
        bool IDbQueryStoreVM.HasRefreshedBlitz { get; set; }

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
    }
}
