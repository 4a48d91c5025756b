// Stand-in for the Infragistics namespaces that the program imports but takes no type from: one internal
// type each, so that their using lines resolve.

namespace Infragistics.Behaviors
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Calculations.Engine
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Collections
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Controls.Primitives
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Controls.Text
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.DataPresenter
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Controls
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.DataPresenter.ExcelExporter
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.DockManager
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Editors
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Editors.Events
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Helpers
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Menus
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Reporting
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Reports
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Selection
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Themes
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Windows.Tiles
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Infragistics.Controls.Charts.Primitives
{
    internal static class ChartPrimitivesNamespaceAnchor
    {
    }
}
