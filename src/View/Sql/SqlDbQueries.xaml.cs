/*
 * A WPF user control that lists SQL queries in four tabbed grids (recent, slowest, top CPU and top
 * reads), filled from a view model in DataContext that implements IDbQueriesVM. Choosing a tab or
 * pressing refresh calls Refresh, which fetches only the selected tab's list, raises
 * QueryScanStarted and QueryScanComplete around the fetch, and then rebinds all four grids.
 * Clicking a grid row, or releasing a key in it, shows that row's query text and fetches its
 * execution plan by plan handle into the plan control. That plan text is kept for the external
 * launch. Grid layouts are loaded once and saved under fixed keys, and the copy and export menu
 * items hand off to UIHelper.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using Microsoft.Win32;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Vm;
using quateRo.ViewModel.Sql;
using LogManager = NLog.LogManager;

namespace quateRo.View.Sql
{
    public partial class SqlDbQueries : UserControl, IExcelExportable
    {
        readonly static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private class SqlQueriesRefreshArgs
        {
            public IDbQueriesVM Vm;
            public SqlQueriesRefreshType RefreshType;
        }

        public event EventHandler QueryScanStarted;
        public event EventHandler QueryScanComplete;
        /// <summary>
        /// Set by LoadUi so saved layouts are applied at most once per control instance, even if
        /// LoadUi is called each time the view is shown.
        /// </summary>
        private bool _persistedLayoutLoaded;
        private System.ComponentModel.BackgroundWorker BgWorkerCanceller;
        Visibility IExcelExportable.Visibility { get => Visibility; set => Visibility = value; }

        public SqlDbQueries()
        {
            BgWorkerCanceller = new System.ComponentModel.BackgroundWorker();
            sw = new Stopwatch();
            InitializeComponent();
            // Shows a prompt in the statement area until a row is chosen.
            Helper.ShowQueryText(StatementText, "Click above statement row", true);
        }

        SqlQueriesRefreshType RefreshType;
        /// <summary>
        /// Turns on the busy indicator and wait cursor. SetUiComplete undoes both, and Refresh
        /// calls it on every path through a valid view model, including when no fetch ran.
        /// </summary>
        private void SetUiBusy()
        {
                BusyIndicator1.IsBusy = true;
                Cursor = System.Windows.Input.Cursors.Wait;
        }

        /// <summary>
        /// Does nothing unless DataContext is an IDbQueriesVM. Only the selected tab is considered,
        /// and its fetch runs only if that tab's Has...Refreshed flag is false or forceRefresh is
        /// true. For example, returning to Slowest after it has loaded skips the fetch but still
        /// rebinds the grids below.
        /// </summary>
        public async System.Threading.Tasks.Task Refresh(bool forceRefresh)
        {
            if (DataContext != null)
            {
                if (DataContext is IDbQueriesVM)
                {
                    var vm = (IDbQueriesVM)DataContext;
                    try
                    {
                        if (TabRecent.IsSelected && (!vm.HasRecentRefreshed | forceRefresh))
                        {
                            QueryScanStarted?.Invoke(this, null);
                            SetUiBusy();
                            await vm.GetRecentQueries();
                        }
                        else if (TabSlowest.IsSelected && (!vm.HasSlowestRefreshed || forceRefresh))
                        {
                            QueryScanStarted?.Invoke(this, null);
                            SetUiBusy();
                            await vm.GetSlowQueries();
                        }
                        else if (TabExpensiveCpu.IsSelected && (!vm.HasExpensiveCpuRefreshed || forceRefresh))
                        {
                            QueryScanStarted?.Invoke(this, null);
                            SetUiBusy();
                            await vm.GetExpensiveCpu();
                        }
                        else if (TabExpensiveReads.IsSelected && (!vm.HasExpensiveReadsRefreshed || forceRefresh))
                        {
                            QueryScanStarted?.Invoke(this, null);
                            SetUiBusy();
                            await vm.GetExpensiveReads();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed fetch is logged, and the grids and busy indicator are still reset below.
                        _logger.Error(ex);
                    }
                    // Runs whether or not a branch fetched, so QueryScanComplete can be raised
                    // without a matching QueryScanStarted.
                    SetUiComplete();
                }
            }
        }
        /// <summary>
        /// Casts DataContext without checking it. Refresh only reaches this call after confirming
        /// the type.
        /// </summary>
        private void SetUiComplete()
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
            var vm = (IDbQueriesVM)DataContext;
            QueryScanComplete?.Invoke(this, null);
            DataContext = vm;
            // Setting each ItemsSource to null before reassigning makes the grid rebind even when
            // the view model hands back the same list instance, so refreshed rows appear.
            DataGridSlowest.ItemsSource = null;
            DataGridSlowest.ItemsSource = vm.ListSlowQueries;
            DataGridRecent.ItemsSource = null;
            DataGridRecent.ItemsSource = vm.ListRecentQueries;
            DataGridExpensiveCpu.ItemsSource = null;
            DataGridExpensiveCpu.ItemsSource = vm.ListCpuQueries;
            DataGridExpensiveReads.ItemsSource = null;
            DataGridExpensiveReads.ItemsSource = vm.ListReadsQueries;
            // Clears both the view model's busy flag and the indicator itself.
            vm.DisplayBusyIndicator = false;
            BusyIndicator1.IsBusy = false;
        }

        /// <summary>
        /// Plan handle of the most recently chosen row. ShowQueryDetails compares it again after
        /// awaiting the plan to detect a newer selection.
        /// </summary>
        string _planHandle;
        /// <summary>
        /// The plan text currently loaded, or empty when none is. It is also the text
        /// LaunchGraphicalInManagementStudio_Click hands on.
        /// </summary>
        string _currentPlanText = "";
        /// <summary>
        /// Clears the previous plan and statement first, so a null active item leaves both empty. A
        /// row with an empty plan handle shows its text and loads an empty plan. With a handle, the
        /// plan is fetched through the view model and then loaded into the plan control and any
        /// visible popout window. Exceptions in this part only go to debug output.
        /// </summary>
        private async System.Threading.Tasks.Task ShowQueryDetails(XamGrid dg)
        {
            _currentPlanText = "";
            EstPlanControl1.ClearPlan();

            Helper.ShowQueryText(StatementText, "", true);
            // ActiveItem is null until a row has been made active, and then nothing past the
            // clearing above runs.
            var item = (SqlQuery)dg.ActiveItem;
            if (item != null)
            {
                try
                {
                    Helper.ShowQueryText(StatementText, item.query_text, true);
                    _planHandle = item.plan_handle;
                    if (!String.IsNullOrEmpty(_planHandle))
                    {
                        var vm = (IDbQueriesVM)DataContext;
                        var plan = await vm.GetExePlan(_planHandle);
                        // A click on another row while this fetch ran has moved on, so this plan is not shown over it.
                        if (_planHandle != item.plan_handle) return;
                        _currentPlanText = plan;
                    }
                    EstPlanControl1.LoadPlan(_currentPlanText);
                    App.Mw.LoadEstPlanPopoutWindowIfVisible(_currentPlanText);
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Error updating t-sql: " + ex.Message);
                }
                Debug.WriteLine("complete up exe plan deets " + sw.Elapsed.TotalMilliseconds.ToString());
            }
        }

        #region IExcelExportable
        Stopwatch sw;

        public void ExportExcel()
        {
            var vm = (SqlDbQueriesVM)DataContext;
            if (TabRecent.IsSelected)
            {
            }
            else if (TabSlowest.IsSelected)
            {
            }
            else if (TabExpensiveCpu.IsSelected)
            {
            }
            else if (TabExpensiveReads.IsSelected)
            {
            }
        }
        #endregion

        /// <summary>
        /// Forces a fetch for the selected tab even if it has already loaded. Exceptions from the
        /// fetch are caught inside Refresh.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            Refresh(true);
        }

        private void DataGridSlowest_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Resetting the copy type to SelectedCells on each row click means a later Copy takes
            // only the selected cells, undoing an earlier Select All.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails(DataGridSlowest);
        }

        private void DataGridSlowest_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails(DataGridSlowest);
        }

        private void DataGridRecent_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails(DataGridRecent);
        }

        private void DataGridRecent_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails(DataGridRecent);
        }

        private void DataGridExpensiveCpu_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails(DataGridExpensiveCpu);
        }

        private void DataGridExpensiveCpu_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails(DataGridExpensiveCpu);
        }

        private void DataGridExpensiveReads_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails(DataGridExpensiveReads);
        }

        private void DataGridExpensiveReads_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails(DataGridExpensiveReads);
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The SQL Server and the Azure database query view models each cancel through their SqlQueries.
            var vm = (IDbQueriesVM)DataContext;
            ((vm as SqlDbQueriesVM)?.SqlQueries ?? (vm as priteZaCommon.Vm.Azure.AzureDbQueriesVM)?.SqlQueries)?.CancelQuery();
            // The indicator is cleared here straight away. Marking Slowest as refreshed stops a
            // later non-forced Refresh on that tab from fetching again, while the other tabs'
            // flags stay as they were.
            BusyIndicator1.IsBusy = false;
            vm.HasSlowestRefreshed = true;
        }

        /// <summary>
        /// Returns early while DataContext is not yet a query view model. Otherwise it records a
        /// feature-use entry for the selected tab, then calls Refresh(false), which loads that tab
        /// only if it has not loaded yet.
        /// </summary>
        private void TabControlSqlStatements_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(DataContext is IDbQueriesVM))
                return;

            if (TabRecent.IsSelected)
            {
                App.AddFeatureUse("SqlRecentTab");
            }

            if (TabSlowest.IsSelected)
            {
                App.AddFeatureUse("SqlSlowestTab");
            }

            if (TabExpensiveCpu.IsSelected)
            {
                App.AddFeatureUse("SqlCpuTab");
            }

            if (TabExpensiveReads.IsSelected)
            {
                App.AddFeatureUse("SqlIoTab");
            }
            Refresh(false);
      }

        /// <summary>
        /// Passes the clicked element to UIHelper along with the copy mode last set by a row click
        /// or Select All.
        /// </summary>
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
            // The returned copy type is kept so that later Copy clicks use it.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void LaunchGraphicalInManagementStudio_Click(object sender, RoutedEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Wait;
            // Hands on the currently loaded plan text under a fixed name, so it is empty when no
            // row with a plan handle has been chosen.
            Helper.LaunchExternalPlanFile(_currentPlanText, "DbQueriesSessionExePlan");
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // The CSV and Excel handlers call the same helper and differ only in the extension
            // argument.
            UIHelper.CopyGridToCsvFile(sender, "DBQueries", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "DBQueries", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        /// <summary>
        /// Returns early when grid persistence is off in settings or the layouts have already been
        /// loaded. The flag is set before loading, so a failure partway through is not retried.
        /// </summary>
        public void LoadUi() {
            if (_persistedLayoutLoaded || !Properties.Settings.Default.PersistGridUi)
                return;

            _persistedLayoutLoaded = true;

            App.LoadDataGridSettings(DataGridSlowest, "dbqueries-slowest");
            App.LoadDataGridSettings(DataGridRecent, "dbqueries-recent");
            App.LoadDataGridSettings(DataGridExpensiveCpu, "dbqueries-cpu");
            App.LoadDataGridSettings(DataGridExpensiveReads, "dbqueries-reads");
        }

        /// <summary>
        /// Uses the same four keys as LoadUi, so a key changed in one method must change in the
        /// other or saved layouts are not found. Unlike LoadUi, it does not check the PersistGridUi
        /// setting.
        /// </summary>
        internal void PersistUi()
        {
            App.SaveDataGridSettings(DataGridSlowest, "dbqueries-slowest");
            App.SaveDataGridSettings(DataGridRecent, "dbqueries-recent");
            App.SaveDataGridSettings(DataGridExpensiveCpu, "dbqueries-cpu");
            App.SaveDataGridSettings(DataGridExpensiveReads, "dbqueries-reads");
        }

        /// <summary>
        /// UIHelper picks a cursor from the element under the mouse, given the current one. Each
        /// MouseLeave handler resets to the arrow so a hand cursor does not linger outside the
        /// grid.
        /// </summary>
        private void DataGridSlowest_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }
        private void DataGridSlowest_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void DataGridRecent_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }
        private void DataGridRecent_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void DataGridExpensiveCpu_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }
        private void DataGridExpensiveCpu_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void DataGridExpensiveReads_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }
        private void DataGridExpensiveReads_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }
    }
}
