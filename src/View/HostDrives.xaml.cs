using System.Windows.Controls;

namespace quateRo.View
{
    /// <summary>
    /// The disks of a MySQL or PostgreSQL server's host; the DataContext is the server's drives
    /// view model (DrivesVmDtBase), which keeps the list current.
    /// </summary>
    public partial class HostDrives : UserControl
    {
        public HostDrives()
        {
            InitializeComponent();
        }
    }
}
