/*
 * Shows analysed MySQL statements in a grid and, when a cell is clicked or a key is released over
 * the grid, fills a text pane and a plan control for the chosen statement. The view model comes
 * from DataContextChanged, and reload, cancel and plan lookup all go through that stored
 * reference. Grid handlers store a copy mode in App.GridCopyType before calling ShowQueryDetails.
 * The copy menu handlers read that mode back, so the last mouse or keyboard selection decides what
 * a later copy takes. The grid's column layout is loaded at most once per control when grid
 * persistence is enabled, and it is saved under the same key.
 */
using priteZaCommon;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Menus;
using Infragistics.Controls.Schedules;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using Infragistics.Windows.OutlookBar;
using Infragistics.Windows.Themes;

namespace quateRo.View.MySql
{
    /// <summary>
    /// Interaction logic for MySqlQueries.xaml
    /// </summary>
    public partial class MySqlQueries : UserControl, IExcelExportable
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only from DataContextChanged and null until a matching DataContext arrives, which is
        /// why Cancel_Click and DisplayNameText_MouseDown check it before use.
        /// </summary>
        private ViewModel.MySql.MySqlServerQueryAnalysisVmDt vm;
        private SqlQueriesRefreshType RefreshType;
        /// <summary>
        /// Holds the digest of the statement whose plan last loaded; it is assigned only after
        /// LoadPlan returns.
        /// </summary>
        private string _planHandle;
        private Stopwatch sw = new Stopwatch();

        public event EventHandler QueryScanStarted;
        public event EventHandler QueryScanComplete;
        /// <summary>
        /// Last statement taken from the grid's active item; it is kept when the grid has no active
        /// item, so a key press with nothing active shows the previous statement again.
        /// </summary>
        private priteZaCommon.Model.MySql.Dapper.MySqlStatementAnalysis _selectedSqlQuery;
        private string _currentPlanText;

        public MySqlQueries()
        {
            InitializeComponent();
            // Starts the text pane with a prompt that ShowQueryDetails replaces once a row is
            // chosen.
            Helper.ShowQueryText(StatementText, "Click above statement row",
                        true);
        }


        /// <summary>
        /// Reloads the analysis through the stored view model, so DataContextChanged must have
        /// supplied one first.
        /// </summary>
        public async Task Refresh(bool forceRefresh)
        {
            await vm.RefreshAnalysis();
        }

        /// <summary>
        /// Every grid event in this control resolves to DataGridAnalysis, so handlers named after
        /// other grids also read their row from it.
        /// </summary>
        private XamGrid GetCurrentGrid()
        {
            return DataGridAnalysis;
        }

        /// <summary>
        /// Clears both panes, then refills them from the active row or, with none, from the last
        /// selected statement; with neither, both panes stay empty.
        /// </summary>
        private async Task ShowQueryDetails()
        {
            App.AddFeatureUse($"{"MySql"} ShowQueryDetails");
            var dataGrid = GetCurrentGrid();

            // Clearing first means a failed lookup leaves no plan from the previously shown
            // statement.
            _currentPlanText = "";
            EstPlanControl1.ClearPlan();
            Helper.ShowQueryText(StatementText, "", true);

            // The direct cast expects every grid item to be a MySqlStatementAnalysis.
            var x = (priteZaCommon.Model.MySql.Dapper.MySqlStatementAnalysis)dataGrid.ActiveItem;
            if (x != null)
                _selectedSqlQuery = x;

            var row = _selectedSqlQuery;

            if (row != null)
            {
                try
                {
                    Helper.ShowQueryText(StatementText, row.query, true);

                    // Plan lookup goes through the activity view model of the parent server.
                    var act = vm.ParentServerVm.ActivityVm;

                    // Only the statement text and its database are set, so the session-detail
                    // lookup is driven by the analysed query rather than by a live session.
                    var ss = new priteZaCommon.Model.MySql.MySqlSession()
                    {
                        current_statement = row.query,
                        db = row.db
                    };
                    var plan = await act.GetSessionDetailAsync(ss);
                    EstPlanControl1.LoadPlan(plan);
                    _planHandle = row.digest;
                }
                catch (Exception exception)
                {
                    // A failure in the lookup or plan load is only written to debug output, and
                    // _planHandle then keeps its earlier digest.
                    Debug.WriteLine("Error updating sql: " + exception.Message);
                }
            }
            Debug.WriteLine("complete up exe plan deets " + sw.Elapsed.TotalMilliseconds);
        }


