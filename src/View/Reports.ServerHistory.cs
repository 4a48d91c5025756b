/*
 * Builds an Excel workbook from a loaded SQL Server or Azure SQL history and shows it in
 * SpreadsheetControl; MySQL and PostgreSQL histories are handed to their own report methods
 * instead. RunServerHistoryReport gives each tab its own WorksheetPopulator, whose RowCounter is
 * the row the SetCellTextAndBg and SetCellValueAndFormat helpers write to, so each section sets or
 * advances that counter before writing. For the Server, Waits and Memory tabs it first switches
 * the history view to the matching tab, waits, pastes a screenshot of its graphs, and turns the
 * picture's pixel height into the row where the table starts. Time-series tables use the keys of
 * one series as rows and look up every other series by the same key. An exception in any section
 * stops the report before the workbook is shown and is logged, and the completion event with
 * timing is tracked once the try block ends, whether or not it failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using NLog;
namespace quateRo.View
{
public partial class Reports : UserControl
{
    /// <summary>
    /// Picks the report from whichever history is loaded. MySqlHistoryData is tested first, then
    /// PgHistoryData, so if both are set only the MySQL report runs. The SQL Server/Azure workbook
    /// is built only when neither is set. Returning early, whether to delegate or after the
    /// load-first message, skips both tracking events below.
    /// </summary>
    private async Task RunServerHistoryReport()
    {
    // determine instance type
    if (MySqlHistoryData != null)
    {
        await RunMySqlHistoryReport();
        return;
    }
    if (PgHistoryData != null)
    {
        await RunPgHistoryReport();
        return;
    }
    // Both the history data and the SqlServerHistory1 view are required, because the Server, Waits
    // and Memory tabs capture screenshots from controls on that view. If either is null, the user
    // gets a message and nothing is built.
    if (SqlServerHistoryData == null || App.Mw.SqlServerHistory1 == null)
    {
        MessageBox.Show(
            "Please load history data first in historic data screen, then try again.");
        return;
    }

    // The local alias is read by every section below, so all tabs describe the same loaded
    // snapshot.
    var history = SqlServerHistoryData;
    var isAzureDb = false;
    // The Azure flag changes the Server tab title and swaps its last columns: 36 to 42 for Azure,
    // 36 to 40 otherwise. The header code and the data code test the same flag, so headers and
    // values stay aligned.
    if (history.InstanceType == InstanceType.AzureSql)
    {
        isAzureDb = true;
        Debug.WriteLine("Showing az db report so hiding some tabs");
    }
    // Paired with the completion event at the end of the method; both run only on the SQL
    // Server/Azure path.
    App.TrackEvent("RunServerHistoryReport");
    // Started before the try, so the elapsed time reported at the end also covers runs that fail
    // partway.
    var sw = Stopwatch.StartNew();
    try
    {
        _row = 0;
        var wb = new Workbook(_workBookFormat);
        // The eight tabs are added here, and this order is the order they appear in the workbook;
        // IO is added later and only for on-premises SQL Server. Each populator pairs one
        // worksheet with its own RowCounter, so moving the row on one tab never shifts another.
        var wsServer = new WorksheetPopulator(wb.Worksheets.Add("Server"));
        var wsAlerts = new WorksheetPopulator(wb.Worksheets.Add("Alerts"));
        var wsActiveSql = new WorksheetPopulator(wb.Worksheets.Add("ActiveSql"));
        var wsBlockingSql = new WorksheetPopulator(wb.Worksheets.Add("BlockingSql"));
        var wsWaits = new WorksheetPopulator(wb.Worksheets.Add("Waits"));
        var wsMemory = new WorksheetPopulator(wb.Worksheets.Add("Memory"));
        var wsDeadlocks = new WorksheetPopulator(wb.Worksheets.Add("Deadlocks"));
        var wsFileSizes = new WorksheetPopulator(wb.Worksheets.Add("FileSizes"));
        //
        // Server Tab
        //
        var targetWs = wsServer;
        var col = 0;
        // The title goes in column 0 at the row the new populator starts on.
        SetCellTextAndBg(targetWs, col, "SQL SERVER HISTORY", _countersBackground);
        // Same column with no row advance in between, so for Azure this title overwrites the one
        // just written.
        if (isAzureDb) SetCellTextAndBg(targetWs, col, "AZURE DATABASE HISTORY", _countersBackground);
        // Only columns 0 to 6 of the Server tab get explicit widths and alignment; the remaining
        // counter columns keep the sheet defaults.
        targetWs.Worksheet.Columns[0].Width = _timeColWidth;
        targetWs.Worksheet.Columns[0].CellFormat.Alignment = HorizontalCellAlignment.Left;
        targetWs.Worksheet.Columns[1].Width = _numericColWidth;
        targetWs.Worksheet.Columns[1].CellFormat.Alignment = HorizontalCellAlignment.Right;
        targetWs.Worksheet.Columns[2].Width = 4800;
        targetWs.Worksheet.Columns[2].CellFormat.Alignment = HorizontalCellAlignment.Right;
        targetWs.Worksheet.Columns[3].Width = 4800;
        targetWs.Worksheet.Columns[3].CellFormat.Alignment = HorizontalCellAlignment.Right;
        targetWs.Worksheet.Columns[4].Width = _numericColWidth;
        targetWs.Worksheet.Columns[4].CellFormat.Alignment = HorizontalCellAlignment.Right;
        targetWs.Worksheet.Columns[5].Width = _numericColWidth;
        targetWs.Worksheet.Columns[5].CellFormat.Alignment = HorizontalCellAlignment.Right;
        targetWs.Worksheet.Columns[6].Width = _numericColWidth;
        targetWs.Worksheet.Columns[6].CellFormat.Alignment = HorizontalCellAlignment.Right;
        //
        // insert screenshot of server dashboard graphs
        //
        var pixelsFromTop = rowCounter * _rowPixelHeight + 40;
        var pixelsHeight = 0;
        // Selecting the dashboard tab makes its graphs visible. The 500 ms delay gives WPF time to
        // lay them out and render before InsertScreenshot captures the grid; capturing straight
        // after selection could pick up an unrendered or stale view.
        App.Mw.SqlServerHistory1.TabControlSql.SelectedItem = App.Mw.SqlServerHistory1.tabDashboard;
        await Task.Delay(500);
        // InsertScreenshot places the image on the worksheet found by name, and that name must
        // stay equal to the one passed to Worksheets.Add above. It returns the picture height in
        // pixels, which sets where the table below begins.
        pixelsHeight = InsertScreenshot(App.Mw.SqlServerHistory1.SqlMetricsGraphsGrid, wb.Worksheets["Server"],
            pixelsFromTop);
        // Leaves a 20 pixel gap between the bottom of the picture and the table header.
        pixelsFromTop += pixelsHeight + 20;
        col = 0;
        // Integer division turns the pixel offset into a row index so the header lands below the
        // image. For example, a 600 pixel picture starting 40 pixels down gives 660, and with 20
        // pixel rows that puts the header at row 33.
        targetWs.RowCounter = pixelsFromTop / _rowPixelHeight;
        // Header positions must match the col offsets in the data loop below, so adding or moving
        // a counter means changing both places.
        SetCellTextAndBg(targetWs, col, "Time", _countersBackground);
        SetCellTextAndBg(targetWs, col + 1, "All Connections", _countersBackground);
        SetCellTextAndBg(targetWs, col + 2, "Active Connections", _countersBackground);
        SetCellTextAndBg(targetWs, col + 3, "Blocking Connections", _countersBackground);
        SetCellTextAndBg(targetWs, col + 4, "Blocked Connections", _countersBackground);
        SetCellTextAndBg(targetWs, col + 5, "Trans Sec", _countersBackground);
        SetCellTextAndBg(targetWs, col + 6, "SQL Cpu Ms Sec", _countersBackground);
        SetCellTextAndBg(targetWs, col + 7, "Reads", _countersBackground);
        SetCellTextAndBg(targetWs, col + 8, "Writes", _countersBackground);
        SetCellTextAndBg(targetWs, col + 9, "Buffer Page Lookups", _countersBackground);
        SetCellTextAndBg(targetWs, col + 10, "Buffer Lazy Writes", _countersBackground);
        SetCellTextAndBg(targetWs, col + 11, "Buffer Read Ahead Pages", _countersBackground);
        SetCellTextAndBg(targetWs, col + 12, "Buffer Physical Reads", _countersBackground);
        SetCellTextAndBg(targetWs, col + 13, "Buffer Physical Writes", _countersBackground);
        SetCellTextAndBg(targetWs, col + 14, "Buffer Page Life Expectancy", _countersBackground);
        SetCellTextAndBg(targetWs, col + 15, "Batch Requests", _countersBackground);
        SetCellTextAndBg(targetWs, col + 16, "Sql Compilations", _countersBackground);
        SetCellTextAndBg(targetWs, col + 17, "Sql Re-Compilations", _countersBackground);
        SetCellTextAndBg(targetWs, col + 18, "Buffer Cache Hit Ratio", _countersBackground);
        SetCellTextAndBg(targetWs, col + 19, "Plan Cache Hit Ratio", _countersBackground);
        SetCellTextAndBg(targetWs, col + 20, "Packets Sent", _countersBackground);
        SetCellTextAndBg(targetWs, col + 21, "Packets Received", _countersBackground);
        SetCellTextAndBg(targetWs, col + 22, "Packet Errors", _countersBackground);
        SetCellTextAndBg(targetWs, col + 23, "Index Scans", _countersBackground);
        SetCellTextAndBg(targetWs, col + 24, "Index Seeks", _countersBackground);
        SetCellTextAndBg(targetWs, col + 25, "Index Lookups", _countersBackground);
        SetCellTextAndBg(targetWs, col + 26, "Index Updates", _countersBackground);
        SetCellTextAndBg(targetWs, col + 27, "Temp Db Log Free Mb", _countersBackground);
        SetCellTextAndBg(targetWs, col + 28, "Temp Db Log Used Mb", _countersBackground);
        SetCellTextAndBg(targetWs, col + 29, "Bulk Copy Throughput Sec", _countersBackground);
        SetCellTextAndBg(targetWs, col + 30, "Dead Locks Sec", _countersBackground);
        SetCellTextAndBg(targetWs, col + 31, "Buffer Stolen Pages", _countersBackground);
        SetCellTextAndBg(targetWs, col + 32, "Buffer Database Pages", _countersBackground);
        SetCellTextAndBg(targetWs, col + 33, "Buffer Free Pages", _countersBackground);
        SetCellTextAndBg(targetWs, col + 34, "Physical Memory In Use Mb", _countersBackground);
        SetCellTextAndBg(targetWs, col + 35, "List Log Flush Waits Sec", _countersBackground);
        if (isAzureDb)
        {
            SetCellTextAndBg(targetWs, col + 36, "Avg Cpu %", _countersBackground);
            SetCellTextAndBg(targetWs, col + 37, "Avg Data Io %", _countersBackground);
            SetCellTextAndBg(targetWs, col + 38, "Avg Log Io %", _countersBackground);
            SetCellTextAndBg(targetWs, col + 39, "Avg Memory %", _countersBackground);
            SetCellTextAndBg(targetWs, col + 40, "Wait Ms", _countersBackground);
            SetCellTextAndBg(targetWs, col + 41, "Log Files Size Mb", _countersBackground);
            SetCellTextAndBg(targetWs, col + 42, "Avg Memory Grant Wait Ms", _countersBackground);
        }
        else
        {
            SetCellTextAndBg(targetWs, col + 36, "Os Available Mb", _countersBackground);
            SetCellTextAndBg(targetWs, col + 37, "Backup Restore Throughput Sec", _countersBackground);
            SetCellTextAndBg(targetWs, col + 38, "Shrink Data Movement Bytes Sec", _countersBackground);
            SetCellTextAndBg(targetWs, col + 39, "Sql Cpu %", _countersBackground);
            SetCellTextAndBg(targetWs, col + 40, "Non Sql Cpu %", _countersBackground);
        }

        // Moves past the header so the first sample goes on the next row.
        targetWs.RowCounter++;

        col = 0;
        // Rows follow the timestamps of ListAllConnections, and every other series is read at the
        // same key through GetDoubleFromListKeyValPair. A timestamp that exists only in another
        // series gets no row.
        foreach (var entry in history.ListAllConnections)
        {
            var key = entry.Key;
            var entryDate = key;
            // The timestamp key is written unformatted in column 0.
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].Value = key;
            // "#" is an Excel number format with no decimal places. From column 15 on, most
            // counters use "#.0" to show one decimal.
            SetCellValueAndFormat(targetWs, col + 1, GetDoubleFromListKeyValPair(history.ListAllConnections, key), "#");
            SetCellValueAndFormat(targetWs, col + 2, GetDoubleFromListKeyValPair(history.ListActiveConnections, key), "#");
            SetCellValueAndFormat(targetWs, col + 3, GetDoubleFromListKeyValPair(history.ListBlockingConnections, key), "#");
            SetCellValueAndFormat(targetWs, col + 4, GetDoubleFromListKeyValPair(history.ListBlockedConnections, key), "#");
            SetCellValueAndFormat(targetWs, col + 5, GetDoubleFromListKeyValPair(history.ListTransactionsSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 6, GetDoubleFromListKeyValPair(history.ListCpu, key), "#");
            SetCellValueAndFormat(targetWs, col + 7, GetDoubleFromListKeyValPair(history.ListReads, key), "#");
            SetCellValueAndFormat(targetWs, col + 8, GetDoubleFromListKeyValPair(history.ListWrites, key), "#");
            SetCellValueAndFormat(targetWs, col + 9, GetDoubleFromListKeyValPair(history.ListBufferPageLookupsSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 10, GetDoubleFromListKeyValPair(history.ListBufferLazyWritesSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 11, GetDoubleFromListKeyValPair(history.ListBufferReadaheadPagesSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 12, GetDoubleFromListKeyValPair(history.ListBufferPagePhysicalReadsSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 13, GetDoubleFromListKeyValPair(history.ListBufferPagePhysicalWritesSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 14, GetDoubleFromListKeyValPair(history.ListBufferPageLifeExpectancy, key), "#");
            // One decimal starts here and runs through the remaining shared counters up to column
            // 35.
            SetCellValueAndFormat(targetWs, col + 15, GetDoubleFromListKeyValPair(history.ListBatchRequests, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 16, GetDoubleFromListKeyValPair(history.ListSqlCompilations, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 17, GetDoubleFromListKeyValPair(history.ListSqlReCompilations, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 18, GetDoubleFromListKeyValPair(history.ListBufferCacheHitRatio, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 19, GetDoubleFromListKeyValPair(history.ListPlanCacheHitRatio, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 20, GetDoubleFromListKeyValPair(history.ListPacketsSent, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 21, GetDoubleFromListKeyValPair(history.ListPacketsReceived, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 22, GetDoubleFromListKeyValPair(history.ListPacketErrors, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 23, GetDoubleFromListKeyValPair(history.ListIndexScans, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 24, GetDoubleFromListKeyValPair(history.ListIndexSeeks, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 25, GetDoubleFromListKeyValPair(history.ListIndexLookups, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 26, GetDoubleFromListKeyValPair(history.ListIndexUpdates, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 27, GetDoubleFromListKeyValPair(history.ListTempDbLogFreeMb, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 28, GetDoubleFromListKeyValPair(history.ListTempDbLogUsedMb, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 29, GetDoubleFromListKeyValPair(history.ListBulkCopyThroughputSec, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 30, GetDoubleFromListKeyValPair(history.ListDeadLocksSec, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 31, GetDoubleFromListKeyValPair(history.ListBufferStolenPages, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 32, GetDoubleFromListKeyValPair(history.ListBufferDatabasePages, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 33, GetDoubleFromListKeyValPair(history.ListBufferFreePages, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 34, GetDoubleFromListKeyValPair(history.ListPhysicalMemoryInUseMb, key), "#.0");
            SetCellValueAndFormat(targetWs, col + 35, GetDoubleFromListKeyValPair(history.ListLogFlushWaitsSec, key), "#.0");
            // Same flag and column numbers as the header branch above, so the Azure-only and SQL
            // Server-only values sit under their own headers.
            if (isAzureDb)
            {
                SetCellValueAndFormat(targetWs, col + 36, GetDoubleFromListKeyValPair(history.ListAzureDbAvgCpuPc, key), "#.0");
                SetCellValueAndFormat(targetWs, col + 37, GetDoubleFromListKeyValPair(history.ListAzureDbAvgDataIoPc, key), "#.0");
                SetCellValueAndFormat(targetWs, col + 38, GetDoubleFromListKeyValPair(history.ListAzureDbAvgLogIoPc, key), "#.0");
                SetCellValueAndFormat(targetWs, col + 39, GetDoubleFromListKeyValPair(history.ListAzureDbAvgMemoryPc, key), "#.0");
                SetCellValueAndFormat(targetWs, col + 40, GetDoubleFromListKeyValPair(history.ListAzureDbWaitMs, key), "#.0");
                SetCellValueAndFormat(targetWs, col + 41, GetDoubleFromListKeyValPair(history.ListAzureDbLogFilesSizeMb, key), "#.0");
                SetCellValueAndFormat(targetWs, col + 42, GetDoubleFromListKeyValPair(history.ListAzureDbAvgMemoryGrantWaitMs, key), "#.0");
            }
            else
            {
                SetCellValueAndFormat(targetWs, col + 36, GetDoubleFromListKeyValPair(history.ListOsAvailableMb, key), "#.0");
                SetCellValueAndFormat(targetWs, col + 37, GetDoubleFromListKeyValPair(history.ListBackupRestoreThroughputSec, key), "#.0");
                SetCellValueAndFormat(targetWs, col + 38, GetDoubleFromListKeyValPair(history.ListShrinkDataMovementBytesSec, key), "#.0");
                // The two CPU percentages go back to whole numbers, while the other columns in
                // this branch show one decimal.
                SetCellValueAndFormat(targetWs, col + 39, GetDoubleFromListKeyValPair(history.ListSqlCpuPc, key), "#");
                SetCellValueAndFormat(targetWs, col + 40, GetDoubleFromListKeyValPair(history.ListNonSqlCpuPc, key), "#");
            }

            // One row per ListAllConnections timestamp.
            targetWs.RowCounter++;
        }
        //
        // alerts tab
        //
        FillAlertsWorksheet(wsAlerts, history.AlertsList);
        //
        // active sql tab
        //
        targetWs = wsActiveSql;
        // col is reset for the new tab; the title goes at the new populator's starting row.
        col = 0;
        SetCellTextAndBg(targetWs, col, "ACTIVE SQL", _countersBackground);
        targetWs.Worksheet.Columns[0].Width = _timeColWidth;
        targetWs.Worksheet.Columns[0].CellFormat.Alignment = HorizontalCellAlignment.Left;
        targetWs.Worksheet.Columns[1].Width = _numericColWidth;
        targetWs.Worksheet.Columns[1].CellFormat.Alignment = HorizontalCellAlignment.Right;
        // There is no screenshot on this tab, so the header row is fixed at 2, leaving a blank row
        // under the title.
        targetWs.RowCounter = 2;
        SetCellTextAndBg(targetWs, col, "Time", _countersBackground);
        SetCellTextAndBg(targetWs, col + 1, "Spid", _countersBackground);
        SetCellTextAndBg(targetWs, col + 2, "DbName", _countersBackground);
        SetCellTextAndBg(targetWs, col + 3, "Sql", _countersBackground);
        SetCellTextAndBg(targetWs, col + 4, "Blocked", _countersBackground);
        SetCellTextAndBg(targetWs, col + 5, "OpenTran", _countersBackground);
        SetCellTextAndBg(targetWs, col + 6, "MemUsage", _countersBackground);
        SetCellTextAndBg(targetWs, col + 7, "PhysicalIo", _countersBackground);
        SetCellTextAndBg(targetWs, col + 8, "CpuMs", _countersBackground);
        SetCellTextAndBg(targetWs, col + 9, "LoginName", _countersBackground);
        SetCellTextAndBg(targetWs, col + 10, "HostName", _countersBackground);
        SetCellTextAndBg(targetWs, col + 11, "LastWaitType", _countersBackground);
        SetCellTextAndBg(targetWs, col + 12, "LastBatch", _countersBackground);
        targetWs.RowCounter++;
        col = 0;
        // Each session becomes one row, in the order ActiveQueriesList holds them.
        foreach (var session in history.ActiveQueriesList)
        {
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].Value = session.Time;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 1].Value = session.Spid;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 2].Value = session.DbName;
            // Active sessions store an index into SqlStatementMasterList rather than the text, so
            // the statement is looked up here. An index outside the list throws, and the catch
            // below turns that into a failed report with no workbook shown.
            var sql = history.SqlStatementMasterList[session.SqlIndex];
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 3].Value = sql;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 4].Value = session.Blocked;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 5].Value = session.OpenTran;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 6].Value = session.MemUsage;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 7].Value = session.PhysicalIo;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 8].Value = session.CpuMs;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 9].Value = session.LoginName;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 10].Value = session.HostName;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 11].Value = session.LastWaitType;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 12].Value = session.LastBatch;
            targetWs.RowCounter++;
        }
        // Leaves two blank rows after the table.
        targetWs.RowCounter++;
        targetWs.RowCounter++;
        //
        // blocking sql tab
        //
        targetWs = wsBlockingSql;
        col = 0;
        // Same layout as ActiveSql: title at the starting row, header fixed at row 2.
        SetCellTextAndBg(targetWs, col, "BLOCKING SQL", _countersBackground);
        targetWs.Worksheet.Columns[0].Width = _timeColWidth;
        targetWs.Worksheet.Columns[0].CellFormat.Alignment = HorizontalCellAlignment.Left;
        targetWs.Worksheet.Columns[1].Width = _numericColWidth;
        targetWs.Worksheet.Columns[1].CellFormat.Alignment = HorizontalCellAlignment.Right;
        targetWs.RowCounter = 2;
        SetCellTextAndBg(targetWs, col, "Time", _countersBackground);
        SetCellTextAndBg(targetWs, col + 1, "Spid", _countersBackground);
        SetCellTextAndBg(targetWs, col + 2, "DbName", _countersBackground);
        SetCellTextAndBg(targetWs, col + 3, "Sql", _countersBackground);
        SetCellTextAndBg(targetWs, col + 4, "Blocked", _countersBackground);
        SetCellTextAndBg(targetWs, col + 5, "OpenTran", _countersBackground);
        SetCellTextAndBg(targetWs, col + 6, "MemUsage", _countersBackground);
        SetCellTextAndBg(targetWs, col + 7, "PhysicalIo", _countersBackground);
        SetCellTextAndBg(targetWs, col + 8, "CpuMs", _countersBackground);
        SetCellTextAndBg(targetWs, col + 9, "LoginName", _countersBackground);
        SetCellTextAndBg(targetWs, col + 10, "HostName", _countersBackground);
        SetCellTextAndBg(targetWs, col + 11, "LastWaitType", _countersBackground);
        SetCellTextAndBg(targetWs, col + 12, "LastBatch", _countersBackground);
        targetWs.RowCounter++;
        col = 0;
        // Same thirteen columns as the ActiveSql table, one row per blocking session in list
        // order.
        foreach (var session in history.BlockingQueriesList)
        {
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].Value = session.Time;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 1].Value = session.Spid;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 2].Value = session.DbName;
            // Blocking sessions carry their SQL text directly, so no master-list lookup is needed
            // here.
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 3].Value = session.Sql;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 4].Value = session.Blocked;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 5].Value = session.OpenTran;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 6].Value = session.MemUsage;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 7].Value = session.PhysicalIo;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 8].Value = session.CpuMs;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 9].Value = session.LoginName;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 10].Value = session.HostName;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 11].Value = session.LastWaitType;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 12].Value = session.LastBatch;
            targetWs.RowCounter++;
        }
        targetWs.RowCounter++;
        targetWs.RowCounter++;
        //
        // waits tab
        //
        targetWs = wsWaits;
        // col is still 0 here, because the blocking loop only adds offsets to it.
        SetCellTextAndBg(targetWs, col, "WAIT STATISTICS", _countersBackground);
        targetWs.Worksheet.Columns[0].Width = _timeColWidth;
        targetWs.Worksheet.Columns[1].Width = _numericColWidth;
        targetWs.Worksheet.Columns[0].CellFormat.Alignment = HorizontalCellAlignment.Left;
        targetWs.Worksheet.Columns[1].CellFormat.Alignment = HorizontalCellAlignment.Right;
        //
        // insert screenshot of waits dashboard graphs
        //
        pixelsFromTop = rowCounter * _rowPixelHeight + 40;
        pixelsHeight = 0;
        // Same select-and-wait sequence as the Server tab, now for the waits tab and its
        // WaitsGrid.
        App.Mw.SqlServerHistory1.TabControlSql.SelectedItem = App.Mw.SqlServerHistory1.tabWaits;
        await Task.Delay(500);
        pixelsHeight = InsertScreenshot(App.Mw.SqlServerHistory1.WaitsGrid, wb.Worksheets["Waits"], pixelsFromTop);
        pixelsFromTop += pixelsHeight + 20;
        col = 0;
        // The same pixel-to-row conversion as the Server tab puts the waits table under the
        // picture.
        targetWs.RowCounter = pixelsFromTop / _rowPixelHeight;
        SetCellTextAndBg(targetWs, col, "Time", _countersBackground);
        SetCellTextAndBg(targetWs, col + 1, "Total Wait Ms", _countersBackground);
        SetCellTextAndBg(targetWs, col + 2, "Details", _countersBackground);
        targetWs.RowCounter++;
        // Each wait entry gives one row: its time, total wait and a details value written as is.
        foreach (var wait in history.WaitsList)
        {
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].Value = wait.Time;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 1].Value = wait.TotalWaits;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 2].Value = wait.Details;
            targetWs.RowCounter++;
        }
        targetWs.RowCounter++;
        targetWs.RowCounter++;
        //
        // memory tab
        //
        targetWs = wsMemory;
        // Only column 0 is sized on this tab; col is still 0 from the blocking section.
        SetCellTextAndBg(targetWs, col, "MEMORY", _countersBackground);
        targetWs.Worksheet.Columns[0].Width = _timeColWidth;
        targetWs.Worksheet.Columns[0].CellFormat.Alignment = HorizontalCellAlignment.Left;
        //
        // insert screenshot of memory graphs
        //
        pixelsFromTop = rowCounter * _rowPixelHeight + 40;
        pixelsHeight = 0;
        // Third select-and-wait capture, this time of the memory tab and its MemoryGrid.
        App.Mw.SqlServerHistory1.TabControlSql.SelectedItem = App.Mw.SqlServerHistory1.tabMemory;
        await Task.Delay(500);
        pixelsHeight = InsertScreenshot(App.Mw.SqlServerHistory1.MemoryGrid, wb.Worksheets["Memory"],
            pixelsFromTop);
        pixelsFromTop += pixelsHeight + 20;
        col = 0;
        // The table starts below the memory screenshot, using the same conversion as the other
        // captured tabs.
        targetWs.RowCounter = pixelsFromTop / _rowPixelHeight;
        SetCellTextAndBg(targetWs, col, "Time", _countersBackground);
        SetCellTextAndBg(targetWs, col + 1, "Instance Target MB", _countersBackground);
        SetCellTextAndBg(targetWs, col + 2, "Instance Used MB", _countersBackground);
        SetCellTextAndBg(targetWs, col + 3, "Os Available Mb", _countersBackground);
        SetCellTextAndBg(targetWs, col + 4, "Buffer Free Mb", _countersBackground);
        SetCellTextAndBg(targetWs, col + 5, "Plan Cache Mb", _countersBackground);
        SetCellTextAndBg(targetWs, col + 6, "Mem Grants Pending", _countersBackground);
        SetCellTextAndBg(targetWs, col + 7, "Mem Grants Outstanding", _countersBackground);
        SetCellTextAndBg(targetWs, col + 8, "Mem Grants Requested Mb", _countersBackground);
        SetCellTextAndBg(targetWs, col + 9, "Mem Grants Granted Mb", _countersBackground);
        SetCellTextAndBg(targetWs, col + 10, "Buffer Cache Hit Ratio", _countersBackground);
        SetCellTextAndBg(targetWs, col + 11, "Plan Cache Hit Ratio", _countersBackground);
        SetCellTextAndBg(targetWs, col + 12, "Buffer Lookups", _countersBackground);
        SetCellTextAndBg(targetWs, col + 13, "Buffer Lazy Writes", _countersBackground);
        SetCellTextAndBg(targetWs, col + 14, "Buffer Read Ahead Pages", _countersBackground);
        SetCellTextAndBg(targetWs, col + 15, "Buffer Physical Reads", _countersBackground);
        SetCellTextAndBg(targetWs, col + 16, "Buffer Physical Writes", _countersBackground);
        SetCellTextAndBg(targetWs, col + 17, "Pagelife Expectancy Sec", _countersBackground);
        SetCellTextAndBg(targetWs, col + 18, "Free List Stalls Sec", _countersBackground);
        targetWs.RowCounter++;
        col = 0;
        // Rows follow the keys of ListInstanceTargetMb, and every other memory series is read at
        // that key, as the Server tab does with ListAllConnections.
        foreach (var entry in history.ListInstanceTargetMb)
        {
            var key = entry.Key;
            var entryDate = key;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].Value = key;
            SetCellValueAndFormat(targetWs, col + 1, GetDoubleFromListKeyValPair(history.ListInstanceTargetMb, key), "#");
            // The "Instance Used MB" column is filled from ListInstanceTotalMb and "Buffer Free
            // Mb" from ListFreeMb, so header text and series names differ here.
            SetCellValueAndFormat(targetWs, col + 2, GetDoubleFromListKeyValPair(history.ListInstanceTotalMb, key), "#");
            SetCellValueAndFormat(targetWs, col + 3, GetDoubleFromListKeyValPair(history.ListOsAvailableMb, key), "#");
            SetCellValueAndFormat(targetWs, col + 4, GetDoubleFromListKeyValPair(history.ListFreeMb, key), "#");
            SetCellValueAndFormat(targetWs, col + 5, GetDoubleFromListKeyValPair(history.ListPlanCacheMb, key), "#");
            SetCellValueAndFormat(targetWs, col + 6, GetDoubleFromListKeyValPair(history.ListMemoryGrantsPending, key), "#");
            SetCellValueAndFormat(targetWs, col + 7, GetDoubleFromListKeyValPair(history.ListMemoryGrantsOutstanding, key), "#");
            SetCellValueAndFormat(targetWs, col + 8, GetDoubleFromListKeyValPair(history.ListRequestedMemMb, key), "#");
            SetCellValueAndFormat(targetWs, col + 9, GetDoubleFromListKeyValPair(history.ListGrantedMemMb, key), "#");
            // On this tab the cache hit ratios use "#" and show whole numbers, while the Server
            // tab shows the same series with one decimal.
            SetCellValueAndFormat(targetWs, col + 10, GetDoubleFromListKeyValPair(history.ListBufferCacheHitRatio, key), "#");
            SetCellValueAndFormat(targetWs, col + 11, GetDoubleFromListKeyValPair(history.ListPlanCacheHitRatio, key), "#");
            SetCellValueAndFormat(targetWs, col + 12, GetDoubleFromListKeyValPair(history.ListBufferPageLookupsSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 13, GetDoubleFromListKeyValPair(history.ListBufferLazyWritesSec, key),
                "#");
            SetCellValueAndFormat(targetWs, col + 14, GetDoubleFromListKeyValPair(history.ListBufferReadaheadPagesSec, key),
                "#");
            SetCellValueAndFormat(targetWs, col + 15,
                GetDoubleFromListKeyValPair(history.ListBufferPagePhysicalReadsSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 16,
                GetDoubleFromListKeyValPair(history.ListBufferPagePhysicalWritesSec, key), "#");
            SetCellValueAndFormat(targetWs, col + 17, GetDoubleFromListKeyValPair(history.ListBufferPageLifeExpectancy, key),
                "#");
            // Free list stalls is the only memory column shown with one decimal.
            SetCellValueAndFormat(targetWs, col + 18, GetDoubleFromListKeyValPair(history.ListFreeListStallsSec, key),
                "#.0");
            targetWs.RowCounter++;
        }
        //
        // deadlocks tab
        //
        targetWs = wsDeadlocks;
        col = 0;
        // col was reset just above; the title is followed by a header at row 2.
        SetCellTextAndBg(targetWs, col, "DEADLOCKS", _countersBackground);
        targetWs.Worksheet.Columns[0].Width = _timeColWidth;
        targetWs.Worksheet.Columns[0].CellFormat.Alignment = HorizontalCellAlignment.Left;
        targetWs.RowCounter = 2;
        SetCellTextAndBg(targetWs, col, "Time", _countersBackground);
        SetCellTextAndBg(targetWs, col + 1, "Database", _countersBackground);
        SetCellTextAndBg(targetWs, col + 2, "Victims", _countersBackground);
        SetCellTextAndBg(targetWs, col + 3, "Lock Objects", _countersBackground);
        targetWs.RowCounter++;
        col = 0;
        // Each deadlock graph becomes one row: time, database, victim count and resource objects.
        foreach (var deadlockGraph in history.DeadlocksGraphList)
        {
            var entryDate = deadlockGraph.Time;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].Value = deadlockGraph.Time;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 1].Value = deadlockGraph.Database;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 2].Value = deadlockGraph.VictimCount;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 3].Value = deadlockGraph.ResourceObjects;
            targetWs.RowCounter++;
        }
        //
        // io tab
        //
        if (history.InstanceType == InstanceType.SqlServer) //(sql server) (azure doesnt have OS info)
        {
            // Created here rather than with the other tabs, so IO ends up after FileSizes. It
            // exists only for InstanceType.SqlServer; Azure and any other instance type get no IO
            // sheet.
            var wsIo = new WorksheetPopulator(wb.Worksheets.Add("IO"));
            targetWs = wsIo;
            targetWs.Worksheet.Columns[0].Width = _timeColWidth;
            targetWs.Worksheet.Columns[0].CellFormat.Alignment = HorizontalCellAlignment.Left;
            // Freezing rows 0 to 2 keeps the title and drive header visible when scrolling down.
            // Freezing column 0 keeps the time column visible when scrolling across drive blocks.
            wsIo.Worksheet.DisplayOptions.PanesAreFrozen = true;
            wsIo.Worksheet.DisplayOptions.FrozenPaneSettings.FrozenRows = 3;
            wsIo.Worksheet.DisplayOptions.FrozenPaneSettings.FirstRowInBottomPane = 3;
            wsIo.Worksheet.DisplayOptions.FrozenPaneSettings.FrozenColumns = 1;
            wsIo.Worksheet.DisplayOptions.FrozenPaneSettings.FirstColumnInRightPane = 1;
            // col is 0 from the deadlocks section, so the title lands in column 0.
            SetCellTextAndBg(targetWs, col, "IO", _countersBackground);

            // With no logged drives, the sheet holds only its title and frozen panes.
            if (history.LoggedDrives.Any())
            {
                col = 0;
                targetWs.RowCounter = 2;
                // Header row: column 0 is Time, then one block per drive starting at column 1.
                SetCellTextAndBg(targetWs, col, "Time", _countersBackground);
                col++;
                // Each drive gets 20 header cells (DriveName plus 19 counters) and one blank
                // spacer column, 21 columns in all. The data loop steps by the same 21, so the
                // first drive spans columns 1 to 20, column 21 stays blank and the second drive
                // starts at 22.
                foreach (var drive in history.LoggedDrives)
                {
                    SetCellTextAndBg(targetWs, col, "DriveName", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "AvgDiskBytesRead", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "AvgDiskBytesWrite", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "AvgDiskQueueLength", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "AvgDiskSecRead", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "AvgDiskSecWrite", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "CurrentDiskQueueLength", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "DiskBytesReadSec", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "DiskBytesWriteSec", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "DiskReadsSec", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "DiskSqlInstanceReadsSec", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "DiskSqlInstanceWritesSec", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "DiskTransfersSec", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "DiskWritesSec", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "FreeMegabytes", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "PcDiskReadTime", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "PcDiskTime", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "PcDiskWriteTime", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "PcFreeSpace", _countersBackground);
                    col++;
                    SetCellTextAndBg(targetWs, col, "PcIdleTime", _countersBackground);
                    col++;
                    // The second increment leaves the spacer column empty between drive blocks.
                    col++;
                }

                //now loop thru each drive counters
                targetWs.RowCounter = 4;
                // The time axis comes from whichever drive LoggedDrives enumerates first. A time
                // logged only by other drives gets no row.
                var firstDrive = history.LoggedDrives.ToList()[0].Value; //we want drive timestamps from first drive
                foreach (var driveEntry in firstDrive)
                {
                    var entryTime = driveEntry.Key;
                    //write date column value

                    col = 0;
                    // Column 0 of each row holds the timestamp shared by all drive blocks.
                    targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[0].Value = entryTime;
                    col = 1;
                    // Drives are visited in the same order as in the header loop, so each drive's
                    // values fall under its own header block.
                    foreach (var driveCounters in history.LoggedDrives)
                    {
                        //find drive with matching date to date above so dates line up
                        var driveCounter = driveCounters.Value.FirstOrDefault(x => x.Key == entryTime).Value;
                        // FirstOrDefault yields a default pair whose Value is null when this drive
                        // has no sample at entryTime. The block is then skipped by the same 21
                        // columns, so later drives stay under their headers. The search is linear,
                        // so total work grows with rows times drives times samples per drive.
                        if (driveCounter == null)
                        {
                            col += 21;
                            continue;
                        }
                        // The drive name is repeated in every data row and shaded like the
                        // headers, marking where each drive block begins.
                        targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].Value = driveCounter.DriveName;
                        targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].CellFormat.Fill =
                            new CellFillPattern(
                                new WorkbookColorInfo(_countersBackground),
                                null, FillPatternStyle.Solid);

                        col++;
                        //match value of above date and increment col, 
                        SetCellValueAndFormat(targetWs, col, driveCounter.AvgDiskBytesRead, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.AvgDiskBytesWrite, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.AvgDiskQueueLength, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.AvgDiskSecRead, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.AvgDiskSecWrite, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.CurrentDiskQueueLength, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.DiskBytesReadSec, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.DiskBytesWriteSec, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.DiskReadsSec, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.DiskSqlInstanceReadsSec, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.DiskSqlInstanceWritesSec, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.DiskTransfersSec, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.DiskWritesSec, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.FreeMegabytes, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.PcDiskReadTime, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.PcDiskTime, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.PcDiskWriteTime, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.PcFreeSpace, "#");
                        col++;
                        SetCellValueAndFormat(targetWs, col, driveCounter.PcIdleTime, "#");
                        col++;
                        // Skips the spacer column, keeping the 21-column stride that matches the
                        // header loop and the null case above.
                        col++;
                    }

                    targetWs.RowCounter++;
                }
            }
        }
        //
        // filesizes tab
        //
        targetWs = wsFileSizes;
        col = 0;
        SetCellTextAndBg(targetWs, col, "FILE SIZES", _countersBackground);
        // Header at row 2, with one row per logged file below it.
        targetWs.RowCounter = 2;
        SetCellTextAndBg(targetWs, col, "File", _countersBackground);
        SetCellTextAndBg(targetWs, col + 1, "Min MB", _countersBackground);
        SetCellTextAndBg(targetWs, col + 2, "Max MB", _countersBackground);
        SetCellTextAndBg(targetWs, col + 3, "Change Mb", _countersBackground);
        targetWs.RowCounter++;
        col = 0;
        // MinSizeMb, MaxSizeMb and ChangeMb are written as provided; nothing is computed here.
        foreach (var file in history.LoggedFilesList)
        {
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col].Value = file.Name;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 1].Value = file.MinSizeMb;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 2].Value = file.MaxSizeMb;
            targetWs.Worksheet.Rows[targetWs.RowCounter].Cells[col + 3].Value = file.ChangeMb;
            targetWs.RowCounter++;
        }
        // Handing the workbook to SpreadsheetControl is what shows the report. It is the last step
        // in the try, so any earlier failure leaves whatever was displayed before.
        SpreadsheetControl.Workbook = wb;
        Debug.WriteLine("fini historic sheet load");
    }
    catch (Exception ex)
    {
        // A failure in any section lands here; the exception is queued with the app and logged,
        // and the partly filled workbook is dropped.
        App.EnqueueException(ex);
        logger.Error(ex);
    }
    // Runs after both success and a caught failure, reporting the elapsed time from sw.
    App.TrackEvent("Complete-history report", null, Helper.GetMetricsDic(sw));
}
}
}
