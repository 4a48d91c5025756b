/*
 * Builds history workbooks for MySQL/MariaDB and PostgreSQL servers from the history data already
 * loaded, and shows them in the spreadsheet control. Each report first adds a connections sheet
 * through FillHistoryConnectionsWorksheet. It then adds an active and a blocking sessions sheet,
 * whose rows reuse the snapshot report's session writers plus a time column and a statement
 * column; the MySQL report also adds a deadlocks sheet. Statements are looked up in the history's
 * master list by index, falling back to each session's own text. Any exception is queued and
 * logged, and the elapsed time is tracked after either outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;
using Infragistics.Documents.Excel;
using priteZaCommon.DTO;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.Pg;

namespace quateRo.View
{
    public partial class Reports : UserControl
    {
        /// <summary>
        /// Builds the history workbook of a MySQL/MariaDB server from the history loaded in the
        /// history view: connections over time, the logged active and blocking sessions and the
        /// deadlocks.
        /// </summary>
        private async Task RunMySqlHistoryReport()
        {
            App.TrackEvent("RunMySqlHistoryReport");
            var sw = Stopwatch.StartNew();
            try
            {
                // Every sheet below reads from this one reference.
                var history = MySqlHistoryData;
                var wb = new Workbook(_workBookFormat);
                FillHistoryConnectionsWorksheet(new WorksheetPopulator(wb.Worksheets.Add("Server")), "MYSQL HISTORY", history);

                // The session columns are those of the snapshot report, followed by the sample
                // time and the statement.
                void FillSessions(string sheetName, string title, List<MySqlSession> sessions)
                {
                    var targetWs = new WorksheetPopulator(wb.Worksheets.Add(sheetName));
                    var ws = targetWs.Worksheet;
                    SetCellTextAndBg(targetWs, 0, title, _countersBackground);
                    // The session writers work on the class's rowCounter field rather than on the
                    // populator's RowCounter, so it is reset to row 2 for each sheet before that
                    // sheet's header row is written.
                    rowCounter = 2;
                    WriteMySqlSessionsHeaderRow(ws);
                    // For MySQL the snapshot header fills the columns before 18, so time and
                    // statement take columns 18 and 19.
                    ws.Rows[rowCounter].Cells[18].Value = "Time";
                    ws.Rows[rowCounter].Cells[19].Value = "Sql";
                    ws.Columns[18].Width = _timeColWidth;
                    foreach (var session in sessions)
                    {
                        WriteMySqlSession(_rowHeight, ws, session);
                        ws.Rows[rowCounter].Cells[18].Value = session.TimeX;
                        // The statement cell is left-aligned through PopulateCell, and its text
                        // comes from the master list when the session's SqlIndex points into it.
                        PopulateCell(GetHistoryStatement(history.SqlStatementMasterList, session.SqlIndex, session.SqlText),
                            rowCounter, 19, null, _left, ws);
                    }
                }

                FillSessions("ActiveSql", "ACTIVE SQL", history.ActiveQueriesList);
                FillSessions("BlockingSql", "BLOCKING SQL", history.BlockingQueriesList);

                // The deadlocks sheet writes through the populator's own RowCounter: the title,
                // then the header at row 2 and one row per deadlock from row 3.
                var wsDeadlocks = new WorksheetPopulator(wb.Worksheets.Add("Deadlocks"));
                SetCellTextAndBg(wsDeadlocks, 0, "DEADLOCKS", _countersBackground);
                wsDeadlocks.Worksheet.Columns[0].Width = _timeColWidth;
                wsDeadlocks.RowCounter = 2;
                SetCellTextAndBg(wsDeadlocks, 0, "Time", _countersBackground);
                SetCellTextAndBg(wsDeadlocks, 1, "Deadlock", _countersBackground);
                wsDeadlocks.RowCounter++;
                foreach (var deadlock in history.DeadlockList)
                {
                    wsDeadlocks.Worksheet.Rows[wsDeadlocks.RowCounter].Cells[0].Value = deadlock.Time;
                    wsDeadlocks.Worksheet.Rows[wsDeadlocks.RowCounter].Cells[1].Value = deadlock.DeadlockInfo;
                    wsDeadlocks.RowCounter++;
                }

                // The workbook reaches the control only after every sheet is filled; if anything
                // throws first, the control keeps its previous workbook.
                SpreadsheetControl.Workbook = wb;
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex);
                logger.Error(ex);
            }
            // Outside the try, so the timing is reported whether the workbook was built or an
            // exception was caught.
            App.TrackEvent("Complete-history report", null, Helper.GetMetricsDic(sw));
        }

        /// <summary>
        /// Builds the history workbook of a PostgreSQL server from the history loaded in the history
        /// view: connections over time and the logged active and blocking sessions.
        /// </summary>
        private async Task RunPgHistoryReport()
        {
            App.TrackEvent("RunPgHistoryReport");
            var sw = Stopwatch.StartNew();
            try
            {
                var history = PgHistoryData;
                var wb = new Workbook(_workBookFormat);
                // Same layout as the MySQL report, without a deadlocks sheet.
                FillHistoryConnectionsWorksheet(new WorksheetPopulator(wb.Worksheets.Add("Server")), "POSTGRES HISTORY", history);

                void FillSessions(string sheetName, string title, List<PgStatActivity> sessions)
                {
                    var targetWs = new WorksheetPopulator(wb.Worksheets.Add(sheetName));
                    var ws = targetWs.Worksheet;
                    SetCellTextAndBg(targetWs, 0, title, _countersBackground);
                    rowCounter = 2;
                    WritePgSessionsHeaderRow(ws);
                    // The PostgreSQL session header ends one column earlier, so time and statement
                    // go in columns 17 and 18.
                    ws.Rows[rowCounter].Cells[17].Value = "Time";
                    ws.Rows[rowCounter].Cells[18].Value = "Sql";
                    ws.Columns[17].Width = _timeColWidth;
                    foreach (var session in sessions)
                    {
                        WritePgSession(_rowHeight, ws, session);
                        ws.Rows[rowCounter].Cells[17].Value = session.TimeX;
                        // A PostgreSQL session falls back to its query text when its SqlIndex
                        // misses the master list.
                        PopulateCell(GetHistoryStatement(history.SqlStatementMasterList, session.SqlIndex, session.query),
                            rowCounter, 18, null, _left, ws);
                    }
                }

                FillSessions("ActiveSql", "ACTIVE SQL", history.ActiveQueriesList);
                FillSessions("BlockingSql", "BLOCKING SQL", history.BlockingQueriesList);

                SpreadsheetControl.Workbook = wb;
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex);
                logger.Error(ex);
            }
            App.TrackEvent("Complete-history report", null, Helper.GetMetricsDic(sw));
        }

        /// <summary>
        /// Writes the title, then from row 2 one row per sample of ListAllConnections: the time and
        /// the connection count.
        /// </summary>
        private void FillHistoryConnectionsWorksheet(WorksheetPopulator targetWs, string title, HistoryDataBase history)
        {
            SetCellTextAndBg(targetWs, 0, title, _countersBackground);
            // Column 0 holds the sample times and column 1 the right-aligned counts.
            targetWs.Worksheet.Columns[0].Width = _timeColWidth;
            targetWs.Worksheet.Columns[0].CellFormat.Alignment = HorizontalCellAlignment.Left;
            targetWs.Worksheet.Columns[1].Width = _numericColWidth;
            targetWs.Worksheet.Columns[1].CellFormat.Alignment = HorizontalCellAlignment.Right;
            targetWs.RowCounter = 2;
            SetCellTextAndBg(targetWs, 0, "Time", _countersBackground);
            SetCellTextAndBg(targetWs, 1, "All Connections", _countersBackground);
            // Steps past the header row, so the first sample lands on row 3; each entry's Key is
            // its time and its Value the connection count, shown with the "#" format as a whole
            // number.
            targetWs.RowCounter++;
            foreach (var entry in history.ListAllConnections)
            {
                targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[0].Value = entry.Key;
                SetCellValueAndFormat(targetWs, 1, entry.Value, "#");
                targetWs.RowCounter++;
            }
        }

        /// <summary>
        /// A logged session's statement is held once in the history's master list at its SqlIndex;
        /// a history without that entry gives the session's own text.
        /// </summary>
        private static string GetHistoryStatement(List<string> statementMasterList, int sqlIndex, string ownText)
        {
            // Example: with a master list of three statements, an index of 2 gives the third
            // statement, while -1 or 3 gives ownText.
            return sqlIndex >= 0 && sqlIndex < statementMasterList.Count ? statementMasterList[sqlIndex] : ownText;
        }
    }
}
