// Stand-in for Infragistics.Persistence.PersistenceManager (Infragistics): saves and restores the layout of a
// XamTileManager (the order of its tiles and which one is maximized) as XML.
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Infragistics.Controls.Layouts;

namespace Infragistics.Persistence
{
    public static class PersistenceManager
    {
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
    }
}
