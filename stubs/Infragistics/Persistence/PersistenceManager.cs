// Stand-in for Infragistics.Persistence.PersistenceManager (Infragistics): saves and restores the layout of a
// XamTileManager (the order of its tiles and which one is maximized), or of a grid (its columns' order,
// widths and visibility), as XML.
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Infragistics.Controls.Layouts;

namespace Infragistics.Persistence
{
    public static class PersistenceManager
    {
        /// <summary>
        /// Only the tiles' order and their maximized state are written, keyed by each tile's Name,
        /// unlike the library's PersistenceManager, which saves an element's properties in general.
        /// </summary>
        public static MemoryStream Save(XamTileManager manager)
        {
            var layout = new XElement("Tiles",
                manager.Items.OfType<XamTile>().Select(t => new XElement("Tile",
                    new XAttribute("Name", t.Name ?? string.Empty),
                    new XAttribute("IsMaximized", t.IsMaximized))));
            var stream = new MemoryStream();
            layout.Save(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>Restores a saved layout; tiles that the layout does not name keep their place.</summary>
        public static void Load(XamTileManager manager, Stream stream)
        {
            var layout = XElement.Load(stream);
            int position = 0;
            XamTile maximized = null;
            foreach (var saved in layout.Elements("Tile"))
            {
                var name = (string)saved.Attribute("Name");
                var tile = manager.Items.OfType<XamTile>().FirstOrDefault(t => !string.IsNullOrEmpty(name) && t.Name == name);
                if (tile == null)
                {
                    continue;
                }
                manager.Items.Remove(tile);
                manager.Items.Insert(position++, tile);
                if ((bool?)saved.Attribute("IsMaximized") == true)
                {
                    maximized = tile;
                }
            }
            foreach (var tile in manager.Items.OfType<XamTile>())
            {
                tile.IsMaximized = tile == maximized;
            }
        }
    
        public static MemoryStream Save(DataGrid grid)
        {
            var layout = new XElement("Columns",
                grid.Columns.Select((c, i) => new XElement("Column",
                    new XAttribute("Name", ColumnName(c, i)),
                    new XAttribute("DisplayIndex", c.DisplayIndex),
                    new XAttribute("Width", c.ActualWidth),
                    new XAttribute("Visible", c.Visibility == Visibility.Visible))));
            var stream = new MemoryStream();
            layout.Save(stream);
            stream.Position = 0;
            return stream;
        }

        /// <summary>Restores a saved grid layout; columns that the layout does not name keep theirs.</summary>
        public static void Load(DataGrid grid, Stream stream)
        {
            var saved = XElement.Load(stream).Elements("Column").ToDictionary(c => (string)c.Attribute("Name"));
            for (var i = 0; i < grid.Columns.Count; i++)
            {
                var column = grid.Columns[i];
                if (!saved.TryGetValue(ColumnName(column, i), out var s)) continue;
                column.Width = new DataGridLength((double)s.Attribute("Width"));
                column.Visibility = (bool)s.Attribute("Visible") ? Visibility.Visible : Visibility.Collapsed;
                var displayIndex = (int)s.Attribute("DisplayIndex");
                if (displayIndex < grid.Columns.Count) column.DisplayIndex = displayIndex;
            }
        }

        private static string ColumnName(DataGridColumn column, int index)
        {
            return column.Header?.ToString() ?? index.ToString();
        }
    }
}
