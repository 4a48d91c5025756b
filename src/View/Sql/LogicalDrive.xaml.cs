/*
 * Shows disk counter history for one logical drive as six charts: reads and writes per second,
 * bytes per second, average bytes per IO, average IO time, percent disk time and current queue
 * length. UpdateUI is the single refresh path. It runs on a DataContext change, or from
 * HandleSqlServerRefresh while the control is visible, and it queues its work on the dispatcher.
 * The series come from the view model's own lists when the app is connected to the service, and
 * otherwise from the view model's DriveCounterInfo. Every chart except percent disk time gets its
 * Y axis rescaled from the data on each refresh.
 */
using Infragistics.Controls.Charts;
using Infragistics.Controls.Schedules;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Visiblox.Charts;

namespace quateRo.View.Sql;

/// <summary>
/// Interaction logic for LogicalDrive.xaml
/// </summary>
public partial class LogicalDrive : UserControl
{
    /// <summary>
    /// Headroom multiplier for the Y axis maximum, so the highest point sits below the chart edge:
    /// a series peak of 200 gives an axis top of 220.
    /// </summary>
    private const double c_MAX_ADJUSTMENT_FACTOR = 1.1;

    // -------------------------------------------------------------------------

    public LogicalDrive() { InitializeComponent(); }

