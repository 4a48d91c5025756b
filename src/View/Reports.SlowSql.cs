/*
 * Builds a "Slow SQL" Excel workbook for the instance chosen in InstanceCombo and shows it in
 * SpreadsheetControl. Each of the two methods resolves the selected tree view model, finds its
 * query-analysis child, awaits that child's refresh, and then writes the fetched rows into one
 * worksheet: a title block, a shaded header row, and one row per query. RunSlowSqlReport handles
 * SQL Server and Azure database models with the same 17-column layout, and RunSlowMySqlReport
 * handles MySQL servers with a 22-column layout. Both methods share the partial class's rowCounter
 * and _row fields, the formatting fields, and PopulateCell, and both pass any exception to the
 * same catch path.
 */
using System;
using System.Threading.Tasks;
using Infragistics.Documents.Excel;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql.Dapper;
using priteZaCommon.Vm;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.Azure.AzureDbQueries;
using NLog;
using Color = System.Drawing.Color;
using quateRo.ViewModel.Sql;
using quateRo.ViewModel.MySql;

namespace quateRo.View
{
    public partial class Reports
    {
        /// <summary>
        /// Fills the report from whichever slow-query source matches the selected model, either a
        /// SQL Server view model or an Azure database view model. The finished workbook is handed
        /// to the control on the dispatcher. When the model matches neither type, no sheet is
        /// added, but the empty workbook is still assigned to the control.
        /// </summary>
        private async Task RunSlowSqlReport()
        {
            try
            {
                // The combo's display text is the only key used to find the view model, so it has
                // to match the name that Helper.GetVmFromInstanceName looks up.
                var selectedInstance = InstanceCombo.Text;
                var wb = new Workbook(_workBookFormat);
                // _row is zeroed on every run, while the layout below tracks its rows with the
                // separate rowCounter field.
                _row = 0;
                // The runtime type of the returned model picks the branch below; the is checks run
                // in order, so the SQL Server branch wins if a model matched both types.
                var selectedVm = Helper.GetVmFromInstanceName(selectedInstance);
                if (selectedVm is SqlServerVMDt)
                {
                    var sqlServerVm = (SqlServerVMDt)selectedVm;
                    SqlQueriesVM sqlQueriesVm = null;
                    // Every SqlQueriesVM child is refreshed in turn and awaited one at a time. If
                    // several exist, the last one found is the one whose rows are written.
                    foreach (TreeViewItemVM sqlServerVmChild in sqlServerVm.Children)
                    {
                        if (sqlServerVmChild is SqlQueriesVM)
                        {
                            sqlQueriesVm = (SqlQueriesVM)sqlServerVmChild;
                            // The slow-query list must be loaded before the loop at the bottom
                            // reads sqlQueriesVm.SqlQueries.ListSlowQueries, which is why this
                            // call is awaited rather than fired and forgotten.
                            await sqlQueriesVm.GetSlowQueries();
                        }
                    }

                    // With no query child there is nothing to report. Returning here skips the
                    // Dispatcher step, so the control keeps whatever workbook it already showed.
                    if (sqlQueriesVm == null) return;
                    // The worksheet is only created once a data source exists, so an early return
                    // leaves the new workbook unused.
                    var ws = wb.Worksheets.Add("Slow SQL");

                    ws.DisplayOptions.ShowGridlines = false;
                    // Rows and cells are zero-based: row 0 is the title band, rows 1 and 2 hold
                    // the server and run time, and row 3 stays blank as a spacer before the
                    // header.
                    ws.Rows[0].Cells[0].Value = "Slow SQL - " + sqlQueriesVm.SqlServerVm.ServerModel.Name;
                    ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null,
                        FillPatternStyle.Solid);
                    ws.Rows[0].Height = 400;
                    ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;

                    ws.Rows[1].Cells[0].Value = "Server: " + sqlQueriesVm.SqlServerVm.ServerModel.Name;
                    // The run time is local time, formatted with the current culture's long-date
                    // and short-time patterns.
                    ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                    // The header sits at row 4. Each loop pass increments rowCounter before
                    // writing, so the first query lands on row 5, the third on row 7, and N
                    // queries end at row 4 + N.
                    rowCounter = 4;
                    ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null,
                        FillPatternStyle.Solid);
                    ws.Rows[rowCounter].Cells[0].Value = "Avg Elapsed(Total) Time";
                    ws.Rows[rowCounter].Cells[1].Value = "Avg Worker(CPU) Time";
                    ws.Rows[rowCounter].Cells[2].Value = "Avg Logical Reads";
                    ws.Rows[rowCounter].Cells[3].Value = "Avg Physical Reads";
                    ws.Rows[rowCounter].Cells[4].Value = "Text";
                    ws.Rows[rowCounter].Cells[5].Value = "Object Type";
                    ws.Rows[rowCounter].Cells[6].Value = "Database";
                    ws.Rows[rowCounter].Cells[7].Value = "Schema";
                    ws.Rows[rowCounter].Cells[8].Value = "Object Name";
                    ws.Rows[rowCounter].Cells[9].Value = "Exe Count";
                    ws.Rows[rowCounter].Cells[10].Value = "Total Worker Time";
                    ws.Rows[rowCounter].Cells[11].Value = "Total Logical Reads";
                    ws.Rows[rowCounter].Cells[12].Value = "Total Physical Reads";
                    ws.Rows[rowCounter].Cells[13].Value = "Min Worker Time";
                    ws.Rows[rowCounter].Cells[14].Value = "Max Worker Time";
                    ws.Rows[rowCounter].Cells[15].Value = "Last Execution Time";
                    ws.Rows[rowCounter].Cells[16].Value = "Creation Time";
                    // Widths are set in pixels and line up with the 17 header cells above. Column
                    // 4, which holds the query text, gets the widest slot at 250.
                    ws.Columns[0].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[1].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[2].SetWidth(112, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[3].SetWidth(119, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[4].SetWidth(250, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[5].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[6].SetWidth(140, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[7].SetWidth(100, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[8].SetWidth(160, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[9].SetWidth(80, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[10].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[11].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[12].SetWidth(125, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[13].SetWidth(110, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[14].SetWidth(110, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[15].SetWidth(140, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[16].SetWidth(140, WorksheetColumnWidthUnit.Pixel);

                    // Each query fills one row. Numeric measures are right-aligned with _right,
                    // and text, names and timestamps are left-aligned with _left. Every value is
                    // turned into a string before it is written, so the cells hold text rather
                    // than numbers.
                    foreach (var sqlQuery in sqlQueriesVm.SqlQueries.ListSlowQueries)
                    {
                        rowCounter++;
                        ws.Rows[rowCounter].Height = _rowHeight;
                        // Argument order for PopulateCell is the value, then row, column, a null
                        // fourth argument, the alignment, and the target sheet. The column index
                        // here must match the header written above in the same column.
                        PopulateCell(sqlQuery.avg_elapsed_time.ToString(), rowCounter, 0, null, _right, ws);
                        PopulateCell(sqlQuery.avg_worker_time.ToString(), rowCounter, 1, null, _right, ws);
                        PopulateCell(sqlQuery.avg_logical_reads.ToString(), rowCounter, 2, null, _right, ws);
                        PopulateCell(sqlQuery.avg_physical_reads.ToString(), rowCounter, 3, null, _right, ws);
                        // Calling ToString on a null field throws here, and that exception stops
                        // the whole report through the catch at the end of the method.
                        PopulateCell(sqlQuery.query_text.ToString(), rowCounter, 4, null, _left, ws);
                        PopulateCell(sqlQuery.objtype.ToString(), rowCounter, 5, null, _left, ws);
                        PopulateCell(sqlQuery.db.ToString(), rowCounter, 6, null, _left, ws);
                        PopulateCell(sqlQuery.schema_name.ToString(), rowCounter, 7, null, _left, ws);
                        PopulateCell(sqlQuery.object_name.ToString(), rowCounter, 8, null, _left, ws);
                        PopulateCell(sqlQuery.execution_count.ToString(), rowCounter, 9, null, _right, ws);
                        PopulateCell(sqlQuery.total_worker_time.ToString(), rowCounter, 10, null, _right, ws);
                        PopulateCell(sqlQuery.total_logical_reads.ToString(), rowCounter, 11, null, _right, ws);
                        PopulateCell(sqlQuery.total_physical_reads.ToString(), rowCounter, 12, null, _right, ws);
                        PopulateCell(sqlQuery.min_worker_time.ToString(), rowCounter, 13, null, _right, ws);
                        PopulateCell(sqlQuery.max_worker_time.ToString(), rowCounter, 14, null, _right, ws);
                        PopulateCell(sqlQuery.last_execution_time.ToString(), rowCounter, 15, null, _left, ws);
                        PopulateCell(sqlQuery.creation_time.ToString(), rowCounter, 16, null, _left, ws);
                    }
                }
                else if (selectedVm is DesktopAzureDbVM)
                {
                    // The Azure branch repeats the SQL Server layout cell for cell. Only the data
                    // source and the two top label lines differ, so a change to one branch's
                    // columns needs the same change in the other.
                    var azureDbVm = (DesktopAzureDbVM)selectedVm;
                    AzureDb db = azureDbVm.AzureDb;
                    AzureDbQueriesDesktopBaseVM azureDbQueriesVm = null;
                    foreach (TreeViewItemVM azureDbVmChild in azureDbVm.Children)
                    {
                        if (azureDbVmChild is AzureDbQueriesDesktopBaseVM)
                        {
                            azureDbQueriesVm = (AzureDbQueriesDesktopBaseVM)azureDbVmChild;
                            await azureDbQueriesVm.GetSlowQueries();
                        }
                    }

                    if (azureDbQueriesVm == null) return;
                    var ws = wb.Worksheets.Add("Slow SQL");

                    ws.DisplayOptions.ShowGridlines = false;
                    // The title uses the AzureDb held by the selected model, while the "Database:"
                    // line below reads AzureDb from the queries child. These are two separate
                    // references.
                    ws.Rows[0].Cells[0].Value = "Slow SQL - " + db.InstanceName;
                    ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null,
                        FillPatternStyle.Solid);
                    ws.Rows[0].Height = 400;
                    ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;

                    ws.Rows[1].Cells[0].Value = "Database: " + azureDbQueriesVm.AzureDb.Name;
                    ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                    rowCounter = 4;
                    ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null,
                        FillPatternStyle.Solid);
                    ws.Rows[rowCounter].Cells[0].Value = "Avg Elapsed(Total) Time";
                    ws.Rows[rowCounter].Cells[1].Value = "Avg Worker(CPU) Time";
                    ws.Rows[rowCounter].Cells[2].Value = "Avg Logical Reads";
                    ws.Rows[rowCounter].Cells[3].Value = "Avg Physical Reads";
                    ws.Rows[rowCounter].Cells[4].Value = "Text";
                    ws.Rows[rowCounter].Cells[5].Value = "Object Type";
                    ws.Rows[rowCounter].Cells[6].Value = "Database";
                    ws.Rows[rowCounter].Cells[7].Value = "Schema";
                    ws.Rows[rowCounter].Cells[8].Value = "Object Name";
                    ws.Rows[rowCounter].Cells[9].Value = "Exe Count";
                    ws.Rows[rowCounter].Cells[10].Value = "Total Worker Time";
                    ws.Rows[rowCounter].Cells[11].Value = "Total Logical Reads";
                    ws.Rows[rowCounter].Cells[12].Value = "Total Physical Reads";
                    ws.Rows[rowCounter].Cells[13].Value = "Min Worker Time";
                    ws.Rows[rowCounter].Cells[14].Value = "Max Worker Time";
                    ws.Rows[rowCounter].Cells[15].Value = "Last Execution Time";
                    ws.Rows[rowCounter].Cells[16].Value = "Creation Time";
                    ws.Columns[0].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[1].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[2].SetWidth(112, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[3].SetWidth(119, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[4].SetWidth(250, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[5].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[6].SetWidth(140, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[7].SetWidth(100, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[8].SetWidth(160, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[9].SetWidth(80, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[10].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[11].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[12].SetWidth(125, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[13].SetWidth(110, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[14].SetWidth(110, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[15].SetWidth(140, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[16].SetWidth(140, WorksheetColumnWidthUnit.Pixel);

                    // Rows come from the queries child that was refreshed last in the loop above,
                    // with the same field-to-column mapping as the SQL Server branch.
                    foreach (var sqlQuery in azureDbQueriesVm.SqlQueries.ListSlowQueries)
                    {
                        rowCounter++;
                        ws.Rows[rowCounter].Height = _rowHeight;
                        PopulateCell(sqlQuery.avg_elapsed_time.ToString(), rowCounter, 0, null, _right, ws);
                        PopulateCell(sqlQuery.avg_worker_time.ToString(), rowCounter, 1, null, _right, ws);
                        PopulateCell(sqlQuery.avg_logical_reads.ToString(), rowCounter, 2, null, _right, ws);
                        PopulateCell(sqlQuery.avg_physical_reads.ToString(), rowCounter, 3, null, _right, ws);
                        PopulateCell(sqlQuery.query_text.ToString(), rowCounter, 4, null, _left, ws);
                        PopulateCell(sqlQuery.objtype.ToString(), rowCounter, 5, null, _left, ws);
                        PopulateCell(sqlQuery.db.ToString(), rowCounter, 6, null, _left, ws);
                        PopulateCell(sqlQuery.schema_name.ToString(), rowCounter, 7, null, _left, ws);
                        PopulateCell(sqlQuery.object_name.ToString(), rowCounter, 8, null, _left, ws);
                        PopulateCell(sqlQuery.execution_count.ToString(), rowCounter, 9, null, _right, ws);
                        PopulateCell(sqlQuery.total_worker_time.ToString(), rowCounter, 10, null, _right, ws);
                        PopulateCell(sqlQuery.total_logical_reads.ToString(), rowCounter, 11, null, _right, ws);
                        PopulateCell(sqlQuery.total_physical_reads.ToString(), rowCounter, 12, null, _right, ws);
                        PopulateCell(sqlQuery.min_worker_time.ToString(), rowCounter, 13, null, _right, ws);
                        PopulateCell(sqlQuery.max_worker_time.ToString(), rowCounter, 14, null, _right, ws);
                        PopulateCell(sqlQuery.last_execution_time.ToString(), rowCounter, 15, null, _left, ws);
                        PopulateCell(sqlQuery.creation_time.ToString(), rowCounter, 16, null, _left, ws);
                    }
                }


                // The workbook is assigned through the dispatcher because SpreadsheetControl is a
                // UI element. BeginInvoke only queues the assignment, so this method can return
                // before the control shows the new workbook.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SpreadsheetControl.Workbook = wb;

                }));
            }
            catch (Exception ex)
            {
                // Any failure in the lookup, the awaited refresh or the sheet building ends here.
                // The UI is reset, the error is logged, and it is queued with the application's
                // exception handler; nothing is rethrown, so callers awaiting this task see it
                // complete normally.
                ResetUi();
                logger.Error(ex);
                App.EnqueueException(ex);
            }
        }

        /// <summary>
        /// Builds the same kind of report for a MySQL server from its statement-analysis rows. It
        /// follows the SQL Server flow: resolve the model, refresh the analysis child, write the
        /// title block, header and data rows, then hand the workbook to the control.
        /// </summary>
        private async Task RunSlowMySqlReport()
        {
            try
            {
                var selectedInstance = InstanceCombo.Text;
                var wb = new Workbook(_workBookFormat);
                _row = 0;
                var selectedVm = Helper.GetVmFromInstanceName(selectedInstance);
                if (selectedVm is MySqlServerVmDt)
                {
                    var mysqlservervm = (MySqlServerVmDt)selectedVm;
                    MySqlServerQueryAnalysisVmDt vm = null;
                    foreach (TreeViewItemVM serverVmChild in mysqlservervm.Children)
                    {
                        if (serverVmChild is MySqlServerQueryAnalysisVmDt)
                        {
                            vm = (MySqlServerQueryAnalysisVmDt)serverVmChild;
                            // RefreshAnalysis is awaited so that the statement list read later is
                            // loaded first. As in the other method, when there are several
                            // analysis children each is refreshed and the last one is kept.
                            await vm.RefreshAnalysis();
                        }
                    }

                    // Returns without touching the control when the server has no analysis child.
                    if (vm == null) return;
                    var ws = wb.Worksheets.Add("Slow SQL");

                    ws.DisplayOptions.ShowGridlines = false;
                    // Both the title and the "Server:" line use the server model's Name.
                    ws.Rows[0].Cells[0].Value = "Slow SQL - " + mysqlservervm.Name;
                    ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null,
                        FillPatternStyle.Solid);
                    ws.Rows[0].Height = 400;
                    ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;

                    ws.Rows[1].Cells[0].Value = "Server: " + mysqlservervm.Name;
                    ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                    rowCounter = 4;
                    ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null,
                        FillPatternStyle.Solid);
                    // Numeric header cells go through PopulateCell so they can be right-aligned
                    // over their columns. The text headers (Query, Database, Full Scan, First
                    // Seen, Last Seen) are set directly on the cell Value.
                    PopulateCell("Total Latency", rowCounter, 0, null, _right, ws);
                    PopulateCell("Avg Latency", rowCounter, 1, null, _right, ws);
                    PopulateCell("Max Latency", rowCounter, 2, null, _right, ws);
                    PopulateCell("Lock Latency", rowCounter, 3, null, _right, ws);
                    ws.Rows[rowCounter].Cells[4].Value = "Query";
                    ws.Rows[rowCounter].Cells[5].Value = "Database";
                    PopulateCell("Exec Count", rowCounter, 6, null, _right, ws);
                    PopulateCell("Err Count", rowCounter, 7, null, _right, ws);
                    PopulateCell("Warn Count", rowCounter, 8, null, _right, ws);
                    ws.Rows[rowCounter].Cells[9].Value = "Full Scan";
                    PopulateCell("Rows Sent", rowCounter, 10, null, _right, ws);
                    PopulateCell("Rows Sent Avg", rowCounter, 11, null, _right, ws);
                    PopulateCell("Rows Examined", rowCounter, 12, null, _right, ws);
                    PopulateCell("Rows Examined Avg", rowCounter, 13, null, _right, ws);
                    PopulateCell("Rows Affected", rowCounter, 14, null, _right, ws);
                    PopulateCell("Rows Affected Avg", rowCounter, 15, null, _right, ws);
                    PopulateCell("Rows Sorted", rowCounter, 16, null, _right, ws);
                    PopulateCell("Tmp Tables", rowCounter, 17, null, _right, ws);
                    PopulateCell("Tmp Disk Tables", rowCounter, 18, null, _right, ws);
                    PopulateCell("Sort Merge Passes", rowCounter, 19, null, _right, ws);
                    ws.Rows[rowCounter].Cells[20].Value = "First Seen";
                    ws.Rows[rowCounter].Cells[21].Value = "Last Seen";
                    // There are 22 widths for columns 0 to 21. Column 4 holds the query text and
                    // gets 250 pixels, and most counters share a 90-pixel width.
                    ws.Columns[0].SetWidth(140, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[1].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[2].SetWidth(130, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[3].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[4].SetWidth(250, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[5].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[6].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[7].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[8].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[9].SetWidth(80, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[10].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[11].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[12].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[13].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[14].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[15].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[16].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[17].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[18].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[19].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[20].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[21].SetWidth(150, WorksheetColumnWidthUnit.Pixel);

                    // Rows are read through the child's parent back-reference,
                    // ParentServerVm.ServerModel.Queries, not from the child itself. This relies
                    // on RefreshAnalysis having stored its results on that server model.
                    foreach (var slowQuery in vm.ParentServerVm.ServerModel.Queries.StatementAnalysisList)
                    {
                        rowCounter++;
                        ws.Rows[rowCounter].Height = _rowHeight;
                        // The mapping runs one field per column in header order, from
                        // total_latency in column 0 to last_seen in column 21. Inserting a column
                        // means shifting every later index in both the header and this loop.
                        PopulateCell(slowQuery.total_latency.ToString(), rowCounter, 0, null, _right, ws);
                        PopulateCell(slowQuery.avg_latency.ToString(), rowCounter, 1, null, _right, ws);
                        PopulateCell(slowQuery.max_latency.ToString(), rowCounter, 2, null, _right, ws);
                        PopulateCell(slowQuery.lock_latency.ToString(), rowCounter, 3, null, _right, ws);
                        PopulateCell(slowQuery.query.ToString(), rowCounter, 4, null, _left, ws);
                        PopulateCell(slowQuery.db.ToString(), rowCounter, 5, null, _left, ws);
                        PopulateCell(slowQuery.exec_count.ToString(), rowCounter, 6, null, _left, ws);
                        PopulateCell(slowQuery.err_count.ToString(), rowCounter, 7, null, _left, ws);
                        PopulateCell(slowQuery.warn_count.ToString(), rowCounter, 8, null, _left, ws);
                        PopulateCell(slowQuery.full_scan.ToString(), rowCounter, 9, null, _right, ws);
                        PopulateCell(slowQuery.rows_sent.ToString(), rowCounter, 10, null, _right, ws);
                        PopulateCell(slowQuery.rows_sent_avg.ToString(), rowCounter, 11, null, _right, ws);
                        PopulateCell(slowQuery.rows_examined.ToString(), rowCounter, 12, null, _right, ws);
                        PopulateCell(slowQuery.rows_examined_avg.ToString(), rowCounter, 13, null, _right, ws);
                        PopulateCell(slowQuery.rows_affected.ToString(), rowCounter, 14, null, _right, ws);
                        PopulateCell(slowQuery.rows_affected_avg.ToString(), rowCounter, 15, null, _right, ws);
                        PopulateCell(slowQuery.rows_sorted.ToString(), rowCounter, 16, null, _right, ws);
                        PopulateCell(slowQuery.tmp_tables.ToString(), rowCounter, 17, null, _right, ws);
                        PopulateCell(slowQuery.tmp_disk_tables.ToString(), rowCounter, 18, null, _right, ws);
                        PopulateCell(slowQuery.sort_merge_passes.ToString(), rowCounter, 19, null, _right, ws);
                        PopulateCell(slowQuery.first_seen.ToString(), rowCounter, 20, null, _left, ws);
                        PopulateCell(slowQuery.last_seen.ToString(), rowCounter, 21, null, _left, ws);
                    }
                }


                // Queues the workbook assignment on the UI dispatcher without waiting, exactly as
                // in the SQL Server report.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SpreadsheetControl.Workbook = wb;

                }));
            }
            catch (Exception ex)
            {
                // Errors from the MySQL path follow the same route as the SQL Server report: the
                // UI is reset, the error is logged and queued, and the exception is swallowed.
                ResetUi();
                logger.Error(ex);
                App.EnqueueException(ex);
            }
        }

    }
}
