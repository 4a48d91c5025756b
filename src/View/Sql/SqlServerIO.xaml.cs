/*
 * A WPF user control that shows per-file IO for either a server-wide view model (SqlServerIOVM) or
 * a single database's view model (FilesVM), as a grid or a treemap, with charts for one selected
 * file's reads, writes and stalls. A new DataContext is refreshed in
 * UserControl_DataContextChanged. Each DataRefreshed event goes through HandleSqlServerRefresh,
 * which queues a view-model refresh and then BindControls on the dispatcher. Grid clicks and key
 * presses set _currentlySelectedFile and rebind the charts. UnbindControls detaches the refresh
 * handler and clears chart sources and the DataContext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using priteZaCommon.DTO.Sql;
using priteZaCommon;
using quateRo.ViewModel.Sql;
using quateRo.Properties;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Menus;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace quateRo.View.Sql
{
    using Settings = quateRo.Properties.Settings;
    /// <summary>
    /// Interaction logic for SqlServerIO.xaml
    /// </summary>
    public partial class SqlServerIO : UserControl, IExcelExportable
    {
        /// <summary>
        /// Doubled in BindControls to give the record limit for the minute tick builder: for
        /// example, 15 seconds gives 30 records. Left at 0, it passes 0.
        /// </summary>
        public int RefreshIntervalSecs;
        /// <summary>
        /// Per instance, so each view keeps its own selected file, and it survives a
        /// DataContext change. BindControls picks the first row only while the reads series is
        /// still unbound.
        /// </summary>
        private File _currentlySelectedFile;

        private readonly BackgroundWorker _bw_files = new BackgroundWorker();

        /// <summary>
        /// Set by LoadUi, so a saved grid layout is applied at most once per instance.
        /// </summary>
        private bool _persistedLayoutLoaded;

        public SqlServerIO()
        {
            InitializeComponent();

            // Grid mode is the starting view. The matching Checked handler checks DataGridFiles
            // for null before it switches panels.
            RadioButtonGrid.IsChecked = true;

            GroupByDriveButtonText.Text = "Group by drive";
            // Each outline comes from its series' own fill brush, passed to UIHelper.SetBrightness
            // with factor 0.4, so outline and fill always stay paired in colour.
            const double darker = 0.4;
            SeriesFileReads.Outline = UIHelper.SetBrightness(SeriesFileReads.Brush, darker);
            SeriesFileWrites.Outline = UIHelper.SetBrightness(SeriesFileWrites.Brush, darker);
            SeriesReadStalls.Outline = UIHelper.SetBrightness(SeriesReadStalls.Brush, darker);
            SeriesWriteStalls.Outline = UIHelper.SetBrightness(SeriesWriteStalls.Brush, darker);
        }

        /// <summary>
        /// Walks every descendant (the true flag makes the walk recursive) to clear chart sources.
        /// It then unsubscribes from the model that raises DataRefreshed for the current context
        /// type. DataContext is cleared last, because the casts above need the old context.
        /// </summary>
        public void UnbindControls()
        {
            foreach (var descendant in UIHelper.GetChildren(this, true))
            {
                UIHelper.UnbindGraphItemSource(descendant);
            }

            if (DataContext is SqlServerIOVM)
                ((SqlServerIOVM)DataContext).SqlServerVM.ServerModel.DataRefreshed -= HandleSqlServerRefresh;
            if (DataContext is FilesVM)
                ((FilesVM)DataContext).SqlDbVM.SqlDb.DataRefreshed -= HandleSqlServerRefresh;
            DataContext = null;
        }

        /// <summary>
        /// Queues all the binding work on the dispatcher. Awaiting the operation completes once
        /// that work has run.
        /// </summary>
        public async Task BindControls()
        {
            await Dispatcher.BeginInvoke(new Action(delegate
            {
                UpdatePermissionWarning();
                // Takes the files collection from whichever view-model type is bound, or null for
                // any other context. The grid is reassigned only when the collection differs, so
                // an unchanged source is not reset.
                var files = (DataContext as SqlServerIOVM)?.FilesCollection ?? (DataContext as FilesVM)?.FilesCollection;
                if (DataGridFiles.ItemsSource != files)
                    DataGridFiles.ItemsSource = files;

                if (DataContext is FilesVM)
                {
                    var pvm = (FilesVM)DataContext;

                    // Both radio buttons get the same named group while a FilesVM is bound.
                    RadioButtonGrid.GroupName = "FilesRadioGroup";
                    RadioButtonChart.GroupName = "FilesRadioGroup";
                }

                // The first row is chosen only while the reads series has no source, so after the
                // first bind a user's selection is kept across refreshes.
                if (SeriesFileReads.ItemsSource == null && DataGridFiles.ItemsSource != null)
                {
                    var filesCollection = (IEnumerable<object>)DataGridFiles.ItemsSource;
                    if (filesCollection != null && filesCollection.Count() > 0)
                    {
                        _currentlySelectedFile = (File)filesCollection.First();
                        GraphSectionHeaderText.Text = "Path: " + _currentlySelectedFile.PhysicalName;
                    }
                }

                if (_currentlySelectedFile != null)
                {
                    // The X axis uses ListReads directly, while the reads series gets a new list
                    // copied from it. Each series is set to null before being reassigned, so the
                    // chart sees a change even when the same collection, such as ListWrites, is
                    // assigned again.
                    XmXAxisFileIo.ItemsSource = _currentlySelectedFile.ListReads;
                    SeriesFileReads.ItemsSource = null;
                    var IOSeries = new List<KeyValuePair<DateTime, float>>();
                    foreach (var kvp in _currentlySelectedFile.ListReads)
                    {
                        IOSeries.Add(kvp);
                    }

                    SeriesFileReads.ItemsSource = IOSeries;

                    SeriesFileWrites.ItemsSource = null;
                    SeriesFileWrites.ItemsSource = _currentlySelectedFile.ListWrites;

                    XmXAxisFileStalls.ItemsSource = _currentlySelectedFile.ListReadStalls;
                    SeriesReadStalls.ItemsSource = null;

                    var readStallsSeries = new List<KeyValuePair<DateTime, float>>();
                    foreach (var kvp in _currentlySelectedFile.ListReadStalls)
                    {
                        readStallsSeries.Add(kvp);
                    }

                    SeriesReadStalls.ItemsSource = readStallsSeries;

                    SeriesWriteStalls.ItemsSource = null;
                    SeriesWriteStalls.ItemsSource = _currentlySelectedFile.ListWriteStalls;

                    // Record limit for tick generation: twice the refresh interval in seconds.
                    var maxRecordsForTicking = RefreshIntervalSecs * 2;
                    var yValues = new List<double>();

                    // Ticks are built only when reads exist. The stall chart reuses the same tick
                    // list, so both charts share timestamps taken from the reads.
                    if (XmXAxisFileIo.ItemsSource != null)
                    {
                        IEnumerable<KeyValuePair<DateTime, float>> itemsSource =
                            (IEnumerable<KeyValuePair<DateTime, float>>)XmXAxisFileIo.ItemsSource;
                        if (itemsSource != null && itemsSource.Count() > 0)
                        {
                            var ticks = UIHelper.GetAxisMinuteTickListFromQueue(
                                (IEnumerable<KeyValuePair<DateTime, float>>)XmXAxisFileIo.ItemsSource,
                                maxRecordsForTicking);
                            XmXAxisFileIoTicks.ItemsSource = ticks;
                            XmXAxisFileStallsTicks.ItemsSource = ticks;
                        }
                    }

                    // The IO chart's ceiling is 10% above the larger of the peak reads and peak
                    // writes, never below 5. For example, reads peaking at 20 and writes at 8 give
                    // 22 and 8.8, so the maximum is 22. Peaks of 3 and 1 give 3.3, which is raised
                    // to 5.
                    yValues.Clear();
                    yValues.Add(Helper.GetLargest(_currentlySelectedFile.ListReads) * 1.10);
                    yValues.Add(Helper.GetLargest(_currentlySelectedFile.ListWrites) * 1.10);
                    var maxY = yValues.Max();
                    if (maxY < 5)
                        maxY = 5;

                    XmYAxisFileIo.MaximumValue = maxY;
                    XmYAxisFileIo.MinimumValue = 0;

                    // The same 10%-headroom, minimum-5 rule applies to the stall chart, using read
                    // and write stalls.
                    yValues.Clear();
                    yValues.Add(Helper.GetLargest(_currentlySelectedFile.ListReadStalls) * 1.10);
                    yValues.Add(Helper.GetLargest(_currentlySelectedFile.ListWriteStalls) * 1.10);
                    maxY = yValues.Max();
                    if (maxY < 5)
                        maxY = 5;

                    XmYAxisFileStalls.MaximumValue = maxY;
                    XmYAxisFileStalls.MinimumValue = 0;
                }

            }), null);
        }

        /// <summary>
        /// The warning is hidden only when the server behind the current context reports
        /// HasViewAnyDefinition. It is shown for any other context, including null. Hidden keeps
        /// the text's layout space reserved.
        /// </summary>
        private void UpdatePermissionWarning()
        {
            var hasViewAnyDefinition = false;
            if (DataContext is FilesVM)
            {
                var pvm = (FilesVM)DataContext;
                if (pvm.SqlDb.ParentSqlServer.HasViewAnyDefinition)
                {
                    hasViewAnyDefinition = true;
                }
            }

            if (DataContext is SqlServerIOVM)
            {
                var pvm = (SqlServerIOVM)DataContext;
                if (pvm.SqlServerVM.ServerModel.HasViewAnyDefinition)
                {
                    hasViewAnyDefinition = true;
                }
            }

            if (hasViewAnyDefinition)
            {
                ViewAnyDefinitionWarningText.Visibility = Visibility.Hidden;
            }
            else
            {
                ViewAnyDefinitionWarningText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Does nothing while the control is not visible. The refresh and BindControls are both
        /// queued at the dispatcher's default priority, which runs them in order, so the charts
        /// bind after the view model has refreshed.
        /// </summary>
        public void HandleSqlServerRefresh(object sender, EventArgs e)
        {
            if (IsVisible == false) { return; }

            _ = Dispatcher.BeginInvoke(new Action(delegate
            {
                if (DataContext is SqlServerIOVM)
                {
                    var t = (SqlServerIOVM)DataContext;
                    t.RefreshData();
                }
                else if (DataContext is FilesVM)
                {
                    var t = (FilesVM)DataContext;
                    t.RefreshData();
                }

            }), null);
            _ = BindControls();
        }

        public void ExportExcel()
        {
            var vm = (SqlServerIOVM)DataContext;
        }

        /// <summary>
        /// The source is cleared first so the treemap rebuilds. A server context calls RefreshData
        /// and a files context calls RefreshTreeData, and both then supply FileTreeNodes. Any other
        /// context leaves the treemap empty.
        /// </summary>
        public void RefreshTreemap()
        {
            FilesTreemap.ItemsSource = null;
            if (DataContext is SqlServerIOVM)
            {
                var t = (SqlServerIOVM)DataContext;
                t.RefreshData();
                FilesTreemap.ItemsSource = t.FileTreeNodes;
            }
            else if (DataContext is FilesVM)
            {
                var t = (FilesVM)DataContext;
                t.RefreshTreeData();
                FilesTreemap.ItemsSource = t.FileTreeNodes;
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshTreemap();
        }

        /// <summary>
        /// Shows the grid and hides the treemap. The null check skips this while DataGridFiles is
        /// not yet set.
        /// </summary>
        private void RadioButtonGrid_Checked(object sender, RoutedEventArgs e)
        {
            if (DataGridFiles != null)
            {
                GridFiles.Visibility = Visibility.Visible;
                TreemapGrid.Visibility = Visibility.Collapsed;
                TreeLabel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Switches to treemap mode, refreshing the tree data before making it visible. Skipped
        /// when there is no DataContext.
        /// </summary>
        private void RadioButtonGrid_Unchecked(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
            {
                GridFiles.Visibility = Visibility.Collapsed;
                RefreshTreemap();
                TreemapGrid.Visibility = Visibility.Visible;
                FilesTreemap.Visibility = Visibility.Visible;
                TreeLabel.Visibility = Visibility.Visible;
            }
        }

        private void PerfmonErrorMessage_Click(object sender, RoutedEventArgs e)
        {
            App.ShowPerfmonConnectionAdvice();
        }

        /// <summary>
        /// Only a server context responds: clicking the name marks its server view model as
        /// selected.
        /// </summary>
        private void ServerNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as SqlServerIOVM;
            if (vm != null)
            {
                var serverVM = vm.SqlServerVM;
                serverVM.IsSelected = true;

            }
        }

        /// <summary>
        /// Uses the active grid row when it is a File. Otherwise the previous selection is kept.
        /// The charts are rebound in either case.
        /// </summary>
        public void BindFilesGridRowToGraphs()
        {
            if (DataGridFiles.ActiveItem != null && DataGridFiles.ActiveItem is File)
            {
                _currentlySelectedFile = (File)DataGridFiles.ActiveItem;
                GraphSectionHeaderText.Text = "Path: " + _currentlySelectedFile.PhysicalName;
            }
            else
            {
                Debug.WriteLine("DataGridFiles.ActiveItem is null!!! todo fix");
            }
            _ = BindControls();
        }

        #region Grids and graphs events

        /// <summary>
        /// Mouse and key handlers reset the copy mode to selected cells, then sync the charts with
        /// the active row. KeyDown and KeyUp both rebind.
        /// </summary>
        private void DataGridFiles_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindFilesGridRowToGraphs();
        }

        private void DataGridFiles_KeyDown(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindFilesGridRowToGraphs();
        }

        /// <summary>
        /// Starts the link's absolute URI as a process and marks the event handled.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            _ = Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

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
            // Select-all returns the copy mode that the later copy commands read from
            // App.GridCopyType.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // Both exports pass "IO" as the name; only the extension differs: csv here, xlsx
            // below.
            UIHelper.CopyGridToCsvFile(sender, "IO", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "IO", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void DataGridFiles_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindFilesGridRowToGraphs();
        }

        #endregion

        /// <summary>
        /// Toggles grouping. Column index 2 of the grid's data columns is taken as the drive
        /// column. The button text follows the current state.
        /// </summary>
        private void GroupByDriveButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridFiles.GroupBySettings.GroupByColumns.Count == 0)
            {
                var driveColumn = DataGridFiles.Columns.DataColumns[2];
                DataGridFiles.GroupBySettings.GroupByColumns.Add(driveColumn);
                GroupByDriveButtonText.Text = "Ungroup by drive";
            }
            else
            {
                ReSetDriveGroupButton();
            }
        }

        /// <summary>
        /// Clears all group-by columns, not just the drive column, and restores the button's
        /// initial text.
        /// </summary>
        public void ReSetDriveGroupButton()
        {
            DataGridFiles.GroupBySettings.GroupByColumns.Clear();
            GroupByDriveButtonText.Text = "Group by drive";
        }

        /// <summary>
        /// Returns early when the layout is already loaded or the PersistGridUi setting is off. The
        /// flag is set before loading, so this runs at most once.
        /// </summary>
        public void LoadUi()
        {
            if (_persistedLayoutLoaded || Settings.Default.PersistGridUi == false)
                return;

            _persistedLayoutLoaded = true;
            App.LoadDataGridSettings(DataGridFiles, "io-files");
        }

        /// <summary>
        /// Saves under the same "io-files" key that LoadUi reads.
        /// </summary>
        internal void PersistUi()
        {
            App.SaveDataGridSettings(DataGridFiles, "io-files");
        }

        private void DataGridFiles_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// The cursor is chosen by UIHelper from the element under the mouse. MouseLeave resets it
        /// to the arrow.
        /// </summary>
        private void DataGridFiles_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        /// <summary>
        /// Only a server context with a non-empty name passes the selection on, tagged as the Disk
        /// tab and SqlServer instance type. Files contexts are ignored.
        /// </summary>
        private void TimeViewSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = DataContext as SqlServerIOVM;
            if (vm != null)
            {
                if (string.IsNullOrEmpty(vm.SqlServerVM.Name))
                {
                    return;
                }
                App.Mw.HistoricComboSelectionChange(sender, HistoryTab.Disk, vm.SqlServerVM.Name, InstanceType.SqlServer);
            }
        }

        /// <summary>
        /// Refreshes the newly bound view model of either type. Charts are not rebound here; that
        /// happens through BindControls.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is SqlServerIOVM)
            {
                var vm = (SqlServerIOVM)e.NewValue;
                vm.RefreshData();
            }
            else if (e.NewValue is FilesVM)
            {
                var vm = (FilesVM)e.NewValue;
                vm.RefreshData();
            }
        }

    }

}
