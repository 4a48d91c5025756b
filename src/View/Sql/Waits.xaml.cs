/*
 * Shows SQL Server wait statistics in three grids (total, current and accumulating waits) with a
 * pie chart beside each and a waits-over-time chart, all bound to lists on an IWaitsVM held in
 * DataContext. UpdateUi queues work on the dispatcher that rebinds the grids and charts,
 * recomputes each pie chart's Others threshold and sets the time chart's Y maximum. ToggleUpdate
 * switches the grids between the live view-model lists and snapshot copies, and stops or restarts
 * view-model refreshing to match. Clicks and key presses on grid rows, and clicks on pie slices,
 * pass a wait type through GetWaitTotal to UpdateWaitsDescriptionData, which fills the description
 * panel from App.WaitInfoHelper. UnbindControls detaches HandleSqlServerRefresh from DataRefreshed
 * and clears every binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Diagnostics;
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.DTO.Sql;
using quateRo.ViewModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using quateRo.ViewModel.Sql;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for Waits.xaml
    /// </summary>
    public partial class Waits : UserControl, IExcelExportable
    {
        #region Fields

        /// <summary>
        /// Snapshot lists built by ToggleUpdate when pausing. Whether dataGridTotalWaits is bound
        /// to StaticListTotalWaits is the paused-state test. If the grid has no ItemsSource yet and
        /// this field is still null, the two match, so the first toggle takes the resume branch.
        /// </summary>
        List<WaitTotal> StaticListTotalWaits;
        List<WaitChange> StaticListCurrentWaits;
        List<WaitChange> StaticListAccumulatingWaits;
        List<priteZaCommon.DTO.Sql.Request> StaticListRequests;

        /// <summary>
        /// Set once by LoadUi so that later calls return at once.
        /// </summary>
        bool _persistedLayoutLoaded;

        #endregion

        /// <summary>
        /// Each is one twentieth of the summed slice times for its pie chart, recomputed on every
        /// UpdateUi run.
        /// </summary>
        public long OthersThreshold { get; set; }
        public long CurrentThreshold { get; set; }
        public long AccumulatingThreshold { get; set; }

        #region Constructor
        
        public Waits()
        {
            InitializeComponent();
            if (App.IsAppWhiteLabel)
            {
                PriteZaMetricsHubText.Visibility = Visibility.Collapsed;
            }
            // A single zero-valued "Loading" slice gives the total pie chart an item to show
            // before the first refresh replaces its source.
            StaticTotalWaitForPieChartList.Add(new WaitForPieChart(){ WaitType = "Loading", TimeMs = 0, WaitTypePlusPc = "" });

            totalWaitsPieChart.ItemsSource = StaticTotalWaitForPieChartList;            
        }
        #endregion

        /// <summary>
        /// Field initializers run before the constructor body, so this list already exists when the
        /// constructor adds to it, even though it is declared below the constructor.
        /// </summary>
        public List<WaitForPieChart> StaticTotalWaitForPieChartList = new List<WaitForPieChart>();

        /// <summary>
        /// Clears every grid and pie chart source so that the controls stop holding the view-model
        /// lists. Clear these before DataContext is dropped.
        /// </summary>
        public void UnbindControls()
        {
            dataGridTotalWaits.ItemsSource = null;
            totalWaitsPieChart.ItemsSource = null;

            dataGridCurrentWaits.ItemsSource = null;
            CurrentWaitsPieChart.ItemsSource = null;

            dataGridAccumulatingWaits.ItemsSource = null;
            AccumulatingWaitsPieChart.ItemsSource = null;

            // The type test also rejects a null DataContext. The handler must be removed before
            // DataContext is cleared, because afterwards the view model can no longer be reached
            // to unsubscribe.
            if (this.DataContext != null && this.DataContext is IWaitsVM)
            {
                IWaitsVM vm = (IWaitsVM)this.DataContext;
                vm.DataRefreshed -= HandleSqlServerRefresh;
            }
            this.DataContext = null;
        }
        public void ExportExcel()
        {
            IWaitsVM vm = (IWaitsVM)this.DataContext;            

        }



        #region Events and Event Handlers
        #region ToggleUpdate()
        /// <summary>
        /// Toggles Updates
        /// </summary>
        public void ToggleUpdate()
        {
            // A DataContext that is not an IWaitsVM makes this cast throw. A null DataContext
            // makes the first vm access below throw.
            IWaitsVM vm = (IWaitsVM)this.DataContext;
            // Pause the Events
            if (dataGridTotalWaits.ItemsSource != StaticListTotalWaits)
            {
                // Fresh lists are made on each pause, so an earlier snapshot object is never
                // refilled while something may still reference it.
                StaticListTotalWaits = new List<WaitTotal>();
                StaticListCurrentWaits = new List<WaitChange>();
                StaticListAccumulatingWaits = new List<WaitChange>();
                StaticListRequests = new List<priteZaCommon.DTO.Sql.Request>();

                // Clear Old Items
                StaticListTotalWaits.Clear();
                StaticListCurrentWaits.Clear();
                StaticListAccumulatingWaits.Clear();
                StaticListRequests.Clear();

                // Copy the live items
                foreach (WaitTotal wait in vm.ListTotalWaits)
                {
                    // Rows are rebuilt as new objects so the frozen grids show the values at pause
                    // time. CalcTotals is run on each copy here, as it is on the copies made by
                    // GetWaitTotal.
                    WaitTotal totalWait = new WaitTotal(wait.WaitType, wait.PcOfAllWaitTypes, wait.WaitTime, wait.SignalWaitTime, wait.MaxWaitTime, wait.WaitingTasksCount, wait.PcOfMonitoredWaitTypes);
                    totalWait.CalcTotals();
                    StaticListTotalWaits.Add(totalWait);
                }

                foreach (WaitChange wait in vm.ListCurrentWaits)
                {
                    // Only WaitType and WaitTime are carried into the snapshot rows.
                    StaticListCurrentWaits.Add(new WaitChange() { WaitType = wait.WaitType, WaitTime = wait.WaitTime });
                }

                foreach (WaitChange wait in vm.ListAccumulatingWaits)
                {
                    StaticListAccumulatingWaits.Add(new WaitChange() { WaitType = wait.WaitType, WaitTime = wait.WaitTime });
                }

                foreach (priteZaCommon.DTO.Sql.Request request in vm.ListRequests)
                {
                    StaticListRequests.Add(new priteZaCommon.DTO.Sql.Request()
                    {
                        BlockingSpid = request.BlockingSpid,
                        DbName = request.DbName,
                        LastWaitType = request.LastWaitType,
                        LogicalReads = request.LogicalReads,
                        Query = request.Query,
                        Reads = request.Reads,
                        SchedulerId = request.SchedulerId,
                        SessionId = request.SessionId,
                        StartTime = request.StartTime,
                        Status = request.Status,
                        User = request.User,
                        Writes = request.Writes,
                        WaitType = request.WaitType,
                        WaitTime = request.WaitTime
                    });
                }

                // Bind to the copies
                dataGridTotalWaits.ItemsSource = StaticListTotalWaits;
                // Only the three grids switch to snapshots. The pie charts and the time chart keep
                // the sources UpdateUi last gave them.
                dataGridCurrentWaits.ItemsSource = StaticListCurrentWaits;
                dataGridAccumulatingWaits.ItemsSource = StaticListAccumulatingWaits;

                // Pause Updates
                vm.StopRefreshing();
            }
            else
            {                
                // Bind to the live collections
                dataGridTotalWaits.ItemsSource = vm.ListTotalWaits;
                // Rebinding to the very list instances the view model refreshes is what makes the
                // next toggle see the grids as unpaused.
                dataGridCurrentWaits.ItemsSource = vm.ListCurrentWaits;
                dataGridAccumulatingWaits.ItemsSource = vm.ListAccumulatingWaits;

                // Restart Updates
                vm.StartRefreshing();
            }

        }
        #endregion

        private void PauseUpdate_Click(object sender, RoutedEventArgs e)
        {
            ToggleUpdate();
        }
        #region dataGridWaits_Sorting
        /// <summary>
        /// Dispatcher.Invoke called from the UI thread runs at once, so the wait cursor shows as
        /// soon as sorting starts. The reset is queued at ApplicationIdle, so it runs only after
        /// the sort and re-render have drained the dispatcher queue.
        /// </summary>
        private void dataGridWaits_Sorting(object sender, DataGridSortingEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(delegate
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }));
            this.Dispatcher.BeginInvoke(new Action(() => Mouse.OverrideCursor = null), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        }
        #endregion

        

        #region ResetAccumulator_Click

        /// <summary>
        /// Clears the view model's accumulated waits, then sets the grid source to null and back so
        /// it re-reads the list. Because refreshing restarts, a later UpdateUi rebinds the total
        /// and current grids to the live lists, so a reset while paused also ends the pause.
        /// </summary>
        private void ResetAccumulator_Click(object sender, RoutedEventArgs e)
        {
            IWaitsVM vm = (IWaitsVM)this.DataContext;
            vm.ClearAccumulatingWaits();
            dataGridAccumulatingWaits.ItemsSource = null;
            dataGridAccumulatingWaits.ItemsSource = vm.ListAccumulatingWaits;
            vm.StartRefreshing();
        }
        #endregion

        #region TabControl_SelectionChanged 
        /// <summary>
        /// Records feature use for the accumulating and current tabs only; selecting any other tab
        /// records nothing.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabAccumulating.IsSelected)
                App.AddFeatureUse("WaitsAccumulating");
            else if (tabCurrent.IsSelected)
                App.AddFeatureUse("WaitsCurrent");
        }

        #endregion

        #region Grid Mouse/Key Events

        /// <summary>
        /// Sets the copy mode back to selected cells, which undoes an earlier select-all, then
        /// shows the active row. A null ActiveItem casts to null and is ignored by
        /// UpdateWaitsDescriptionData.
        /// </summary>
        private void dataGridTotalWaits_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            WaitTotal waitTotals = (WaitTotal)dataGridTotalWaits.ActiveItem;
            UpdateWaitsDescriptionData(waitTotals);
        }

        private void dataGridTotalWaits_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            WaitTotal waitTotals = (WaitTotal)dataGridTotalWaits.ActiveItem;
            UpdateWaitsDescriptionData(waitTotals);
        }

        /// <summary>
        /// Null input returns before anything changes, leaving the panel as it was. For a type
        /// unknown to App.WaitInfoHelper, only the name and "Unknown Type" are written, and the
        /// Metrics lines keep the previous selection's text. Global values use default string
        /// conversion. The server's share uses N2, so 12.345 shows as 12.35 with the current
        /// culture's separators.
        /// </summary>
        private void UpdateWaitsDescriptionData(WaitTotal wt)
        {
            if (wt == null) return;
            App.AddFeatureUse("WaitsTotlDescBox");

            WaitNameText.Text = wt.WaitType;

            WaitStatInfo ws = App.WaitInfoHelper.LookupWaitStat(wt.WaitType);
            if (ws == null)
            {
                TotalWaitsDescriptionTextBlock.Text = "Unknown Type";
                return;
            }

            TotalWaitsDescriptionTextBlock.Text = ws.Description;

            MetricsWaitType.Text = wt.WaitType;
            MetricsOccurances.Text = "Occurs on " + ws.PcOfServers + "% of SQL Servers";
            MetricsAvgWaitTime.Text = "Avg wait time Ms: global " + ws.AvgWaitTime + ", this server " + wt.AvgWaitTime;
            MetricsAvgSignalWaitTime.Text = "Avg signal wait time Ms: global " + ws.AvgSignalWaitTime + ", this server " + wt.AvgSignalWaitTime;
            MetricsAvgResourceWaitTime.Text = "Avg resource wait time Ms: global " + ws.AvgResourceWaitTime + ", this server " + wt.AvgResourceWaitTime;
            MetricsAvgPcOfWaitTime.Text = "Avg % of server wait time: global " + ws.AvgPcOfMonitoredWaitTypes + ", this server " + wt.PcOfMonitoredWaitTypes.ToString("N2");
            
        }
        /// <summary>
        /// Feature use is counted on every click or key press, even when no row is active. Any
        /// exception, such as ActiveItem not being a WaitChange, is written to debug output and the
        /// panel is left unchanged.
        /// </summary>
        private void UpdateCurrentWaitsDescriptionBox()
        {
            App.AddFeatureUse("WaitsCurrDescBox");

            try
            {
                WaitChange wc = (WaitChange)dataGridCurrentWaits.ActiveItem;
                if (wc == null) return;
                // A wait type that has no row in the total list gives null here, so nothing is
                // shown.
                UpdateWaitsDescriptionData(GetWaitTotal(wc.WaitType));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);                
            }

        }

        /// <summary>
        /// Searches the live view-model list, not the paused snapshot, and returns a copy of the
        /// first row whose WaitType matches. CalcTotals runs on that copy, so the panel's averages
        /// come from it. Returns null when there is no match.
        /// </summary>
        private WaitTotal GetWaitTotal(string type)
        {
            IWaitsVM vm = (IWaitsVM)this.DataContext;

            foreach (WaitTotal wt in vm.ListTotalWaits)
            {
                if (wt.WaitType == type)
                {
                    WaitTotal copy = new WaitTotal(wt.WaitType, wt.PcOfAllWaitTypes, wt.WaitTime, wt.SignalWaitTime, wt.MaxWaitTime, wt.WaitingTasksCount, wt.PcOfMonitoredWaitTypes);
                    copy.CalcTotals();
                    return copy;
                }
            }

            return null;
        }

        /// <summary>
        /// Same flow as the current-waits box, but reads the accumulating grid's active row.
        /// </summary>
        private void UpdateAccumulatingWaitsDescriptionBox()
        {
            App.AddFeatureUse("WaitsAccumDescBox");

            try
            {
                WaitChange wc = (WaitChange)dataGridAccumulatingWaits.ActiveItem;
                if (wc == null) return;
               
                UpdateWaitsDescriptionData(GetWaitTotal(wc.WaitType));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);                
            }
        }

        private void dataGridCurrentWaits_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateCurrentWaitsDescriptionBox();
        }

        private void dataGridCurrentWaits_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateCurrentWaitsDescriptionBox();
        }

        private void dataGridAccumulatingWaits_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateAccumulatingWaitsDescriptionBox();
        }

        private void dataGridAccumulatingWaits_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateAccumulatingWaitsDescriptionBox();
        }
        #endregion
        
        #region ServerNameText_MouseDown
        private void ServerNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            IWaitsVM vm = (IWaitsVM)this.DataContext;
        }
        #endregion


        #endregion



        #region UpdateUi() Old waits data

        /// <summary>
        /// Refreshes that arrive while the control is hidden are skipped. The control catches up on
        /// the first refresh after it becomes visible.
        /// </summary>
        public void HandleSqlServerRefresh(object sender, EventArgs e)
        {
            if (this.IsVisible)
                UpdateUi();
        }

        /// <summary>
        /// The body runs later through BeginInvoke on the UI thread, so "done" is printed when the
        /// work is queued, not when it finishes.
        /// </summary>
        public void UpdateUi()
        {
            System.Diagnostics.Debug.Write("Waits UpdateUi()...");
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                IWaitsVM vm = (IWaitsVM)this.DataContext;
                // DataContext may have been cleared, for example by UnbindControls, between
                // queuing and running.
                if (vm == null) return;


                dataGridAccumulatingWaits.ItemsSource = null;  // weird workaround, we have to clear this, it doesn't refresh otherwise.

                //Click from back button in waits properties page causes the UI grid control to not be bound
                if (dataGridCurrentWaits.ItemsSource == null || dataGridCurrentWaits.ItemsSource != vm.ListCurrentWaits)
                {
                    dataGridCurrentWaits.ItemsSource = null;
                    dataGridCurrentWaits.ItemsSource = vm.ListCurrentWaits;
                }
                //Click from back button in waits properties page causes the UI grid control to not be bound. 
                if (dataGridTotalWaits.ItemsSource == null || dataGridTotalWaits.ItemsSource != vm.ListTotalWaits)
                {
                    dataGridTotalWaits.ItemsSource = null;
                    dataGridTotalWaits.ItemsSource = vm.ListTotalWaits;
                }
                // The accumulating grid is always set to null above and then rebound here, so it
                // re-reads its list on every refresh.
                dataGridAccumulatingWaits.ItemsSource = vm.ListAccumulatingWaits;


                // Runs LookupWaitStat for every total wait type once per view model: the flag is
                // set only after a pass over a non-empty list, so empty refreshes do not use it
                // up.
                if (vm.DebugListedUnknownWaits == false && vm.ListTotalWaits.Count > 0)
                {
                    foreach(WaitTotal wt in vm.ListTotalWaits)
                    {
                        WaitStatInfo lookup = App.WaitInfoHelper.LookupWaitStat(wt.WaitType);
                    }
                    vm.DebugListedUnknownWaits = true; //make it once.
                }

                // Setting each source to null first makes the chart re-read its list even when the
                // view model returns the same instance.
                this.totalWaitsPieChart.ItemsSource = null;
                this.CurrentWaitsPieChart.ItemsSource = null;
                this.AccumulatingWaitsPieChart.ItemsSource = null;
                                

                this.totalWaitsPieChart.ItemsSource = vm.TotalWaitForPieChartList;
                this.CurrentWaitsPieChart.ItemsSource = vm.CurrentWaitForPieChartList;
                this.AccumulatingWaitsPieChart.ItemsSource = vm.AccumulatingWaitForPieChartList;
                
                // calculate data point for Pie Chart's "Others threshold", and set it into pie chart total, current and accumulating
                long totalWaitMs = 0;
                vm.TotalWaitForPieChartList.ForEach(x => { totalWaitMs += (x.TimeMs); });
                OthersThreshold = totalWaitMs / 20;

                this.totalWaitsPieChart.OthersCategoryThreshold = OthersThreshold;
                

                long currentWaitMs = 0;
                vm.CurrentWaitForPieChartList.ForEach(x => { currentWaitMs += (x.TimeMs); });
                CurrentThreshold = currentWaitMs / 20;
                this.CurrentWaitsPieChart.OthersCategoryThreshold = this.CurrentThreshold;
                

                long accumulatingWaitMs = 0;
                vm.AccumulatingWaitForPieChartList.ForEach(x => { accumulatingWaitMs += (x.TimeMs); });
                AccumulatingThreshold = accumulatingWaitMs / 20;
                this.AccumulatingWaitsPieChart.OthersCategoryThreshold = this.AccumulatingThreshold;

                XmXAxisWaits.ItemsSource = null;
                SeriesCurrentWaits.ItemsSource = null;
                XmXAxisWaits.ItemsSource = vm.WaitsOverTimeList;
                SeriesCurrentWaits.ItemsSource = vm.WaitsOverTimeList;

                // The axis top is 10% above the largest total, with a floor of 50. A peak of 200
                // gives 220, a peak of 40 gives 44 and is raised to 50, and an empty list gives 0
                // and is raised to 50.
                double maximumValue = vm.WaitsOverTimeList.Select(x => x.TotalWaitMs).DefaultIfEmpty(0).Max() * 1.1;
                if (maximumValue < 50) maximumValue = 50;
                XmYAxisWaits.MaximumValue = maximumValue;
            }), new object[] { });
            System.Diagnostics.Debug.WriteLine("done");

        }
        #endregion

        #region Pie Chart Events

        /// <summary>
        /// Slices whose data item is not a WaitForPieChart are ignored. The panel shows the
        /// total-waits row for the slice's wait type, looked up through GetWaitTotal.
        /// </summary>
        private void totalWaitsPieChart_SliceClick(object sender, SliceClickEventArgs e)
        {
            App.AddFeatureUse("WaitsTotPieCli");
            if (e.DataContext is WaitForPieChart)
            {
                WaitForPieChart item = (WaitForPieChart)e.DataContext;
                UpdateWaitsDescriptionData(GetWaitTotal(item.WaitType));
            }
        }

        /// <summary>
        /// Uses the current slice's wait type, but the panel shows that type's figures from the
        /// total-waits list.
        /// </summary>
        private void CurrentWaitsPieChart_SliceClick(object sender, SliceClickEventArgs e)
        {
            App.AddFeatureUse("WaitsCurrPieCli");
            if (e.DataContext is WaitForPieChart)
            {
                WaitForPieChart item = (WaitForPieChart)e.DataContext;
                UpdateWaitsDescriptionData(GetWaitTotal(item.WaitType));
            }
        }

        /// <summary>
        /// Like the other slice handlers, shows figures from the total-waits list, not the
        /// accumulated values.
        /// </summary>
        private void AccumulatingWaitsPieChart_SliceClick(object sender, SliceClickEventArgs e)
        {
            App.AddFeatureUse("WaitsAccuPieCli");
            if (e.DataContext is WaitForPieChart)
            {
                WaitForPieChart item = (WaitForPieChart)e.DataContext;
                UpdateWaitsDescriptionData(GetWaitTotal(item.WaitType));
            }
        }
        #endregion

        #region Context Menu Events

        /// <summary>
        /// Copies the rows or cells chosen by App.GridCopyType, which row clicks and key presses
        /// set to selected cells and select-all replaces.
        /// </summary>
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
            // Keeps the mode returned by select-all so the copy handlers copy the whole grid.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Waits", "csv");
        }

        /// <summary>
        /// Uses the same helper as the CSV export, with "xlsx" passed as the extension.
        /// </summary>
        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Waits", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        #endregion

        /// <summary>
        /// Process.Start with the URI opens it in the system's default handler. Marking the event
        /// handled stops the hyperlink from navigating as well.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.AddFeatureUse("Hyperlink to HUB");
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Returns at once when a layout was already loaded or grid persistence is turned off.
        /// Otherwise it only sets the flag, so later calls return early.
        /// </summary>
        public void LoadUi()
        {
            if (_persistedLayoutLoaded
                || Properties.Settings.Default.PersistGridUi == false)
                return;

            _persistedLayoutLoaded = true;
        }

        /// <summary>
        /// Saves each grid's settings under its own key, so the three grids' layouts are stored
        /// separately.
        /// </summary>
        internal void PersistUi()
        {
            App.SaveDataGridSettings(dataGridTotalWaits, "waits-totals");
            App.SaveDataGridSettings(dataGridCurrentWaits, "waits-current");
            App.SaveDataGridSettings(dataGridAccumulatingWaits, "waits-accumulating");
        }

        /// <summary>
        /// Does nothing until there is a view model with a non-empty server name. Otherwise it
        /// hands the selection to the main window together with the Waits tab and the SQL Server
        /// instance type.
        /// </summary>
        private void TimeViewSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = (IWaitsVM)DataContext;
            if (vm == null || string.IsNullOrEmpty(vm.ServerName))
                return;            

            // Call Historic Combo Box Refresh
            App.Mw.HistoricComboSelectionChange(sender, HistoryTab.Waits, vm.ServerName, InstanceType.SqlServer);
        }

    }
}
