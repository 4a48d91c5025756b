using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using quateRo.Properties;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;

namespace quateRo.View.Sql
{
    using Settings = quateRo.Properties.Settings;
    /// <summary>
    ///     Logic for the indexes user control
    /// </summary>
    public partial class Indexes
    {
        /// <summary>
        /// Set only in miniDBAUserControl_DataContextChanged, and only when the new context is a
        /// SqlDbIndexesVM, so the refresh, cancel and defrag methods must not run before a view
        /// model has been assigned.
        /// </summary>
        public SqlDbIndexesVM Vm;
        private bool _persistedLayoutLoaded;
        private bool _totalsRefreshing;
        /// <summary>
        /// ToggleUpdate tells paused from live by reference equality between this list and the
        /// grid's DataSource, so it must be the exact instance bound while paused.
        /// </summary>
        private List<IndexUsageStat> StaticListIndexUsage;

        /// <summary>
        ///     Flag to prevent refreshing index usage when the Pause button is checked
        /// </summary>
        public bool UsagePaused = false;

        /// <summary>
        ///     Raised when index scanning started, so the index window will know ready to start updating
        /// </summary>
        public event EventHandler IndexScanStarted;

        /// <summary>
        ///     Raised when index scanning is complete, so the index window is ready to stop updating
        /// </summary>
        public event EventHandler IndexScanComplete;

        /// <summary>
        ///     Indexes user control constructor
        /// </summary>
        public Indexes()
        {
            InitializeComponent();
        }

        /// <summary>
        ///     Called when something is changing on the view
        /// </summary>
        public void SetUi()
        {
            // A null DataContext stays null here, but a DataContext of any other type makes this
            // cast throw.
            var vm = (SqlDbIndexesVM)DataContext;

            // Performance - check if readonly
            if (App.ServiceRoleIsReader
                && App.IsConnectedToPriteZaService 
                && !vm.IsHeavyServiceQueryingAllowed())
            {
                // Hidden only when all three conditions hold. Short-circuiting means
                // IsHeavyServiceQueryingAllowed is asked only for a reader role connected through
                // the service.
                FragmentationControlsPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                FragmentationControlsPanel.Visibility = Visibility.Visible;
            }

            // Update texts
            if (vm != null)
            {
                if (vm.ParentSqlServerVM != null)
                {
                    // Both headers embed the server start time, so they need refreshing whenever
                    // the parent server model changes.
                    TotalHeaderText.Text = @"Total index usage since the last server restart (" + vm.ParentSqlServerVM.ServerModel.SqlServerStartTime.ToString() + @")";
                    UnusedHeaderText.Text = @"Indexes unused since last server reboot (" + vm.ParentSqlServerVM.ServerModel.SqlServerStartTime.ToString() +
                                            @") or database restore. Drop unused indexes for faster insert, updates, deletes and potentially faster IO.";
                }
            }
        }

        /// <summary>
        ///     Manually refresh the lists of index usage, defragmentation and unused indexes
        /// </summary>
        public async Task RefreshTotalUsage()
        {
            // Perf
            App.AddFeatureUse("IdxTotalRefrCli");

            // Awaited so that IndexScanComplete and the rebind below only run once the totals are
            // in.
            await Vm.RefreshTotalUsage();

            // Raised with null event args, so handlers must not read from them.
            IndexScanComplete?.Invoke(this, null);

            RefreshCompleteUpdateUi();


            // If only total tab has been refreshed when the user selects the Defragmentation tab,
            // defrag will be delayed until it is selected. Don't refresh until the user selects the tab.
            if (tabFrag.IsSelected && !Vm.HasRefreshedFragmentation)
            {
                // Fragmentation is skipped while totals are running, so a fragmentation tab
                // selected during the totals refresh is picked up here instead.
                Debug.WriteLine(@"RefreshFragmentationAsync called in RefreshTotalUsage()");
                // Not awaited, so the task returned by this method can complete while the
                // fragmentation scan is still running.
                RefreshFragmentationAsync();
            }
        }

