// Stand-in for MahApps.Metro's MetroWindow: the program's windows derive from it and use only what
// a WPF Window already has.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
