/*
 * Shows a summary view of a SQL database and refreshes it on a timer. The constructor stores the
 * view model and starts a System.Threading.Timer that first fires after 1 second and then every 15
 * seconds. When the control is visible and not paused, each tick calls ReBindControls. It marshals
 * to the dispatcher to flag the server's databases as needing summary data and to redraw the
 * status text, then fetches service metadata when the app is connected. A DataContext change swaps
 * in the new view model. The grid's copy commands share the copy mode stored in App.GridCopyType.
 */
using Infragistics.Controls.Grids;
using quateRo.ViewModel.Sql;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace quateRo.View.Sql    {
    public partial class SqlDbSummary : priteZaUserControl
    {
        /// <summary>
        /// Its callback runs on a thread-pool thread, not the UI thread.
        /// </summary>
        private Timer _stateTimer;
        /// <summary>
        /// Set to false in the constructor; while it is true, timer ticks skip the refresh.
        /// </summary>
        private bool _updatePaused;
        /// <summary>
        /// Created on the first filter click and reused after that.
        /// </summary>
        DbFilter DbFilterWindow;
        /// <summary>
        /// Makes LoadUi run its body at most once.
        /// </summary>
        private bool _persistedLayoutLoaded;
        private SqlDbSummaryVM _vm;

        public SqlDbSummary(SqlDbSummaryVM vm)
        {

            DataContext = vm;
			// _vm is set here so that timer ticks have a view model without waiting for a
			// DataContextChanged event.
			_vm = vm;
			InitializeComponent();

            _updatePaused = false;
            TimerCallback timerDelegate = new TimerCallback(ProcessTimerEvent);
            ClsTime tskTime = new ClsTime();
            // With a due time of 1000 ms and a period of 15000 ms, ticks come at about 1 s, 16 s,
            // 31 s and so on.
            _stateTimer = new Timer(timerDelegate, tskTime, 1000, 15000);
        }

        public void UnbindControls()
        {
        }

        private async void ProcessTimerEvent(object obj)
        {
     
            // The current pool thread is lowered to background, below-normal priority before the
            // refresh.
            Thread.CurrentThread.IsBackground = true;
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            if (IsVisible && _updatePaused == false )
            {
               await ReBindControls();
            }
        }

        private class ClsTime
        {
            public string GetTimeString()
            {
                // Keeps the text after the first space of the current date-time string, so the
                // result depends on the culture's format.
                string datestring = DateTime.Now.ToString();
                int timestart = datestring.IndexOf(" ");
                string timestring = datestring.Substring(timestart + 1);
                return timestring;
            }
        }

        public void SetServerDbsToRequireSummaryData()
        {
            if (_vm != null)
            {
                // The cast throws InvalidCastException if SqlServerVM is not a SqlServerVMDt.
                SqlServerVMDt parent = (SqlServerVMDt)_vm.SqlServerVM;
                parent.ServerModel.SetChildDbsRequireSummaryData();
            }

        }

        private async Task ReBindControls()
        {
            // The UI part is awaited first, so the status is redrawn before the service metadata
            // call starts.
            await Dispatcher.InvokeAsync((() =>
            {
                if (DataContext != null)
                {
                    SetServerDbsToRequireSummaryData();
                    ShowStatus();
                }
            }));
            // Service metadata is fetched only while the app has a service connection.
            if (App.IsConnectedToPriteZaService && _vm != null)
            {
                await _vm.GetServiceDbMetaData();
            }
        }

        private void FilterButton_OnClick(object sender, RoutedEventArgs e)
        {
            
            App.AddFeatureUse("DatabaseFilters");

            if (_vm != null)
            {
                if (DbFilterWindow == null)
                {
                    DbFilterWindow = new DbFilter();
                }
                // Reloaded on every click so the window reflects the current view model.
                DbFilterWindow.LoadData(_vm);
                DbFilterWindow.Visibility = Visibility.Visible;

            }

        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {

            
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {

            
            if (_vm != null)
            {
                SqlServerVMDt parent = (SqlServerVMDt)_vm.SqlServerVM;
                // Selecting the parent server node is the whole effect of clicking the name.
                parent.IsSelected = true;
            }
        }


        #region Grid Handlers

        private void DataGridDbSummary_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the left button switches the shared copy mode to selected cells; Select
            // All replaces it with the value that GridSelectAll returns.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;

        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {

            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // The export uses the base name "TransactionLog"; the Excel handler differs only by
            // the "xlsx" extension.
            UIHelper.CopyGridToCsvFile(sender, "TransactionLog", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "TransactionLog", "xlsx");
        }


        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        #endregion

        #region Handle POP
        public void LoadUi()
        {
            // Returns early when the layout is already loaded or when PersistGridUi is off.
            if (_persistedLayoutLoaded || !Properties.Settings.Default.PersistGridUi)
            {
                return;
            }

            _persistedLayoutLoaded = true;

           
        }

       

        internal void PersistUi()
        {
            // Saved under the key "summary-summary".
            App.SaveDataGridSettings(DataGridDbSummary, "summary-summary");
           

        }

        #endregion

        private void miniDBAUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void ContDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a SqlDbSummaryVM replaces _vm; any other new context leaves the current view
            // model in place.
            if (e.NewValue is SqlDbSummaryVM newContext)
            {
                if (newContext != null)
                {
                    _vm = newContext;
                    newContext.UpdateCollections();
                    ShowStatus();
                }
            }
        }

        /// <summary>
        /// The status bar tells whether the server answered its last sample, and how often it is sampled.
        /// </summary>
        void ShowStatus()
        {
            // Returns without touching the texts when there is no view model or server model.
            var server = _vm?.SqlServerVM?.ServerModel;
            if (server == null) return;
            // When not connected the text reads "Disconnected " followed by the server's last
            // connection error.
            ServerStatusText.Text = server.IsConnected ? "Connected" : "Disconnected " + server.SqlConnectionErrorMessage;
            // Shows the refresh interval in seconds.
            UpdatePeriodValue.Text = server.RefreshIntervalSecs.ToString();
        }
    }



   
}