        /// <summary>
        ///     Refresh index fragmentation on the index fragmentation tab
        /// </summary>
        public async Task RefreshFragmentationAsync()
        {
            // Step 1 - Bail out conditions
            
            // Exit early if we are already refreshing
            if (Vm.IsRefreshingFrag)
            {
                // A second request while a scan is running is dropped, not queued.
                return;
            }

            // Don't do frag during Totals, wait until totals is done first
            if (Vm.IsRefreshingTotal)
            {
                // Dropped, not deferred. RefreshTotalUsage starts fragmentation itself afterwards
                // when the tab is selected and no scan has finished yet.
                return;
            }

            // Step 2 - Begin refreshing
            App.Mw.SyncSqlServersToIndexManager();

            // First finish getting results of previous operation (if any)
            Vm.PopIfNecessaryFragmentedIndexes();

            // Clear out current tree, because we don't want the user to see partial tree data
            IndexesTreemap.ItemsSource = null;

            // Lets the indexes overview page know that an index scan has started
            IndexScanStarted?.Invoke(this, null);

            // The "O" format gives round-trip timestamps, so the pre and post lines can be
            // compared to time the analysis. Debug.WriteLine only emits in builds that define
            // DEBUG.
            Debug.WriteLine("Pre anal: " + DateTime.Now.ToString("O"));

            // Make a new list of all of the index fragmentation
            await Vm.AnalCurrentFragmentationList();

            // Once this returns, the caller rebinds the view so the treemap, which was cleared
            // before the scan, is filled again.
            Debug.WriteLine("Post anal: " + DateTime.Now.ToString("O"));

            // Continue refresh of whole screen, once scanning is complete
            ReBindDataControls();
        }

        /// <summary>
        ///     Refresh unused indexes
        /// </summary>
        public async Task RefreshUnused()
        {
            await Vm.RefreshUnused();

            RefreshCompleteUpdateUi();
        }

        /// <summary>
        ///     Stuff to do on each screen refresh
        /// </summary>
        private void RefreshCompleteUpdateUi()
        {
            // Change cursors back to normal (but displayed cursor doesn't update until mouse moves a bit)
            Cursor = System.Windows.Input.Cursors.Arrow;

            // Update the display
            ReBindDataControls();
        }

        /// <summary>
        ///     Rebind all datagrids to their datasource so their display updates.
        ///     This works - but would be faster if it we set just the datasource of only the tab the user is currently looking at.
        /// </summary>
        public void ReBindDataControls()
        {
            // Rebinds every grid, not only the visible tab, so it can run from any refresh path.
            Debug.WriteLine("ReBindDataControls()");

            if (Vm != null)
            {
                // Sources are cleared first so each control re-reads its list even when the view
                // model returns the same collection instance.
                dataGridUnused.DataSource = null;
                DataGridMissingIndexes.ItemsSource = null;
                dataGridCurrentUsage.DataSource = null;
                dataGridTotalUsage.ItemsSource = null;

                // The treemap and DataGridFrag both show this collection; the grid gets it through
                // its XAML binding.
                AsyncObservableCollection<FragmentIndex> avc = Vm.ListIndexFragPartitions;
                // The treemap is only rebound when the instance differs. After
                // RefreshFragmentationAsync has nulled it, this always rebinds.
                if (IndexesTreemap.ItemsSource != avc)
                {
                    // Nulling before reassigning forces the treemap to rebuild its nodes.
                    IndexesTreemap.ItemsSource = null;
                    IndexesTreemap.ItemsSource = avc;
                }

                dataGridTotalUsage.ItemsSource = Vm.TotalUsageStats;
                dataGridUnused.DataSource = Vm.GetListUnused();
                DataGridMissingIndexes.ItemsSource = Vm.GetListMissing();
                // While the grid is paused, this rebind replaces the frozen snapshot with the live
                // list, although UsagePaused stays true.
                dataGridCurrentUsage.DataSource = Vm.GetListCurrentUsageStats();
            }
        }

        /// <summary>
        ///     Refresh missing indexes
        /// </summary>
        public async Task RefreshMissing()
        {
            await Vm.RefreshMissing();

            RefreshCompleteUpdateUi();
        }

        /// <summary>
        ///     User clicked the Fragmentation Refresh button
        /// </summary>
        private void FragRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Feature Usage Count
            App.AddFeatureUse("IdxFragRefr");

            // Not awaited, so the click handler returns immediately and the Task is left to run on
            // its own.
            RefreshFragmentationAsync();
        }

        /// <summary>
        ///     User clicked the Unused Refresh button
        /// </summary>
        private void UnusedRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Feature Usage Count
            App.AddFeatureUse("IdxUnusedRefr");

