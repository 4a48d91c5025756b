/*
 * Builds a three-sheet Excel snapshot (Counters, Databases, Sessions) of the Pg server chosen in
 * InstanceCombo, from that server's in-memory model. It first binds the server to the dashboard so
 * a metrics grid screenshot can be placed on the Counters sheet. It then hands the finished
 * workbook to SpreadsheetControl. Both the screenshot and the hand-off are queued with
 * Dispatcher.BeginInvoke, so they run in that order after the method returns to the UI thread. The
 * field rowCounter is a shared write cursor: it is reset before each block, and the pair and
 * session helpers take no row argument.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using priteZaCommon;
using System.Drawing;
using Infragistics.Documents.Excel;
using Infragistics.Controls.Grids;
using NLog;
using quateRo.ViewModel.Pg;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Pg.Db;

namespace quateRo.View
{
	/// <summary>
	/// Interaction logic for Reports.xaml
	/// </summary>
	public partial class Reports : UserControl
	{
		/// <summary>
		/// Runs on the UI thread, since it sets Visibility directly. Any exception is logged and
		/// enqueued, and SpreadsheetControl then keeps its previous workbook.
		/// </summary>
		private async Task RunPgPerformanceSnapshotReport()
		{
			int screenShotYPixelsPerf = 0;
			Worksheet wsCounters;
			Workbook wbSnapshot;
			try
			{
				logger.Info("Run PG PerformanceSnapshotReport() 1");
				// A view model of another type makes this cast throw, and the catch below handles
				// it.
				PgServerVmDt server=(PgServerVmDt)Helper.GetVmFromInstanceName(InstanceCombo.Text);

				// The dashboard is bound here so that App.Mw.PgServer1 shows this server by the
				// time the screenshot is taken.
				App.Mw.BindPgServerVmToDashboard(server);
				App.Mw.HideDashboards(null);
				Visibility = Visibility.Visible;
				_row = 0;


				logger.Info("RunPerformanceSnapshotReport() 2");
				wbSnapshot = new Workbook(_workBookFormat);
				PgServer serverModel = server.ServerModel;

				System.Drawing.Color countersBackground = System.Drawing.Color.LightGray;

				wsCounters = wbSnapshot.Worksheets.Add("Counters");
				wsCounters.DisplayOptions.ShowGridlines = false;
				wsCounters.Rows[0].Cells[0].Value = "Performance Counters";
				wsCounters.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(System.Drawing.Color.LightGray), null, FillPatternStyle.Solid);
				// Infragistics measures row and font heights in twentieths of a point, so this
				// gives a 20 pt title row with 15 pt text.
				wsCounters.Rows[0].Height = 400;
				wsCounters.Rows[0].Cells[0].CellFormat.Font.Height = 300;

				wsCounters.Rows[1].Cells[0].Value = "Server: " + serverModel.Name;
				wsCounters.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

				wsCounters.Rows[5].Cells[0].Value = "General";
				// Only columns 0 and 1 are filled because the General pairs occupy exactly those
				// two columns.
				wsCounters.Rows[5].Cells[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);
				wsCounters.Rows[5].Cells[1].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);
				// Sets the row the General pairs are written from; PopulateCellPair places each
				// pair relative to rowCounter in the given column.
				rowCounter = 5;
				PopulateCellPair("Active Sessions", serverModel.Sessions.ActiveSessions.Count.ToString(), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Blocked Sessions", serverModel.Sessions.BlockedSessions.Count.ToString(), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Blocking Sessions", serverModel.Sessions.BlockingSessions.Count.ToString(), countersBackground, _right, 0, wsCounters);

				// "N0" rounds to a whole number with group separators, so 12345.6 becomes "12,346"
				// under an en-US culture. The cell stores text, not a number.
				PopulateCellPair("Active Time Sec", serverModel.Metrics.ActiveTimeSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Blk Read Time Sec", serverModel.Metrics.BlkReadTimeSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Blks Hit Sec", serverModel.Metrics.BlksHitSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Blks Read Sec", serverModel.Metrics.BlksReadSec.ToString("N0"), countersBackground,_right, 0, wsCounters);
				PopulateCellPair("Blk Write Time Sec", serverModel.Metrics.BlkWriteTimeSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Idle In Transaction Time Sec", serverModel.Metrics.IdleInTransactionTimeSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Reads Sec", serverModel.Metrics.ReadsSec.ToString("N0"), countersBackground,_right, 0, wsCounters);
				PopulateCellPair("Writes Sec", serverModel.Metrics.WritesSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Temp Bytes", serverModel.Metrics.TempBytes.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Tup Deleted Sec", serverModel.Metrics.TupDeletedSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Tup Fetched Sec", serverModel.Metrics.TupFetchedSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Tup Inserted Sec", serverModel.Metrics.TupInsertedSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Tup Returned Sec", serverModel.Metrics.TupReturnedSec.ToString("N0"), countersBackground, _right, 0, wsCounters);
				PopulateCellPair("Tup Updated Sec", serverModel.Metrics.TupUpdatedSec.ToString("N0"), countersBackground, _right, 0, wsCounters);


				// Columns 3 and 4 are sized for the second pair block that is written later at
				// column 3. Column 2 keeps its default width as a gap.
				wsCounters.Columns[0].SetWidth(30, WorksheetColumnWidthUnit.Character);
				wsCounters.Columns[1].SetWidth(16, WorksheetColumnWidthUnit.Character);
				wsCounters.Columns[3].SetWidth(30, WorksheetColumnWidthUnit.Character);
				wsCounters.Columns[4].SetWidth(16, WorksheetColumnWidthUnit.Character);

				// Estimates how far down the text ends, in pixels. If rowCounter is 23, the result
				// is 23 * 21 + 40 = 523, and the screenshot is placed there.
				screenShotYPixelsPerf = (rowCounter * 21) + 40;

				// Yields the UI thread for half a second so the newly bound dashboard can lay out
				// and render before MetricsGrid is captured.
				await Task.Delay(500);
				
				// Queued, not run now; it executes after this method's remaining synchronous work,
				// but before the workbook assignment queued later.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					// If the dashboard is not showing a PgServerVmDt, no screenshot is inserted
					// and the Counters sheet holds only the pairs.
					if (App.Mw.PgServer1 != null && App.Mw.PgServer1.DataContext != null && 
						App.Mw.PgServer1.DataContext is PgServerVmDt)
					{
						// Advances the offset past the image by its returned height plus 10. With
						// 523 and a returned 300, the offset becomes 833.
						screenShotYPixelsPerf = 10 + screenShotYPixelsPerf + InsertScreenshot(App.Mw.PgServer1.MetricsGrid, wsCounters, screenShotYPixelsPerf);
					}
				}));

				Worksheet wsDbs = wbSnapshot.Worksheets.Add("Databases");
				wsDbs.DisplayOptions.ShowGridlines = false;
				wsDbs.Rows[0].Cells[0].Value = "Databases";
				wsDbs.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(System.Drawing.Color.LightGray), null, FillPatternStyle.Solid);
				wsDbs.Rows[0].Height = 400;
				wsDbs.Rows[0].Cells[0].CellFormat.Font.Height = 300;

				wsDbs.Rows[1].Cells[0].Value = "Server: " + serverModel.Name;
				wsDbs.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

				// The header row is 4; each database row is written after an increment, so the
				// first database lands on row 5.
				rowCounter = 4;
				wsDbs.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
				wsDbs.Rows[rowCounter].Cells[0].Value = "Database";
				wsDbs.Rows[rowCounter].Cells[1].Value = "Active Sessions"; 
				wsDbs.Rows[rowCounter].Cells[1].CellFormat.Alignment = HorizontalCellAlignment.Right;
				wsDbs.Rows[rowCounter].Cells[2].Value = "Idle Sessions";
				wsDbs.Rows[rowCounter].Cells[2].CellFormat.Alignment = HorizontalCellAlignment.Right;
				wsDbs.Rows[rowCounter].Cells[3].Value = "Blocking Sessions";
				wsDbs.Rows[rowCounter].Cells[3].CellFormat.Alignment = HorizontalCellAlignment.Right;
				wsDbs.Rows[rowCounter].Cells[4].Value = "Blocked Sessions";
				wsDbs.Rows[rowCounter].Cells[4].CellFormat.Alignment = HorizontalCellAlignment.Right;
				wsDbs.Rows[rowCounter].Cells[5].Value = "Size Mb";
				wsDbs.Rows[rowCounter].Cells[5].CellFormat.Alignment = HorizontalCellAlignment.Right;
				wsDbs.Rows[rowCounter].Cells[6].Value = "Data Mb";
				wsDbs.Rows[rowCounter].Cells[6].CellFormat.Alignment = HorizontalCellAlignment.Right;
				wsDbs.Rows[rowCounter].Cells[7].Value = "Index Mb";
				wsDbs.Rows[rowCounter].Cells[7].CellFormat.Alignment = HorizontalCellAlignment.Right;
				wsDbs.Rows[rowCounter].Cells[8].Value = "Tables";
				wsDbs.Rows[rowCounter].Cells[8].CellFormat.Alignment = HorizontalCellAlignment.Right;


				// One row per child database. Each count filters the server-wide session lists by
				// datname, so a database with no matching sessions shows "0".
				foreach(PgDb db in server.ServerModel.ChildDbs)//rows
				{
					rowCounter++;
					PopulateCell(db.Name.ToString(), rowCounter, 0, null, _left, wsDbs);
					PopulateCell(server.ServerModel.Sessions.ActiveSessions.Where(x=>x.datname== db.Name).Count().ToString(), rowCounter, 1, null, _right, wsDbs);
					PopulateCell(server.ServerModel.Sessions.IdleSessions.Where(x => x.datname == db.Name).Count().ToString(), rowCounter, 2, null, _right, wsDbs);
					PopulateCell(server.ServerModel.Sessions.BlockingSessions.Where(x => x.datname == db.Name).Count().ToString(), rowCounter, 3, null, _right, wsDbs);
					PopulateCell(server.ServerModel.Sessions.BlockedSessions.Where(x => x.datname == db.Name).Count().ToString(), rowCounter, 4, null, _right, wsDbs);
				}

				// The Sessions sheet lists blocking, blocked, active and idle sessions as separate
				// titled blocks, each with its own header row.
				Worksheet wsSessions = wbSnapshot.Worksheets.Add("Sessions");
				wsSessions.DisplayOptions.ShowGridlines = false;
				wsSessions.Rows[0].Cells[0].Value = "Sessions";
				wsSessions.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(System.Drawing.Color.LightGray), null, FillPatternStyle.Solid);
				wsSessions.Rows[0].Height = 400;
				wsSessions.Rows[0].Cells[0].CellFormat.Font.Height = 300;

				wsSessions.Rows[1].Cells[0].Value = "Server: " + serverModel.Name;
				wsSessions.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

				// These pairs go to the Counters sheet, columns 3 and 4, not to wsSessions. They
				// start level with the General block.
				rowCounter = 5;
				PopulateCellPair("Idle Sessions", serverModel.Sessions.IdleSessions.Count.ToString(), countersBackground, _right, 3, wsCounters);
				PopulateCellPair("Active Sessions", serverModel.Sessions.ActiveSessions.Count.ToString(), countersBackground, _right, 3, wsCounters);
				PopulateCellPair("Blocking Sessions", serverModel.Sessions.BlockingSessions.Count.ToString(), countersBackground, _right, 3, wsCounters);
				PopulateCellPair("Blocked Sessions", serverModel.Sessions.BlockedSessions.Count.ToString(), countersBackground, _right, 3, wsCounters);

				// Restarts the cursor for the Sessions sheet. The first block increments it before
				// writing, so its title lands on row 5.
				rowCounter = 4;
				// Sets eighteen columns (0 to 17) to the standard width for the session fields.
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

				// Holds the list's monitor while reading Count and enumerating, so code that locks
				// the same list before changing it waits until the rows are written.
				lock (serverModel.Sessions.BlockingSessions)
				{
					// An empty list skips the whole block, title and header row included, so no
					// empty section appears.
					if (serverModel.Sessions.BlockingSessions.Count > 0)
					{
						// The first increment moves to the title row; the second moves to the row
						// WritePgSessionsHeaderRow writes its headers on.
						rowCounter++;
						wsSessions.Rows[rowCounter].Cells[0].Value = "Blocking Requests: ";
						wsSessions.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);
						rowCounter++;
						WritePgSessionsHeaderRow(wsSessions);

						foreach (PgStatActivity s in serverModel.Sessions.BlockingSessions)
						{
							// WritePgSession gets no row, so it writes each session at the shared
							// rowCounter.
							WritePgSession(_rowHeight, wsSessions, s);
						}
						// The two increments move the cursor past the last session row and leave a
						// gap before the next block's title.
						rowCounter++;
						rowCounter++;
					}
				}

				// Same pattern as the blocking block: lock, skip when empty, title, header row,
				// one row per session, then a gap.
				lock(serverModel.Sessions.BlockedSessions)
                {
					if (serverModel.Sessions.BlockedSessions.Count > 0)
					{
						rowCounter++;
						wsSessions.Rows[rowCounter].Cells[0].Value = "Blocked Requests: ";
						wsSessions.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);
						rowCounter++;
						WritePgSessionsHeaderRow(wsSessions);

						foreach (PgStatActivity g in serverModel.Sessions.BlockedSessions)
						{
							WritePgSession(_rowHeight, wsSessions, g);
						}
						rowCounter++;
						rowCounter++;
					}
				}

				// Same pattern again, for the active sessions.
				lock (serverModel.Sessions.ActiveSessions)
				{
					if (serverModel.Sessions.ActiveSessions.Count > 0)
					{
						rowCounter++;
						wsSessions.Rows[rowCounter].Cells[0].Value = "Active Sessions: ";
						wsSessions.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);
						rowCounter++;
						WritePgSessionsHeaderRow(wsSessions);

						foreach (PgStatActivity a in serverModel.Sessions.ActiveSessions)
						{
							WritePgSession(_rowHeight, wsSessions, a);
						}
						rowCounter++;
						rowCounter++;
					}
				}

				// Unlike the blocks above, the idle block is neither locked nor checked for Count.
				// Its title and header row are written even when there are no idle sessions.
				rowCounter++;
				wsSessions.Rows[rowCounter].Cells[0].Value = "Idel Sessions: ";
				wsSessions.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);
				rowCounter++;
				WritePgSessionsHeaderRow(wsSessions);

				foreach (PgStatActivity i in serverModel.Sessions.IdleSessions)
				{
					WritePgSession(_rowHeight, wsSessions, i);
				}

				int screenShotYPixelsOs = (rowCounter * 21) + 20;

				logger.Info("RunPerformanceSnapshotReport() 3");
				// Queued after the screenshot action, so the Counters sheet already holds the
				// image when the control shows the workbook.
				Dispatcher.BeginInvoke(new Action(() =>
				{
					SpreadsheetControl.Workbook = wbSnapshot;
				}));
			}
			catch (Exception ex)
			{
				// Failures are logged and passed to App.EnqueueException; the method does not
				// rethrow, so callers awaiting it see normal completion.
				logger.Error(ex);
				App.EnqueueException(ex, String.Empty);
			}

			// Logged on both paths, because the catch does not return early.
			logger.Info("END RunPerformanceSnapshotReport()");
		}
	}
}
