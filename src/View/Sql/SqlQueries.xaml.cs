/*
 * Loads four lists of SQL Server statements into grids on tabs and shows the chosen statement's
 * text and execution plan. Refresh loads only the selected tab, and only when that tab has not
 * loaded yet or the load is forced. SetUiBusy runs before the load and SetUiComplete after it,
 * rebinding all four grids. A click or key release in any grid runs ShowQueryDetails, which writes
 * the statement text and then awaits the plan. _shownQuery keeps a late plan fetch from replacing
 * a newer selection, and _currentPlanText is the plan later sent to the external viewer. The
 * remaining handlers copy or export grid cells and set the cursor.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using quateRo.ViewModel.Sql;
using LogManager = NLog.LogManager;

namespace quateRo.View.Sql
{
    /// <summary>
    /// A SQL Server instance's slowest, most recent, most CPU-expensive and most read-expensive
    /// statements, with the selected statement's text and plan. The DataContext is the server's
    /// SqlQueriesVM; each tab loads the first time it is shown and again on Refresh.
    /// </summary>
    public partial class SqlQueries : UserControl
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by the first LoadUi call that gets past its guard and never cleared, so saved
        /// layouts are applied at most once per control.
        /// </summary>
        private bool _persistedLayoutLoaded;
        /// <summary>
        /// Plan text of the statement shown now; empty until a fetched plan arrives, and reset to
        /// empty on each new selection.
        /// </summary>
        private string _currentPlanText = "";

        public SqlQueries()
        {
            InitializeComponent();
            Helper.ShowQueryText(StatementText, "Click above statement row", true);
        }

        /// <summary>
        /// With forceRefresh false, a tab that has already loaded starts no query, but
        /// SetUiComplete still runs and rebinds the grids.
        /// </summary>
        public async Task Refresh(bool forceRefresh)
        {
            if (!(DataContext is SqlQueriesVM vm))
            {
                return;
            }

            try
            {
                // The else-if chain loads at most one list per call: the one whose tab is
                // selected.
                if (TabRecent.IsSelected && (!vm.HasRecentRefreshed || forceRefresh))
                {
                    // The busy state is set only when a load actually starts.
                    SetUiBusy();
                    await vm.GetRecentQueries();
                }
                else if (TabSlowest.IsSelected && (!vm.HasSlowestRefreshed || forceRefresh))
                {
                    SetUiBusy();
                    await vm.GetSlowQueries();
                }
                else if (TabExpensiveCpu.IsSelected && (!vm.HasExpensiveCpuRefreshed || forceRefresh))
                {
                    SetUiBusy();
                    await vm.GetExpensiveCpu();
                }
                else if (TabExpensiveReads.IsSelected && (!vm.HasExpensiveReadsRefreshed || forceRefresh))
                {
                    SetUiBusy();
                    await vm.GetExpensiveReads();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the code still reaches SetUiComplete and
                // the busy indicator is cleared.
                _logger.Error(ex);
            }

            // The view model may have been swapped while the query ran; the grids follow the
            // current one.
            if (DataContext is SqlQueriesVM current)
            {
                SetUiComplete(current);
            }
        }

        /// <summary>
        /// Applies the saved grid layouts once, when grid layout persistence is on.
        /// </summary>
        public void LoadUi()
        {
            if (_persistedLayoutLoaded || !Properties.Settings.Default.PersistGridUi)
                return;

            _persistedLayoutLoaded = true;
            // Each grid has its own settings key, so the four saved layouts do not overwrite each
            // other.
            App.LoadDataGridSettings(DataGridSlowest, "serverqueries-slowest");
            App.LoadDataGridSettings(DataGridRecent, "serverqueries-recent");
            App.LoadDataGridSettings(DataGridExpensiveCpu, "serverqueries-cpu");
            App.LoadDataGridSettings(DataGridExpensiveReads, "serverqueries-reads");
        }

        private void SetUiBusy()
        {
            // The indicator is cleared only by SetUiComplete or Cancel_Click.
            BusyIndicator1.IsBusy = true;
            Cursor = Cursors.Wait;
        }

        private void SetUiComplete(SqlQueriesVM vm)
        {
            // All four grids are rebound, not only the one that was loaded, so a list refreshed
            // while its tab was hidden also appears.
            Cursor = Cursors.Arrow;
            // Null first, so a list refilled in place still rebinds.
            DataGridSlowest.ItemsSource = null;
            DataGridSlowest.ItemsSource = vm.ListSlowQueries;
            DataGridRecent.ItemsSource = null;
            DataGridRecent.ItemsSource = vm.ListRecentQueries;
            DataGridExpensiveCpu.ItemsSource = null;
            DataGridExpensiveCpu.ItemsSource = vm.ListCpuQueries;
            DataGridExpensiveReads.ItemsSource = null;
            DataGridExpensiveReads.ItemsSource = vm.ListReadsQueries;
            // The view model's busy flag is cleared along with this control's own indicator.
            vm.DisplayBusyIndicator = false;
            BusyIndicator1.IsBusy = false;
        }

        /// <summary>
        /// The row whose details are being shown. ShowQueryDetails compares it after the plan fetch
        /// returns, to drop a plan that is now out of date.
        /// </summary>
        private SqlQuery _shownQuery;

        private async Task ShowQueryDetails(XamGrid dg)
        {
            // A new selection sets copying back to selected cells, which ends the whole-grid copy
            // mode set by DataGrid_SelectAll_Click.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            // Both panes are cleared before the row is checked, so a click that lands on no
            // statement row leaves them empty.
            _currentPlanText = "";
            EstPlanControl1.ClearPlan();
            Helper.ShowQueryText(StatementText, "", true);
            // This is assigned before the type check, so a click off the rows stores null and a
            // plan fetch still running is then dropped.
            _shownQuery = dg.ActiveItem as SqlQuery;
            if (!(dg.ActiveItem is SqlQuery item))
            {
                return;
            }

            try
            {
                Helper.ShowQueryText(StatementText, item.query_text, true);
                // A row with no plan handle fetches nothing, so an empty plan is loaded below.
                if (!string.IsNullOrEmpty(item.plan_handle) && DataContext is SqlQueriesVM vm)
                {
                    var plan = await vm.GetExePlan(item.plan_handle);
                    // A click on another row while this fetch ran has moved on, so this plan is not shown over it.
                    if (_shownQuery != item) return;
                    _currentPlanText = plan;
                }
                // The popout window gets the same text, empty or not, so it matches the embedded
                // plan view.
                EstPlanControl1.LoadPlan(_currentPlanText);
                App.Mw.LoadEstPlanPopoutWindowIfVisible(_currentPlanText);
            }
            catch (Exception ex)
            {
                // Failures go only to the debug output; the user sees the panes as they were left
                // when the error occurred.
                Debug.WriteLine("Error updating t-sql: " + ex.Message);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The task is not awaited, so the handler returns while the forced reload of the
            // selected tab runs.
            Refresh(true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SqlQueriesVM vm)
            {
                // After a cancel the slowest tab is marked loaded below, so only the other tabs
                // reload when selected again.
                vm.SqlQueries.CancelQuery();
                // As on the database queries page, only the slowest tab counts as loaded after a
                // cancel, so switching back to it does not restart the scan.
                vm.HasSlowestRefreshed = true;
            }
            // The indicator is hidden here directly instead of through SetUiComplete, so the grids
            // are not rebound.
            BusyIndicator1.IsBusy = false;
        }

        private void TabControlSqlStatements_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events from the grids inside the tabs bubble up here too.
            if (e.OriginalSource != tabControlSqlStatements || !(DataContext is SqlQueriesVM))
                return;

            // A tab that has already loaded is only rebound; its query runs again only from the
            // Refresh button.
            Refresh(false);
        }

        private void DataGridSlowest_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The mouse-up and key-up handlers both call ShowQueryDetails without awaiting it.
            // Moving through rows with the keyboard therefore also updates the text and plan.
            ShowQueryDetails(DataGridSlowest);
        }

        private void DataGridSlowest_KeyUp(object sender, KeyEventArgs e)
        {
            ShowQueryDetails(DataGridSlowest);
        }

        private void DataGridRecent_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowQueryDetails(DataGridRecent);
        }

        private void DataGridRecent_KeyUp(object sender, KeyEventArgs e)
        {
            ShowQueryDetails(DataGridRecent);
        }

        private void DataGridExpensiveCpu_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowQueryDetails(DataGridExpensiveCpu);
        }

        private void DataGridExpensiveCpu_KeyUp(object sender, KeyEventArgs e)
        {
            ShowQueryDetails(DataGridExpensiveCpu);
        }

        private void DataGridExpensiveReads_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowQueryDetails(DataGridExpensiveReads);
        }

        private void DataGridExpensiveReads_KeyUp(object sender, KeyEventArgs e)
        {
            ShowQueryDetails(DataGridExpensiveReads);
        }

        private void LaunchGraphicalInManagementStudio_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            // The plan passed on is the last one loaded; it is empty when the statement had no
            // plan handle or nothing has been selected yet.
            Helper.LaunchExternalPlanFile(_currentPlanText, "ServerQueriesExePlan");
            Cursor = Cursors.Arrow;
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // The copy mode is whatever ShowQueryDetails or DataGrid_SelectAll_Click last set.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // The mode returned here decides what the following copy actions put on the clipboard.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "ServerQueries", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            // CSV and Excel export both go through the same helper; only the extension passed in
            // differs.
            UIHelper.CopyGridToCsvFile(sender, "ServerQueries", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void DataGridSlowest_MouseMove(object sender, MouseEventArgs e)
        {
            // The helper receives the current cursor along with the element under the mouse and
            // returns the cursor to use.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void DataGridSlowest_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the grid always puts back the arrow, whatever cursor the mouse-move handler
            // had set.
            Cursor = Cursors.Arrow;
        }

        private void DataGridRecent_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void DataGridRecent_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void DataGridExpensiveCpu_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void DataGridExpensiveCpu_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void DataGridExpensiveReads_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void DataGridExpensiveReads_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }
    }
}
