// Stand-in for the SourceCodeEditor control (com.bodurov.WpfControls): a text box for source code
// in a fixed-width font that keeps tabs and line breaks and scrolls both ways.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace com.bodurov.WpfControls
{
    public class SourceCodeEditor : TextBox
    {
        public SourceCodeEditor()
        {
            FontFamily = new FontFamily("Consolas, Courier New");
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
    }
}
