// Stand-in for the settings objects of Infragistics.Controls.Grids.XamGrid (Infragistics XamGrid):
// selection, sorting, row selectors, clipboard, filtering and group-by, each applied to the grid.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Controls.Grids
{
    public abstract class GridSettingsBase : DependencyObject
    {
        internal XamGrid Grid { get; private set; }

        internal void Attach(XamGrid grid)
        {
            Grid = grid;
            Apply();
        }

        internal virtual void Apply()
        {
        }

        protected static void OnSettingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var settings = (GridSettingsBase)d;
            if (settings.Grid != null)
            {
                settings.Apply();
            }
        }
    }

    public class SelectionSettings : GridSettingsBase
    {
        public static readonly DependencyProperty CellClickActionProperty = DependencyProperty.Register(
            nameof(CellClickAction), typeof(CellSelectionAction), typeof(SelectionSettings),
            new PropertyMetadata(CellSelectionAction.SelectCell, OnSettingChanged));

        public static readonly DependencyProperty RowSelectionProperty = DependencyProperty.Register(
            nameof(RowSelection), typeof(SelectionType), typeof(SelectionSettings),
            new PropertyMetadata(SelectionType.Multiple, OnSettingChanged));

        public CellSelectionAction CellClickAction
        {
            get { return (CellSelectionAction)GetValue(CellClickActionProperty); }
            set { SetValue(CellClickActionProperty, value); }
        }

        public SelectionType RowSelection
        {
            get { return (SelectionType)GetValue(RowSelectionProperty); }
            set { SetValue(RowSelectionProperty, value); }
        }

        /// <summary>The selected rows, in row order.</summary>
        public IList<Row> SelectedRows
        {
            get
            {
                if (Grid == null)
                {
                    return new List<Row>();
                }
                return Grid.SelectedItems.Cast<object>()
                    .Select(item => Grid.GetRow(item))
                    .Where(r => r != null)
                    .OrderBy(r => r.Index)
                    .ToList();
            }
        }

        /// <summary>The selected cells, ordered by row and then by column position.</summary>
        public IList<Cell> SelectedCells
        {
            get
            {
                if (Grid == null)
                {
                    return new List<Cell>();
                }
                return Grid.SelectedCells
                    .Where(ci => ci.Column is ColumnBase && ci.Item != null)
                    .Select(ci => Grid.GetRow(ci.Item)?.Cells[(ColumnBase)ci.Column])
                    .Where(c => c != null)
                    .OrderBy(c => c.Row.Index)
                    .ThenBy(c => c.Column.DisplayIndex)
                    .ToList();
            }
        }

        internal override void Apply()
        {
            Grid.SelectionUnit = CellClickAction == CellSelectionAction.SelectRow
                ? DataGridSelectionUnit.FullRow
                : DataGridSelectionUnit.CellOrRowHeader;
            Grid.SelectionMode = RowSelection == SelectionType.Single
                ? DataGridSelectionMode.Single
                : DataGridSelectionMode.Extended;
        }
    }

    public class SortingSettings : GridSettingsBase
    {
        public static readonly DependencyProperty AllowSortingProperty = DependencyProperty.Register(
            nameof(AllowSorting), typeof(bool), typeof(SortingSettings), new PropertyMetadata(true, OnSettingChanged));

        public static readonly DependencyProperty AllowMultipleColumnSortingProperty = DependencyProperty.Register(
            nameof(AllowMultipleColumnSorting), typeof(bool), typeof(SortingSettings), new PropertyMetadata(true));

        public SortingSettings()
        {
            SortedColumns = new ObservableCollection<ColumnBase>();
            SortedColumns.CollectionChanged += (s, e) => Grid?.ApplySorting();
        }

        public bool AllowSorting
        {
            get { return (bool)GetValue(AllowSortingProperty); }
            set { SetValue(AllowSortingProperty, value); }
        }

        /// <summary>When false, a header click replaces the sort instead of adding a column to it.</summary>
        public bool AllowMultipleColumnSorting
        {
            get { return (bool)GetValue(AllowMultipleColumnSortingProperty); }
            set { SetValue(AllowMultipleColumnSortingProperty, value); }
        }

        /// <summary>Direction a column takes when it is first sorted.</summary>
        public SortDirection FirstSortDirection { get; set; } = SortDirection.Ascending;

        public ObservableCollection<ColumnBase> SortedColumns { get; }

        internal override void Apply()
        {
            Grid.CanUserSortColumns = AllowSorting;
        }
    }

    public class RowSelectorSettings : GridSettingsBase
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register(
            nameof(Visibility), typeof(Visibility), typeof(RowSelectorSettings),
            new PropertyMetadata(Visibility.Collapsed, OnSettingChanged));

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        internal override void Apply()
        {
            Grid.UpdateHeadersVisibility();
        }
    }

    public class ClipboardSettings : GridSettingsBase
    {
        public GridClipboardCopyOptions CopyOptions { get; set; } = GridClipboardCopyOptions.ExcludeHeaders;

        public GridClipboardCopyType CopyType { get; set; } = GridClipboardCopyType.SelectedCells;
    }

    public class FilteringSettings : GridSettingsBase
    {
        public FilterUIType AllowFiltering { get; set; } = FilterUIType.None;

        public FilteringScope FilteringScope { get; set; } = FilteringScope.ChildBand;
    }

    public class GroupBySettings : GridSettingsBase
    {
        public GroupBySettings()
        {
            GroupByColumns = new ObservableCollection<ColumnBase>();
            GroupByColumns.CollectionChanged += (s, e) => Grid?.ApplyGrouping();
        }

        public ObservableCollection<ColumnBase> GroupByColumns { get; }
    }
}
