// Stands in for Infragistics.Controls.Charts.XamTreemap with NodeBinder and TreemapNode: one
// node per data item (text and child items taken through the NodeBinder whose TargetTypeName
// matches the item's type), laid out as nested tiles, with node click and mouse-move events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Infragistics.Controls.Charts
{
    public class TreemapNodeClickEventArgs : EventArgs
    {
        internal TreemapNodeClickEventArgs(TreemapNode node)
        {
            Node = node;
        }

        public TreemapNode Node { get; }
    }

    public class TreemapNodeMouseEventArgs : EventArgs
    {
        internal TreemapNodeMouseEventArgs(TreemapNode node)
        {
            Node = node;
        }

        public TreemapNode Node { get; }
    }

    /// <summary>
    /// Says how items of one type become nodes: TextPath gives the node text, ItemsSourcePath
    /// the child items.
    /// </summary>
    public class NodeBinder : DependencyObject
    {
        /// <summary>
        /// This stub's NodeBinder has no ValuePath, unlike the library's, which reads a size value
        /// from each item to weigh its tile.
        /// </summary>
        public static readonly DependencyProperty TargetTypeNameProperty = DependencyProperty.Register("TargetTypeName", typeof(string), typeof(NodeBinder));

        public static readonly DependencyProperty TextPathProperty = DependencyProperty.Register("TextPath", typeof(string), typeof(NodeBinder));

        public static readonly DependencyProperty ItemsSourcePathProperty = DependencyProperty.Register("ItemsSourcePath", typeof(string), typeof(NodeBinder));

        /// <summary>
        /// Raised when the tooltip of a node made by this binder opens.
        /// </summary>
        public event ToolTipEventHandler ToolTipOpening;

        public string TargetTypeName
        {
            get => (string)GetValue(TargetTypeNameProperty);
            set => SetValue(TargetTypeNameProperty, value);
        }

        public string TextPath
        {
            get => (string)GetValue(TextPathProperty);
            set => SetValue(TextPathProperty, value);
        }

        public string ItemsSourcePath
        {
            get => (string)GetValue(ItemsSourcePathProperty);
            set => SetValue(ItemsSourcePathProperty, value);
        }

        internal void RaiseToolTipOpening(TreemapNode node, ToolTipEventArgs e)
        {
            ToolTipOpening?.Invoke(node, e);
        }
    }

    /// <summary>
    /// A tile for one data item (its DataContext), holding the tiles of its child items.
    /// </summary>
    public class TreemapNode : ContentControl
    {
        /// <summary>
        /// Child tiles go into a UniformGrid, so every sibling gets an equal cell in this stub. The
        /// library's XamTreemap instead sizes each tile by its value.
        /// </summary>
        private readonly UniformGrid _childPanel = new UniformGrid();

        internal TreemapNode(string text)
        {
            Children = new Collection<TreemapNode>();
            var title = new TextBlock { Text = text, Margin = new Thickness(2), TextTrimming = TextTrimming.CharacterEllipsis };
            DockPanel.SetDock(title, Dock.Top);
            var panel = new DockPanel();
            panel.Children.Add(title);
            panel.Children.Add(_childPanel);
            Content = new Border { BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Child = panel };
        }

        public Collection<TreemapNode> Children { get; }

        internal void AddChild(TreemapNode child)
        {
            Children.Add(child);
            _childPanel.Children.Add(child);
        }

        internal Border Tile => (Border)Content;
    }

    public class XamTreemap : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(XamTreemap),
            new PropertyMetadata(null, (o, e) => ((XamTreemap)o).BuildNodes()));

        private readonly Border _host = new Border();
        private readonly BrushCollection _brushes = BrushCollection.CreateDefault();

        public XamTreemap()
        {
            NodeBinders = new ObservableCollection<NodeBinder>();
            NodeBinders.CollectionChanged += (s, e) => BuildNodes();
            AddVisualChild(_host);
        }

        public event EventHandler<TreemapNodeClickEventArgs> NodeMouseLeftButtonUp;

        public event EventHandler<TreemapNodeMouseEventArgs> NodeMouseMove;

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public ObservableCollection<NodeBinder> NodeBinders { get; }

        /// <summary>
        /// The node whose children are the ItemsSource's items; null while there is no data.
        /// </summary>
        public TreemapNode RootNode { get; private set; }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _host;

        protected override Size MeasureOverride(Size constraint)
        {
            _host.Measure(constraint);
            return _host.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _host.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private void BuildNodes()
        {
            _host.Child = null;
            RootNode = null;
            if (ItemsSource == null) return;
            RootNode = new TreemapNode(null);
            AddNodes(RootNode, ItemsSource, 0);
            _host.Child = RootNode;
        }

        private void AddNodes(TreemapNode parent, IEnumerable items, int depth)
        {
            int index = 0;
            foreach (var item in items)
            {
                var binder = NodeBinders.FirstOrDefault(b => b.TargetTypeName == item?.GetType().Name);
                var text = Convert.ToString(binder == null ? item : MemberPath.GetValue(item, binder.TextPath), CultureInfo.CurrentCulture);
                var node = new TreemapNode(text) { DataContext = item, ToolTip = text };
                node.Tile.Background = _brushes[(index + depth) % _brushes.Count];
                node.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    NodeMouseLeftButtonUp?.Invoke(this, new TreemapNodeClickEventArgs(node));
                };
                node.MouseMove += (s, e) =>
                {
                    e.Handled = true;
                    NodeMouseMove?.Invoke(this, new TreemapNodeMouseEventArgs(node));
                };
                if (binder != null)
                {
                    node.ToolTipOpening += (s, e) => binder.RaiseToolTipOpening(node, e);
                    if (!string.IsNullOrEmpty(binder.ItemsSourcePath) && MemberPath.GetValue(item, binder.ItemsSourcePath) is IEnumerable children)
                    {
                        AddNodes(node, children, depth + 1);
                    }
                }
                parent.AddChild(node);
                index++;
            }
        }
    }
}
