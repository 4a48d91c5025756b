// Stand-in for the column filters of Infragistics.Controls.Grids (Infragistics XamGrid): a column's filter
// value and operand, applied to the grid's rows; RowsFilter is named by the program only.
namespace Infragistics.Controls.Grids
{
    public class FilterColumnSettings
    {
        private readonly ColumnBase column;
        private object filterCellValue;
        private FilterOperand filteringOperand;

        internal FilterColumnSettings(ColumnBase column)
        {
            this.column = column;
        }

        public object FilterCellValue
        {
            get { return filterCellValue; }
            set
            {
                filterCellValue = value;
                column.Grid?.ApplyFilters();
            }
        }

        public FilterOperand FilteringOperand
        {
            get { return filteringOperand; }
            set
            {
                filteringOperand = value;
                column.Grid?.ApplyFilters();
            }
        }

        internal bool IsActive
        {
            get { return filteringOperand != null; }
        }

        internal bool Accepts(object dataItem)
        {
            return filteringOperand == null || filteringOperand.Matches(column.ValueOf(dataItem), filterCellValue);
        }
    }

    public abstract class FilterOperand
    {
        internal abstract bool Matches(object cellValue, object filterValue);
    }

    /// <summary>Keeps rows whose cell equals the filter value (text compared without case).</summary>
    public class EqualsOperand : FilterOperand
    {
        internal override bool Matches(object cellValue, object filterValue)
        {
            if (filterValue == null)
            {
                return true;
            }
            if (cellValue == null)
            {
                return false;
            }
            return string.Equals(cellValue.ToString(), filterValue.ToString(), System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A filter that the program keeps a reference to.</summary>
    public class RowsFilter
    {
    }
}
