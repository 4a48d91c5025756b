/*
 * Builds and saves the report spreadsheets shown in the Reports view. Header writers fill the row
 * that the shared rowCounter field currently points at, and each detail writer first advances
 * rowCounter and then fills one row through PopulateCell. A caller therefore writes one header and
 * then makes one detail call per record, and the header and detail column positions have to match.
 * LoadSpreadsheet copies a DataGrid through the clipboard as CSV and parses it back into a new
 * workbook for SpreadsheetControl. SaveExcelFile writes that workbook as xlsx, or writes its first
 * sheet as CSV through SaveCsv.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Documents.Excel;
using priteZaCommon.DTO.Sql;
using Microsoft.Win32;
using NLog;
using quateRo.Properties;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for Reports.xaml
    /// </summary>
    public partial class Reports
    {

        #region Write Header Rows


        /// <summary>
        /// Writes the 14 column titles for WriteSession on the current rowCounter row and does not
        /// advance it, so the first WriteSession call puts its data on the next row.
        /// </summary>
        private void WriteSessionsHeaderRow(Worksheet wsSess)
        {
            // The fill is set on the row's own format, so the whole header row is shaded and not
            // only the cells that get a title.
            wsSess.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null,
                FillPatternStyle.Solid);
            wsSess.Rows[rowCounter].Cells[0].Value = "SessionId";
            wsSess.Rows[rowCounter].Cells[1].Value = "Status";
            wsSess.Rows[rowCounter].Cells[2].Value = "Database";
            wsSess.Rows[rowCounter].Cells[3].Value = "Login";
            wsSess.Rows[rowCounter].Cells[4].Value = "Open Trans";
            // The numeric columns 4 to 8 get right-aligned titles so they line up with the values
            // WriteSession writes with _right.
            wsSess.Rows[rowCounter].Cells[4].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[5].Value = "Cpu Ms";
            wsSess.Rows[rowCounter].Cells[5].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[6].Value = "Mem Used";
            wsSess.Rows[rowCounter].Cells[6].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[7].Value = "Reads";
            wsSess.Rows[rowCounter].Cells[7].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[8].Value = "Writes";
            wsSess.Rows[rowCounter].Cells[8].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[9].Value = "Last Request End";
            wsSess.Rows[rowCounter].Cells[10].Value = "Start Time";
            wsSess.Rows[rowCounter].Cells[11].Value = "Host";
            wsSess.Rows[rowCounter].Cells[12].Value = "Program";
            wsSess.Rows[rowCounter].Cells[13].Value = "SQL";
        }

        /// <summary>
        /// Writes the 14 titles that match WriteBlockingSession column for column; the blocking
        /// spid sits at index 1, which shifts every later column one place right of the plain
        /// sessions layout.
        /// </summary>
        private void WriteBlockingSessionsHeaderRow(Worksheet wsSess)
        {
            wsSess.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null,
                FillPatternStyle.Solid);
            wsSess.Rows[rowCounter].Cells[0].Value = "SessionId";
            wsSess.Rows[rowCounter].Cells[1].Value = "Blocking Session";
            wsSess.Rows[rowCounter].Cells[2].Value = "Status";
            wsSess.Rows[rowCounter].Cells[3].Value = "Database";
            wsSess.Rows[rowCounter].Cells[4].Value = "Login";
            wsSess.Rows[rowCounter].Cells[5].Value = "Open Tran Count";
            wsSess.Rows[rowCounter].Cells[6].Value = "Cpu Time";
            wsSess.Rows[rowCounter].Cells[6].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[7].Value = "Reads";
            wsSess.Rows[rowCounter].Cells[7].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[8].Value = "Writes";
            wsSess.Rows[rowCounter].Cells[8].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[9].Value = "Mem Usage";
            wsSess.Rows[rowCounter].Cells[9].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[10].Value = "Last Request End Time";
            wsSess.Rows[rowCounter].Cells[11].Value = "Host";
            wsSess.Rows[rowCounter].Cells[12].Value = "Program";
            wsSess.Rows[rowCounter].Cells[13].Value = "SQL";
        }

        #endregion



        #region Write Detail Rows

        /// <summary>
        /// Advances rowCounter and then writes one SQL Server blocking-session row in the
        /// WriteBlockingSessionsHeaderRow layout; each call adds exactly one row below the previous
        /// one.
        /// </summary>
        private void WriteBlockingSession(int rowHeight, Worksheet wsSess, SessionRequest session)
        {
            // Incrementing before writing keeps the header row, which was written at the old
            // rowCounter, from being overwritten.
            rowCounter++;
            // Every detail row takes the caller's height, so a single value keeps all data rows
            // uniform.
            wsSess.Rows[rowCounter].Height = rowHeight;

            PopulateCell(session.SessionId.ToString(), rowCounter, 0, null, _left, wsSess);
            PopulateCell(session.BlockingSpid.ToString(), rowCounter, 1, null, _left, wsSess);
            PopulateCell(session.SessionStatus.ToString(), rowCounter, 2, null, _left, wsSess);
            PopulateCell(session.DbName.ToString(), rowCounter, 3, null, _left, wsSess);
            PopulateCell(session.Login.ToString(), rowCounter, 4, null, _left, wsSess);
            // Counts and measures from column 5 through 9 use _right, matching the right-aligned
            // titles.
            PopulateCell(session.SessionOpenTranCount.ToString(), rowCounter, 5, null, _right, wsSess);
            PopulateCell(session.SessionCpuTime.ToString(), rowCounter, 6, null, _right, wsSess);
            PopulateCell(session.SessionReads.ToString(), rowCounter, 7, null, _right, wsSess);
            PopulateCell(session.SessionWrites.ToString(), rowCounter, 8, null, _right, wsSess);
            PopulateCell(session.SessionMemUsage.ToString(), rowCounter, 9, null, _right, wsSess);
            PopulateCell(session.LastRequestEndTime.ToString(), rowCounter, 10, null, _right, wsSess);
            PopulateCell(session.Host.ToString(), rowCounter, 11, null, _left, wsSess);
            PopulateCell(session.Program.ToString(), rowCounter, 12, null, _left, wsSess);
            PopulateCell(session.Query.ToString(), rowCounter, 13, null, _left, wsSess);
        }

        /// <summary>
        /// Writes seven columns of a MySQL session in the order conn_id, thd_id, command, user,
        /// waiting_pid, current_statement, last_statement, after advancing rowCounter by one.
        /// </summary>
        private void WriteMySqlBlockingSession(int rowHeight, Worksheet wsSess, priteZaCommon.Model.MySql.MySqlSession session)
        {
            rowCounter++;
            wsSess.Rows[rowCounter].Height = rowHeight;

            PopulateCell(session.conn_id.ToString(), rowCounter, 0, null, _left, wsSess);
            PopulateCell(session.thd_id.ToString(), rowCounter, 1, null, _left, wsSess);
            PopulateCell(session.command.ToString(), rowCounter, 2, null, _left, wsSess);
            PopulateCell(session.user.ToString(), rowCounter, 3, null, _left, wsSess);
            PopulateCell(session.waiting_pid.ToString(), rowCounter, 4, null, _left, wsSess);
            PopulateCell(session.current_statement.ToString(), rowCounter, 5, null, _right, wsSess);
            PopulateCell(session.last_statement.ToString(), rowCounter, 6, null, _right, wsSess);
        }


        /// <summary>
        /// Writes the 23 titles for the SQL Server requests layout used by WriteRequest, from
        /// Session Id at index 0 to SQL at index 22.
        /// </summary>
        private void WriteRequestsHeaderRow(Worksheet wsSess)
        {
            wsSess.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null,
                FillPatternStyle.Solid);
            wsSess.Rows[rowCounter].Cells[0].Value = "Session Id";
            wsSess.Rows[rowCounter].Cells[1].Value = "Request Id";
            wsSess.Rows[rowCounter].Cells[2].Value = "Blocked By";
            wsSess.Rows[rowCounter].Cells[3].Value = "Open Tran Count";
            wsSess.Rows[rowCounter].Cells[4].Value = "Database";
            wsSess.Rows[rowCounter].Cells[5].Value = "Status";
            wsSess.Rows[rowCounter].Cells[6].Value = "Command";
            wsSess.Rows[rowCounter].Cells[7].Value = "Wait Type";
            wsSess.Rows[rowCounter].Cells[8].Value = "Wait Time";
            wsSess.Rows[rowCounter].Cells[8].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[9].Value = "Last Wait Type";
            wsSess.Rows[rowCounter].Cells[10].Value = "Start Time";
            wsSess.Rows[rowCounter].Cells[11].Value = "Scheduler Id";
            wsSess.Rows[rowCounter].Cells[12].Value = "Cpu Time";
            wsSess.Rows[rowCounter].Cells[12].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[13].Value = "Reads";
            wsSess.Rows[rowCounter].Cells[13].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[14].Value = "Writes";
            wsSess.Rows[rowCounter].Cells[14].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[15].Value = "Logical Reads";
            wsSess.Rows[rowCounter].Cells[15].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[16].Value = "Total Elapsed Time";
            wsSess.Rows[rowCounter].Cells[16].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[17].Value = "Row Count";
            wsSess.Rows[rowCounter].Cells[17].CellFormat.Alignment = HorizontalCellAlignment.Right;
            // This title is explicitly left-aligned, although WriteRequest writes
            // GrantedQueryMemory with _right.
            wsSess.Rows[rowCounter].Cells[18].Value = "Granted Query Mem";
            wsSess.Rows[rowCounter].Cells[18].CellFormat.Alignment = HorizontalCellAlignment.Left;
            wsSess.Rows[rowCounter].Cells[19].Value = "Login";
            wsSess.Rows[rowCounter].Cells[20].Value = "Program";
            wsSess.Rows[rowCounter].Cells[21].Value = "Host";
            wsSess.Rows[rowCounter].Cells[22].Value = "SQL";

        }


        /// <summary>
        /// Writes the 18 titles for WriteMySqlSession, from Conn Id at index 0 to Blocking Connid
        /// at index 17.
        /// </summary>
        private void WriteMySqlSessionsHeaderRow(Worksheet wsSess)
        {
            wsSess.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null,
                FillPatternStyle.Solid);
            wsSess.Rows[rowCounter].Cells[0].Value = "Conn Id";
            wsSess.Rows[rowCounter].Cells[1].Value = "Thread Id";
            wsSess.Rows[rowCounter].Cells[2].Value = "Waiting Conn";
            wsSess.Rows[rowCounter].Cells[3].Value = "Command";
            wsSess.Rows[rowCounter].Cells[4].Value = "User";
            wsSess.Rows[rowCounter].Cells[5].Value = "Current Statement";
            wsSess.Rows[rowCounter].Cells[6].Value = "Last Statement";
            wsSess.Rows[rowCounter].Cells[7].Value = "Statement Latency Ms";
            wsSess.Rows[rowCounter].Cells[8].Value = "Trx State";
            wsSess.Rows[rowCounter].Cells[8].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[9].Value = "Tmp Tables";
            wsSess.Rows[rowCounter].Cells[10].Value = "Tmp Disk Tables";
            wsSess.Rows[rowCounter].Cells[11].Value = "Rows Affected";
            wsSess.Rows[rowCounter].Cells[12].Value = "Rows Examined";
            wsSess.Rows[rowCounter].Cells[12].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[13].Value = "Rows sent";
            wsSess.Rows[rowCounter].Cells[13].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[14].Value = "Last Wait";
            wsSess.Rows[rowCounter].Cells[14].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[15].Value = "Last Wait Latency";
            wsSess.Rows[rowCounter].Cells[15].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[16].Value = "Full Scan";
            wsSess.Rows[rowCounter].Cells[16].CellFormat.Alignment = HorizontalCellAlignment.Right;
            wsSess.Rows[rowCounter].Cells[17].Value = "Blocking Connid";
            wsSess.Rows[rowCounter].Cells[17].CellFormat.Alignment = HorizontalCellAlignment.Right;

        }


        /// <summary>
        /// Writes the 17 PostgreSQL titles using the raw field names of the activity record, in the
        /// same order WritePgSession fills them.
        /// </summary>
        private void WritePgSessionsHeaderRow(Worksheet wsSess)
        {
            wsSess.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null,
                FillPatternStyle.Solid);
            wsSess.Rows[rowCounter].Cells[0].Value = "pid";
            wsSess.Rows[rowCounter].Cells[1].Value = "blockedspids";
            wsSess.Rows[rowCounter].Cells[2].Value = "blocking_pid";
            wsSess.Rows[rowCounter].Cells[3].Value = "datname";
            wsSess.Rows[rowCounter].Cells[4].Value = "elapsed";
            wsSess.Rows[rowCounter].Cells[5].Value = "query";
            wsSess.Rows[rowCounter].Cells[6].Value = "query_start";
            wsSess.Rows[rowCounter].Cells[7].Value = "state";
            wsSess.Rows[rowCounter].Cells[8].Value = "state_change";
            wsSess.Rows[rowCounter].Cells[9].Value = "usename";
            wsSess.Rows[rowCounter].Cells[10].Value = "client_hostname";
            wsSess.Rows[rowCounter].Cells[11].Value = "client_addr";
            wsSess.Rows[rowCounter].Cells[12].Value = "client_port";
            wsSess.Rows[rowCounter].Cells[13].Value = "wait_event";
            wsSess.Rows[rowCounter].Cells[14].Value = "wait_event_type";
            wsSess.Rows[rowCounter].Cells[15].Value = "application_name";
            wsSess.Rows[rowCounter].Cells[16].Value = "xact_start";


        }


        /// <summary>
        /// Advances rowCounter and fills one request row across columns 0 to 22 in the
        /// WriteRequestsHeaderRow layout.
        /// </summary>
        private void WriteRequest(int rowHeight, Worksheet wsSess, SessionRequest session)
        {
            rowCounter++;
            wsSess.Rows[rowCounter].Height = rowHeight;
            PopulateCell(session.SessionId.ToString(), rowCounter, 0, null, _left, wsSess);
            PopulateCell(session.RequestId.ToString(), rowCounter, 1, null, _left, wsSess);
            PopulateCell(session.BlockingSpid.ToString(), rowCounter, 2, null, _left, wsSess);
            PopulateCell(session.OpenTranCount.ToString(), rowCounter, 3, null, _right, wsSess);
            PopulateCell(session.DbName.ToString(), rowCounter, 4, null, _left, wsSess);
            PopulateCell(session.Status.ToString(), rowCounter, 5, null, _left, wsSess);
            PopulateCell(session.Command.ToString(), rowCounter, 6, null, _left, wsSess);
            PopulateCell(session.WaitType.ToString(), rowCounter, 7, null, _left, wsSess);
            PopulateCell(session.WaitTime.ToString(), rowCounter, 8, null, _right, wsSess);
            PopulateCell(session.LastWaitType.ToString(), rowCounter, 9, null, _left, wsSess);
            PopulateCell(session.StartTime.ToString(), rowCounter, 10, null, _left, wsSess);
            PopulateCell(session.SchedulerId.ToString(), rowCounter, 11, null, _left, wsSess);
            PopulateCell(session.CpuTime.ToString(), rowCounter, 12, null, _right, wsSess);
            PopulateCell(session.Reads.ToString(), rowCounter, 13, null, _right, wsSess);
            PopulateCell(session.Writes.ToString(), rowCounter, 14, null, _right, wsSess);
            PopulateCell(session.LogicalReads.ToString(), rowCounter, 15, null, _right, wsSess);
            PopulateCell(session.TotalElapsedTime.ToString(), rowCounter, 16, null, _right, wsSess);
            PopulateCell(session.RowCount.ToString(), rowCounter, 17, null, _right, wsSess);
            PopulateCell(session.GrantedQueryMemory.ToString(), rowCounter, 18, null, _right, wsSess);
            PopulateCell(session.Login.ToString(), rowCounter, 19, null, _left, wsSess);
            PopulateCell(session.Program.ToString(), rowCounter, 20, null, _left, wsSess);
            PopulateCell(session.Host.ToString(), rowCounter, 21, null, _left, wsSess);
            // Only the first 50 characters of the query text are written; for example, a
            // 120-character statement keeps characters 0 through 49, and a statement of 50
            // characters or fewer is written whole.
            if (session.Query.Length > 50)
            {
                PopulateCell(session.Query.Substring(0, 50), rowCounter, 22, null, _left, wsSess);
            }
            else
            {
                PopulateCell(session.Query, rowCounter, 22, null, _left, wsSess);
            }
        }

        /// <summary>
        /// Advances rowCounter and writes one PostgreSQL activity row in the 17-column order set by
        /// WritePgSessionsHeaderRow.
        /// </summary>
        private void WritePgSession(int rowHeight, Worksheet wsSess, priteZaCommon.Model.Pg.PgStatActivity session)
        {
            rowCounter++;
            wsSess.Rows[rowCounter].Height = rowHeight;
            PopulateCell(session.pid.ToString(), rowCounter, 0, null, _left, wsSess);
            // The null-conditional calls on blockedspids, client_addr and application_name pass
            // null instead of throwing when those fields are empty; the plain string fields are
            // passed as they are.
            PopulateCell(session.blockedspids?.ToString(), rowCounter, 1, null, _left, wsSess);
            PopulateCell(session.blocking_pid.ToString(), rowCounter, 2, null, _left, wsSess);
            PopulateCell(session.datname, rowCounter, 3, null, _right, wsSess);
            PopulateCell(session.elapsed.ToString(), rowCounter, 4, null, _right, wsSess);
            PopulateCell(session.query, rowCounter, 5, null, _right, wsSess);
            PopulateCell(session.query_start.ToString(), rowCounter, 6, null, _right, wsSess);
            PopulateCell(session.state, rowCounter, 7, null, _right, wsSess);
            PopulateCell(session.state_change.ToString(), rowCounter, 8, null, _right, wsSess);
            PopulateCell(session.usename, rowCounter, 9, null, _right, wsSess);
            PopulateCell(session.client_hostname, rowCounter, 10, null, _left, wsSess);
            PopulateCell(session.client_addr?.ToString(), rowCounter, 11, null, _left, wsSess);
            PopulateCell(session.client_port.ToString(), rowCounter, 12, null, _right, wsSess);
            PopulateCell(session.wait_event, rowCounter, 13, null, _right, wsSess);
            PopulateCell(session.wait_event_type, rowCounter, 14, null, _right, wsSess);
            PopulateCell(session.application_name?.ToString(), rowCounter, 15, null, _right, wsSess);
            PopulateCell(session.xact_start.ToString(), rowCounter, 16, null, _right, wsSess);
        }

        /// <summary>
        /// Advances rowCounter and writes one MySQL session row of 18 columns matching
        /// WriteMySqlSessionsHeaderRow.
        /// </summary>
        private void WriteMySqlSession(int rowHeight, Worksheet wsSess, priteZaCommon.Model.MySql.MySqlSession session)
        {
            rowCounter++;
            wsSess.Rows[rowCounter].Height = rowHeight;
            PopulateCell(session.conn_id.ToString(), rowCounter, 0, null, _left, wsSess);
            PopulateCell(session.thd_id.ToString(), rowCounter, 1, null, _left, wsSess);
            // waiting_pid goes through ?. so an empty value becomes a null argument instead of an
            // exception.
            PopulateCell(session.waiting_pid?.ToString(), rowCounter, 2, null, _left, wsSess);
            PopulateCell(session.command, rowCounter, 3, null, _left, wsSess);
            PopulateCell(session.user, rowCounter, 4, null, _left, wsSess);
            PopulateCell(session.current_statement, rowCounter, 5, null, _right, wsSess);
            PopulateCell(session.last_statement, rowCounter, 6, null, _right, wsSess);
            PopulateCell(session.statement_latency_ms.ToString(), rowCounter, 7, null, _right, wsSess);
            PopulateCell(session.trx_state, rowCounter, 8, null, _right, wsSess);
            PopulateCell(session.tmp_tables.ToString(), rowCounter, 9, null, _right, wsSess);
            PopulateCell(session.tmp_disk_tables.ToString(), rowCounter, 10, null, _right, wsSess);
            PopulateCell(session.rows_affected.ToString(), rowCounter, 11, null, _right, wsSess);
            PopulateCell(session.rows_examined.ToString(), rowCounter, 12, null, _right, wsSess);
            PopulateCell(session.rows_sent.ToString(), rowCounter, 13, null, _right, wsSess);
            PopulateCell(session.last_wait, rowCounter, 14, null, _right, wsSess);
            PopulateCell(session.last_wait_latency.ToString(), rowCounter, 15, null, _right, wsSess);
            PopulateCell(session.full_scan, rowCounter, 16, null, _right, wsSess);
            PopulateCell(session.blocking_connid.ToString(), rowCounter, 17, null, _right, wsSess);
        }


        /// <summary>
        /// Advances rowCounter and writes one SQL Server session row in the 14-column
        /// WriteSessionsHeaderRow layout; memory usage is at index 6, before reads and writes.
        /// </summary>
        private void WriteSession(int rowHeight, Worksheet wsSess, SessionRequest session)
        {
            rowCounter++;
            wsSess.Rows[rowCounter].Height = rowHeight;

            PopulateCell(session.SessionId.ToString(), rowCounter, 0, null, _left, wsSess);
            PopulateCell(session.SessionStatus.ToString(), rowCounter, 1, null, _left, wsSess);
            PopulateCell(session.DbName.ToString(), rowCounter, 2, null, _left, wsSess);
            PopulateCell(session.Login.ToString(), rowCounter, 3, null, _left, wsSess);
            PopulateCell(session.SessionOpenTranCount.ToString(), rowCounter, 4, null, _right, wsSess);
            PopulateCell(session.SessionCpuTime.ToString(), rowCounter, 5, null, _right, wsSess);
            PopulateCell(session.SessionMemUsage.ToString(), rowCounter, 6, null, _right, wsSess);
            PopulateCell(session.SessionReads.ToString(), rowCounter, 7, null, _right, wsSess);
            PopulateCell(session.SessionWrites.ToString(), rowCounter, 8, null, _right, wsSess);
            PopulateCell(session.LastRequestEndTime.ToString(), rowCounter, 9, null, _left, wsSess);
            PopulateCell(session.StartTime.ToString(), rowCounter, 10, null, _left, wsSess);
            PopulateCell(session.Host.ToString(), rowCounter, 11, null, _left, wsSess);
            PopulateCell(session.Program.ToString(), rowCounter, 12, null, _left, wsSess);
            PopulateCell(session.Query.ToString(), rowCounter, 13, null, _left, wsSess);
        }

        #endregion







        /// <summary>
        /// Builds a new workbook from whatever the DataGrid currently shows. The title goes in row
        /// 0, cell 0, and each clipboard CSV line fills one row from row 1 down, split into cells
        /// by SplitCsvLine. The result replaces the workbook in SpreadsheetControl.
        /// </summary>
        public void LoadSpreadsheet(DataGrid dg, string title)
        {
            // Clipboard calls can throw while another process holds the clipboard, so Clear is
            // tried up to ten times with a 10 ms pause. Setting s to 10 after a successful Clear
            // ends the loop after that pass's pause.
            for (var s = 0; s < 10; s++) {
                try {
                    Clipboard.Clear();
                    s = 10;
                }
                catch {
                } ;
                Thread.Sleep(10);
            }
            dg.SelectAllCells();
            // IncludeHeader makes the first CSV line hold the grid's column headers, so row 1 of
            // the sheet becomes the header row.
            dg.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
            ApplicationCommands.Copy.Execute(null, dg);
            // The selection is cleared right after the copy so the grid is left as it was; the
            // copied data stays on the clipboard.
            dg.UnselectAllCells();
            string clipboard = (string)Clipboard.GetData(DataFormats.CommaSeparatedValue);
            Workbook wb = new Workbook(_workBookFormat);
            Worksheet ws = wb.Worksheets.Add("Sheet 1");
            ws.Rows[0].Cells[0].Value = title;
            var splitforrows = new[] { "\r\n" };
            // StringSplitOptions.None keeps empty pieces, so a trailing line break yields a final
            // empty string that is written as one empty cell.
            var stringrows = clipboard.Split(splitforrows, StringSplitOptions.None);
            var rowNumber = 1;
            var cellNumber = 0;
            foreach (var row in stringrows)
            {
                // The column index restarts at 0 for each line, so rows of different widths each
                // start at column A.
                cellNumber = 0;
                //split out the comma-separated
                var splitforcells = SplitCsvLine(row);
                foreach (var cell in splitforcells)
                {
                    ws.Rows[rowNumber].Cells[cellNumber].Value = cell;
                    cellNumber++;
                }
                rowNumber++;
            }

            SpreadsheetControl.Workbook = wb;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ReportSave", null);
            SaveExcelFile();
        }


        public void NewSpreadSheet()
        {
            SpreadsheetControl.Workbook = new Workbook();
            SpreadsheetControl.Workbook.SetCurrentFormat(_workBookFormat);
        }


        /// <summary>
        /// Asks for a target file and returns its path, or returns an empty string when the dialog
        /// is cancelled or saving throws. A successful save also stores the path in
        /// _currentFileName.
        /// </summary>
        public string SaveExcelFile()
        {
            try
            {
                var dlg = new SaveFileDialog();
                dlg.Filter = "Excel file (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv";
                // The dialog opens in the folder kept in the ExcelOutputFolder user setting.
                dlg.InitialDirectory = Properties.Settings.Default.ExcelOutputFolder;
                dlg.DefaultExt = "xlsx";
                dlg.Title = "Save Report As";

                if (dlg.ShowDialog().GetValueOrDefault())
                {
                    // The extension is compared case-insensitively, so both .csv and .CSV take the
                    // CSV path; any other name, including a typed one without .csv, is saved as a
                    // workbook.
                    if (string.Equals(Path.GetExtension(dlg.FileName), ".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        // CSV has no notion of multiple sheets, so only the first worksheet is
                        // written.
                        SaveCsv(SpreadsheetControl.Workbook.Worksheets[0], dlg.FileName);
                    }
                    else
                    {
                        SpreadsheetControl.Workbook.Save(dlg.FileName);
                    }

                    _currentFileName = dlg.FileName;

                    return _currentFileName;
                }
            }
            catch (Exception ex)
            {
                // Each failure is reported three ways: debug output, the application's exception
                // queue and the NLog logger. The method then falls through to return an empty
                // string.
                Debug.WriteLine("Error saving xls: " + ex.Message);
                App.EnqueueException(ex, "xls save");
                logger.Error(ex, "Error saving xls");
            }
            return string.Empty;
        }


        //https://stackoverflow.com/questions/3531318/convert-system-windows-media-color-to-system-drawing-color
        public static string ToHexColor(System.Windows.Media.Color color, bool alphaChannel)
        {
            // Formats each channel as two uppercase hex digits; for A=255, R=16, G=32, B=255 the
            // result is #FF1020FF with alphaChannel true and #1020FF with it false.
            return string.Format("#{0}{1}{2}{3}",
                alphaChannel ? color.A.ToString("X2") : string.Empty,
                color.R.ToString("X2"),
                color.G.ToString("X2"),
                color.B.ToString("X2"));
        }

        /// <summary>
        /// Splits one CSV line into fields with a quote-aware state machine. Commas inside quotes
        /// are kept, and a doubled quote inside quotes becomes one literal quote. For example,
        /// a,"b,c","d""e" gives a, b,c and d"e. An empty line gives a single empty field, so the
        /// list always has at least one element.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            var cells = new List<string>();
            var sb = new StringBuilder();
            var inQuotes = false;
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        // Looking one character ahead tells an escaped quote from a closing quote;
                        // i++ skips the second quote of the pair so it is not read again as a
                        // closing quote.
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            sb.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    inQuotes = true;
                }
                else if (ch == ',')
                {
                    cells.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(ch);
                }
            }
            // The final field has no comma after it, so it is added once the loop ends.
            cells.Add(sb.ToString());
            return cells;
        }

        /// <summary>
        /// Writes one worksheet as CSV, one line per row index starting at 0, and overwrites any
        /// existing file at path.
        /// </summary>
        private static void SaveCsv(Worksheet ws, string path)
        {
            var sb = new StringBuilder();
            // next holds the row index the next written line stands for, so the output line count
            // follows the sheet's row indexes.
            var next = 0;
            foreach (WorksheetRow row in ws.Rows)
            {
                // If the enumeration skips row indexes, blank lines are added to fill the gap. For
                // example, rows 0 and 3 give row 0's line, two empty lines for rows 1 and 2, and
                // then row 3.
                while (next < row.Index)
                {
                    sb.AppendLine();
                    next++;
                }
                // last becomes the highest column index among the row's cells; a row with no cells
                // keeps -1 and produces an empty line.
                var last = -1;
                foreach (WorksheetCell cell in row.Cells)
                {
                    last = Math.Max(last, cell.ColumnIndex);
                }
                for (var c = 0; c <= last; c++)
                {
                    if (c > 0)
                    {
                        sb.Append(',');
                    }
                    // Convert.ToString turns a null cell value into an empty string, so gaps
                    // between filled columns come out as empty fields between commas.
                    var text = Convert.ToString(row.Cells[c].Value);
                    // Fields containing a comma, quote, CR or LF are wrapped in quotes with inner
                    // quotes doubled; for example, say "hi" is written as "say ""hi""".
                    if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                    {
                        text = "\"" + text.Replace("\"", "\"\"") + "\"";
                    }
                    sb.Append(text);
                }
                sb.AppendLine();
                next++;
            }
            System.IO.File.WriteAllText(path, sb.ToString());
        }



    }
}
