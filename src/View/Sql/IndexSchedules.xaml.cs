using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View.Sql
{
    public partial class IndexSchedules : UserControl
    {
        private BackgroundWorker _bw;

        /// <summary>
        /// Creates the background worker and attaches its work and completion handlers; nothing in
        /// this class starts it.
        /// </summary>
        public IndexSchedules()
        {
            _bw = new BackgroundWorker();
            InitializeComponent();
            _bw.DoWork += bw_DoWork;
            _bw.RunWorkerCompleted += bw_RunWorkerCompleted;
        }

        public void SetUi()
        {
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
