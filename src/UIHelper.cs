/*
 * Static helpers for the WPF screens. They cover charts (the time at a click, tick markers,
 * mouse-anchored wheel zoom, y-axis ranges and brush brightness), grids (selecting, copying and
 * exporting CSV files), walks of the visual tree, and jumping from an alert to its live session.
 * Context-menu handlers find their grid through GetXamGridFromXamMenuItem. Each export writes to
 * Settings.Default.ExcelOutputFolder and then passes the file to Process.Start. The only shared
 * state is the static logger, and most failures are logged there rather than rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Infragistics;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Menus;
using Infragistics.Windows.DataPresenter;
using priteZaCommon;
using quateRo.Properties;
using Microsoft.Win32;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace quateRo
{
    public static partial class UIHelper
    {
        /// <summary>
        /// P/Invoke into user32: the screen point is passed by value, and the result is the handle
        /// of the window under that point.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(System.Drawing.Point lpPoint);

        /// <summary>
        /// Shared by every method in the class; most catch blocks log here and swallow the
        /// exception.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps a mouse click to a time on the chart's date axis. It returns DateTime.MinValue when
        /// the chart has no series or no CategoryDateTimeXAxis. Feature use is counted before
        /// either check, so clicks that return MinValue are counted too.
        /// </summary>
        public static DateTime GetChartPointInTime(XamDataChart chart, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("HistChrtRiClk");

            var series = chart.Series.FirstOrDefault();
            if(series == null)
            {
                return DateTime.MinValue;
            }
            
            // The position is taken relative to the first series, so it is in plot-area pixels.
            var clickPoint = e.GetPosition(series);
            

            if (!series.Chart.Axes.OfType<CategoryDateTimeXAxis>().Any())
            {
                return DateTime.MinValue;
            }

            var xAxis = series.Chart.Axes.OfType<CategoryDateTimeXAxis>().First();
            // This assumes the chart also has a NumericYAxis; First() throws when there is none.
            var yAxis = series.Chart.Axes.OfType<NumericYAxis>().First();
            // The viewport spans the axes' rendered sizes, and WindowRect is the current zoom in
            // 0..1 fractions. GetUnscaledValue uses both to turn a pixel back into an axis value
            // at the present zoom.
            var viewportGeometry = new Rect(0, 0, xAxis.ActualWidth, yAxis.ActualHeight);
            var windowRect = series.Chart.WindowRect;

            var valueXq = xAxis.GetUnscaledValue((double)clickPoint.X, windowRect, viewportGeometry);
            // The unscaled value of a date axis is read as DateTime ticks; the cast drops any
            // fraction.
            var chartPointInTime = new DateTime((long)(valueXq));
            var valueYq = yAxis.GetUnscaledValue((double)clickPoint.Y, windowRect, viewportGeometry);

            
            return chartPointInTime;
        }

        /// <summary>
        /// With force false, an existing active item is kept. A grid with no rows is left
        /// unchanged.
        /// </summary>
        public static void SelectFirstGridRow(XamGrid grid, bool force = true)
        {
            if(grid?.ActiveItem != null && !force)
            {
                return;
            }
            if (grid.Rows.Count > 0)
            {
                // Both the active item and the row selection are set, so the first row becomes
                // current and also highlighted.
                grid.ActiveItem = grid.Rows[0].Data;
                grid.Rows[0].IsSelected = true;
            }
        }

        /// <summary>
        /// Only a minimized state counts as not visible; a window that is hidden or covered still
        /// returns true.
        /// </summary>
        public static bool IsWindowVisible(Window window)
        {
            if(window.WindowState == WindowState.Minimized)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Follows the chain clicked menu item → its parent XamContextMenu → the grid it was opened
        /// on, and returns the first selected row's Alert. It returns null when no row is selected.
        /// The casts are not guarded, so a sender laid out differently throws to the caller.
        /// </summary>
        public static Alert GetSelectedAlertFromMenuItem(object sender)
        {
            var menuItem = (XamMenuItem)sender;
            var contextMenu = (XamContextMenu)menuItem.Parent;
            var grid = (XamGrid)contextMenu.PlacementTargetResolved;

            if (grid.SelectionSettings.SelectedRows.Count > 0)
            {
                var row = grid.SelectionSettings.SelectedRows[0];
                var alert = (Alert)grid.SelectionSettings.SelectedRows[0].Data;
                if(alert != null)
                {
                    return alert;
                }
            }
            return null;
        }

        /// <summary>
        /// Moves the main window to the live activity view of the alert's server, picks the tab
        /// that matches the description text, and selects the session when an id can be parsed. Any
        /// failure along the way is logged, and the view is left wherever it got to.
        /// </summary>
        public static void ShowLiveAlertSessionsFromAlert(Alert alert)
        {
            if(alert == null)
            {
                return;
            }
            try
            {
                var controlServer = App.Mw.EnvVm.GetControllableServerVmFromInstance(alert.Instance, alert.InstanceType);
                var controlServerVm = controlServer.GetActivityVm();

                // The environment-level node is deselected before the server's activity node is
                // selected, so the activity node ends up as the selected one.
                App.Mw.EnvVm.EntVm.IsSelected = false;
                controlServerVm.IsSelected = true;

                // The empty default fails TryParse below, so no session is selected when the
                // description has no marker.
                string session = "";

                if(alert.Description.ToUpper().Contains("SESSION:"))
                {
                    // Takes the text after "Session: " up to the next newline. For "...Session:
                    // 57\nProgram: x" this gives "57", which parses to 57.
                    session = alert.Description.Split(new string[] { "Session: " }, StringSplitOptions.None)[1].Split(new char[] { '\n' })[0];
                }
                

                // For SQL Server the Active tab is selected first. The Blocked and Blocking checks
                // run after it and change the tab, and when both phrases appear, Blocking is set
                // last.
                if (alert.InstanceType == InstanceType.SqlServer)
                {
                    App.Mw.ShowSqlActivity(controlServerVm);
                    App.Mw.SqlServerActivity1.tabActive.IsSelected = true;
                    if (alert.Description.Contains("Is Blocked By Session"))
                    {
                        App.Mw.SqlServerActivity1.tabBlocked.IsSelected = true;
                    }
                    if (alert.Description.Contains("Blocking Sessions"))
                    {
                        App.Mw.SqlServerActivity1.tabBlocking.IsSelected = true;
                    }
                    if (session != null && int.TryParse(session, out int sessionId))
                    {
                        App.Mw.SqlServerActivity1.SelectLiveSessionInGrid(sessionId);
                    }
                }
                // Other instance types match neither branch, so only the tree selection changes.
                if (alert.InstanceType == InstanceType.AzureSql)
                {
                    App.Mw.ShowAzureDbActivity(controlServerVm);

                    if (alert.Description.Contains("Is Blocked By Session"))
                    {
                        App.Mw.AzureDbActivity1.tabBlocked.IsSelected = true;
                    }
                    if (alert.Description.Contains("Blocking Sessions"))
                    {
                        App.Mw.AzureDbActivity1.tabBlocking.IsSelected = true;
                    }
                    if (session != null && int.TryParse(session, out int sessionId))
                    {
                        App.Mw.AzureDbActivity1.SelectLiveSessionInGrid(sessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Clears ItemsSource on the chart series and axis types listed here; any other Visual is
        /// left alone. The checks are independent ifs, so an element is tested against every type.
        /// </summary>
        public static void UnbindGraphItemSource(Visual ctrl)
        {
            if (ctrl is AreaSeries)
            {
                AreaSeries series = (AreaSeries)ctrl;
                series.ItemsSource = null;
            }
            if (ctrl is LineSeries)
            {
                LineSeries series = (LineSeries)ctrl;
                series.ItemsSource = null;
            }
            if (ctrl is CategoryXAxis)
            {
                CategoryXAxis axis = (CategoryXAxis)ctrl;
                axis.ItemsSource = null;
            }
            if (ctrl is StepAreaSeries)
            {
                StepAreaSeries series = (StepAreaSeries)ctrl;
                series.ItemsSource = null;
            }
            if (ctrl is CategoryDateTimeXAxis)
            {
                CategoryDateTimeXAxis axis = (CategoryDateTimeXAxis)ctrl;

                // Only the date axis with this exact name keeps its items source.
                if (axis.Name != "XmXAxisRingBuffer")
                {
                    axis.ItemsSource = null;
                }
            }
        }

        /// <summary>
        /// changes cursor to hand pointer when it is over a grid cell
        /// </summary>
        public static Cursor SetXamGridHandCellCursor(object originalSource, Cursor cursor)
        {
            // Walks up from the element under the mouse looking for a CellControl. The result is a
            // cursor for the caller to assign, chosen only by whether a cell was hit.
            var dep = originalSource as DependencyObject;
            var isCell = Infragistics.Windows.Utilities.GetAncestorFromType(dep, typeof(CellControl), true) as CellControl;
            if (isCell != null)
            {
                return Cursors.Hand;
            }
            else
            {
                return Cursors.Arrow;
            }
        }
        /// <summary>
        /// Selects every row of the grid behind the clicked menu item. It always returns
        /// SelectedRows, even when the selection failed and was logged, so the caller can go on to
        /// copy just the selection.
        /// </summary>
        public static GridClipboardCopyType GridSelectAll(object sender)
        {
            App.AddFeatureUse("GridSelectAll");
            try
            {
                var dg = GetXamGridFromXamMenuItem(sender);
                dg.Rows.SelectAll();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return GridClipboardCopyType.SelectedRows;
        }


        /// <summary>
        /// Returns null when the sender or its parent is not of the cast type, and logs the
        /// exception. Callers dereference the result inside their own try blocks.
        /// </summary>
        private static XamGrid GetXamGridFromXamMenuItem(object sender)
        {
            XamGrid dg = null;

            try
            {
                var menuItem = (XamMenuItem)sender;
                // A XamContextMenu, or a plain ContextMenu set as the grid's ContextMenu.
                var contextMenu = (ContextMenu)menuItem.Parent;
                dg = (XamGrid)contextMenu.PlacementTarget;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return dg;
        }

        /// <summary>
        /// Builds tab-separated text with one line per data record: cells of the same record are
        /// joined with tabs, and a change of record starts a new CRLF line. For cells (rec0 "a"),
        /// (rec0 "b"), (rec1 "c") it produces "a\tb\r\nc\r\n". Null values become empty text. An
        /// empty selection yields just "\r\n", because concatenating a null string gives "".
        /// </summary>
        public static void CopySelectedXamDataGridCells(XamDataGrid myGrid)
        {
            string outputString = null;
            var prevDataItemIndex = 0;
            var cells = myGrid.SelectedItems.Cells;
            foreach (var cell in cells)
            {
                // Null marks the first cell; prevDataItemIndex cannot serve as the marker, because
                // 0 is a valid index.
                if (outputString == null)
                {
                    prevDataItemIndex = cell.Record.DataItemIndex;
                    outputString = cell.Value?.ToString() ?? "";
                }
                else
                {
                    if (cell.Record.DataItemIndex == prevDataItemIndex)
                    {
                        outputString += ("\t" + (cell.Value?.ToString() ?? ""));
                    }
                    else
                    {
                        prevDataItemIndex = cell.Record.DataItemIndex;
                        outputString += ("\r\n" + (cell.Value?.ToString() ?? ""));
                    }
                }
            }
            outputString += ("\r\n");

            //copy to clipboard
            System.Windows.Clipboard.Clear();
            // The clipboard is cleared, then the finished text is placed as a plain string object.
            System.Windows.Clipboard.SetDataObject(outputString);
        }

        /// <summary>
        /// The copy options and copy type are written onto the grid before copying and stay set on
        /// it afterwards. A null grid throws inside the try, and the error is logged.
        /// </summary>
        public static void CopyGridToClipboard(object sender, GridClipboardCopyOptions copyOption, GridClipboardCopyType copyType)
        {
            App.AddFeatureUse("CopyGridToClipboard");

            try
            {
                var dg = GetXamGridFromXamMenuItem(sender);
                dg.ClipboardSettings.CopyOptions = copyOption;
                dg.ClipboardSettings.CopyType = copyType;
                dg.CopyToClipboard();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// The clicked item sits at the top of the grid's context menu, as for the copy items.
        /// </summary>
        public static void CopyGridToCsvFile(object sender, string title, string extension)
        {
            // The title is part of the feature name, so each export screen is counted separately.
            App.AddFeatureUse("CopyGridToFile: " + title);

            try
            {
                var grid = GetXamGridFromXamMenuItem(sender);
                var outputCsv = "";

                // Selected rows take priority over selected cells. In rows mode the header line
                // comes from the first selected row's columns, and each row's cells are joined
                // with commas after going through FormatCsvData.
                if (grid.SelectionSettings.SelectedRows.Count > 0)
                {
                    //get all columns
                    foreach (ColumnBase c in grid.SelectionSettings.SelectedRows[0].Columns)
                    {
                        outputCsv += c.HeaderText + ",";
                    }
                    //trim
                    outputCsv = outputCsv.Substring(0, outputCsv.Length - 1);
                    outputCsv += Environment.NewLine;

                    //get all row values
                    foreach (Row row in grid.SelectionSettings.SelectedRows)
                    {
                        // isAfter puts a comma before every cell except the first in the row.
                        var isAfter = false;
                        foreach (var cell in row.Cells)
                        {
                            if (isAfter)
                            {
                                outputCsv += ",";
                            }
                            var dataToAdd = "";
                            if (cell.Value != null)
                            {
                                dataToAdd = cell.Value.ToString();
                            }
                            outputCsv += FormatCsvData(dataToAdd);
                            isAfter = true;
                        }
                        outputCsv += Environment.NewLine;
                    }
                }
                //can select consecutive cells in the same row and get all values into one line
                else if (grid.SelectionSettings.SelectedCells.Count > 0)
                {
                    // In cells mode the header holds only the columns selected in the first
                    // selected cell's row.
                    var firstCell = grid.SelectionSettings.SelectedCells[0];
                    var columns = grid.SelectionSettings.SelectedCells.Where(x => x.Row.Index ==  firstCell.Row.Index).ToList();

                    foreach (var col in columns)
                    {
                        outputCsv += col.Column.HeaderText + ",";
                    }
                    //trim
                    outputCsv = outputCsv.Substring(0, outputCsv.Length - 1);
                    outputCsv += Environment.NewLine;

                    // A line break is added whenever the row index rises. With B and C selected in
                    // rows 0 and 1 holding x, y, z, w, the output is "B,C", "x,y", "z,w" on
                    // separate lines.
                    var prevRowNumber = 0;
                    var rowNumber = 0;
                    // lastValue gathers the line's formatted values, but only its emptiness is
                    // read, to decide whether a separating comma is needed.
                    var lastValue = "";
                    foreach (var cell in grid.SelectionSettings.SelectedCells)
                    {
                        rowNumber = cell.Row.Index;
                        if(rowNumber > prevRowNumber)
                        {
                            outputCsv += Environment.NewLine;
                            lastValue = string.Empty;
                        }

                        prevRowNumber = rowNumber;
                        if (cell.IsSelected)
                        {
                            if (!string.IsNullOrEmpty(lastValue))
                            {
                                outputCsv += ",";
                            }
                            lastValue += FormatCsvData(cell.Value?.ToString() ?? "");
                            outputCsv += FormatCsvData(cell.Value?.ToString() ?? "");
                        }
                    }
                }
                else
                {
                    // With nothing selected, no file is written and nothing is opened.
                    logger.Info("No rows or cells selected on grid export!");
                    return;
                }

                // Debug.WriteLine is compiled in only for DEBUG builds.
                Debug.WriteLine(outputCsv);
                // The timestamp in the name keeps exports made in different seconds from
                // overwriting each other.
                var datePrefix = DateTime.Now.ToString("yyyyMMdd_hhmmss", CultureInfo.InvariantCulture);
                // Backslashes in the title become underscores, so the title cannot add directory
                // levels. The name starts with a backslash so it can be appended straight to the
                // folder.
                var fileName = @"\minidbaexport_" + title.Replace(@"\", "_") + "_" + datePrefix + "." + extension;
                if (!Directory.Exists(Settings.Default.ExcelOutputFolder))
                {
                    Directory.CreateDirectory(Settings.Default.ExcelOutputFolder);
                }
                string targetPath = Settings.Default.ExcelOutputFolder + fileName;
                // Collapses the doubled separator produced when the folder setting already ends in
                // a backslash: "D:\out\" + "\minidbaexport_..." becomes
                // "D:\out\minidbaexport_...".
                targetPath = targetPath.Replace(@"\\", @"\");
                // WriteLine adds one more newline after the CSV text; the writer is closed before
                // the file is opened, so the data is flushed to disk first.
                var sw = new StreamWriter(targetPath);
                sw.WriteLine(outputCsv);
                sw.Close();
                Process.Start(targetPath);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Doubles embedded quotes, then wraps the field in quotes if it holds a comma, a quote or
        /// Environment.NewLine. For example, He said "hi", ok becomes "He said ""hi"", ok". Callers
        /// always pass non-null text.
        /// </summary>
        private static string FormatCsvData(string data)
        {
            if (data.Contains("\""))
            {
                data = data.Replace("\"", "\"\"");
            }
            if (data.Contains(",") || data.Contains("\"") || data.Contains(Environment.NewLine))
            {
                data = string.Format("\"{0}\"", data);
            }
            return data;
        }

        /// <summary>
        /// Lazy depth-first pre-order walk: each child is yielded before its own descendants.
        /// Children that are not Visual are skipped together with their subtrees. A null parent
        /// yields nothing, and recurse false gives direct children only.
        /// </summary>
        public static IEnumerable<Visual> GetChildren(this Visual parent, bool recurse = true)
        {
            if (parent != null)
            {
                var count = VisualTreeHelper.GetChildrenCount(parent);
                for (var i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i) as Visual;
                    if (child != null)
                    {
                        yield return child;
                        if (recurse)
                        {
                            foreach (var grandKid in child.GetChildren(true))
                            {
                                yield return grandKid;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// gets axis markers for chart
        /// </summary>
        public static AsyncObservableCollection<KeyValuePair<DateTime, double>>
            GetAxisMinuteTickList(IEnumerable<KeyValuePair<DateTime, double>> dataPoints, int secondsMarkerInterval)
        {
            // Builds x-axis marker points: the first time, every interval boundary counted from
            // the start's whole minute that falls strictly between the first and last times, then
            // the last time, each with the value 1.0. The data must be in time order and
            // secondsMarkerInterval must be positive for the loop to advance. With a start of
            // 10:00:20, an end of 10:02:05 and 60 seconds, the markers are 10:00:20, 10:01:00,
            // 10:02:00 and 10:02:05.
            var chartMinuteTickList = new AsyncObservableCollection<KeyValuePair<DateTime, double>>();

            if (dataPoints.Count() == 0)
            {
                return chartMinuteTickList;
            }

            var startTime = dataPoints.First().Key;
            var endTime = dataPoints.Last().Key;
            var zeroSecondOfStartTime = new DateTime(startTime.Year, startTime.Month, startTime.Day,
                startTime.Hour, startTime.Minute, 0);

            // With a single data point, the start and end entries share the same time.
            chartMinuteTickList.Add(new KeyValuePair<DateTime, double>(startTime, 1.0));

            for (var i = zeroSecondOfStartTime; i < endTime; i = i.AddSeconds(secondsMarkerInterval))
            {
                if (i > startTime)
                {
                    chartMinuteTickList.Add(new KeyValuePair<DateTime, double>(i, 1.0));
                }
            }
            chartMinuteTickList.Add(new KeyValuePair<DateTime, double>(endTime, 1.0));

            return chartMinuteTickList;
        }

        /// <summary>
        /// Same marker building for float values, but there is no empty check: First() throws on an
        /// empty sequence.
        /// </summary>
        public static AsyncObservableCollection<KeyValuePair<DateTime, float>>
            GetAxisMinuteTickListFromQueue(
               IEnumerable<KeyValuePair<DateTime, float>> dataPoints, int secondsMarkerInterval)
        {
            var startTime = dataPoints.First().Key;
            var endTime = dataPoints.Last().Key;

            var chartMinuteTickList = new AsyncObservableCollection<KeyValuePair<DateTime, float>>();
            var zeroSecondOfStartTime = new DateTime(startTime.Year, startTime.Month, startTime.Day,
                startTime.Hour, startTime.Minute, 0);

            chartMinuteTickList.Add(new KeyValuePair<DateTime, float>(startTime, (float)1.0));

            for (var i = zeroSecondOfStartTime; i < endTime; i = i.AddSeconds(secondsMarkerInterval))
            {
                if (i > startTime)
                {
                    chartMinuteTickList.Add(new KeyValuePair<DateTime, float>(i, (float)1.0));
                }
            }
            chartMinuteTickList.Add(new KeyValuePair<DateTime, float>(endTime, (float)1.0));

            return chartMinuteTickList;
        }

        /// <summary>
        /// For each XamDataChart under o, sets the Interval of its first axis. If that axis is not
        /// a CategoryDateTimeXAxis, or there are no axes, the exception is only written to debug
        /// output and the next chart is processed.
        /// </summary>
        public static void SetChartYAxisIntervals(TimeSpan interval, DependencyObject o)
        {
            foreach (var chart in FindVisualChildren<XamDataChart>(o))
            {
                try
                {
                    var item = chart.Axes[0] as CategoryDateTimeXAxis;
                    item.Interval = interval;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("y axis intervals: " + ex);
                }
            }
        }


        /// <summary>
        /// Returns the first match in FindVisualChildren's depth-first order, or null; the lazy
        /// enumeration stops after the first hit.
        /// </summary>
        public static childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            foreach (childItem child in FindVisualChildren<childItem>(obj))
            {
                return child;
            }

            return null;
        }
        /// <summary>
        /// Depth-first pre-order search below depObj, not including depObj itself. It also descends
        /// into elements that already matched, so nested matches are returned too. A null root
        /// yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// resets the zoom of all charts below the given element
        /// </summary>
        public static void ResetChartZooms(DependencyObject o)
        {
            foreach (var chart in FindVisualChildren<XamDataChart>(o))
            {
                // In the chart's normalized window coordinates, (0,0,1,1) is the whole, unzoomed
                // plot.
                chart.WindowRect = new Rect(0, 0, 1, 1);
            }
        }

        /// <summary>
        /// infragistics chart anchors zoom zoom to center of chart on wheel
        /// this replicates zoom using mouse location as anchor point
        /// </summary>
        public static void UpdateIgChartZoom(object sender, MouseWheelEventArgs e)
        {
            // The new window keeps the data point under the mouse fixed while scaling its distance
            // to each edge by wheelScaling. Example: full window, an 800-pixel-wide chart, mouse
            // at X=200 → center 0.25. Delta +120 → scaling 0.9 → left 0.025, right 0.925 (zoom
            // in). Delta -120 → scaling 1.1 → left -0.025 and right 1.075, clamped to 0 and 1.
            var chart = (XamDataChart)sender;
            //get mouse top-left coords
            var p = e.GetPosition(chart.Series.FirstOrDefault());

            //current zoom
            var wr = chart.ActualWindowRect;
            //viewport geometry
            var vpg = new Rect(0, 0, chart.ActualWidth, chart.ActualHeight);

            //get zoom coordinate at mouse
            var zoomCenterX = wr.Left + wr.Width * p.X / vpg.Width;
            var zoomCenterY = wr.Top + wr.Height * p.Y / vpg.Height;
            // Delta/1200 is clamped to ±0.5, so one wheel event scales the window by a factor
            // between 0.5 and 1.5.
            var wheelScaling = 1 - MathUtil.Clamp((e.Delta / 1200.0), -0.5, 0.5);

            var left = Math.Max(0, zoomCenterX - (wheelScaling * (zoomCenterX - wr.Left)));
            var bottom = Math.Min(1, zoomCenterY + (wheelScaling * (wr.Bottom - zoomCenterY)));

            var right = Math.Min(1, zoomCenterX + (wheelScaling * (wr.Right - zoomCenterX)));
            var top = Math.Max(0, zoomCenterY - (wheelScaling * (zoomCenterY - wr.Top)));
            chart.WindowRect = new Rect(left, top, right - left, bottom - top);

        }

        /// <summary>
        /// Returns a new brush with every color's HSB brightness replaced by the given value. Null
        /// gives null, and a value outside 0..1 throws. Gradient and other brushes are cloned, so
        /// the original brush is never changed.
        /// </summary>
        public static Brush SetBrightness(Brush original, double brightness)
        {
            if (original == null) return null;
            if (brightness < 0 || brightness > 1) throw new ArgumentOutOfRangeException("brightness", "brightness should be between 0 and 1");
            Brush result;
            if (original is SolidColorBrush)
            {
                var hsbavg = HSBColor.FromColor(((SolidColorBrush)original).Color);
                hsbavg.B = brightness;
                result = new SolidColorBrush(hsbavg.ToColor());
            }
            else if (original is GradientBrush)
            {
                // The stops are edited on the clone, so the brush passed in keeps its colors.
                result = original.Clone();
                foreach (var gs in ((GradientBrush)result).GradientStops)
                {
                    var hsb = HSBColor.FromColor(gs.Color);
                    hsb.B = brightness;
                    gs.Color = hsb.ToColor();
                }
            }
            else
            {
                result = original.Clone();
            }
            return result;
        }

        /// <summary>
        /// Copies the grid with headers and App.GridCopyType through CopyGridToClipboard, reads the
        /// clipboard's CSV format back, and writes it to a timestamped file that is then opened. If
        /// the clipboard has no CSV data, the cast yields null and the file holds only a newline.
        /// Errors are shown to the user, queued and logged.
        /// </summary>
        public static void ExportXamGridToCsv(object dg, string title)
        {

            try
            {
                var grid = GetXamGridFromXamMenuItem(dg);

                UIHelper.CopyGridToClipboard(dg, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
                var clipboard = (string)System.Windows.Clipboard.GetData(DataFormats.CommaSeparatedValue);

                var datePrefix = DateTime.Now.ToString("yyyyMMdd_hhmmss", CultureInfo.InvariantCulture);
                var fileName = @"\minidbaexport_" + title.Replace(@"\", "_") + "_" + datePrefix + ".csv";
                if (!Directory.Exists(Settings.Default.ExcelOutputFolder))
                {
                    Directory.CreateDirectory(Settings.Default.ExcelOutputFolder);
                }
                string targetPath = Settings.Default.ExcelOutputFolder + fileName;
                targetPath = targetPath.Replace(@"\\", @"\");
                var sw = new StreamWriter(targetPath);
                sw.WriteLine(clipboard);
                sw.Close();
                System.Diagnostics.Process.Start(targetPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                App.EnqueueException(ex, "exportcsv");
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Export for a plain WPF DataGrid. Clearing the clipboard is tried up to 10 times, 10 ms
        /// apart, because another process can hold it open. Setting attempt to 10 ends the loop
        /// after the first success, and the sleep still runs once.
        /// </summary>
        public static void ExportCsv(System.Windows.Controls.DataGrid dg, string title)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    System.Windows.Clipboard.Clear();
                    attempt = 10;
                }
                catch
                {
                }
                Thread.Sleep(10);
            }
            // Select-all and the Copy command put the grid's contents, with the header, on the
            // clipboard in several formats, including CSV. Afterwards all cells are unselected, so
            // any earlier selection is lost. Failures in this part are not caught here.
            dg.SelectAllCells();
            dg.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
            ApplicationCommands.Copy.Execute(null, dg);
            dg.UnselectAllCells();

            try
            {
                var clipboard = (string)System.Windows.Clipboard.GetData(DataFormats.CommaSeparatedValue);

                var datePrefix = DateTime.Now.ToString("yyyyMMdd_hhmmss", CultureInfo.InvariantCulture);
                var fileName = @"\minidbaexport_" + title.Replace(@"\", "_") + "_" + datePrefix + ".csv";
                if (!Directory.Exists(Settings.Default.ExcelOutputFolder))
                {
                    Directory.CreateDirectory(Settings.Default.ExcelOutputFolder);
                }
                string targetPath = Settings.Default.ExcelOutputFolder + fileName;
                targetPath = targetPath.Replace(@"\\", @"\");
                var sw = new StreamWriter(targetPath);
                sw.WriteLine(clipboard);
                sw.Close();
                System.Diagnostics.Process.Start(targetPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                App.EnqueueException(ex, "exportcsv");
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Sets the range as given, max before min, with no adjustment for a zero or tiny maximum.
        /// </summary>
        public static void SetYAxisProperties(NumericYAxis axis, double min, double max, int minInterval)
        {
            axis.MaximumValue = max;
            axis.MinimumValue = min;
        }

        /// <summary>
        /// sets chart y axis range
        /// </summary>
        /// <remarks>
        /// Super stupid problem - when Maximum is set to 0, the chart has a ridiculously low yaxis so
        /// we need this method
        /// </remarks>
        public static void SetChartYaxisRange(double min, double max, Visiblox.Charts.Chart chart, bool allowTinyMaxY = false, bool logScale = false)
        {
            // Switching to log scale replaces the axis with a new LogarithmicAxis; settings on the
            // old axis are not carried over.
            if (logScale && !(chart.YAxis is Visiblox.Charts.LogarithmicAxis))
                chart.YAxis = new Visiblox.Charts.LogarithmicAxis();
            // The axis's existing DoubleRange is reused when it has one; otherwise a new one is
            // created.
            var yrange = chart.YAxis.Range == null ? new Visiblox.Charts.DoubleRange() : (Visiblox.Charts.DoubleRange)chart.YAxis.Range;
            yrange.Minimum = 0;

            // A maximum below 1 is raised to 1 unless tiny maxima are allowed. For example, max
            // 0.3 gives an axis of 0..1, or 0..0.3 when allowTinyMaxY is true.
            if (max < 1 && !allowTinyMaxY)
            {
                yrange.Maximum = 1;
            }
            else
            {
                yrange.Maximum = max;
            }
            // A log scale has no zero: it starts three decades below the maximum.
            if (logScale)
                yrange.Minimum = yrange.Maximum / 1000;
            // The range is assigned back to the axis, which a newly created DoubleRange needs
            // before it has any effect. On a log axis with max 500 the result is 0.5..500.
            chart.YAxis.Range = yrange;
        }
    }
}
