// Stand-in for Infragistics.Controls.Layouts.XamTileManager and XamTile (Infragistics): tiles laid out in a
// grid; maximizing one gives it the main area and shrinks the others into a side strip.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Infragistics.Controls.Layouts
{
    public enum TileState
    {
        Normal,
        Maximized,
        Minimized
    }

    public class TileStateChangingEventArgs : EventArgs
    {
        internal TileStateChangingEventArgs(XamTile tile, TileState newState)
        {
            Tile = tile;
            NewState = newState;
        }

        public XamTile Tile { get; }

        public TileState NewState { get; }
    }

    public class XamTileManager : ItemsControl
    {
        public XamTileManager()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(TilePanel)));
        }

        public event EventHandler<TileStateChangingEventArgs> TileStateChanging;

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is XamTile;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new XamTile();
        }

        /// <summary>Gives every tile the state that follows from maximizing (or restoring) one tile.</summary>
        internal void UpdateStates(XamTile changed)
        {
            var tiles = Items.OfType<XamTile>().ToList();
            var maximized = changed.IsMaximized ? changed : tiles.FirstOrDefault(t => t != changed && t.IsMaximized);
            foreach (var tile in tiles)
            {
                if (maximized != null && tile != maximized && tile.IsMaximized)
                {
                    tile.IsMaximized = false;
                }
                var state = maximized == null ? TileState.Normal : tile == maximized ? TileState.Maximized : TileState.Minimized;
                if (tile.State != state)
                {
                    TileStateChanging?.Invoke(this, new TileStateChangingEventArgs(tile, state));
                    tile.State = state;
                }
            }
            var panel = Windows.Utilities.GetDescendantFromType(this, typeof(TilePanel), false) as TilePanel;
            panel?.InvalidateMeasure();
        }

        /// <summary>Uniform grid of tiles, or the maximized tile beside a column of the others.</summary>
        private sealed class TilePanel : Panel
        {
            private const double MinimizedWidth = 220;

            protected override Size MeasureOverride(Size availableSize)
            {
                foreach (var rect in Layout(availableSize))
                {
                    rect.Item1.Measure(rect.Item2.Size);
                }
                return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                    double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                foreach (var rect in Layout(finalSize))
                {
                    rect.Item1.Arrange(rect.Item2);
                }
                return finalSize;
            }

            private System.Collections.Generic.List<Tuple<UIElement, Rect>> Layout(Size size)
            {
                double width = double.IsInfinity(size.Width) ? 800 : size.Width;
                double height = double.IsInfinity(size.Height) ? 600 : size.Height;
                var children = InternalChildren.Cast<UIElement>().ToList();
                var result = new System.Collections.Generic.List<Tuple<UIElement, Rect>>();
                if (children.Count == 0)
                {
                    return result;
                }
                var maximized = children.OfType<XamTile>().FirstOrDefault(t => t.State == TileState.Maximized);
                if (maximized != null)
                {
                    var others = children.Where(c => c != maximized).ToList();
                    double sideWidth = others.Count == 0 ? 0 : Math.Min(MinimizedWidth, width / 3);
                    result.Add(Tuple.Create((UIElement)maximized, new Rect(0, 0, width - sideWidth, height)));
                    double each = others.Count == 0 ? 0 : height / others.Count;
                    for (int i = 0; i < others.Count; i++)
                    {
                        result.Add(Tuple.Create(others[i], new Rect(width - sideWidth, i * each, sideWidth, each)));
                    }
                    return result;
                }
                int columns = (int)Math.Ceiling(Math.Sqrt(children.Count));
                int rows = (int)Math.Ceiling(children.Count / (double)columns);
                double cellWidth = width / columns;
                double cellHeight = height / rows;
                for (int i = 0; i < children.Count; i++)
                {
                    result.Add(Tuple.Create(children[i], new Rect((i % columns) * cellWidth, (i / columns) * cellHeight, cellWidth, cellHeight)));
                }
                return result;
            }
        }
    }

    public class XamTile : HeaderedContentControl
    {
        public static readonly DependencyProperty IsMaximizedProperty = DependencyProperty.Register(
            nameof(IsMaximized), typeof(bool), typeof(XamTile), new PropertyMetadata(false, OnIsMaximizedChanged));

        public static readonly DependencyProperty ContentTemplateMaximizedProperty = DependencyProperty.Register(
            nameof(ContentTemplateMaximized), typeof(DataTemplate), typeof(XamTile), new PropertyMetadata(null, OnPresentationChanged));

        public static readonly DependencyProperty ContentTemplateMinimizedProperty = DependencyProperty.Register(
            nameof(ContentTemplateMinimized), typeof(DataTemplate), typeof(XamTile), new PropertyMetadata(null, OnPresentationChanged));

        private TileState state;
        private ContentPresenter presenter;

        static XamTile()
        {
            TemplateProperty.OverrideMetadata(typeof(XamTile), new FrameworkPropertyMetadata(CreateTemplate()));
        }

        public bool IsMaximized
        {
            get { return (bool)GetValue(IsMaximizedProperty); }
            set { SetValue(IsMaximizedProperty, value); }
        }

        /// <summary>What the tile shows while maximized (its Content when null).</summary>
        public DataTemplate ContentTemplateMaximized
        {
            get { return (DataTemplate)GetValue(ContentTemplateMaximizedProperty); }
            set { SetValue(ContentTemplateMaximizedProperty, value); }
        }

        /// <summary>What the tile shows while another tile is maximized (its Content when null).</summary>
        public DataTemplate ContentTemplateMinimized
        {
            get { return (DataTemplate)GetValue(ContentTemplateMinimizedProperty); }
            set { SetValue(ContentTemplateMinimizedProperty, value); }
        }

        internal TileState State
        {
            get { return state; }
            set
            {
                state = value;
                UpdatePresenter();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            presenter = GetTemplateChild("PART_Content") as ContentPresenter;
            if (GetTemplateChild("PART_Maximize") is ButtonBase button)
            {
                button.Click += (s, e) => IsMaximized = !IsMaximized;
            }
            UpdatePresenter();
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            UpdatePresenter();
        }

        private static void OnIsMaximizedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tile = (XamTile)d;
            if (ItemsControl.ItemsControlFromItemContainer(tile) is XamTileManager manager)
            {
                manager.UpdateStates(tile);
            }
            else
            {
                tile.State = tile.IsMaximized ? TileState.Maximized : TileState.Normal;
            }
        }

        private static void OnPresentationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((XamTile)d).UpdatePresenter();
        }

        private void UpdatePresenter()
        {
            if (presenter == null)
            {
                return;
            }
            var template = state == TileState.Maximized ? ContentTemplateMaximized
                : state == TileState.Minimized ? ContentTemplateMinimized
                : null;
            if (template != null)
            {
                // A state template stands in for the content; its data is the tile's DataContext.
                presenter.Content = DataContext;
                presenter.ContentTemplate = template;
            }
            else
            {
                presenter.ContentTemplate = ContentTemplate;
                presenter.Content = Content;
            }
        }

        private static ControlTemplate CreateTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, Brushes.LightGray);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(MarginProperty, new Thickness(2));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));

            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var header = new FrameworkElementFactory(typeof(DockPanel));
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            header.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)));

            var maximize = new FrameworkElementFactory(typeof(Button));
            maximize.Name = "PART_Maximize";
            maximize.SetValue(DockPanel.DockProperty, Dock.Right);
            maximize.SetValue(ContentControl.ContentProperty, "\u25A1");
            maximize.SetValue(WidthProperty, 20.0);
            header.AppendChild(maximize);

            var headerText = new FrameworkElementFactory(typeof(ContentPresenter));
            headerText.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(HeaderProperty));
            headerText.SetValue(MarginProperty, new Thickness(4, 2, 4, 2));
            header.AppendChild(headerText);
            dock.AppendChild(header);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.Name = "PART_Content";
            dock.AppendChild(content);

            border.AppendChild(dock);
            return new ControlTemplate(typeof(XamTile)) { VisualTree = border };
        }
    }
}
