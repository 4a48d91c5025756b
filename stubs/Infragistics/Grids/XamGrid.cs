// Stand-in for Infragistics.Controls.Grids.XamGrid (Infragistics XamGrid), built on the WPF DataGrid: keyed
// columns, rows over ItemsSource, an active cell, selection, sorting, filtering, group-by, child bands shown
// inside their parent row, and copying to the clipboard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Controls.Grids.Primitives;

namespace Infragistics.Controls.Grids
{
    public class XamGrid : DataGrid
    {
        public static readonly DependencyProperty HeaderStyleProperty = DependencyProperty.Register(
            nameof(HeaderStyle), typeof(Style), typeof(XamGrid),
            new PropertyMetadata(null, (d, e) => ((XamGrid)d).ColumnHeaderStyle = (Style)e.NewValue));

        public static readonly DependencyProperty IsAlternateRowsEnabledProperty = DependencyProperty.Register(
            nameof(IsAlternateRowsEnabled), typeof(bool), typeof(XamGrid),
            new PropertyMetadata(false, OnIsAlternateRowsEnabledChanged));

        private readonly Dictionary<object, Row> rowsByItem = new Dictionary<object, Row>();
        private readonly Dictionary<object, bool> collapsedGroups = new Dictionary<object, bool>();
        private SelectionSettings selectionSettings;
        private SortingSettings sortingSettings;
        private RowSelectorSettings rowSelectorSettings;
        private ClipboardSettings clipboardSettings;
        private FilteringSettings filteringSettings;
        private GroupBySettings groupBySettings;
        private bool hasChildBands;
        private bool syncingColumns;

