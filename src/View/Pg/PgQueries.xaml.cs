/*
 * Shows a PostgreSQL server's statement statistics in a grid and, for the active row, the
 * statement text and its plan. Refresh reloads the list through the PgServerQueryAnalysisVmDt held
 * in DataContext while a busy indicator is shown. A click or key press in the grid runs
 * ShowQueryDetails, which asks the view model for the plan in the row's database and passes it to
 * the plan control. Clicking the display name selects the parent server, and the menu handlers
 * copy or export the grid using App.GridCopyType.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using priteZaCommon.Model.Pg;
using quateRo.ViewModel.Pg;

namespace quateRo.View.Pg
{
    /// <summary>
    /// A PostgreSQL server's statement analysis (pg_stat_statements), with the selected statement's
    /// text and plan. The DataContext is the server's PgServerQueryAnalysisVmDt.
    /// </summary>
    public partial class PgQueries : UserControl
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public PgQueries()
        {
            InitializeComponent();
            // Placeholder text that stays until a statement row is picked.
            Helper.ShowQueryText(StatementText, "Click above statement row", true);
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a matching view model the button does nothing and records no feature use.
            if (!(DataContext is PgServerQueryAnalysisVmDt vm))
            {
                return;
            }

            App.AddFeatureUse("Pg RefreshButtonClick");
            BusyIndicator1.IsBusy = true;
            await vm.RefreshAnalysis();
            BusyIndicator1.IsBusy = false;
        }

        private async Task ShowQueryDetails()
        {
            // Picking a row sets copying back to the selected cells, replacing the mode an earlier
            // select-all stored.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            // Cleared before the checks, so when there is no active row or view model the plan
            // pane is empty while the statement text keeps its last value.
            EstPlanControl1.SetQueryPlanText("");
            if (!(DataGridAnalysis.ActiveItem is PgStatStatement row) || !(DataContext is PgServerQueryAnalysisVmDt vm))
            {
                return;
            }

            try
            {
                Helper.ShowQueryText(StatementText, row.query, true);
                // The plan is explained in the statement's own database.
                var detail = await vm.GetSessionDetailAsync(row.query, row.datname);
                // Both the plain and the XML form of the plan from the detail are handed to the
                // plan control.
                await EstPlanControl1.LoadPlan(detail.QueryPlan, detail.QueryPlanXml);
            }
            catch (Exception ex)
            {
                // Errors from showing the text, fetching the detail or loading the plan go only to
                // debug output; the plan pane stays cleared.
                Debug.WriteLine("Error updating sql: " + ex.Message);
            }
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when there is no parent server view model to select.
            if (DataContext is PgServerQueryAnalysisVmDt vm && vm.ParentServerVm != null)
            {
                vm.ParentServerVm.IsSelected = true;
            }
        }

        private void DataGridAnalysis_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Not awaited, so the handler returns while the plan loads; ShowQueryDetails catches
            // its own exceptions.
            ShowQueryDetails();
        }

        private void DataGridAnalysis_KeyUp(object sender, KeyEventArgs e)
        {
            ShowQueryDetails();
        }

        private void DataGridAnalysis_MouseMove(object sender, MouseEventArgs e)
        {
            // The helper picks the cursor from the element under the mouse, and MouseLeave puts
            // the arrow back.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void DataGridAnalysis_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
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
            UIHelper.CopyGridToCsvFile(sender, "PgQueries", "csv");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }
    }
}
