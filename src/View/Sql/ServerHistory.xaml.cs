/*
 * Loads and shows a baseline comparison of SQL Server history, clears and rebinds the view's
 * charts and grids, and keeps chart zoom in step across tabs. The comparison button turns the
 * loaded time window and a chosen offset into a shifted window and a list of yyyyMMdd day numbers,
 * which go to LoadComparison. UpdateComparisonCollections then binds every "...Baseline" series to
 * the history of the VM held in LoadedBaselineDataParams and rescales each chart's Y axis through
 * SetChartMaxYValue. UnbindAllControls and UnbindBaselines detach data by walking the visual tree,
 * and ToggleBaselineVisibility shows or hides baseline line series. The tab handler shares the
 * _selectedTabItem field to know which chart's zoom window to copy.
 */
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using priteZaCommon;
using priteZaCommon.Model;
using quateRo.ViewModel;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Axis = Infragistics.Controls.Charts.Axis;
using NumericYAxis = Infragistics.Controls.Charts.NumericYAxis;

namespace quateRo.View.Sql;

/// <summary>
///     Interaction logic for ServerHistory.xaml
/// </summary>
public partial class ServerHistory
{
    /// <summary>
    /// Builds the comparison window by moving the loaded window back by the offset chosen in
    /// CompareModeCombo, then asks LoadComparison for every calendar day that window touches. Any
    /// exception is logged and the load is skipped.
    /// </summary>
    private void LoadComparisonFromComboButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ServerHistoryVM vm = (ServerHistoryVM)DataContext;
            // The loaded window is read from the _vm field, not from the local vm cast from
            // DataContext.
            DateTime startTime = _vm.SqlHistoryData.LoadedStartTime;
            DateTime endTime = _vm.SqlHistoryData.LoadedEndTime;
            ComboBoxItem val = (ComboBoxItem)CompareModeCombo.SelectedItem;
            string val2 = val.Content.ToString();
            // A combo label not matched below leaves numOfHours at 0, so the comparison window is
            // the same as the loaded window.
            int numOfHours = 0;
            switch (val2)
            {
                case "1 Hour":
                    numOfHours = 1;
                    break;
                case "12 Hours":
                    numOfHours = 12;
                    break;
                case "1 Day":
                    numOfHours = 24;
                    break;
                case "1 Week":
                    numOfHours = 168;
                    break;
            }

            // Both ends shift by the same number of hours, so the comparison window keeps the
            // loaded window's length. With "1 Day", a window of 09:00 to 17:00 becomes 09:00 to
            // 17:00 on the day before.
            DateTime compareStart = startTime.AddHours(-1 * numOfHours);
            DateTime compareEnd = endTime.AddHours(-1 * numOfHours);
            // Days are sent as integers in yyyyMMdd form, and the start day always comes first.
            List<int> days = new List<int> { int.Parse(compareStart.ToString("yyyyMMdd")) };
            // When the shifted window crosses midnight, one more entry is added for each later
            // date up to and including compareEnd's date. A window of 22:00 to 02:00 yields two
            // day numbers; a window inside one date yields one.
            if (compareStart.Date != compareEnd.Date)
            {
                var end = compareStart.AddDays(1);
                while (end.Date <= compareEnd.Date)
                {
                    days.Add(int.Parse(end.ToString("yyyyMMdd")));
                    end = end.AddDays(1);
                }
            }

            LoadComparison(LoadedDataParams.InstanceName, days, compareStart, compareEnd);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Returns a new list with numOfDays added to each element; the input list is left as it is.
    /// </summary>
    private List<int> SubtractDays(List<int> days, int numOfDays)
    {
        return days.Select(x => x + numOfDays).ToList();
    }

