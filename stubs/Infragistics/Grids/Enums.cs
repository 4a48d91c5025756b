// Stand-in for the enumerations of Infragistics.Controls.Grids (Infragistics XamGrid) that the program names.
namespace Infragistics.Controls.Grids
{
    public enum RowType
    {
        DataRow,
        ColumnLayoutHeaderRow,
        GroupByRow
    }

    public enum GridClipboardCopyType
    {
        SelectedCells,
        SelectedRows
    }

    public enum GridClipboardCopyOptions
    {
        ExcludeHeaders,
        IncludeHeaders
    }

    /// <summary>
    /// Infragistics also has FilterRowTop and FilterRowBottom, which this stub lacks.
    /// </summary>
    public enum FilterUIType
    {
        None,
        FilterMenu
    }

    public enum FilteringScope
    {
        ChildBand,
        ColumnLayout
    }

    public enum SortDirection
    {
        None,
        Ascending,
        Descending
    }

    public enum CellSelectionAction
    {
        SelectCell,
        SelectRow
    }

    public enum SelectionType
    {
        None,
        Single,
        Multiple
    }
}