        public XamGrid()
        {
            IsReadOnly = true;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
            RowDetailsTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(ContentControl)) };
            Columns = new ColumnBaseCollection();
            Columns.CollectionChanged += OnColumnsChanged;
            Rows = new RowCollection(this);
            SelectionSettings = new SelectionSettings();
            SortingSettings = new SortingSettings();
            RowSelectorSettings = new RowSelectorSettings();
            ClipboardSettings = new ClipboardSettings();
            FilteringSettings = new FilteringSettings();
            GroupBySettings = new GroupBySettings();
            AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnCellMouseUp), true);
            AddHandler(MouseDoubleClickEvent, new MouseButtonEventHandler(OnCellDoubleClick), true);
        }

        public event EventHandler<EventArgs> ActiveCellChanged;

        public event EventHandler<CellClickedEventArgs> CellClicked;

        public event EventHandler<CellClickedEventArgs> CellDoubleClicked;

        public event EventHandler<RowExpansionChangedEventArgs> RowExpansionChanged;

        /// <summary>The grid's columns: data columns and child band layouts.</summary>
        public new ColumnBaseCollection Columns { get; }

        /// <summary>The rows over the items (or, when grouped, one row per group).</summary>
        public RowCollection Rows { get; }

        public Style HeaderStyle
        {
            get { return (Style)GetValue(HeaderStyleProperty); }
            set { SetValue(HeaderStyleProperty, value); }
        }

        public bool IsAlternateRowsEnabled
        {
            get { return (bool)GetValue(IsAlternateRowsEnabledProperty); }
            set { SetValue(IsAlternateRowsEnabledProperty, value); }
        }

        public SelectionSettings SelectionSettings
        {
            get { return selectionSettings; }
            set { selectionSettings = value; value.Attach(this); }
        }

        public SortingSettings SortingSettings
        {
            get { return sortingSettings; }
            set { sortingSettings = value; value.Attach(this); }
        }

        public RowSelectorSettings RowSelectorSettings
        {
            get { return rowSelectorSettings; }
            set { rowSelectorSettings = value; value.Attach(this); }
        }

        public ClipboardSettings ClipboardSettings
        {
            get { return clipboardSettings; }
            set { clipboardSettings = value; value.Attach(this); }
        }

        public FilteringSettings FilteringSettings
        {
            get { return filteringSettings; }
            set { filteringSettings = value; value.Attach(this); }
        }

        public GroupBySettings GroupBySettings
        {
            get { return groupBySettings; }
            set { groupBySettings = value; value.Attach(this); }
        }

        /// <summary>The cell that has the focus cell marker, or null.</summary>
        public Cell ActiveCell
        {
            get
            {
                var info = CurrentCell;
                if (!info.IsValid || !(info.Column is ColumnBase column))
                {
                    return null;
                }
                return GetRow(info.Item)?.Cells[column];
            }
            set
            {
                if (value == null)
                {
                    CurrentCell = new DataGridCellInfo();
                    return;
                }
                CurrentCell = new DataGridCellInfo(value.Row.Data, value.Column);
                ScrollCellIntoView(value);
            }
        }

        /// <summary>The data item of the active row; setting it makes that row active.</summary>
        public object ActiveItem
        {
            get
            {
                var info = CurrentCell;
                return info.IsValid ? info.Item : CurrentItem;
            }
            set
            {
                if (value == null)
                {
                    CurrentCell = new DataGridCellInfo();
                    return;
                }
                var column = VisibleDataColumns.FirstOrDefault() ?? (DataGridColumn)base.Columns.FirstOrDefault();
                if (column != null)
                {
                    CurrentCell = new DataGridCellInfo(value, column);
                }
                CurrentItem = value;
                ScrollIntoView(value);
            }
        }

        internal IEnumerable<ColumnBase> VisibleDataColumns
        {
            get
            {
                return Columns.DataColumns
                    .Where(c => c.Visibility == Visibility.Visible && base.Columns.Contains(c))
                    .OrderBy(c => c.DisplayIndex);
            }
        }

        public void ScrollCellIntoView(Cell cell)
        {
            if (cell != null)
            {
                ScrollIntoView(cell.Row.Data, cell.Column);
            }
        }

        /// <summary>
        /// Puts the selected rows or cells (as ClipboardSettings.CopyType says) on the clipboard as
        /// tab-separated lines, with a header line when CopyOptions asks for it.
        /// </summary>
        public void CopyToClipboard()
        {
            var text = new StringBuilder();
            bool headers = ClipboardSettings.CopyOptions == GridClipboardCopyOptions.IncludeHeaders;
            if (ClipboardSettings.CopyType == GridClipboardCopyType.SelectedRows)
            {
                var columns = VisibleDataColumns.ToList();
                if (headers)
                {
                    text.AppendLine(string.Join("\t", columns.Select(c => c.HeaderText)));
                }
                foreach (var row in SelectionSettings.SelectedRows)
                {
                    text.AppendLine(string.Join("\t", columns.Select(c => Format(c.ValueOf(row.Data)))));
                }
            }
            else
            {
                var cells = SelectionSettings.SelectedCells;
                if (headers && cells.Count > 0)
                {
                    var columns = cells.Select(c => c.Column).Distinct().OrderBy(c => c.DisplayIndex);
                    text.AppendLine(string.Join("\t", columns.Select(c => c.HeaderText)));
                }
                foreach (var line in cells.GroupBy(c => c.Row.Index).OrderBy(g => g.Key))
                {
                    text.AppendLine(string.Join("\t", line.Select(c => Format(c.Value))));
                }
            }
            if (text.Length > 0)
            {
                Clipboard.SetText(text.ToString());
            }
        }

        private static string Format(object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        internal Row GetRow(object item)
        {
            if (item == null || item == CollectionView.NewItemPlaceholder || item is CollectionViewGroup)
            {
                return null;
            }
            if (!rowsByItem.TryGetValue(item, out var row))
            {
                row = new Row(this, item);
                rowsByItem[item] = row;
            }
            return row;
        }

        internal IList<RowBase> CurrentRows()
        {
            if (Items.Groups != null && Items.Groups.Count > 0)
            {
                return Items.Groups.OfType<CollectionViewGroup>().Select(g => (RowBase)new GroupByRow(this, g)).ToList();
            }
            return Items.Cast<object>().Select(GetRow).Where(r => r != null).Cast<RowBase>().ToList();
        }

        internal void RaiseRowExpansionChanged(RowBase row)
        {
            RowExpansionChanged?.Invoke(this, new RowExpansionChangedEventArgs(row));
        }

        #region Columns

        private void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var column in Columns)
            {
                column.Grid = this;
            }
            rowsByItem.Clear();
            if (syncingColumns)
            {
                return;
            }
            // The DataGrid shows the data columns; child band layouts are shown inside rows.
            var shown = Columns.DataColumns.Cast<DataGridColumn>().ToList();
            foreach (var column in base.Columns.ToList())
            {
                if (!shown.Contains(column))
                {
                    base.Columns.Remove(column);
                }
            }
            foreach (var column in shown)
            {
                if (!base.Columns.Contains(column))
                {
                    base.Columns.Add(column);
                }
            }
            hasChildBands = Columns.ColumnLayouts.Any();
            UpdateHeadersVisibility();
        }

        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            var type = e.PropertyType;
            // Collections become child bands, and a column given in markup is not generated twice.
            if ((type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type)) || Columns[e.PropertyName] != null)
            {
                e.Cancel = true;
                return;
            }
            var column = new TextColumn { Key = e.PropertyName, IsGenerated = true };
            e.Column = column;
            syncingColumns = true;
            Columns.Add(column);
            syncingColumns = false;
            base.OnAutoGeneratingColumn(e);
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            syncingColumns = true;
            foreach (var column in Columns.Where(c => c.IsGenerated).ToList())
            {
                Columns.Remove(column);
            }
            syncingColumns = false;
            rowsByItem.Clear();
            base.OnItemsSourceChanged(oldValue, newValue);
            ApplySorting();
            ApplyGrouping();
            ApplyFilters();
        }

        #endregion

        #region Child bands

        internal List<ChildBand> CreateChildBands(Row row)
        {
            var bands = new List<ChildBand>();
            if (Columns.ColumnLayouts.Any())
            {
                foreach (var layout in Columns.ColumnLayouts)
                {
                    if (DataValue.Get(row.Data, layout.Key) is IEnumerable items)
                    {
                        bands.Add(new ChildBand(row, layout.Key, items, layout));
                    }
                }
            }
            else if (AutoGenerateColumns)
            {
                foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(row.Data))
                {
                    if (property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType)
                        && property.GetValue(row.Data) is IEnumerable items)
                    {
                        bands.Add(new ChildBand(row, property.Name, items, null));
                    }
                }
            }
            if (bands.Count > 0 && !hasChildBands)
            {
                hasChildBands = true;
                UpdateHeadersVisibility();
            }
            return bands;
        }

        internal void UpdateHeadersVisibility()
        {
            bool rowHeaders = hasChildBands || (RowSelectorSettings != null && RowSelectorSettings.Visibility == Visibility.Visible);
            HeadersVisibility = rowHeaders ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column;
        }

        internal void ShowRowDetails(Row row)
        {
            if (ItemContainerGenerator.ContainerFromItem(row.Data) is DataGridRow container)
            {
                container.DetailsVisibility = row.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
                if (container.Header is ToggleButton toggle)
                {
                    toggle.IsChecked = row.IsExpanded;
                }
            }
        }

        protected override void OnLoadingRow(DataGridRowEventArgs e)
        {
            base.OnLoadingRow(e);
            var row = GetRow(e.Row.Item);
            if (row == null)
            {
                return;
            }
            e.Row.DetailsVisibility = row.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
            if (row.HasChildren)
            {
                var toggle = new ToggleButton { Content = "+", Width = 16, Height = 16, Padding = new Thickness(0), IsChecked = row.IsExpanded };
                toggle.Click += (s, a) => row.IsExpanded = toggle.IsChecked == true;
                e.Row.Header = toggle;
            }
            else
            {
                e.Row.Header = null;
            }
        }

        protected override void OnLoadingRowDetails(DataGridRowDetailsEventArgs e)
        {
            base.OnLoadingRowDetails(e);
            var row = GetRow(e.Row.Item);
            if (row == null || !(e.DetailsElement is ContentControl host))
            {
                return;
            }
            var panel = new StackPanel { Margin = new Thickness(16, 2, 2, 2) };
            foreach (var band in row.ChildBands)
            {
                if (band.ChildGrid.Parent is Panel oldPanel)
                {
                    oldPanel.Children.Remove(band.ChildGrid);
                }
                panel.Children.Add(band.ChildGrid);
            }
            host.Content = panel;
        }

        protected override void OnUnloadingRowDetails(DataGridRowDetailsEventArgs e)
        {
            if (e.DetailsElement is ContentControl host && host.Content is Panel panel)
            {
                panel.Children.Clear();
                host.Content = null;
            }
            base.OnUnloadingRowDetails(e);
        }

        #endregion

        #region Sorting, grouping, filtering

        internal void ApplySorting()
        {
            if (SortingSettings == null || SortingSettings.SortedColumns.Count == 0 && !Items.SortDescriptions.Any())
            {
                return;
            }
            Items.SortDescriptions.Clear();
            foreach (var column in base.Columns)
            {
                column.SortDirection = null;
            }
            var direction = SortingSettings.FirstSortDirection == SortDirection.Descending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            foreach (var column in SortingSettings.SortedColumns.Where(c => !string.IsNullOrEmpty(c.Key)))
            {
                Items.SortDescriptions.Add(new SortDescription(column.Key, direction));
                column.SortDirection = direction;
            }
        }

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            var column = eventArgs.Column;
            if (SortingSettings.AllowMultipleColumnSorting || string.IsNullOrEmpty(column.SortMemberPath))
            {
                base.OnSorting(eventArgs);
                return;
            }
            // One sorted column at a time, even with Shift held.
            eventArgs.Handled = true;
            var direction = column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            foreach (var other in base.Columns)
            {
                other.SortDirection = null;
            }
            Items.SortDescriptions.Clear();
            Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, direction));
            column.SortDirection = direction;
        }

        internal void ApplyGrouping()
        {
            if (GroupBySettings == null)
            {
                return;
            }
            Items.GroupDescriptions.Clear();
            GroupStyle.Clear();
            if (GroupBySettings.GroupByColumns.Count == 0)
            {
                return;
            }
            GroupStyle.Add(CreateGroupStyle());
            foreach (var column in GroupBySettings.GroupByColumns)
            {
                Items.GroupDescriptions.Add(new PropertyGroupDescription(column.Key));
            }
        }

        private static GroupStyle CreateGroupStyle()
        {
            var expander = new FrameworkElementFactory(typeof(Expander));
            expander.SetValue(Expander.IsExpandedProperty, true);
            expander.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("Name"));
            expander.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var containerStyle = new Style(typeof(GroupItem));
            containerStyle.Setters.Add(new Setter(Control.TemplateProperty,
                new ControlTemplate(typeof(GroupItem)) { VisualTree = expander }));
            return new GroupStyle { ContainerStyle = containerStyle };
        }

        internal bool IsGroupExpanded(CollectionViewGroup group)
        {
            var expander = FindGroupExpander(group);
            if (expander != null)
            {
                return expander.IsExpanded;
            }
            return !collapsedGroups.ContainsKey(group.Name ?? string.Empty);
        }

        internal void SetGroupExpanded(CollectionViewGroup group, bool expanded)
        {
            var key = group.Name ?? string.Empty;
            if (expanded)
            {
                collapsedGroups.Remove(key);
            }
            else
            {
                collapsedGroups[key] = true;
            }
            var expander = FindGroupExpander(group);
            if (expander != null)
            {
                expander.IsExpanded = expanded;
            }
        }

        private Expander FindGroupExpander(CollectionViewGroup group)
        {
            var container = ItemContainerGenerator.ContainerFromItem(group) as GroupItem;
            return container == null ? null : Windows.Utilities.GetDescendantFromType(container, typeof(Expander), true) as Expander;
        }

        internal void ApplyFilters()
        {
            var filtered = Columns.DataColumns.Where(c => c.FilterColumnSettings.IsActive).ToList();
            if (ItemsSource == null)
            {
                return;
            }
            if (filtered.Count == 0)
            {
                Items.Filter = null;
            }
            else
            {
                Items.Filter = item => filtered.All(c => c.FilterColumnSettings.Accepts(item));
            }
        }

        #endregion

        #region Events

        protected override void OnCurrentCellChanged(EventArgs e)
        {
            base.OnCurrentCellChanged(e);
            ActiveCellChanged?.Invoke(this, EventArgs.Empty);
        }

        private Cell CellFromSource(object source)
        {
            var element = source as DependencyObject;
            var dataGridCell = Windows.Utilities.GetAncestorFromType(element, typeof(DataGridCell), true) as DataGridCell;
            // A click inside a child band's grid belongs to that grid.
            if (dataGridCell == null || Windows.Utilities.GetAncestorFromType(dataGridCell, typeof(DataGrid), true) != this)
            {
                return null;
            }
            return dataGridCell.Column is ColumnBase column ? GetRow(dataGridCell.DataContext)?.Cells[column] : null;
        }

        private void OnCellMouseUp(object sender, MouseButtonEventArgs e)
        {
            var cell = CellFromSource(e.OriginalSource);
            if (cell != null)
            {
                CellClicked?.Invoke(this, new CellClickedEventArgs(cell));
            }
        }

        private void OnCellDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var cell = CellFromSource(e.OriginalSource);
            if (cell != null)
            {
                CellDoubleClicked?.Invoke(this, new CellClickedEventArgs(cell));
            }
        }

        private static void OnIsAlternateRowsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (XamGrid)d;
            if ((bool)e.NewValue)
            {
                grid.AlternationCount = 2;
                if (grid.AlternatingRowBackground == null)
                {
                    grid.AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF5, 0xFA));
                }
            }
            else
            {
                grid.AlternationCount = 0;
            }
        }

        #endregion
    }

    public class CellClickedEventArgs : EventArgs
    {
        internal CellClickedEventArgs(Cell cell)
        {
            Cell = cell;
        }

        public Cell Cell { get; }
    }

    public class RowExpansionChangedEventArgs : EventArgs
    {
        internal RowExpansionChangedEventArgs(RowBase row)
        {
            Row = row;
        }

        public RowBase Row { get; }
    }
}
