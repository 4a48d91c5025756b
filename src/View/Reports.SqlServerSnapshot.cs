/*
 * Builds an in-memory Excel workbook that snapshots the state of the instance named in
 * InstanceCombo, then shows it in SpreadsheetControl. For a SqlServerVMDt the session lists are
 * refreshed first, either from the PriteZa service or from the local activity view model, and the
 * dashboard is bound and a screenshot of its graphs is queued onto the Counters sheet. A
 * SqlServerVMDt gets Counters, Databases and Sessions sheets, while a DesktopAzureDbVM gets only
 * Counters and Sessions and has no refresh beforehand. The shared rowCounter field places rows:
 * the pair, header and row helpers take no row argument, so every block sets rowCounter before it
 * writes. Worksheet work runs in the method body, and the screenshot and the final assignment to
 * the control are queued on the dispatcher in that order.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Infragistics.Documents.Excel;
using priteZaCommon.Model;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using quateRo.Model.Sql;
using Path = System.IO.Path;
using System.Runtime.CompilerServices;
using priteZaCommon.Model.Azure;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.Sql;

namespace quateRo.View
{
	public partial class Reports
	{
		/// <summary>
		/// Reads InstanceCombo.Text, sets Visibility and touches the main window, so it must start
		/// on the WPF UI thread. The instance is looked up by name three times, and each step acts
		/// only on the view model type it recognises. If the name matches neither type, the control
		/// is still given a workbook, but one with no worksheets.
		/// </summary>
		private async Task RunSqlPerformanceSnapshotReport()
		{
			// One try wraps the whole report. A failure at any step is logged and queued to the
			// app, the workbook is not shown, and the closing log line still runs.
			try
			{
				logger.Info("RunPerformanceSnapshotReport()");

				// 1. Get the stuff to report on.
				var targetInstance = Helper.GetVmFromInstanceName(InstanceCombo.Text);
				// Only a SqlServerVMDt has its sessions refreshed. An Azure view model is reported
				// from the lists it already holds.
				if (targetInstance is SqlServerVMDt vm1)
				{
					// When connected, the session list comes from the remote service. Otherwise
					// the local activity view model refreshes it.
					if (App.IsConnectedToPriteZaService)
					{
						
						// The combo text is copied into a local before Task.Run, because the
						// lambda runs on a pool thread and must not read a WPF control.
						var instanceName = InstanceCombo.Text;
						// The service call runs off the UI thread but is awaited, so the refreshed
						// list is stored before anything else in the report reads it.
						await Task.Run(async () =>
						{
							// An 'as' cast gives null if ServerModel is not a SqlServer, and the
							// next line then throws into the catch below.
							var svr = vm1.ServerModel as SqlServer;
							// SessionRequests is replaced as a whole by the list returned for this
							// instance name.
							svr.SessionRequests = await App.PriteZaServerProxy.Service.RefreshSqlSessions(instanceName);

						});
						// Runs after the await has completed, so it builds from the
						// SessionRequests list that was just stored.
						vm1.ServerModel.BuildRequestsFromMainList();
					}
					else
					{
						// The child view model is found by its name string. The hard cast throws
						// InvalidCastException if it is some other type, and the exception ends up
						// in the catch.
						var sqlServerSessionVm = Helper.GetSqlServerChildVm(vm1, "SqlServerActivityVM");
						 // Awaited, so the local refresh finishes before the dashboard is bound
						 // and the counters are read.
						 await ((SqlServerActivityVM)sqlServerSessionVm).ManualRefreshSessions();
					}
				}

            

            // 2. Show reporting area
            logger.Info("RunPerformanceSnapshotReport() 1");
				// Looked up again by the same combo text. Only a SqlServerVMDt is bound to the
				// dashboard, so the Azure path has no dashboard to screenshot later.
				var serverTarget = Helper.GetVmFromInstanceName(InstanceCombo.Text);

				if (serverTarget is SqlServerVMDt vm)
				{
					// Awaited so the dashboard holds this instance's data before the delayed
					// screenshot further down captures its graphs.
					await App.Mw.BindSqlServerVmToDashboard(vm);
				}

				// Hides the dashboards, shows this report view and resets _row. The sheets below
				// use rowCounter, not _row, for placement.
				App.Mw.HideDashboards();
				Visibility = Visibility.Visible;
				_row = 0;
				logger.Info("RunPerformanceSnapshotReport() 2");

				// 3. Gather info to write to report
				var targetVm = Helper.GetVmFromInstanceName(InstanceCombo.Text);
				// The whole workbook is built in memory in _workBookFormat. It reaches the screen
				// only through the dispatcher call at the end.
				var wbSnapshot = new Infragistics.Documents.Excel.Workbook(_workBookFormat);

				if (targetVm is SqlServerVMDt vm2)
				{
					// The tempdb view model can be null, and in that case the three TempDb rows
					// are skipped.
					var sqlDbVm = Helper.GetSqlDbVmFromSqlServerVm(vm2, "tempdb");
					var sqlMemVm = Helper.GetSqlServerChildVm(vm2, "SqlServerMemoryVM");
					// The server-level counters below are all read from this model, as it stands
					// after the refresh in step 1.
					var sqlServer = (vm2.ServerModel as SqlServerDt);
					// One background colour is passed to every label and value pair on the
					// Counters sheet.
					var countersBackground = Color.LightGray;

					// 3.1 Add counters to a worksheet
					var wsCounters = wbSnapshot.Worksheets.Add("Counters");

					// Each sheet opens with the same header: row 0 is a filled title row taller
					// than the rest with a larger font, row 1 holds the server name and row 2 the
					// run time.
					wsCounters.DisplayOptions.ShowGridlines = false;
					wsCounters.Rows[0].Cells[0].Value = "Performance Counters";
					wsCounters.Rows[0].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(Color.LightGray), null,
							FillPatternStyle.Solid);
					wsCounters.Rows[0].Height = 400;
					wsCounters.Rows[0].Cells[0].CellFormat.Font.Height = 300;

					wsCounters.Rows[1].Cells[0].Value = "Server: " + sqlServer.Name;
					// Local time, formatted by the current culture's long date and short time
					// patterns.
					wsCounters.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();
					// The General block takes columns 0 and 1 from row 5, and the Memory block
					// takes columns 3 and 4 on the same rows, leaving column 2 between them.
					wsCounters.Rows[5].Cells[0].Value = "General";
					wsCounters.Rows[5].Cells[0].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					wsCounters.Rows[5].Cells[1].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					// Sets the start row for the General block. PopulateCellPair has no row
					// parameter and places each pair from rowCounter.
					rowCounter = 5;
					// Arguments are label, value text, background, alignment, the label's column
					// (0 here) and the target sheet.
					PopulateCellPair("Total Sessions", sqlServer.AllProcessesCount.ToString(), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Active Sessions", sqlServer.ActiveProcessesCount.ToString(), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Blocked Sessions", sqlServer.BlockedProcessesCount.ToString(), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Blocking Sessions", sqlServer.BlockingProcessesCount.ToString(), countersBackground, _right, 0, wsCounters);
					// "N0" gives group separators and no decimals, so 1234567.8 becomes
					// "1,234,568" under an en-US culture.
					PopulateCellPair("SQL CPU Ms", sqlServer.TotalCpuMs.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("SQL Server Cpu %", sqlServer.RingBufferCurrentSqlCpuPc.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Non SQL Server Cpu %", sqlServer.RingBufferCurrentNonSqlCpuPc.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Transactions Sec", sqlServer.TransactionsSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Total Reads", sqlServer.TotalReads.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("TotalWrites", sqlServer.TotalWrites.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Packets Sent", sqlServer.TotalPacketsSent.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Packets Received", sqlServer.TotalPacketsReceived.ToString("N0"), countersBackground, _right, 0, wsCounters);

					// Without tempdb the Batches, Compilations and Recompilations pairs sit three
					// rows higher, because placement depends only on rowCounter.
					if (sqlDbVm != null)
					{
						// KB to MB with floating division: 1536 / 1024.0 = 1.5, shown as "1.5" by
						// "N1". Integer division would give 1.
						PopulateCellPair("TempDb Log Size Mb", (sqlDbVm.SqlDb.LogFilesSizeKb/1024.0).ToString("N1"), countersBackground, _right, 0, wsCounters);
						PopulateCellPair("TempDb Log Used Mb", (sqlDbVm.SqlDb.LogFilesUsedSizeKb/1024.0).ToString("N1"), countersBackground, _right, 0, wsCounters);
						// PercentLogUsed goes through plain string concatenation with "%" and no
						// numeric format.
						PopulateCellPair("TempDb Log Used %", sqlDbVm.SqlDb.PercentLogUsed+"%", countersBackground, _right, 0, wsCounters);
					}
					
					PopulateCellPair("Batches Sec", sqlServer.BatchRequestsSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Compilations Sec", sqlServer.SQLCompilationsSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Recompilations Sec", sqlServer.SQLReCompilationsSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
					// Label columns are 30 characters wide and value columns 16. Column 2 keeps
					// its default width and acts as the gap between the blocks.
					wsCounters.Columns[0].SetWidth(30, WorksheetColumnWidthUnit.Character);
					wsCounters.Columns[1].SetWidth(16, WorksheetColumnWidthUnit.Character);
					wsCounters.Columns[3].SetWidth(30, WorksheetColumnWidthUnit.Character);
					wsCounters.Columns[4].SetWidth(16, WorksheetColumnWidthUnit.Character);

					wsCounters.Rows[5].Cells[3].Value = "Memory";
					wsCounters.Rows[5].Cells[3].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					wsCounters.Rows[5].Cells[4].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					// Reset to 5 so the Memory pairs line up row for row beside the General pairs,
					// starting with the same header row.
					rowCounter = 5;
					// Column argument 3 puts labels in column 3 and values in column 4, under the
					// Memory header.
					PopulateCellPair("Mb Used By SQL Server", sqlServer.PhysicalMemoryInUseMb.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("OS Available Mb", sqlServer.OsAvailableMb.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Available Memory State", sqlServer.SystemMemoryStateDescShort, countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Size", sqlServer.BufferTotalPages.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Target", sqlServer.BufferTargetPages.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Max",sqlServer.MaxServerMb.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Min",sqlServer.MinServerMb.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Free", sqlServer.BufferFreePages.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Reserved", sqlServer.BufferReservedPages.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Database", sqlServer.BufferDatabasePages.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Stolen", sqlServer.BufferStolenPages.ToString(), countersBackground, _right, 3, wsCounters);
					// Both hit ratios are rounded with "N0" and suffixed with "%", so 99.6 shows
					// as "100%".
					PopulateCellPair("Buffer Cache Hit Ratio", sqlServer.BufferCacheHitRatio.ToString("N0")+"%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Page Life Expectancy", sqlServer.BufferPageLifeExpectancy.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Plan Cache Size", sqlServer.PlanCachePages.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Plan Cache Hit Ratio", sqlServer.PlanCacheHitRatio.ToString("N0")+"%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Plan Objects", sqlServer.PlanCacheObjects.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Plan Objects In Use", sqlServer.PlanCacheObjectsInUse.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Lock Kb", sqlServer.LockMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Connection Kb", sqlServer.ConnectionMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Optimizer Kb", sqlServer.OptimizerMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Granted Workspace Kb", sqlServer.GrantedWorkspaceMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("SQL Cache Kb", sqlServer.SQLCacheMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Cursor Kb", sqlServer.CursorsKB.ToString(), countersBackground, _right, 3, wsCounters);
					
					// The four session pairs follow the last Memory pair, and the screenshot goes
					// below them: at rowCounter 30 this is (30 + 4) * 21 + 40 = 754. Both are taken
					// here because rowCounter is reassigned for the Databases sheet right after.
					var sessionsRow = rowCounter;
					var screenShotYPixelsPerf = (rowCounter + 4) * 21 + 40;
				
					// The half-second wait comes after the dashboard was bound and the report made
					// visible. It gives the graphs time to render before the screenshot is queued.
					await Task.Delay(500);
					// BeginInvoke queues the screenshot and returns at once, so the Databases and
					// Sessions sheets are built while it waits. At the same priority the
					// dispatcher runs queued items in order, so this runs before the workbook is
					// handed to the control at the end.
					Dispatcher.BeginInvoke(new Action(() =>
					{
						// The screenshot is skipped if there is no dashboard or if its DataContext
						// is not the expected dashboard view model.
						if (App.Mw.SqlServerDashboard1 != null)
						{
							if (App.Mw.SqlServerDashboard1.DataContext is priteZaCommon.Vm.SqlServerDashboardVM)
							{
								// InsertScreenshot draws GraphsGrid onto the Counters sheet at the
								// precomputed Y offset. Its return value plus a 10-pixel gap is
								// added to that offset.
								screenShotYPixelsPerf += 10 + InsertScreenshot(App.Mw.SqlServerDashboard1.GraphsGrid, wsCounters, screenShotYPixelsPerf);
							}

						}
					}));

					// 4. Add databases to a worksheet
					var wsDb = wbSnapshot.Worksheets.Add("Databases");

					// Same three-row header as the Counters sheet.
					wsDb.DisplayOptions.ShowGridlines = false;
					wsDb.Rows[0].Cells[0].Value = "Databases";
					wsDb.Rows[0].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(Color.LightGray), null,
							FillPatternStyle.Solid);
					wsDb.Rows[0].Height = 400;
					wsDb.Rows[0].Cells[0].CellFormat.Font.Height = 300;

					wsDb.Rows[1].Cells[0].Value = "Server: " + sqlServer.Name;
					wsDb.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();
					// Row 4 is the column header row. The loop increments before it writes, so the
					// first database lands on row 5.
					rowCounter = 4;
					// The fill covers the whole header row, not just the ten titled cells.
					wsDb.Rows[rowCounter].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour1), null,
							FillPatternStyle.Solid);
					wsDb.Rows[rowCounter].Cells[0].Value = "Database";
					wsDb.Rows[rowCounter].Cells[1].Value = "Connections";
					// Numeric headers are right-aligned to match the right-aligned values written
					// under them. Text columns stay left.
					wsDb.Rows[rowCounter].Cells[1].CellFormat.Alignment = HorizontalCellAlignment.Right;
					wsDb.Rows[rowCounter].Cells[2].Value = "Size Mb";
					wsDb.Rows[rowCounter].Cells[2].CellFormat.Alignment = HorizontalCellAlignment.Right;
					wsDb.Rows[rowCounter].Cells[3].Value = "Log Mb";
					wsDb.Rows[rowCounter].Cells[3].CellFormat.Alignment = HorizontalCellAlignment.Right;
					wsDb.Rows[rowCounter].Cells[4].Value = "Log Used %";
					wsDb.Rows[rowCounter].Cells[4].CellFormat.Alignment = HorizontalCellAlignment.Right;
					wsDb.Rows[rowCounter].Cells[5].Value = "Trans Sec";
					wsDb.Rows[rowCounter].Cells[5].CellFormat.Alignment = HorizontalCellAlignment.Right;
					wsDb.Rows[rowCounter].Cells[6].Value = "IO Activity";
					wsDb.Rows[rowCounter].Cells[6].CellFormat.Alignment = HorizontalCellAlignment.Right;
					wsDb.Rows[rowCounter].Cells[7].Value = "Index Activity";
					wsDb.Rows[rowCounter].Cells[7].CellFormat.Alignment = HorizontalCellAlignment.Right;
					wsDb.Rows[rowCounter].Cells[8].Value = "Recovery Model";
					wsDb.Rows[rowCounter].Cells[9].Value = "State";
					// The name column is 30 characters wide, Recovery Model is 15, and the numeric
					// and State columns use _colStandardWidth.
					wsDb.Columns[0].SetWidth(30, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[1].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[2].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[3].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[4].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[5].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[6].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[7].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[8].SetWidth(15, WorksheetColumnWidthUnit.Character);
					wsDb.Columns[9].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);

					// One row per database in DbMetaDataList, with no lock held here. An empty
					// list leaves the header row alone.
					foreach (var db in vm2.SqlDbSummaryVm.DbMetaDataList)
					{
						rowCounter += 1;
						// Unlike PopulateCellPair, PopulateCell takes an explicit row and column.
						// The default colour argument leaves the fill unset.
						PopulateCell((db.Name).ToString(), rowCounter, 0, default, _left, wsDb);
						PopulateCell(db.Connections.ToString(), rowCounter, 1, default, _right, wsDb);
						PopulateCell(db.SizeMb.ToString("N0"), rowCounter, 2, default, _right, wsDb);
						PopulateCell(db.LogMb.ToString("N1"), rowCounter, 3, default, _right, wsDb);
						PopulateCell(db.LogUsedPc.ToString("N0"), rowCounter, 4, default, _right, wsDb);
						PopulateCell(db.TransactionsSec.ToString("N0"), rowCounter, 5, default, _right, wsDb);
						PopulateCell(db.IOChange.ToString("N0"), rowCounter, 6, default, _right, wsDb);
						PopulateCell(db.IndexChange.ToString("N0"), rowCounter, 7, default, _right, wsDb);
						// Null RecoveryModel or State is written as an empty cell instead of
						// calling ToString on null.
						PopulateCell(db.RecoveryModel == null ? "" : (db.RecoveryModel).ToString(), rowCounter, 8, default, _left, wsDb);
						PopulateCell(db.State == null ? "" : (db.State).ToString(), rowCounter, 9, default, _left, wsDb);
					}


					// 5. Add sessions/requests to a worksheet
					var wsSessions = wbSnapshot.Worksheets.Add("Sessions");
					// Same three-row header as the other sheets.
					wsSessions.DisplayOptions.ShowGridlines = false;
					wsSessions.Rows[0].Cells[0].Value = "Sessions";
					wsSessions.Rows[0].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(Color.LightGray), null,
							FillPatternStyle.Solid);
					wsSessions.Rows[0].Height = 400;
					wsSessions.Rows[0].Cells[0].CellFormat.Font.Height = 300;

					wsSessions.Rows[1].Cells[0].Value = "Server: " + sqlServer.Name;
					wsSessions.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

					// The saved row is put back so the four session counts go under the last
					// Memory pair. Note that they are written to the Counters sheet, not this one.
					rowCounter = sessionsRow;
					// These counts come from the refreshed lists: All Sessions is the full
					// SessionRequests list, Active Sessions is the Requests list.
					PopulateCellPair("All Sessions", sqlServer.SessionRequests.Count.ToString(), countersBackground, _right, 3,wsCounters);
					PopulateCellPair("Active Sessions", sqlServer.Requests.Count.ToString(), countersBackground, _right, 3,wsCounters);
					PopulateCellPair("Blocking Sessions", sqlServer.BlockingRequests.Count.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Blocked Sessions", sqlServer.BlockedRequests.Count.ToString(), countersBackground, _right, 3,wsCounters);

					// Reset to 4 so the first section title lands on row 5.
					rowCounter = 4;
					// Columns 0 through 17, eighteen in all, get the same width to fit the widest
					// request and session rows.
					wsSessions.Columns[0].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[1].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[2].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[3].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[4].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[5].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[6].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[7].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[8].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[9].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[10].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[11].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[12].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[13].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[14].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[15].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[16].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[17].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);

					// Holds the list's monitor while counting and iterating, so any other code
					// that locks the same list waits. The whole section is omitted when the list
					// is empty.
					lock (sqlServer.BlockingRequests)
					{
						if (sqlServer.BlockingRequests.Count > 0)
						{
							// Each section is a filled title row, then a header row, then the item
							// rows, then two increments that leave a gap before the next title.
							// Starting from 4, the title is on row 5 and the header on row 6.
							rowCounter += 1;

							wsSessions.Rows[rowCounter].Cells[0].Value = "Blocking Requests: ";
							wsSessions.Rows[rowCounter].CellFormat.Fill =
								new CellFillPattern(
									new WorkbookColorInfo(_cellColour2), null,
									FillPatternStyle.Solid);
							rowCounter += 1;
							// Blocking requests use their own header and row writer. Blocked
							// requests and all requests share WriteRequestsHeaderRow and
							// WriteRequest.
							WriteBlockingSessionsHeaderRow(wsSessions);

							foreach (var request in sqlServer.BlockingRequests)
							{
								// Every item row gets the same _rowHeight. The writer places it
								// from the shared rowCounter.
								WriteBlockingSession(_rowHeight, wsSessions, request);
							}

							rowCounter += 1;
							rowCounter += 1;
						}
					}
					// Locked and skipped when empty, the same way as the blocking section.
					lock (sqlServer.BlockedRequests)
					{
						if (sqlServer.BlockedRequests.Count > 0)
						{
							rowCounter += 1;
							wsSessions.Rows[rowCounter].Cells[0].Value = "Blocked Requests: ";
							wsSessions.Rows[rowCounter].CellFormat.Fill =
								new CellFillPattern(
									new WorkbookColorInfo(_cellColour2), null,
									FillPatternStyle.Solid);
							rowCounter += 1;
							WriteRequestsHeaderRow(wsSessions);

							foreach (var request in sqlServer.BlockedRequests)
							{
								WriteRequest(_rowHeight, wsSessions, request);
							}

							rowCounter += 1;
							rowCounter += 1;
						}
					}

					// Same pattern for the list of all active requests.
					lock (sqlServer.Requests)
					{
						if (sqlServer.Requests.Count > 0)
						{
							rowCounter += 1;
							wsSessions.Rows[rowCounter].Cells[0].Value = "All Requests: ";
							wsSessions.Rows[rowCounter].CellFormat.Fill =
								new CellFillPattern(
									new WorkbookColorInfo(_cellColour2), null,
									FillPatternStyle.Solid);
							rowCounter += 1;
							WriteRequestsHeaderRow(wsSessions);

							foreach (var request in sqlServer.Requests)
							{
								WriteRequest(_rowHeight, wsSessions, request);
							}

							rowCounter += 1;
							rowCounter += 1;
						}
					}


					// The Sessions section is written unconditionally. With no sessions it holds
					// only its title and header rows.
					rowCounter += 1;
					wsSessions.Rows[rowCounter].Cells[0].Value = "Sessions: ";
					wsSessions.Rows[rowCounter].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					rowCounter += 1;
					WriteSessionsHeaderRow(wsSessions);
					// Iterated without a lock, unlike the three request lists above.
					foreach (var session in sqlServer.SessionRequests)
					{
						WriteSession(_rowHeight, wsSessions, session);
					}

					var screenShotYPixels = rowCounter * 21 + 20;
				}
				// Marks the end of the SQL Server branch, or that it was skipped.
				logger.Info("RunPerformanceSnapshotReport() 3");

				// Azure
				if (targetVm is DesktopAzureDbVM avm)
				{
			
					// The Azure branch mirrors the Counters and Sessions layout, but it has no
					// Databases sheet and no screenshot. Its lists were not refreshed by this
					// method.
					var sqlDb = avm.AzureDb;
					var countersBackground = Color.LightGray;

					// A view model cannot be both types, so at most one branch adds a sheet named
					// "Counters" to this workbook.
					var wsCounters = wbSnapshot.Worksheets.Add("Counters");

					wsCounters.DisplayOptions.ShowGridlines = false;
					wsCounters.Rows[0].Cells[0].Value = "Performance Counters";
					wsCounters.Rows[0].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(Color.LightGray), null,
							FillPatternStyle.Solid);
					wsCounters.Rows[0].Height = 400;
					wsCounters.Rows[0].Cells[0].CellFormat.Font.Height = 300;

					wsCounters.Rows[1].Cells[0].Value = "Server: " + sqlDb.Name;
					wsCounters.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();
					wsCounters.Rows[5].Cells[0].Value = "General";
					wsCounters.Rows[5].Cells[0].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					wsCounters.Rows[5].Cells[1].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					// In the Azure branch the four session figures in the General block are counts
					// of the model's lists, not server counters.
					rowCounter = 5;
					PopulateCellPair("Total Sessions", sqlDb.SessionRequests.Count.ToString(), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Active Sessions", sqlDb.Requests.Count.ToString(), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Blocked Sessions", sqlDb.BlockedRequests.Count.ToString(), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Blocking Sessions", sqlDb.BlockingRequests.Count.ToString(), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("SQL CPU Ms", sqlDb.TotalCpuMs.ToString("N0"), countersBackground, _right, 0, wsCounters);
					// The five DTU rows read per-database average or maximum percentages from the
					// Azure model.
					PopulateCellPair("DTU Cpu %", sqlDb.DbAvgCpuPc.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("DTU Data IO %", sqlDb.DbAvgDataIoPc.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("DTU Log IO %", sqlDb.DbAvgLogIoPc.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("DTU Session %", sqlDb.DbMaxSessionsPc.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("DTU Request %", sqlDb.DbMaxRequestsPc.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Transactions Sec", sqlDb.TransactionsSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Total Reads", sqlDb.TotalReads.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("TotalWrites", sqlDb.TotalWrites.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Packets Sent", sqlDb.TotalPacketsSent.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Packets Received", sqlDb.TotalPacketsReceived.ToString("N0"), countersBackground, _right, 0, wsCounters);

					PopulateCellPair("Batches Sec", sqlDb.BatchRequestsSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Compilations Sec", sqlDb.SQLCompilationsSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
					PopulateCellPair("Recompilations Sec", sqlDb.SQLReCompilationsSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
					wsCounters.Columns[0].SetWidth(30, WorksheetColumnWidthUnit.Character);
					wsCounters.Columns[1].SetWidth(16, WorksheetColumnWidthUnit.Character);
					wsCounters.Columns[3].SetWidth(30, WorksheetColumnWidthUnit.Character);
					wsCounters.Columns[4].SetWidth(16, WorksheetColumnWidthUnit.Character);
					
					wsCounters.Rows[5].Cells[3].Value = "Memory";
					wsCounters.Rows[5].Cells[3].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					wsCounters.Rows[5].Cells[4].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					// Reset to 5 so the Memory block sits beside the General block, just as in the
					// SQL Server branch.
					rowCounter = 5;
					// Every Azure memory pair uses column 3, so labels go in column 3 and values
					// in column 4.
					PopulateCellPair("% Of DTU Used", sqlDb.DbAvgMemoryPc.ToString("N0"), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Hit Ratio %", sqlDb.BufferHitRatio.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Page Life Expectancy Secs", sqlDb.PageLifeExpectancy.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Total MB", sqlDb.InstanceTotalMb.ToString("N0"), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Target MB", sqlDb.InstanceTargetMb.ToString("N0"), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Free MB", sqlDb.FreeMb.ToString("N0"), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Grants MB", sqlDb.GrantedMemMb.ToString("N0"), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Grants Outstanding", sqlDb.MemoryGrantsOutstanding.ToString("N0"), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Grants Pending", sqlDb.MemoryGrantsPending.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Avg Memory Grant Wait Ms", sqlDb.AvgMemoryGrantWaitMs.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Lookups Sec", sqlDb.BufferPageLookupsSec.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Lazy Writes Sec", sqlDb.BufferLazyWritesSec.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Read Ahead Pages Sec",  sqlDb.BufferReadaheadPagesSec.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Physical Reads Sec",  sqlDb.BufferPagePhysicalReadsSec.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Buffer Physical Writes Sec",  sqlDb.BufferPagePhysicalWritesSec.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Free List Stalls Sec",  sqlDb.FreeListStallsSec.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Lock Kb", sqlDb.LockMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Connection Kb", sqlDb.ConnectionMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Optimizer Kb", sqlDb.OptimizerMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Granted Workspace Kb", sqlDb.GrantedWorkspaceMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("SQL Cache Kb", sqlDb.SQLCacheMemoryKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Cursor Kb", sqlDb.CursorKB.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Plan Cache Size", sqlDb.PlanCachePages.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Plan Cache Hit Ratio", sqlDb.PlanHitRatio.ToString("N0") + "%", countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Plan Objects", sqlDb.PlanCacheObjectCount.ToString(), countersBackground, _right, 3, wsCounters);
					PopulateCellPair("Plan Objects In Use", sqlDb.PlanCacheObjectsInUse.ToString(), countersBackground, _right, 3, wsCounters);
					
					// The Azure Sessions sheet has the same header and sections. No session counts
					// are appended to its Counters sheet.
					var wsSessions = wbSnapshot.Worksheets.Add("Sessions");
					wsSessions.DisplayOptions.ShowGridlines = false;
					wsSessions.Rows[0].Cells[0].Value = "Sessions";
					wsSessions.Rows[0].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(Color.LightGray), null,
							FillPatternStyle.Solid);
					wsSessions.Rows[0].Height = 400;
					wsSessions.Rows[0].Cells[0].CellFormat.Font.Height = 300;

					wsSessions.Rows[1].Cells[0].Value = "Server: " + sqlDb.Name;
					wsSessions.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

					// Reset to 4 so the first Azure section title lands on row 5.
					rowCounter = 4;
					wsSessions.Columns[0].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[1].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[2].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[3].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[4].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[5].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[6].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[7].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[8].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[9].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[10].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[11].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[12].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[13].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[14].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[15].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[16].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);
					wsSessions.Columns[17].SetWidth(_colStandardWidth, WorksheetColumnWidthUnit.Character);

					// Locked and omitted when empty, the same way as the SQL Server branch.
					lock (sqlDb.BlockingRequests)
					{
						if (sqlDb.BlockingRequests.Count > 0)
						{
							rowCounter += 1;

							wsSessions.Rows[rowCounter].Cells[0].Value = "Blocking Requests: ";
							wsSessions.Rows[rowCounter].CellFormat.Fill =
								new CellFillPattern(
									new WorkbookColorInfo(_cellColour2), null,
									FillPatternStyle.Solid);
							rowCounter += 1;
							WriteBlockingSessionsHeaderRow(wsSessions);

							foreach (var request in sqlDb.BlockingRequests)
							{
								WriteBlockingSession(_rowHeight, wsSessions, request);
							}

							rowCounter += 1;
							rowCounter += 1;
						}
					}
					// Blocked requests, locked and skipped when empty.
					lock (sqlDb.BlockedRequests)
					{
						if (sqlDb.BlockedRequests.Count > 0)
						{
							rowCounter += 1;
							wsSessions.Rows[rowCounter].Cells[0].Value = "Blocked Requests: ";
							wsSessions.Rows[rowCounter].CellFormat.Fill =
								new CellFillPattern(
									new WorkbookColorInfo(_cellColour2), null,
									FillPatternStyle.Solid);
							rowCounter += 1;
							WriteRequestsHeaderRow(wsSessions);

							foreach (var request in sqlDb.BlockedRequests)
							{
								WriteRequest(_rowHeight, wsSessions, request);
							}

							rowCounter += 1;
							rowCounter += 1;
						}
					}

					// All active requests, locked and skipped when empty.
					lock (sqlDb.Requests)
					{
						if (sqlDb.Requests.Count > 0)
						{
							rowCounter += 1;
							wsSessions.Rows[rowCounter].Cells[0].Value = "All Requests: ";
							wsSessions.Rows[rowCounter].CellFormat.Fill =
								new CellFillPattern(
									new WorkbookColorInfo(_cellColour2), null,
									FillPatternStyle.Solid);
							rowCounter += 1;
							WriteRequestsHeaderRow(wsSessions);

							foreach (var request in sqlDb.Requests)
							{
								WriteRequest(_rowHeight, wsSessions, request);
							}

							rowCounter += 1;
							rowCounter += 1;
						}
					}


					// Always written, so an Azure database with no sessions still shows the
					// Sessions title and header.
					rowCounter += 1;
					wsSessions.Rows[rowCounter].Cells[0].Value = "Sessions: ";
					wsSessions.Rows[rowCounter].CellFormat.Fill =
						new CellFillPattern(
							new WorkbookColorInfo(_cellColour2), null,
							FillPatternStyle.Solid);
					rowCounter += 1;
					WriteSessionsHeaderRow(wsSessions);
					foreach (var session in sqlDb.SessionRequests)
					{
						WriteSession(_rowHeight, wsSessions, session);
					}
				}

				// The assignment is queued behind any screenshot item posted earlier at the same
				// priority. The control therefore receives the workbook after the screenshot has
				// been inserted.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					SpreadsheetControl.Workbook = wbSnapshot;
				}));
			}
			catch (Exception ex)
			{
				// Logged locally and also queued to the application's exception handling. No
				// partial workbook reaches the control.
				logger.Error(ex);
				App.EnqueueException(ex);
			}
			// Runs after a completed report and after a caught failure alike.
			logger.Info("END RunPerformanceSnapshotReport()");
		}
	}
}
