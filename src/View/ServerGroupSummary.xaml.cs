/*
 * Shows one server group's instances in a grid, refreshed through the group's view model, and
 * offers the grid's copy and export commands. Copies use the application-wide App.GridCopyType. A
 * left click sets it back to selected cells, and Select All sets it to what UIHelper.GridSelectAll
 * returns.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using quateRo.ViewModel;

namespace quateRo.View
{
    /// <summary>
    /// The instances of one server group, from the enterprise data.
    /// </summary>
    public partial class ServerGroupSummary : UserControl
    {
        public ServerGroupSummary()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Refills the group's instance list from the latest enterprise data.
        /// </summary>
        public async Task Refresh()
        {
            // Without a ServerGroupVM as DataContext there is nothing to refresh, and the call
            // returns at once.
            if (DataContext is ServerGroupVM serverGroupVm)
            {
                await serverGroupVm.RefreshEnterpriseInstances();
            }
        }

        private void DataGridAllInstances_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click means the user is picking cells, so a later copy takes only the selection.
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
            UIHelper.CopyGridToCsvFile(sender, "ServerGroup", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            // The Excel export goes through the same helper as the CSV export, differing only in
            // the extension passed.
            UIHelper.CopyGridToCsvFile(sender, "ServerGroup", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }
    }
}
