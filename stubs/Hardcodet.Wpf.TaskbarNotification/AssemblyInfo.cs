// Stand-in for Hardcodet.Wpf.TaskbarNotification: maps the library's XAML namespace to TaskbarIcon.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]
[assembly: XmlnsPrefix("http://www.hardcodet.net/taskbar", "tb")]