    /// <summary>
    /// Runs when the control loads. UpdateUI never rescales the percent disk time chart, so the 0
    /// to 105 range set here stays fixed however large the plotted values are.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Add 5% to the Y axis range for the PcDiskTime chart
        IRange temp = ChartLogicalPcDiskTime.YAxis.CreateRange();
        temp.Minimum = 0;
        temp.Maximum = 105;
        ChartLogicalPcDiskTime.YAxis.Range = temp;
    }
    // -------------------------------------------------------------------------

    #region Event Handlers
    public void UpdateUI()
    {
        // Body of the refresh. It runs later on the UI thread, so it reads DataContext at that
        // moment, not at the moment UpdateUI was called.
        void lambda()
        {
            // A direct cast: a null DataContext passes through to the check below, but a
            // DataContext of any other type throws here.
            SqlServerLogicalDriveVM driveVm = (SqlServerLogicalDriveVM)DataContext;
            if (driveVm == null)
            {
                // With nothing bound, the charts keep whatever series they last showed.
                return;
            }

            // Connected mode reads the series straight off the view model; the DriveCounterInfo
            // branch is used only when the app is not connected.
            if (App.IsConnectedToPriteZaService)
            {
                /* fetch the data to the local instance */
                ChartLogicalRW.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListDiskReadsSec);
                ChartLogicalRW.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListDiskWritesSec);
                ChartLogicalBytesRW.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListDiskBytesReadSec);
                ChartLogicalBytesRW.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListDiskBytesWriteSec);
                ChartLogicalAvgBytesPerIO.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListAvgDiskBytesRead);
                ChartLogicalAvgBytesPerIO.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListAvgDiskBytesWrite);
                ChartLogicalAvgIOMs.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListAvgDiskSecRead);
                ChartLogicalAvgIOMs.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListAvgDiskSecWrite);
                ChartLogicalPcDiskTime.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListPcDiskReadTime);
                ChartLogicalPcDiskTime.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListPcDiskWriteTime);
                // Queue length is the only chart with one series, so only Series[0] is set.
                ChartLogicalDiskQueueLength.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListCurrentDiskQueueLength);

                // Each block takes the peak of both series, scales each peak by the headroom
                // factor and uses the larger one as the axis maximum. For example, reads peaking
                // at 200 and writes at 150 give 220 and 165, so the axis runs 0 to 220. The list
                // is cleared before each chart so earlier peaks don't carry into the next one.
                double largest;
                List<double> largests = new();
                largests.Clear();
                largests.Add(Helper.GetLargest(driveVm.ListDiskReadsSec) * c_MAX_ADJUSTMENT_FACTOR);
                largests.Add(Helper.GetLargest(driveVm.ListDiskWritesSec) * c_MAX_ADJUSTMENT_FACTOR);
                largest = largests.Max();
                UIHelper.SetChartYaxisRange(0, largest, ChartLogicalRW);
                largests.Clear();
                largests.Add(Helper.GetLargest(driveVm.ListAvgDiskSecRead) * c_MAX_ADJUSTMENT_FACTOR);
                largests.Add(Helper.GetLargest(driveVm.ListAvgDiskSecWrite) * c_MAX_ADJUSTMENT_FACTOR);
                largest = largests.Max();
                // Only the average IO time chart passes allowTinyMaxY; the other axes use the
                // helper's default behaviour.
                UIHelper.SetChartYaxisRange(0, largest, ChartLogicalAvgIOMs, allowTinyMaxY: true);
                largests.Clear();
                largests.Add(Helper.GetLargest(driveVm.ListDiskBytesReadSec) * c_MAX_ADJUSTMENT_FACTOR);
                largests.Add(Helper.GetLargest(driveVm.ListDiskBytesWriteSec) * c_MAX_ADJUSTMENT_FACTOR);
                largest = largests.Max();
                UIHelper.SetChartYaxisRange(0, largest, ChartLogicalBytesRW);
                largests.Clear();
                largests.Add(Helper.GetLargest(driveVm.ListAvgDiskBytesRead) * c_MAX_ADJUSTMENT_FACTOR);
                largests.Add(Helper.GetLargest(driveVm.ListAvgDiskBytesWrite) * c_MAX_ADJUSTMENT_FACTOR);
                largest = largests.Max();
                UIHelper.SetChartYaxisRange(0, largest, ChartLogicalAvgBytesPerIO);
                // With a single series there is nothing to compare, so the scaled peak is used
                // directly.
                largest = Helper.GetLargest(driveVm.ListCurrentDiskQueueLength) * c_MAX_ADJUSTMENT_FACTOR;
                UIHelper.SetChartYaxisRange(0, largest, ChartLogicalDiskQueueLength);
            } //IsConnectedToMiniDbaService
            else if (driveVm.DriveCounterInfo != null)
            {
                LogicalDriveCounterInfo? driveCounterInfo = driveVm.DriveCounterInfo;

                // The outer test already rules out a null DriveCounterInfo. If ListDiskReadsSec is
                // null, nothing is redrawn and the charts keep their previous series.
                if (driveCounterInfo != null && driveCounterInfo.ListDiskReadsSec != null)
                {
                    /* display data stream obtained from trace file processing */
                    ChartLogicalRW.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListDiskReadsSec);
                    ChartLogicalRW.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListDiskWritesSec);
                    ChartLogicalBytesRW.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListDiskBytesReadSec);
                    ChartLogicalBytesRW.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListDiskBytesWriteSec);
                    ChartLogicalAvgBytesPerIO.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListAvgDiskBytesRead);
                    ChartLogicalAvgBytesPerIO.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListAvgDiskBytesWrite);
                    ChartLogicalAvgIOMs.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListAvgDiskSecRead);
                    ChartLogicalAvgIOMs.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListAvgDiskSecWrite);
                    ChartLogicalPcDiskTime.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListPcDiskReadTime);
                    ChartLogicalPcDiskTime.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListPcDiskWriteTime);
                    ChartLogicalDiskQueueLength.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListCurrentDiskQueueLength);

                    // Same scaling as the connected branch, applied to the DriveCounterInfo lists.
                    double largest;
                    List<double> largests = new();
                    largests.Clear();
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListDiskReadsSec) * c_MAX_ADJUSTMENT_FACTOR);
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListDiskWritesSec) * c_MAX_ADJUSTMENT_FACTOR);
                    largest = largests.Max();
                    UIHelper.SetChartYaxisRange(0, largest, ChartLogicalRW);
                    largests.Clear();
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListAvgDiskSecRead) * c_MAX_ADJUSTMENT_FACTOR);
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListAvgDiskSecWrite) * c_MAX_ADJUSTMENT_FACTOR);
                    largest = largests.Max();
                    UIHelper.SetChartYaxisRange(0, largest, ChartLogicalAvgIOMs, allowTinyMaxY: true);
                    largests.Clear();
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListDiskBytesReadSec) * c_MAX_ADJUSTMENT_FACTOR);
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListDiskBytesWriteSec) * c_MAX_ADJUSTMENT_FACTOR);
                    largest = largests.Max();
                    UIHelper.SetChartYaxisRange(0, largest, ChartLogicalBytesRW);
                    largests.Clear();
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListAvgDiskBytesRead) * c_MAX_ADJUSTMENT_FACTOR);
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListAvgDiskBytesWrite) * c_MAX_ADJUSTMENT_FACTOR);
                    largest = largests.Max();
                    UIHelper.SetChartYaxisRange(0, largest, ChartLogicalAvgBytesPerIO);
                    // As in the connected branch, the single queue length series is scaled
                    // directly, with no comparison.
                    largest = Helper.GetLargest(driveCounterInfo.ListCurrentDiskQueueLength) * c_MAX_ADJUSTMENT_FACTOR;
                    UIHelper.SetChartYaxisRange(0, largest, ChartLogicalDiskQueueLength);
                }
            } //DriveCounterInfo != null
        }
        // BeginInvoke queues the work without waiting. UpdateUI therefore returns before the
        // charts change and can be called from a non-UI thread. Several quick calls each queue
        // their own redraw.
        Dispatcher.BeginInvoke(new Action(lambda));
    }
    #endregion Event Handlers

    // -------------------------------------------------------------------------

    // -------------------------------------------------------------------------

    public void HandleSqlServerRefresh(object sender, EventArgs e)
    {
        // A refresh that arrives while the control is hidden is dropped. The charts stay as they
        // were until a later refresh while visible, or until the DataContext changes.
        if (this.IsVisible)
        {
            UpdateUI();
        }
    }
    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Binding to another drive redraws at once, whether or not the control is visible.
        UpdateUI();
    }
}