    /// <summary>
    /// Detaches the view from its data: drops the VM's history, clears alerts, grids, plan controls
    /// and text editors, then nulls the source of every chart series and XamGrid found among the
    /// children. An exception is logged and the remaining steps are skipped.
    /// </summary>
    private void UnbindAllControls()
    {
        try
        {
            if (DataContext is ServerHistoryVM)
            {
                ServerHistoryVM vm = (ServerHistoryVM)DataContext;
                // The VM's history is cleared before DataContext is set to null below, while the
                // VM can still be reached through DataContext.
                if (vm.SqlHistoryData != null) vm.SqlHistoryData = null;
                vm = null;

                // _alerts is only cleared when a ServerHistoryVM was bound; the null-conditional
                // call does nothing if the field is null.
                _alerts?.Clear();
            }

            // The header is reset to plain "Alerts", dropping any text that was set for the
            // previous load.
            tabAlerts.Header = "Alerts";

            AlertsGrid.ItemsSource = null;
            dataGridSqlRequests.ItemsSource = null;
            dataGridBlockingSql.ItemsSource = null;
            dataGridWaits.ItemsSource = null;
            // The deadlock grid has both its DataContext and its ItemsSource cleared, so no
            // binding is left that still points at old data.
            dataGridDeadlocks.DataContext = null;
            dataGridDeadlocks.ItemsSource = null;
            dataGridFileSizes.ItemsSource = null;
            AlertPropertyGrid.DataContext = null;
            DataContext = null;

            BlockingEstPlanControl1.ClearPlan();
            EstPlanControl1.ClearPlan();
            StatementText.Document.InitializeText("");
            BlockingSqlText.Document.InitializeText("");
            // The deadlock XML viewer is pointed at a freshly written HTML file that holds a "No
            // Plan" placeholder, so no earlier deadlock graph stays on screen.
            WebControlXml.Source = new Uri(Helper.WriteHtmlFile("deadlock-xml",
                ExePlanHelper.BuildDeadlockXmlHtml("<p>No Plan</p>")));

            // Walks the view's children so that series and grids declared anywhere in the XAML are
            // reached without naming each one.
            var list = UIHelper.GetChildren(this);

            // Unbind all controls
            foreach (var childVisual in list)
            {
                // The checks are separate ifs, so a control that matches more than one of these
                // types is handled by each check that applies.
                if (childVisual is LineSeries)
                {
                    LineSeries series = (LineSeries)childVisual;
                    series.ItemsSource = null;
                }

                if (childVisual is AreaSeries)
                {
                    AreaSeries series = (AreaSeries)childVisual;
                    series.ItemsSource = null;
                }

                if (childVisual is StepAreaSeries)
                {
                    StepAreaSeries series = (StepAreaSeries)childVisual;
                    series.ItemsSource = null;
                }

                if (childVisual is StackedAreaSeries)
                {
                    StackedAreaSeries series = (StackedAreaSeries)childVisual;
                    series.ItemsSource = null;
                }

                if (childVisual is XamGrid)
                {
                    XamGrid grid = (XamGrid)childVisual;
                    grid.ItemsSource = null;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Clears the data of every line series whose name contains "BASELINE", in any case. Other
    /// series types and the non-baseline series keep their data.
    /// </summary>
    private void UnbindBaselines()
    {
        var list = UIHelper.GetChildren(this);

        // Unbind baseline chart items
        foreach (var childVisual in list)
            if (childVisual is LineSeries)
            {
                LineSeries series = (LineSeries)childVisual;
                if (series.Name.ToUpper().Contains("BASELINE")) series.ItemsSource = null;
            }
    }

    /// <summary>
    /// Sets each numeric Y axis of the chart to run from min up to the largest value found across
    /// its series, raised to minimumY when given. For example, series maxima of 3 and 2 with
    /// minimumY 5 give an axis from 0 to 5.
    /// </summary>
    private void SetChartMaxYValue(XamDataChart chart, double min, double? minimumY = null)
    {
        var values = new List<double>();
        foreach (var series in chart.Series)
        {
            // Series whose names contain "MARKER" are skipped, so they do not count toward the
            // axis maximum.
            if (series.Name.ToUpper().Contains("MARKER")) continue;
            // If any other series is not bound to a List<KeyValuePair<DateTime, double>>, the
            // method returns at once and leaves the axes unchanged.
            if (!(series.ItemsSource is List<KeyValuePair<DateTime, double>>)) return;
            var source = (List<KeyValuePair<DateTime, double>>)series.ItemsSource;
            // Empty lists add nothing. If no series adds a value, values.Max throws and the
            // exception goes back to the caller.
            if (source.Count > 0) values.Add(GetMaxListKvpValue(source));
        }

        var maxY = values.Max();
        if (minimumY.HasValue) //Enforce a minimum so small values don't give tiny graphs.
            if (maxY < minimumY)
                maxY = (double)minimumY;

        foreach (var axis in chart.Axes)
            if (axis is NumericYAxis)
            {
                var numericAxis = (NumericYAxis)axis;
                numericAxis.MaximumValue = maxY;
                numericAxis.MinimumValue = min;
            }
    }

    /// <summary>
    /// Binds every baseline series and category axis to the history of the VM in
    /// LoadedBaselineDataParams, builds the two derived baseline lists, and rescales the charts.
    /// The finally block clears the requested alert time and alert on App.Mw whether the method
    /// returns normally or throws.
    /// </summary>
    private void UpdateComparisonCollections()
    {
        ServerHistoryVM thisVm = LoadedBaselineDataParams.VM;
        BaselineVm = thisVm;
        // The baseline series below read the baseline's history, not the loaded one.
        var _vm = thisVm;

        try
        {
            // The work runs under a lock on the baseline VM, so other code that locks the same VM
            // cannot run at the same time.
            lock (thisVm)
            {
                // ##############  CONFIGURATION - CHART COLORS  --BEGIN ##################
                SeriesBufferPages.Series[0].Brush = ChartConnections.Brushes[2];
                SeriesBufferPages.Series[0].Outline = ChartConnections.Brushes[2];
                SeriesBufferPages.Series[1].Brush = ChartConnections.Brushes[4];
                SeriesBufferPages.Series[1].Outline = ChartConnections.Brushes[4];
                SeriesBufferPages.Series[2].Brush = ChartConnections.Brushes[5];
                SeriesBufferPages.Series[2].Outline = ChartConnections.Brushes[5];
                //  ##############  CONFIGURATION - CHART COLORS  --END  ##########
                double brightness = 0.8;
                // Zoom is reset before the new data is bound, so every chart opens on the full
                // range.
                UIHelper.ResetChartZooms(this);


                //// HISTORY - Server Connection Activity

                var dataActiveConnections = _vm.SqlHistoryData.ListActiveConnections.ToList();

                SeriesAllConnsBaseline.ItemsSource = _vm.SqlHistoryData.ListAllConnections;
                SeriesActiveConnsBaseline.ItemsSource = _vm.SqlHistoryData.ListActiveConnections;
                SeriesBlockedConnsBaseline.ItemsSource = _vm.SqlHistoryData.ListBlockedConnections;
                SeriesBlockingConnsBaseline.ItemsSource = _vm.SqlHistoryData.ListBlockingConnections;

                //// HISTORY - Cpu Time
                XmXAxisCpuBaseline.ItemsSource = _vm.SqlHistoryData.ListCpu;
                XmXAxisRBBaseline.ItemsSource = _vm.SqlHistoryData.ListNonSqlCpuPc;
                SeriesRingBufferSqlBaseline.ItemsSource = _vm.SqlHistoryData.ListSqlCpuPc;


                //// HISTORY - Transactions/Sec
                XmXAxisTransBaseline.ItemsSource = _vm.SqlHistoryData.ListTransactionsSec;
                SeriesTransSecBaseline.ItemsSource = _vm.SqlHistoryData.ListTransactionsSec;
                // SetBrightness is given the series' current brush and the result is assigned back
                // to it; the same pattern is used for TempDB, Available MB and Physical Memory
                // below.
                SeriesTransSecBaseline.Brush =
                    UIHelper.SetBrightness(SeriesTransSecBaseline.Brush, 0.6);

                //// HISTORY - Disk I/O
                XmXAxisDiskIoBaseline.ItemsSource = _vm.SqlHistoryData.ListReads;
                SeriesIoReadsBaseline.ItemsSource = _vm.SqlHistoryData.ListReads;
                SeriesIoWritesBaseline.ItemsSource = _vm.SqlHistoryData.ListWrites;


                //// HISTORY - Buffer Manager Activity
                XmXAxisBABaseline.ItemsSource = _vm.SqlHistoryData.ListBufferPageLookupsSec;
                SeriesBufferPageLookupsBaseline.ItemsSource =
                    _vm.SqlHistoryData.ListBufferPageLookupsSec;
                SeriesBufferLazyWritesBaseline.ItemsSource = _vm.SqlHistoryData.ListBufferLazyWritesSec;
                SeriesBufferReadaheadPagesBaseline.ItemsSource =
                    _vm.SqlHistoryData.ListBufferReadaheadPagesSec;

                //// HISTORY - Compilations
                XmXAxisCompsBaseline.ItemsSource = _vm.SqlHistoryData.ListBatchRequests;
                SeriesBatchRequestsBaseline.ItemsSource = _vm.SqlHistoryData.ListBatchRequests;
                SeriesCompilationsBaseline.ItemsSource = _vm.SqlHistoryData.ListSqlCompilations;
                SeriesReCompilationsBaseline.ItemsSource = _vm.SqlHistoryData.ListSqlReCompilations;

                //// HISTORY - TempDB
                var computedList = new List<KeyValuePair<DateTime, double>>();
                // The TempDB series plots total minus free for each timestamp in the free list.
                // For example, 500 total and 120 free give 380. First throws if
                // ListTempDbLogUsedMb has no entry with the same timestamp, and that ends the
                // whole update in the catch.
                foreach (var free in _vm.SqlHistoryData.ListTempDbLogFreeMb)
                {
                    var total = _vm.SqlHistoryData.ListTempDbLogUsedMb.First(x => x.Key == free.Key);
                    var diffValue = total.Value - free.Value;
                    var newkvp = new KeyValuePair<DateTime, double>(free.Key, diffValue);
                    computedList.Add(newkvp);
                }

                XmXAxisTempBaseline.ItemsSource = _vm.SqlHistoryData.ListTempDbLogFreeMb;
                SeriesTempDbLogTotalBaseline.ItemsSource = _vm.SqlHistoryData.ListTempDbLogUsedMb;
                SeriesTempDbLogUsedBaseline.ItemsSource = computedList;
                SeriesTempDbLogUsedBaseline.Brush =
                    UIHelper.SetBrightness(SeriesTempDbLogUsedBaseline.Brush, 0.4);

                //// HISTORY - Network I/O
                XmXAxisNetworkIoBaseline.ItemsSource = _vm.SqlHistoryData.ListPacketsReceived;
                SeriesNetworkReceivedBaseline.ItemsSource = _vm.SqlHistoryData.ListPacketsReceived;
                SeriesNetworkSentBaseline.ItemsSource = _vm.SqlHistoryData.ListPacketsSent;
                SeriesNetworkErrorsBaseline.ItemsSource = _vm.SqlHistoryData.ListPacketErrors;

                //// HISTORY - Index Access Activity
                XmXAxisIABaseline.ItemsSource = _vm.SqlHistoryData.ListIndexLookups;
                SeriesIndexLookupsBaseline.ItemsSource = _vm.SqlHistoryData.ListIndexLookups;
                SeriesIndexScansBaseline.ItemsSource = _vm.SqlHistoryData.ListIndexScans;
                SeriesIndexSeeksBaseline.ItemsSource = _vm.SqlHistoryData.ListIndexSeeks;
                SeriesIndexUpdatesBaseline.ItemsSource = _vm.SqlHistoryData.ListIndexUpdates;

                //// HISTORY - Buffer Cache Hit Ratio
                XmXAxisHRBaseline.ItemsSource = _vm.SqlHistoryData.ListBufferCacheHitRatio;
                SeriesBufferRatioBaseline.ItemsSource = _vm.SqlHistoryData.ListBufferCacheHitRatio;
                SeriesPlanRatioBaseline.ItemsSource = _vm.SqlHistoryData.ListPlanCacheHitRatio;

                //// HISTORY - OS Metrics: Available MB
                XmXAxisOSBaseline.ItemsSource = _vm.SqlHistoryData.ListOsAvailableMb;
                SeriesOsAvailableMbBaseline.ItemsSource = _vm.SqlHistoryData.ListOsAvailableMb;
                SeriesOsAvailableMbBaseline.Brush =
                    UIHelper.SetBrightness(SeriesOsAvailableMbBaseline.Brush, 0.5);

                //// HISTORY - Data Movement Activity

                XmXAxisDMBaseline.ItemsSource = _vm.SqlHistoryData.ListBulkCopyThroughputSec;
                SeriesBulkCopyThroughputBaseline.ItemsSource =
                    _vm.SqlHistoryData.ListBulkCopyThroughputSec;
                SeriesBackupRestoreThroughputBaseline.ItemsSource =
                    _vm.SqlHistoryData.ListBackupRestoreThroughputSec;
                SeriesShrinkDataMovementMBBaseline.ItemsSource =
                    _vm.SqlHistoryData.ListShrinkDataMovementBytesSec;

                //// HISTORY - Deadlocks [NEW]
                XmXAxisDLBaseline.ItemsSource = _vm.SqlHistoryData.ListDeadLocksSec;
                SeriesDeadLocksBaseline.ItemsSource = _vm.SqlHistoryData.ListDeadLocksSec;

                //// HISTORY - Physical Mem (in use by SQL Server)
                XmXAxisMbBaseline.ItemsSource = _vm.SqlHistoryData.ListPhysicalMemoryInUseMb;
                SeriesPhysicalMemoryInUseMbBaseline.ItemsSource =
                    _vm.SqlHistoryData.ListPhysicalMemoryInUseMb;
                // The baseline brush is based on the live SeriesPhysicalMemInUse brush, not on its
                // own brush, so its shade follows the live series' color.
                SeriesPhysicalMemoryInUseMbBaseline.Brush =
                    UIHelper.SetBrightness(SeriesPhysicalMemInUse.Brush, brightness);

                //  HISTORY - Buffer Utilization (Total MB)


                TotalBufferList = new List<KeyValuePair<DateTime, double>>();
                // For each timestamp in the free pages list, adds the database, free, reserved and
                // stolen values that have the same timestamp. For example, 100, 20, 5 and 10 give
                // 135. A list with no entry for that time adds nothing, because FirstOrDefault
                // then returns the default pair.
                foreach (var entry in _vm.SqlHistoryData.ListBufferFreePages)
                {
                    double val = 0;

                    var checkExists =
                        _vm.SqlHistoryData.ListBufferDatabasePages.FirstOrDefault(x => x.Key == entry.Key);
                    if (!checkExists.Equals(default(KeyValuePair<DateTime, double>))) val += checkExists.Value;

                    // This lookup searches the list being looped over, so it finds the first entry
                    // with that timestamp; with duplicate timestamps, each one picks up the first
                    // entry's value.
                    checkExists = _vm.SqlHistoryData.ListBufferFreePages.FirstOrDefault(x => x.Key == entry.Key);
                    if (!checkExists.Equals(default(KeyValuePair<DateTime, double>))) val += checkExists.Value;

                    checkExists =
                        _vm.SqlHistoryData.ListBufferReservedPages.FirstOrDefault(x => x.Key == entry.Key);
                    if (!checkExists.Equals(default(KeyValuePair<DateTime, double>))) val += checkExists.Value;

                    checkExists = _vm.SqlHistoryData.ListBufferStolenPages.FirstOrDefault(x => x.Key == entry.Key);
                    if (!checkExists.Equals(default(KeyValuePair<DateTime, double>))) val += checkExists.Value;

                    TotalBufferList.Add(new KeyValuePair<DateTime, double>(entry.Key, val));
                }

                XmXAxisBPBaseline.ItemsSource = TotalBufferList;
                SeriesBufferTotalMbBaseline.ItemsSource = TotalBufferList;


                // ##########  OVERLAY CHARTS - MUTATE TO SET SHARED DOMAIN AXIS--BEGIN ###################
                var averageList = new List<double>();

                // Each chart gets a floor of 0 and its own smallest allowed maximum, so charts
                // with small values are not drawn with a tiny scale. An exception from
                // SetChartMaxYValue stops the charts after it from being rescaled.
                SetChartMaxYValue(ChartConnections, 0, 5);
                SetChartMaxYValue(ChartCpuIg, 0, 1);
                SetChartMaxYValue(ChartTransactionsSec, 0, 305);
                SetChartMaxYValue(ChartDiskIO, 0, 1);
                SetChartMaxYValue(ChartBufferActivity, 0, 1);
                SetChartMaxYValue(ChartCompilations, 0, 1);
                SetChartMaxYValue(ChartNetworkIo, 0, 1);
                // The hit-ratio axis gets a fixed maximum of 103 instead of being computed from
                // its data.
                XmYAxisHitRatios.MaximumValue = 103;
                SetChartMaxYValue(ChartIndexActivity, 0, 1);
                SetChartMaxYValue(ChartDataMovement, 0, 1);
                SetChartMaxYValue(ChartOsAvailableMb, 0, 11);
                SetChartMaxYValue(ChartPhysicalMemInUse, 0, 11);
                SetChartMaxYValue(ChartDeadlocksServerDash, 0, 1);
            }

            return;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
            _logger.Error(ex);
        }
        finally
        {
            App.Mw.PerfHistoryRequestedAlertTime = null;
            App.Mw.PerfHistoryRequestedAlert = null;
        }
    }

    private void ShowBaselineCheck_Checked(object sender, RoutedEventArgs e)
    {
        ToggleBaselineVisibility(true);
    }

    private void ShowBaselineCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        ToggleBaselineVisibility(false);
    }

    /// <summary>
    /// Shows or hides every line series whose name contains "BASELINE", in any case. Hidden is used
    /// instead of Collapsed, so each series keeps its place in layout while it is not drawn.
    /// </summary>
    public void ToggleBaselineVisibility(bool flag)
    {
        var source = UIHelper.GetChildren(this);
        {
            // Show or hide baseline series
            foreach (var childVisual in source)
                if (childVisual is LineSeries)
                {
                    LineSeries series = (LineSeries)childVisual;
                    if (series.Name.ToUpper().Contains("BASELINE"))
                    {
                        series.Visibility = flag ? Visibility.Visible : Visibility.Hidden;
                    }
                }
        }
    }


    #region "Tabbing"

    /// <summary>
    /// Records which tab was opened and copies the zoom window from the previously selected tab's
    /// chart onto the new tab's chart, then updates _selectedTabItem. _selectedTabItem must already
    /// hold a tab when this runs, because its Name is read first.
    /// </summary>
    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Debug.WriteLine("_selectedTabItem == " + _selectedTabItem.Name);

        // The dashboard check is a separate if from the chain below; when the dashboard is
        // selected, none of the else-if branches match, so only this block runs.
        if (tabDashboard.IsSelected)
        {
            App.AddFeatureUse("HistTabDashboard");
            if (_selectedTabItem == tabActive)
                ChartConnections.WindowRect = ChartActiveSql.WindowRect;
            if (_selectedTabItem == tabBlocking)
                ChartConnections.WindowRect = ChartBlockingSql.WindowRect;
            if (_selectedTabItem == tabWaits)
                ChartConnections.WindowRect = ChartWaits.WindowRect;
            if (_selectedTabItem == tabMemory)
                ChartConnections.WindowRect = ChartMemUse.WindowRect;

            //Set our new selected tab item
            _selectedTabItem = tabDashboard;
        }

        // The deadlocks, file sizes and I/O performance tabs have no main chart to sync, so only
        // the feature use and the selected tab are recorded.
        if (tabDeadlocks.IsSelected)
        {
            App.AddFeatureUse("HistTabDeadlocks");
            _selectedTabItem = tabDeadlocks;
        }
        else if (tabBlocking.IsSelected)
        {
            App.AddFeatureUse("HistTabBlocking");
            //Sync charts with the previously selected tab
            if (_selectedTabItem == tabActive) ChartBlockingSql.WindowRect = ChartActiveSql.WindowRect;
            if (_selectedTabItem == tabDashboard)
                ChartBlockingSql.WindowRect = ChartConnections.WindowRect;
            if (_selectedTabItem == tabWaits) ChartBlockingSql.WindowRect = ChartWaits.WindowRect;
            if (_selectedTabItem == tabMemory) ChartBlockingSql.WindowRect = ChartMemUse.WindowRect;

            //Set our new selected tab item
            _selectedTabItem = tabBlocking;
        }
        else if (tabWaits.IsSelected)
        {
            App.AddFeatureUse("HistTabWaits");
            //Sync charts with the previously selected tab
            if (_selectedTabItem == tabActive) ChartWaits.WindowRect = ChartActiveSql.WindowRect;
            if (_selectedTabItem == tabDashboard) ChartWaits.WindowRect = ChartConnections.WindowRect;
            if (_selectedTabItem == tabBlocking) ChartWaits.WindowRect = ChartBlockingSql.WindowRect;
            if (_selectedTabItem == tabMemory) ChartWaits.WindowRect = ChartMemUse.WindowRect;

            //Set our new selected tab item
            _selectedTabItem = tabWaits;
        }
        else if (tabActive.IsSelected)
        {
            Debug.WriteLine("tabActive.IsSelected");
            App.AddFeatureUse("HistTabActiveSql");
            //Sync charts with the previously selected tab
            if (_selectedTabItem == tabWaits) ChartActiveSql.WindowRect = ChartWaits.WindowRect;
            if (_selectedTabItem == tabDashboard) ChartActiveSql.WindowRect = ChartConnections.WindowRect;
            if (_selectedTabItem == tabBlocking) ChartActiveSql.WindowRect = ChartBlockingSql.WindowRect;
            if (_selectedTabItem == tabMemory) ChartActiveSql.WindowRect = ChartMemUse.WindowRect;

            //Set our new selected tab item
            _selectedTabItem = tabActive;
        }
        else if (tabMemory.IsSelected)
        {
            App.AddFeatureUse("HistTabMemory");
            Debug.WriteLine("----MEMORY TAB SELECTED!!");
            //Sync charts with the previously selected tab
            if (_selectedTabItem == tabActive) ChartMemUse.WindowRect = ChartActiveSql.WindowRect;
            if (_selectedTabItem == tabDashboard) ChartMemUse.WindowRect = ChartConnections.WindowRect;
            if (_selectedTabItem == tabBlocking) ChartMemUse.WindowRect = ChartBlockingSql.WindowRect;
            if (_selectedTabItem == tabWaits) ChartMemUse.WindowRect = ChartWaits.WindowRect;

            //Set our new selected tab item
            _selectedTabItem = tabMemory;
        }
        else if (tabFileSizes.IsSelected)
        {
            App.AddFeatureUse("HistTabFileSizes");
            //Set our new selected tab item
            _selectedTabItem = tabFileSizes;
        }
        else if (tabIoPerformance.IsSelected)
        {
            App.AddFeatureUse("HistTabIOPerf");
            //Set our new selected tab item
            _selectedTabItem = tabIoPerformance;
        }

        // A new one-shot timer is created on each selection change. It calls UpdateChartTicks
        // once, 500 ms later, and then stops itself, so the newly shown charts have had time to
        // lay out first.
        var t = new System.Windows.Threading.DispatcherTimer();
        t.Interval = new TimeSpan(0, 0, 0, 0, 500);
        t.Tick += new EventHandler((object s, EventArgs e2) =>
        {
            UpdateChartTicks();
            t.Stop();
        });
        t.Start();
    }

    private void TabControlMain_Unselected(object sender, RoutedEventArgs e)
    {
    }

    #endregion

    #region Navigation

    /// <summary>
    /// Clicking the errors chart selects the item at index 2 of TabControlSql. This depends on the
    /// order of the tabs in the XAML.
    /// </summary>
    private void ChartErrors_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        TabItem errorsTab = (TabItem)TabControlSql.Items[2];
        errorsTab.IsSelected = true;
    }

    #endregion

    /// <summary>
    /// Each released key in the file sizes grid rebuilds the file size chart, so the chart follows
    /// the grid's current selection.
    /// </summary>
    private void dataGridFileSizes_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        SetFileSizeChartData();
    }
}