            // Not awaited; the cursor and rebind happen when RefreshUnused completes.
            RefreshUnused();
        }

        /// <summary>
        ///     User pressed the refresh button on Missing Indexes tab
        /// </summary>
        private void MissingRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Feature Usage Count
            App.AddFeatureUse("IdxMissingRefr");

            // Not awaited; the cursor and rebind happen when RefreshMissing completes.
            RefreshMissing();
        }

        /// <summary>
        ///     Called when the layout is updated
        /// </summary>
        private void DataGridFrag_LayoutUpdated(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Called when the order of the rows is updated
        /// </summary>
        private void DataGridFrag_Sorting(object sender, DataGridSortingEventArgs e)
        {
        }

        /// <summary>
        ///     Called when a different tab is selected
        /// </summary>
        private async void tabControlIndexes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Before the indexes view model is assigned, the inherited DataContext can be an
            // EnvironmentVM, and casting it would throw.
            if (DataContext is EnvironmentVM)
            {
                // Not bound to an indexes view model yet, so ignore
                return;
            }

            // Any other non-null, non-SqlDbIndexesVM context would make this cast throw.
            var vm = (SqlDbIndexesVM)DataContext;
            if (vm != null)
            {
                // Reset the current usage refreshing flag on the VM
                vm.RefreshCurrentUsageFlag = false;

                // If the user selected the Missing Indexes tab
                if (tabMissing.IsSelected)
                {
                    App.AddFeatureUse("TabIdxMissing");

                    // If this particular VM has not been refreshed, then do so now
                    if (!vm.HasRefreshedMissing)
                    {
                        // Each tab loads lazily, once per view model, the first time it is shown.
                        RefreshMissing();
                    }
                }
                    // If the user selected the Unused Indexes tab
                else if (tabUnused.IsSelected)
                {
                    // Usage counter
                    App.AddFeatureUse("TabIdxUnused");

                    // If this particular VM has not been refreshed, then do so now
                    if (!vm.HasRefreshedUnused)
                    {
                        RefreshUnused();
                    }
                }
                    // If the user selected the Fragmentation tab
                else if (tabFrag.IsSelected)
                {
                    App.AddFeatureUse("TabIdxDetailed");

                    // If this particular VM has not been refreshed, then do so now
                    if (!vm.HasRefreshedFragmentation)
                    {
                        // REFRESH!
                        await RefreshFragmentationAsync();
                    }
                }
                    // Else if the current usage tab was selected
                else if (tabCurrentUsage.IsSelected)
                {
                    // Usage counter
                    App.AddFeatureUse("TabIdxCurr");

                    // Let the VM refresh the current usage
                    vm.RefreshCurrentUsageFlag = true;
                }
            }
        }

        /// <summary>
        ///     Called when the cancel button is clicked
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("IdxCancelQuery");

            // Stops both the running query and the fragmentation analysis.
            Vm.CancelQuery();
            Vm.RequestStopAnal();

            // Marked as refreshed so that reselecting the Fragmentation tab doesn't start a new
            // scan straight after a cancel.
            Vm.HasRefreshedFragmentation = true;
            // Collects whatever the stopped analysis already produced, so the treemap shows the
            // partial results.
            Vm.PopIfNecessaryFragmentedIndexes();
            IndexesTreemap.ItemsSource = Vm.ListIndexFragPartitions;
        }

        /// <summary>
        ///     Called when user wants to refresh the totals using the Refresh button
        /// </summary>
        private async void TotalUsageRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Usage counter
            App.AddFeatureUse("IdxTotalsRefr");

            await RefreshTotalUsage();
        }

        /// <summary>
        ///     Called when the Pause Update Button is clicked
        /// </summary>
        private void PauseUpdate_Click(object sender, RoutedEventArgs e)
        {
            ToggleUpdate();
        }

        /// <summary>
        ///     Toggle Update/Pause updating Current Usage grid
        /// </summary>
        public void ToggleUpdate()
        {
            var vm = (SqlDbIndexesVM)DataContext;

            // If the grid is live, freeze it on a copy of the current data
            if (dataGridCurrentUsage.DataSource != StaticListIndexUsage)
            {
                // A new list on each pause, so the frozen grid never shares a list instance with
                // the view model.
                StaticListIndexUsage = new List<IndexUsageStat>();
                //Clear out the staic list
                StaticListIndexUsage.Clear();
                // Copy the current usage stats from the VM into the static list
                foreach ( var stat in vm.GetListCurrentUsageStats())
                {
                    // Copies the list as it stands now. Items added to or removed from the live
                    // collection later don't appear until un-paused.
                    StaticListIndexUsage.Add(stat);
                }
         
                dataGridCurrentUsage.DataSource = StaticListIndexUsage;
                PauseUpdate.Content = "Un-Pause Grid";
                GridsFreezeStatusText.Visibility = Visibility.Visible;
                // Public so other code can check whether the Current Usage grid is frozen.
                UsagePaused = true;
            }
                // Else unfreeze the grid
            else
            {
                // Rebinding fetches the view model's current list, so the grid catches up on
                // everything that changed while paused.
                dataGridCurrentUsage.DataSource = vm.GetListCurrentUsageStats();
                PauseUpdate.Content = "Pause Grid";
                GridsFreezeStatusText.Visibility = Visibility.Hidden;
                UsagePaused = false;
            }
        }

        #region Export

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItemExportExcel_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItemAddReport_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItemEmail_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItemCopy_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItemCopyAll_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItemCopyAllWithHeaders_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Totals_CopyAll_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Totals_CopyAllWithHeaders_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Totals_Copy_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Totals_AddReport_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Totals_ExportExcel_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Totals_Email_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Copy all to clipboard from Current Usage
        /// </summary>
        private void MenuItem_Current_CopyAll_Click(object sender, EventArgs e)
        {
            // The false argument copies without headers; the headers variant passes true.
            App.CopyAllCells(dataGridCurrentUsage, false);
        }

        /// <summary>
        ///     Copy all with headers to clipboard from Current Usage
        /// </summary>
        private void MenuItem_Current_CopyAllWithHeaders_Click(object sender, EventArgs e)
        {
            App.CopyAllCells(dataGridCurrentUsage, true);
        }

        /// <summary>
        ///     Copy all selected cells to clipboard from Current Usage
        /// </summary>
        private void MenuItem_Current_Copy_Click(object sender, EventArgs e)
        {
            App.CopySelectedCells(dataGridCurrentUsage);
        }

        /// <summary>
        ///     Add the Current Usage grid to the report
        /// </summary>
        private void MenuItem_Current_AddReport_Click(object sender, EventArgs e)
        {
            // "Index Operations" is the title used for the Current Usage grid in reports, Excel
            // exports and email.
            App.AddDataGridToReport(dataGridCurrentUsage, "Index Operations");
        }

        /// <summary>
        ///     Export to Excel from Current Usage
        /// </summary>
        private void MenuItem_Current_ExportExcel_Click(object sender, EventArgs e)
        {
            App.ExportDataGridToExcel(dataGridCurrentUsage, "Index Operations");
        }

        /// <summary>
        ///     Export all, to email from Current Usage
        /// </summary>
        private void MenuItem_Current_Email_Click(object sender, EventArgs e)
        {
            App.EmailDataGrid(dataGridCurrentUsage, "Index Operations");
        }

        /// <summary>
        ///     Copy all to clipboard from Unused
        /// </summary>
        private void MenuItem_Unused_CopyAll_Click(object sender, EventArgs e)
        {
            App.CopyAllCells(dataGridUnused, false);
        }

        /// <summary>
        ///     Copy all with headers to clipboard from Unused
        /// </summary>
        private void MenuItem_Unused_CopyAllWithHeaders_Click(object sender, EventArgs e)
        {
            App.CopyAllCells(dataGridUnused, true);
        }

        /// <summary>
        ///     Copy all selected cells to clipboard from Unused
        /// </summary>
        private void MenuItem_Unused_Copy_Click(object sender, EventArgs e)
        {
            App.CopySelectedCells(dataGridUnused);
        }

        /// <summary>
        ///     Add the Unused grid to the report
        /// </summary>
        private void MenuItem_Unused_AddReport_Click(object sender, EventArgs e)
        {
            // "Unused Indexes" is the title used for this grid in reports, Excel exports and
            // email.
            App.AddDataGridToReport(dataGridUnused, "Unused Indexes");
        }

        /// <summary>
        ///     Export to Excel from Unused
        /// </summary>
        private void MenuItem_Unused_ExportExcel_Click(object sender, EventArgs e)
        {
            App.ExportDataGridToExcel(dataGridUnused, "Unused Indexes");
        }

        /// <summary>
        ///     Export all, to email from Unused
        /// </summary>
        private void MenuItem_Unused_Email_Click(object sender, EventArgs e)
        {
            App.EmailDataGrid(dataGridUnused, "Unused Indexes");
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Missing_CopyAll_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Missing_CopyAllWithHeaders_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Missing_Copy_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Missing_AddReport_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Missing_ExportExcel_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Not implemented
        /// </summary>
        private void MenuItem_Missing_Email_Click(object sender, EventArgs e)
        {
        }

        #endregion

        #region Clipboard

        /// <summary>
        ///     Called when user is trying to copy a cell
        /// </summary>
        private void dataGridTotalUsage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Set cell copy type to selected cells
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        /// <summary>
        ///     Called when user is using keyboard shortcuts to copy
        /// </summary>
        private void dataGridTotalUsage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Set cell copy type to selected cells
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        /// <summary>
        ///     Copy to clipboard without headers called from the contextual menu
        /// </summary>
        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // Call copy function
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        /// <summary>
        ///     Copy to clipboard with headers called from the contextual menu
        /// </summary>
        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            // Call copy function
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        /// <summary>
        ///     Select All contextual menu item
        /// </summary>
        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Call copy function
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        /// <summary>
        ///     Export to CSV contextual menu item
        /// </summary>
        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // CSV and Excel go through the same routine and differ only in the extension passed.
            UIHelper.CopyGridToCsvFile(sender, "Indexes", "csv");
        }

        /// <summary>
        ///     Export to Excel contextual menu item
        /// </summary>
        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Indexes", "xlsx");
        }

        /// <summary>
        ///     Called when user is trying to copy a cell
        /// </summary>
        private void DataGridFrag_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Set cell copy type to selected cells
            App.GridCopyType = GridClipboardCopyType.SelectedCells;

            // ActiveItem is cast to FragmentIndex, which holds because the grid is bound to
            // ListIndexFragPartitions.
            if (DataGridFrag.ActiveItem != null)
            {
                // Walk the treemap nodes
                var selectedFragment = (FragmentIndex)DataGridFrag.ActiveItem;
                // RootNode is null while the treemap has no data, for example after it is cleared
                // at the start of a fragmentation refresh.
                if (IndexesTreemap.RootNode == null) return;

                foreach (TreemapNode node in IndexesTreemap.RootNode.Children)
                {
                    var nodeFrag = node.DataContext as FragmentIndex;
                }
            }
        }

        #endregion

        #region Persisted Layout

        /// <summary>
        /// Static, so it is shared by every Indexes instance.
        /// </summary>
        private static List<FragmentIndex> _currentManualSelectedDefragIndexes = new List<FragmentIndex>();

        /// <summary>
        ///     Load the user screen customizations
        /// </summary>
        public void LoadUi()
        {
            // Layout loads at most once per instance, and not at all when grid persistence is
            // turned off.
            if (_persistedLayoutLoaded 
                || !Settings.Default.PersistGridUi)
            {
                return;
            }

            // The flag is set before loading, so a load that throws is not retried on the next
            // call.
            _persistedLayoutLoaded = true;

            // Load datagrid Persisted layout
            App.LoadDataGridSettings(dataGridTotalUsage, "indexes-total");
            // These keys must match the ones used in PersistUi, or saved layouts won't be found.
            App.LoadDataGridSettings(DataGridFrag, "indexes-frag");
        }

        /// <summary>
        ///     Persist the user screen preferences
        /// </summary>
        internal void PersistUi()
        {
            // Save datagrid Persisted layout
            App.SaveDataGridSettings(dataGridTotalUsage, "indexes-total");
            // These keys must match the ones used in LoadUi.
            App.SaveDataGridSettings(DataGridFrag, "indexes-frag");
        }

        #endregion

        #region FRAGMENTATION TAB

        /// <summary>
        ///     Called when the index maintenance link is clicked
        /// </summary>
        private void IndexMaintenanceLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Bring up the maintenance window for this server
            App.Mw.IndexesBar.IsSelected = true;
        }

        /// <summary>
        ///     Called when a treemap node is clicked
        /// </summary>
        private void IndexesTreemap_NodeMouseLeftButtonUp(object sender, TreemapNodeClickEventArgs e)
        {
            // This relies on ActiveItem being one of the grid's rows; setting it is expected to
            // move ActiveCell to that row, whose index is read next.
            DataGridFrag.ActiveItem = e.Node.DataContext;
            DataGridFrag.Rows[DataGridFrag.ActiveCell.Row.Index].IsSelected = true;
        }

        /// <summary>
        ///     Called when the mouse moves over a tree map node
        /// </summary>
        private void IndexesTreemap_NodeMouseMove(object sender, TreemapNodeMouseEventArgs e)
        {
            // Selection follows the mouse over the treemap. The treemap's Analyze, Rebuild and
            // Reorganize menu items act on the grid's selection, so hovering decides which indexes
            // they process.
            DataGridFrag.ActiveItem = e.Node.DataContext;
            DataGridFrag.Rows[DataGridFrag.ActiveCell.Row.Index].IsSelected = true;
        }

        /// <summary>
        ///     Called when a node is selected
        /// </summary>
        private void NodeMouseLeftButtonDown(object sender, TreemapNodeClickEventArgs e)
        {
        }

        /// <summary>
        ///     Called when inside the right click menu on the dataGrid to analyize all statistics
        /// </summary>
        private async void DataGrid_Analyze_Click(object sender, EventArgs e)
        {
            // Awaited inside an async void handler; DefragIndexesFromGrid catches and logs its own
            // errors, so nothing propagates to the dispatcher.
            await DefragIndexesFromGrid(DefragActionType.Analyze);
        }

        /// <summary>
        ///     Called when inside the right click menu on the dataGrid to rebuild all indexes or
        ///     statistics.
        /// </summary>
        private async void DataGrid_Rebuild_Click(object sender, EventArgs e)
        {
            await DefragIndexesFromGrid(DefragActionType.Rebuild);
        }

        /// <summary>
        ///     Defrag an index when the user requests it from the datagrid
        /// </summary>
        /// <param name="defragType"></param>
        /// <returns></returns>
        private async Task DefragIndexesFromGrid(DefragActionType defragType)
        {
            try
            {
                // Nothing runs without an active item, even when rows or cells are selected.
                if (DataGridFrag.ActiveItem == null) return;

                // Make a list of selected rows
                var selRows = new List<FragmentIndex>();
                // An index is included when its row is selected or when any of its cells is. The
                // list follows grid row order.
                foreach (Row row in DataGridFrag.Rows)
                {
                    var fragmentIndex = (FragmentIndex)row.Data;

                    // Check cells first
                    foreach (CellBase cell in row.Cells)
                    {
                        // The Contains check keeps a row with several selected cells from being
                        // added more than once.
                        if (cell.IsSelected && !selRows.Contains(fragmentIndex))
                        {
                            selRows.Add(fragmentIndex);
                        }
                    }

                    // check row, but do not add twice
                    if (row.IsSelected && !selRows.Contains(fragmentIndex))
                    {
                        selRows.Add(fragmentIndex);
                    }
                }

                // Process all the selected indexes
                await Vm.ProcessIndexes(selRows, defragType, true);

                Debug.WriteLine(@"****done defragging");
            }
            catch (Exception ex)
            {
                // Logged and swallowed, because the menu handlers calling this are async void and
                // an escaping exception would reach the dispatcher.
                _logger.Error(ex);
            }
        }

        /// <summary>
        ///     Called when inside the right click menu on the dataGrid to reorganize all indexes or
        ///     statistics.
        /// </summary>
        private async void DataGrid_Reorganize_Click(object sender, EventArgs e)
        {
            await DefragIndexesFromGrid(DefragActionType.Reorganize);
        }

        /// <summary>
        ///     Cancel defragmenting an index
        /// </summary>
        private void FragCancel_Click(object sender, RoutedEventArgs e)
        {
            Vm.CancelDefragmentation();
        }

        #endregion FRAGMENTATION TAB

        /// <summary>
        ///     Called when the user control gets a new DataContext
        /// </summary>
        private async void miniDBAUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Other contexts, such as an EnvironmentVM, are ignored and the previous Vm is left in
            // place.
            if (!(e.NewValue is SqlDbIndexesVM))
            {
                return;
            }

            Vm = (SqlDbIndexesVM)e.NewValue;

            // Bail out for null or empty control
            if (tabFrag == null) return;

            // Totals are awaited first so that the fragmentation check below isn't dropped by the
            // IsRefreshingTotal guard.
            if ( !Vm.HasRefreshedTotalUsage)
            {
                await RefreshTotalUsage();
            }

            // If this VM has never had fragmentation queried before, then query it now
            // if necessary
            if (tabFrag.IsSelected )
            {
                // The fragmentation scan starts automatically only when its tab is already showing
                // and this view model has never completed one.
                if (!Vm.HasRefreshedFragmentation)
                {
                    // Without the service connection there is no role to check.
                    if (!App.IsConnectedToPriteZaService)
                    {
                        await RefreshFragmentationAsync();
                    }
                    // In this case, we are connected to our service, so we have to check role
                    else if (App.ServiceRoleIsReader)
                    {
                        // The service is reader, so check the heavy query setting
                        if (Vm.ParentSqlServerVM.AllowClientHeavyServiceQueries)
                        {
                            await RefreshFragmentationAsync();
                        }
                    }
                    else if (!App.ServiceRoleIsReader)
                    {
                        // Role also has 'heavy' allowed
                        await RefreshFragmentationAsync();
                    }
                }
                
            }

            if (tabMissing.IsSelected && !Vm.HasRefreshedMissing)
            {
                // Calls the view model directly rather than RefreshMissing, so the cursor reset is
                // skipped; the rebind at the end binds the results.
                await Vm.RefreshMissing();
            }

            if (tabUnused.IsSelected && !Vm.HasRefreshedUnused)
            {
                await Vm.RefreshUnused();
            }

            if (tabCurrentUsage.IsSelected)
            {
                // Current usage isn't fetched here. The flag lets the view model keep refreshing
                // it while this tab is showing.
                Vm.RefreshCurrentUsageFlag = true;
            }

            // Bind to view
            ReBindDataControls();
        }

        #region Analiss For Individual Missing Indexes

        /// <summary>
        ///     Called when the mouse button is released over the Missing Indexes grid
        /// </summary>
        private void DataGridMissingIndexes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Runs on every mouse-up, including clicks that don't change the row, so the lookup
            // can repeat for the same index.
            SelectMissingIndex();
        }

        /// <summary>
        ///     Called when a key is pressed in the missing indexes grid
        /// </summary>
        private void DataGridMissingIndexes_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Get specific index impact list
            SelectMissingIndex();
        }

        /// <summary>
        ///     Called when user selects a row in the Missing Indexes grid.  Displays other potential
        ///     indexes that can be used when this one is created.  User can look through the list of
        ///     other possiblities for possible upgrades to this particular missing index statement.
        /// </summary>
        private async void SelectMissingIndex()
        {
            // Feature usage
            App.AddFeatureUse("PerfSelectMissingIndex");

            // No index selected, bail out
            if (DataGridMissingIndexes.ActiveItem == null)
            {
                // No row is active yet, so the lower grid keeps whatever it showed before.
                return;
            }


            // Get reference to where results will be stored
            XamGrid grid = DataGridMissingIndexOtherIndexes;

            // Get the results
            List<IndexUsageStat> results = await Vm.SelectMissingIndex((IndexMissing)DataGridMissingIndexes.ActiveItem);

            // Bind results to results grid
            grid.ItemsSource = results;
        }

        #endregion

        #region Datagrid Navigation Keyboard Key and Mouse Cursor Handling

        #region Private Data Members

        /// <summary>
        ///     Logger for this class.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        /// <summary>
        /// Setting IsSelected raises SelectionChanged, so selecting a tab here also triggers that
        /// tab's lazy refresh. Values not listed leave the selection unchanged.
        /// </summary>
        public void SelectTab(IndexWindowTab tab)
        {
            switch (tab)
            {
                case IndexWindowTab.TotalUsage:
                    tabTotalUsage.IsSelected = true;
                    break;
                case IndexWindowTab.Fragmentation:
                    tabFrag.IsSelected = true;
                    break;
                case IndexWindowTab.Unused:
                    tabUnused.IsSelected = true;
                    break;
                case IndexWindowTab.Missing:
                    tabMissing.IsSelected = true;
                    break;
                case IndexWindowTab.CurrentUsage:
                    tabCurrentUsage.IsSelected = true;
                    break;
            }
        }

        /// <summary>
        ///     Handles the MouseMove event for the XamGrid object.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Handle cursor icon changes
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        /// <summary>
        ///     Handles the MouseLeave event for the XamGrid object.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">The event data.</param>
        private void DataGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the default cursor that DataGrid_MouseMove may have changed to a hand.
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        #endregion

        #region Open Folder

        /// <summary>
        ///     Open the export folder in the file explorer
        /// </summary>
        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        #endregion
    }
}
