/*
 * Code-behind for a Query Store view that lists a database's top resource-consuming queries,
 * charts each query's plans over time and shows SQL text and execution plans, plus a health-check
 * grid. SetActiveUi binds a view model, picks tabs and columns by whether it is a
 * SqlServerQueryStoreVM, and runs the first refreshes. RefreshTopResources reloads the grid and
 * makes its first row active, and ShowQueryBuckets then draws the plan lines for the active row
 * and loads a plan. Plan choices from chart clicks or the plan combo meet in _selectedPlanId.
 * ShowQueryText keeps both raw and displayed SQL so formatting can be toggled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Interactions;
using priteZaCommon;
using priteZaCommon.Model;
using quateRo.Properties;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;

namespace quateRo.View.Sql;
using Settings = quateRo.Properties.Settings;

/// <summary>
///     Interaction logic for SqlDbQueryStore.xaml
/// </summary>
public partial class SqlDbQueryStore : UserControl, IExcelExportable
{
    #region Private Fields

    private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Bound view model; stays null until SetActiveUi runs, which is why several handlers check it
    /// first.
    /// </summary>
    private IDbQueryStoreVM _vm;

    /// <summary>
    /// Set by LoadUi so that persisted grid settings are loaded once per instance.
    /// </summary>
    private bool _persistedLayoutLoaded;

    private SqlQueriesRefreshType RefreshType;

    private string _planHandle;

    /// <summary>
    /// XML of the plan now shown; empty or null means nothing is loaded into EstPlanControl1.
    /// </summary>
    private string _currentPlanText;

    /// <summary>
    /// SQL as displayed, possibly formatted; Format_Click reformats this text.
    /// </summary>
    private string _currentTsqlText;

    /// <summary>
    /// SQL exactly as received, so the auto-format toggle can go back to the raw text.
    /// </summary>
    private string _unformattedTsqlText;

    private DateTime _startTime;

    /// <summary>
    /// Row whose query id and database name are used when another plan of the same query is
    /// requested.
    /// </summary>
    private QueryStoreQuery _selectedQueryStoreQuery;

    /// <summary>
    /// Static, so the selected plan id is shared by every instance of this control.
    /// </summary>
    private static long? _selectedPlanId;

    Stopwatch sw = new Stopwatch();
    public event EventHandler QueryScanStarted;
    public event EventHandler QueryScanComplete;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Sets the initial tab header, restores the auto-format choice from settings and shows a
    /// prompt in the SQL pane until a row is picked.
    /// </summary>
    public SqlDbQueryStore()
    {
        InitializeComponent();
        TabQueryPlan.Header = "Actual Execution Plan";
        AutoFormatSqlCheck.IsChecked = Settings.Default.AutoFormatSql;
        Helper.ShowQueryText(StatementText, "Click above statement row");
    }
    #endregion Public Constructors

    #region Public Methods

    /// <summary>
    /// Binds vm as the data context and sets up the UI for it. Server-level view models show the
    /// server duration share and database name columns and tab 2; others hide those columns and
    /// show tab 1. Tab 0 is always selected. Refreshes run only when the product version supports
    /// Query Store and only if the view model has not refreshed yet, so returning to an already
    /// loaded view keeps its data.
    /// </summary>
    public async Task SetActiveUi(IDbQueryStoreVM vm)
    {
        _vm = vm;
        DataContext = vm;

        Title.Text = vm.Name + " Query Store";

        if (_vm is SqlServerQueryStoreVM)
        {
            DataGridTopResources.Columns["PcOfTotalServerDuration"].Visibility = Visibility.Visible;
            DataGridTopResources.Columns["DbName"].Visibility = Visibility.Visible;

            (MainTabControl.Items[1] as TabItem).Visibility = Visibility.Collapsed;
            (MainTabControl.Items[2] as TabItem).Visibility = Visibility.Visible;
        }
        else
        {
            DataGridTopResources.Columns["PcOfTotalServerDuration"].Visibility = Visibility.Collapsed;
            DataGridTopResources.Columns["DbName"].Visibility = Visibility.Collapsed;

            (MainTabControl.Items[1] as TabItem).Visibility = Visibility.Visible;
            (MainTabControl.Items[2] as TabItem).Visibility = Visibility.Collapsed;
        }
        (MainTabControl.Items[0] as TabItem).IsSelected = true;
        vm.IsSelected = true;
        Visibility = Visibility.Visible;

        // Unsupported versions get the edition error and a disabled time panel, and nothing is
        // loaded.
        if (!_vm.ProductVersionSupportsQs)
        {
            EditionError.Visibility = Visibility.Visible;
            TimeControlPanel.IsEnabled = false;
        }
        else
        {
            EditionError.Visibility = Visibility.Collapsed;
            TimeControlPanel.IsEnabled = true;

            if (!_vm.HasTopResourceQueriesRefreshed)
            {
                await RefreshTopResources();
            }

            if (!_vm.HasRefreshedQsStatus)
            {
                await RefreshQsStatus();
            }
        }
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Formats when the auto-format box is checked or formatOverride is true; otherwise the text is
    /// shown as received. Both fields are updated, so a later toggle can reformat or restore the
    /// raw text.
    /// </summary>
    private void ShowQueryText(string sql, bool formatOverride = false)
    {
        _unformattedTsqlText = sql;
        _currentTsqlText = sql;

        if (AutoFormatSqlCheck.IsChecked.GetValueOrDefault() || formatOverride)
        {
            _currentTsqlText = Helper.FormatQuery(sql);
        }

        Helper.ShowQueryText(StatementText, _currentTsqlText);
    }

    /// <summary>
    /// Loads the database's Query Store properties and shows a warning by state. It returns false
    /// only when there is no view model, no properties or the state is "OFF". "READ_ONLY" shows a
    /// warning but still returns true. If loading throws, the error is logged and the method
    /// returns true, so the refresh goes on.
    /// </summary>
    private async Task<bool> CheckQsEnabled()
    {
        if (_vm == null)
        {
            return false;
        }
        try
        {
            await _vm.GetQueryStoreProperties();
            var props = _vm.QueryStoreProperties;
            // Clearing and resetting DataContext makes the bindings read the new properties again.
            DataContext = null;
            DataContext = _vm;
            // Clears any earlier warning before the state check sets a new one.
            SetQsWarningUi("");

            if (props == null || props.State == "OFF")
            {
                SetQsWarningUi("Query Store is NOT enabled for this database");
                return false;
            }
            else if (props.State == "READ_ONLY")
            {
                SetQsWarningUi("Query Store is READ ONLY enabled for this database, so does not have current data");
            }
            else if (props.State == "READ_WRITE")
            {
                SetQsWarningUi("");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }

        return true;
    }

    /// <summary>
    /// Server-level view models fill the per-database status grid; others reload their single
    /// database's properties and rebind.
    /// </summary>
    private async Task RefreshQsStatus()
    {
        if (_vm is SqlServerQueryStoreVM)
        {
            var qsStatusses = await _vm.GetServerQueryStoreProperties();
            // Nulling ItemsSource first makes the grid rebind even if the same collection object
            // is returned.
            DataGridDbQsStatus.ItemsSource = null;
            DataGridDbQsStatus.ItemsSource = qsStatusses;
        }
        else // auzre sql db only
        {
            await _vm.GetQueryStoreProperties();
            DataContext = null;
            DataContext = _vm;
        }
    }

    /// <summary>
    /// Reloads the top resource queries. Selection, chart, SQL text and plan are cleared first, so
    /// nothing stale shows if the load fails. The first row, if any, becomes the grid's active item
    /// before ShowQueryBuckets runs, because that method reads ActiveItem. Errors are logged and
    /// leave the cleared view.
    /// </summary>
    private async Task RefreshTopResources()
    {
        App.AddFeatureUse("QueryStoreRefreshTopResources");
        if (!(_vm is SqlServerQueryStoreVM))
        {
            // azure sqldb query store refresh needs the db query store state to be checked
            var valid = await CheckQsEnabled();
            // Stops when Query Store is off; CheckQsEnabled has already shown the warning.
            if (!valid)
            {
                return;
            }
        }
        else
        {
            SetQsWarningUi("");
        }
        _selectedQueryStoreQuery = null;
        XmXAxisBuckets.ItemsSource = null;
        ChartBuckets.Series.Clear();
        _currentPlanText = null;
        _currentTsqlText = null;
        _selectedPlanId = null;
        _selectedQueryStoreQuery = null;
        ShowQueryText("");
        EstPlanControl1.ClearPlan();
        try
        {
            await _vm.RefreshTopResources();
            if (_vm.ListTopResourceQueries.Count > 0)
            {
                _selectedQueryStoreQuery = _vm.ListTopResourceQueries[0];
                SelectedQueryIdTitle.Text = $"(Query {_selectedQueryStoreQuery.QueryId})";
                DataGridTopResources.ActiveItem = _selectedQueryStoreQuery;
            }

            await ShowQueryBuckets();
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Draws the plan timeline for the grid's active row. refreshData false reuses the buckets
    /// already in the view model, e.g. after a metric change. Start and end buckets are added for
    /// the selected range so the x axis spans it even where there is no data. Every plan series
    /// gets one value per axis time, zero where it has no bucket, so all lines line up. At the end
    /// the first bucket's plan is selected and its plan is loaded. Errors are only written to debug
    /// output.
    /// </summary>
    private async Task ShowQueryBuckets(bool refreshData = true)
    {
        if (_vm == null)
        {
            return;
        }

        App.AddFeatureUse("QueryStoreShowQueryBuckets");
        _selectedPlanId = null;
        _currentPlanText = "";
        EstPlanControl1.ClearPlan();
        var qsq = (QueryStoreQuery)DataGridTopResources.ActiveItem;
        if (qsq != null)
        {
            try
            {
                _selectedQueryStoreQuery = qsq;
                ShowQueryText(qsq.SqlText);
                if (refreshData)
                {
                    await _vm.RefreshQueryPlanBuckets(qsq.QueryId, qsq.DbName);
                }

                // setup the plan dropdown list
                var plans = _vm.ListAllQueriesPlanBuckets.Select(x => x.PlanId).Distinct().ToList();
                SelectedPlanCombo.ItemsSource = plans;

                // setup the x axis (times)
                var c = (IControllableDateRange)_vm;
                var startOffeset = new DateTimeOffset(c.DtDtpStart);
                var endOffeset = new DateTimeOffset(c.DtDtpEnd);
                // The existence check keeps repeated calls with refreshData false from adding the
                // same range bucket twice to the view model's list.
                if (_vm.ListAllQueriesPlanBuckets.FirstOrDefault(o => o.BucketStart == startOffeset) == null)
                {
                    _vm.ListAllQueriesPlanBuckets.Add(new QueryStoreQueryPlanBucket() { BucketStart = startOffeset });
                }

                if (_vm.ListAllQueriesPlanBuckets.FirstOrDefault(o => o.BucketStart == endOffeset) == null)
                {
                    _vm.ListAllQueriesPlanBuckets.Add(new QueryStoreQueryPlanBucket() { BucketStart = endOffeset });
                }

                // Distinct and sorted times form the shared category axis; the range buckets above
                // make sure the list has at least one entry, so First and Last are safe.
                var times = _vm.ListAllQueriesPlanBuckets.Select(x => x.BucketStartDt).Distinct().ToList();
                times = times.OrderBy(x => x).ToList();

                var timevalues = new List<KeyValuePair<DateTime, double>>();
                foreach (var t in times)
                {
                    timevalues.Add(new KeyValuePair<DateTime, double>(t, 0));
                }

                XmXAxisBuckets.ItemsSource = null;
                XmXAxisBuckets.ItemsSource = timevalues;
                // Label by span: a range of 2 days gives "HH:mm", while 3 days or more gives "MMM
                // dd".
                var diff = timevalues.Last().Key - timevalues.First().Key;
                var format = "{Date: MMM dd}";
                if (diff < TimeSpan.FromDays(3))
                {
                    format = "{Date: HH:mm}";
                }
                XmXAxisBuckets.Label = format;

                ChartBuckets.Series.Clear();

                // now do the series (plan lines)
                foreach (var buckets in _vm.ListIndividualQueriesPlanBuckets)
                {
                    var values = new List<KeyValuePair<DateTime, double>>();
                    // Starts at 1 and takes the PlanId of the last bucket found across the times,
                    // so it stays 1 if no time matched.
                    long planId = 1;

                    // go through all the times and add up the values of that metric, or 0 if no value (needed for chart to be aligned)
                    foreach (var time in times)
                    {
                        var b = buckets.FirstOrDefault(o => o.BucketStartDt == time);
                        double metricValue = 0;
                        if (b != null)
                        {
                            // get the right metric value
                            if (_vm.QSGraphMetricType == QSGraphMetricType.TotalMs)
                            {
                                metricValue = b.TotalDuration;
                            }
                            if (_vm.QSGraphMetricType == QSGraphMetricType.AvgMs)
                            {
                                metricValue = b.AvgDuration;
                            }
                            if (_vm.QSGraphMetricType == QSGraphMetricType.ExecutionCount)
                            {
                                metricValue = b.ExecutionCount;
                            }
                            planId = b.PlanId;
                        }

                        values.Add(new KeyValuePair<DateTime, double>(time, metricValue));
                    }

                    // create a new plan/chart line
                    var series = new LineSeries();
                    series.ValueMemberPath = "Value";
                    series.XAxis = XmXAxisBuckets;
                    series.YAxis = XmYAxisBuckets;

                    series.ItemsSource = values;
                    // PlanSeries_MouseLeftButtonDown reads the plan id back from this title, so
                    // its "PlanID: " prefix must stay as it is.
                    series.Title = "PlanID: " + planId;
                    series.Legend = BucketsLegend;
                    series.MouseLeftButtonDown += PlanSeries_MouseLeftButtonDown;
                    series.Cursor = Cursors.Hand;
                    if (ChartBuckets.Resources["PlanToolTipTemplate"] is DataTemplate template)
                    {
                        var tip = new ToolTip();
                        tip.ContentTemplate = template;
                        // An empty Binding makes the tooltip's content the series' data context,
                        // which the template then shows.
                        tip.SetBinding(ContentControl.ContentProperty,
                            new Binding());
                        series.ToolTip = tip;
                    }

                    ChartBuckets.Series.Add(series);
                }

                // Takes the plan of the first bucket in list order, which may be a range bucket
                // added above.
                var fb = _vm.ListAllQueriesPlanBuckets.FirstOrDefault();
                if (fb != null)
                {
                    SelectPlan(fb.PlanId);
                    var planText = await _vm.GetExePlan(qsq.QueryId, fb.PlanId);
                    _currentPlanText = planText;
                }
                Debug.WriteLine("plan got: " + _currentPlanText);
                if (!string.IsNullOrEmpty(_currentPlanText))
                {
                    EstPlanControl1.LoadPlan(_currentPlanText);
                    App.Mw.LoadEstPlanPopoutWindowIfVisible(_currentPlanText);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error updating t-sql: " + ex.Message);
            }

            Debug.WriteLine("complete up exe plan deets " + sw.Elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Setting SelectedValue also updates the combo, whose selection handler loads that plan.
    /// </summary>
    private void SelectPlan(long? planId)
    {
        _selectedPlanId = planId;
        SelectedPlanCombo.SelectedValue = planId;
    }

    private void PlanSeries_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        App.AddFeatureUse("QueryStorePlanSeriesMouseLeftButtonDown");
        var series = (LineSeries)sender;

        // get the plan id surfaced on this particular series
        var label = series.Title.ToString();
        // Removes the 8-character "PlanID: " prefix: "PlanID: 42" gives "42", parsed to 42. A
        // title in another form makes Parse or Substring throw.
        label = label.Substring(8, label.Length - 8);
        var planId = long.Parse(label);
        // Reselecting the current plan is skipped, so the plan is not fetched again.
        if (planId != _selectedPlanId)
        {
            SelectPlan(planId);
        }
    }

    public void ExportExcel()
    {
        var vm = DataContext as IDbQueryStoreVM;
    }

    #endregion Private Methods
    #region Event Handlers
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshTopResources();

    /// <summary>
    /// Each click or key release in the grid reloads buckets for the active row with fresh data and
    /// resets the copy mode to selected cells.
    /// </summary>
    private void DataGridTopResources_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        App.GridCopyType = GridClipboardCopyType.SelectedCells;
        ShowQueryBuckets();
    }

    private void DataGridTopResources_KeyUp(object sender, KeyEventArgs e)
    {
        App.GridCopyType = GridClipboardCopyType.SelectedCells;
        ShowQueryBuckets();
    }

    private void DataGridTopResources_MouseMove(object sender, MouseEventArgs e) => Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);

    private void DataGridTopResources_MouseLeave(object sender, MouseEventArgs e) => Cursor = Cursors.Arrow;

    private void Cancel_Click(object sender, RoutedEventArgs e) => _vm.CancelTopResources();

    private void DataGrid_Copy_Click(object sender, EventArgs e)
    {
        UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
    }

    private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
    {
        UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
    }

    private void DataGrid_SelectAll_Click(object sender, EventArgs e)
    {
        App.GridCopyType = UIHelper.GridSelectAll(sender);
    }

    private void DataGrid_CSV_Click(object sender, EventArgs e)
    {
        UIHelper.CopyGridToCsvFile(sender, "DBQueries", "csv");
    }

    private void DataGrid_Excel_Click(object sender, EventArgs e)
    {
        UIHelper.CopyGridToCsvFile(sender, "DBQueries", "xlsx");
    }

    private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
    {
        Helper.ViewExportFileFolder();
    }

    /// <summary>
    /// Does nothing if already loaded or if grid persistence is off in settings; PersistUi saves
    /// under the same key.
    /// </summary>
    public void LoadUi()
    {
        if (_persistedLayoutLoaded || !Settings.Default.PersistGridUi)
        {
            return;
        }

        _persistedLayoutLoaded = true;
        App.LoadDataGridSettings(DataGridTopResources, "db-qs-top-resources");
    }

    internal void PersistUi()
    {
        App.SaveDataGridSettings(DataGridTopResources, "db-qs-top-resources");
    }

    private void LineNumbers_Click(object sender, EventArgs e)
    {
        App.AddFeatureUse("QueryStoreLineNumbersClick");
        if (StatementText.IsLineNumberMarginVisible)
        {
            StatementText.IsLineNumberMarginVisible = false;
            return;
        }

        StatementText.IsLineNumberMarginVisible = true;
    }

    /// <summary>
    /// Formats the text now shown, even when auto-format is off.
    /// </summary>
    private void Format_Click(object sender, EventArgs e)
    {
        ShowQueryText(_currentTsqlText, true);
    }

    /// <summary>
    /// Both toggle handlers start from the raw text, so unchecking fully restores the unformatted
    /// SQL.
    /// </summary>
    private void AutoFormatSqlCheck_Checked(object sender, RoutedEventArgs e)
    {
        App.AddFeatureUse("QueryStoreAutoFormatSqlCheck");
        ShowQueryText(_unformattedTsqlText, true);
    }

    private void AutoFormatSqlCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        App.AddFeatureUse("QueryStoreAutoFormatSqlUNCheck");
        ShowQueryText(_unformattedTsqlText, false);
    }

    private void SelectedPlanCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedPlanCombo.SelectedValue != null)
        {
            // The value is a plan id from the list built in ShowQueryBuckets; a null selection, as
            // when the list is replaced, is ignored.
            _selectedPlanId = (long)SelectedPlanCombo.SelectedValue;
            LoadSelectedEstimatedPlan();
        }
    }
    /// <summary>
    /// Fetches the plan for the selected query, plan id and database and shows it, also in the
    /// pop-out window if that is visible. Nothing happens without both a plan id and a query;
    /// errors are logged.
    /// </summary>
    private async void LoadSelectedEstimatedPlan()
    {
        if (_selectedPlanId == null || _selectedQueryStoreQuery == null)
        {
            Debug.WriteLine("how?");
            return;
        }
        try
        {
            _currentPlanText = await _vm.GetExePlan(_selectedQueryStoreQuery.QueryId, _selectedPlanId, _selectedQueryStoreQuery.DbName);
            if (!string.IsNullOrEmpty(_currentPlanText))
            {
                EstPlanControl1.LoadPlan(_currentPlanText);
                App.Mw.LoadEstPlanPopoutWindowIfVisible(_currentPlanText);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// An empty or null text hides the warning panel; any other text shows it.
    /// </summary>
    private void SetQsWarningUi(string warning)
    {
        if (string.IsNullOrEmpty(warning))
        {
            QSWarningPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            QSWarningPanel.Visibility = Visibility.Visible;
            QSWarningText.Text = warning;
        }
    }

    private void DateRangeSelector_RefreshButtonClick(object sender, EventArgs e)
    {
        RefreshTopResources();
    }

    /// <summary>
    /// Reloads Query Store properties and rebinds so the property fields show the new values.
    /// </summary>
    private async void RefreshPropsButton_Click(object sender, RoutedEventArgs e)
    {
        await _vm.GetQueryStoreProperties();
        DataContext = null;
        DataContext = _vm;
    }
    #region SpBlitz
    /// <summary>
    /// Refresh SpBlitz results by calling the RefreshSpBlitz method on the ViewModel.
    /// </summary>
    private void RefreshBlitzButton_Click(object sender, RoutedEventArgs e) => _vm.RefreshSpBlitz();
    /// <summary>
    /// Same action, but with a plain EventArgs signature for events that pass that type.
    /// </summary>
    private void RefreshBlitzButton_Click(object sender, EventArgs e) => _vm.RefreshSpBlitz();

    private void DataGridSpBlitz_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        App.GridCopyType = GridClipboardCopyType.SelectedCells;
        ShowHealthcheckPlan();
    }

    private void DataGridSpBlitz_KeyUp(object sender, KeyEventArgs e)
    {
        App.GridCopyType = GridClipboardCopyType.SelectedCells;
        ShowHealthcheckPlan();
    }
    /// <summary>
    /// Shows SQL text and plan XML taken straight from the active health-check row, with no view
    /// model call; an empty plan leaves the plan view cleared.
    /// </summary>
    private void ShowHealthcheckPlan()
    {
        App.AddFeatureUse("QueryStoreShowHealthChkPlan");
        _selectedPlanId = null;
        _currentPlanText = "";
        EstPlanControl1.ClearPlan();
        var item = (QueryStoreHealthCheck)DataGridSpBlitz.ActiveItem;
        if (item != null)
        {
            try
            {
                ShowQueryText(item.query_sql_text);
                _currentPlanText = item.query_plan_xml;
                if (!string.IsNullOrEmpty(_currentPlanText))
                {
                    EstPlanControl1.LoadPlan(_currentPlanText);
                    App.Mw.LoadEstPlanPopoutWindowIfVisible(_currentPlanText);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error updating t-sql: " + ex.Message);
            }

            Debug.WriteLine("complete up exe plan deets " + sw.Elapsed.TotalMilliseconds);
        }
    }
    #endregion

    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Opens the link in the system's default handler and marks the navigation handled so the
    /// control does not navigate itself.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        App.AddFeatureUse("Hyperlink to GitBlitz");
        Process.Start(new ProcessStartInfo("https://github.com/BrentOzarULTD/SQL-Server-First-Responder-Kit"));
        e.Handled = true;
    }

    /// <summary>
    /// Maps the combo item's text to a metric and a y-axis title, then redraws from cached buckets
    /// without querying again. Text that matches none of the three leaves the metric unchanged.
    /// </summary>
    private async void GraphMetricCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        var cb = ((ComboBoxItem)GraphMetricCombo.SelectedItem).Content.ToString();

        if (cb == "Total Ms")
        {
            _vm.QSGraphMetricType = QSGraphMetricType.TotalMs;
            XmYAxisBuckets.Title = "Milliseconds";
        }
        if (cb == "Avg Ms")
        {
            _vm.QSGraphMetricType = QSGraphMetricType.AvgMs;
            XmYAxisBuckets.Title = "Milliseconds";
        }
        if (cb == "Execution Count")
        {
            _vm.QSGraphMetricType = QSGraphMetricType.ExecutionCount;
            XmYAxisBuckets.Title = "Executions";
        }

        await ShowQueryBuckets(false);
    }

    /// <summary>
    /// Syncs the metric combo with the view model's metric type, e.g. after the data context
    /// changes.
    /// </summary>
    private void SetGraphMetricCombo()
    {
        if (_vm == null)
        {
            return;
        }
        if (_vm.QSGraphMetricType == QSGraphMetricType.TotalMs)
        {
            MetricOptionTotal.IsSelected = true;
        }
        if (_vm.QSGraphMetricType == QSGraphMetricType.AvgMs)
        {
            MetricOptionAvg.IsSelected = true;
        }
        if (_vm.QSGraphMetricType == QSGraphMetricType.ExecutionCount)
        {
            MetricOptionCount.IsSelected = true;
        }
    }

    /// <summary>
    /// On a new data context, syncs the metric combo and redraws from the buckets that view model
    /// already holds.
    /// </summary>
    private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        SetGraphMetricCombo();
        await ShowQueryBuckets(false);
    }

    private void QSStatusRefreshButton_Click(object sender, RoutedEventArgs e)=> RefreshQsStatus();

    #endregion

    private class SqlQueriesRefreshArgs
    {
        public priteZaCommon.Vm.IDbQueriesVM Vm;
        public SqlQueriesRefreshType RefreshType;
    }
}
