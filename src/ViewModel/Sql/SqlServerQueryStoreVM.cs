/*
 * Drives the Query Store node of one SQL server. It holds a start/end date window that is passed
 * to every fetch. It loads the top resource-consuming queries and the per-query plan buckets
 * through App.QueryStoreManager into bindable collections, and it fetches single execution plans
 * by database name. RefreshTopResources uses IsBusy as a reentry guard and reports failures
 * through ResourceQueryError instead of throwing. The HasRefreshed flags record which loads have
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Sql
{
    public class SqlServerQueryStoreVM : TreeViewItemVM, IDbQueryStoreVM, IControllableDateRange
    {
        private string _controlTitle;
        private bool displayBusyIndicator;
        private bool _isBusy;
        private string _resourceQueryError;
        /// <summary>
        /// These two fields bound the time window used by RefreshTopResources,
        /// RefreshQueryPlanBuckets and their manager calls.
        /// </summary>
        private DateTime _dtDtpStart;
        private DateTime _dtDtpEnd;
        private SqlServerVMDt ParentSqlServerVm;
        private bool _hasTopResourceQueriesRefreshed;

        public bool HasRefreshedQsStatus { get; set; }

        public bool HasRefreshedTopResources { get; set; }
        public string ControlTitle => _controlTitle;


        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public string ResourceQueryError
        {
            get => _resourceQueryError;
            set
            {
                if (_resourceQueryError == value) return;
                _resourceQueryError = value;
                OnPropertyChanged("ResourceQueryError");
            }
        }

        public bool DisplayBusyIndicator
        {
            get => displayBusyIndicator;
            set
            {
                if (displayBusyIndicator == value) return;
                displayBusyIndicator = value;
                OnPropertyChanged("DisplayBusyIndicator");
            }
        }

        public DateTime DtDtpStart
        {
            get => _dtDtpStart;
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
            get => _dtDtpEnd;
            set
            {
                if (_dtDtpEnd != value)
                {
                    // The end must be strictly later than the current start. With start 10:00,
                    // setting end to 09:00 or 10:00 is dropped silently, with no change
                    // notification. The start setter has no matching check.
                    if (!IsDtpDateChangeValid(_dtDtpStart, value))
                        return;
                    _dtDtpEnd = value;
                    OnPropertyChanged("DtDtpEnd");
                }
            }
        }

        public priteZaCommon.Model.Sql.SqlServer SqlServer { get; set; }
        public string Name => SqlServer.Name;
        public QSGraphMetricType QSGraphMetricType { get; set; }

        public AsyncObservableCollection<QueryStoreQuery> ListTopResourceQueries { get; set; } = new AsyncObservableCollection<QueryStoreQuery>();
        public AsyncObservableCollection<QueryStoreQueryPlanBucket> ListAllQueriesPlanBuckets { get; set; } = new AsyncObservableCollection<QueryStoreQueryPlanBucket>();
        public List<List<QueryStoreQueryPlanBucket>> ListIndividualQueriesPlanBuckets { get; set; } = new List<List<QueryStoreQueryPlanBucket>>();

        public bool HasTopResourceQueriesRefreshed
        {
            get => _hasTopResourceQueriesRefreshed;
            set
            {
                if (_hasTopResourceQueriesRefreshed == value) return;

                _hasTopResourceQueriesRefreshed = value;
                OnPropertyChanged("HasTopResourceQueriesRefreshed");
            }
        }

        /// <summary>
        /// Reports support only when ProductYear is 2016 or later; RefreshTopResources repeats the
        /// same check before it fetches.
        /// </summary>
        public bool ProductVersionSupportsQs
        {
            get
            {
                if (SqlServer.ProductYear < 2016)
                    return false;
                return true;
            }
        }

        public bool HasRefreshedBlitz { get; set; }
        public QueryStore QueryStore { get => null; set { } }
        public QueryStoreProperties QueryStoreProperties { get => null; set { } }

        public SqlServerQueryStoreVM(SqlServerVMDt sqlServerVm) : base(null, true, @"Images\query_store.png", @"Images\Greyed\script_code_grey.png", App.IsLiteModeEnabled)
        {
            ParentSqlServerVm = sqlServerVm;
            SqlServer = sqlServerVm.ServerModel;
            _controlTitle = SqlServer?.ToString() + " > Query Store";
            // The window defaults to the last 24 hours. Start is one day before end, so the end
            // setter's check passes.
            DtDtpStart = DateTime.Now.AddDays(-1);
            DtDtpEnd = DateTime.Now;
        }

        public override void Dispose()
        {
            ParentSqlServerVm = null;
            SqlServer = null;
            ListTopResourceQueries = null;
            ListAllQueriesPlanBuckets = null;
            ListIndividualQueriesPlanBuckets = null;
        }

        public async Task<List<QueryStoreProperties>> GetServerQueryStoreProperties()
        {
            var refreshedProperties = await App.QueryStoreManager.GetServerQueryStoreProperties(SqlServer);
            // Set only when the manager call completes without throwing.
            HasRefreshedQsStatus = true;
            return refreshedProperties;
        }

        private bool IsDtpDateChangeValid(DateTime startDate, DateTime endDate)
        {
            return startDate < endDate;
        }

        public async Task RefreshTopResources()
        {
            if (IsBusy)
            {
                // A call made during a running refresh logs and returns. A server older than 2016
                // returns silently below, leaving IsBusy and ResourceQueryError untouched.
                _logger.Info("RefreshTopResources is busy, returning");
                return;
            }

            if (SqlServer.ProductYear < 2016)
            {
                return;
            }

            IsBusy = true;
            ResourceQueryError = null;

            try
            {
                var st = DateTime.Now;
                var topResources = await App.QueryStoreManager.RefreshServerTopResources(SqlServer, DtDtpStart, DtDtpEnd);

                // The list is cleared only after the fetch returns, so on an exception the
                // previous results stay visible next to the error text. A null result leaves the
                // list empty.
                ListTopResourceQueries.Clear();
                if (topResources != null)
                {
                    foreach (var item in topResources)
                    {
                        ListTopResourceQueries.Add(item);
                    }
                }

                _logger.Info($"QS Top resources found {ListTopResourceQueries.Count} queries.");
                App.AddOperationTime("QsRefreshTopResources", st);
                // Set only on success; the flag stays as it was when the fetch throws.
                HasRefreshedTopResources = true;
            }
            catch (Exception ex)
            {
                ResourceQueryError = ex.Message;
                _logger.Error(ex);
            }

            // Reached on both success and failure, because the catch handles every exception type.
            IsBusy = false;
        }

        public async Task CancelTopResources()
        {
            // IsBusy is cleared at once without awaiting the pending refresh, so the guard in
            // RefreshTopResources accepts a new call even if the earlier one has not returned yet.
            App.QueryStoreManager.CancelRefreshServerTopResources(SqlServer);
            IsBusy = false;
        }

        public async Task RefreshQueryPlanBuckets(long queryId, string dbName = null)
        {
            var st = DateTime.Now;
            // dbName is matched exactly against ChildSqlDbs. With no match, for example the
            // default null when no database has a null Name, the manager is not called and the
            // empty list clears both collections.
            var targetDb = SqlServer.ChildSqlDbs.FirstOrDefault(x => x.Name == dbName);
            var planBuckets = targetDb == null ? new List<QueryStoreQueryPlanBucket>() : await App.QueryStoreManager.RefreshQueryPlanBuckets(SqlServer.Name, dbName, targetDb.QueryStore, queryId, DtDtpStart, DtDtpEnd);
           
            ListAllQueriesPlanBuckets.Clear();
            ListIndividualQueriesPlanBuckets.Clear();

            // On an empty result both collections stay cleared and no operation time is recorded.
            if (planBuckets.Count == 0)
                return;

            foreach (var item in planBuckets.OrderBy(x => x.BucketStart).ToList())
            {
                ListAllQueriesPlanBuckets.Add(item);
            }

            // Plans are grouped in order of first appearance, and each group keeps bucket-time
            // order. Buckets A(plan 5, t1), B(plan 7, t2), C(plan 5, t3) give [[A,C],[B]].
            var distinctPlanIds = ListAllQueriesPlanBuckets.Select(o => o.PlanId).Distinct();
            foreach (var planId in distinctPlanIds)
            {
                var plans = ListAllQueriesPlanBuckets.Where(x => x.PlanId == planId).ToList();
                ListIndividualQueriesPlanBuckets.Add(plans);
            }

            App.AddOperationTime("QsRefreshQueryPlanBuckets", st);
        }

        public async Task<string> GetExePlan(long queryId, long? planId, string dbName = null)
        {
            // Returns null without calling the manager when no dbName is given or no child
            // database has that name.
            if (dbName == null) return null;

            var st = DateTime.Now;
            var targetDb = SqlServer.ChildSqlDbs.FirstOrDefault(x => x.Name == dbName);
            if (targetDb == null) return null;
            var exePlan = await App.QueryStoreManager.GetExePlan(SqlServer.Name, dbName, targetDb.QueryStore, queryId, planId);
            
            
            return exePlan;
        }
        public Task GetQueryStoreProperties()
        {
            return null;
        }

        public Task RefreshSpBlitz()
        {
            // Completes at once without doing any work.
            return Task.CompletedTask;
        }
    }
}
