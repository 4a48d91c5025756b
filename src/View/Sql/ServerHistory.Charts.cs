/*
 * Adapts the server-history dashboard to its size and connects its charts to its grids. Resizing,
 * wheel zooming and panning all end in UpdateChartTicks, which reads each chart's visible time
 * window and re-labels its date axis to fit. Clicking a chart turns the mouse position into a
 * DateTime with GetChartPointInTime, and the GoToTime and Highlight helpers then select the first
 * matching row in the related grid. Selecting a wait row fills the per-type wait-time grid and its
 * description, and selecting a file fills the file-size chart. The handlers share the view model
 * in _vm, the settings flags, and the time-range combo, which sends navigation back to the main
 * window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml;
using Infragistics.Windows.OutlookBar;
using MahApps.Metro.Controls;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using Wait = priteZaCommon.Model.Sql.Wait;
using NLog;
using NLog.Targets;
using Visiblox.Charts;
using quateRo.Model;
using quateRo.ViewModel;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Visiblox.Charts.Primitives;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Border = System.Windows.Controls.Border;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using DataRowView = System.Data.DataRowView;
using DatePicker = System.Windows.Controls.DatePicker;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Label = System.Windows.Controls.Label;
using Paragraph = System.Windows.Documents.Paragraph;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for ServerHistory.xaml
    /// </summary>
    public partial class ServerHistory : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Lays the dashboard out in one of two widths and one of two label modes. Above 950 px
        /// wide it uses four equal star columns; at 950 or less it uses three and collapses the
        /// right graph column to 0 px. Full label text and big margins need both width above 1100
        /// and height above 850; otherwise the labels are abbreviated, so a 1200x800 window still
        /// gets the short labels. Any exception is logged rather than thrown, which also ends the
        /// axis-label loop early.
        /// </summary>
        private void SqlServerHistory_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("sql server history dash size change - width: " + this.ActualWidth + ", height: " +this.ActualHeight);
            try
            {
                // The visible time span may have changed with the chart size, so the axis tick
                // labels are recomputed first.
                UpdateChartTicks();
                var smallMargins = new Thickness(0, 2, 2, 2);
                var bigMargins = new Thickness(10, 10, 2, 8);
                var narrowWidth = 950;
                var shortHeight = 850;
                var normalWidth = 1100;

                if (ActualWidth > narrowWidth)
                {
                    FirstColumn.Width = new GridLength(25, GridUnitType.Star);
                    SecondColumn.Width = new GridLength(25, GridUnitType.Star);
                    ThirdColumn.Width = new GridLength(25, GridUnitType.Star);
                    RightGraphsGridColumn.Width = new GridLength(25, GridUnitType.Star);
                }
                else
                {
                    FirstColumn.Width = new GridLength(33, GridUnitType.Star);
                    SecondColumn.Width = new GridLength(33, GridUnitType.Star);
                    ThirdColumn.Width = new GridLength(33, GridUnitType.Star);
                    RightGraphsGridColumn.Width = new GridLength(0, GridUnitType.Pixel);
                }
                
                Thickness updatdThickness;
                if (ActualWidth > normalWidth && ActualHeight > shortHeight)
                {
                    updatdThickness = bigMargins;
                    ReadAheadPages.Text = "ReadAheadPages";
                    DatabaseLabel.Text = "Database";
                    BackupLabel.Text = "Backup/Restore";
                    LookupsLabel.Text = "Lookups";
                    System.Diagnostics.Debug.WriteLine("Resize BIG mode");
                }
                else
                {
                    updatdThickness = smallMargins;
                    ReadAheadPages.Text = "RAPages";
                    DatabaseLabel.Text = "DB";
                    BackupLabel.Text = "Bkup/Rstr";
                    LookupsLabel.Text = "Lkups";
                    System.Diagnostics.Debug.WriteLine("Resize SMALL mode");
                }

                // On every chart except the named ones, the date-axis labels are hidden at heights
                // of 850 or less, which leaves more room for the plot.
                foreach (var chart in UIHelper.FindVisualChildren<Infragistics.Controls.Charts.XamDataChart>(this))
                {
                    if (chart.Name != "ChartDeadlocksServerDash" && chart.Name != "ChartCpuIg" && chart.Name != "ChartRingBuffer" && chart.Name != "ChartErrors" && chart.Name != "ChartTransactionsSec"
                        && chart.Name != "ChartOsAvailableMb" && chart.Name != "ChartPhysicalMemInUse")
                    {
                        // This is a direct cast, so a chart whose first axis is not a
                        // CategoryDateTimeXAxis throws here, and the remaining charts are left
                        // unchanged.
                        var xA = (Infragistics.Controls.Charts.CategoryDateTimeXAxis)chart.Axes[0];
                        if ((ActualHeight > shortHeight))
                        {
                            xA.LabelSettings.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            xA.LabelSettings.Visibility = Visibility.Hidden;
                        }
                    }
                }
                
                
                
            }
            catch (Exception ex)
            {
            _logger.Error(ex);
            }

           
        }
        
        // *** grid persistence code ***
        //
        public void LoadUi()
        {
            // If the layout is already loaded or grid persistence is turned off, this does
            // nothing. Otherwise it only sets _persistedLayoutLoaded, so every later call returns
            // at once.
            try
            {
                if (_persistedLayoutLoaded || !Properties.Settings.Default.PersistGridUi) return;

                _persistedLayoutLoaded = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        internal void PersistUi()
        {
            try
            {
                // Each grid's layout is saved under its own fixed key. A failure on one grid is
                // logged and skips the grids after it.
                App.SaveDataGridSettings(dataGridActiveSqlMinutes, "history-activesql");
                App.SaveDataGridSettings(dataGridSqlRequests, "history-requests");
                App.SaveDataGridSettings(dataGridBlockingSql, "history-blocking");
                App.SaveDataGridSettings(dataGridWaits, "history-waits");
                App.SaveDataGridSettings(dataGridWaitTime, "history-waittime");
                App.SaveDataGridSettings(dataGridFileSizes, "history-filesizes");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        //
        // *** deadlocks code ***
        private void dataGridDeadlocks_KeyUp(object sender, KeyEventArgs e)
        {
            // Keyboard moves and mouse clicks on the deadlock grid both refresh the views, so the
            // text and XML match whichever row is active.
            BindSelectedDeadlock();
        }
        private void dataGridDeadlocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BindSelectedDeadlock();
        }
        private void BindSelectedDeadlock()
        {
            // The raw graph text is shown first, so it still appears if the XML view below fails
            // to build.
            UpdateDeadlockTextBox(DeadlockText, dataGridDeadlocks);
            LoadDeadlockXml();
        }
        private void LinkZoomBehaviour(Visiblox.Charts.Chart chart1, Visiblox.Charts.Chart chart2)
        {
            // Dragging and the mouse wheel zoom the first chart. The second chart's X and Y axis
            // Zoom values are bound one-way to the first chart's, so it follows the first chart
            // but does not drive it.
            var zB = new ZoomBehaviour() { ZoomMode = ZoomMode.MouseDragAndWheel };
            chart1.Behaviour = zB;
            var zBi = new Binding("Zoom") { Source = chart1.XAxis };
            // These casts assume the second chart uses a date X axis and a linear Y axis, and they
            // throw otherwise.
            var dD = (DateTimeAxis)chart2.XAxis;
            dD.SetBinding(AxisBase<DateTime>.ZoomProperty, zBi);

            var zBi2 = new Binding("Zoom") { Source = chart1.YAxis };
            ((LinearAxis)chart2.YAxis).SetBinding(AxisBase<double>.ZoomProperty, zBi2);
        }

        /// <summary>
        /// Shows the active deadlock's graph as HTML in the embedded browser. The graph is
        /// re-serialised through XDocument, which produces indented output, then wrapped in HTML
        /// and written to a file, and the browser source points at that file. Malformed XML goes
        /// only to debug output and leaves the previous page in place.
        /// </summary>
        private void LoadDeadlockXml()
        {
            
            if (dataGridDeadlocks.ActiveItem == null)
            {
                return;
            }
            var obj = (Deadlock)dataGridDeadlocks.ActiveItem;
            XmlDocument xmlDoc = new XmlDocument();

            if (obj == null) return;
            try
            {
                xmlDoc.LoadXml(obj.Graph);
                var xdoc = System.Xml.Linq.XDocument.Parse(obj.Graph);
                WebControlXml.Source = new Uri(Helper.WriteHtmlFile("deadlock-xml", ExePlanHelper.BuildDeadlockXmlHtml(xdoc.ToString())));
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Records the feature use on every call, even when no deadlock row is active. In that case
        /// the text box keeps its old contents.
        /// </summary>
        private void UpdateDeadlockTextBox(TextBox sqlTb, XamGrid dg)
        {
            App.AddFeatureUse("HistDeadlStmtShow");
            var selSql = (Deadlock)dg.ActiveItem;
            if (selSql != null)
            {
                sqlTb.Text = selSql.Graph;
            }
        }


        // *** file sizes/growth ***
        private void dataGridFileSizes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SetFileSizeChartData();
        }

        private void ChartFileSize_ActualWindowRectChanged(object sender, Infragistics.RectChangedEventArgs e)
        {
        }


        /// <summary>
        /// Binds the active file's size history to the two file-size series and the X axis, then
        /// fits the axes to the data. If no row is active it returns without changes, and errors
        /// are logged.
        /// </summary>
        private void SetFileSizeChartData()
        {
            if (dataGridFileSizes.ActiveItem == null) return;
            try
            {

                var vm = (ServerHistoryVM)DataContext;

                
                var fileGrowth = (LoggedFile)dataGridFileSizes.ActiveItem;
                ChartFileSize.Title = "File Size Mb (" + fileGrowth.Name + ")";

                if (fileGrowth == null) return;

                // Both series are cleared before the new list is bound, so neither keeps the
                // previous file's data while the list is rebuilt.
                SeriesFileSize.ItemsSource = null;
                SeriesFileUsedSize.ItemsSource = null;

                // fix for when there is only one file and it has the same ui on both ends of the chart
                if (fileGrowth.ListFileSize.Count == 1)
                {
                    try
                    {
                        // A single sample would plot as one point. It is padded to three entries:
                        // the first and last connection timestamps, each carrying the same value.
                        // For example, one sample at 10:00 in a 09:00-11:00 history becomes 09:00,
                        // 10:00 and 11:00, all with the same size, so a flat line spans the chart.
                        // If the connection list is empty, FirstOrDefault gives a default pair
                        // whose key is DateTime.MinValue.
                        var zeroDateHackFirst = new KeyValuePair<DateTime, LoggedFileData>(_vm.SqlHistoryData.ListAllConnections.FirstOrDefault().Key, fileGrowth.ListFileSize[0].Value);
                        var zeroDateHackLast = new KeyValuePair<DateTime, LoggedFileData>(_vm.SqlHistoryData.ListAllConnections.LastOrDefault().Key, fileGrowth.ListFileSize[0].Value);
                        var tmpList = new List<KeyValuePair<DateTime, LoggedFileData>>
                        {
                            zeroDateHackFirst,
                            fileGrowth.ListFileSize[0],
                            zeroDateHackLast
                        };
                        // This replaces the list on the file object itself, so a later call sees
                        // three entries and does not pad it again.
                        fileGrowth.ListFileSize = tmpList;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
                SeriesFileSize.ItemsSource = fileGrowth.ListFileSize;
                SeriesFileUsedSize.ItemsSource = fileGrowth.ListFileSize;
                XmXAxisFileSize.ItemsSource = fileGrowth.ListFileSize;

                if (fileGrowth.ListFileSize.Count > 0)
                {
                    string s = "filesizes: ";
                    // Every sample is written to the info log as time:value pairs before the chart
                    // is scaled.
                    foreach (var fs in fileGrowth.ListFileSize)
                    {
                        s = s + fs.Key.ToShortTimeString() + ":" + fs.Value + ", ";
                    }
                    _logger.Info(s);

                    this.SetChartMaxYValue(ChartFileSize, 0, 5);
                    if (fileGrowth.ListFileSize.Count > 0)
                    {
                        // The axis is pinned to the first and last sample times, so the plot spans
                        // exactly the logged range without extra padding.
                        XmXAxisFileSize.MinimumValue = fileGrowth.ListFileSize.First().Key;
                        XmXAxisFileSize.MaximumValue = fileGrowth.ListFileSize.Last().Key;
                    }
                }
                else
                {
                    _logger.Info("No file sizes");
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }



        // waits

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            App.AddFeatureUse("HistHyperlink");
            // Hands the link's URI to the operating system's default handler. Marking the event
            // handled stops further routing.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// When true, TimeViewSelection_SelectionChanged makes no history navigation for a
        /// selection change.
        /// </summary>
        private bool _settingTimeComboInCode = false;

        /// <summary>
        /// Turns the chosen time range into a navigation call on the main window. Nothing happens
        /// until the main window has loaded and an instance is selected. The compare combo is reset
        /// to its first entry on every change, even when _settingTimeComboInCode suppresses the
        /// navigation.
        /// </summary>
        private async void TimeViewSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (App.Mw == null || !App.Mw.HasLoaded) 
            { 
                return; 
            }
            if (App.Mw.ListInstances.SelectedValue == null) return;

            if (CompareModeCombo != null)
            {
                CompareModeCombo.SelectedIndex = 0;
            }

            if (!_settingTimeComboInCode)
            {

                // The instance name is captured only the first time, so later range changes keep
                // loading the same instance even if the main list selection has moved.
                if (this.CurrentlyLoadedInstance == null && App.Mw != null)
                {
                    CurrentlyLoadedInstance = App.Mw.ListInstances.SelectedValue.ToString();
                    if (CurrentlyLoadedInstance == null) return;
                }

                if (TimeViewSelection.SelectedItem is ComboBoxItem cbi)
                {
                    if (cbi.Content != null)
                    {
                        App.AddFeatureUse("HistTimeCombo + (" + cbi.Content + ")");
                        
                        // Matching is on the item's displayed text, so renaming an item silently
                        // disables its case. "Custom" does nothing here.
                        switch (cbi.Content.ToString())
                        {
                            case "Custom":
                                break;
                            case "Live":
                                await App.Mw.ShowLiveServers();
                                break;
                            case "Last Hour":
                                // Each range ends at the current time. For example, "Last 12
                                // Hours" picked at 14:00 requests 02:00 to 14:00.
                                App.Mw.ShowHistory(CurrentlyLoadedInstance, DateTime.Now.AddHours(-1), DateTime.Now, InstanceType.SqlServer, HistoryTab.Server);
                                break;
                            case "Last 12 Hours":
                                App.Mw.ShowHistory(CurrentlyLoadedInstance, DateTime.Now.AddHours(-12), DateTime.Now, InstanceType.SqlServer, HistoryTab.Server);
                                break;
                            case "Last Day":
                                App.Mw.ShowHistory(CurrentlyLoadedInstance, DateTime.Now.AddDays(-1), DateTime.Now, InstanceType.SqlServer, HistoryTab.Server);
                                break;
                            case "Last Week":
                                App.Mw.ShowHistory(CurrentlyLoadedInstance, DateTime.Now.AddDays(-7), DateTime.Now, InstanceType.SqlServer, HistoryTab.Server);
                                break;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Re-labels each chart's date axis to suit the time span now in view. The WindowRect
        /// scaler turns the pixel positions 0 and the axis width into unscaled values, and these
        /// become the window's start and end DateTimes. Their difference is passed to
        /// SetTimeAxisLabels.
        /// </summary>
        private void UpdateChartTicks()
        {
            try
            {
                foreach (var chart in UIHelper.FindVisualChildren<Infragistics.Controls.Charts.XamDataChart>(this))
                {
                    var categoryXAxis = chart.Axes[0] as CategoryDateTimeXAxis;

                    var windowRect = chart.WindowRect;
                    var xAxvRect = new Rect(0, 0, categoryXAxis.ActualWidth, chart.Axes.OfType<NumericYAxis>().First().ActualHeight);

                    var unscaledMin = categoryXAxis.GetUnscaledValue(0,
                        new ScalerParams(windowRect, xAxvRect, categoryXAxis.IsInverted));
                    // Below this threshold the unscaled value is not treated as a usable date. The
                    // loop stops, and every chart after this one keeps its old labels.
                    if (unscaledMin < 6.33979008E+17)
                    {
                        break;
                    }
                    var minDtm = new DateTime((long)unscaledMin);
                    // A minimum that maps to DateTime.MinValue also stops the whole loop, not just
                    // this chart.
                    if (minDtm == DateTime.MinValue) 
                    {
                        break;
                    }


                    var unscaledMax = categoryXAxis.GetUnscaledValue(categoryXAxis.ActualWidth,
                        new ScalerParams(windowRect, xAxvRect, categoryXAxis.IsInverted));

                    var maxDateTime = new DateTime((long)unscaledMax);

                    // This span measures visible time, not pixels. For example, a window from
                    // 10:00 to 10:30 gives 30 minutes, whatever the chart's width.
                    var widthTimeSpan = maxDateTime - minDtm; // this contains window time, not screen size

                    if (chart.Name == "ChartBlockingSql")
                    {
                        System.Diagnostics.Debug.WriteLine("BLOCKING ticks");
                        System.Diagnostics.Debug.WriteLine(string.Format("act min {0}, act max {1}, min {2}, max {3}",
                            categoryXAxis.ActualMinimumValue, categoryXAxis.ActualMaximumValue, minDtm, maxDateTime));
                    }

                    SetTimeAxisLabels(chart, widthTimeSpan);
                    // The label binding is refreshed by hand, so the new format shows at once
                    // rather than waiting for the axis to re-evaluate on its own.
                    var mbe = BindingOperations.GetMultiBindingExpression(categoryXAxis, Infragistics.Controls.Charts.Axis.LabelProperty);
                    mbe?.UpdateTarget();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void DashboardChart_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The shared zoom helper changes the window first, so the tick update reads the new
            // visible range.
            UIHelper.UpdateIgChartZoom(sender, e);
            UpdateChartTicks();
        }

        /// <summary>
        /// Zooms the connections chart by a fixed 0.25 of the full range per wheel notch, keeping
        /// the window centred vertically and anchored at the left edge. Marking the event handled
        /// keeps the wheel from also reaching other handlers, such as a parent scroll viewer.
        /// </summary>
        private void ChartConnections_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Debug.WriteLine("delta: " + e.Delta.ToString());

            var mousePosition = e.GetPosition(ChartConnections.Series.FirstOrDefault());
            var chartRect = ChartConnections.ActualWindowRect;
            var sizerRectangle = new Rect(0, 0, XmXAxisConnections.ActualWidth, XmYAxisConnections.ActualHeight);

            var widthScaler = chartRect.Left + (chartRect.Width * mousePosition.X) / sizerRectangle.Width;
            var heightScaler = chartRect.Top + (chartRect.Height * mousePosition.Y) / sizerRectangle.Height;


            if (e.Delta > 0)
            {
                var currentRect = ChartConnections.WindowRect;
                // Wheel up shrinks the window. From a 1x1 window this gives 0.75x0.75 with its top
                // at (1-0.75)/2 = 0.125. At a height of 0.25, the new height of 0 fails the check
                // and the zoom stops there.
                var newH = (currentRect.Height - (double).25);
                var newW = (currentRect.Width - (double).25);
                if (newH > 0)
                {
                    ChartConnections.WindowRect = new Rect(0, (1 - newH) / 2.0, newW, newH);
                }
            }
            else
            {
                var currentRect = ChartConnections.WindowRect;
                // Wheel down grows the window by 0.25, so 1x1 becomes 1.25x1.25 with its top at
                // -0.125. This can extend past the data range.
                var newH = (currentRect.Height + (double).25);
                var newW = (currentRect.Width + (double).25);
                if (newH > 0)
                {
                    ChartConnections.WindowRect = new Rect(0, (1 - newH) / 2.0, newW, newH);
                }
            }

            System.Diagnostics.Debug.WriteLine("rekt: x{0}, y{1}, w{2}, h{3}", ChartConnections.WindowRect.X,
                ChartConnections.WindowRect.Y, ChartConnections.WindowRect.Width, ChartConnections.WindowRect.Height);

            UpdateChartTicks();
         
            e.Handled = true;
        }

        /// <summary>
        /// Converts a click position into the time under the cursor. The position is measured
        /// against the first series and unscaled through the date axis using the current
        /// WindowRect, and the unscaled value is taken as DateTime ticks. It returns
        /// DateTime.MinValue when the chart has no series or no date axis, and callers treat that
        /// value as "no time".
        /// </summary>
        private DateTime GetChartPointInTime(XamDataChart chart, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("HistChrtRiClk");
            var series = chart.Series.FirstOrDefault();
            if (series == null) return DateTime.MinValue;

            var p = e.GetPosition(series);
            if (series.Chart.Axes.OfType<CategoryDateTimeXAxis>().Any())
            {
                var xAx = series.Chart.Axes.OfType<CategoryDateTimeXAxis>().First();
                var yAx = series.Chart.Axes.OfType<NumericYAxis>().First();

                var viewport = new Rect(0.0, 0.0, xAx.ActualWidth, yAx.ActualHeight);
                var windowRect = series.Chart.WindowRect;

                var x = xAx.GetUnscaledValue(p.X, windowRect, viewport);
                var y = yAx.GetUnscaledValue(p.Y, windowRect, viewport);
                var dt = new DateTime((long) x);
                return dt;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Selects the first wait entry, in list order, whose time is at or after the clicked time.
        /// If none exists it returns without changes.
        /// </summary>
        private void GridWaitsGoToTime(DateTime pointTime)
        {
            App.AddFeatureUse("HistWaitsGoToTime");
            try
            {
                Wait selPoint = null;
                foreach (var point in _vm.SqlHistoryData.WaitsList)
                {
                    if (point.Time >= pointTime)
                    {
                        selPoint = point;
                        break;
                    }
                }

                if (selPoint == null) return;

                dataGridWaits.ActiveItem = selPoint;
                dataGridWaits.Rows[dataGridWaits.ActiveCell.Row.Index].IsSelected = true;
                // A one-shot timer waits one second before scrolling the row into view and
                // rebuilding the wait-time grid. It stops itself on its first tick, so it fires
                // only once.
                var timer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 1) };
                timer.Tick += (s, e2) =>
                {
                    dataGridWaits.ScrollCellIntoView(dataGridWaits.ActiveCell);
                    UpdateWaitsTimeGrid();
                    timer.Stop();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        private void ChartWaits_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var pointInTime = GetChartPointInTime(ChartWaits, e);
            if (pointInTime == DateTime.MinValue) return;
            GridWaitsGoToTime(pointInTime);
        }

        /// <summary>
        /// Rebuilds the per-type wait-time grid for the active wait row. The row's Details text is
        /// split on commas, and each piece is read as "type: milliseconds". The first resulting row
        /// is then activated, and its description is shown.
        /// </summary>
        private void UpdateWaitsTimeGrid()
        {
            if (dataGridWaits.ActiveItem == null) return;
            try
            {
                var obj = (Wait)dataGridWaits.ActiveItem;
                DateTime rowWaitTime = obj.Time;
                IndividualWaitTimeLabel.Text = rowWaitTime.ToLongTimeString();
                // The entry is looked up again by exact time match. If no entry matches, the grid
                // keeps its previous contents.
                var min = _vm.SqlHistoryData.WaitsList.FirstOrDefault(x => x.Time == rowWaitTime);
                if (min == null)
                {
                    Debug.WriteLine("Weird - minuteWaits not found");
                    return;
                }
                string s = "";

                var listSplit = min.Details.Split(new[] { ',' });
                var list = new List<KeyValuePair<string, double>>();
                foreach (var item in listSplit)
                {
                    s = s + item.TrimStart() + "\r\n";
                    
                    // The type is the text before the first colon, with leading spaces removed.
                    // The number starts two characters after the colon and runs to the end. For
                    // example, in "CXPACKET: 45" the colon is at index 8, so the number is taken
                    // from Substring(10, 2) = "45". A piece with no colon, or a value that does
                    // not parse, throws; the exception is logged and the grid is left unchanged.
                    var type = item.Substring(0, item.IndexOf(":")).TrimStart();
                    
                    var ms = Int64.Parse(item.Substring(item.IndexOf(":")+2, item.Length - 2 - item.IndexOf(":")));
                    list.Add(new KeyValuePair<string, double>(type, ms));
                }
                dataGridWaitTime.ItemsSource = list;
                dataGridWaitTime.ActiveItem = list[0];
                if (dataGridWaitTime.ActiveCell != null)
                {
                    dataGridWaitTime.Rows[dataGridWaitTime.ActiveCell.Row.Index].IsSelected = true;
                }

                UpdateWaitDescription();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void UpdateWaitDescription()
        {
            // The wait-type key of the active row is used to look up its description text. The
            // related description data is then refreshed as well.
            if (dataGridWaitTime.ActiveItem == null) return;
            var obj = (KeyValuePair<string, double>)dataGridWaitTime.ActiveItem;
            WaitDesctiptionText.Text = App.WaitInfoHelper.LookupWaitDescription(obj.Key);
            UpdateWaitsDescriptionData();
        }

        private void dataGriddWaitTime_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateWaitDescription();
        }

        private void dataGriddWaitTime_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateWaitDescription();
        }

        private void dataGridWaits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateWaitsTimeGrid();
        }

        private void GridActiveSqlGoToTime(DateTime pointTime)
        {
        }

        /// <summary>
        /// Activates and selects the given item's row, then scrolls it into view after one second
        /// using a one-shot timer. A null item changes nothing, and so does an item the grid cannot
        /// activate, which leaves ActiveCell null.
        /// </summary>
        private void SelectGridRow(XamGrid grid, object activeItem)
        {
            if (activeItem == null) return;
            grid.ActiveItem = activeItem;
            try
            {
                if (grid.ActiveCell == null) return;
                grid.Rows[grid.ActiveCell.Row.Index].IsSelected = true;
                var timer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 1) };
                timer.Tick += (s, e2) =>
                {
                    grid.ScrollCellIntoView(grid.ActiveCell);
                    timer.Stop();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Whichever blocking grid is visible, MySQL or SQL Server, gets its first row at or after
        /// the clicked time selected. The time must be real, and the active-SQL series must have
        /// data bound.
        /// </summary>
        private void HighlightGridBlockingSessionForTime(DateTime pointTime)
        {
            if (pointTime == DateTime.MinValue) return;
            if (SeriesActiveSql.ItemsSource == null) return;
            try
            {
                if (dataGridBlockingMySqlSessions.Visibility == Visibility.Visible)
                {
                    SelectGridRow(dataGridBlockingMySqlSessions,
                        _vm.MySqlHistoryData.BlockingQueriesList.FirstOrDefault(x => x.TimeX >= pointTime));
                }

                if (dataGridBlockingSql.Visibility == Visibility.Visible)
                {
                    SelectGridRow(dataGridBlockingSql,
                        _vm.SqlHistoryData.BlockingQueriesList.FirstOrDefault(x => x.Time >= pointTime));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        /// <summary>
        /// Selects the first active-session row at or after the clicked time in whichever session
        /// grid is visible. In the MySQL branch, finding no row returns from the whole method, so
        /// the SQL Server grid is not checked afterwards.
        /// </summary>
        private void HighlightGridActiveSessionForTime(DateTime pointTime)
        {

            if (pointTime == DateTime.MinValue) return;
            if (SeriesActiveSql.ItemsSource == null) return;
            try
            {
                if (dataGridMySqlSessions.Visibility == Visibility.Visible)
                {
                    var line = _vm.MySqlHistoryData.ActiveQueriesList.FirstOrDefault(x => x.TimeX >= pointTime);
                    if (line == null) return;
                    dataGridMySqlSessions.ActiveItem = line;
                    dataGridMySqlSessions.Rows[dataGridMySqlSessions.ActiveCell.Row.Index].IsSelected = true;
                    dataGridMySqlSessions.ScrollCellIntoView(dataGridMySqlSessions.ActiveCell);
                }

                if (dataGridSqlRequests.Visibility == Visibility.Visible)
                {
                    var line = _vm.SqlHistoryData.ActiveQueriesList.FirstOrDefault(x => x.Time >= pointTime);
                    if (line == null) return;
                    dataGridSqlRequests.ActiveItem = line;
                    // The SQL Server grid selects and scrolls only when the grid actually
                    // activated a cell for the item.
                    if (dataGridSqlRequests.ActiveCell != null)
                    {
                        dataGridSqlRequests.Rows[dataGridSqlRequests.ActiveCell.Row.Index].IsSelected = true;
                        dataGridSqlRequests.ScrollCellIntoView(dataGridSqlRequests.ActiveCell);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void ChartActiveSql_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A click outside any usable series gives DateTime.MinValue, which is ignored
                // here. Any other time highlights the matching session row.
                var pointInTime = GetChartPointInTime(ChartActiveSql, e);
                if (pointInTime == DateTime.MinValue) return;
                HighlightGridActiveSessionForTime(pointInTime);
            }
            catch (Exception ex)
            {
                var s = "ChartActiveSql_MouseLeftButtonDown_1 updating error: " + ex.Message;
                Debug.WriteLine(s);
                _logger.Error(ex);
            }
        }

        private void dataGridActiveSqlMinutes_CellActivatedDirect(object sender, CellActivatedEventArgs e)
        {
            // The activated cell's record is expected to be a SessionMinuteSummary. Any other item
            // type throws an invalid-cast exception here.
            UpdateActiveSessionsGrid((SessionMinuteSummary)e.Cell.Record.DataItem);
        }

        private void dataGridActiveMinutes_KeyUp(object sender, KeyEventArgs e)
        {
        }
        private void dataGridActiveMinutes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void dataGridRequests_KeyUp(object sender, KeyEventArgs e)
        {
            // Keyboard moves and mouse clicks on the requests grid both refresh the SQL text, so
            // it follows the active row.
            UpdateActiveSqlText();
        }

        private void dataGridRequests_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateActiveSqlText();
        }



    }
}
