/*
 * Code-behind for a grid of database locks. Refresh asks the view model in DataContext to fetch
 * locks, then binds the grid to its ListLocks while a busy flag is raised. The copy and export
 * handlers pass the clicked grid to UIHelper. App.GridCopyType tells a copy whether to take the
 * selected cells or the mode that select-all returned. The grid layout is restored and saved under
 * the key "azlocks-locks".
 */
using Infragistics.Controls.Grids;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using quateRo.ViewModel.Azure;
using System.Threading.Tasks;

namespace quateRo.View.Azure
{
    /// <summary>
    /// Interaction logic for AzureDbLocks.xaml
    /// </summary>
    public partial class AzureDbLocks
    {
        private bool _persistedLayoutLoaded;

        public AzureDbLocks()
        {
            InitializeComponent();
        }

        public async Task Refresh()
        {
            if (DataContext != null)
            {
                AzureDbLocksDesktopBaseVM vm = DataContext as AzureDbLocksDesktopBaseVM;
                // The busy flag goes up before the await and comes down only after the grid is
                // rebound, so it covers both the fetch and the binding.
                vm.DisplayBusyIndicator = true;
                await vm.GetLocks();
                dataGridLocks.DataContext = vm;
                dataGridLocks.ItemsSource = vm.ListLocks;
                vm.DisplayBusyIndicator = false;
            }
        }

        private void dataGridLocks_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // A key press returns copying to the current cell selection and undoes the mode set by
            // DataGrid_SelectAll_Click; the mouse-up handler below does the same.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void DataGrid_Copy_Click(object sender, System.EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, System.EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, System.EventArgs e)
        {
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, System.EventArgs e)
        {
            // CSV and Excel export use one helper and differ only in the extension passed with the
            // base name "Locks".
            UIHelper.CopyGridToCsvFile(sender, "Locks", "csv");
        }

        private void DataGrid_Excel_Click(object sender, System.EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Locks", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, System.EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        public void LoadUi()
        {
            // The layout loads at most once per instance, and not at all while the PersistGridUi
            // setting is off.
            if (_persistedLayoutLoaded || !Properties.Settings.Default.PersistGridUi)
                return;

            _persistedLayoutLoaded = true;
            App.LoadDataGridSettings(this.dataGridLocks, "azlocks-locks");
        }

        internal void PersistUi()
        {
            // Saves whatever the PersistGridUi setting is, under the same key that LoadUi reads.
            App.SaveDataGridSettings(this.dataGridLocks, "azlocks-locks");
        }

        private void dataGridLocks_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void RefreshButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The task is not awaited, so the click handler returns while the fetch is still
            // running.
            Refresh();
        }
    }
}
