// Stand-in for Infragistics.Windows.DataPresenter.XamDataGrid (Infragistics DataPresenter), built on the WPF
// DataGrid: DataSource, field layouts, records, selected cells and the cell events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter.Events;

namespace Infragistics.Windows.DataPresenter
{
    public class XamDataGrid : DataGrid
    {
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register(
            nameof(DataSource), typeof(IEnumerable), typeof(XamDataGrid),
            new PropertyMetadata(null, (d, e) => ((XamDataGrid)d).ItemsSource = (IEnumerable)e.NewValue));

        private readonly Dictionary<object, DataRecord> recordsByItem = new Dictionary<object, DataRecord>();

        public XamDataGrid()
        {
            IsReadOnly = true;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
            SelectedItems = new SelectedItemsHolder(this);
            // The grid comes with a context menu that offers Copy; owners may add their own items.
            ContextMenu = new ContextMenu();
            ContextMenu.Items.Add(new MenuItem { Header = "Copy", Command = ApplicationCommands.Copy });
        }

        public event EventHandler<CellActivatingEventArgs> CellActivating;

        public event EventHandler<CellActivatedEventArgs> CellActivated;

        public event EventHandler<CellChangedEventArgs> CellChanged;

        public IEnumerable DataSource
        {
            get { return (IEnumerable)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        /// <summary>The layout of the records' fields (one layout: the grid's columns).</summary>
        public IList<FieldLayout> FieldLayouts
        {
            get { return new List<FieldLayout> { new FieldLayout(Columns.OrderBy(c => c.DisplayIndex).Select(c => new Field(c))) }; }
        }

        /// <summary>One record per data item, in display order.</summary>
        public IList<DataRecord> Records
        {
            get { return Items.Cast<object>().Select(GetRecord).Where(r => r != null).ToList(); }
        }

        public new SelectedItemsHolder SelectedItems { get; }

        internal DataRecord GetRecord(object item)
        {
            if (item == null || item == System.Windows.Data.CollectionView.NewItemPlaceholder)
            {
                return null;
            }
            if (!recordsByItem.TryGetValue(item, out var record))
            {
                record = new DataRecord(this, item);
                recordsByItem[item] = record;
            }
            return record;
        }

        internal IList<DataGridColumn> FieldColumns
        {
            get { return Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList(); }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            recordsByItem.Clear();
            base.OnItemsSourceChanged(oldValue, newValue);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataRecordPresenter();
        }

        protected override void OnCurrentCellChanged(EventArgs e)
        {
            base.OnCurrentCellChanged(e);
            var info = CurrentCell;
            var record = info.IsValid ? GetRecord(info.Item) : null;
            var cell = record == null || info.Column == null ? null : new Cell(record, info.Column);
            CellActivating?.Invoke(this, new CellActivatingEventArgs());
            if (cell != null)
            {
                CellActivated?.Invoke(this, new CellActivatedEventArgs(cell));
            }
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            base.OnCellEditEnding(e);
            if (!e.Cancel && e.EditAction == DataGridEditAction.Commit)
            {
                CellChanged?.Invoke(this, new CellChangedEventArgs());
            }
        }
    }

    /// <summary>What is selected in a XamDataGrid.</summary>
    public class SelectedItemsHolder
    {
        private readonly XamDataGrid grid;

        internal SelectedItemsHolder(XamDataGrid grid)
        {
            this.grid = grid;
        }

        /// <summary>The selected cells, ordered by record and then by field position.</summary>
        public IList<Cell> Cells
        {
            get
            {
                return grid.SelectedCells
                    .Where(ci => ci.Column != null && grid.GetRecord(ci.Item) != null)
                    .Select(ci => new Cell(grid.GetRecord(ci.Item), ci.Column))
                    .OrderBy(c => c.Record.DataItemIndex)
                    .ThenBy(c => c.Column.DisplayIndex)
                    .ToList();
            }
        }
    }

    public class FieldLayout
    {
        internal FieldLayout(IEnumerable<Field> fields)
        {
            Fields = fields.ToList();
        }

        public IList<Field> Fields { get; }
    }

    public class Field
    {
        internal Field(DataGridColumn column)
        {
            Column = column;
        }

        internal DataGridColumn Column { get; }

        /// <summary>The data property of the field (its header when it has none).</summary>
        public string Name
        {
            get { return string.IsNullOrEmpty(Column.SortMemberPath) ? Convert.ToString(Column.Header) : Column.SortMemberPath; }
        }
    }

    public class DataRecord
    {
        private readonly XamDataGrid grid;

        internal DataRecord(XamDataGrid grid, object dataItem)
        {
            this.grid = grid;
            DataItem = dataItem;
        }

        public object DataItem { get; }

        /// <summary>Position of the data item in the grid's items.</summary>
        public int DataItemIndex
        {
            get { return grid.Items.IndexOf(DataItem); }
        }

        /// <summary>One cell per visible field, in field order.</summary>
        public IList<Cell> Cells
        {
            get { return grid.FieldColumns.Select(c => new Cell(this, c)).ToList(); }
        }

        public bool IsSelected
        {
            get { return ((DataGrid)grid).SelectedItems.Contains(DataItem); }
            set
            {
                var items = ((DataGrid)grid).SelectedItems;
                if (value && !items.Contains(DataItem))
                {
                    items.Add(DataItem);
                }
                else if (!value)
                {
                    items.Remove(DataItem);
                }
            }
        }
    }

    public class Cell
    {
        internal Cell(DataRecord record, DataGridColumn column)
        {
            Record = record;
            Column = column;
        }

        public DataRecord Record { get; }

        internal DataGridColumn Column { get; }

        public object Value
        {
            get { return Infragistics.Controls.Grids.DataValue.Get(Record.DataItem, new Field(Column).Name); }
        }
    }

    /// <summary>The row element that shows a record.</summary>
    public class DataRecordPresenter : DataGridRow
    {
        public DataRecord Record
        {
            get { return (ItemsControl.ItemsControlFromItemContainer(this) as XamDataGrid)?.GetRecord(Item); }
        }
    }
}
