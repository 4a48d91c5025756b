using System.Windows.Controls;

namespace quateRo.View.MySql
{
    /// <summary>
    /// A MySQL or MariaDB server's sessions (active, blocked, blocking, sleeping); the DataContext
    /// is the server's MySqlServerActivityVmDt, which keeps the lists current.
    /// </summary>
    public partial class MySqlActivity : UserControl
    {
        public MySqlActivity()
        {
            InitializeComponent();
        }
    }
}
