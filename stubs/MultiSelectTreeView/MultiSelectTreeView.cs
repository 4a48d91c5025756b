// Stand-in for the MultiSelectTreeView library's tree: a tree in which several items can be
// selected at once. A click selects the clicked item alone, Ctrl+click adds or removes it.
// SelectedItems holds the data items in the order they were selected; items selected by setting
// IsSelected (or a binding to it) join the selection without clearing it.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace System.Windows.Controls
{
    public class MultiSelectTreeView : ItemsControl
    {
        public static readonly RoutedEvent SelectionChangedEvent = Selector.SelectionChangedEvent.AddOwner(typeof(MultiSelectTreeView));

        private static readonly ControlTemplate ScrollingTemplate = CreateTemplate();

        private readonly ObservableCollection<object> _selectedItems = new ObservableCollection<object>();
        private readonly List<MultiSelectTreeViewItem> _selectedContainers = new List<MultiSelectTreeViewItem>();

        public MultiSelectTreeView()
        {
            Template = ScrollingTemplate;
        }

        public event SelectionChangedEventHandler SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }

        public IList SelectedItems
        {
            get { return _selectedItems; }
        }

        private static ControlTemplate CreateTemplate()
        {
            var scroller = new FrameworkElementFactory(typeof(ScrollViewer));
            scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroller.SetValue(PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            scroller.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.AppendChild(scroller);

            return new ControlTemplate(typeof(MultiSelectTreeView)) { VisualTree = border };
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MultiSelectTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MultiSelectTreeViewItem;
        }

        internal void SelectFromClick(MultiSelectTreeViewItem item)
        {
            // In this stub, only Ctrl is checked, so Shift+click acts as a plain click that
            // selects the clicked item alone. The MultiSelectTreeView library uses Shift+click to
            // select a range of items.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                item.IsSelected = !item.IsSelected;
                return;
            }
            foreach (var other in _selectedContainers.ToArray())
            {
                if (other != item)
                {
                    other.IsSelected = false;
                }
            }
            item.IsSelected = true;
        }

        internal void OnItemSelectionChanged(MultiSelectTreeViewItem item, bool isSelected)
        {
            object dataItem = item.DataItem;
            if (isSelected)
            {
                if (_selectedContainers.Contains(item))
                {
                    return;
                }
                _selectedContainers.Add(item);
                _selectedItems.Add(dataItem);
                RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, new object[0], new[] { dataItem }));
            }
            else if (_selectedContainers.Remove(item))
            {
                _selectedItems.Remove(dataItem);
                RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, new[] { dataItem }, new object[0]));
            }
        }

        /// <summary>
        /// A container that leaves the tree (its node was removed or collapsed away) leaves the
        /// selection too.
        /// </summary>
        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);
            Forget((MultiSelectTreeViewItem)element);
        }

        internal void Forget(MultiSelectTreeViewItem item)
        {
            if (_selectedContainers.Remove(item))
            {
                _selectedItems.Remove(item.DataItem);
                RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, new[] { item.DataItem }, new object[0]));
            }
        }
    }
}
