/*
 * Builds a three-sheet Excel snapshot of one MySQL server's current state and shows it in the
 * view's spreadsheet control. RunMySqlPerformanceSnapshotReport finds the server view model from
 * the instance combo and binds it to the dashboard. It then fills a Counters sheet with labelled
 * metric pairs and a graph screenshot, a Databases sheet with one row per database, and a Sessions
 * sheet split into blocking, blocked, active and idle sections. Rows are placed through the shared
 * rowCounter field, which the method resets before each block; several helper calls take no row
 * index, so their rows follow from that field. UI work is queued through the Dispatcher, and any
 * exception is logged and handed to the application instead of propagating.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Documents.Excel;
using quateRo.ViewModel.MySql;
using NLog;
using System.Drawing;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for Reports.xaml
    /// </summary>
    public partial class Reports : UserControl
    {

        /// <summary>
        /// Async so it can pause before the dashboard screenshot is queued; all failures are caught
        /// inside, so the returned task never faults from the code in the try block.
        /// </summary>
        private async System.Threading.Tasks.Task RunMySqlPerformanceSnapshotReport()
        {

            try
            {
                logger.Info("RunPerformanceSnapshotReport() 1");
                // The combo text selects the view model; if the lookup returns another type the
                // cast throws InvalidCastException, and a null result fails at vm.ServerModel
                // below, both ending in the catch block.
                MySqlServerVmDt vm = (MySqlServerVmDt)Helper.GetVmFromInstanceName(this.InstanceCombo.Text);
                App.Mw.BindMySqlServerVmToDashboard(vm);
                App.Mw.HideDashboards(null);

                this.Visibility = Visibility.Visible;


                // Resets the shared _row field before any sheet is built, so a previous run's
                // value is not carried into this report.
                _row = 0;


                logger.Info("RunPerformanceSnapshotReport() 2");

                // _workBookFormat decides which Excel file format the workbook is created for; the
                // three worksheets are added to it in order, so their tab order is Counters,
                // Databases, Sessions.
                Workbook wbSnapshot = new Workbook(_workBookFormat);
                priteZaCommon.Model.MySql.MySqlServer.MySqlServer mySqlServer = vm.ServerModel;
                System.Drawing.Color countersBackground = System.Drawing.Color.LightGray;

                Worksheet wsCounters = wbSnapshot.Worksheets.Add("Counters");
                wsCounters.DisplayOptions.ShowGridlines = false;
                wsCounters.Rows[0].Cells[0].Value = "Performance Counters";
                // The fill is set on the whole row rather than one cell, so the grey band spans
                // the full sheet width behind the title.
                wsCounters.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(System.Drawing.Color.LightGray), null, FillPatternStyle.Solid);
                // Infragistics measures row height and font height in twentieths of a point, so
                // 400 gives a 20 pt title row and the 300 below gives a 15 pt title font.
                wsCounters.Rows[0].Height = 400;
                wsCounters.Rows[0].Cells[0].CellFormat.Font.Height = 300;

                wsCounters.Rows[1].Cells[0].Value = "Server: " + mySqlServer.Name;
                wsCounters.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                wsCounters.Rows[5].Cells[0].Value = "General";
                wsCounters.Rows[5].Cells[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);
                wsCounters.Rows[5].Cells[1].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);
                // None of the PopulateCellPair calls below pass a row index, so the row each label
                // and value pair lands on comes from this shared rowCounter, starting beside the
                // General heading.
                rowCounter = 5;

                // The four session counts use plain ToString, so they have no thousands
                // separators, unlike the metric values below.
                PopulateCellPair("Total Sessions", mySqlServer.Sessions.SessionsMasterList.Count.ToString(), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Active Sessions", mySqlServer.Sessions.ActiveSessions.Count.ToString(), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Blocked Sessions", mySqlServer.Sessions.BlockedSessions.Count.ToString(), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Blocking Sessions", mySqlServer.Sessions.BlockingSessions.Count.ToString(), countersBackground, _right, 0, wsCounters);
                // "N0" gives group separators and no decimals in the current culture, so 134217728
                // shows as 134,217,728 under en-US and a percentage of 87.6 is rounded to 88.
                PopulateCellPair("Buffer Pool Size", mySqlServer.Metrics.buffer_pool_size.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Buffer Pool Used %", mySqlServer.Metrics.buffer_pool_used_pc.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Created Temp Tables", mySqlServer.Metrics.created_tmp_tables.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Created Disk Temp Tables", mySqlServer.Metrics.created_tmp_disk_tables.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Buffer Pool Read Ratio", mySqlServer.Metrics.innodb_buffer_pool_read_ratio.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Checkpoint Age", mySqlServer.Metrics.innodb_checkpoint_age.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Current Row Lock Waits", mySqlServer.Metrics.lock_row_lock_current_waits.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Table Locks", mySqlServer.Metrics.lock_table_locks.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Threads Waiting", mySqlServer.Metrics.lock_threads_waiting.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Log Waits", mySqlServer.Metrics.log_waits.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Data Reads", mySqlServer.Metrics.os_data_reads.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Data Writes", mySqlServer.Metrics.os_data_writes.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("% Open Files of Limit", mySqlServer.Metrics.pc_open_files_of_limit.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Selects Scanning %", mySqlServer.Metrics.pc_selects_scanning.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Queries", mySqlServer.Metrics.queries.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Statements Sec", mySqlServer.Metrics.statements_sec.ToString("N0"), countersBackground, _right, 0, wsCounters);
                PopulateCellPair("Threads Running", mySqlServer.Metrics.threads_running.ToString("N0"), countersBackground, _right, 0, wsCounters);


                // Columns 0 to 1 hold the General pairs and columns 3 to 4 hold the session pairs
                // written later; column 2 keeps its default width as a gap between the two blocks.
                wsCounters.Columns[0].SetWidth(30, WorksheetColumnWidthUnit.Character);
                wsCounters.Columns[1].SetWidth(16, WorksheetColumnWidthUnit.Character);
                wsCounters.Columns[3].SetWidth(30, WorksheetColumnWidthUnit.Character);
                wsCounters.Columns[4].SetWidth(16, WorksheetColumnWidthUnit.Character);


                // Estimates the pixel offset below the written rows at 21 pixels per row plus a 40
                // pixel margin, so a rowCounter of 26 gives 26 * 21 + 40 = 586.
                int screenShotYPixelsPerf = (int)(rowCounter * 21) + 40;
                // The await yields for 500 ms between binding the view model to the dashboard at
                // the start and queuing the capture of its graph grid below.
                await System.Threading.Tasks.Task.Delay(500);

                // BeginInvoke queues the delegate and returns at once, so the screenshot is added
                // to wsCounters whenever the dispatcher runs it, not at this point in the method.
                this.Dispatcher.BeginInvoke(new Action(delegate ()
                {
                    // Captures only when the dashboard exists and is bound to a MySQL server view
                    // model; otherwise the Counters sheet has no image.
                    if (App.Mw.MySqlServer1 != null && App.Mw.MySqlServer1.DataContext != null && App.Mw.MySqlServer1.DataContext is MySqlServerVmDt)
                    {
                        screenShotYPixelsPerf = 10 + screenShotYPixelsPerf + InsertScreenshot(App.Mw.MySqlServer1.MySqlMetricsGraphGrid, wsCounters, screenShotYPixelsPerf);
                    }
                }));


                Worksheet wsDatabases = wbSnapshot.Worksheets.Add("Databases");
                wsDatabases.DisplayOptions.ShowGridlines = false;
                wsDatabases.Rows[0].Cells[0].Value = "Databases";
                wsDatabases.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(System.Drawing.Color.LightGray), null, FillPatternStyle.Solid);
                wsDatabases.Rows[0].Height = 400;
                wsDatabases.Rows[0].Cells[0].CellFormat.Font.Height = 300;

                wsDatabases.Rows[1].Cells[0].Value = "Server: " + mySqlServer.Name;
                wsDatabases.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                // Row 4 becomes the column header row, and each database then takes the next row,
                // starting at row 5; with no child databases the sheet ends at the header.
                rowCounter = 4;
                // This header uses _cellColour1, while section headings elsewhere use
                // _cellColour2.
                wsDatabases.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                wsDatabases.Rows[rowCounter].Cells[0].Value = "Database";
                wsDatabases.Rows[rowCounter].Cells[1].Value = "Active Sessions";
                wsDatabases.Rows[rowCounter].Cells[1].CellFormat.Alignment = HorizontalCellAlignment.Right;
                wsDatabases.Rows[rowCounter].Cells[2].Value = "Idle Sessions";
                wsDatabases.Rows[rowCounter].Cells[2].CellFormat.Alignment = HorizontalCellAlignment.Right;
                wsDatabases.Rows[rowCounter].Cells[3].Value = "Blocking Sessions";
                wsDatabases.Rows[rowCounter].Cells[3].CellFormat.Alignment = HorizontalCellAlignment.Right;
                wsDatabases.Rows[rowCounter].Cells[4].Value = "Blocked Sessions";
                wsDatabases.Rows[rowCounter].Cells[4].CellFormat.Alignment = HorizontalCellAlignment.Right;
                wsDatabases.Rows[rowCounter].Cells[5].Value = "Size Mb";
                wsDatabases.Rows[rowCounter].Cells[5].CellFormat.Alignment = HorizontalCellAlignment.Right;
                wsDatabases.Rows[rowCounter].Cells[6].Value = "Data Mb";
                wsDatabases.Rows[rowCounter].Cells[6].CellFormat.Alignment = HorizontalCellAlignment.Right;
                wsDatabases.Rows[rowCounter].Cells[7].Value = "Index Mb";
                wsDatabases.Rows[rowCounter].Cells[7].CellFormat.Alignment = HorizontalCellAlignment.Right;
                wsDatabases.Rows[rowCounter].Cells[8].Value = "Tables";
                wsDatabases.Rows[rowCounter].Cells[8].CellFormat.Alignment = HorizontalCellAlignment.Right;
                foreach (priteZaCommon.Model.MySql.Db.MySqlDb db in vm.ServerModel.ChildDbs)
                {
                    rowCounter++;

                    PopulateCell(db.Name.ToString(), rowCounter, 0, null, _left, wsDatabases);
                    // Each session count filters the server-wide list by matching the session's db
                    // to this database's name, so each database row walks all four lists again; a
                    // session whose db matches no database name is not counted on any row.
                    PopulateCell(vm.ServerModel.Sessions.ActiveSessions.Where(x => x.db == db.Name).Count().ToString(), rowCounter, 1, null, _right, wsDatabases);
                    PopulateCell(vm.ServerModel.Sessions.IdleSessions.Where(x => x.db == db.Name).Count().ToString(), rowCounter, 2, null, _right, wsDatabases);
                    PopulateCell(vm.ServerModel.Sessions.BlockingSessions.Where(x => x.db == db.Name).Count().ToString(), rowCounter, 3, null, _right, wsDatabases);
                    PopulateCell(vm.ServerModel.Sessions.BlockedSessions.Where(x => x.db == db.Name).Count().ToString(), rowCounter, 4, null, _right, wsDatabases);
                    // Size, data and index figures come from each database's own Metrics and are
                    // rounded to whole megabytes by "N0".
                    PopulateCell(db.Metrics.SizeMb.ToString("N0"), rowCounter, 5, null, _right, wsDatabases);
                    PopulateCell(db.Metrics.DataMb.ToString("N0"), rowCounter, 6, null, _right, wsDatabases);
                    PopulateCell(db.Metrics.IndexMb.ToString("N0"), rowCounter, 7, null, _right, wsDatabases);
                    PopulateCell(db.Metrics.TableCount.ToString("N0"), rowCounter, 8, null, _right, wsDatabases);
                }


                Worksheet wsSessions = wbSnapshot.Worksheets.Add("Sessions");
                wsSessions.DisplayOptions.ShowGridlines = false;
                wsSessions.Rows[0].Cells[0].Value = "Sessions";
                wsSessions.Rows[0].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(System.Drawing.Color.LightGray), null, FillPatternStyle.Solid);
                wsSessions.Rows[0].Height = 400;
                wsSessions.Rows[0].Cells[0].CellFormat.Font.Height = 300;

                wsSessions.Rows[1].Cells[0].Value = "Server: " + mySqlServer.Name;
                wsSessions.Rows[2].Cells[0].Value = "Executed: " + DateTime.Now.ToLongDateString() + " @ " + DateTime.Now.ToShortTimeString();

                // These pairs go to wsCounters columns 3 and 4, which were sized at the top, starting
                // level with the General block.
                rowCounter = 5;
                PopulateCellPair("All Sessions", mySqlServer.Sessions.SessionsMasterList.Count.ToString(), countersBackground, _right, 3, wsCounters);
                PopulateCellPair("Active Sessions", mySqlServer.Sessions.ActiveSessions.Count.ToString(), countersBackground, _right, 3, wsCounters);
                PopulateCellPair("Blocking Sessions", mySqlServer.Sessions.BlockingSessions.Count.ToString(), countersBackground, _right, 3, wsCounters);
                PopulateCellPair("Blocked Sessions", mySqlServer.Sessions.BlockedSessions.Count.ToString(), countersBackground, _right, 3, wsCounters);


                // Starts the Sessions sheet below its three title rows; each section
                // pre-increments, so its heading is written from row 5 onward.
                rowCounter = 4;

                // Columns 0 through 17 all get _colStandardWidth, giving the session grid
                // equal-width columns.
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

                // Holds the monitor on the list object itself while it is counted and enumerated;
                // this only keeps out other code that locks the same list object.
                lock (mySqlServer.Sessions.BlockingSessions)
                {
                    // An empty list skips the whole section, so no heading, header row or blank
                    // rows are used for it.
                    if (mySqlServer.Sessions.BlockingSessions.Count > 0)
                    {
                        // Write Headings
                        rowCounter++;
                        wsSessions.Rows[rowCounter].Cells[0].Value = "Blocking Requests: ";
                        wsSessions.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);

                        rowCounter++;
                        // WriteMySqlSessionsHeaderRow takes no row index, so it writes at the
                        // current rowCounter, just below the section heading.
                        WriteMySqlSessionsHeaderRow(wsSessions);

                        foreach (priteZaCommon.Model.MySql.MySqlSession d in mySqlServer.Sessions.BlockingSessions)
                        {
                            // Each session is written from the shared rowCounter, in the list's
                            // enumeration order.
                            WriteMySqlSession(_rowHeight, wsSessions, d);
                        }
                        // Leaves blank rows between this section and the next heading.
                        rowCounter++;
                        rowCounter++;
                    }
                }


                // Same pattern as the blocking section: lock, skip the whole section if the list
                // is empty, heading, header row, one line per session, then spacing.
                lock (mySqlServer.Sessions.BlockedSessions)
                {
                    if (mySqlServer.Sessions.BlockedSessions.Count > 0)
                    {
                        // Write Headings
                        rowCounter++;
                        wsSessions.Rows[rowCounter].Cells[0].Value = "Blocked Requests: ";
                        wsSessions.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);

                        rowCounter++;
                        WriteMySqlSessionsHeaderRow(wsSessions);

                        foreach (priteZaCommon.Model.MySql.MySqlSession d in mySqlServer.Sessions.BlockedSessions)
                        {
                            WriteMySqlSession(_rowHeight, wsSessions, d);
                        }
                        rowCounter++;
                        rowCounter++;
                    }
                }

                // Active sessions follow the blocked section, locked and skipped when empty in the
                // same way.
                lock (mySqlServer.Sessions.ActiveSessions)
                {
                    if (mySqlServer.Sessions.ActiveSessions.Count > 0)
                    {
                        // Write Headings
                        rowCounter++;
                        wsSessions.Rows[rowCounter].Cells[0].Value = "Active Sessions: ";
                        wsSessions.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);

                        rowCounter++;
                        WriteMySqlSessionsHeaderRow(wsSessions);

                        foreach (priteZaCommon.Model.MySql.MySqlSession d in mySqlServer.Sessions.ActiveSessions)
                        {
                            WriteMySqlSession(_rowHeight, wsSessions, d);
                        }
                        rowCounter++;
                        rowCounter++;
                    }
                }

                // Idle
                rowCounter++;
                wsSessions.Rows[rowCounter].Cells[0].Value = "Idel Sessions: ";
                wsSessions.Rows[rowCounter].CellFormat.Fill = new CellFillPattern(new WorkbookColorInfo(_cellColour2), null, FillPatternStyle.Solid);

                rowCounter++;
                WriteMySqlSessionsHeaderRow(wsSessions);

                foreach (priteZaCommon.Model.MySql.MySqlSession d in mySqlServer.Sessions.IdleSessions)
                {
                    WriteMySqlSession(_rowHeight, wsSessions, d);
                }


                int screenShotYPixels = (int)(rowCounter * 21) + 20;                        // how many rows we have written to the xls multiply by pixels per row to get height.

                logger.Info("RunPerformanceSnapshotReport() 3");

                // The workbook is given to the control through the dispatcher; both BeginInvoke
                // calls use the default priority, so the screenshot delegate queued earlier runs
                // before this one.
                this.Dispatcher.BeginInvoke(new Action(delegate ()
                {
                    SpreadsheetControl.Workbook = wbSnapshot;
                }));
                
            }
            catch (Exception ex)
            {
                // Any exception skips the rest of the report, so the control keeps its previous
                // workbook; the error is logged and also queued to the application with an empty
                // message.
                logger.Error(ex);
                App.EnqueueException(ex, "");
            }
            // Runs after both success and failure because it sits outside the try/catch.
            logger.Info("END RunPerformanceSnapshotReport()");
        }

    }
}
