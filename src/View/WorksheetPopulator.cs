/*
 * Prepares an Excel worksheet for output by hiding gridlines and setting columns 0 through 6 to 30
 * characters wide each. It also starts RowCounter at zero; callers can read and advance it through
 * its public setter as they write rows.
 */
using quateRo.Properties;
using Infragistics.Documents.Excel;
using System.Data.SqlTypes;

namespace quateRo.View
{
    internal class WorksheetPopulator
    {
        public Worksheet Worksheet { get; set; }
        public int RowCounter { get; set; }

        public WorksheetPopulator(Worksheet ws)
        {
            Worksheet = ws;
            ws.DisplayOptions.ShowGridlines = false;

            // Width is measured in characters, so it does not depend on font pixel size.
            ws.Columns[0].SetWidth(30, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Character);
            ws.Columns[1].SetWidth(30, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Character);
            ws.Columns[2].SetWidth(30, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Character);
            ws.Columns[3].SetWidth(30, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Character);
            ws.Columns[4].SetWidth(30, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Character);
            ws.Columns[5].SetWidth(30, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Character);
            ws.Columns[6].SetWidth(30, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Character);

            RowCounter = 0;
        }
    }
}
