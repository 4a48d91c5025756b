// Stand-in for the XAML namespace mapping of the Infragistics editors assemblies.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Controls.Editors")]
