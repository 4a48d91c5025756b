using Infragistics.Controls.Grids;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using quateRo.Properties;
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for ErrorLog.xaml
    /// </summary>
    public partial class ErrorLog : UserControl, IExcelExportable
    {
        #region Private class
        /// <summary>
        /// Private class for error parameters
        /// </summary>
        private class ErrorParams
        {
            /// <summary>
            /// Values are copied here on the UI thread, so the worker never reads controls.
            /// </summary>
            public string SearchText;            
            public ErrorLogVM Vm;
            public int ArchiveNumber;
        }
        #endregion

        #region Properties
        protected static Logger _logger = LogManager.GetCurrentClassLogger();
        private BackgroundWorker _bw;
        private BackgroundWorker _bwLogs;
        #endregion

        #region Constructor
        public ErrorLog()
        {
            _bw = new BackgroundWorker();
            _bwLogs = new BackgroundWorker();
            InitializeComponent();

            _bwLogs.DoWork += new DoWorkEventHandler(_bwLogs_DoWork);
            _bwLogs.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bwLogs_RunWorkerCompleted);
            _bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            _bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
        }
        #endregion

        #region backgroundworker event handlers
        /// <summary>
        /// Fill the Error Log selection combo with rows from a background worker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _bwLogs_DoWork(object sender, DoWorkEventArgs e)
        {
            // it's important not to touch the UI in here, since as the background thread works, we maintain the UI
            try
            {
                // Errors are only logged here. The completed handler still runs and binds whatever
                // ErrorLogs holds.
                ErrorLogVM vm = (ErrorLogVM)e.Argument;
                vm.RefreshLogList();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// The Background error log list query was completed
        /// Fill the selection combo and select the current log
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _bwLogs_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ErrorLogVM vm = (ErrorLogVM)DataContext;
            ErrorLogsListBox.ItemsSource = vm.ErrorLogs;
            // Index 0 picks the first log in the list. RefreshData sends SelectedIndex as the
            // archive number, so ErrorLogs must be ordered by archive number.
            ErrorLogsListBox.SelectedIndex = 0;
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Setup UI bits.  Stops error log collection when the service
        /// security settings do not allow heavy client queries
        /// </summary>
        public void SetUi()
        {
            ErrorLogVM vm = (ErrorLogVM)DataContext;
          
            // Clears the previous archive list before the permission check, so a blocked
            // connection shows an empty combo.
            ErrorLogsListBox.ItemsSource = null;

            // Service security checks    
            if (App.ServiceRoleIsReader && App.IsConnectedToPriteZaService && !vm.SqlServerVm.AllowClientHeavyServiceQueries)
            {
                // Reader-role service connections that disallow heavy client queries get no
                // archive list and no search.
                SearchButton.IsEnabled = false;
                LongRunningQueriesLabel.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            SearchButton.IsEnabled = true;
            LongRunningQueriesLabel.Visibility = System.Windows.Visibility.Collapsed;
            // The wait cursor is reset in _bwLogs_RunWorkerCompleted.
            this.Cursor = Cursors.Wait;
            _bwLogs.RunWorkerAsync(vm);
        }

        private bool _persistedLayoutLoaded;

        public void LoadUi()
        {
            if (_persistedLayoutLoaded || !quateRo.Properties.Settings.Default.PersistGridUi) return;
            _persistedLayoutLoaded = true;
            App.LoadDataGridSettings(dataGridErrorLog, "errorlog-errorlog");
            // Set after loading the saved layout, so the filter menu is on whatever the saved
            // settings contain.
            dataGridErrorLog.FilteringSettings.AllowFiltering = Infragistics.Controls.Grids.FilterUIType.FilterMenu;
        }

        /// <summary>
        /// Stub required on all controls for client exporting
        /// </summary>
        public void ExportExcel()
        {
            ErrorLogVM vm = (ErrorLogVM)DataContext;
        }

        /// <summary>
        /// Get detailed error information from the Errorlog using a BackgroundWorker 
        /// in the current application context
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                ErrorParams errorParms = e.Argument as ErrorParams;
                ErrorLogVM vm = errorParms.Vm;

                // Errors are logged and swallowed, so the completed handler still runs and binds
                // whatever ErrorLogData holds.
                vm.RefreshData(errorParms.SearchText, errorParms.ArchiveNumber);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Background error log query completed.  
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine("error bg completed");
            try
            {
                // Exceptions here, such as a missing ErrorLogData, go to App.EnqueueException
                // instead of being thrown on the UI thread.
                ErrorLogVM vm = (ErrorLogVM)DataContext;
                // The detail box is reset because the entry it showed may not be in the new rows.
                ErrorText.Text = "Click row above for full log entry description";
                dataGridErrorLog.ItemsSource = vm.ErrorLogData.Errors;
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "Read error log row");
            }            
        }

        /// <summary>
        /// Call the datagrid refresh routine
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The old rows are cleared and unbound before the new query, and GC.Collect is forced
            // so the previous result set can be released.
            ErrorLogVM vm = (ErrorLogVM)DataContext;
            if(vm != null)
                vm.ErrorLogData?.Errors?.Clear();
            dataGridErrorLog.ItemsSource = null;
            GC.Collect();
            priteZaCommon.Model.Sql.SqlServer currentSqlServer = vm.SqlServer;
            // Without the XP_READERRORLOG permission no query starts. The message box shows the
            // GRANT statement for the current login instead.
            if (currentSqlServer.HasReadErrorLog) // check permission
                RefreshData();
            else
            {
                MessageBoxResult Result = System.Windows.MessageBox.Show("Current logon lacks permission 'XP_READERRORLOG'\r\n\r\n" +
                    "Use this T-SQL to grant the permission:\r\n\r\nGRANT EXEC ON XP_READERRORLOG TO [" + 
                    currentSqlServer.UserName + "]",
                    "Permission Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Call the datagrid refresh routine
        /// </summary>
        public void RefreshData()
        {
            // Ignored while a query is still running.
            if (!_bw.IsBusy)
            {
                ErrorParams errorParms = new ErrorParams();
                errorParms.SearchText = SearchText.Text;
                errorParms.Vm = (ErrorLogVM)DataContext;
                // With nothing selected this is -1.
                errorParms.ArchiveNumber = ErrorLogsListBox.SelectedIndex;
                _bw.RunWorkerAsync(errorParms);
            }
        }

        #region Grid event handlers
        /// <summary>
        /// No longer in the control, reset the cursor to Arrow
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Show the hand cursor when moving over the grid rows
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
        }
                
        /// <summary>
        /// Listen for layout changes on the grid.
        /// Used to get mouse back from the wait cursor.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridErrorLog_LayoutUpdated(object sender, EventArgs e)
        {
            Mouse.OverrideCursor = null;
        }
                
        /// <summary>
        /// Listen for layout changes on myparent usercontrol
        /// Used to get mouse back from the wait cursor.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires after every layout pass, so any OverrideCursor set while this
            // view is loaded is cleared on the next pass.
            Mouse.OverrideCursor = null;
        }

        private void SearchText_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            SearchButton.Focus();
            // Enter runs the same handler as the Search button, including the permission check.
            SearchButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, SearchButton));
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ErrorLogVM vm = (ErrorLogVM)DataContext;
            if (vm != null)
            {
                SqlServerVMDt server = vm.SqlServerVm;
                server.IsSelected = true;
            }

        }

        private void UpdateErrorMessageTextBox()
        {
            // ActiveItem is null when no row is active, and the detail box then keeps its current
            // text.
            ErrorLogEntry row = (ErrorLogEntry)dataGridErrorLog.ActiveItem;
            if (row != null)
            {
                this.ErrorText.Text = row.Text;
            }
        }
        #endregion

        #region Copy to clipboard and export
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

        /// <summary>
        /// Code to implement "Select All" on grid view.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }
        
        private void dataGridErrorLog_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = Infragistics.Controls.Grids.GridClipboardCopyType.SelectedCells;
            // Both mouse and keyboard navigation update the detail box and switch copying to the
            // selected cells.
            UpdateErrorMessageTextBox();
        }

        private void dataGridErrorLog_KeyUp_1(object sender, KeyEventArgs e)
        {
            App.GridCopyType = Infragistics.Controls.Grids.GridClipboardCopyType.SelectedCells;
            UpdateErrorMessageTextBox();
        }

        /// <summary>
        /// Export to CSV
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "ErrorLog", "csv");
        }

        /// <summary>
        /// Export to Excel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "ErrorLog", "xlsx");
        }

        /// <summary>
        /// Show exports folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }
        #endregion

        internal void PersistUi()
        {
            // The key must match the one LoadUi reads.
            App.SaveDataGridSettings(dataGridErrorLog, "errorlog-errorlog");
        }
        #endregion
    }
}
