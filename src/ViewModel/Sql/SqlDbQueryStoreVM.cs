/*
 * Tree-node view model for one database's Query Store. Through App.QueryStoreManager it fetches
 * top resource queries, health-check rows, per-plan time buckets, execution plans and Query Store
 * properties. Each fetch passes the parent server's name, the database name and its QueryStore,
 * and the time-bounded ones also pass the DtDtpStart to DtDtpEnd range. Results are copied into
 * bindable collections after these are cleared. Busy flags and "has refreshed" flags tell the UI
 * what state each area is in. The range starts as the last three days, and the end setter rejects
 * any value not after the current start.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Sql;

public class SqlDbQueryStoreVM : TreeViewItemVM, IDbQueryStoreVM, IControllableDateRange
{
    /// <summary>
    /// Database whose parent server, name and QueryStore are passed to each manager fetch.
    /// </summary>
    protected SqlDb SqlDb;
    private string _controlTitle;
    private bool displayBusyIndicator;
    #region Properties

    public QueryStore QueryStore { get; set; }

    public AsyncObservableCollection<QueryStoreQuery> ListTopResourceQueries { get; set; } = new();

    /// <summary>
    /// A single collection containing all stacked bars in the 24h charts.
    /// </summary>

    public AsyncObservableCollection<QueryStoreQueryPlanBucket> ListAllQueriesPlanBuckets { get; set; } = new ();

    /// <summary>
    /// Multiple collections containing stacked bars in the 24h charts split by QueryId
    /// </summary>

    public List<List<QueryStoreQueryPlanBucket>> ListIndividualQueriesPlanBuckets { get; set; } = [];

    /// <summary>
    /// Rows filled by RefreshSpBlitz from the manager's GetSpBlitz result.
    /// </summary>
    public AsyncObservableCollection<QueryStoreHealthCheck> ListSpBlitz { get; set; } = [];

    public QueryStoreProperties QueryStoreProperties { get; set; }

    public QSGraphMetricType QSGraphMetricType { get; set; }

    #endregion Properties

    #region Ui Control Helpers

    public bool HasRefreshedBlitz { get; set; }
    public string ControlTitle => this._controlTitle;

    private bool _isBusy;
    protected bool _isBlitzBusy;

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

    public bool IsBlitzBusy
    {
        get => _isBlitzBusy;
        set
        {
            if (_isBlitzBusy == value) return;
            _isBlitzBusy = value;
            OnPropertyChanged("IsBlitzBusy");
        }
    }

    private DateTime _dtDtpStart;

    public DateTime DtDtpStart
    {
        get => _dtDtpStart;
        set
        {
            // The start has no check against the end, so it can be moved past the end; only
            // changes to the end are validated.
            if (_dtDtpStart == value) return;

            _dtDtpStart = value;

            OnPropertyChanged(nameof(DtDtpStart));
        }
    }

    private DateTime _dtDtpEnd;

    public DateTime DtDtpEnd
    {
        get => _dtDtpEnd;
        set
        {
            if (_dtDtpEnd == value) return;

            // Example: with a start of 10:00, a new end of 10:00 is ignored with no notification,
            // while 10:01 is accepted.
            if (!IsDtpDateChangeValid(_dtDtpStart, value)) return;

            _dtDtpEnd = value;
            OnPropertyChanged(nameof(DtDtpEnd));
        }
    }

    private bool IsDtpDateChangeValid(DateTime startDate, DateTime endDate)
    {
        if (startDate < endDate)
            return true;

        return false;
    }

    public string Name => SqlDb.Name;

    #endregion Ui Control Helpers

    #region Constructors
    
    /// <summary>
    /// QueryStore is read with a null check, but sqlDb.Name is read directly below, so sqlDb must
    /// not be null.
    /// </summary>
    public SqlDbQueryStoreVM(SqlDb sqlDb) : base(null, true, "Images\\query_store.png", "Images\\Greyed\\script_code_grey.png", App.IsLiteModeEnabled)
    {
        this.SqlDb = sqlDb;
        this.QueryStore = this.SqlDb?.QueryStore;
        this._controlTitle = sqlDb.Name + " > Query Store";

        // Start is set first because the end setter validates against the stored start.
        DtDtpStart = DateTime.Now.AddDays(-3);
        DtDtpEnd = DateTime.Now;
    }

    #endregion Constructors

    #region Ui Control Helpers

    private bool _hasTopResourceQueriesRefreshed;

    public bool HasTopResourceQueriesRefreshed
    {
        get => this._hasTopResourceQueriesRefreshed;
        set
        {
            if (this._hasTopResourceQueriesRefreshed == value) return;
            this._hasTopResourceQueriesRefreshed = value;
            OnPropertyChanged("HasTopResourceQueriesRefreshed");
        }
    }

    #endregion Ui Control Helpers

    public bool HasRefreshedQsStatus { get; set; }

    public bool ProductVersionSupportsQs
    {
        get
        {
            // Query Store support needs a server ProductYear of 2016 or later; 2014 gives false
            // and 2016 gives true.
            if (this.SqlDb.ParentSqlServer.ProductYear < 2016) return false;
            return true;
        }
    }

    /// <summary>
    /// Cancels the Query Store queries running on the database's server; the refresh that was
    /// waiting on them then ends with no rows.
    /// </summary>
    public Task CancelTopResources()
    {
        App.QueryStoreManager.CancelServerQsQueries(SqlDb.ParentSqlServer);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The server-wide list belongs to the server's Query Store node; a database has none.
    /// </summary>
    public Task<List<QueryStoreProperties>> GetServerQueryStoreProperties()
    {
        return Task.FromResult(new List<QueryStoreProperties>());
    }

    public async Task RefreshTopResources()
    {
        IsBusy = true;

        try
        {
            var st = DateTime.Now;

            var tmpList = await App.QueryStoreManager.RefreshTopResources(SqlDb.ParentSqlServer.Name,
                                                                          SqlDb.Name,
                                                                          SqlDb.QueryStore, DtDtpStart,
                                                                          DtDtpEnd);


            // Cleared before filling, so a null result leaves the list empty rather than showing
            // the previous queries.
            ListTopResourceQueries.Clear();

            if (tmpList != null)
            {
                foreach (var topResourceQueries in tmpList)
                    ListTopResourceQueries.Add(topResourceQueries);
            }
            else
            {
                _logger.Info("QS Top resources found no queries.");
            }

            App.AddOperationTime("QsRefreshTopResources", st);

            // Set only when the fetch did not throw; after an error the flag keeps its previous
            // value.
            this.HasTopResourceQueriesRefreshed = true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }

        IsBusy = false;
    }

    public async Task RefreshSpBlitz()
    {
        IsBlitzBusy = true;
        
        try
        {
            var st = DateTime.Now;

            var tmpList = await App.QueryStoreManager.GetSpBlitz(SqlDb.ParentSqlServer.Name, SqlDb.Name,
                                                                 SqlDb.QueryStore, DtDtpStart, DtDtpEnd);

            ListSpBlitz.Clear();

            if (tmpList != null)
            {
                foreach (var listSpBlitz in tmpList)
                    ListSpBlitz.Add(listSpBlitz);
            }
            else
            {
                _logger.Info("QS GetSpBlitz found no data.");
            }

            App.AddOperationTime("QsRefresSpBlitz", st);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        
        IsBlitzBusy = false;

        // Set after the try block, so it becomes true even when the fetch threw.
        HasRefreshedBlitz = true;
    }

    public async Task RefreshQueryPlanBuckets(long queryId, string? dbName = null)
    {
        var st = DateTime.Now;

        List<QueryStoreQueryPlanBucket> listTmp;

        listTmp = await App.QueryStoreManager.RefreshQueryPlanBuckets(SqlDb.ParentSqlServer.Name,
                                                                      SqlDb.Name,
                                                                      SqlDb.QueryStore,
                                                                      queryId,
                                                                      DtDtpStart, DtDtpEnd);

        // Both collections are cleared first, so an empty result leaves the chart with no bars.
        ListAllQueriesPlanBuckets.Clear();
        ListIndividualQueriesPlanBuckets.Clear();

        if (listTmp.Count == 0)
        {
            return;
        }

        // Buckets are added in BucketStart order, and each per-plan list below keeps that order.
        foreach (var rv in listTmp.OrderBy(x => x.BucketStart).ToList())
        {
            ListAllQueriesPlanBuckets.Add(rv);
        }

        // Example: buckets for plans 7, 9, 7 in time order give two lists, first the two plan-7
        // buckets and then the plan-9 bucket, following the order in which each plan first
        // appears.
        var qsPlanIds = ListAllQueriesPlanBuckets.Select(o => o.PlanId).Distinct();

        foreach (var qsPlanId in qsPlanIds)
        {
            var currentPlanBuckets = ListAllQueriesPlanBuckets.Where(x => x.PlanId == qsPlanId).ToList();

            ListIndividualQueriesPlanBuckets.Add(currentPlanBuckets);
        }

        // Timing is recorded only when buckets were found, because the empty case returns first.
        App.AddOperationTime("QsRefreshQueryPlanBuckets", st);
    }

    /// <summary>
    /// Returns whatever the manager returns for this query and plan; planId may be null.
    /// </summary>
    public async Task<string> GetExePlan(long queryId, long? planId, string? dbName = null)
    {
        var st = DateTime.Now;
        var exePlanXml = await App.QueryStoreManager.GetExePlan(SqlDb.ParentSqlServer.Name, SqlDb.Name,
                                                                SqlDb.QueryStore, queryId, planId);

        return exePlanXml;
    }

    public async Task GetQueryStoreProperties()
    {
        var st = DateTime.Now;

        QueryStoreProperties = await App.QueryStoreManager.GetQueryStoreProperties(SqlDb.ParentSqlServer.Name, SqlDb.Name, SqlDb.QueryStore);

        App.AddOperationTime("GetQueryStoreProperties", st);

        // Reached only when the fetch does not throw, since this method has no catch.
        HasRefreshedQsStatus = true;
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
}
