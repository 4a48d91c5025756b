/*
 * Shows a PostgreSQL server's logged deadlocks in a grid and the full text of the row the user
 * picks. A new DataContext and the refresh button both reload the list through RefreshDeadlocks,
 * which acts only when the context is a PgServerDeadlocksVmDt. A click or key press in the grid
 * passes the active row to the view model and to the detail text box. The context-menu handlers
 * copy or export the grid, using the copy mode held in App.GridCopyType.
 */
using System;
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
    /// The deadlocks that a PostgreSQL server wrote to its log. The DataContext is the server's
    /// PgServerDeadlocksVmDt; the log is read each time a server's deadlocks are shown.
    /// </summary>
    public partial class PgDeadlocks : UserControl
    {
        public PgDeadlocks()
        {
            InitializeComponent();
        }

        private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleared first so that a deadlock picked for the previous server does not stay on
            // screen while the new list loads.
            DeadlockDetails.Text = "";
            await RefreshDeadlocks();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("Pg DeadlocksRefresh");
            await RefreshDeadlocks();
        }

        private async Task RefreshDeadlocks()
        {
            // Returns at once when the context is null or of another type, for example while the
            // control is unbound.
            if (!(DataContext is PgServerDeadlocksVmDt vm))
            {
                return;
            }

            // The busy indicator covers only the awaited refresh of the view model.
            BusyIndicator1.IsBusy = true;
            await vm.Refresh();
            BusyIndicator1.IsBusy = false;
        }

        private void ShowDeadlockDetails()
        {
            // Picking a row sets copying back to the selected cells, replacing the mode an earlier
            // select-all stored.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            if (!(DataGridDeadlocks.ActiveItem is PgDeadlock deadlock))
            {
                return;
            }

            if (DataContext is PgServerDeadlocksVmDt vm)
            {
                vm.SelectedDeadlock = deadlock;
            }
            // The detail, the context and the query, each pair of blocks separated by a blank
            // line.
            DeadlockDetails.Text = deadlock.Detail + Environment.NewLine + Environment.NewLine
                                   + deadlock.Context + Environment.NewLine + Environment.NewLine
                                   + deadlock.Query;
        }

        private void DataGridDeadlocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowDeadlockDetails();
        }

        private void DataGridDeadlocks_KeyUp(object sender, KeyEventArgs e)
        {
            ShowDeadlockDetails();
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
            // The returned mode is stored so that later Copy commands use it until the next row
            // pick resets it.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "PgDeadlocks", "csv");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }
    }
}
