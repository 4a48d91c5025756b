/*
 * Code-behind for a WPF dashboard that charts SQL Server memory counters and breaks memory down by
 * buffers, caches and clerks. SetYAxis queues chart binding on the dispatcher. The binding takes
 * its time series from the SqlServerDt model and its averages from the view models. Buffer data
 * loads on a BackgroundWorker whose completed handler fills either BuffersTable or BufferList from
 * the other and then binds the grid and treemap. Tab changes load buffers, caches and clerks
 * lazily, guarded by the view model's HasRefreshed flags. LoadUi and PersistUi load and save the
 * three grids' layouts under matching keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using Infragistics.Controls.Charts;
using quateRo.Model.Sql;
using Action = System.Action;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for SqlServerMemory.xaml
    /// </summary>
    public partial class SqlServerMemory : UserControl, IExcelExportable
    {
        /// <summary>
        /// Set by LoadUi on its first effective call, so saved grid layouts are applied at most
        /// once per control.
        /// </summary>
        private bool _persistedLayoutLoaded;
        /// <summary>
        /// One worker serves the control's whole life, so RefreshBuffers starts it only when it is
        /// idle.
        /// </summary>
        private BackgroundWorker _bw_buffers = new BackgroundWorker();
        private bool hasEverHadGraphsBound;
        /// <summary>
        /// Factor passed to UIHelper.SetBrightness to derive each series outline from its brush. It
        /// is read only in the constructor, so changing it later does not recolor outlines already
        /// set.
        /// </summary>
        public double OutlineBrightness = 0.4;
        public SqlServerMemory()
        {
            
            InitializeComponent();
            // RunWorkerCompleted is raised on the thread that called RunWorkerAsync.
            // RefreshBuffers is reached here from UI handlers, which lets the completed handler
            // touch controls directly.
            _bw_buffers.DoWork += new DoWorkEventHandler(bw_Buffers_DoWork);
            _bw_buffers.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_Buffers_RunWorkerCompleted);
            // Lets CancelReadBuffers_Click call CancelAsync. DoWork does not poll
            // CancellationPending, so the query itself is stopped through vm.CancelBuffersQuery.
            _bw_buffers.WorkerSupportsCancellation = true;

            // Hit ratios are percentages, and a fixed ceiling of 105 keeps a line at 100 below the
            // chart's top edge.
            XmYAxisHitRatios.MaximumValue = 105;
            XmYAxisHitRatios.MinimumValue = 0;

            // Zero floors make these axes start at zero rather than near the lowest value in the
            // data.
            XmYAxisPlanCache.MinimumValue = 0;

            XmYAxisInstance.MinimumValue = 0;

            XmYAxisGrants.MinimumValue = 0;

            XmYAxisWorkspace.MinimumValue = 0;

            XmYAxisBufferPhysicalIo.MinimumValue = 0;

            XmYAxisHardFaults.MinimumValue = 0;

            XmYAxisFreeListStalls.MinimumValue = 0;
            // Each outline is a brightness-adjusted copy of its series brush, so the outline keeps
            // the fill's hue.
            SeriesBufferPageLookups.Outline = UIHelper.SetBrightness(SeriesBufferPageLookups.Brush, OutlineBrightness);
            SeriesBufferLazyWrites.Outline = UIHelper.SetBrightness(SeriesBufferLazyWrites.Brush, OutlineBrightness);
            SeriesBufferReadAheadPages.Outline = UIHelper.SetBrightness(SeriesBufferReadAheadPages.Brush, OutlineBrightness);
            SeriesPle.Outline = UIHelper.SetBrightness(SeriesPle.Brush, OutlineBrightness);
            SeriesBufferPagePhysicalReads.Outline = UIHelper.SetBrightness(SeriesBufferPagePhysicalReads.Brush, OutlineBrightness);
            SeriesBufferPagePhysicalWrites.Outline = UIHelper.SetBrightness(SeriesBufferPagePhysicalWrites.Brush, OutlineBrightness);
            SeriesFreeListStalls.Outline = UIHelper.SetBrightness(SeriesFreeListStalls.Brush, OutlineBrightness);
            SeriesGrantsOutstanding.Outline = UIHelper.SetBrightness(SeriesGrantsOutstanding.Brush, OutlineBrightness);
            SeriesGrantsPending.Outline = UIHelper.SetBrightness(SeriesGrantsPending.Brush, OutlineBrightness);
            SeriesHardFaults.Outline = UIHelper.SetBrightness(SeriesHardFaults.Brush, OutlineBrightness);
            SeriesPlanCache.Outline = UIHelper.SetBrightness(SeriesPlanCache.Brush, OutlineBrightness);
            SeriesPle.Outline = UIHelper.SetBrightness(SeriesPle.Brush, OutlineBrightness);
            SeriesWorkspaceGranted.Outline = UIHelper.SetBrightness(SeriesWorkspaceGranted.Brush, OutlineBrightness);
        }

        /// <summary>
        /// Detaches chart sources, clears the three grids and unsubscribes HandleSqlServerRefresh
        /// from the model. Without this, the model's event would keep referencing this control and
        /// keep redrawing it.
        /// </summary>
        public void UnbindControls()
        {
            foreach (Visual child in UIHelper.GetChildren(this, true))
            {
                UIHelper.UnbindGraphItemSource(child);
                
            }
            // clear this at least, in case config changes to not record buffers to a db as a table
            dataGridBuffers.ItemsSource = null;
            dataGridMemoryCaches.ItemsSource = null;
            dataGridMemoryClerks.ItemsSource = null;

            // The pattern match is false for a null or foreign DataContext, so unbinding works
            // before any view model is set.
            if (DataContext is ViewModel.Sql.SqlServerMemoryVM vm)
            {
                if (vm.SqlServerVM?.ServerModel != null)
                {
                    vm.SqlServerVM.ServerModel.DataRefreshed -= HandleSqlServerRefresh;
                }
            }
        }

        public void ExportExcel()
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            if (tabBuffersByDB.IsSelected)
            {
                return;
            }

            if (tabCaches.IsSelected)
            {
                return;
            }

            if (tabClerks.IsSelected)
            {
            }
        }

        /// <summary>
        /// Sets HasRefreshedBuffers before starting, so tab-change handlers do not queue a second
        /// load. If the worker is already busy, no new run starts, and the indicator stays on until
        /// the running job's completed handler clears it.
        /// </summary>
        public void RefreshBuffers()
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            vm.HasRefreshedBuffers = true;
            BusyIndicatorBuffers.IsBusy = true;
            if (!_bw_buffers.IsBusy)
                _bw_buffers.RunWorkerAsync(vm);
        }

        /// <summary>
        /// Handler for the model's DataRefreshed event. It redraws only while the control is
        /// visible, so hidden dashboards skip chart binding on every refresh.
        /// </summary>
        public void HandleSqlServerRefresh(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                SetYAxis();
            }
        }

        public void SetYAxis(bool forceRedraw=false)
        {
            // BeginInvoke queues the work on the UI thread, so callers on other threads are fine
            // and SetYAxis returns before binding happens.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Binding needs both the memory view model and a SqlServerDt model; if either is
                // missing, the charts keep their previous sources.
                if (DataContext is ViewModel.Sql.SqlServerMemoryVM memoryVm && memoryVm.SqlServerVM?.ServerModel is SqlServerDt server)
                {
                    BindCharts(memoryVm, server);
                }

                var dims = UIHelper.GetChartDimensions(ChartMemUse, "main");
                if (dims == null)
                    return;

                var db = DataContext as ViewModel.Sql.SqlServerMemoryVM;
                var entries = ChartMemUse.ActualWidth / 5;
                Debug.WriteLineIf(Inspector.InspectCharts, "**9** ");


            } ));
        }
        /// <summary>
        /// Gives each chart the model's points and the view models' averages (lists that raise no
        /// change events go over as new copies, so the charts redraw), and the caches and clerks
        /// grids their lists.
        /// </summary>
        private void BindCharts(ViewModel.Sql.SqlServerMemoryVM vm, SqlServerDt server)
        {
            // Called before any of the model's point lists below are read.
            server.SetServerMemorySeries();
            var serverVm = vm.SqlServerVM;
            // Memory use is a stacked area with three layers. Each point's Y1, Y2 and Y3 feed
            // "Instance", "Other" and "OS available" in that order (see BindStacked).
            BindStacked(SeriesMemUse, server.MemUsePoints, XmXAxisMemUse, "Instance", "Other", "OS available");
            // View-model averages are date/value pairs that Points turns into X/Y data points the
            // series can bind to.
            BindSeries(SeriesAvgInstanceMb, Points(vm.StackedInstanceMbRAList));
            BindSeries(SeriesAvgOtherMb, Points(vm.StackedOtherMbRAList));
            BindSeries(SeriesAvgOsAvailableMb, Points(vm.StackedOsAvailableMbRAList));
            // Only the first series on each chart passes its axis. Later series on that chart
            // share the axis already bound to the first series' points, and a category axis places
            // their values by index against those points.
            BindSeries(SeriesInstanceTotal, server.InstanceTotalPoints, XmXAxisInstance);
            BindSeries(SeriesInstanceTarget, server.InstanceTargetPoints);
            BindSeries(SeriesInstanceMax, server.InstanceMaxPoints);
            BindStacked(SeriesBufferPages, server.BufferPagesPoints, XmXAxisBufferPages, "Database", "Stolen", "Free");
            BindSeries(SeriesAvgBufferTotalMb, serverVm.BufferTotalMbRAList.ToList());
            BindSeries(SeriesPlanCache, server.PlanCacheMbPoints, XmXAxisPlanCache);
            BindSeries(SeriesAvgPlanCache, Points(vm.PlanCacheRAList));
            BindSeries(SeriesBufferRatio, server.BufferRatioPoints, XmXAxisHitRatios);
            BindSeries(SeriesPlanRatio, server.PlanRatioPoints);
            BindSeries(SeriesAvgBufferRatio, serverVm.BufferRatioRAList.ToList());
            BindSeries(SeriesAvgPlanRatio, serverVm.PlanRatioRAList.ToList());
            BindSeries(SeriesWorkspaceMax, server.WorkspaceMaxPoints, XmXAxisWorkspace);
            BindSeries(SeriesWorkspaceGranted, server.WorkspaceGrantedPoints);
            BindSeries(SeriesAvgWorkspaceGranted, Points(vm.WorkspaceGrantedRAList));
            BindSeries(SeriesFreeListStalls, server.FreeListStallsPoints, XmXAxisFreeListStalls);
            BindSeries(SeriesAvgFreeListStalls, Points(vm.FreeListStallsRAList));
            BindSeries(SeriesBufferPageLookups, server.BufferPageLookupsPoints, XmXAxisBufferActivity);
            BindSeries(SeriesBufferLazyWrites, server.BufferLazyWritesPoints);
            BindSeries(SeriesBufferReadAheadPages, server.BufferReadAheadPoints);
            BindSeries(SeriesAvgBufferPageLookups, serverVm.BufferPageLookupsRAList.ToList());
            BindSeries(SeriesAvgBufferLazyWrites, serverVm.BufferLazyWritesRAList.ToList());
            BindSeries(SeriesAvgBufferReadAheadPages, serverVm.BufferReadaheadPagesRAList.ToList());
            BindSeries(SeriesBufferPagePhysicalReads, server.BufferPagePhysicalReadsPoints, XmXAxisBufferPhysicalIo);
            BindSeries(SeriesBufferPagePhysicalWrites, server.BufferPagePhysicalWritesPoints);
            BindSeries(SeriesAvgBufferPagePhysicalReads, Points(vm.BufferPagePhysicalReadsSecRAList));
            BindSeries(SeriesAvgBufferPagePhysicalWrites, Points(vm.BufferPagePhysicalWritesSecRAList));
            BindSeries(SeriesPle, server.PlePoints, XmXAxisPle);
            BindSeries(SeriesPleAvg, server.PleAvgPoints);
            BindSeries(SeriesGrantsOutstanding, server.GrantsOutstandingPoints, XmXAxisGrants);
            BindSeries(SeriesGrantsPending, server.GrantsPendingPoints);
            BindSeries(SeriesAvgGrantsOutstanding, Points(vm.GrantsOutstandingRAList));
            BindSeries(SeriesAvgGrantsPending, Points(vm.GrantsPendingRAList));
            BindSeries(SeriesHardFaults, server.HardFaultsPoints, XmXAxisHardFaults);
            BindSeries(SeriesAvgHardFaults, Points(vm.OsPagesSecRAList));
            // The caches and clerks grids take the view model's collections directly rather than
            // copies.
            dataGridMemoryCaches.ItemsSource = vm.Caches;
            dataGridMemoryClerks.ItemsSource = vm.Clerks;
        }

        /// <summary>
        /// The axis, when given, takes the series' points for its times.
        /// </summary>
        private static void BindSeries(CategorySeries series, IEnumerable points, CategoryDateTimeXAxis axis = null)
        {
            // Each source item must expose Y for its value and X for its time; IgSeriesDataPoint
            // from Points does.
            series.ValueMemberPath = "Y";
            series.ItemsSource = points;
            // A null axis means the series shares an axis bound by an earlier call.
            if (axis != null)
            {
                axis.DateTimeMemberPath = "X";
                axis.ItemsSource = points;
            }
        }

        /// <summary>
        /// Fragments are created only while the series has none, so on later calls the layers
        /// argument is ignored and only the source changes. For example, "Database", "Stolen" and
        /// "Free" become fragments reading Y1, Y2 and Y3.
        /// </summary>
        private static void BindStacked(StackedAreaSeries series, IEnumerable points, CategoryDateTimeXAxis axis, params string[] layers)
        {
            if (series.Series.Count == 0)
            {
                for (var i = 0; i < layers.Length; i++)
                {
                    // Member paths are 1-based, so index 0 maps to "Y1".
                    series.Series.Add(new StackedFragmentSeries { ValueMemberPath = "Y" + (i + 1), Title = layers[i] });
                }
            }

            BindSeries(series, points, axis);
        }

        /// <summary>
        /// Keeps the input order; an empty input gives an empty list, and a null input makes Select
        /// throw.
        /// </summary>
        private static List<IgSeriesDataPoint> Points(IEnumerable<KeyValuePair<DateTime, double>> values)
        {
            return values.Select(x => new IgSeriesDataPoint { X = x.Key, Y = x.Value }).ToList();
        }

        /// <summary>
        /// Runs on a pool thread and only runs the view model's query; every control update waits
        /// for the completed handler. An exception thrown here reaches that handler as e.Error.
        /// </summary>
        private void bw_Buffers_DoWork(object sender, DoWorkEventArgs e)
        {
            var vm = e.Argument as ViewModel.Sql.SqlServerMemoryVM;
            vm.RefreshBuffers();
        }

        private void bw_Buffers_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            // On failure the flag is reset so the next tab change or Refresh tries again, and the
            // message is shown; the grid and treemap keep their old sources.
            if (e.Error != null)
            {
                BusyIndicatorBuffers.IsBusy = false;
                vm.HasRefreshedBuffers = false;
                MessageBox.Show(e.Error.Message);
                return;
            }
            // When connected to the service, BufferList is already filled and is copied into
            // BuffersTable. Otherwise BuffersDataReader is loaded into the table, and BufferList
            // is rebuilt from the table's rows.
            if (App.IsConnectedToPriteZaService)
            {
                if (vm.BufferList != null)
                {
                    // Clearing first keeps rows from an earlier refresh from being appended again.
                    vm.BuffersTable.Clear();
                    foreach (var bufRow in vm.BufferList)
                    {
                        // Values go in by position, so the order db_name, mb, c must match
                        // BuffersTable's column order.
                        vm.BuffersTable.Rows.Add(bufRow.db_name, bufRow.mb, bufRow.c);
                    }
                
                }
            }
            else
            {
                // A new list on each run means the grid and treemap below receive a new reference.
                vm.BufferList = new List<BufferDescriptor>();
                if (vm.BuffersDataReader != null)
                {
                    // DataTable.Load reads the reader to its end and adds its rows to the table.
                    vm.BuffersTable.Load(vm.BuffersDataReader);

                    foreach (DataRow bufRow in vm.BuffersTable.Rows)
                    {
                        var bd = new BufferDescriptor();
                        bd.db_name = bufRow.Field<string>("db_name");
                        // mb is read by position 1 and parsed from its text with the current
                        // culture, so any numeric column type works; "12.5" becomes 12.5f under a
                        // culture that uses a point as its decimal separator.
                        bd.mb = float.Parse(bufRow[1].ToString());
                        // Field<int> throws if c holds DBNull or is not an int column.
                        bd.c = bufRow.Field<int>("c");

                        vm.BufferList.Add(bd);
                    }
                }
            }

            // Sorts the table's default view by c, largest first; BufferList keeps the order of
            // its rows.
            vm.BuffersTable.DefaultView.Sort = "c desc";
            vm.HasRefreshedBuffers = true;


            // reset the dataContext to null first - ugly, but does actually refresh the Infragistics.XamGrid info?
            // otherwise it seems to skip over the ItemsSource when null is passed??  Or when the same type of collection is
            // passed??  So it doesn't actually get the updated data behind the columns until after you scroll up/down or something
            dataGridBuffers.DataContext = null;

            // List<BufferDescriptor> implements IList, so the grid and treemap get the same list
            // instance.
            dataGridBuffers.ItemsSource = vm.BufferList as IList;
            

            BuffersTreemap.ItemsSource = vm.BufferList as IList;

            BusyIndicatorBuffers.IsBusy = false;
            Debug.WriteLine("buffers BGW complete");
        }

        /// <summary>
        /// Checked can fire while the XAML is still loading, before BuffersTreemap is assigned; the
        /// null check skips that call.
        /// </summary>
        private void RadioButtonGrid_Checked(object sender, RoutedEventArgs e)
        {
            if (BuffersTreemap == null)
                return;

            App.AddFeatureUse("ServerMemGridRadio");
            // The grid and treemap share one area, and only one of them is visible at a time.
            BuffersTreemap.Visibility = Visibility.Hidden;
            dataGridBuffers.Visibility = Visibility.Visible;
        }

        private void RadioButtonGrid_Unchecked(object sender, RoutedEventArgs e)
        {
            if (BuffersTreemap == null)
                return;

            App.AddFeatureUse("ServerMemTreemapRadio");
            BuffersTreemap.Visibility = Visibility.Visible;
            dataGridBuffers.Visibility = Visibility.Hidden;
        }

        private void dataGridBuffers_Sorting(object sender, System.Windows.Controls.DataGridSortingEventArgs e)
        {

        }

        private void dataGridBuffers_LayoutUpdated(object sender, EventArgs e)
        {

        }

        private void Refresh_Buffers_Click(object sender, RoutedEventArgs e)
        {
            RefreshBuffers();
        }
        private void SqlServerMemory_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Debug.WriteLine("sql mem dash size change - width: " + ActualWidth + ", height: " + ActualHeight);

            const int midWidth = 850;
            const int fullWidth = 1100;
            Thickness labelSmallThickness = new Thickness(0, 2, 2, 2);
            Thickness labelLargeThickness = new Thickness(10, 10, 2, 8);

            Thickness labelThickness;

            // Above 1100 pixels wide the read-ahead label shows its full text. At 900 pixels, for
            // example, it shows "RAPages".
            if (ActualWidth > fullWidth)
            {
                labelThickness = labelLargeThickness;
                ReadAheadPages.Text = "ReadAheadPages";
            }
            else
            {
                labelThickness = labelSmallThickness;
                ReadAheadPages.Text = "RAPages";
            }
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;

            // Index 0 is the buffers tab; any later tab loads caches and clerks. Each load runs
            // only while its HasRefreshed flag is false.
            if (ObjBreakdownTabs.SelectedIndex > 0 && !vm.HasRefreshedClerks)
            {
                RefreshCaches();
            }
            if (ObjBreakdownTabs.SelectedIndex == 0 && !vm.HasRefreshedBuffers)
            {
                RefreshBuffers();
            }
        }

        /// <summary>
        /// RefreshCaches and RefreshClerks call the same view-model method, so refreshing either
        /// tab reloads both lists.
        /// </summary>
        private void RefreshCaches()
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            vm.RefreshCachesClerks();
        }

        private void Refresh_Caches_Click(object sender, RoutedEventArgs e)
        {
            RefreshCaches();
        }

        private void RefreshClerks()
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            vm.RefreshCachesClerks();
        }

        private void Refresh_Clerks_Click(object sender, RoutedEventArgs e)
        {
            RefreshClerks();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled keeps the hyperlink from also navigating inside WPF.
            e.Handled = true;
        }

        private void PerfmonErrorMessage_Click(object sender, RoutedEventArgs e)
        {
            App.ShowPerfmonConnectionAdvice();
        }


        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            if (vm != null)
            {
                vm.SqlServerVM.IsSelected = true;
            }
        }

        /// <summary>
        /// Stops both the view model's query and the worker, and clears the busy state at once
        /// instead of waiting for the completed handler.
        /// </summary>
        private void CancelReadBuffers_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("BuffersCancelQuery");

            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            vm.CancelBuffersQuery();
            _bw_buffers.CancelAsync();
            BusyIndicatorBuffers.IsBusy = false;
            Cursor = Cursors.Arrow;
            vm.HasRefreshedBuffers = true; // not 100% true, but means it won't reset (expensively) if they click Refresh after having just cancelled
        }


        private void ShowBaselineCheck_Checked(object sender, RoutedEventArgs e) { UpdateShowBaseline(true); }

        private void ShowBaselineCheck_Unchecked(object sender, RoutedEventArgs e) { UpdateShowBaseline(false); }

        /// <summary>
        /// The baseline choice is saved app-wide, but averages are toggled only on this control's
        /// view model.
        /// </summary>
        private void UpdateShowBaseline(bool flag)
        {
            App.ShowHourBaseline = flag;
            App.SaveVolatileProperties();

            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            vm.DisplayAverages = flag;
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // Copies according to App.GridCopyType, which select-all and grid mouse-ups set.
            UIHelper.CopyGridToClipboard(sender, Infragistics.Controls.Grids.GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, Infragistics.Controls.Grids.GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Select-all returns the copy type that later copy clicks should use.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TabMemoryObjects.IsSelected)
            {
                var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
                if (!vm.HasRefreshedBuffers)
                {
                    RefreshBuffers();
                }
            }
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Memory", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Memory", "xlsx");
        }
        private void dataGridMemoryCaches_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking a grid switches copying back to selected cells, undoing an earlier
            // select-all.
            App.GridCopyType = Infragistics.Controls.Grids.GridClipboardCopyType.SelectedCells;
        }

        private void dataGridMemoryClerks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = Infragistics.Controls.Grids.GridClipboardCopyType.SelectedCells;
        }

        private void dataGridBuffers_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = Infragistics.Controls.Grids.GridClipboardCopyType.SelectedCells;
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        /// <summary>
        /// Applies saved layouts only when PersistGridUi is on and only once. The keys must match
        /// those used in PersistUi.
        /// </summary>
        public void LoadUi()
        {
            if (_persistedLayoutLoaded || !quateRo.Properties.Settings.Default.PersistGridUi)
                return;

            _persistedLayoutLoaded = true;

            quateRo.App.LoadDataGridSettings(dataGridBuffers, "servermemory-buffers");
            quateRo.App.LoadDataGridSettings(dataGridMemoryCaches, "servermemory-caches");
            quateRo.App.LoadDataGridSettings(dataGridMemoryClerks, "servermemory-clerks");
        }

        /// <summary>
        /// Saves the layouts without checking PersistGridUi or whether LoadUi has run.
        /// </summary>
        internal void PersistUi()
        {
            quateRo.App.SaveDataGridSettings(dataGridBuffers, "servermemory-buffers");
            quateRo.App.SaveDataGridSettings(dataGridMemoryCaches, "servermemory-caches");
            quateRo.App.SaveDataGridSettings(dataGridMemoryClerks, "servermemory-clerks");
        }

        private void PermissionsLabel_Click(object sender, RoutedEventArgs e)
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            if (vm != null)
            {
                var sqlServer = vm.SqlServerVM;
                App.Mw.ShowSqlPermissions(sqlServer, PermissionWindowTab.Server);
            }
        }

        private void TimeViewSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = (ViewModel.Sql.SqlServerMemoryVM)DataContext;
            if (vm != null)
            {
                // A server without a name is skipped, since the name is what the history lookup
                // receives.
                if (string.IsNullOrEmpty(vm.SqlServerVM?.Name))
                    return;

                App.Mw.HistoricComboSelectionChange(sender, HistoryTab.Memory, vm.SqlServerVM.Name, InstanceType.SqlServer);
            }
        }
    }
}
