// Stand-in for the rows and cells of Infragistics.Controls.Grids.XamGrid (Infragistics XamGrid): RowBase, Row,
// ChildBand, CellBase, Cell, their collections and CellControl, the element that shows a cell.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Controls.Grids
{
    public abstract class RowBase
    {
        internal RowBase(XamGrid grid, object data)
        {
            Grid = grid;
            Data = data;
        }

        internal XamGrid Grid { get; }

        public object Data { get; }

        public abstract RowType RowType { get; }

        /// <summary>Position among the grid's rows.</summary>
        public virtual int Index
        {
            get { return Grid.Items.IndexOf(Data); }
        }

        public abstract bool IsExpanded { get; set; }

        public virtual bool HasChildren
        {
            get { return false; }
        }

        public virtual bool IsSelected
        {
            get { return false; }
            set { }
        }

        public virtual CellCollection Cells
        {
            get { return new CellCollection(new List<Cell>()); }
        }
    }

    public class Row : RowBase
    {
        private bool isExpanded;
        private List<ChildBand> childBands;
        private CellCollection cells;

        internal Row(XamGrid grid, object data) : base(grid, data)
        {
        }

        public override RowType RowType
        {
            get { return RowType.DataRow; }
        }

        public override CellCollection Cells
        {
            get
            {
                if (cells == null)
                {
                    cells = new CellCollection(Grid.Columns.DataColumns.Select(c => new Cell(this, c)).ToList());
                }
                return cells;
            }
        }

        /// <summary>The data columns of the row, in display order.</summary>
        public IList<ColumnBase> Columns
        {
            get { return Grid.VisibleDataColumns.ToList(); }
        }

        /// <summary>One child band per child collection of the data item.</summary>
        public IList<ChildBand> ChildBands
        {
            get
            {
                if (childBands == null)
                {
                    childBands = Grid.CreateChildBands(this);
                }
                return childBands;
            }
        }

        public override bool HasChildren
        {
            get { return ChildBands.Any(b => b.HasChildren); }
        }

        public override bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded == value)
                {
                    return;
                }
                isExpanded = value;
                Grid.ShowRowDetails(this);
                Grid.RaiseRowExpansionChanged(this);
            }
        }

        public override bool IsSelected
        {
            get { return Grid.SelectedItems.Contains(Data); }
            set
            {
                if (value == IsSelected)
                {
                    return;
                }
                if (!value)
                {
                    Grid.SelectedItems.Remove(Data);
                }
                else if (Grid.SelectionMode == DataGridSelectionMode.Single)
                {
                    Grid.SelectedItem = Data;
                }
                else
                {
                    Grid.SelectedItems.Add(Data);
                }
            }
        }
    }

    /// <summary>The rows of one child collection of a parent row, shown in a grid inside the parent row.</summary>
    public class ChildBand : RowBase
    {
        private bool isExpanded;

        internal ChildBand(Row parentRow, string key, IEnumerable items, ColumnLayout layout)
            : base(parentRow.Grid, items)
        {
            ParentRow = parentRow;
            Key = key;
            ChildGrid = new XamGrid { AutoGenerateColumns = layout == null, ItemsSource = items };
            if (layout != null)
            {
                foreach (var column in layout.Columns)
                {
                    ChildGrid.Columns.Add(column.Copy());
                }
            }
            ChildGrid.RowExpansionChanged += (s, e) => Grid.RaiseRowExpansionChanged(e.Row);
        }

        internal Row ParentRow { get; }

        internal string Key { get; }

        internal XamGrid ChildGrid { get; }

        public override RowType RowType
        {
            get { return RowType.ColumnLayoutHeaderRow; }
        }

        public override int Index
        {
            get { return ParentRow.ChildBands.IndexOf(this); }
        }

        public RowCollection Rows
        {
            get { return ChildGrid.Rows; }
        }

        public override bool HasChildren
        {
            get { return ((IEnumerable)Data).Cast<object>().Any(); }
        }

        /// <summary>An expanded band shows its rows; expanding it also expands its parent row.</summary>
        public override bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded == value)
                {
                    return;
                }
                isExpanded = value;
                ChildGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                if (value)
                {
                    ParentRow.IsExpanded = true;
                }
                Grid.RaiseRowExpansionChanged(this);
            }
        }
    }

    public class RowCollection : IEnumerable<RowBase>
    {
        private readonly XamGrid grid;

        internal RowCollection(XamGrid grid)
        {
            this.grid = grid;
        }

        public int Count
        {
            get { return grid.CurrentRows().Count; }
        }

        public RowBase this[int index]
        {
            get { return grid.CurrentRows()[index]; }
        }

        /// <summary>Selects every row of the grid.</summary>
        public void SelectAll()
        {
            grid.SelectAll();
        }

        public IEnumerator<RowBase> GetEnumerator()
        {
            return grid.CurrentRows().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class CellBase
    {
        internal CellBase(Row row, ColumnBase column)
        {
            Row = row;
            Column = column;
        }

        public Row Row { get; }

        public ColumnBase Column { get; }

        public bool IsSelected
        {
            get { return Row.Grid.SelectedCells.Contains(new DataGridCellInfo(Row.Data, Column)); }
            set
            {
                var info = new DataGridCellInfo(Row.Data, Column);
                if (value && !IsSelected)
                {
                    Row.Grid.SelectedCells.Add(info);
                }
                else if (!value)
                {
                    Row.Grid.SelectedCells.Remove(info);
                }
            }
        }
    }

    public class Cell : CellBase
    {
        internal Cell(Row row, ColumnBase column) : base(row, column)
        {
        }

        public object Value
        {
            get { return Column.ValueOf(Row.Data); }
        }
    }

    public class CellCollection : IEnumerable<Cell>
    {
        private readonly IList<Cell> cells;

        internal CellCollection(IList<Cell> cells)
        {
            this.cells = cells;
        }

        public int Count
        {
            get { return cells.Count; }
        }

        public Cell this[int index]
        {
            get { return cells[index]; }
        }

        public Cell this[string key]
        {
            get { return cells.FirstOrDefault(c => c.Column.Key == key); }
        }

        public Cell this[ColumnBase column]
        {
            get { return cells.FirstOrDefault(c => c.Column == column); }
        }

        public IEnumerator<Cell> GetEnumerator()
        {
            return cells.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The element that shows one cell; its DataContext is the row's data item.</summary>
    public class CellControl : ContentControl
    {
        internal CellControl(ColumnBase column)
        {
            Column = column;
            VerticalContentAlignment = VerticalAlignment.Center;
        }

        internal ColumnBase Column { get; }

        public Cell Cell
        {
            get { return Column.Grid?.GetRow(DataContext)?.Cells[Column]; }
        }
    }
}
