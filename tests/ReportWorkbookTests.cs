using System.IO;
using Infragistics.Documents.Excel;
using quateRo.View;
using Xunit;

namespace quateRo.Tests
{
    public class ReportWorkbookTests
    {
        [Fact]
        public void ReportSheetKeepsItsLayoutThroughXlsx()
        {
            var wb = new Workbook(WorkbookFormat.Excel2007);
            var populator = new WorksheetPopulator(wb.Worksheets.Add("Server"));
            populator.Worksheet.Rows[populator.RowCounter].Cells[0].Value = "Instance";
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            try
            {
                wb.Save(path);
                var ws = Workbook.Load(path).Worksheets["Server"];
                Assert.False(ws.DisplayOptions.ShowGridlines);
                Assert.Equal(30 * 256, ws.Columns[6].Width);
                Assert.NotEqual(30 * 256, ws.Columns[7].Width);
                Assert.Equal("Instance", ws.Rows[0].Cells[0].Value);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
