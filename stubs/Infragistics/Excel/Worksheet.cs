// Stands in for Infragistics.Documents.Excel's Worksheet, its rows, columns, cells and display
// options: each hands on to the ClosedXML worksheet it wraps. Indexes are 0-based here and
// 1-based in ClosedXML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace Infragistics.Documents.Excel
{
    /// <summary>
    /// Wraps a ClosedXML worksheet. Row, column and cell objects are made fresh on each index or
    /// enumeration and read and write ClosedXML directly, shifting 0-based indexes to ClosedXML's
    /// 1-based ones, so row 0 is ClosedXML row 1. Sizes are converted on the way: row heights from
    /// twips to points, and column widths from 256ths of a character, or from pixels at 7 per
    /// character. Frozen panes are kept as counts in FrozenPaneSettings and written to the sheet
    /// view's split row and column whenever the counts or PanesAreFrozen change.
    /// </summary>
    public enum WorksheetColumnWidthUnit
    {
        Character,
        Pixel
    }

    public class Worksheet
    {
        internal Worksheet(IXLWorksheet xlWorksheet)
        {
            XLWorksheet = xlWorksheet;
            Rows = new WorksheetRowCollection(xlWorksheet);
            Columns = new WorksheetColumnCollection(xlWorksheet);
            DisplayOptions = new WorksheetDisplayOptions(xlWorksheet);
            Shapes = new WorksheetShapeCollection(this);
        }

        internal IXLWorksheet XLWorksheet { get; }

        public string Name => XLWorksheet.Name;

        public WorksheetRowCollection Rows { get; }

        public WorksheetColumnCollection Columns { get; }

        public WorksheetDisplayOptions DisplayOptions { get; }

        public WorksheetShapeCollection Shapes { get; }
    }

    public class WorksheetRowCollection : IEnumerable<WorksheetRow>
    {
        private readonly IXLWorksheet _xlWorksheet;

        internal WorksheetRowCollection(IXLWorksheet xlWorksheet)
        {
            _xlWorksheet = xlWorksheet;
        }

        public WorksheetRow this[int index] => new WorksheetRow(_xlWorksheet.Row(index + 1));

        /// <summary>
        /// The rows that hold a value, in order.
        /// </summary>
        public IEnumerator<WorksheetRow> GetEnumerator() =>
            _xlWorksheet.RowsUsed().Select(xlRow => new WorksheetRow(xlRow)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorksheetRow
    {
        private readonly IXLRow _xlRow;

        internal WorksheetRow(IXLRow xlRow)
        {
            _xlRow = xlRow;
            Cells = new WorksheetCellCollection(xlRow);
            CellFormat = new WorksheetCellFormat(() => _xlRow.Style);
        }

        public WorksheetCellCollection Cells { get; }

        public WorksheetCellFormat CellFormat { get; }

        public int Index => _xlRow.RowNumber() - 1;

        /// <summary>
        /// Height in twips (1/20 point).
        /// </summary>
        public int Height
        {
            get => (int)Math.Round(_xlRow.Height * 20);
            set => _xlRow.Height = value / 20.0;
        }
    }

    public class WorksheetCellCollection : IEnumerable<WorksheetCell>
    {
        private readonly IXLRow _xlRow;

        internal WorksheetCellCollection(IXLRow xlRow)
        {
            _xlRow = xlRow;
        }

        public WorksheetCell this[int index] => new WorksheetCell(_xlRow.Cell(index + 1));

        /// <summary>
        /// The cells that hold a value, in order.
        /// </summary>
        public IEnumerator<WorksheetCell> GetEnumerator() =>
            _xlRow.CellsUsed().Select(xlCell => new WorksheetCell(xlCell)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorksheetCell
    {
        private readonly IXLCell _xlCell;

        internal WorksheetCell(IXLCell xlCell)
        {
            _xlCell = xlCell;
            CellFormat = new WorksheetCellFormat(() => _xlCell.Style);
        }

        public WorksheetCellFormat CellFormat { get; }

        public int ColumnIndex => _xlCell.Address.ColumnNumber - 1;

        /// <summary>
        /// Numbers, text, dates, times and booleans are stored as such; other values as their text.
        /// Reading gives null for an empty cell.
        /// </summary>
        public object Value
        {
            get
            {
                var value = _xlCell.Value;
                switch (value.Type)
                {
                    case XLDataType.Blank: return null;
                    case XLDataType.Boolean: return value.GetBoolean();
                    case XLDataType.Number: return value.GetNumber();
                    case XLDataType.Text: return value.GetText();
                    case XLDataType.DateTime: return value.GetDateTime();
                    case XLDataType.TimeSpan: return value.GetTimeSpan();
                    default: return value.ToString();
                }
            }
            set => _xlCell.Value = XLCellValue.FromObject(value, CultureInfo.CurrentCulture);
        }
    }

    public class WorksheetColumnCollection
    {
        private readonly IXLWorksheet _xlWorksheet;

        internal WorksheetColumnCollection(IXLWorksheet xlWorksheet)
        {
            _xlWorksheet = xlWorksheet;
        }

        public WorksheetColumn this[int index] => new WorksheetColumn(_xlWorksheet.Column(index + 1));
    }

    public class WorksheetColumn
    {
        // Width in pixels of one character of the default font (Calibri 11) at 96 DPI.
        private const double PixelsPerCharacter = 7.0;

        private readonly IXLColumn _xlColumn;

        internal WorksheetColumn(IXLColumn xlColumn)
        {
            _xlColumn = xlColumn;
            CellFormat = new WorksheetCellFormat(() => _xlColumn.Style);
        }

        public WorksheetCellFormat CellFormat { get; }

        /// <summary>
        /// Width in 256ths of the default font's character width.
        /// </summary>
        public int Width
        {
            get => (int)Math.Round(_xlColumn.Width * 256);
            set => _xlColumn.Width = value / 256.0;
        }

        public void SetWidth(double value, WorksheetColumnWidthUnit units)
        {
            _xlColumn.Width = units == WorksheetColumnWidthUnit.Pixel ? value / PixelsPerCharacter : value;
        }
    }

    public class WorksheetDisplayOptions
    {
        private readonly IXLWorksheet _xlWorksheet;
        private bool _panesAreFrozen;

        internal WorksheetDisplayOptions(IXLWorksheet xlWorksheet)
        {
            _xlWorksheet = xlWorksheet;
            var view = xlWorksheet.SheetView;
            _panesAreFrozen = view.SplitRow > 0 || view.SplitColumn > 0;
            FrozenPaneSettings = new FrozenPaneSettings(this, view.SplitRow, view.SplitColumn);
        }

        public bool ShowGridlines
        {
            get => _xlWorksheet.ShowGridLines;
            set => _xlWorksheet.ShowGridLines = value;
        }

        /// <summary>
        /// While true, the sheet freezes the rows and columns FrozenPaneSettings names.
        /// </summary>
        public bool PanesAreFrozen
        {
            get => _panesAreFrozen;
            set
            {
                _panesAreFrozen = value;
                ApplyFrozenPanes();
            }
        }

        public FrozenPaneSettings FrozenPaneSettings { get; }

        internal void ApplyFrozenPanes()
        {
            var view = _xlWorksheet.SheetView;
            view.SplitRow = _panesAreFrozen ? FrozenPaneSettings.FrozenRows : 0;
            view.SplitColumn = _panesAreFrozen ? FrozenPaneSettings.FrozenColumns : 0;
        }
    }

    /// <summary>
    /// The saved file scrolls the bottom-right pane to the first unfrozen row and column, which is
    /// where FirstRowInBottomPane and FirstColumnInRightPane point when they equal the frozen counts.
    /// </summary>
    public class FrozenPaneSettings
    {
        private readonly WorksheetDisplayOptions _owner;
        private int _frozenRows;
        private int _frozenColumns;

        internal FrozenPaneSettings(WorksheetDisplayOptions owner, int frozenRows, int frozenColumns)
        {
            _owner = owner;
            _frozenRows = frozenRows;
            _frozenColumns = frozenColumns;
        }

        public int FrozenRows
        {
            get => _frozenRows;
            set
            {
                _frozenRows = value;
                _owner.ApplyFrozenPanes();
            }
        }

        public int FrozenColumns
        {
            get => _frozenColumns;
            set
            {
                _frozenColumns = value;
                _owner.ApplyFrozenPanes();
            }
        }

        /// <summary>
        /// This value and FirstColumnInRightPane are only stored here: this stub never writes
        /// either of them to the ClosedXML sheet view.
        /// </summary>
        public int FirstRowInBottomPane { get; set; }

        public int FirstColumnInRightPane { get; set; }
    }
}
