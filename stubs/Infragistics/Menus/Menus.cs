// Stand-in for Infragistics.Controls.Menus (Infragistics XamMenu): XamContextMenu, XamMenuItem,
// XamMenuSeparator, ContextMenuService/ContextMenuManager and the menu event args, on the WPF menu classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Infragistics.Controls.Menus
{
    public class XamContextMenu : ContextMenu
    {
        public XamContextMenu()
        {
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnItemClick));
        }

        /// <summary>Raised as the menu opens, with the elements under the mouse on the target.</summary>
        public event EventHandler<OpeningEventArgs> Opening;

        public event EventHandler<ItemClickedEventArgs> ItemClicked;

        /// <summary>The element that the menu was opened on.</summary>
        public UIElement PlacementTargetResolved
        {
            get { return PlacementTarget; }
        }

        /// <summary>
        /// Opening is raised here, from OnOpened, after the menu has already opened, so a handler
        /// cannot keep it from showing. The library's XamContextMenu raises Opening before the menu
        /// opens.
        /// </summary>
        protected override void OnOpened(RoutedEventArgs e)
        {
            Opening?.Invoke(this, new OpeningEventArgs(ElementsUnderMouse()));
            base.OnOpened(e);
        }

        private List<DependencyObject> ElementsUnderMouse()
        {
            var elements = new List<DependencyObject>();
            var target = PlacementTarget;
            if (target == null)
            {
                return elements;
            }
            var hit = VisualTreeHelper.HitTest(target, Mouse.GetPosition(target));
            DependencyObject current = hit?.VisualHit;
            while (current != null)
            {
                elements.Add(current);
                if (current == target)
                {
                    break;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return elements;
        }

        /// <summary>
        /// ItemClickedEventArgs is empty in this stub, so handlers cannot learn which item was
        /// clicked. In the library, these args give the clicked menu item.
        /// </summary>
        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            ItemClicked?.Invoke(this, new ItemClickedEventArgs());
        }
    }

    public class XamMenuItem : MenuItem
    {
        public new event EventHandler Click;

        protected override void OnClick()
        {
            base.OnClick();
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class XamMenuSeparator : Separator
    {
    }

    public class OpeningEventArgs : EventArgs
    {
        private readonly IList<DependencyObject> clickedElements;

        internal OpeningEventArgs(IList<DependencyObject> clickedElements)
        {
            this.clickedElements = clickedElements;
        }

        /// <summary>The elements of type T under the mouse, innermost first.</summary>
        public IEnumerable<T> GetClickedElements<T>()
        {
            return clickedElements.OfType<T>();
        }
    }

    public class ItemClickedEventArgs : EventArgs
    {
    }

    /// <summary>Gives an element the context menu of a ContextMenuManager.</summary>
    public static class ContextMenuService
    {
        public static readonly DependencyProperty ManagerProperty = DependencyProperty.RegisterAttached(
            "Manager", typeof(ContextMenuManager), typeof(ContextMenuService), new PropertyMetadata(null, OnManagerChanged));

        public static ContextMenuManager GetManager(DependencyObject element)
        {
            return (ContextMenuManager)element.GetValue(ManagerProperty);
        }

        public static void SetManager(DependencyObject element, ContextMenuManager value)
        {
            element.SetValue(ManagerProperty, value);
        }

        private static void OnManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ContextMenuManager oldManager)
            {
                oldManager.Target = null;
            }
            if (e.NewValue is ContextMenuManager newManager)
            {
                newManager.Target = d as FrameworkElement;
            }
        }
    }

    public class ContextMenuManager : DependencyObject
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.Register(
            nameof(ContextMenu), typeof(XamContextMenu), typeof(ContextMenuManager),
            new PropertyMetadata(null, (d, e) => ((ContextMenuManager)d).Apply()));

        private FrameworkElement target;

        public XamContextMenu ContextMenu
        {
            get { return (XamContextMenu)GetValue(ContextMenuProperty); }
            set { SetValue(ContextMenuProperty, value); }
        }

        internal FrameworkElement Target
        {
            get { return target; }
            set
            {
                if (target != null && target.ContextMenu == ContextMenu)
                {
                    target.ClearValue(FrameworkElement.ContextMenuProperty);
                }
                target = value;
                Apply();
            }
        }

        private void Apply()
        {
            if (target != null && ContextMenu != null)
            {
                target.ContextMenu = ContextMenu;
            }
        }
    }
}
