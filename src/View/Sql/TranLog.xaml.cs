/*
 * Shows a database's transaction log: charts of log and write activity, a grid of log entries, and
 * a grid of log health checks. RefreshData passes the TranLogVM to a BackgroundWorker, which calls
 * RefreshLogContents off the UI thread; on completion the grid is rebound to ListTranLogEntries
 * and the busy indicator is cleared. UpdateGraphs, also reached through HandleDbRefresh when the
 * database raises DataRefreshed, queues eot on the dispatcher to rebind every series and set the
 * log charts' y ranges. RefreshHealthchecks finds the health-check view model among the parent
 * database's children and refreshes it in log mode. UnbindControls clears the sources and detaches
 * HandleDbRefresh.
 */
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Media;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Vm;
using quateRo.ViewModel.Sql;
using Infragistics.Controls.Charts;
using Color = System.Windows.Media.Color;
using NLog;
using static priteZaCommon.Helper;

namespace quateRo.View.Sql
{
    public partial class TranLog : System.Windows.Controls.UserControl, IExcelExportable
    {
        /// <summary>
        /// Set by RefreshHealthchecks to the last SqlDbHealthCheckVM found among the parent
        /// database's children, or left null when there is none.
        /// </summary>
        private SqlDbHealthCheckVM vmHc;

        public bool IsBusy { get; set; }
        /// <summary>
        /// Becomes true only after a health-check refresh completes; UnbindControls resets it, and
        /// a failed refresh leaves it unchanged.
        /// </summary>
        public bool HasRunHealthchecks = false;
        /// <summary>
        /// Factor given to UIHelper.SetBrightness to derive each series' outline from its own
        /// brush.
        /// </summary>
        public double OutlineBrightness = .4;
        /// <summary>
        /// Makes LoadUi apply persisted grid settings at most once per instance.
        /// </summary>
        private bool _persistedLayoutLoaded;

        protected Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Loads the log contents off the UI thread; its handlers are wired in the constructor.
        /// </summary>
        private BackgroundWorker BgWorker;

        public TranLog()
        {
            BgWorker = new BackgroundWorker();

            this.InitializeComponent();
            this.BgWorker.DoWork += new DoWorkEventHandler(bw_DoWork);
            this.BgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

            // The named series exist only after InitializeComponent, so these outline assignments
            // must follow it.
            this.SeriesLogFlushes.Outline = UIHelper.SetBrightness(SeriesLogFlushes.Brush, OutlineBrightness);
            this.SeriesLogBytesFlushed.Outline = UIHelper.SetBrightness(SeriesLogBytesFlushed.Brush, OutlineBrightness);
            this.SeriesAvgLogBytesPerFlush.Outline = UIHelper.SetBrightness(SeriesAvgLogBytesPerFlush.Brush, OutlineBrightness);
            this.SeriesLogFlushWaits.Outline = UIHelper.SetBrightness(SeriesLogFlushWaits.Brush, OutlineBrightness);
            this.SeriesWriteStalls.Outline = UIHelper.SetBrightness(SeriesWriteStalls.Brush, OutlineBrightness);
            this.SeriesDriveTotalWrites.Outline = UIHelper.SetBrightness(SeriesDriveTotalWrites.Brush, OutlineBrightness);
            this.SeriesFileWrites.Outline = UIHelper.SetBrightness(SeriesFileWrites.Brush, OutlineBrightness);
            this.SeriesDriveLatency.Outline = UIHelper.SetBrightness(SeriesDriveLatency.Brush, OutlineBrightness);
        }


        public void UnbindControls()
        {
            foreach(Visual vis in UIHelper.GetChildren(this, true))
            {
                UIHelper.UnbindGraphItemSource(vis);
            }

            this.dataGridDbHealthchecks.DataSource = null;
            this.dataGridTranLog.ItemsSource = null;
            HasRunHealthchecks = false;

            // Detach before DataContext is cleared, because the cast needs it; otherwise the
            // database's event would keep this control referenced and keep calling
            // HandleDbRefresh.
            if (this.DataContext != null)
            {
                ((TranLogVM)this.DataContext).SqlDb.DataRefreshed -= HandleDbRefresh;
            }

            this.DataContext = null;
        }

