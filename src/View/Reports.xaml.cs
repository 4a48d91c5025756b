/*
 * Builds Excel-style workbooks for a WPF reports view and shows them in `SpreadsheetControl`. The
 * constructor fills the report-type combo, and the public methods rebuild the report-type and
 * instance combos. The two grid-export methods share one pattern. They create the displayed
 * workbook on first use, pick a free sheet name through `SheetNameExists`, write a shaded header
 * row and then write every record as text. The best-practice report fetches a `DataSet`, either
 * through the service proxy or straight from the server model. It sends each `DataTable` to one of
 * eleven fixed sheets, chosen by the label in its first cell, and then replaces the displayed
 * workbook with the result.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Data.SqlClient;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Sql;
using quateRo.Model;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;
using NLog;
using Infragistics.Documents.Excel;
using WorkbookFont = Infragistics.Documents.Excel.WorkbookFont;
using Color = System.Drawing.Color;
using Button = System.Windows.Controls.Button;
using System.Net.Http;
using System.Linq.Expressions;
using Infragistics.Windows.Helpers;
using Infragistics.Windows.DataPresenter;
using Infragistics.Controls.Grids;
using Infragistics.Documents.Excel;
using priteZaCommon.DTO.Pg;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for Reports.xaml
    /// </summary>
    public partial class Reports : UserControl
    {
        public SqlServerHistory SqlServerHistoryData;
        public MySqlHistory MySqlHistoryData;
        public PgHistory PgHistoryData;

        /// <summary>
        /// One static logger is shared by every instance of this control; it records entry and exit
        /// of the combo-refresh methods and any report failure.
        /// </summary>
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private int _timeColWidth = 5120;
        private int _numericColWidth = 4600;
        private Color _countersBackground = Color.LightGray;
        private Color _warningBackground = Color.Orange;

        private int _rowPixelHeight = 19;

        /// <summary>
        /// Used both when a grid export creates the displayed workbook and when the best-practice
        /// report builds its own workbook.
        /// </summary>
        private WorkbookFormat _workBookFormat = WorkbookFormat.Excel2007;

        /// <summary>
        /// Static, so these values are shared by every instance of this control, not held per view.
        /// </summary>
        public static string ReportType;
        public static string ReportInstance;
        private int comboChangedCount = 0;
        private Color _cellColour1;
        private Color _cellColour2;
        private int _colStandardWidth = 12;
        private int rowCounter;
        private int _rowHeight = 300;
        private HorizontalCellAlignment _left;
        private HorizontalCellAlignment _right;
        private string _currentFileName;
        /// <summary>
        /// `_row` is reset to 0 by the best-practice report, and `_col` is advanced only through
        /// `NextCol`.
        /// </summary>
        private int _row;
        private int _col;
        bool _isGeneratingReport;
        private InstanceType _currentReportInstanceType;
        public Reports()
        {
            InitializeComponent();
            CellFillPattern p1 = new CellFillPattern(new WorkbookColorInfo(Color.DarkSeaGreen), null, FillPatternStyle.Solid);
            // `_cellColour1` is the header fill used by both grid-export methods.
            _cellColour1 = Color.LightGray;
            _cellColour2 = Color.LightBlue;
            _left = HorizontalCellAlignment.Left;
            _right = HorizontalCellAlignment.Right;
            // Runs after `InitializeComponent` because it needs `ReportTypeCombo` to exist.
            PopulateReportTypeCombo();
        }

        /// <summary>
        /// Five report types are always listed and two more only with enterprise features. Setting
        /// `SelectedIndex` to 0 leaves "Performance Snapshot" selected.
        /// </summary>
        private void PopulateReportTypeCombo()
        {
            ReportTypeCombo.Items.Clear();
            ReportTypeCombo.Items.Add("Performance Snapshot");
            ReportTypeCombo.Items.Add("Slow SQL");
            ReportTypeCombo.Items.Add("Health Check");
            ReportTypeCombo.Items.Add("Server History");
            ReportTypeCombo.Items.Add("Best Practice Analyzer");

            if (Helper.HasEnterpriseFeatures(App.EngineVersion))
            {
                ReportTypeCombo.Items.Add("Alerts");
                ReportTypeCombo.Items.Add("Agent Jobs");
                // The instance combo is loaded here only on the enterprise path;
                // `UpdateInstanceList` fills it from `App.GetUIServerInstances` whatever report
                // type is passed.
                UpdateInstanceList("Alerts");
            }

            ReportTypeCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Matches names case-insensitively by upper-casing both sides, selects the first match and
        /// returns. With no match the selection is left as it was, and a null `instanceName` throws
        /// `NullReferenceException`.
        /// </summary>
        public void SetInstanceCombo(string instanceName)
        {
            foreach (var si in InstanceCombo.Items)
            {
                // The cast expects every item to be a `UIInstance`, which is what
                // `UpdateInstanceList` adds.
                var uiInst = (UIInstance)si;
                if (uiInst.UIName.ToUpper() == instanceName.ToUpper())
                {
                    InstanceCombo.SelectedItem = uiInst;
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the report types for one instance, with "Alerts" first. Clearing the items
        /// drops the current selection and nothing new is selected here. A null `uiInstance` throws
        /// when `Type` is read.
        /// </summary>
        public void UpdateReportTypeList(UIInstance uiInstance)
        {
            logger.Info("Reports1 UpdateReportTypeList");
            if (InstanceCombo == null)
                return;
            var sn = uiInstance.Type;
            ReportTypeCombo.Items.Clear();
            ReportTypeCombo.Items.Add("Alerts");
            ReportTypeCombo.Items.Add("Performance Snapshot");
            ReportTypeCombo.Items.Add("Slow SQL");
            ReportTypeCombo.Items.Add("Health Check");
            ReportTypeCombo.Items.Add("Server History");
            // The non-short-circuit `|` evaluates both comparisons; the result is the same as with
            // `||`.
            if ((sn == InstanceType.SqlServer) | (sn == InstanceType.AzureSql))
            {
                // "Best Practice Analyzer", and "Agent Jobs" when enterprise features are on, are
                // offered only for SqlServer and AzureSql instances.
                ReportTypeCombo.Items.Add("Best Practice Analyzer");
                if (Helper.HasEnterpriseFeatures(App.EngineVersion))
                    ReportTypeCombo.Items.Add("Agent Jobs");
            }
        }

        /// <summary>
        /// Clears the combo, then refills it. The first instance is selected only when at least one
        /// exists, so an empty list leaves nothing selected.
        /// </summary>
        public void UpdateInstanceList(string reportType = null)
        {
            logger.Info("Reports1 UpdateInstanceList");
            if (InstanceCombo == null) return;

            InstanceCombo.Items.Clear();
            foreach (UIInstance s in App.GetUIServerInstances())
            {
                InstanceCombo.Items.Add(s);
            }

            if (InstanceCombo.Items.Count > 0) InstanceCombo.SelectedIndex = 0;
            logger.Info("Reports1 END UpdateInstanceList");
        }

        private void bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
        }

        /// <summary>
        /// Undoes the button and cursor changes made by `SetUiBusy`.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            RunReportButton.IsEnabled = true;
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// On first use this creates a workbook in `_workBookFormat`, removes the worksheet at
        /// index 0 and attaches it to `SpreadsheetControl`. Later calls add sheets to that same
        /// workbook.
        /// </summary>
        public void

AddDataGridToWorkBook(XamDataGrid grid, string gridName)
        {
            Workbook wb;
            if (SpreadsheetControl.Workbook == null)
            {
                wb = new Workbook();
                wb.SetCurrentFormat(_workBookFormat);
                wb.Worksheets.RemoveAt(0);
                SpreadsheetControl.Workbook = wb;
            }
            else
            {
                wb = SpreadsheetControl.Workbook;
            }

            // A clashing name gets the first free numeric suffix. For example, with "Waits" and
            // "Waits0" taken, the new sheet is named "Waits1".
            if (SheetNameExists(wb, gridName))
            {
                int sheetCount = 0;
                while (SheetNameExists(wb, gridName + sheetCount.ToString()))
                {
                    sheetCount++;
                }

                gridName += sheetCount.ToString();
            }

            var ws = wb.Worksheets.Add(gridName);
            int rowPosition = 0;
            int colPosition = 0;
            // The header row comes from the first field layout only, so a grid with no field
            // layouts throws here.
            foreach (var f in grid.FieldLayouts[0].Fields)
            {
                ws.Rows[rowPosition].Cells[colPosition].Value = f.Name;
                ws.Rows[rowPosition].Cells[colPosition].CellFormat.Fill =
                    new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                ;
                colPosition++;
            }

            // The explicit `DataRecord` type in the `foreach` casts each record, so any other
            // record type throws `InvalidCastException`.
            foreach (DataRecord r in grid.Records)
            {
                rowPosition++;
                colPosition = 0;
                foreach (var c in r.Cells)
                {
                    // Values are stored as strings, so numbers and dates become text. A null value
                    // leaves the cell blank, but the column still advances so cells stay under
                    // their headers.
                    if (c.Value != null) ws.Rows[rowPosition].Cells[colPosition].Value = c.Value.ToString();
                    colPosition++;
                }
            }
        }

        /// <summary>
        /// Same flow as `AddDataGridToWorkBook`, but headers come from column keys and rows from
        /// `XamGrid` rows.
        /// </summary>
        public void AddGridToWorkBook(XamGrid grid, string gridName)
        {
            Workbook wb;
            if (SpreadsheetControl.Workbook == null)
            {
                wb = new Workbook();
                wb.SetCurrentFormat(_workBookFormat);
                wb.Worksheets.RemoveAt(0);
                SpreadsheetControl.Workbook = wb;
            }
            else
            {
                wb = SpreadsheetControl.Workbook;
            }


            if (SheetNameExists(wb, gridName))
            {
                int sheetCount = 0;
                while (SheetNameExists(wb, gridName + sheetCount.ToString()))
                {
                    sheetCount++;
                }

                gridName += sheetCount.ToString();
            }

            var ws = wb.Worksheets.Add(gridName);
            int rowPosition = 0;
            int colPosition = 0;
            foreach (var c in grid.Columns)
            {
                ws.Rows[rowPosition].Cells[colPosition].Value = c.Key;
                ws.Rows[rowPosition].Cells[colPosition].CellFormat.Fill =
                    new CellFillPattern(new WorkbookColorInfo(_cellColour1), null, FillPatternStyle.Solid);
                colPosition++;
            }

            foreach (var r in grid.Rows)
            {
                rowPosition++;
                colPosition = 0;
                foreach (Infragistics.Controls.Grids.Cell c in r.Cells)
                {
                    if (c.Value != null) ws.Rows[rowPosition].Cells[colPosition].Value = c.Value.ToString();
                    colPosition++;
                }
            }
        }

        /// <summary>
        /// Uses string `==`, which is ordinal and case-sensitive, so "Waits" and "waits" count as
        /// different names here.
        /// </summary>
        private bool SheetNameExists(Workbook wb, string name)
        {
            foreach (Worksheet worksheet in wb.Worksheets)
            {
                if (worksheet.Name == name)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Disables the run button, shows the wait cursor and turns on the busy indicator.
        /// </summary>
        private void SetUiBusy()
        {
            RunReportButton.IsEnabled = false;
            this.Cursor = System.Windows.Input.Cursors.Wait;
            BusyIndicator1.IsBusy = true;
        }

        /// <summary>
        /// Only a `SqlServerVMDt` instance produces a workbook; for anything else, only the two
        /// telemetry events are sent.
        /// </summary>
        private async Task RunBestPractiseReport()
        {
            App.TrackEvent("RunBestPractiseReport", null, null);
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                var object1 = Helper.GetVmFromInstanceName(InstanceCombo.Text);

                if (object1 is SqlServerVMDt)
                {
                    var vm = (SqlServerVMDt)object1;
                    DataSet ds = null;
                    if (App.IsConnectedToPriteZaService)
                    {
                        // The proxy timeout is raised to 60 minutes for the analysis call and set
                        // back to 5 minutes after it completes.
                        App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 60, 0));
                        // `Task.Run` runs the service call on a pool thread, and the result is
                        // awaited back in this method.
                        string resultXml = await Task.Run(async () =>
                        {
                            string result =
                                await App.PriteZaServerProxy.Service.GetBpaChecks(vm.ServerModel.Name);
                            return result;
                        });
                        App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 5, 0));
                        ds = new DataSet();
                        // The service returns the checks as XML, which is parsed into a new
                        // `DataSet`.
                        ds.ReadXml(new StringReader(resultXml));
                    }
                    else
                        ds = await vm.ServerModel.GetBPA();
                    if (ds == null)
                    {
                        logger.Error("BPA returned null");
                        // This `return` leaves the method, so the "Complete-BestPractiseReport"
                        // event is not tracked on this path.
                        return;
                    }

                    App.AITelemetry.TrackMetric("Got BPA Checks", sw.ElapsedMilliseconds);
                    _row = 0;
                    // A fresh workbook is built on every run. Assigning it at the end replaces any
                    // sheets the grid exports added to the displayed workbook.
                    var wb = new Workbook(_workBookFormat);
                    var grey = Color.LightGray;
                    var orange = Color.Orange;
                    // All eleven sheets are created up front in this fixed order, so sections with
                    // no matching table appear as empty sheets.
                    var infoWs = new WorksheetPopulator(wb.Worksheets.Add("Info"));
                    var cpuWs = new WorksheetPopulator(wb.Worksheets.Add("Cpu"));
                    var memoryWs = new WorksheetPopulator(wb.Worksheets.Add("Memory"));
                    var pagefileWs = new WorksheetPopulator(wb.Worksheets.Add("Pagefile"));
                    var serverWs = new WorksheetPopulator(wb.Worksheets.Add("Server"));
                    var instWs = new WorksheetPopulator(wb.Worksheets.Add("Instance"));
                    var dbWs = new WorksheetPopulator(wb.Worksheets.Add("DBs"));
                    var tempDbWs = new WorksheetPopulator(wb.Worksheets.Add("TempDb"));
                    var nameWs = new WorksheetPopulator(wb.Worksheets.Add("Naming"));
                    var secWs = new WorksheetPopulator(wb.Worksheets.Add("Security"));
                    var maintWs = new WorksheetPopulator(wb.Worksheets.Add("Maintenance"));
                                            foreach (DataTable dt in ds.Tables)
                                                                                    {
                                                        // The label in the first cell of the first row picks
                                                        // the sheet, and any unlisted label falls back to
                                                        // Info. A table with no rows throws at `Rows[0]`;
                                                        // the catch below then logs it, and no workbook is
                                                        // shown.
                                                        WorksheetPopulator wspop = infoWs;
                        switch (dt.Rows[0][0].ToString())
                        {
                            case "Information":
                                wspop = infoWs;
                                break;
                            case "Processor_checks":
                                wspop = cpuWs;
                                break;
                            case "Memory_checks":
                                wspop = memoryWs;
                                break;
                            case "Pagefile_checks":
                                wspop = pagefileWs;
                                break;
                            case "Server_checks":
                                wspop = serverWs;
                                break;
                            case "Instance_checks":
                                wspop = instWs;
                                break;
                            // A label of a single space sends the table to the DBs sheet.
                            case " ":
                                wspop = dbWs;
                                break;
                            case "tempDB_checks":
                                wspop = tempDbWs;
                                break;
                            case "Naming_checks":
                                wspop = nameWs;
                                break;
                            case "Security_checks":
                                wspop = secWs;
                                break;
                            case "Maintenance_Monitoring_checks":
                                wspop = maintWs;
                                break;
                        }
                        // The first column holds the section label used for routing, so it is
                        // skipped in both the header and the data. Table column 1 lands in sheet
                        // column 0.
                        int colPosition = 0;
                        bool rowFirst = false;
                        foreach (DataColumn dtCol in dt.Columns)
                        {
                            if (!rowFirst)
                            {
                                rowFirst = true;
                                //no header
                                continue;
                            }

                            // Headers are written at the sheet's current `RowCounter`, so several
                            // tables routed to one sheet stack one below another.
                            wspop.Worksheet.Rows[wspop.RowCounter].Cells[colPosition].Value =
                                dtCol.ColumnName;
                            wspop.Worksheet.Rows[wspop.RowCounter].Cells[colPosition].CellFormat
                                .Fill =
                                new CellFillPattern(new WorkbookColorInfo(grey), null,
                                    FillPatternStyle.Solid);
                            colPosition++;
                        }

                        wspop.RowCounter++;
                        //content starts here
                        foreach (DataRow dr in dt.Rows)
                        {
                            colPosition = 0;
                            rowFirst = false;
                            foreach (DataColumn dtCol in dt.Columns)
                            {
                                if (!rowFirst)
                                {
                                    rowFirst = true;
                                    //no content
                                    continue;
                                }

                                string text = dr[dtCol].ToString();
                                wspop.Worksheet.Rows[wspop.RowCounter].Cells[colPosition].Value = text;
                                // Any cell whose text contains "WARNING:", in any letter case, is
                                // filled orange.
                                if (text.ToUpper().Contains("WARNING:"))
                                    wspop.Worksheet.Rows[wspop.RowCounter].Cells[colPosition].CellFormat
                                        .Fill =
                                        new CellFillPattern(new WorkbookColorInfo(orange), null,
                                            FillPatternStyle.Solid);
                                colPosition++;
                            }

                            wspop.RowCounter++;
                        }

                        //finish with 2 blank rows
                        wspop.RowCounter++;
                        // Two blank rows separate tables. For example, a table with a header and 3
                        // rows starting at row 0 fills rows 0 to 3, and the next table on that
                        // sheet starts at row 6.
                        wspop.RowCounter++;
                    }

                    SpreadsheetControl.Workbook = wb;
                    // The `DataSet` is disposed only after every value has been copied into the
                    // workbook.
                    ds.Dispose();
                }

                System.Diagnostics.Debug.WriteLine("fini bpa sheet load");
            }
            catch (System.Exception ex)
            {
                // Errors are queued and logged but not rethrown, so the completion event below
                // still runs with the stopwatch metrics.
                App.EnqueueException(ex, "");
                logger.Error(ex);
            }

            App.TrackEvent("Complete-BestPractiseReport", null, priteZaCommon.Helper.GetMetricsDic(sw));
        }


        /// <summary>
        /// Pre-increments, so with `_col` at 0 the first call returns 1.
        /// </summary>
        private int NextCol()
        {
            _col++;
            return _col;
        }
    }
}
