/*
 * Shows the database's files either in a grid or in a treemap, and loads them off the UI thread.
 * Refresh takes the FilesVM from DataContext into _vm and starts a BackgroundWorker whose DoWork
 * calls RefreshData. The completion handler then rebinds both views to FileList, shows or hides
 * the view-definition warning, and clears the busy cursor and indicator. On error it shows the
 * message and keeps the old data. The grid radio button switches which view is visible.
 */
using Infragistics.Controls.Grids;
using Infragistics.Controls.Text;
using quateRo.ViewModel.Sql;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for Files.xaml
    /// </summary>
    public partial class Files : UserControl, IExcelExportable
    {
        private FilesVM _vm;
        /// <summary>
        /// Only one refresh can run at a time; Refresh checks IsBusy before starting it.
        /// </summary>
        private System.ComponentModel.BackgroundWorker _bgw;

        System.Windows.Visibility IExcelExportable.Visibility
        
        { 
            get => this.Visibility;
            set => this.Visibility = value; 
        }

        public Files()
        {
            _bgw = new System.ComponentModel.BackgroundWorker();
            
            InitializeComponent();
            // Runs on a pool thread and reads _vm, so Refresh must set _vm before RunWorkerAsync.
            _bgw.DoWork += new System.ComponentModel.DoWorkEventHandler((a, b) =>
            {
                _vm.RefreshData();
            });

            _bgw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler((a, b) =>
            {
                // The busy state is cleared here too, because the return skips the reset at the
                // end of the handler.
                if (b.Error != null)
                {
                    BusyIndicator1.IsBusy = false;
                    this.Cursor = Cursors.Arrow;
                    MessageBox.Show(b.Error.Message, "Files", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Clearing ItemsSource first makes both controls reload their items even when
                // FileList is the same collection instance as before.
                FilesTreemap.ItemsSource = null;
                dataGridFiles.ItemsSource = null;
                FilesTreemap.ItemsSource = _vm.FilesModel.FileList;
                dataGridFiles.ItemsSource = _vm.FilesModel.FileList;
                
                // The warning is shown only when the parent server lacks HasViewAnyDefinition.
                if (_vm.SqlDb.ParentSqlServer.HasViewAnyDefinition)
                {
                    ViewAnyDefinitionWarningText.Visibility = Visibility.Hidden;
                }
                else
                {
                    ViewAnyDefinitionWarningText.Visibility = Visibility.Visible;
                }
                BusyIndicator1.IsBusy = false;
                this.Cursor = Cursors.Arrow;
            });

            // This follows InitializeComponent because the columns come from the XAML.
            dataGridFiles.Columns[0].SortDirection = System.ComponentModel.ListSortDirection.Descending;
        }


        #region Excel Export

        public void ExportExcel()
        {
            // Reads DataContext rather than _vm, so export works even before the first Refresh; a
            // Name of "Sales" gives "Sales_Files".
            FilesVM vm = (FilesVM)DataContext;

            UIHelper.ExportCsv(dataGridFiles, vm.Name + "_Files");
        }

        #endregion

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }


        public void Refresh()
        {


            _vm = (FilesVM)DataContext;


            // A request made while a load is running is dropped, not queued.
            if (!_bgw.IsBusy)
            {
                this.Cursor = Cursors.Wait;
                BusyIndicator1.IsBusy = true;
                _vm = (FilesVM)DataContext;
                _bgw.RunWorkerAsync();
            }
        }

        private void RadioButtonGrid_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire inside InitializeComponent before dataGridFiles is assigned, hence
            // the null check.
            if (dataGridFiles != null)
            {
                dataGridFiles.Visibility = Visibility.Visible;
                FilesTreemap.Visibility = Visibility.Hidden;
                TreeLabel.Visibility = Visibility.Hidden;
            }
        }

        private void RadioButtonGrid_Unchecked(object sender, RoutedEventArgs e)
        {
            if (dataGridFiles != null)
            {
                dataGridFiles.Visibility = Visibility.Hidden;
                FilesTreemap.Visibility = Visibility.Visible;
                TreeLabel.Visibility = Visibility.Visible;
            }
        }

        private void Files_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only writes a trace line.
            Debug.WriteLine("Files_DataContextChanged");
        }
    }
}