        private async void RefreshHealthchecksButton_Click(object sender, RoutedEventArgs e)
        {

            await RefreshHealthchecks();
        }


        public async System.Threading.Tasks.Task RefreshHealthchecks()
        {
            if (this.DataContext == null)
            {
                return;
            }
            // The busy indicator doubles as a reentrancy flag, so a second call while a refresh is
            // running returns at once.
            if (BusyIndicatorHc.IsBusy)
            {
                return;
            }

            BusyIndicatorHc.IsBusy = true;

            try
            {
                this.vmHc = null;
                TranLogVM vmt = (TranLogVM)this.DataContext;

                // The loop does not break, so if several children match, the last one wins.
                foreach (TreeViewItemVM vm in vmt.ParentSqlDbVM.Children)
                {
                    if (vm is SqlDbHealthCheckVM)
                    {
                        this.vmHc = (SqlDbHealthCheckVM)vm;
                    }
                }

                // Returning inside the try still runs the finally block, which clears the busy
                // indicator and re-enables the button.
                if (vmHc == null)
                {
                    return;
                }

                RefreshHealthchecksButton.IsEnabled = false;

                //before we refresh the UI, clear the comments of the data captured from the last run
                foreach(HealthCheck hc in vmHc.HealthChecksCollection)
                {
                    hc.Comment = "";
                }

                // Log mode restricts the refresh to the log health checks that are then shown.
                await vmHc.RefreshHealthChecks(DbHealthcheckMode.Log);
                vmHc.SyncLists();

                // Clearing first makes the grid reload even when the same list instance is
                // assigned again.
                dataGridDbHealthchecks.DataSource = null;
                this.dataGridDbHealthchecks.DataSource = this.vmHc.Healthchecks.ListLogHealthChecks;

                HasRunHealthchecks = true;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the finally block still restores the UI.
                _logger.Error(ex.Message);
            }

            finally
            {
                BusyIndicatorHc.IsBusy = false;
                RefreshHealthchecksButton.IsEnabled = true;
            }
        }