        public void ExportExcel()
        {
            var vm = this.DataContext as ViewModel.MySql.MySqlServerQueryAnalysisVmDt;
        }



        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse($"{"MySql"} RefreshButtonClick");
            // The reload is started without waiting for it, so the click handler returns straight
            // away.
            Refresh(true);
        }

        private void dataGridSlowQueries_KeyUp(object sender, KeyEventArgs e)
        {
            ShowQueryDetails();
        }

        private void dataGridSlowQueries_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject parObject = e.OriginalSource as DependencyObject;

            // Walks up from the clicked element to its enclosing CellControl, so clicks on headers
            // or empty grid space leave the shown statement unchanged.
            var cell = Infragistics.Windows.Utilities.GetAncestorFromType(parObject, typeof(CellControl), true) as CellControl;
            if (cell != null)
            {
                App.GridCopyType = GridClipboardCopyType.SelectedCells;
                Object rowData = cell.Cell.Row.Data;
                ShowQueryDetails();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Puts back the normal cursor that the grid mouse-move handlers may have changed.
            Cursor = System.Windows.Input.Cursors.Arrow;
            // The statement analysis has no cancel: the indicator is dropped and the fetch's rows
            // still arrive when it ends.
            if (vm != null)
                vm.IsBusy = false;
        }

        private void TabControlSqlStatements_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tab changes made while there is no context, or while the environment view model is
            // the DataContext, do not reload the analysis.
            if (this.DataContext == null || this.DataContext is ViewModel.EnvironmentVM)
                return;
            Refresh(false);
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (vm != null)
            {
                // Clicking the name marks the parent server view model as selected.
                vm.ParentServerVm.IsSelected = true;
            }
        }


        private void DataGridAnalysis_KeyUp(object sender, KeyEventArgs e)
        {
            // The copy mode is set before the details refresh, so a copy after a keyboard move
            // takes the selected cells.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails();
        }

        private void DataGridRecent_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject parObject = e.OriginalSource as DependencyObject;
            var cell = Infragistics.Windows.Utilities.GetAncestorFromType(parObject, typeof(CellControl), true) as CellControl;
            if (cell != null)
            {
                App.GridCopyType = GridClipboardCopyType.SelectedCells;
                ShowQueryDetails();
            }
        }

        private void DataGridRecent_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails();
        }

        private void DataGridExpensiveCpu_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails();
        }

        private void DataGridExpensiveCpu_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails();
        }

        private void DataGridExpensiveReads_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails();
        }

        private void DataGridExpensiveReads_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            ShowQueryDetails();
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // Copies from the grid that raised the menu, in whichever mode the last grid event or
            // Select All stored.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Stores the mode returned by GridSelectAll, so the next copy command uses it.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "SQL Queries", "csv");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }
        /// <summary>
        /// Guards LoadUi so the saved layout is applied at most once.
        /// </summary>
        private bool _persistedLayoutLoaded;

        public void LoadUi()
        {
            // The flag is set only when loading goes ahead, so a call made while persistence is
            // off does not block a later load once it is turned on.
            if (_persistedLayoutLoaded ||  !quateRo.Properties.Settings.Default.PersistGridUi)
                return;
            _persistedLayoutLoaded = true;
            // This key must match the one PersistUi saves under, or the saved layout is not found.
            App.LoadDataGridSettings(DataGridAnalysis, "dbqueries-slowest");
        }

        internal void PersistUi()
        {
            App.SaveDataGridSettings(DataGridAnalysis, "dbqueries-slowest");
        }
        private void DataGridAnalysis_MouseMove(object sender, MouseEventArgs e)
        {
            // The helper picks the cursor from the element under the mouse; MouseLeave resets it
            // to the arrow.
            this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
        }

        private void DataGridAnalysis_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void DataGridRecent_MouseMove(object sender, MouseEventArgs e)
        {
            this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
        }

        private void DataGridRecent_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void DataGridExpensiveCpu_MouseMove(object sender, MouseEventArgs e)
        {
            this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
        }

        private void DataGridExpensiveCpu_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void DataGridExpensiveReads_MouseMove(object sender, MouseEventArgs e)
        {
            this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
        }

        private void DataGridExpensiveReads_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void ExePlanTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext of any other type is ignored, and the previous view model stays in
            // place.
            if (e.NewValue is ViewModel.MySql.MySqlServerQueryAnalysisVmDt)
            {
                vm = (ViewModel.MySql.MySqlServerQueryAnalysisVmDt)e.NewValue;
            }
        }
    }
}
