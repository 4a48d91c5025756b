// Stand-in for the XAML namespace mapping of the Infragistics menu assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Controls.Menus")]
