using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace quateRo.View.Sql
{
    public partial class IndexTreeDetails : UserControl
    {
        private BackgroundWorker _bw;

        /// <summary>
        /// Creates the background worker and attaches its work and completion handlers; nothing in
        /// this class starts it.
        /// </summary>
        public IndexTreeDetails()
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

        /// <summary>
        /// The grid mouse handlers and menu click handlers below are connected from the XAML. They
        /// must keep these names and signatures for that wiring to compile.
        /// </summary>
        private void dataGridIndexDetails_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void dataGridIndexDetails_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void PendingDefrag_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
        }
    }
}
