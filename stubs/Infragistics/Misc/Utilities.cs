// Stand-in for Infragistics.Windows.Utilities (Infragistics WPF): visual tree search helpers.
using System;
using System.Windows;
using System.Windows.Media;

namespace Infragistics.Windows
{
    public static class Utilities
    {
        /// <summary>
        /// Walks up from the element (itself included) to the first ancestor of the given type,
        /// or of a type derived from it when allowSubclass is true.
        /// </summary>
        public static DependencyObject GetAncestorFromType(DependencyObject descendant, Type type, bool allowSubclass)
        {
            var current = descendant;
            while (current != null)
            {
                if (IsMatch(current, type, allowSubclass))
                {
                    return current;
                }
                current = GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Searches the visual tree below the element, breadth first, for the first element of
        /// the given type (or derived from it when allowSubclass is true).
        /// </summary>
        public static DependencyObject GetDescendantFromType(DependencyObject ancestor, Type type, bool allowSubclass)
        {
            if (ancestor == null)
            {
                return null;
            }
            var queue = new System.Collections.Generic.Queue<DependencyObject>();
            queue.Enqueue(ancestor);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!(current is Visual) && !(current is System.Windows.Media.Media3D.Visual3D))
                {
                    continue;
                }
                int count = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    if (IsMatch(child, type, allowSubclass))
                    {
                        return child;
                    }
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        private static bool IsMatch(DependencyObject element, Type type, bool allowSubclass)
        {
            var elementType = element.GetType();
            return elementType == type || (allowSubclass && type.IsAssignableFrom(elementType));
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                var parent = VisualTreeHelper.GetParent(element);
                if (parent != null)
                {
                    return parent;
                }
            }
            if (element is FrameworkContentElement fce)
            {
                return fce.Parent;
            }
            return LogicalTreeHelper.GetParent(element);
        }
    }
}
