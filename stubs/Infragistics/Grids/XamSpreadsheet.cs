// Stands in for Infragistics' XamSpreadsheet: shows each worksheet of its Workbook as a tab holding
// a read-only grid of the cells' text. Sheets added to the shown workbook appear once the code that
// adds and fills them has run.
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Infragistics.Documents.Excel;

namespace Infragistics.Controls.Grids
{
    public class XamSpreadsheet : TabControl
    {
        public static readonly DependencyProperty WorkbookProperty = DependencyProperty.Register("Workbook", typeof(Workbook), typeof(XamSpreadsheet),
            new PropertyMetadata(null, (o, e) => ((XamSpreadsheet)o).OnWorkbookChanged((Workbook)e.OldValue, (Workbook)e.NewValue)));

        public Workbook Workbook
        {
            get => (Workbook)GetValue(WorkbookProperty);
            set => SetValue(WorkbookProperty, value);
        }

        private void OnWorkbookChanged(Workbook oldValue, Workbook newValue)
        {
            if (oldValue != null) oldValue.Worksheets.Changed -= ScheduleShowSheets;
            if (newValue != null) newValue.Worksheets.Changed += ScheduleShowSheets;
            ShowSheets();
        }

        private void ScheduleShowSheets()
        {
            Dispatcher.BeginInvoke(new System.Action(ShowSheets), DispatcherPriority.Background);
        }

        private void ShowSheets()
        {
            Items.Clear();
            if (Workbook == null) return;
            foreach (var worksheet in Workbook.Worksheets)
            {
                // Each worksheet becomes a tab holding a read-only DataGrid of the cells'
                // formatted text, rebuilt whenever the sheets change. Infragistics' XamSpreadsheet
                // instead renders the worksheet itself and lets the user edit cells.
                Items.Add(new TabItem
                {
                    Header = worksheet.Name,
                    Content = new DataGrid { IsReadOnly = true, ItemsSource = ToTable(worksheet).DefaultView }
                });
            }
            SelectedIndex = Items.Count - 1;
        }

        private static DataTable ToTable(Worksheet worksheet)
        {
            var table = new DataTable();
            var used = worksheet.XLWorksheet.RangeUsed();
            if (used == null) return table;
            int columns = used.LastColumn().ColumnNumber(), rows = used.LastRow().RowNumber();
            for (var c = 1; c <= columns; c++)
            {
                table.Columns.Add(ClosedXML.Excel.XLHelper.GetColumnLetterFromNumber(c));
            }
            for (var r = 1; r <= rows; r++)
            {
                var row = worksheet.XLWorksheet.Row(r);
                table.Rows.Add(Enumerable.Range(1, columns).Select(c => (object)row.Cell(c).GetFormattedString()).ToArray());
            }
            return table;
        }
    }
}
