// Stand-in for the XAML namespace mapping of the Infragistics layouts assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Controls.Layouts")]
