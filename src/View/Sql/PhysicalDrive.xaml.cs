/*
 * Shows disk counter history for one physical drive, using the same six charts, the same refresh
 * path and the same data sources as the logical drive view. UpdateUI queues a redraw on the
 * dispatcher. It is triggered by a DataContext change, or by HandleSqlServerRefresh while the
 * control is visible. In connected mode, the view model's own lists are used only when
 * ListDiskReadsSec is present; otherwise the redraw falls back to DriveCounterInfo. The percent
 * disk time axis is fixed at load, and every other axis is recomputed from its data on each
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using quateRo.ViewModel.Sql;
using Visiblox.Charts;

namespace quateRo.View.Sql;

// -------------------------------------------------------------------------

public partial class PhysicalDrive : UserControl
{
    /// <summary>
    /// Headroom multiplier for the Y axis maximum: a peak of 50 gives an axis top of 55.
    /// </summary>
    private const double c_MAX_ADJUSTMENT_FACTOR = 1.1;

    // -------------------------------------------------------------------------

    public PhysicalDrive() { InitializeComponent(); }

    /// <summary>
    /// The 0 to 105 range set here on the percent disk time chart is never rescaled by UpdateUI, so
    /// it holds for the life of the control.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        /* Add 5% to the Y axis range for the PcDiskTime chart */
        IRange temp = ChartPhysicalPcDiskTime.YAxis.CreateRange();
        temp.Minimum = 0;
        temp.Maximum = 105;
        ChartPhysicalPcDiskTime.YAxis.Range = temp;
    }
    // -------------------------------------------------------------------------

    #region Event Handlers
    public void UpdateUI()
    {
        // Deferred redraw. DataContext is read when this runs on the UI thread, not when UpdateUI
        // is called.
        void lambda()
        {
            // The cast passes a null DataContext through to the check below, but throws if the
            // DataContext is bound to any other type.
            SqlServerPhysicalDriveVM driveVm = (SqlServerPhysicalDriveVM)DataContext;
            if (driveVm == null)
            {
                // Nothing is bound yet, so the charts are left as they are.
                return;
            }

            // If the app is connected but ListDiskReadsSec is null, control falls to the
            // DriveCounterInfo branch instead of skipping the redraw.
            if (App.IsConnectedToPriteZaService && driveVm.ListDiskReadsSec != null)
            {
                /* fetch the data to the local instance */
                ChartPhysicalRW.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListDiskReadsSec);
                ChartPhysicalRW.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListDiskWritesSec);
                ChartPhysicalBytesRW.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListDiskBytesReadSec);
                ChartPhysicalBytesRW.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListDiskBytesWriteSec);
                ChartPhysicalAvgBytesPerIO.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListAvgDiskBytesRead);
                ChartPhysicalAvgBytesPerIO.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListAvgDiskBytesWrite);
                ChartPhysicalAvgIOMs.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListAvgDiskSecRead);
                ChartPhysicalAvgIOMs.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListAvgDiskSecWrite);
                ChartPhysicalPcDiskTime.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListPcDiskReadTime);
                ChartPhysicalPcDiskTime.Series[1].DataSeries = Helper.ListToSeries(driveVm.ListPcDiskWriteTime);
                // The queue length chart has a single series, so only Series[0] is set.
                ChartPhysicalDiskQueueLength.Series[0].DataSeries = Helper.ListToSeries(driveVm.ListCurrentDiskQueueLength);

                // For each chart, both series peaks are scaled by the headroom factor and the
                // larger becomes the axis top. For example, peaks of 40 and 90 give 44 and 99, so
                // the axis runs 0 to 99. The list is cleared before each chart so one chart's
                // peaks never set another's axis.
                double largest;
                List<double> largests = new();
                largests.Clear();
                largests.Add(Helper.GetLargest(driveVm.ListDiskReadsSec) * c_MAX_ADJUSTMENT_FACTOR);
                largests.Add(Helper.GetLargest(driveVm.ListDiskWritesSec) * c_MAX_ADJUSTMENT_FACTOR);
                largest = largests.Max();
                UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalRW);
                largests.Clear();
                largests.Add(Helper.GetLargest(driveVm.ListAvgDiskSecRead) * c_MAX_ADJUSTMENT_FACTOR);
                largests.Add(Helper.GetLargest(driveVm.ListAvgDiskSecWrite) * c_MAX_ADJUSTMENT_FACTOR);
                largest = largests.Max();
                // No allowTinyMaxY is passed here, so the average IO time axis gets the helper's
                // default handling, unlike the logical drive view.
                UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalAvgIOMs);
                largests.Clear();
                largests.Add(Helper.GetLargest(driveVm.ListDiskBytesReadSec) * c_MAX_ADJUSTMENT_FACTOR);
                largests.Add(Helper.GetLargest(driveVm.ListDiskBytesWriteSec) * c_MAX_ADJUSTMENT_FACTOR);
                largest = largests.Max();
                UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalBytesRW);
                largests.Clear();
                largests.Add(Helper.GetLargest(driveVm.ListAvgDiskBytesRead) * c_MAX_ADJUSTMENT_FACTOR);
                largests.Add(Helper.GetLargest(driveVm.ListAvgDiskBytesWrite) * c_MAX_ADJUSTMENT_FACTOR);
                largest = largests.Max();
                UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalAvgBytesPerIO);
                // With one series there is nothing to compare, so its scaled peak is used
                // directly.
                largest = Helper.GetLargest(driveVm.ListCurrentDiskQueueLength) * c_MAX_ADJUSTMENT_FACTOR;
                UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalDiskQueueLength);
            } //IsConnectedToMiniDbaService
            else if (driveVm.DriveCounterInfo != null)
            {
                // The outer condition already guarantees this is not null. The inner test below
                // matters only for ListDiskReadsSec.
                var driveCounterInfo = driveVm.DriveCounterInfo;

                // If ListDiskReadsSec is null, nothing is redrawn and the charts keep their
                // previous series.
                if (driveCounterInfo != null && driveCounterInfo.ListDiskReadsSec != null)
                {
                    /* display data stream obtained from trace file processing */
                    ChartPhysicalRW.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListDiskReadsSec);
                    ChartPhysicalRW.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListDiskWritesSec);
                    ChartPhysicalBytesRW.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListDiskBytesReadSec);
                    ChartPhysicalBytesRW.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListDiskBytesWriteSec);
                    ChartPhysicalAvgBytesPerIO.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListAvgDiskBytesRead);
                    ChartPhysicalAvgBytesPerIO.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListAvgDiskBytesWrite);
                    ChartPhysicalAvgIOMs.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListAvgDiskSecRead);
                    ChartPhysicalAvgIOMs.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListAvgDiskSecWrite);
                    ChartPhysicalPcDiskTime.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListPcDiskReadTime);
                    ChartPhysicalPcDiskTime.Series[1].DataSeries = Helper.ListToSeries(driveCounterInfo.ListPcDiskWriteTime);
                    ChartPhysicalDiskQueueLength.Series[0].DataSeries = Helper.ListToSeries(driveCounterInfo.ListCurrentDiskQueueLength);

                    // Same scaling as the connected branch, but over the DriveCounterInfo lists.
                    double largest;
                    List<double> largests = new();
                    largests.Clear();
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListDiskReadsSec) * c_MAX_ADJUSTMENT_FACTOR);
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListDiskWritesSec) * c_MAX_ADJUSTMENT_FACTOR);
                    largest = largests.Max();
                    UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalRW);
                    largests.Clear();
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListAvgDiskSecRead) * c_MAX_ADJUSTMENT_FACTOR);
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListAvgDiskSecWrite) * c_MAX_ADJUSTMENT_FACTOR);
                    largest = largests.Max();
                    UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalAvgIOMs);
                    largests.Clear();
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListDiskBytesReadSec) * c_MAX_ADJUSTMENT_FACTOR);
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListDiskBytesWriteSec) * c_MAX_ADJUSTMENT_FACTOR);
                    largest = largests.Max();
                    UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalBytesRW);
                    largests.Clear();
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListAvgDiskBytesRead) * c_MAX_ADJUSTMENT_FACTOR);
                    largests.Add(Helper.GetLargest(driveCounterInfo.ListAvgDiskBytesWrite) * c_MAX_ADJUSTMENT_FACTOR);
                    largest = largests.Max();
                    UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalAvgBytesPerIO);
                    largest = Helper.GetLargest(driveCounterInfo.ListCurrentDiskQueueLength) * c_MAX_ADJUSTMENT_FACTOR;
                    UIHelper.SetChartYaxisRange(0, largest, ChartPhysicalDiskQueueLength);
                }
            } //DriveCounterInfo != null
        }
        // BeginInvoke queues the redraw and returns immediately, so a caller on another thread
        // does not block. Repeated calls each queue a full redraw.
        Dispatcher.BeginInvoke(new Action(lambda));
    }
    #endregion Event Handlers

    // -------------------------------------------------------------------------

    public void HandleSqlServerRefresh(object sender, System.EventArgs e)
    {
        // Refreshes that arrive while the control is hidden are skipped. The charts catch up on
        // the next visible refresh or DataContext change.
        if (this.IsVisible)
        {
            UpdateUI();
        }
    }

    /// <summary>
    /// A new DataContext triggers a redraw even while the control is hidden.
    /// </summary>
    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) { UpdateUI(); }
    // -------------------------------------------------------------------------
}
