/*
 * Builds spreadsheet reports for the server instance named in InstanceCombo and shows them in
 * SpreadsheetControl. Each Run method passes the selected text to Helper.GetVmFromInstanceName and
 * picks a branch with an is test on the returned view model. It then refreshes the matching child
 * view model, writes a title block in rows 0 to 2 and a shaded header in row 4, and adds one row
 * per item from row 5 on. The row position is kept in the rowCounter field of the partial class,
 * and each method resets it to 4 before writing headers. The finished workbook reaches the control
 * through Dispatcher.BeginInvoke. Exceptions are logged and passed to App.EnqueueException rather
 * than rethrown.
 */
using Infragistics.Documents.Excel;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Vm;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for Reports.xaml
    /// </summary>
    public partial class Reports : UserControl
    {
        /// <summary>
        /// Produces a "Slow SQL" sheet from QueryAnalVmDt when the selected instance resolves to a
        /// PgServerVmDt. RefreshAnalysis is awaited before anything is written, so the statement
        /// list read below is the refreshed one. For an instance of any other type, no sheet is
        /// added, but the empty workbook is still assigned to the control.
        /// </summary>
        private async Task RunSlowPgReport()
        {
            try
            {
                var instanceName = InstanceCombo.Text;
                // The workbook is created before the type test, so every path that reaches the
                // final BeginInvoke assigns a workbook, even one with no worksheets.
                var wb = new Workbook(_workBookFormat);
                _row = 0;
                var iObject = Helper.GetVmFromInstanceName(instanceName);
                if (iObject is PgServerVmDt)
                {
                    var pgVm = (PgServerVmDt)iObject;
                    var vm = pgVm.QueryAnalVmDt;
                    // Without a query analysis view model the method returns before any
                    // assignment, so SpreadsheetControl keeps whatever workbook it already showed.
                    if (vm == null) return;
                    await vm.RefreshAnalysis();

                    var ws = wb.Worksheets.Add("Slow SQL");
                    ws.DisplayOptions.ShowGridlines = false;
                    ws.Rows[0].Cells[0].Value = "Slow SQL - " + pgVm.Name;
                    ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null, FillPatternStyle.Solid);
                    // Row and font heights in this library are in twips, so 400 is 20 points and
                    // 300 is 15 points, which gives the title row room for its larger font.
                    ws.Rows[0].Height = 400;
                    ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;
                    ws.Rows[1].Cells[0].Value = "Server: " + pgVm.Name;
                    // The stamp reads DateTime.Now twice and uses the current culture's long date
                    // and short time formats.
                    ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                    // If the refresh left error text, the sheet holds only the title block and a
                    // yellow error row at row 4. The workbook is shown and the method returns
                    // before any header or data rows are written.
                    if (!string.IsNullOrEmpty(vm.ErrorMessagesText))
                    {
                        ws.Rows[4].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.Yellow), null, FillPatternStyle.Solid);
                        ws.Rows[4].Cells[0].Value = "Error: " + vm.ErrorMessagesText;

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SpreadsheetControl.Workbook = wb;
                        }));

                        return;
                    }

                    // rowCounter is a shared field, not a local, so it must be reset here. Row 3
                    // stays blank as a spacer and the header sits on the fifth row.
                    rowCounter = 4;
                    ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                    // Numeric headers go through PopulateCell with _right, while the headers at
                    // columns 5, 6, 8, 9 and 10 are set directly on Value.
                    PopulateCell("total_exec_time", rowCounter, 0, null, _right, ws);
                    PopulateCell("mean_exec_time", rowCounter, 1, null, _right, ws);
                    PopulateCell("calls", rowCounter, 2, null, _right, ws);
                    PopulateCell("max_exec_time", rowCounter, 3, null, _right, ws);
                    PopulateCell("total_plan_time", rowCounter, 4, null, _right, ws);

                    ws.Rows[rowCounter].Cells[5].Value = "Query";
                    ws.Rows[rowCounter].Cells[6].Value = "Database";

                    PopulateCell("hit_percent", rowCounter, 7, null, _right, ws);

                    ws.Rows[rowCounter].Cells[8].Value = "toplevel";
                    ws.Rows[rowCounter].Cells[9].Value = "First Seen";
                    ws.Rows[rowCounter].Cells[10].Value = "Last Seen";
                    // All eleven header columns get fixed pixel widths. Column 5 is the widest
                    // because it holds the query text.
                    ws.Columns[0].SetWidth(140, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[1].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[2].SetWidth(110, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[3].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[4].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[5].SetWidth(250, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[6].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[7].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[8].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[9].SetWidth(120, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[10].SetWidth(120, WorksheetColumnWidthUnit.Pixel);

                    // Rows come from vm.ParentServerVm.ServerModel.Queries rather than from vm
                    // itself, so the data written is whatever RefreshAnalysis left on the server
                    // model. Each statement takes the next row, so three statements fill rows 5, 6
                    // and 7.
                    foreach (var stat in vm.ParentServerVm.ServerModel.Queries.StatementAnalysisList)
                    {
                        rowCounter += 1;
                        ws.Rows[rowCounter].Height = _rowHeight;
                        // N2 formats with group separators and two decimals under the current
                        // culture, so 1234.5 becomes 1,234.50 in en-US. The calls count is written
                        // with plain ToString.
                        PopulateCell(stat.total_exec_time.ToString("N2"), rowCounter, 0, null, _right, ws);
                        PopulateCell(stat.mean_exec_time.ToString("N2"), rowCounter, 1, null, _right, ws);
                        PopulateCell(stat.calls.ToString(), rowCounter, 2, null, _right, ws);
                        PopulateCell(stat.max_exec_time.ToString("N2"), rowCounter, 3, null, _right, ws);
                        // From column 4 on, values use _left alignment and plain ToString. If a
                        // reference-typed member such as query or datname were null, the call
                        // would throw and the catch block would end the report.
                        PopulateCell(stat.total_plan_time.ToString(), rowCounter, 4, null, _left, ws);
                        PopulateCell(stat.query.ToString(), rowCounter, 5, null, _left, ws);
                        PopulateCell(stat.datname.ToString(), rowCounter, 6, null, _left, ws);
                        PopulateCell(stat.hit_percent.ToString(), rowCounter, 7, null, _left, ws);
                        PopulateCell(stat.toplevel.ToString(), rowCounter, 8, null, _left, ws);
                    }
                }

                // BeginInvoke queues the assignment on the control's dispatcher and returns at
                // once. An exception thrown by the assignment is raised there, outside this try
                // block.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SpreadsheetControl.Workbook = wb;
                }));
            }
            catch (Exception ex)
            {
                // On any failure the UI is reset, the exception goes to the logger and to
                // App.EnqueueException, and nothing is rethrown, so the returned Task completes
                // normally.
                ResetUi();
                logger.Error(ex);
                App.EnqueueException(ex);
            }
        }

        /// <summary>
        /// Builds one "Health Checks" sheet for either a SqlServerVMDt or a DesktopAzureDbVM, with
        /// the same Name, Result and Comment layout in both branches. The sheet is added before the
        /// type test, so an instance of any other type still produces a workbook with one empty
        /// sheet.
        /// </summary>
        private async Task RunHealthcheckReport()
        {
            try
            {
                var wb = new Workbook(_workBookFormat);
                var ws = wb.Worksheets.Add("Health Checks");
                _row = 0;
                var iObject = Helper.GetVmFromInstanceName(InstanceCombo.Text);

                if (iObject is SqlServerVMDt)
                {
                    var sqlServerVmDt = (SqlServerVMDt)iObject;
                    SqlServerHealthCheckVM vm = null;

                    // Each SqlServerHealthCheckVM child is refreshed and awaited in turn. If there
                    // are several, the last one found is the one whose results are written.
                    foreach (TreeViewItemVM item in sqlServerVmDt.Children)
                    {
                        if (item is SqlServerHealthCheckVM)
                        {
                            vm = (SqlServerHealthCheckVM)item;
                            await vm.RefreshHealthChecks();
                        }
                    }

                    // With no health check child, the method returns before any workbook is
                    // assigned to the control.
                    if (vm == null) return;

                    ws.DisplayOptions.ShowGridlines = false;
                    // The title and Server line both take the name from
                    // vm.SqlServerVM.ServerModel, the server model the health check view model
                    // refers to.
                    ws.Rows[0].Cells[0].Value = "Health Checks - " + vm.SqlServerVM.ServerModel.Name;
                    ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null, FillPatternStyle.Solid);
                    ws.Rows[0].Height = 400;
                    ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;
                    ws.Rows[1].Cells[0].Value = "Server: " + vm.SqlServerVM.ServerModel.Name;
                    ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                    // The header goes on row 4 after the shared counter is reset, leaving row 3
                    // empty.
                    rowCounter = 4;
                    ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                    ws.Rows[rowCounter].Cells[0].Value = "Name";
                    ws.Rows[rowCounter].Cells[1].Value = "Result";
                    ws.Rows[rowCounter].Cells[2].Value = "Comment";
                    ws.Columns[0].SetWidth(180, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[1].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[2].SetWidth(600, WorksheetColumnWidthUnit.Pixel);

                    // Data rows start at 5. Name and Result are always written, and Comment only
                    // when it is non-null, which leaves that cell empty otherwise.
                    foreach (var healthCheck in vm.ListRawHealthChecks)
                    {
                        rowCounter += 1;
                        ws.Rows[rowCounter].Height = _rowHeight;
                        PopulateCell(healthCheck.Name.ToString(), rowCounter, 0, null, _left, ws);
                        PopulateCell(healthCheck.Result.ToString(), rowCounter, 1, null, _left, ws);

                        if (healthCheck.Comment != null)
                            PopulateCell(healthCheck.Comment.ToString(), rowCounter, 2, null, _left, ws);
                    }
                }
                else if (iObject is DesktopAzureDbVM)
                {
                    // Azure branch, with the same layout as the SQL branch and its own child type
                    // and collection.
                    var azureDbVm = (DesktopAzureDbVM)iObject;
                    AzureDbHealthCheckVMDt vm = null;

                    // As in the SQL branch, each matching child is refreshed and the last one
                    // found is the one written.
                    foreach (TreeViewItemVM item in azureDbVm.Children)
                    {
                        if (item is AzureDbHealthCheckVMDt)
                        {
                            vm = (AzureDbHealthCheckVMDt)item;
                            vm.RefreshHealthChecks();
                        } 
                    }
                    // With no AzureDbHealthCheckVMDt child, the method returns and the control
                    // keeps its current workbook.
                    if (vm == null) return;

                    ws.DisplayOptions.ShowGridlines = false;
                    // The title uses the database's InstanceName, while the Server line uses its
                    // Name, so the two lines can show different text.
                    ws.Rows[0].Cells[0].Value = "Health Checks - " + azureDbVm.AzureDb.InstanceName;
                    ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null, FillPatternStyle.Solid);
                    ws.Rows[0].Height = 400;
                    ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;
                    ws.Rows[1].Cells[0].Value = "Server: " + azureDbVm.AzureDb.Name;
                    ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                    rowCounter = 4;
                    ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                    ws.Rows[rowCounter].Cells[0].Value = "Name";
                    ws.Rows[rowCounter].Cells[1].Value = "Result";
                    ws.Rows[rowCounter].Cells[2].Value = "Comment";
                    ws.Columns[0].SetWidth(180, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[1].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[2].SetWidth(600, WorksheetColumnWidthUnit.Pixel);

                    // Rows come from ListDbHealthChecks, a different collection from the SQL
                    // branch's ListRawHealthChecks, filling the same three columns.
                    foreach (var healthCheck in vm.ListDbHealthChecks)
                    {
                        rowCounter += 1;
                        ws.Rows[rowCounter].Height = _rowHeight;
                        PopulateCell(healthCheck.Name.ToString(), rowCounter, 0, null, _left, ws);
                        PopulateCell(healthCheck.Result.ToString(), rowCounter, 1, null, _left, ws);

                        if (healthCheck.Comment != null)
                            PopulateCell(healthCheck.Comment.ToString(), rowCounter, 2, null, _left, ws);
                    }
                }

                // Reached by both branches and by instances of unmatched types. Only the early
                // returns above skip it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SpreadsheetControl.Workbook = wb;
                }));
            }
            catch (Exception ex)
            {
                // Failures are logged and queued but not rethrown, so callers awaiting the Task
                // see it complete normally.
                logger.Error(ex);
                App.EnqueueException(ex);
            }
        }
        /// <summary>
        /// Builds the same three-column health check sheet for a MySqlServerVmDt, from its
        /// MySqlServerHealthCheckVmDt children. The sheet is added before the type test, so other
        /// instance types get an empty "Health Checks" sheet.
        /// </summary>
        private async Task RunMySqlHealthcheckReport()
        {
            try
            {
                var wb = new Workbook(_workBookFormat);
                var ws = wb.Worksheets.Add("Health Checks");
                _row = 0;
                var iObject = Helper.GetVmFromInstanceName(InstanceCombo.Text);

                if (iObject is MySqlServerVmDt)
                {
                    var mysSqlServerVmDt = (MySqlServerVmDt)iObject;
                    MySqlServerHealthCheckVmDt vm = null;

                    // Each matching child is refreshed and awaited, and the last one found
                    // supplies the rows.
                    foreach (TreeViewItemVM item in mysSqlServerVmDt.Children)
                    {
                        if (item is MySqlServerHealthCheckVmDt)
                        {
                            vm = (MySqlServerHealthCheckVmDt)item;
                            await vm.RefreshHealthChecks();
                        }
                    }

                    // Returns without assigning a workbook when the server has no health check
                    // child.
                    if (vm == null) return;

                    ws.DisplayOptions.ShowGridlines = false;
                    // The title and Server line both use vm.MySqlServerVm.Name, the server reached
                    // through the health check view model.
                    ws.Rows[0].Cells[0].Value = "Health Checks - " + vm.MySqlServerVm.Name;
                    ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null, FillPatternStyle.Solid);
                    ws.Rows[0].Height = 400;
                    ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;
                    ws.Rows[1].Cells[0].Value = "Server: " + vm.MySqlServerVm.Name;
                    ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                    rowCounter = 4;
                    ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                    ws.Rows[rowCounter].Cells[0].Value = "Name";
                    ws.Rows[rowCounter].Cells[1].Value = "Result";
                    ws.Rows[rowCounter].Cells[2].Value = "Comment";
                    ws.Columns[0].SetWidth(180, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[1].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[2].SetWidth(600, WorksheetColumnWidthUnit.Pixel);

                    // Each item in HealthChecksCollection takes the next row from 5 on. Comment is
                    // written only when non-null.
                    foreach (var healthCheck in vm.HealthChecksCollection)
                    {
                        rowCounter += 1;
                        ws.Rows[rowCounter].Height = _rowHeight;
                        PopulateCell(healthCheck.Name.ToString(), rowCounter, 0, null, _left, ws);
                        PopulateCell(healthCheck.Result.ToString(), rowCounter, 1, null, _left, ws);

                        if (healthCheck.Comment != null)
                            PopulateCell(healthCheck.Comment.ToString(), rowCounter, 2, null, _left, ws);
                    }
                }

                // The assignment is queued on the dispatcher, so the method completes before the
                // control shows the workbook.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SpreadsheetControl.Workbook = wb;
                }));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                App.EnqueueException(ex);
            }
        }

        /// <summary>
        /// Mirrors the MySQL version for a PgServerVmDt, reading PgServerHealthCheckVmDt children
        /// and their HealthChecksCollection. For any other instance type, an empty "Health Checks"
        /// sheet is shown.
        /// </summary>
        private async Task RunPgHealthcheckReport()
        {
            try
            {
                var wb = new Workbook(_workBookFormat);
                var ws = wb.Worksheets.Add("Health Checks");
                _row = 0;
                var iObject = Helper.GetVmFromInstanceName(InstanceCombo.Text);

                if (iObject is PgServerVmDt)
                {
                    var pgVm = (PgServerVmDt)iObject;
                    PgServerHealthCheckVmDt vm = null;

                    // Each matching child is refreshed and awaited, and the last one found is
                    // used.
                    foreach (TreeViewItemVM item in pgVm.Children)
                    {
                        if (item is PgServerHealthCheckVmDt)
                        {
                            vm = (PgServerHealthCheckVmDt)item;
                            await vm.RefreshHealthChecks();
                        }
                    }

                    // With no health check child, nothing is assigned and the earlier workbook
                    // stays visible.
                    if (vm == null) return;

                    ws.DisplayOptions.ShowGridlines = false;
                    // The title and Server line both come from vm.PgServerVm.Name.
                    ws.Rows[0].Cells[0].Value = "Health Checks - " + vm.PgServerVm.Name;
                    ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null, FillPatternStyle.Solid);
                    ws.Rows[0].Height = 400;
                    ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;
                    ws.Rows[1].Cells[0].Value = "Server: " + vm.PgServerVm.Name;
                    ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                    rowCounter = 4;
                    ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                    ws.Rows[rowCounter].Cells[0].Value = "Name";
                    ws.Rows[rowCounter].Cells[1].Value = "Result";
                    ws.Rows[rowCounter].Cells[2].Value = "Comment";
                    ws.Columns[0].SetWidth(180, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[1].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                    ws.Columns[2].SetWidth(600, WorksheetColumnWidthUnit.Pixel);

                    // Rows start at 5, and an empty Comment cell means the check's Comment was
                    // null.
                    foreach (var healthCheck in vm.HealthChecksCollection)
                    {
                        rowCounter += 1;
                        ws.Rows[rowCounter].Height = _rowHeight;
                        PopulateCell(healthCheck.Name.ToString(), rowCounter, 0, null, _left, ws);
                        PopulateCell(healthCheck.Result.ToString(), rowCounter, 1, null, _left, ws);

                        if (healthCheck.Comment != null)
                            PopulateCell(healthCheck.Comment.ToString(), rowCounter, 2, null, _left, ws);
                    }
                }

                // Queued on the dispatcher, like the other reports.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SpreadsheetControl.Workbook = wb;
                }));
            }
            catch (Exception ex)
            {
                // Logged and queued, not rethrown.
                logger.Error(ex);
                App.EnqueueException(ex);
            }
        }

        /// <summary>
        /// Writes one row per AgentJobExecution for a SqlServerVMDt. Unlike the health check
        /// reports, the type test and the AgentVM lookup come before any workbook exists, so a
        /// non-matching instance or a missing AgentVM returns without touching SpreadsheetControl.
        /// </summary>
        private async Task RunAgentJobsReport()
        {
            try
            {
                _row = 0;
                var iObject = Helper.GetVmFromInstanceName(InstanceCombo.Text);

                if (!(iObject is SqlServerVMDt))
                    return;

                var sqlServerVmDt = (SqlServerVMDt)iObject;
                AgentVM vm = null;

                // Each AgentVM child gets RefreshJobHistory, and the last one found supplies the
                // rows.
                foreach (TreeViewItemVM item in sqlServerVmDt.Children)
                {
                    if (item is AgentVM)
                    {
                        vm = (AgentVM)item;
                        vm.RefreshJobHistory();
                    }
                }

                if (vm == null) return;

                // The workbook is created only once an AgentVM has been found.
                var wb = new Workbook(_workBookFormat);
                var ws = wb.Worksheets.Add("Jobs");

                ws.DisplayOptions.ShowGridlines = false;
                ws.Rows[0].Cells[0].Value = "Jobs - " + vm.SqlServerVm.ServerModel.Name;
                ws.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(Color.LightGray), null, FillPatternStyle.Solid);
                ws.Rows[0].Height = 400;
                ws.Rows[0].Cells[0].CellFormat.Font.Height = 300;
                ws.Rows[1].Cells[0].Value = "Server: " + vm.SqlServerVm.ServerModel.Name;
                ws.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                // The header row holds ten columns, from Start to Op Paged, matching the ten
                // values written per job below.
                rowCounter = 4;
                ws.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                ws.Rows[rowCounter].Cells[0].Value = "Start";
                ws.Rows[rowCounter].Cells[1].Value = "JobName";
                ws.Rows[rowCounter].Cells[2].Value = "Status";
                ws.Rows[rowCounter].Cells[3].Value = "Seconds";
                ws.Rows[rowCounter].Cells[4].Value = "Message";
                ws.Rows[rowCounter].Cells[5].Value = "End";
                ws.Rows[rowCounter].Cells[6].Value = "Retries";
                ws.Rows[rowCounter].Cells[7].Value = "Op Emailed";
                ws.Rows[rowCounter].Cells[8].Value = "Op NetSent";
                ws.Rows[rowCounter].Cells[9].Value = "Op Paged";
                // Fixed pixel widths for all ten columns, wider for the job name, message and
                // dates.
                ws.Columns[0].SetWidth(150, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[1].SetWidth(190, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[2].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[3].SetWidth(90, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[4].SetWidth(180, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[5].SetWidth(140, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[6].SetWidth(70, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[7].SetWidth(70, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[8].SetWidth(70, WorksheetColumnWidthUnit.Pixel);
                ws.Columns[9].SetWidth(70, WorksheetColumnWidthUnit.Pixel);


                // Rows come from vm.Agent.AgentJobExecutionList. Each job fills row 5, 6 and so
                // on, so two executions end on row 6.
                foreach (AgentJobExecution job in vm.Agent.AgentJobExecutionList)
                {
                    rowCounter += 1;
                    ws.Rows[rowCounter].Height = _rowHeight;
                    // RunDate, RunEndDate, JobName and Message use plain ToString with no null
                    // check, so a null reference value would throw and end the report through the
                    // catch block.
                    PopulateCell(job.RunDate.ToString(), rowCounter, 0, null, _left, ws);
                    PopulateCell(job.JobName.ToString(), rowCounter, 1, null, _left, ws);
                    PopulateCell(job.RunStatus.ToString(), rowCounter, 2, null, _left, ws);
                    PopulateCell(job.Seconds.ToString(), rowCounter, 3, null, _left, ws);
                    PopulateCell(job.Message.ToString(), rowCounter, 4, null, _left, ws);
                    PopulateCell(job.RunEndDate.ToString(), rowCounter, 5, null, _left, ws);
                    PopulateCell(job.Retries.ToString(), rowCounter, 6, null, _left, ws);
                    // The three operator columns are null-checked and written as an empty string
                    // when null, so a job without those values still gets a full row.
                    PopulateCell(job.OpEmailed==null?"":job.OpEmailed.ToString(), rowCounter, 7, null, _left, ws);
                    PopulateCell(job.OpNetSent==null?"":job.OpNetSent.ToString(), rowCounter, 8, null, _left, ws);
                    PopulateCell(job.OpPaged==null ? "" : job.OpPaged.ToString(), rowCounter, 9, null, _left, ws);
                }

                // Queued on the dispatcher and not awaited.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SpreadsheetControl.Workbook = wb;
                }));
            }
            catch (Exception ex)
            {
                // As in the slow report, the UI is reset before the exception is logged and
                // queued. Nothing is rethrown, so the returned Task completes normally.
                ResetUi();
                logger.Error(ex);
                App.EnqueueException(ex);
            }
        }
    }
}
