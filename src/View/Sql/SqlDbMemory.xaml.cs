using quateRo.ViewModel.Sql;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for SqlDbMemory.xaml
    /// </summary>
    public partial class SqlDbMemory : UserControl, IExcelExportable
    {
        public SqlDbMemoryVM viewModel;
        private BackgroundWorker _bw_buffers;
        #region Constructor
        public SqlDbMemory()
        {
            _bw_buffers = new BackgroundWorker();
            InitializeComponent();

            // Start in grid view to match the Grid radio button, which is checked by default in
            // the XAML.
            dataGridDbMemBuffers.Visibility = Visibility.Visible;
            DbMemBuffersTreemap.Visibility = Visibility.Collapsed;

            _bw_buffers.DoWork += new DoWorkEventHandler(bw_Buffers_DoWork);
            _bw_buffers.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_Buffers_RunWorkerCompleted);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Unbounds item sources on all controls to try and aid garbage collection
        /// </summary>
        public void UnbindControls()
        {
            DbMemBuffersTreemap.ItemsSource = null;
            dataGridDbMemBuffers.ItemsSource = null;
            DataContext = null;
        }

        /// <summary>
        /// Stub
        /// </summary>
        public void ExportExcel()
        {
            SqlDbMemoryVM vm = (SqlDbMemoryVM)DataContext;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Refresh the Memory buffers in the background
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bw_Buffers_DoWork(object sender, DoWorkEventArgs e)
        {
            // The view model comes in as the worker argument, captured on the UI thread, because
            // DataContext must not be read from this worker thread.
            SqlDbMemoryVM memVm = e.Argument as SqlDbMemoryVM;

            memVm.RefreshData();
        }

        /// <summary>
        /// The Background buffer query was completed
        /// Set the control to the last refreshed memory cache values
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bw_Buffers_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread. Returns early when UnbindControls has cleared DataContext
            // while the query was running.
            SqlDbMemoryVM vm = (SqlDbMemoryVM)DataContext;
            if (vm == null)
                return;
            if (e.Error != null)
            {
                BusyIndicatorBuffers.IsBusy = false;
                this.Cursor = Cursors.Arrow;
                MessageBox.Show(e.Error.Message);
                return;
            }

            // Clearing ItemsSource first makes both controls re-read BuffersList even when the
            // view model returns the same list instance.
            DbMemBuffersTreemap.ItemsSource = null;
            dataGridDbMemBuffers.ItemsSource = null;
            dataGridDbMemBuffers.ItemsSource = vm.BuffersList;
            DbMemBuffersTreemap.ItemsSource = vm.BuffersList;

            BusyIndicatorBuffers.IsBusy = false;
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Refresh data
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshData();
        }

        /// <summary>
        /// Refresh data
        /// </summary>
        public void RefreshData()
        {
            // The view model is read here on the UI thread and handed to the worker.
            viewModel = (SqlDbMemoryVM)DataContext;

            // Clicks while a refresh is still running are ignored, because the worker cannot be
            // started twice.
            if (!_bw_buffers.IsBusy)
            {
                BusyIndicatorBuffers.IsBusy = true;
                this.Cursor = Cursors.Wait;
                _bw_buffers.RunWorkerAsync(viewModel);
            }
        }

        /// <summary>
        /// Layout changes on the buffers grid
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridBuffers_LayoutUpdated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Change to wait cursor when the grid is sorted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridBuffers_Sorting(object sender, DataGridSortingEventArgs e)
        {
            mouseWait();
        }

        /// <summary>
        /// Mousewait
        /// </summary>
        private void mouseWait()
        {
            // Dispatcher.Invoke runs the change on this control's UI thread, and runs it
            // synchronously when already on that thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }));
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Mouse.OverrideCursor = null;
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Layout changes on the parent usercontrol
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Grid clicked, show grid
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RadioButtonDbMemGrid_Checked(object sender, RoutedEventArgs e)
        {
            // Checked fires during InitializeComponent because IsChecked is set in XAML before the
            // grid is created, so the grid field can still be null here.
            if (dataGridDbMemBuffers != null)
            {
                dataGridDbMemBuffers.Visibility = Visibility.Visible;
                DbMemBuffersTreemap.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Chart clicked, show chart
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RadioButtonDbMemGrid_Unchecked(object sender, RoutedEventArgs e)
        {
            // Fires when the Chart button in the same group is checked.
            dataGridDbMemBuffers.Visibility = Visibility.Collapsed;
            DbMemBuffersTreemap.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copy grid to clipboard
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, Infragistics.Controls.Grids.GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, Infragistics.Controls.Grids.GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }
        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Select all returns the copy type that later Copy clicks use.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        /// <summary>
        /// Export to CSV
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "DBMemory", "csv");
        }

        /// <summary>
        /// Export to Excel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "DBMemory", "xlsx");
        }

        /// <summary>
        /// Update copy type
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridDbMemBuffers_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // After a click selection, later copies use the selected cells instead of the
            // select-all mode.
            App.GridCopyType = Infragistics.Controls.Grids.GridClipboardCopyType.SelectedCells;
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
           Helper.ViewExportFileFolder();
        }

        public void LoadUi()
        {
            // The saved layout is applied once per instance and only when the PersistGridUi
            // setting is on.
            if (_persistedLayoutLoaded || !quateRo.Properties.Settings.Default.PersistGridUi) return;
            _persistedLayoutLoaded = true;
            App.LoadDataGridSettings(dataGridDbMemBuffers, "dbmemory-buffers");
        }

        internal void PersistUi()
        {
            // Saves whatever the setting says. The key must match the one LoadUi reads.
            App.SaveDataGridSettings(dataGridDbMemBuffers, "dbmemory-buffers");
        }

        private bool _persistedLayoutLoaded;

        #endregion

    }
}