        /// <summary>
        /// Returns silently when hidden or unbound. BeginInvoke queues eot on the UI thread and
        /// returns, so the catch covers only the queuing, not failures inside eot.
        /// </summary>
        public void UpdateGraphs()
        {
            if (!this.IsVisible)
            {
                return;
            }

            if (this.DataContext == null)
            {
                return;
            }

            try
            {
                this.Dispatcher.BeginInvoke(new Action(eot));
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Redraws the graphs: the view model's lists and the database's log points are not
        /// observable, so each series is bound again, and the log charts take their ranges from
        /// the database's maxima.
        /// </summary>
        private void eot()
        {
            // The soft cast rechecks the DataContext, since it may have been cleared between
            // queuing and running.
            var vmt = this.DataContext as TranLogVM;
            if (vmt == null)
            {
                return;
            }

            // The file write series share the drive writes' time axis.
            Rebind(SeriesFileWrites, null, null, vmt.ListFileWriteOpsSec);
            Rebind(SeriesDriveTotalWrites, XmXAxisWrites, XmXAxisWritesTicks, vmt.ListDriveWriteOpsSec);
            Rebind(SeriesWriteStalls, XmXAxisFileStalls, XmXAxisFileStallsTicks, vmt.ListWriteStalls);
            Rebind(SeriesDriveLatency, XmXAxisDriveLatency, XmXAxisDriveLatencyTicks, vmt.ListDriveWriteAvgWriteLatency);
            Rebind(SeriesLogTotal, XmXAxisLog, XmXAxisLogTicks, vmt.SqlDb.LogSizeMbPoints);
            Rebind(SeriesLogUsed, null, null, vmt.SqlDb.LogUsedMbPoints);
            Rebind(SeriesLogFlushes, XmXAxisLogActivity, XmXAxisLogActivityTicks, vmt.SqlDb.LogFlushesPoints);
            Rebind(SeriesLogBytesFlushed, XmXAxisLogBytesFlushed, XmXAxisLogBytesFlushedTicks, vmt.SqlDb.LogBytesFlushedPoints);
            Rebind(SeriesAvgLogBytesPerFlush, XmXAxisAvgLogBytesPerFlush, XmXAxisAvgLogBytesPerFlushTicks, vmt.SqlDb.AvgLogBytesPerFlushPoints);
            Rebind(SeriesMaxLogBytesPerFlush, null, null, vmt.SqlDb.MaxLogBytesPerFlushPoints);
            Rebind(SeriesLogFlushWaits, XmXAxisLogFlushWaits, XmXAxisLogFlushWaitsTicks, vmt.SqlDb.LogFlushWaitsPoints);

            // Each log chart's y axis runs from zero to the database's recorded maximum for that
            // measure.
            SetYAxisProperties(XmYAxisLog, 0, vmt.SqlDb.MaximumLogFileSizeMb, 5);
            SetYAxisProperties(XmYAxisLogActivity, 0, vmt.SqlDb.MaximumLogActivity, 5);
            SetYAxisProperties(XmYAxisLogBytesFlushed, 0, vmt.SqlDb.MaximumLogBytesFlushed, 5);
            SetYAxisProperties(XmYAxisAvgLogBytesPerFlush, 0, vmt.SqlDb.MaximumAvgLogBytesPerFlush, 5);
            SetYAxisProperties(XmYAxisLogFlushWaits, 0, vmt.SqlDb.MaximumLogFlushWaits, 5);
        }

        /// <summary>
        /// Copies the values into a new List&lt;object&gt;, so each redraw hands the chart a fresh
        /// instance and it re-reads the points even when the source list is the same object. A null
        /// source clears the series. When xAxis is given, ticks must be too, and both get the same
        /// list; with null axes the series keeps whatever axis it already has.
        /// </summary>
        private static void Rebind(Series series, CategoryDateTimeXAxis xAxis, CategoryDateTimeXAxis ticks, System.Collections.IEnumerable values)
        {
            var points = values == null ? null : values.Cast<object>().ToList();
            series.ItemsSource = points;
            if (xAxis != null)
            {
                xAxis.ItemsSource = points;
                ticks.ItemsSource = points;
            }
        }

        /// <summary>
        /// The maximum is assigned before the minimum; minInterval is not applied to the axis.
        /// </summary>
        public void SetYAxisProperties(NumericYAxis axis, double min, double max, int minInterval)
        {
            axis.MaximumValue = max;
            axis.MinimumValue = min;

        }


        /// <summary>
        /// Redraws only while visible; UpdateGraphs repeats this check.
        /// </summary>
        public void HandleDbRefresh(object sender, EventArgs e)
        {
            if (this.IsVisible)
            {
                UpdateGraphs();
            }
        }

        public void ExportExcel()
        {
            TranLogVM vmt = (TranLogVM)this.DataContext;
        }

        /// <summary>
        /// Runs on a worker thread, so it uses the view model passed as the argument rather than
        /// reading DataContext, which is only accessible on the UI thread.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            TranLogVM vmt = (TranLogVM)e.Argument;
            vmt.RefreshLogContents();
        }

        /// <summary>
        /// Runs on the UI thread that started the worker. It reads DataContext again, so if the
        /// control was unbound during loading, the grid is left empty.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("bw_RunWorkerCompleted");

            TranLogVM vmt = (TranLogVM)this.DataContext;
             try
            {
                if (vmt != null)
                {
                    this.dataGridTranLog.ItemsSource = null;
                    System.Diagnostics.Debug.WriteLine("settting dataGridTranLog: " + vmt.ListTranLogEntries.Count.ToString());
                    this.dataGridTranLog.ItemsSource = vmt.ListTranLogEntries;

                }
            }
            catch(Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
            // Placed outside the try so the busy indicator is cleared even if rebinding throws.
            this.BusyIndicator1.IsBusy = false;        
        }

              

        public void RefreshData()
        {
            if (this.DataContext != null)
            {
                TranLogVM vmt = (TranLogVM)this.DataContext;
               
 
                // A refresh requested while the worker is still running is dropped rather than
                // queued.
                if (!BgWorker.IsBusy)
                {
                    this.BusyIndicator1.IsBusy = true;
                    this.BgWorker.RunWorkerAsync(vmt);
                }
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("DbTranLogRefresh");
            RefreshData();
        }      

        private void dataGridTranLog_LayoutUpdated(object sender, EventArgs e)
        {
            // Clears the wait cursor set by dataGridTranLog_Sorting once the grid has laid out
            // again.
            Mouse.OverrideCursor = null;
        }

        private void dataGridTranLog_Sorting(object sender, DataGridSortingEventArgs e)
        {
            mouseWait();
        }

        private void mouseWait()
        {
            // Invoke runs synchronously, so the wait cursor is showing before the sort proceeds.
            this.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            }));
        }

        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, Infragistics.Controls.Grids.GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }
        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, Infragistics.Controls.Grids.GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }
        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // The copy type returned by the select-all is kept in App.GridCopyType and used by the
            // copy handlers above.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // Exports under the base name TransactionLog with a csv extension; the Excel handler
            // below differs only in using xlsx.
            UIHelper.CopyGridToCsvFile(sender, "TransactionLog", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "TransactionLog", "xlsx");
        }

        private void dataGridTranLog_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A plain click returns the copy type to selected cells after a select-all.
            App.GridCopyType = Infragistics.Controls.Grids.GridClipboardCopyType.SelectedCells;
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void tabControlLog_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI through the shell, and Handled stops the default
            // in-frame navigation.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void dataGridServerHealthchecks_CellActivating(object sender, Infragistics.Windows.DataPresenter.Events.CellActivatingEventArgs e)
        {

        }

        private void dataGridServerHealthchecks_CellChanged(object sender, Infragistics.Windows.DataPresenter.Events.CellChangedEventArgs e)
        {

        }
       

        private void dataGridServerHealthchecks_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void dataGridServerHealthchecks_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void dataGrid_KeyUp(object sender, KeyEventArgs e)
        {

        }

        private void CustomEditContextItem_Click(object sender, EventArgs e)
        {

        }

        private void DataGridCopy_Click(object sender, EventArgs e)
        {

        }

        private void MenuItemExportExcel_Click(object sender, EventArgs e)
        {

        }

        private void MenuItemAddReport_Click(object sender, EventArgs e)
        {

        }

        private void MenuItemEmail_Click(object sender, EventArgs e)
        {

        }

        private void SeeHcDetailsText_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("DbTranLogSeeHcDeets");
            TranLogVM vmt = (TranLogVM)this.DataContext;

            if (vmt != null)
            {
                SqlDbVM vmDb = vmt.ParentSqlDbVM;
                // Every matching child is marked selected, which moves the tree to the
                // health-check node.
                foreach (TreeViewItemVM vm in vmDb.Children)
                {
                    if (vm is SqlDbHealthCheckVM)
                    {
                        vm.IsSelected = true;
                    }
                }
            }
        }

        public void LoadUi()
        {
            // Skips loading when the layout is already applied or grid persistence is turned off
            // in settings.
            if (_persistedLayoutLoaded || !quateRo.Properties.Settings.Default.PersistGridUi)
            {
                return;
            }

            // The flag is set before loading, so a failed load is not retried on later calls.
            _persistedLayoutLoaded = true;
            App.LoadDataGridSettings(dataGridTranLog, "tranlog-tranlog");
        }

        internal void PersistUi()
        {
            // Uses the same key as LoadUi so the saved layout is the one restored.
            App.SaveDataGridSettings(dataGridTranLog, "tranlog-tranlog");
        }

        /// <summary>
        /// Explicit interface member that forwards to the control's own Visibility.
        /// </summary>
        System.Windows.Visibility IExcelExportable.Visibility { get => this.Visibility; set => this.Visibility = value; }
    }
}
