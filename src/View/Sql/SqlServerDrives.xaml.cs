/*
 * Code-behind for a WPF view that lists a SQL Server's logical drives in a grid taken from a
 * DrivesVM data context and charts the active drive: a doughnut of space used plus seven
 * time-series charts of disk counters. The flow runs in order. The caller sets DataContext and
 * calls BindControls, which fills the grid and selects the first row. That selection calls
 * BindFilesGridRowToGraphs, which points every chart at the active drive's lists.
 * HandleSqlServerRefresh repeats the warning and graph updates on a data refresh. UnbindControls
 * detaches that handler, disposes the shared selected drive and clears every source. The remaining
 * handlers forward grid copying, history and alert menu choices to App and the main window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using priteZaCommon;
using quateRo.ViewModel.Sql;
using quateRo.Properties;

namespace quateRo.View.Sql;
using Settings = quateRo.Properties.Settings;
/// <summary>
/// Interaction logic for SqlServerDrives.xaml
/// This class is the UI on the 'Drives' tab for instances and databases
/// </summary>
public partial class SqlServerDrives
{
    #region properties and variables
    
    public int RefreshIntervalSecs;
    /// <summary>
    /// Being static, one value is shared by every instance of this view; BindFilesGridRowToGraphs
    /// sets it and UnbindControls disposes and clears it.
    /// </summary>
    private static SqlServerLogicalDriveVM _currentlySelectedDrive;
    /// <summary>
    /// Makes LoadUi apply the persisted grid layout at most once per instance.
    /// </summary>
    private bool _persistedLayoutLoaded;
    #endregion

    #region Constructor

    public SqlServerDrives()
    {
        InitializeComponent();
            
        // The ring slices take brushes by position, so the first item in the drive's SpaceUsedRing
        // is drawn with the red brush and the second with the green.
        DriveUseBrushCollection = new BrushCollection();
        DriveUseBrushCollection.Add((Brush)Application.Current.Resources["RedTileBrush"]);
        DriveUseBrushCollection.Add((Brush)Application.Current.Resources["MidGreenBrush"]);
  
        // The series is created once by the field initializer, which runs before this constructor
        // body; later rebinding only swaps its ItemsSource.
        doughnutChart.Series.Add(_ringSeries);
        _ringSeries.LabelMemberPath = "Name";
        _ringSeries.ValueMemberPath = "Pc";
        _ringSeries.Opacity = 0.8;
        _ringSeries.LabelsPosition = Infragistics.Controls.Charts.LabelsPosition.BestFit;
        _ringSeries.LabelExtent = 20;
        _ringSeries.OthersCategoryType = Infragistics.Controls.Charts.OthersCategoryType.Number;
        // With a threshold of 0, no non-negative slice falls below it, so nothing is merged into
        // an "Others" slice.
        _ringSeries.OthersCategoryThreshold = 0;
        _ringSeries.RadiusFactor = 0.8;
        _ringSeries.Brushes = DriveUseBrushCollection;
        _ringSeries.IsSurfaceInteractionDisabled = true;
    }
    #endregion

    #region Ui and binding methods
    public BrushCollection DriveUseBrushCollection { get; set; }
    private RingSeries _ringSeries = new();

    public void UnbindControls()
    {
        // This disposes whichever drive was last charted by any instance, because the field is
        // static.
        _currentlySelectedDrive?.Dispose();
        _currentlySelectedDrive = null;

        var children = UIHelper.GetChildren(this, true);
        foreach (Visual visual in children)
        {
            UIHelper.UnbindGraphItemSource(visual);
        }
        DataGridDrives.ItemsSource = null;

        // This unsubscribes before DataContext is cleared below, because after that the server
        // model is no longer reachable from here.
        if (DataContext is DrivesVM)
        {
            ((DrivesVM)DataContext).SqlServerVM.ServerModel.DataRefreshed -= HandleSqlServerRefresh;
        }

        DataContext = null;

    }

    /// <summary>
    /// Does its work on the UI thread through the Dispatcher; awaiting the returned operation
    /// completes once the grid is rebound and the first row is selected.
    /// </summary>
    public async Task BindControls()
    {
        await Dispatcher.BeginInvoke(() =>
        {
            UpdatePermissionWarning();
            UpdatePerfmonWarning();

            if (DataContext is DrivesVM)
            {
                DrivesVM vm = (DrivesVM)DataContext;
                // Setting null first makes the grid rebuild its rows even when the same collection
                // instance is assigned again.
                DataGridDrives.ItemsSource = null;
                DataGridDrives.ItemsSource = vm.LogicalDriveVMs;
                SelectFirstGridRow();
            }
        });
    }

    /// <summary>
    /// Does nothing when the drive list is empty; any exception is written to debug output and
    /// swallowed, so the graphs can stay on their previous data.
    /// </summary>
    public void SelectFirstGridRow()
    {
        if (DataContext is DrivesVM)
        {
            DrivesVM vm = (DrivesVM)DataContext;
            if (vm.LogicalDriveVMs.Count > 0)
            {
                try
                {
                    DataGridDrives.ActiveItem = vm.LogicalDriveVMs[0];
                    // ActiveItem is what BindFilesGridRowToGraphs reads, while IsSelected only
                    // sets the row highlight, so both are needed.
                    DataGridDrives.Rows[0].IsSelected = true;
                    BindFilesGridRowToGraphs();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("DataGridDrives.ActiveItem = " + ex);
                }
            }
        }
    }

    /// <summary>
    /// This has three outcomes. On Linux only the Linux warning shows. On Windows with perfmon
    /// counters connected both warnings are hidden. Otherwise the unavailable warning shows. A
    /// non-DrivesVM context leaves both untouched.
    /// </summary>
    private void UpdatePerfmonWarning()
    {
        bool bPerfmonConnected = false;

        if (DataContext is DrivesVM)
        {
            var vm = (DrivesVM)DataContext;

            //If this is Linux 
            if (vm.SqlServerVM.ServerModel.IsOsLinux)
            {
                UnavailableWarningLogical.Visibility = Visibility.Collapsed;
                LinuxWarningLogical.Visibility = Visibility.Visible;
                return;
            }

            LinuxWarningLogical.Visibility = Visibility.Collapsed;

            if (vm.SqlServerVM.ServerModel.PerfmonServerCountersConnected)
                bPerfmonConnected = true;

            
            if (bPerfmonConnected)
            {
                UnavailableWarningLogical.Visibility = Visibility.Collapsed;
            }
            else
            {
                UnavailableWarningLogical.Visibility = Visibility.Visible;
            }
        }
    }

    private void UpdatePermissionWarning()
    {
        bool bHasPerms = false;

        if (DataContext is DrivesVM)
        {
            DrivesVM vm = (DrivesVM)DataContext;

            if (vm.SqlServerVM.ServerModel.HasViewAnyDefinition)
                bHasPerms = true;

        }
    }

    /// <summary>
    /// An async void event handler, so exceptions thrown after the await are not returned to the
    /// raiser; a hidden view skips the refresh entirely.
    /// </summary>
    public async void HandleSqlServerRefresh(object sender, EventArgs e)
    {
        if (!IsVisible)
        {
            return;
        }
            
        await Dispatcher.BeginInvoke(() =>
        {
            UpdatePermissionWarning();
            UpdatePerfmonWarning();

            if (DataContext is DrivesVM)
            {
                // Keeps the user's active row across refreshes and falls back to the first row
                // only when none is active, then rebinds so the charts read the refreshed lists.
                if (DataGridDrives.ActiveItem == null)
                {
                    SelectFirstGridRow();
                }
                BindFilesGridRowToGraphs();
            }
        });
    }
    private void PerfmonErrorMessage_Click(object sender, RoutedEventArgs e)
    {
        App.ShowPerfmonConnectionAdvice();
    }

    private void ServerNameText_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The explicit cast throws if DataContext is some other type; the null check covers only a
        // cleared context.
        DrivesVM vmroot = (DrivesVM)DataContext;
        if (vmroot != null)
        {
            SqlServerVMDt vm = vmroot.SqlServerVM;
            vm.IsSelected = true;
        }           
    }

    /// <summary>
    /// Every chart follows the same pattern. The axis and series sources are set to null and then
    /// reassigned, which forces a redraw even with unchanged collections. The Y maximum is then set
    /// to 1.1 times the largest value of the chart's series, with a floor. For example, if the
    /// largest reads value is 40 and writes is 20, the candidates are 44 and 22, so the maximum is
    /// 44; if both are 3, then 3.3 &lt; 10 gives 10.
    /// </summary>
    public void BindFilesGridRowToGraphs()
    {

        if (DataGridDrives.ActiveItem != null )
        {
            if (DataGridDrives.ActiveItem is SqlServerLogicalDriveVM)
            {
                _currentlySelectedDrive = (SqlServerLogicalDriveVM)DataGridDrives.ActiveItem;
                    
                DriveName.Text = _currentlySelectedDrive.DriveName;

                _ringSeries.ItemsSource = null;
                _ringSeries.ItemsSource = _currentlySelectedDrive.SpaceUsedRing;

                List<double> doubles = new List<double>();

                XmXAxisIoSec.ItemsSource = null;
                SeriesIoReadSec.ItemsSource = null;
                SeriesIoWritesSec.ItemsSource = null;

                XmXAxisIoSec.ItemsSource = _currentlySelectedDrive.ListDiskReadsSec;
                // The tick list is built once from the reads-per-second data (argument 30) and
                // reused as the tick source for every chart below.
                var axisMinuteTickList = UIHelper.GetAxisMinuteTickList((IEnumerable<KeyValuePair<DateTime, double>>)XmXAxisIoSec.ItemsSource, 30);
                XmXAxisIoSecTicks.ItemsSource = axisMinuteTickList;

                SeriesIoReadSec.ItemsSource = _currentlySelectedDrive.ListDiskReadsSec;
                SeriesIoWritesSec.ItemsSource = _currentlySelectedDrive.ListDiskWritesSec;

                doubles.Clear();
                // The 10% headroom keeps the highest point below the top edge of the chart.
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListDiskReadsSec) * 1.1);
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListDiskWritesSec) * 1.1);
                XmYAxisIoSec.MaximumValue = doubles.Max() < 10 ? 10 : doubles.Max();

                XmXAxisBytesSec.ItemsSource = null;
                SeriesBytesReadSec.ItemsSource = null;
                SeriesBytesWritesSec.ItemsSource = null;
                XmXAxisBytesSecTicks.ItemsSource = axisMinuteTickList;

                XmXAxisBytesSec.ItemsSource = _currentlySelectedDrive.ListDiskBytesReadSec;
                SeriesBytesReadSec.ItemsSource = _currentlySelectedDrive.ListDiskBytesReadSec;
                SeriesBytesWritesSec.ItemsSource = _currentlySelectedDrive.ListDiskBytesWriteSec;
                doubles.Clear();
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListDiskBytesReadSec) * 1.1);
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListDiskBytesWriteSec) * 1.1);
                XmYAxisBytesSec.MaximumValue = doubles.Max() < 10 ? 10 : doubles.Max();

                XmXAxisAvgMsSec.ItemsSource = null;
                SeriesAvgMsReadSec.ItemsSource = null;
                SeriesAvgMsWritesSec.ItemsSource = null;

                XmXAxisAvgMsSecTicks.ItemsSource = axisMinuteTickList;
                XmXAxisAvgMsSec.ItemsSource = _currentlySelectedDrive.ListAvgDiskSecRead;
                SeriesAvgMsReadSec.ItemsSource = _currentlySelectedDrive.ListAvgDiskSecRead;
                SeriesAvgMsWritesSec.ItemsSource = _currentlySelectedDrive.ListAvgDiskSecWrite;

                doubles.Clear();
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListAvgDiskSecRead) * 1.1);
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListAvgDiskSecWrite) * 1.1);
                XmYAxisAvgMsSec.MaximumValue = doubles.Max() < 10 ? 10 : doubles.Max();

                XmXAxisAvgBytesSec.ItemsSource = null;
                SeriesAvgBytesReadSec.ItemsSource = null;
                SeriesAvgBytesWritesSec.ItemsSource = null;

                XmXAxisAvgBytesSecTicks.ItemsSource = axisMinuteTickList;
                XmXAxisAvgBytesSec.ItemsSource = _currentlySelectedDrive.ListAvgDiskBytesRead;
                SeriesAvgBytesReadSec.ItemsSource = _currentlySelectedDrive.ListAvgDiskBytesRead;
                SeriesAvgBytesWritesSec.ItemsSource = _currentlySelectedDrive.ListAvgDiskBytesWrite;

                doubles.Clear();
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListAvgDiskBytesRead) * 1.1);
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListAvgDiskBytesWrite) * 1.1);
                XmYAxisAvgBytesSec.MaximumValue = doubles.Max() < 10 ? 10 : doubles.Max();

                XmXAxisDiskQueue.ItemsSource = null;
                SeriesDiskQueueRead.ItemsSource = null;

                XmXAxisDiskQueueTicks.ItemsSource = axisMinuteTickList;
                XmXAxisDiskQueue.ItemsSource = _currentlySelectedDrive.ListCurrentDiskQueueLength;
                SeriesDiskQueueRead.ItemsSource = _currentlySelectedDrive.ListCurrentDiskQueueLength;

                doubles.Clear();
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListCurrentDiskQueueLength) * 1.1);
                // The queue chart has a single series, so its maximum comes from one value.
                XmYAxisDiskQueue.MaximumValue = doubles.Max() < 10 ? 10 : doubles.Max();

                XmXAxisPcDiskTime.ItemsSource = null;
                SeriesPcDiskTimeRead.ItemsSource = null;
                SeriesPcDiskTimeWrite.ItemsSource = null;

                XmXAxisPcDiskTimeTicks.ItemsSource = axisMinuteTickList;
                XmXAxisPcDiskTime.ItemsSource = _currentlySelectedDrive.ListPcDiskReadTime;
                SeriesPcDiskTimeRead.ItemsSource = _currentlySelectedDrive.ListPcDiskReadTime;
                SeriesPcDiskTimeWrite.ItemsSource = _currentlySelectedDrive.ListPcDiskWriteTime;

                doubles.Clear();
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListPcDiskReadTime) * 1.1);
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListPcDiskWriteTime) * 1.1);
                // The percentage charts use a floor of 5 instead of 10, so a drive with largest
                // read 2 and write 1 gets candidates 2.2 and 1.1, and the axis tops out at 5.
                XmYAxisPcDiskTime.MaximumValue = doubles.Max() < 5 ? 5 : doubles.Max();

                XmXAxisPcDiskIdleTime.ItemsSource = null;
                SeriesPcDiskIdleTime.ItemsSource = null;

                XmXAxisPcDiskIdleTimeTicks.ItemsSource = axisMinuteTickList;
                XmXAxisPcDiskIdleTime.ItemsSource = _currentlySelectedDrive.ListPcIdleTime;
                SeriesPcDiskIdleTime.ItemsSource = _currentlySelectedDrive.ListPcIdleTime;

                doubles.Clear();
                doubles.Add(Helper.GetLargest(_currentlySelectedDrive.ListPcIdleTime) * 1.1);
                XmYAxisPcDiskIdleTime.MaximumValue = doubles.Max() < 5 ? 5 : doubles.Max();
            }
        }
    }

    #endregion

    /// <summary>
    /// A click on a row counts as a row selection: copy commands switch to the selected cells, the
    /// feature use is recorded, and the graphs follow the new active row.
    /// </summary>
    private void DataGridFiles_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        App.GridCopyType = GridClipboardCopyType.SelectedCells;
        App.AddFeatureUse("DrvRowClik");
        BindFilesGridRowToGraphs();
    }
    /// <summary>
    /// Key navigation rebinds here and again on KeyUp, so one key press charts the drive twice.
    /// </summary>
    private void DataGridFiles_KeyDown(object sender, KeyEventArgs e)
    {
        App.GridCopyType = GridClipboardCopyType.SelectedCells;
        App.AddFeatureUse("DrvRowClik");
        BindFilesGridRowToGraphs();
    }
    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the link's absolute URI in a new process; marking the event handled stops further
        // processing of the navigation.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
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
        // Select-all returns the copy type that later copy and copy-with-headers commands pass to
        // UIHelper.
        App.GridCopyType = UIHelper.GridSelectAll(sender);
    }

    private void DataGrid_CSV_Click(object sender, EventArgs e)
    {
        // The CSV and Excel exports differ only in the extension argument; both pass "IO" as the
        // name.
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
        App.AddFeatureUse("DrvRowClik");
        BindFilesGridRowToGraphs();
    }

    /// <summary>
    /// Loads once per instance and only when the PersistGridUi setting is on; the "io-drives" key
    /// must match the one PersistUi saves under.
    /// </summary>
    public void LoadUi()
    {
        if (_persistedLayoutLoaded || !Settings.Default.PersistGridUi)
        {
            return;
        }

        _persistedLayoutLoaded = true;
        App.LoadDataGridSettings(DataGridDrives, "io-drives");
    }

    /// <summary>
    /// Saves unconditionally, whether or not a layout was ever loaded.
    /// </summary>
    internal void PersistUi()
    {
        App.SaveDataGridSettings(DataGridDrives, "io-drives");
    }

    private void DataGridFiles_MouseLeave(object sender, MouseEventArgs e)
    {
        Cursor = Cursors.Arrow;
    }

    private void DataGridFiles_MouseMove(object sender, MouseEventArgs e)
    {
        // UIHelper picks the cursor from the element under the mouse, falling back on the current
        // one; MouseLeave restores the arrow.
        Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
    }

    /// <summary>
    /// These four history handlers cast DataContext without a null check, so they need a DrivesVM
    /// context; each opens the Files history tab over a different period.
    /// </summary>
    private void MenuItemDiskWeek_Click(object sender, EventArgs e)
    {
        var vm = (DrivesVM)DataContext;
        App.Mw.ShowLastWeek(vm.SqlServerVM, HistoryTab.Files);
    }

    private void MenuItemDiskDay_Click(object sender, EventArgs e)
    {
        var vm = (DrivesVM)DataContext;
        App.Mw.ShowLastDay(vm.SqlServerVM, HistoryTab.Files);
    }

    private void MenuItemDisk12_Click(object sender, EventArgs e)
    {
        var vm = (DrivesVM)DataContext;
        App.Mw.ShowLast12Hours(vm.SqlServerVM, HistoryTab.Files);
    }

    private void MenuItemDiskHour_Click(object sender, EventArgs e)
    {
        var vm = (DrivesVM)DataContext;
        App.Mw.ShowLastHour(vm.SqlServerVM, HistoryTab.Files);
    }

    private void MenuItemAlertsHistory_Click(object sender, EventArgs e)
    {
        // The alert node is selected only when a view model is present, but the history tab is
        // selected and loaded either way.
        DrivesVM vm = (DrivesVM)DataContext;
        if (vm != null)
        {
            App.Mw.SelectAlertNode(vm.SqlServerVM);
        }
            
        App.Mw.Alerts1.TabHistory.IsSelected = true;
        App.Mw.Alerts1.GetAlertHistory();
    }
    private void MenuItemAlertsConfig_Click(object sender, EventArgs e)
    {
        DrivesVM vm = (DrivesVM)DataContext;
        if (vm != null)
        {
            App.Mw.SelectAlertNode(vm.SqlServerVM);
        }
        App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
        // The trigger is chosen by its category and name strings, "Disk" and "Free Disk Space".
        App.Mw.Alerts1.SelectTrigger("Disk", "Free Disk Space");
    }

    private void PerfmonWarningText_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The feature use is recorded before the null check, so it is counted even when no window
        // opens.
        App.AddFeatureUse("DrvPerfConnWarnClik");

        DrivesVM vm = (DrivesVM)DataContext;
        if (vm != null)
        {
            App.Mw.ShowSqlPermissions(vm.SqlServerVM, PermissionWindowTab.WindowsCounters);
        }

    }

    private void AlertsButton_Click(object sender, RoutedEventArgs e)
    {
        App.AddFeatureUse("DrvAlrtsBtn");

        DrivesVM vm = (DrivesVM)DataContext;
        if (vm != null)
        {
            App.Mw.SelectAlertNode(vm.SqlServerVM);
        }
        App.Mw.Alerts1.TabHistory.IsSelected = true;
        App.Mw.Alerts1.GetAlertHistory();
    }

    /// <summary>
    /// Does nothing when the server name is null or empty; otherwise the combo change is handed to
    /// the main window with the Disk history tab, unlike the menu items, which use Files.
    /// </summary>
    private void TimeViewSelectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var vm = (DrivesVM)DataContext;
        if (vm != null)
        {
            if (String.IsNullOrEmpty(vm.SqlServerVM.Name))
            {
                return;
            }

            App.Mw.HistoricComboSelectionChange(sender, HistoryTab.Disk,
                vm.SqlServerVM.Name, InstanceType.SqlServer);
        }
    }
}
