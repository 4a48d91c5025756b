/*
 * Builds Excel workbooks for the Reports view and chooses which performance snapshot report to
 * run. The alerts report copies three alert grids on the main window's enterprise view (history,
 * uncleared, current) into three worksheets, keeping only rows that match the instance combo, then
 * shows the workbook in the spreadsheet control. The worksheet helpers write at the row held in a
 * WorksheetPopulator's RowCounter, and FillAlertsWorksheet advances that counter for whatever its
 * caller writes next. The alerts report instead tracks its row in the shared _row field, which it
 * resets to 4 before each sheet's header.
 */
using Infragistics;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Grids;
using Infragistics.Documents.Excel;
using priteZaCommon;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Visiblox.Charts;
using CategoryAxis = Visiblox.Charts.CategoryAxis;
using ColumnSeries = Visiblox.Charts.ColumnSeries;
using Color = System.Drawing.Color;
using LinearAxis = Visiblox.Charts.LinearAxis;
using Series = Visiblox.Charts.Series;
using static quateRo.Helper;

namespace quateRo.View
{
    public partial class Reports
    {
        /// <summary>
        /// Writes an alerts table into a populator and leaves RowCounter two rows past the last
        /// alert row. With three alerts, the header goes on row 2, data on rows 3 to 5, the loop
        /// ends with RowCounter at 6, and the method returns with it at 8. With an empty list only
        /// the title and header are written and RowCounter ends at 5.
        /// </summary>
        private void FillAlertsWorksheet (WorksheetPopulator ws, List<Alert> alertsList)
        {
            var col = 0;
            // The title goes on whatever row the populator is already at, because RowCounter is
            // only forced to 2 on the next line.
            SetCellTextAndBg (ws, col, "ALERTS", _countersBackground);
            // The header row is fixed at 2 rather than following the title, so any cells already
            // on rows 2 and beyond are overwritten.
            ws.RowCounter = 2;
            ws.Worksheet.Rows[ws.RowCounter].Cells[col].Value = "Priority";
            ws.Worksheet.Rows[ws.RowCounter].Cells[col].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (_countersBackground), null, FillPatternStyle.Solid);
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 1].Value = "StartedTime";
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 1].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (_countersBackground), null, FillPatternStyle.Solid);
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 2].Value = "Status";
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 2].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (_countersBackground), null, FillPatternStyle.Solid);
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 3].Value = "Name";
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 3].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (_countersBackground), null, FillPatternStyle.Solid);
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 4].Value = "Description";
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 4].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (_countersBackground), null, FillPatternStyle.Solid);
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 5].Value = "StoppedTime";
            ws.Worksheet.Rows[ws.RowCounter].Cells[col + 5].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (_countersBackground), null, FillPatternStyle.Solid);
            ws.RowCounter++;
            col = 0;
            // Each alert takes one row in the same six-column order as the header above. The Name
            // column reads alert.Trigger.Name, so every alert needs a Trigger.
            foreach (var alert in alertsList)
            {
                ws.Worksheet.Rows[ws.RowCounter].Cells[col].Value = alert.Priority;
                ws.Worksheet.Rows[ws.RowCounter].Cells[col + 1].Value = alert.StartedTime;
                ws.Worksheet.Rows[ws.RowCounter].Cells[col + 2].Value = alert.Status;
                ws.Worksheet.Rows[ws.RowCounter].Cells[col + 3].Value = alert.Trigger.Name;
                ws.Worksheet.Rows[ws.RowCounter].Cells[col + 4].Value = alert.Description;
                ws.Worksheet.Rows[ws.RowCounter].Cells[col + 5].Value = alert.StoppedTime;
                ws.RowCounter++;
            }

            // The two extra increments leave a gap of blank rows before the next block the caller
            // writes through the same populator.
            ws.RowCounter++;
            ws.RowCounter++;
        }

        /// <summary>
        /// Returns the value of the first pair whose key equals dt exactly, tick for tick, or 0.0
        /// when no key matches. A stored value of 0 therefore looks the same as a missing date. The
        /// search is linear over the whole list.
        /// </summary>
        private double GetDoubleFromListKeyValPair (List<KeyValuePair<DateTime, double>> keyValuePairList, DateTime dt)
        {
            var ret = 0.0;
            var keyVals = keyValuePairList.Where (x => x.Key == dt);
            if (keyVals.Any ())
                ret = keyVals.First ().Value;
            return ret;
        }

        /// <summary>
        /// Restores the arrow cursor, re-enables the run button and hides the busy indicator.
        /// RunAlertsReport calls it from its catch block so a failed run does not leave the view
        /// locked in its busy state.
        /// </summary>
        private void ResetUi ()
        {
            Cursor = Cursors.Arrow;
            RunReportButton.IsEnabled = true;
            BusyIndicator1.IsBusy = false;
        }

        /// <summary>
        /// Writes text with a solid background fill into column col of the populator's current row.
        /// It does not move RowCounter.
        /// </summary>
        private void SetCellTextAndBg (WorksheetPopulator ws, int col, String txt, Color color,
            String formatString = null)
        {
            ws.Worksheet.Rows[ws.RowCounter].Cells[col].Value = txt;
            ws.Worksheet.Rows[ws.RowCounter].Cells[col].CellFormat.Fill =
                new CellFillPattern (new WorkbookColorInfo (color), null,
                    FillPatternStyle.Solid);
        }

        /// <summary>
        /// Writes a numeric value into the current row and applies an Excel number format only when
        /// one is given. With a null format the cell keeps the format it already had.
        /// </summary>
        private void SetCellValueAndFormat (WorksheetPopulator ws, int col, double txt, String formatString = null)
        {
            ws.Worksheet.Rows[ws.RowCounter].Cells[col].Value = txt;
            if (formatString != null)
            {
                ws.Worksheet.Rows[ws.RowCounter].Cells[col].CellFormat.FormatString = formatString;
            }
        }

        /// <summary>
        /// Fills a three-sheet workbook from the enterprise view's alert grids. The history is
        /// fetched and awaited before any grid is read, and the workbook is assigned to the
        /// spreadsheet control only when every sheet has been built without an exception.
        /// </summary>
        private async Task RunAlertsReport (InstanceType? instanceType)
        {
            try
            {
                _row = 0;
                await App.Mw.Enterprise1.GetAlertsHistory ();

                // The workbook is created in the format held in _workBookFormat.
                var source = new Workbook (_workBookFormat);
                var worksheet = source.Worksheets.Add ("History");
                worksheet.DisplayOptions.ShowGridlines = false;
                worksheet.Rows[0].Cells[0].Value = "Historic Alerts";
                // The fill is set on the row's own format, so the whole first row is grey, not
                // just the title cell.
                worksheet.Rows[0].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (Color.Gray), null,
                    FillPatternStyle.Solid);
                worksheet.Rows[1].Cells[0].Value = "Executed: " + DateTime.Now.ToShortDateString ();
                // The header goes on row 4, leaving rows 2 and 3 blank, so data starts on row 5.
                _row = 4;
                worksheet.Rows[_row].Cells[0].Value = "Priority";
                worksheet.Rows[_row].Cells[1].Value = "Time";
                worksheet.Rows[_row].Cells[2].Value = "Status";
                worksheet.Rows[_row].Cells[3].Value = "Instance";
                worksheet.Rows[_row].Cells[4].Value = "Type";
                worksheet.Rows[_row].Cells[5].Value = "Name";
                worksheet.Rows[_row].Cells[6].Value = "Description";
                worksheet.Rows[_row].Cells[7].Value = "Comment";
                // Widths are in characters. Column 6 (Description) is the widest at 60.
                worksheet.Columns[0].SetWidth (10, WorksheetColumnWidthUnit.Character);
                worksheet.Columns[1].SetWidth (16, WorksheetColumnWidthUnit.Character);
                worksheet.Columns[2].SetWidth (11, WorksheetColumnWidthUnit.Character);
                worksheet.Columns[3].SetWidth (30, WorksheetColumnWidthUnit.Character);
                worksheet.Columns[4].SetWidth (25, WorksheetColumnWidthUnit.Character);
                worksheet.Columns[5].SetWidth (25, WorksheetColumnWidthUnit.Character);
                worksheet.Columns[6].SetWidth (60, WorksheetColumnWidthUnit.Character);
                worksheet.Columns[7].SetWidth (30, WorksheetColumnWidthUnit.Character);
                _row++;
                var checkedAlerts = new List<Alert> ();
                foreach (Alert alert in App.Mw.Enterprise1.DataGridHistoricAlerts.ItemsSource)
                {
                    // The filter key is "Instance (InstanceType)" and must equal the combo text
                    // exactly. The text "All" keeps every alert.
                    var instanceText = $"{alert.Instance} ({alert.InstanceType})";
                    if (InstanceCombo.Text == "All" || InstanceCombo.Text == instanceText)
                        checkedAlerts.Add (alert);
                }

                // Each ItemsSource item is cast to Alert, so an item of any other type throws and
                // ends the report in the catch block.
                foreach (Alert alert in App.Mw.Enterprise1.DataGridHistoricAlerts.ItemsSource)
                {
                    var instanceText =
                        $"{alert.Instance} ({alert.InstanceType})";
                    if (InstanceCombo.Text == "All" || InstanceCombo.Text == instanceText)
                    {
                        worksheet.Rows[_row].Cells[0].Value = alert.Priority;
                        worksheet.Rows[_row].Cells[1].Value = alert.StartedTime;
                        worksheet.Rows[_row].Cells[2].Value = alert.Status;
                        worksheet.Rows[_row].Cells[3].Value = alert.Instance;
                        worksheet.Rows[_row].Cells[4].Value = alert.InstanceType;
                        worksheet.Rows[_row].Cells[5].Value = alert.Name;
                        worksheet.Rows[_row].Cells[6].Value = alert.Description.Trim();
                        // The null-conditional leaves the Comment cell empty when an alert has no
                        // comment.
                        worksheet.Rows[_row].Cells[7].Value = alert.Comment?.Trim();
                        // Every data row gets the same fixed height so multi-line descriptions
                        // have room to show.
                        worksheet.Rows[_row].Height = 300;
                        _row++;
                    }
                }

                // The Uncleared sheet drops the Type column, so it has seven columns with Name
                // moved to index 4, and its text is written untrimmed. Unlike History, it keeps
                // the default gridlines.
                var worksheetUncleared = source.Worksheets.Add ("Uncleared");
                worksheetUncleared.Rows[0].Cells[0].Value = "Uncleared Alerts";
                worksheetUncleared.Rows[0].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (Color.Gray), null,
                    FillPatternStyle.Solid);
                worksheetUncleared.Rows[1].Cells[0].Value = "Executed: " + DateTime.Now.ToShortDateString ();
                // Resetting _row gives this sheet the same layout as History: title on row 0, date
                // on row 1, header on row 4.
                _row = 4;
                worksheetUncleared.Rows[_row].Cells[0].Value = "Priority";
                worksheetUncleared.Rows[_row].Cells[1].Value = "Time";
                worksheetUncleared.Rows[_row].Cells[2].Value = "Status";
                worksheetUncleared.Rows[_row].Cells[3].Value = "Instance";
                worksheetUncleared.Rows[_row].Cells[4].Value = "Name";
                worksheetUncleared.Rows[_row].Cells[5].Value = "Description";
                worksheetUncleared.Rows[_row].Cells[6].Value = "Comment";
                worksheetUncleared.Columns[0].SetWidth (10, WorksheetColumnWidthUnit.Character);
                worksheetUncleared.Columns[1].SetWidth (16, WorksheetColumnWidthUnit.Character);
                worksheetUncleared.Columns[2].SetWidth (11, WorksheetColumnWidthUnit.Character);
                worksheetUncleared.Columns[3].SetWidth (30, WorksheetColumnWidthUnit.Character);
                worksheetUncleared.Columns[4].SetWidth (25, WorksheetColumnWidthUnit.Character);
                worksheetUncleared.Columns[5].SetWidth (60, WorksheetColumnWidthUnit.Character);
                worksheetUncleared.Columns[6].SetWidth (30, WorksheetColumnWidthUnit.Character);
                _row++;
                // Uses the same instance filter as History, applied to UnclearedAlertsGrid.
                foreach (Alert alert in App.Mw.Enterprise1.UnclearedAlertsGrid.ItemsSource)
                {
                    var instanceText = $"{alert.Instance} ({alert.InstanceType})";
                    if (InstanceCombo.Text == "All" || InstanceCombo.Text == instanceText)
                    {
                        worksheetUncleared.Rows[_row].Cells[0].Value = alert.Priority;
                        worksheetUncleared.Rows[_row].Cells[1].Value = alert.StartedTime;
                        worksheetUncleared.Rows[_row].Cells[2].Value = alert.Status;
                        worksheetUncleared.Rows[_row].Cells[3].Value = alert.Instance;
                        worksheetUncleared.Rows[_row].Cells[4].Value = alert.Name;
                        worksheetUncleared.Rows[_row].Cells[5].Value = alert.Description;
                        worksheetUncleared.Rows[_row].Cells[6].Value = alert.Comment;
                        worksheetUncleared.Rows[_row].Height = 300;
                        _row++;
                    }
                }

                // The Current sheet has the same seven-column layout and widths as Uncleared but
                // reads DataGridCurrentAlerts.
                var worksheetCurrent = source.Worksheets.Add ("Current");
                worksheetCurrent.Rows[0].Cells[0].Value = "Current Alerts";
                worksheetCurrent.Rows[0].CellFormat.Fill = new CellFillPattern (new WorkbookColorInfo (Color.Gray), null,
                    FillPatternStyle.Solid);
                worksheetCurrent.Rows[1].Cells[0].Value = "Executed: " + DateTime.Now.ToShortDateString ();
                _row = 4;
                worksheetCurrent.Rows[_row].Cells[0].Value = "Priority";
                worksheetCurrent.Rows[_row].Cells[1].Value = "Time";
                worksheetCurrent.Rows[_row].Cells[2].Value = "Status";
                worksheetCurrent.Rows[_row].Cells[3].Value = "Instance";
                worksheetCurrent.Rows[_row].Cells[4].Value = "Name";
                worksheetCurrent.Rows[_row].Cells[5].Value = "Description";
                worksheetCurrent.Rows[_row].Cells[6].Value = "Comment";
                worksheetCurrent.Columns[0].SetWidth (10, WorksheetColumnWidthUnit.Character);
                worksheetCurrent.Columns[1].SetWidth (16, WorksheetColumnWidthUnit.Character);
                worksheetCurrent.Columns[2].SetWidth (11, WorksheetColumnWidthUnit.Character);
                worksheetCurrent.Columns[3].SetWidth (30, WorksheetColumnWidthUnit.Character);
                worksheetCurrent.Columns[4].SetWidth (25, WorksheetColumnWidthUnit.Character);
                worksheetCurrent.Columns[5].SetWidth (60, WorksheetColumnWidthUnit.Character);
                worksheetCurrent.Columns[6].SetWidth (30, WorksheetColumnWidthUnit.Character);
                _row++;
                foreach (Alert alert in App.Mw.Enterprise1.DataGridCurrentAlerts.ItemsSource)
                {
                    var instanceText = $"{alert.Instance} ({alert.InstanceType})";
                    if (InstanceCombo.Text == "All" || InstanceCombo.Text == instanceText)
                    {
                        worksheetCurrent.Rows[_row].Cells[0].Value = alert.Priority;
                        worksheetCurrent.Rows[_row].Cells[1].Value = alert.StartedTime;
                        worksheetCurrent.Rows[_row].Cells[2].Value = alert.Status;
                        worksheetCurrent.Rows[_row].Cells[3].Value = alert.Instance;
                        worksheetCurrent.Rows[_row].Cells[4].Value = alert.Name;
                        worksheetCurrent.Rows[_row].Cells[5].Value = alert.Description;
                        worksheetCurrent.Rows[_row].Cells[6].Value = alert.Comment;
                        worksheetCurrent.Rows[_row].Height = 300;
                        _row++;
                    }
                }

                // Assigning the workbook is what shows the report.
                SpreadsheetControl.Workbook = source;
            }
            catch (Exception ex)
            {
                // The exception is queued for the app, logged and followed by a UI reset, then
                // swallowed. The awaiting caller therefore completes normally and the spreadsheet
                // control keeps its previous workbook.
                App.EnqueueException (ex, "RunAlertsReport");
                logger.Error (ex);
                ResetUi ();
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of the view model behind the selected instance name.
        /// SqlServerVMDt and DesktopAzureDbVM share the SQL report, while MySQL and PostgreSQL each
        /// have their own. A null view model, or one of any other type, runs no report.
        /// </summary>
        private async Task RunPerformanceSnapshotReport()
        {
            var vm = GetVmFromInstanceName (InstanceCombo.Text);
            if (vm is SqlServerVMDt || vm is DesktopAzureDbVM)
            {
                await RunSqlPerformanceSnapshotReport();
            }

            if (vm is MySqlServerVmDt)
            {
                await RunMySqlPerformanceSnapshotReport();
            }

            if (vm is PgServerVmDt)
            {
                await RunPgPerformanceSnapshotReport();
            }
        }
    }
}
