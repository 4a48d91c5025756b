// Stand-in for the MultiSelectTreeView library: its controls sit in System.Windows.Controls, so
// XAML reaches them through the WPF presentation namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows.Controls")]
