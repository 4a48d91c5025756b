/*
 * Loads, creates, emails and fills report workbooks shown in the spreadsheet control, and runs the
 * report chosen in the combos. _currentFileName is shared state: loading sets it, a new workbook
 * or a report run clears it, and emailing saves the workbook first whenever it is null. Screenshot
 * helpers render a WPF visual to a bitmap with CaptureScreen, re-encode it as a GDI bitmap, and
 * place it on a worksheet at a pixel offset converted to twips. RunReport blocks re-entry with
 * _isGeneratingReport, then dispatches on the report name and instance type between SetUiBusy and
 * ResetUi.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using priteZaCommon;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Model.Pg;
using quateRo.Model;
using NLog;
using System.Threading.Tasks;

namespace quateRo.View
{
    public partial class Reports : UserControl
    {


        private void LoadExistingButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ReportLoad");

            var dlg = new OpenFileDialog();
            dlg.Filter = "Excel file (*.xls; *.xlsx)|*.xls;*.xlsx|CSV file (*.csv)|*.csv";
            dlg.InitialDirectory = quateRo.Properties.Settings.Default.ExcelOutputFolder;
            dlg.Title = "Open Report";
            bool? result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, and both null and false mean the user cancelled,
            // so the current workbook and file name stay unchanged.
            if (result == true)
            {
                var wb = Infragistics.Documents.Excel.Workbook.Load(dlg.FileName);
                // Remembering the path lets EmailCurrentSpreadsheet attach this file without
                // prompting for a save.
                _currentFileName = dlg.FileName;
                SpreadsheetControl.Workbook = wb;
            }
        }

        private void NewReportButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ReportNew");

            // The new workbook takes its format from _workBookFormat, not from any loaded file.
            var wb = new Infragistics.Documents.Excel.Workbook(_workBookFormat);
            var ws = wb.Worksheets.Add("Sheet1");
            SpreadsheetControl.Workbook = wb;
            // Clearing the name makes a later email save the unsaved workbook before attaching it.
            _currentFileName = null;
        }

        private void EmailButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ReportEmailClick");
            EmailCurrentSpreadsheet();
        }

        public void EmailCurrentSpreadsheet()
        {
            try
            {
                // A null name means the spreadsheet has no file on disk yet, so it must be saved
                // before it can be attached.
                if (_currentFileName == null)
                {
                    var fileName = SaveExcelFile();
                    // SaveExcelFile's result is only checked for cancellation; the attachment
                    // below is taken from _currentFileName, not from this returned name.
                    if (string.IsNullOrEmpty(fileName))
                    {
                        //if cancelled no file to attach so return
                        return;
                    }
                }
                var sendEmail = new SendEmail();
                sendEmail.SetAttachment(_currentFileName);
                sendEmail.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the user sees no email dialog and no error
                // message.
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns the captured image height in pixels so a caller can stack later images below it,
        /// or 0 when anything fails. The control is forced visible for the capture and its original
        /// visibility is restored afterwards. The image is placed 10 pixels from the left edge at
        /// pixelsFromTop.
        /// </summary>
        private int InsertScreenshot(Grid UiControl, Infragistics.Documents.Excel.Worksheet ws, int pixelsFromTop)
        {

            try
            {
                var originalVisibility = UiControl.Visibility;

                //capture the screen in a bitmap
                UiControl.Visibility = System.Windows.Visibility.Visible;
                // CaptureScreen returns null when the control has no drawable bounds;
                // BitmapFrame.Create then throws on the null, and the catch returns 0.
                var renderTargetBitmap = CaptureScreen(UiControl, 96, 96);
                UiControl.Visibility = originalVisibility;

                //first convert the capture into a .NET Bitmap
                var outStream = new System.IO.MemoryStream();
                // Encoding to BMP in memory is the bridge from the WPF bitmap to the
                // System.Drawing.Bitmap that WorksheetImage accepts.
                BitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(outStream);
                var bmp = new System.Drawing.Bitmap(outStream);

                //then convert that into a WorksheetImage
                var image = new Infragistics.Documents.Excel.WorksheetImage(bmp);

                //now scale from pixel coordinates to excel twips
                var gfx = System.Drawing.Graphics.FromImage(bmp);
                // The Rect is x, y, width, height, each converted from pixels to twips so the
                // image keeps its on-screen size in the sheet.
                image.SetBoundsInTwips(ws,
                            new System.Windows.Rect(
                                PixelsToTwips(10, gfx),
                                PixelsToTwips(pixelsFromTop, gfx),
                                PixelsToTwips(bmp.Width, gfx),
                                PixelsToTwips(bmp.Height, gfx)));
                //add it to the worksheet
                ws.Shapes.Add(image);

                // The height is the bitmap's pixel height, in the same units as pixelsFromTop, so
                // callers can add it to the offset directly.
                return image.Image.Height;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return 0;
        }

        /// <summary>
        /// Unlike the Grid overload, this one places the image at the left edge, always leaves the
        /// control Hidden whatever its visibility was before, and has no try/catch, so exceptions
        /// reach the caller.
        /// </summary>
        private int InsertScreenshot(System.Windows.Controls.UserControl UiControl, Infragistics.Documents.Excel.Worksheet ws, int yPixels)
        {

            UiControl.Visibility = System.Windows.Visibility.Visible;
            var renderTargetBitmap = CaptureScreen(UiControl, 96, 96);
            UiControl.Visibility = System.Windows.Visibility.Hidden;

            //first convert the capture into a .NET Bitmap
            var outStream = new System.IO.MemoryStream();
            BitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            encoder.Save(outStream);
            var bmp = new System.Drawing.Bitmap(outStream);

            //then convert that into a WorksheetImage
            var image = new Infragistics.Documents.Excel.WorksheetImage(bmp);

            //now scale from pixel coordinates to excel twips
            var gfx = System.Drawing.Graphics.FromImage(bmp);
            image.SetBoundsInTwips(ws,
                        new System.Windows.Rect(
                            PixelsToTwips(0, gfx),
                            PixelsToTwips(yPixels, gfx),
                            PixelsToTwips(bmp.Width, gfx),
                            PixelsToTwips(bmp.Height, gfx)));
            //add it to the worksheet
            ws.Shapes.Add(image);


            return image.Image.Height;

        }

        /// <summary>
        /// Renders the visual at the given DPI and returns null for a null target or empty bounds.
        /// </summary>
        private static RenderTargetBitmap CaptureScreen(Visual target, double dpiX, double dpiY)
        {
            if (target == null)
            {
                return null;
            }

            var bounds = VisualTreeHelper.GetDescendantBounds(target);
            // An empty Rect has infinite width, which is how a visual with nothing drawn is
            // detected here.
            if (double.IsInfinity(bounds.Width))
            {
                Debug.WriteLine("bounds null");
                return null;
            }

            // Pixel size scales with DPI relative to 96; for example, 300 by 200 bounds at 192 DPI
            // give a 600 by 400 bitmap, and at 96 DPI the size equals the bounds.
            var rtb = new RenderTargetBitmap((int)(bounds.Width * dpiX / 96.0),
                                                             (int)(bounds.Height * dpiY / 96.0),
                                                             dpiX,
                                                             dpiY,
                                                             PixelFormats.Pbgra32);

            var dv = new DrawingVisual();
            using (var ctx = dv.RenderOpen())
            {
                // Painting through a VisualBrush into a rectangle at the origin draws the target
                // from its own top-left corner, whatever its position inside its parent.
                var vb = new VisualBrush(target);
                ctx.DrawRectangle(vb, null, new Rect(new Point(), bounds.Size));
            }

            rtb.Render(dv);
            return rtb;
        }

        //convert a pixel value to its equivalent value in twips
        public double PixelsToTwips(int pixels, System.Drawing.Graphics gfx)
        {
            //one point equals 20 twips
            var result = pixels * 72.0 / gfx.DpiX;
            // Example: at 96 DPI, 96 pixels give 96 * 72 / 96 = 72 points, times 20 = 1440 twips.
            return result * 20;
        }

        /// <summary>
        /// Sets the value and alignment of one cell; with a null fill the cell's existing fill is
        /// left as it is.
        /// </summary>
        private void PopulateCell(string value, int row, int col, System.Drawing.Color? fill, Infragistics.Documents.Excel.HorizontalCellAlignment alignment, Infragistics.Documents.Excel.Worksheet worksheet)
        {
            worksheet.Rows[row].Cells[col].Value = value;
            worksheet.Rows[row].Cells[col].CellFormat.Alignment = alignment;
            if (fill != null)
            {
                var color = fill.Value;
                worksheet.Rows[row].Cells[col].CellFormat.Fill = new Infragistics.Documents.Excel.CellFillPattern(new Infragistics.Documents.Excel.WorkbookColorInfo(color), null, Infragistics.Documents.Excel.FillPatternStyle.Solid);
            }
        }

        /// <summary>
        /// Uses the shared rowCounter, which is advanced before writing, so with rowCounter at 4
        /// the pair lands in row 5. The name goes in col and the value in col + 1; alignment is set
        /// only on the value cell, and the fill on both.
        /// </summary>
        private void PopulateCellPair(string name, string value, System.Drawing.Color? fill, Infragistics.Documents.Excel.HorizontalCellAlignment alignment, int col, Infragistics.Documents.Excel.Worksheet worksheet)
        {

            rowCounter++;

            worksheet.Rows[rowCounter].Cells[col].Value = name;

            worksheet.Rows[rowCounter].Cells[col + 1].Value = value;
            worksheet.Rows[rowCounter].Cells[col + 1].CellFormat.Alignment = alignment;

            if (fill != null)
            {
                var color = fill.Value;
                worksheet.Rows[rowCounter].Cells[col].CellFormat.Fill = new Infragistics.Documents.Excel.CellFillPattern(new Infragistics.Documents.Excel.WorkbookColorInfo(color), null, Infragistics.Documents.Excel.FillPatternStyle.Solid);
                worksheet.Rows[rowCounter].Cells[col + 1].CellFormat.Fill = new Infragistics.Documents.Excel.CellFillPattern(new Infragistics.Documents.Excel.WorkbookColorInfo(color), null, Infragistics.Documents.Excel.FillPatternStyle.Solid);
            }
        }

        private void ReportTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            //check first call is from initial select so ignore
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            string comboItem = "";
            if (e.AddedItems[0] is ComboBoxItem)
            {
                // Content as string gives null when a ComboBoxItem holds a non-string object, so
                // the usage label then has an empty name.
                comboItem = (e.AddedItems[0] as ComboBoxItem).Content as string;
            }
            else
            {
                comboItem = e.AddedItems[0].ToString();
            }
            // Only the second and later selections are recorded. For example, the first change
            // raises the count from 0 to 1 and logs nothing, and the next change raises it to 2
            // and is logged.
            comboChangedCount++;
            if (comboChangedCount > 1)
            {
                App.AddFeatureUse("ReportCombo(" + comboItem + ")");
            }
        }

        private void ExportCombo_DropDownOpened(object sender, EventArgs e)
        {

        }

        private void ShowExportOption()
        {

        }

        private void ExportCombo_DropDownClosed(object sender, EventArgs e)
        {
            ShowExportOption();
        }


        private void ExportExcel_Selected(object sender, RoutedEventArgs e)
        {
            ShowExportOption();
            // The returned file name is not used here.
            SaveExcelFile();
        }



        private void ExportCombo_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            ShowExportOption();
        }

        private void ExportCombo_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ShowExportOption();
        }


        private void ExportCombo_MouseLeave(object sender, MouseEventArgs e)
        {
            ShowExportOption();
        }


        private void ExportCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            SaveExcelFile();
        }

        private void InstanceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (InstanceCombo.SelectedItem != null)
            {
                // A selected item that is not a UIInstance reaches UpdateReportTypeList as null.
                UpdateReportTypeList(InstanceCombo.SelectedItem as UIInstance);
            }
        }

        private async void RunReportButton_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so any exception escaping RunReport would not be observed
            // here; RunReport logs failures during the dispatch itself.
            await RunReport();
        }

        public async Task RunReport()
        {


            logger.Info("async RunReport()");
            try
            {
                // A second click while a report is running returns at once; the return is inside
                // the try with no finally, so ResetUi and the flag reset are left to the run
                // already in progress.
                if (_isGeneratingReport)
                {
                    return;
                }
                _isGeneratingReport = true;

                // Clearing the file name means emailing the new results first saves them to a
                // file.
                _currentFileName = null;
                ReportType = ReportTypeCombo.Text;
                App.AddFeatureUse("Run Report (" + ReportType + ")");

                InstanceType? instanceTypeFilter = null;
                // "All" leaves the filter null, which the switch treats like SQL Server and Azure
                // SQL.
                if (InstanceCombo.Text != "All")
                {
                    instanceTypeFilter =
                        priteZaCommon.Helper.GetInstanceTypeFromInstanceName(InstanceCombo.Text);
                }

                SetUiBusy();
                logger.Info("RunReport() set ui busy");

                // The switch is on the combo's display text, so a name that matches no case runs
                // no report and only resets the UI.
                switch (ReportType)
                {
                    case "Performance Snapshot":
                        // A null filter, SqlServer or AzureSql runs the SQL Server report; MySql
                        // or MariaDb runs the MySQL one; Postgres runs the Postgres one; any other
                        // instance type matches no branch and produces nothing.
                        if (instanceTypeFilter == null || instanceTypeFilter == InstanceType.SqlServer || instanceTypeFilter == InstanceType.AzureSql)
                        {
                            await RunPerformanceSnapshotReport();

                        }
                        else if (instanceTypeFilter == InstanceType.MySql || instanceTypeFilter == InstanceType.MariaDb)
                        {
                            await RunMySqlPerformanceSnapshotReport();
                        }
                        else if (instanceTypeFilter == InstanceType.Postgres)
                        {
                            await RunPgPerformanceSnapshotReport();
                        }
                        break;
                    case "Slow SQL":
                        if (instanceTypeFilter == null || instanceTypeFilter == InstanceType.SqlServer || instanceTypeFilter == InstanceType.AzureSql)
                        {
                            await RunSlowSqlReport();

                        }
                        else if (instanceTypeFilter == InstanceType.MySql || instanceTypeFilter == InstanceType.MariaDb)
                        {
                            await RunSlowMySqlReport();
                        }
                        else if (instanceTypeFilter == InstanceType.Postgres)
                        {
                            await RunSlowPgReport();
                        }
                        break;
                    case "Health Check":
                        if (instanceTypeFilter == null || instanceTypeFilter == InstanceType.SqlServer || instanceTypeFilter == InstanceType.AzureSql)
                        {
                            await RunHealthcheckReport();

                        }
                        else if (instanceTypeFilter == InstanceType.MySql || instanceTypeFilter == InstanceType.MariaDb)
                        {
                            await RunMySqlHealthcheckReport();
                        }
                        else if (instanceTypeFilter == InstanceType.Postgres)
                        {
                            await RunPgHealthcheckReport();
                        }
                        break;
                    // Agent Jobs, Best Practice Analyzer and Server History ignore the instance
                    // filter; only Alerts receives it, as a parameter.
                    case "Agent Jobs":
                        await RunAgentJobsReport();
                        break;
                    case "Best Practice Analyzer":
                        await RunBestPractiseReport();
                        break;
                    case "Server History":
                        await RunServerHistoryReport();
                        break;
                    case "Alerts":
                        await RunAlertsReport(instanceTypeFilter);
                        break;
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            // Reached after a report completes or after a logged exception, so the UI is freed and
            // another run is allowed in both cases.
            ResetUi();
            _isGeneratingReport = false;
            logger.Info("END async RunReport()");
        }

    }
}
