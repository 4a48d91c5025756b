// Stand-in for the MultiSelectTreeView library's tree item: a TreeViewItem whose selection is kept
// by the MultiSelectTreeView that holds it, so that several items can be selected together.
using System.Windows.Input;

namespace System.Windows.Controls
{
    public class MultiSelectTreeViewItem : TreeViewItem
    {
        internal object DataItem
        {
            get
            {
                ItemsControl parent = ItemsControlFromItemContainer(this);
                object item = parent?.ItemContainerGenerator.ItemFromContainer(this);
                return item == null || item == DependencyProperty.UnsetValue ? DataContext : item;
            }
        }

        internal MultiSelectTreeView ParentMultiSelectTreeView
        {
            get
            {
                ItemsControl parent = ItemsControlFromItemContainer(this);
                while (parent != null && !(parent is MultiSelectTreeView))
                {
                    parent = ItemsControlFromItemContainer(parent);
                }
                return (MultiSelectTreeView)parent;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MultiSelectTreeViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is MultiSelectTreeViewItem;
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);
            ParentMultiSelectTreeView?.Forget((MultiSelectTreeViewItem)element);
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            ParentMultiSelectTreeView?.OnItemSelectionChanged(this, true);
            base.OnSelected(e);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            ParentMultiSelectTreeView?.OnItemSelectionChanged(this, false);
            base.OnUnselected(e);
        }

        /// <summary>
        /// The innermost item under the pointer takes the click; the base marks it handled so the
        /// items around it don't.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!e.Handled)
            {
                ParentMultiSelectTreeView?.SelectFromClick(this);
            }
            base.OnMouseLeftButtonDown(e);
        }
    }
}
