/*
 * Event handlers for a server history view, covering wait descriptions, per-drive performance
 * charts, per-file IO snapshots, alerts, deadlock export, report export and MySQL session and
 * deadlock grids. The chart context-menu handlers only record which point in time sits under the
 * menu, storing it in the shared _chartPositionDateTime field for later menu actions. Selecting a
 * drive in dataGridDrives turns that drive's logged samples into time series, binds them to charts
 * and scales each Y axis from the data. The reads series is kept in _listDiskReadsSec, and
 * clicking a drive IO chart reads it to label a per-file IO snapshot that the view model fetches
 * for the clicked time. The drive graphs therefore have to be built before a snapshot is asked
 * for, and most handlers work through _vm, which is set only when the DataContext becomes a
 * ServerHistoryVM.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using File = System.IO.File;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using Infragistics;
using Infragistics.Controls.Charts;
using Infragistics.Documents.Excel;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Selection;
using Microsoft.Win32;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors.Events;
using Infragistics.Windows.Helpers;
using LogicNP.CryptoLicensing;
using Infragistics.Controls.Menus;
using priteZaCommon;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using Axis = Infragistics.Controls.Charts.Axis;

namespace quateRo.View.Sql
{
    public partial class ServerHistory : UserControl
    {
        #region "PLE graph"

        /// <summary>
        /// Opening gives no mouse event, so a right-button event is built and passed to
        /// GetChartPointInTime to find the time on the PLE chart; the result is kept in
        /// _chartPositionDateTime for the menu's commands.
        /// </summary>
        private void PleContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("HistPleCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartPle, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }
        #endregion

        #region "free list stall graph"

        /// <summary>
        /// Same pattern as the PLE menu: the feature use is counted and the time under the menu on
        /// the free list stalls chart is stored in _chartPositionDateTime.
        /// </summary>
        private void FreeListStallsContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("HistFreeLstStllsCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartFreeListStallsSec,new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        #endregion

        #region "hard faults graph"
        /// <summary>
        /// Records the hard faults chart time under the context menu in the shared
        /// _chartPositionDateTime field.
        /// </summary>
        private void HardFaultsContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("HistHrdFltsCntxtMnu");
            _chartPositionDateTime = GetChartPointInTime(ChartHardFaults, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }
        #endregion

        #region "waits"

        /// <summary>
        /// Fills the description panel for the wait type chosen in dataGridWaitTime, using global
        /// figures returned by App.WaitInfoHelper.
        /// </summary>
        private void UpdateWaitsDescriptionData()
        {
            try
            {
                // Grid rows are KeyValuePair items of wait name and time; if ActiveItem is null,
                // unboxing it throws and the catch below logs the error, so nothing on the panel
                // changes.
                var myPair = (KeyValuePair<string, double>) dataGridWaitTime.ActiveItem;
                App.AddFeatureUse("WaitsTotlDescBox");
                MetricsWaitType.Text = myPair.Key;

                // When the lookup returns null, only MetricsWaitType has been updated, and the
                // description and metric text blocks keep the values from the previously chosen
                // wait type.
                var d = App.WaitInfoHelper.LookupWaitStat(myPair.Key);
                if (d == null)
                {
                    _logger.Info("WaitInfo.LookupWaitStat could not find: " + myPair.Key);
                    return;
                }

                WaitDesctiptionText.Text = d.Description;
                MetricsOccurances.Text = "Occurs on " + d.PcOfServers + "% of SQL Servers";
                MetricsAvgWaitTime.Text = "Global Avg wait time Ms: " + d.AvgWaitTime;
                MetricsAvgPcOfWaitTime.Text = "Global Avg % of server wait time: " + d.AvgPcOfMonitoredWaitTypes;
                MetricsAvgSignalWaitTime.Text = "Avg signal wait time Ms: global " + d.AvgSignalWaitTime;
                MetricsAvgResourceWaitTime.Text = "Avg resource wait time Ms: global " + d.AvgResourceWaitTime;
            }
            catch (Exception exception)
            {
                _logger.Error(exception);
            }
        }

        #endregion


        #region "Execution Plan"

        private void ExePlanTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedTabIndex = ExePlanTabControl.SelectedIndex;
        }
        #endregion

        private void TabText_GotFocus(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("TabText_GotFocus");
        }

        private void StatementText_Loaded(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("StatementText_Loaded");
        }

        #region "Drive Performance graphs"
        /// <summary>
        /// Mouse and key handlers both rebuild the drive graphs, so moving through the grid with
        /// the keyboard updates the charts as clicking does.
        /// </summary>
        private void dataGridDrives_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateDrivePerfGraphs();
        }
        private void dataGridDrives_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateDrivePerfGraphs();
        }
        /// <summary>
        /// Rebuilds every drive chart from _vm.SqlHistoryData.LoggedDrives for the active row: one
        /// series per counter, each point keyed by sample time, with each Y axis maximum set from
        /// the series peak plus headroom. Any exception is logged and leaves charts not yet rebound
        /// showing their previous data.
        /// </summary>
        private void UpdateDrivePerfGraphs()
        {
            try
            {
                App.AddFeatureUse("UpdateDrivePerfGraphs");
                // The file IO grid is cleared first because its rows belong to the previously
                // chosen drive and time; a snapshot is fetched again only when a drive IO chart is
                // clicked.
                dataGridDriveFiles.ItemsSource = null;
                var driveSummary = (DriveSummary)dataGridDrives.ActiveItem;
                // With no active row nothing is rebuilt, but the file grid stays cleared.
                if (driveSummary != null)
                {
                    DriveIoPerformanceHeader.Text = "Drive " + driveSummary.DriveName + " performance - Click drive in grid above to see it's performance";
                    dataGridDrives.Rows[dataGridDrives.ActiveCell.Row.Index].IsSelected = true;
                    var listDrives = _vm.SqlHistoryData.LoggedDrives[driveSummary.DriveName];

                    // Unlike the other series this one is a field, because GetDrivesFileIoSnapthot
                    // later walks its timestamps to label the file IO snapshot; a new list
                    // replaces the old one on each rebuild.
                    _listDiskReadsSec = new List<KeyValuePair<DateTime, float>>();
                    var listDiskWritesSec = new List<KeyValuePair<DateTime, float>>();
                    var listDiskSqlReadsSec = new List<KeyValuePair<DateTime, float>>();
                    var listDiskSqlWritesSec = new List<KeyValuePair<DateTime, float>>();
                    var listDiskBytesReadsSec = new List<KeyValuePair<DateTime, float>>();
                    var listDiskBytesWritesSec = new List<KeyValuePair<DateTime, float>>();
                    var listDiskQueueLength = new List<KeyValuePair<DateTime, float>>();
                    var listPcDiskTime = new List<KeyValuePair<DateTime, float>>();
                    var listPcFreeSpace = new List<KeyValuePair<DateTime, float>>();
                    var listFreeMb = new List<KeyValuePair<DateTime, float>>();
                    var listAvgDiskSecReads = new List<KeyValuePair<DateTime, double>>();
                    var listAvgDiskSecWrites = new List<KeyValuePair<DateTime, double>>();
                    var listAvgBytesPerIoReads = new List<KeyValuePair<DateTime, double>>();
                    var listAvgBytesPerIoWrites = new List<KeyValuePair<DateTime, double>>();
                    var listPcIdle = new List<KeyValuePair<DateTime, double>>();
                    // Each entry pairs a sample time with that drive's counter values at that
                    // time.
                    foreach (var dic in listDrives)
                    {
                        // A failing sample is logged and the loop moves on; series already filled
                        // for that sample keep its point, so the lists can then differ in length.
                        try
                        {
                            // Entries keyed with DateTime.MinValue are left out of every series.
                            if (dic.Key == DateTime.MinValue) continue;

                            // Plots the larger of the total and instance rates, so the line never
                            // drops below what the instance itself read or wrote.
                            if (dic.Value.DiskSqlInstanceReadsSec < dic.Value.DiskReadsSec)
                                _listDiskReadsSec.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.DiskReadsSec));
                            else
                                _listDiskReadsSec.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.DiskSqlInstanceReadsSec));

                            // Same rule as reads: with DiskWritesSec 30 and
                            // DiskSqlInstanceWritesSec 45 the point is 45, and with 60 and 45 it
                            // is 60.
                            if (dic.Value.DiskSqlInstanceWritesSec < dic.Value.DiskWritesSec)
                                listDiskWritesSec.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.DiskWritesSec));
                            else
                                listDiskWritesSec.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.DiskSqlInstanceWritesSec));

                            listDiskSqlReadsSec.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.DiskSqlInstanceReadsSec));
                            listDiskSqlWritesSec.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.DiskSqlInstanceWritesSec));
                            listDiskBytesReadsSec.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.DiskBytesReadSec));
                            listDiskBytesWritesSec.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.DiskBytesWriteSec));
                            listDiskQueueLength.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.CurrentDiskQueueLength));
                            listPcDiskTime.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.PcDiskTime));
                            listPcFreeSpace.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.PcFreeSpace));
                            listFreeMb.Add(new KeyValuePair<DateTime, float>(dic.Key, dic.Value.FreeMegabytes));
                            listAvgDiskSecReads.Add(new KeyValuePair<DateTime, double>(dic.Key, dic.Value.AvgDiskSecRead));
                            listAvgDiskSecWrites.Add(new KeyValuePair<DateTime, double>(dic.Key, dic.Value.AvgDiskSecWrite));
                            listPcIdle.Add(new KeyValuePair<DateTime, double>(dic.Key, dic.Value.PcIdleTime));

                            // Average bytes per read is bytes/sec over reads/sec, e.g. 8,192,000 /
                            // 1,000 = 8,192 bytes. A zero rate gives 0 instead of the float
                            // Infinity or NaN a division would produce, which would upset the
                            // Max-based axis scaling below.
                            double avgBytesPerIoRead = 0;
                            if (dic.Value.DiskReadsSec > 0) avgBytesPerIoRead = dic.Value.DiskBytesReadSec / dic.Value.DiskReadsSec;
                            listAvgBytesPerIoReads.Add(new KeyValuePair<DateTime, double>(dic.Key, avgBytesPerIoRead));

                            double avgBytesPerIoWrite = 0;
                            if (dic.Value.DiskWritesSec > 0) avgBytesPerIoWrite = dic.Value.DiskBytesWriteSec / dic.Value.DiskWritesSec;
                            listAvgBytesPerIoWrites.Add(new KeyValuePair<DateTime, double>(dic.Key, avgBytesPerIoWrite));
                            
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                    }

                    // Two scratch lists because the IO/sec series hold floats while the latency
                    // and bytes series hold doubles.
                    var tempList = new List<double>();
                    var templist2 = new List<float>();

                    //Read/Write IO/sec
                    XmXAxisDriveIoSec.ItemsSource = _listDiskReadsSec;
                    templist2.Clear();
                    // Enumerable.Max throws InvalidOperationException on an empty list, so a drive
                    // with no usable samples ends in the outer catch and every chart below keeps
                    // its previous binding.
                    templist2.Add(_listDiskReadsSec.Max(x => x.Value));
                    templist2.Add(listDiskWritesSec.Max(x => x.Value));
                    // Adds 10% headroom above the higher of reads and writes, e.g. 500 IO/sec
                    // gives an axis top of 550. An all-zero series would give a maximum of 0, so
                    // 1.1 is used to keep a non-empty axis range.
                    double maxVal = templist2.Max() * 1.1;
                    if (maxVal == 0) maxVal = 1.1;
                    XmYAxisDriveIoSec.MaximumValue = maxVal;
                    SeriesDriveIoSecReads.ItemsSource = _listDiskReadsSec;
                    SeriesDriveIoSecWrites.ItemsSource = listDiskWritesSec;
                    SeriesDriveSqlIoSecReads.ItemsSource = listDiskSqlReadsSec;
                    SeriesDriveSqlIoSecWrites.ItemsSource = listDiskSqlWritesSec;

                    //Avg Read/Write IO Latency
                    XmXAxisDriveAvgIoLatency.ItemsSource = listAvgDiskSecReads;
                    tempList.Clear();
                    tempList.Add(listAvgDiskSecReads.Max(x => x.Value));
                    tempList.Add(listAvgDiskSecWrites.Max(x => x.Value));
                    maxVal = tempList.Max() * 1.1;
                    if (maxVal == 0) maxVal = 1.1;
                    // Headroom is applied a second time here, so a peak latency of 0.020 becomes
                    // 0.022 and then an axis top of 0.0242.
                    XmYAxisDriveAvgIoLatency.MaximumValue = maxVal * 1.1;
                    SeriesDriveAvgIoLatencyReads.ItemsSource = listAvgDiskSecReads;
                    SeriesDriveAvgIoLatencyWrites.ItemsSource = listAvgDiskSecWrites;

                    //% free
                    XmXAxisDrivePcIdle.ItemsSource = listPcIdle;
                    // Idle and free-space values are percentages, so a fixed top of 110 keeps
                    // lines at 100 below the chart edge.
                    XmYAxisDrivePcIdle.MaximumValue = 110;
                    SeriesDrivePcIdle.ItemsSource = listPcIdle;
                    XmXAxisDrivePcDiskFree.ItemsSource = listPcFreeSpace;
                    XmYAxisDrivePcDiskFree.MaximumValue = 110;
                    SeriesDrivePcDiskFree.ItemsSource = listPcFreeSpace;

                    //bytes/sec
                    XmXAxisDriveBytesSec.ItemsSource = listDiskBytesReadsSec;
                    tempList.Clear();
                    tempList.Add(listDiskBytesReadsSec.Max(x => x.Value));
                    tempList.Add(listDiskBytesWritesSec.Max(x => x.Value));
                    maxVal = tempList.Max() * 1.1;
                    if (maxVal == 0) maxVal = 1.1;
                    // Headroom is also applied twice for bytes/sec: a peak of 1,000,000 gives an
                    // axis top of 1,210,000.
                    XmYAxisDriveBytesSec.MaximumValue = maxVal * 1.1;
                    SeriesDriveBytesSecReads.ItemsSource = listDiskBytesReadsSec;
                    SeriesDriveBytesSecWrites.ItemsSource = listDiskBytesWritesSec;

                    // Avg bytes/sec per IO
                    XmXAxisDriveAvgBytesPerIo.ItemsSource = listAvgBytesPerIoReads;
                    tempList.Clear();
                    tempList.Add(listAvgBytesPerIoReads.Max(x => x.Value));
                    tempList.Add(listAvgBytesPerIoWrites.Max(x => x.Value));
                    maxVal = tempList.Max() * 1.1;
                    if (maxVal == 0) maxVal = 1.1;
                    // Same double headroom for average bytes per IO, e.g. a peak of 8,192 gives
                    // about 9,912.
                    XmYAxisDriveAvgBytesPerIo.MaximumValue = maxVal * 1.1;
                    SeriesDriveAvgBytesPerIoReads.ItemsSource = listAvgBytesPerIoReads;
                    SeriesDriveAvgBytesPerIoWrites.ItemsSource = listAvgBytesPerIoWrites;

                    //disk queue len
                    XmXAxisDriveDiskQueueLength.ItemsSource = listDiskQueueLength;
                    // Queue length has a single series, so its own peak sets the top; the 1.1
                    // fallback is applied after assigning, when the peak is zero.
                    XmYAxisDriveDiskQueueLength.MaximumValue = listDiskQueueLength.Max(x => x.Value)*1.1;
                    if (XmYAxisDriveDiskQueueLength.MaximumValue == 0) XmYAxisDriveDiskQueueLength.MaximumValue = 1.1;
                    SeriesDriveDiskQueueLength.ItemsSource = listDiskQueueLength;

                    // mb free
                    XmXAxisDriveMBFree.ItemsSource = listFreeMb;
                    // Free megabytes scales the same way as queue length, from its single series
                    // with 10% headroom and a 1.1 fallback for zero.
                    XmYAxisDriveMBFree.MaximumValue = listFreeMb.Max(x => x.Value)*1.1;
                    if (XmYAxisDriveMBFree.MaximumValue == 0) XmYAxisDriveMBFree.MaximumValue = 1.1;
                    SeriesDriveMBFree.ItemsSource = listFreeMb;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Clicking a drive chart turns the click position into a time; a DateTime.MinValue result
        /// is taken as no usable time and no snapshot is fetched.
        /// </summary>
        private void ChartDriveIo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                App.AddFeatureUse("HistDiskFileIoSnapshot");
                var pointTime = GetChartPointInTime((XamDataChart)sender, e);
                if (pointTime == DateTime.MinValue) return;
                GetDrivesFileIoSnapthot(pointTime);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Labels and loads the per-file IO of the active drive at the clicked time. It relies on
        /// _listDiskReadsSec having been built for that same drive by UpdateDrivePerfGraphs.
        /// </summary>
        private void GetDrivesFileIoSnapthot(DateTime pointTime)
        {
            try
            {
                if (_listDiskReadsSec.Count == 0) return;
                // The label uses the last sample earlier than the click, in list order. With
                // samples at 10:00, 10:05 and 10:10 and a click at 10:07 it shows 10:05; a click
                // before the first sample keeps the first one.
                var timeStamp = _listDiskReadsSec[0].Key;
                foreach (var kp in _listDiskReadsSec)
                {
                    if (kp.Key < pointTime)
                        timeStamp = kp.Key;
                }

                var driveSummary = (DriveSummary) dataGridDrives.ActiveItem;
                FileIoPointInTimeTitle.Text = "Drive " + driveSummary.DriveName + " File IO @ " + timeStamp.ToShortTimeString() + " - Click a graph above to see file IO @ chosen time";

                var vm = (ServerHistoryVM) DataContext;
                // The snapshot comes from the service when connected and from local data
                // otherwise. Both are given the raw clicked time rather than the label timestamp,
                // and the grid is then bound to _vm.ListFileIo right after the call.
                if (App.IsConnectedToPriteZaService)
                {
                    _vm.GetDrivesFileIoSnapthotFromService(LoadedDataParams.InstanceName, pointTime, driveSummary.DriveName);
                }
                else
                {
                    _vm.GetDrivesFileIoSnapthotFromLocal(LoadedDataParams.InstanceName, pointTime, driveSummary.DriveName);
                }
                dataGridDriveFiles.ItemsSource = _vm.ListFileIo;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Each drive chart context menu below counts its own feature use and stores the time under
        /// the menu in _chartPositionDateTime, using a built right-button event because Opening
        /// supplies no mouse position.
        /// </summary>
        private void DriveIoContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("HistDriveIoCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartDriveIoSec, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        private void DriveAvgIoLatencyContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("AvgIoLatencyCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartDriveAvgIoLatency, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        private void DrivePcDiskTimeContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("DrivePcDiskTimeCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartDrivePcIdle, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        private void DrivePcDiskFreeContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("DrivePcDiskFreeCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartDrivePcDiskFree, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        private void DriveBytesSecContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("DriveBytesSecCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartDriveBytesSec, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        private void DriveAvgBytesPerIoContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("DriveAvgBytesPerIoCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartDriveAvgBytesPerIo, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        private void DriveDiskQueueLengthContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("DriveDiskQueueLengthCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartDriveDiskQueueLength, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        private void DriveMBFreeContextMenu_Opening(object sender, OpeningEventArgs e)
        {
            App.AddFeatureUse("DriveMBFreeCntxtMnu");
            _chartPositionDateTime =
                GetChartPointInTime(ChartDriveMBFree, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right));
        }

        /// <summary>
        /// Script error suppression is applied again on every navigation of the XML browser
        /// control.
        /// </summary>
        private void WebControlXml_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            Helper.HideScriptErrors(WebControlXml, true);
        }
        #endregion

        /// <summary>
        /// Key and mouse handlers both rebind the property panel, so the panel follows keyboard
        /// selection too.
        /// </summary>
        private void AlertsGrid_KeyUp(object sender, KeyEventArgs e)
        {
            BindAlertPropertyPanel();
        }

        private void AlertsGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BindAlertPropertyPanel();
        }

        private void HistoricAlertsGrid_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void btnAlertConfigure_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// With no active alert the panel keeps showing the alert bound before.
        /// </summary>
        private void BindAlertPropertyPanel()
        {
            var alert = (Alert)AlertsGrid.ActiveItem;
            if (alert != null)
                AlertPropertyGrid.DataContext = alert;
        }

        /// <summary>
        /// Restores the normal arrow when the pointer leaves the grid, since Grid_MouseMove may
        /// have changed the cursor.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            //Need to get the Cursor back to a regular hand instead of the hand with the plus sign
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        /// <summary>
        /// Checking or unchecking the community average option rebinds all data through BindData so
        /// the charts reflect the new setting.
        /// </summary>
        private void ShowCommunityAvgCheck_Checked(object sender, RoutedEventArgs e)
        {
            BindData();
        }

        private void ShowCommunityAvgCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            BindData();
        }

        /// <summary>
        /// Leaves this view by switching the main window to the live servers display.
        /// </summary>
        private async void CloseSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            await App.Mw.ShowLiveServers();
        }

        /// <summary>
        /// Writes every deadlock graph into one XML file under a single deadlocks root, one graph
        /// per line, then opens the saved file with its associated application.
        /// </summary>
        private void BtnDeadlockGraphExport_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext == null) return;
            try
            {
                var sb = new StringBuilder();
                // The lock serializes the enumeration with any other code that locks the same view
                // model instance.
                lock (_vm)
                {
                    sb.AppendLine("<deadlocks>");
                    foreach (var item in _vm.SqlHistoryData.DeadlocksGraphList)
                    {
                        sb.Append(item.Graph);
                        sb.Append('\n');
                    }
                    sb.AppendLine("</deadlocks>");
                }

                // The name joins the server name mapped by MapServerNameToFileName and the current
                // time in yyyyMMdd_HHmmss form, so repeated exports get distinct names.
                var fileName = "DeadlockGraphs_" + priteZaCommon.Helper.MapServerNameToFileName(_vm.ServerName) + "_" +
                               DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "XML file (*.xml)|*.xml",
                    InitialDirectory = Properties.Settings.Default.ExcelOutputFolder,
                    DefaultExt = "xml",
                    Title = "Save Deadlocks As",
                    FileName = fileName
                };

                // ShowDialog returns a nullable bool; cancel or null skips writing and opening the
                // file.
                if (saveFileDialog.ShowDialog() == true)
                {
                    File.WriteAllText(saveFileDialog.FileName, sb.ToString());
                    Process.Start(saveFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Opens the reports view prefilled for this server and runs a report on the history
        /// already loaded here.
        /// </summary>
        private async void ExportReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext == null) return;
                App.AddFeatureUse("HistryExprtRpt");
                // The reports view is shown and awaited first so Reports1 is ready before its
                // combos and data are set.
                await App.Mw.ShowReports();
                App.Mw.Reports1.SetInstanceCombo(_vm.ServerName);
                App.Mw.Reports1.ReportTypeCombo.SelectedIndex = 4;
                // All three history sets are assigned before RunReport is awaited.
                App.Mw.Reports1.SqlServerHistoryData = _vm.SqlHistoryData;
                App.Mw.Reports1.MySqlHistoryData = _vm.MySqlHistoryData;
                App.Mw.Reports1.PgHistoryData = _vm.PgHistoryData;
                await App.Mw.Reports1.RunReport();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        #region MySql

        private void MySqlStatementText_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void dataGridMySqlSessions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateActiveMySqlText();
        }

        private void dataGridMySqlSessions_KeyDown(object sender, KeyEventArgs e)
        {
            UpdateActiveMySqlText();
        }

        private void DataGridMySqlSessions_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// _vm changes only when the new DataContext is a ServerHistoryVM; any other value leaves
        /// the previous view model in place.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is ServerHistoryVM)
            {
                _vm = (ServerHistoryVM) DataContext;
            }
        }

        private void dataGridBlockingSessions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateMySqlBlockingSqlText();
        }

        private void dataGridBlockingSessions_KeyDown(object sender, KeyEventArgs e)
        {
            UpdateMySqlBlockingSqlText();
        }

        private void dataGridMySqlDeadlocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BindMySqlDeadlock();
        }

        private void dataGridMySqlDeadlocks_KeyUp(object sender, KeyEventArgs e)
        {
            BindMySqlDeadlock();
        }

        /// <summary>
        /// Shows the deadlock text of the active MySQL deadlock row; the feature use is counted
        /// even when no row is active, and then the text keeps its previous content.
        /// </summary>
        private void BindMySqlDeadlock()
        {
            App.AddFeatureUse("MySql History BindDeadlock");
            try
            {
                var dead = (MySqlDeadlock)dataGridMySqlDeadlocks.ActiveItem;
                if (dead != null)
                {
                    MySqlDeadlockText.Text = dead.DeadlockInfo;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Only a mouse click on the MySQL blocking sessions grid refreshes its text here.
        /// </summary>
        private void dataGridMySqlBlockingSessions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateBlockingMySqlText();
        }

        #endregion
    }
}
