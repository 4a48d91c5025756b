/*
 * Shows an Azure database's memory charts and three grids (buffers, caches, clerks) for one view
 * model at a time. SetDataContext swaps the view model: it unbinds the old one, binds every chart
 * series and time axis to the new one's lists, subscribes to its refresh event, resets the
 * instance axis and restores saved grid layouts. Each refresh arrives on another thread and is
 * marshalled to the UI thread, where the hour baselines are rebuilt and the instance axis is
 * rescaled. Grid copy and export handlers share the copy mode stored in App.GridCopyType.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using MahApps.Metro.Controls;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using priteZaCommon.Models;
using quateRo.ViewModel.Azure;

namespace quateRo.View.Azure
{
    public partial class AzureDbMemory : UserControl, IExcelExportable
    {
        public double OutlineBrightness = 0.4;
        /// <summary>
        /// Set by LoadUi so saved grid layouts are applied at most once per control instance, even
        /// across repeated SetDataContext calls.
        /// </summary>
        private bool _persistedLayoutLoaded;
        private bool hasEverHadGraphsBound;
        /// <summary>
        /// Buffers-tab worker; cancellation support lets CancelReadBuffers_Click call CancelAsync,
        /// and its completion handler clears the busy indicator.
        /// </summary>
        private readonly BackgroundWorker _bw_buffers = new BackgroundWorker();

        public AzureDbMemory()
        {
            // Must run first: the axis fields configured below are created by InitializeComponent.
            InitializeComponent();

            // Handlers are attached once here, so reusing the control for another view model never
            // doubles them.
            _bw_buffers.DoWork += bw_Buffers_DoWork;
            _bw_buffers.RunWorkerCompleted += bw_Buffers_RunWorkerCompleted;
            _bw_buffers.WorkerSupportsCancellation = true;

            // Hit ratios are fixed to 0–105, so a series at 100 sits just below the top edge
            // instead of on it.
            XmYAxisHitRatios.MaximumValue = 105;
            XmYAxisHitRatios.MinimumValue = 0;

            // Only minimums are fixed here; the instance axis maximum is set later by SetYAxis.
            XmYAxisPlanCache.MinimumValue = 0;
            XmYAxisInstance.MinimumValue = 0;

            XmYAxisGrants.MinimumValue = 0;

            XmYAxisBufferPhysicalIo.MinimumValue = 0;

            XmYAxisFreeListStalls.MinimumValue = 0;
        }

        /// <summary>
        /// The previous vm is unbound (and its refresh handler detached) before the new one is
        /// bound, so setting the same vm again still leaves one handler.
        /// </summary>
        public void SetDataContext(AzureDbMemoryDesktopVM vm)
        {
            // The baseline display flag is copied from the global setting on every bind, so a
            // rebound panel follows the current setting.
            vm.DisplayAverages = App.ShowHourBaseline;
            // UnbindControls finds the old view model through DataContext, so it must run before
            // DataContext is replaced.
            UnbindControls();
            DataContext = vm;
            BindControls();
            vm.AzureDb.DataRefreshed += HandleDbRefresh;
            // forceRedraw resets the instance axis maximum even if it is already high enough,
            // since the new view model may be a different database.
            SetYAxis(true);
            // LoadUi does nothing after its first successful load.
            LoadUi();
        }

        /// <summary>
        /// unbind itemsSources
        /// </summary>
        public void UnbindControls()
        {
            // set all graph itemsources to null: 
            foreach (var vis in UIHelper.GetChildren(this, true))
            {
                // Each child from UIHelper.GetChildren(this, true) goes to
                // UIHelper.UnbindGraphItemSource, so the charts stop holding the old view model's
                // lists.
                UIHelper.UnbindGraphItemSource(vis);
            }
            // unbind datatable bindings:
            dataGridBuffers.ItemsSource = null;
            dataGridMemoryCaches.ItemsSource = null;
            dataGridMemoryClerks.ItemsSource = null;
            // unset event handlers:
            if (DataContext is AzureDbMemoryDesktopVM)
            {
                var vm = (AzureDbMemoryDesktopVM)DataContext;
                // A view model without a database node has no subscription to remove; the check
                // avoids dereferencing null.
                if (vm.AzureDb is not null) 
                {
                    vm.AzureDb.DataRefreshed -= HandleDbRefresh;
                }
            }
        }

        /// <summary>
        /// Binds each chart's series, and its time axis, to the database node's timed points (X is
        /// the time, Y the value), and each hour-baseline series to the vm's rolling average list
        /// (Key is the time, Value the average).
        /// </summary>
        public void BindControls()
        {
            // The cast throws if DataContext is not this view model type, so call this only after
            // DataContext is set, as SetDataContext does.
            var vm = (AzureDbMemoryDesktopVM)DataContext;
            var db = vm.AzureDbVM;
            // A chart's series share one category time axis, so only the first series of each
            // chart passes it; e.g. SeriesInstanceTotal passes null and is plotted by index
            // against the times of InstanceTargetPoints.
            BindSeries(SeriesMemPcOfDtu, db.MemoryPcPoints, XmXAxisMemUse, "Y", "X");
            BindSeries(SeriesInstanceTarget, db.InstanceTargetPoints, XmXAxisInstance, "Y", "X");
            BindSeries(SeriesInstanceTotal, db.InstanceTotalPoints, null, "Y");
            BindSeries(SeriesBufferFree, db.BufferFreePoints, XmXAxisBufferFree, "Y", "X");
            BindSeries(SeriesPlanCache, db.PlanCachePoints, XmXAxisPlanCache, "Y", "X");
            BindSeries(SeriesBufferRatio, db.BufferRatioPoints, XmXAxisHitRatios, "Y", "X");
            BindSeries(SeriesPlanRatio, db.PlanRatioPoints, null, "Y");
            BindSeries(SeriesMemGrantsGranted, db.WorkspaceGrantedPoints, XmXAxisMemGrants, "Y", "X");
            // Requested is the pending grants, as its baseline (WorkspacePendingRAList) is.
            BindSeries(SeriesMemGrantsRequested, db.GrantsPendingPoints, null, "Y");
            BindSeries(SeriesFreeListStalls, db.FreeListStallsPoints, XmXAxisFreeListStalls, "Y", "X");
            BindSeries(SeriesBufferPageLookups, db.BufferPageLookupsPoints, XmXAxisBufferActivity, "Y", "X");
            BindSeries(SeriesBufferLazyWrites, db.BufferLazyWritesPoints, null, "Y");
            BindSeries(SeriesBufferReadAheadPages, db.BufferReadAheadPoints, null, "Y");
            BindSeries(SeriesBufferPagePhysicalReads, db.BufferPagePhysicalReadsPoints, XmXAxisBufferPhysicalIo, "Y", "X");
            BindSeries(SeriesBufferPagePhysicalWrites, db.BufferPagePhysicalWritesPoints, null, "Y");
            BindSeries(SeriesPle, db.PlePoints, XmXAxisPle, "Y", "X");
            BindSeries(SeriesGrantGranted, db.GrantsOutstandingPoints, XmXAxisGrants, "Y", "X");
            BindSeries(SeriesGrantsPending, db.GrantsPendingPoints, null, "Y");
            BindSeries(SeriesAvgGrantWaitMs, db.AvgGrantWaitMsPoints, XmXAxisAvgGrantWaitMs, "Y", "X");

            // Baselines pass no axis and use the default Key/Value paths; they are plotted by
            // index against the axis already bound to that chart's live points.
            BindSeries(SeriesAvgMemPcOfDtu, vm.MemPcOfDtuRAList);
            BindSeries(SeriesAvgInstanceTotal, vm.BufferTotalRAList);
            BindSeries(SeriesAvgInstanceTarget, vm.BufferTargetRAList);
            BindSeries(SeriesAvgBufferFree, vm.BufferFreeRAList);
            BindSeries(SeriesAvgPlanCache, vm.PlanCacheRAList);
            BindSeries(SeriesAvgBufferRatio, vm.BufferRatioRAList);
            BindSeries(SeriesAvgPlanRatio, vm.PlanRatioRAList);
            BindSeries(SeriesAvgWorkspaceGranted, vm.WorkspaceGrantedRAList);
            BindSeries(SeriesAvgWorkspaceRequested, vm.WorkspacePendingRAList);
            BindSeries(SeriesAvgBufferPageLookups, vm.BufferPageLookupsRAList);
            BindSeries(SeriesAvgBufferLazyWrites, vm.BufferLazyWritesRAList);
            BindSeries(SeriesAvgBufferReadAheadPages, vm.BufferReadaheadPagesRAList);
            BindSeries(SeriesAvgBufferPagePhysicalReads, vm.BufferPagePhysicalReadsSecRAList);
            BindSeries(SeriesAvgBufferPagePhysicalWrites, vm.BufferPagePhysicalWritesSecRAList);
            BindSeries(SeriesPleAvg, vm.PleRAList);
            BindSeries(SeriesAvgGrantsOutstanding, vm.GrantsOutstandingRAList);
            BindSeries(SeriesAvgGrantsPending, vm.GrantsPendingRAList);
            BindSeries(SeriesAvgFreeListStalls, vm.FreeListStallsRAList);
            BindSeries(SeriesAvgAvgGrantWaitMs, vm.AvgGrantWaitMsRAList);
        }

        /// <summary>
        /// The axis, when given, takes the series' list for its times.
        /// </summary>
        private static void BindSeries(CategorySeries series, System.Collections.IEnumerable list, CategoryDateTimeXAxis axis = null,
            string valuePath = "Value", string timePath = "Key")
        {
            // The default paths fit the rolling-average entries; live point lists pass "Y" and
            // "X".
            series.ValueMemberPath = valuePath;
            series.ItemsSource = list;
            // With a null axis, the axis keeps whatever list an earlier series of the same chart
            // gave it.
            if (axis != null)
            {
                axis.DateTimeMemberPath = timePath;
                axis.ItemsSource = list;
            }
        }

        /// <summary>
        /// Checks the buffers tab first, then caches, then clerks; with none selected nothing
        /// happens.
        /// </summary>
        public void ExportExcel()
        {
            var vm = (AzureDbMemoryDesktopVM)DataContext;
            if (tabBuffersByDB.IsSelected)
            {
            }
            else if (tabCaches.IsSelected)
            {
            }
            else if (tabClerks.IsSelected)
            {
            }
        }

        public void RefreshBuffers()
        {
            var vm = (AzureDbMemoryDesktopVM)DataContext;
        }

        #region Events

        /// <summary>
        /// Raised on the refreshing thread: on the UI thread the baselines are rebuilt from the
        /// rolling averages and the axis rescaled. A hidden panel skips both.
        /// </summary>
        public void HandleDbRefresh(object sender, EventArgs e)
        {
            // BeginInvoke queues the work and returns at once, so the raising thread never waits,
            // and the view model lists and charts change only on the UI thread.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // A hidden panel skips the rebuild; the pattern match also covers DataContext
                // having changed between the event and the dispatch.
                if (IsVisible && DataContext is AzureDbMemoryDesktopVM vm)
                {
                    vm.CalculateRollingAverages();
                    vm.PopulateAvgSeriesdata();
                    // Called without force, so the maximum changes only when it is unset or below
                    // the guidance, and a refresh doesn't keep resetting the scale.
                    SetYAxis();
                }
            }));
        }
        #endregion

        #region Data Functions

        public void SetYAxis(bool forceRedraw = false)
        {
            // Dispatched as well, so it runs after the current UI work even when called from the
            // UI thread in SetDataContext.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Both guidance values come from a new PerformanceAdvisor with argument 0 on each
                // call.
                double minPleNormal = (double)new PerformanceAdvisor().ThreePlePerGbRamGuidanceNormal(0);
                double minPle = (double)new PerformanceAdvisor().ThreePlePerGbRamGuidance(0);

                // Worked case: if minPle were 300 and the current maximum 500, the maximum stays
                // 500; with forceRedraw, or a maximum of 250, it becomes 600 (minPle + 300).
                if (forceRedraw
                    || XmYAxisInstance.MaximumValue == null
                    || Convert.ToDouble(XmYAxisInstance.MaximumValue) < minPle
                    || Convert.ToDouble(XmYAxisInstance.MaximumValue) < minPleNormal
                )
                    XmYAxisInstance.MaximumValue = minPle + 300;
            }));
        }

        #endregion

        #region Buffers Tab

        private void bw_Buffers_DoWork(object sender, DoWorkEventArgs e)
        {
            AzureDbMemoryDesktopVM vm = e.Argument as AzureDbMemoryDesktopVM;
        }

        private void bw_Buffers_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            AzureDbMemoryDesktopVM vm = (AzureDbMemoryDesktopVM)DataContext;
            if (App.IsConnectedToPriteZaService)
            {
            }
            // RunWorkerCompleted is raised after success, failure or cancellation alike, so the
            // indicator is cleared in every case.
            BusyIndicatorBuffers.IsBusy = false;
            Debug.WriteLine(@"buffers BGW complete");
        }

        private void RadioButtonGrid_Checked(object sender, RoutedEventArgs e)
        {
            if (BuffersTreemap != null)     // not null if full UI has been loaded/visited
            {
                // The grid and treemap swap visibility; Hidden, unlike Collapsed, keeps each one's
                // layout space.
                App.AddFeatureUse("ServerMemGridRadio");
                BuffersTreemap.Visibility = Visibility.Hidden;
                dataGridBuffers.Visibility = Visibility.Visible;
            }
        }

        private void RadioButtonGrid_Unchecked(object sender, RoutedEventArgs e)
        {
            if (BuffersTreemap != null)     // not null if full UI has been loaded/visited
            {
                // Unchecking the grid radio is the switch back to the treemap, recorded under its
                // own feature name.
                App.AddFeatureUse("ServerMemTreemapRadio");
                BuffersTreemap.Visibility = Visibility.Visible;
                dataGridBuffers.Visibility = Visibility.Hidden;
            }
        }

        private void dataGridBuffers_Sorting(object sender, DataGridSortingEventArgs e)
        {
        }


        private void dataGridBuffers_LayoutUpdated(object sender, EventArgs e)
        {
        }

        private void Refresh_Buffers_Click(object sender, RoutedEventArgs e)
        {
            RefreshBuffers();
        }

        #endregion

        #region Dashboard Events

        private void SqlServerMemory_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Debug.WriteLine("sql mem dash size change - width: " + ActualWidth.ToString() +
                            ", height: " + ActualHeight.ToString());
            Thickness narrowMargin = new Thickness(0, 2, 2, 2);
            Thickness wideMargin = new Thickness(10, 10, 2, 8);
            Thickness marginSetting = narrowMargin;

            int minWidth = 850;
            int minHeight = 1100;

            if (ActualWidth > minHeight)
            {
                marginSetting = wideMargin;
                ReadAheadPages.Text = "ReadAheadPages";
            }
            else
            {
                marginSetting = narrowMargin;
                ReadAheadPages.Text = "RAPages";
            }
        }
        #endregion

        #region Objects Tab

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void RefreshCaches()
        {
            var vm = (AzureDbMemoryDesktopVM)DataContext;
        }

        private void Refresh_Caches_Click(object sender, RoutedEventArgs e)
        {
            RefreshCaches();
        }

        private void RefreshClerks()
        {
            var vm = (AzureDbMemoryDesktopVM)DataContext;
        }

        private void Refresh_Clerks_Click(object sender, RoutedEventArgs e)
        {
            RefreshClerks();
        }

        #endregion

        #region Hyperlinks


        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation handled so the hyperlink event is not routed further.
            e.Handled = true;
        }

        private void PerfmonErrorMessage_Click(object sender, RoutedEventArgs e)
        {
            App.ShowPerfmonConnectionAdvice();
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = (AzureDbMemoryDesktopVM)DataContext;
        }

        #endregion

        #region Context Menu

        private void CancelReadBuffers_Click(object sender, RoutedEventArgs e)
        {
            // Recorded before the cancel, even when no query is running.
            App.AddFeatureUse("BuffersCancelQuery");
            var vm = (AzureDbMemoryDesktopVM)DataContext;
            // CancelAsync only sets CancellationPending on the worker; the indicator and cursor
            // are reset right away rather than waiting for the worker to finish.
            _bw_buffers.CancelAsync();
            BusyIndicatorBuffers.IsBusy = false;
            this.Cursor = Cursors.Arrow;
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // The sender is passed to UIHelper to locate the grid; the copy uses whichever mode
            // App.GridCopyType currently holds.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Select-all stores its resulting copy mode globally, so the next copy from any grid
            // uses it.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        #endregion

        #region Excel handlers
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TabMemoryObjects.IsSelected)
            {
                var mycontext = (AzureDbMemoryDesktopVM)DataContext;
            }
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // CSV and Excel exports share the "Memory" name; only the extension argument differs.
            UIHelper.CopyGridToCsvFile(sender, "Memory", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Memory", "xlsx");
        }

        #endregion

        #region Abstract Menu Converted for Persisting Grid UI

        private void dataGridMemoryCaches_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A plain click returns the shared copy mode to selected cells, undoing an earlier
            // select-all.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void dataGridMemoryClerks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void dataGridBuffers_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        #endregion
        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        public void LoadUi()
        {
            // Both early returns come before the flag is set, so while PersistGridUi is off a
            // later call checks the setting again and can still load.
            if (_persistedLayoutLoaded) { return; }
            if (!quateRo.Properties.Settings.Default.PersistGridUi) { return; }
            _persistedLayoutLoaded = true;
            // persisting grid columns
            App.LoadDataGridSettings(dataGridBuffers, "servermemory-buffers");
            App.LoadDataGridSettings(dataGridMemoryCaches, "servermemory-caches");
            App.LoadDataGridSettings(dataGridMemoryClerks, "servermemory-clerks");
        }

        /// <summary>
        /// Saves all three grids without checking PersistGridUi, unlike LoadUi.
        /// </summary>
        internal void PersistUi()
        {
            // persisting grid columns
            App.SaveDataGridSettings(dataGridBuffers, "servermemory-buffers");
            App.SaveDataGridSettings(dataGridMemoryCaches, "servermemory-caches");
            App.SaveDataGridSettings(dataGridMemoryClerks, "servermemory-clerks");
        }

        private void PermissionsLabel_Click(object sender, RoutedEventArgs e)
        {
            var vm = (AzureDbMemoryDesktopVM)DataContext;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
       
    }
}
