// Stand-in for the XAML namespace mapping of the Infragistics outlook bar assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://infragistics.com/OutlookBar", "Infragistics.Windows.OutlookBar")]
