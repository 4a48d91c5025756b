// Stand-in for Infragistics.Windows.OutlookBar.XamOutlookBar and OutlookBarGroup (Infragistics): groups
// whose headers are stacked as buttons, the selected group's content shown above them.
using System;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.OutlookBar.Events;

namespace Infragistics.Windows.OutlookBar
{
    public class XamOutlookBar : TabControl
    {
        public static readonly RoutedEvent SelectedGroupChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedGroupChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(XamOutlookBar));

        public XamOutlookBar()
        {
            TabStripPlacement = Dock.Bottom;
        }

        /// <summary>Raised when another group is about to become the selected one.</summary>
        public event EventHandler<SelectedGroupChangingEventArgs> SelectedGroupChanging;

        public event RoutedEventHandler SelectedGroupChanged
        {
            add { AddHandler(SelectedGroupChangedEvent, value); }
            remove { RemoveHandler(SelectedGroupChangedEvent, value); }
        }

        public OutlookBarGroup SelectedGroup
        {
            get { return SelectedItem as OutlookBarGroup; }
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is OutlookBarGroup;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new OutlookBarGroup();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // Selection changes of controls inside a group bubble up here too.
            if (e.OriginalSource != this)
            {
                base.OnSelectionChanged(e);
                return;
            }
            var current = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as OutlookBarGroup : null;
            var next = e.AddedItems.Count > 0 ? e.AddedItems[0] as OutlookBarGroup : null;
            SelectedGroupChanging?.Invoke(this, new SelectedGroupChangingEventArgs(current, next));
            base.OnSelectionChanged(e);
            RaiseEvent(new RoutedEventArgs(SelectedGroupChangedEvent, this));
        }
    }

    /// <summary>A group of the outlook bar: its Header is the button, its Content shows while selected.</summary>
    public class OutlookBarGroup : TabItem
    {
        public OutlookBarGroup()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }
    }
}
