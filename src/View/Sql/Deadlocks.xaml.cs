/*
 * A WPF control that lists the deadlocks held by its bound view model, renders the selected
 * deadlock's graph as a generated HTML page in a browser control, and shows the chosen process's
 * input buffer as query text. A refresh hides the browser, waits for the view model to reload,
 * then selects the first deadlock row. Selecting that row, or any click or key press on the
 * deadlock grid, runs LoadXml. LoadXml passes the active row to the view model, renders its graph,
 * and selects the first process row. Context-menu handlers copy or export grid contents through
 * shared UI helpers.
 */
using Infragistics.Controls.Grids;
using priteZaCommon.Vm;
using quateRo.ViewModel.Azure;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using quateRo.ViewModel;
using NLog;


namespace quateRo.View.Sql
{
    public partial class Deadlocks : IExcelExportable
    {
        /// <summary>
        /// Assigned only when the DataContext changes; LoadXml writes the selected deadlock into
        /// it, so a view model must be bound before any row is loaded.
        /// </summary>
        protected IDeadlocksVM Vm;

        public Deadlocks()
        {
            InitializeComponent();
        }

        public void UnbindControls()
        {
            foreach (var child in UIHelper.GetChildren(this, true))
            {
                UIHelper.UnbindGraphItemSource(child);
            }

            if (DataContext != null)
            {
                // Only the SQL Server view model's DataRefreshed subscription is detached, and
                // this happens before DataContext is cleared because afterwards the server object
                // can no longer be reached from here.
                if (DataContext is quateRo.ViewModel.Sql.SqlServerDeadlocksVM)
                {
                    var vm = (quateRo.ViewModel.Sql.SqlServerDeadlocksVM)DataContext;
                    if (vm.SqlServer != null)
                        ((quateRo.ViewModel.Sql.SqlServerDeadlocksVM)DataContext).SqlServer.DataRefreshed -=
                            HandleSqlServerRefresh;
                }

            }
            DataContext = null;
        }

        public void UpdateUi()
        {
            SetYAxis();
        }

        public async System.Threading.Tasks.Task RefreshDeadlocks()
        {
            var deadlockVm = (IDeadlocksVM)DataContext;

            // Clears the previous graph and hides the browser while the view model reloads; it is
            // shown again once the await completes.
            WebControlXml.Navigate((Uri)null);
            WebControlXml.Visibility = Visibility.Hidden;
           
            await deadlockVm.RefreshDeadlocks(30);
            WebControlXml.Visibility = Visibility.Visible;
            SetDefaultSelectedDeadlock();
        }

        public void SetDefaultSelectedDeadlock()
        {
            var deadlockVm = (IDeadlocksVM)DataContext;

            // Both counts are checked because the view model's collection can hold items before
            // the grid has rows; a null collection makes the comparison false and falls through to
            // clearing the browser.
            if (deadlockVm.DeadLocksCollection?.Count > 0 && DataGridDeadlocks.Rows.Count > 0)
            {
                // Sets ActiveItem as well as the row selection because LoadXml reads ActiveItem,
                // not the selection.
                DataGridDeadlocks.ActiveItem = DataGridDeadlocks.Rows[0].Data;
                DataGridDeadlocks.Rows[0].IsSelected = true;
                LoadXml();
            }
            else
            {
                WebControlXml.Navigate((Uri)null);
            }
        }

        public void ExportExcel()
        {
            var vm = DataContext as IDeadlocksVM;
        }

        private void dataGridDeadLocks_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key press resets the copy mode to selected cells and reloads from the active
            // row, so moving through the grid with the keyboard updates the graph.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            LoadXml();
        }

        private void LoadXml()
        {
            var deadlock = (Deadlock)DataGridDeadlocks.ActiveItem;
            // With no active row this stores null as the selected deadlock and skips rendering.
            Vm.SelectedDeadlock = deadlock;
            var xml = new XmlDocument();

            if (deadlock != null)
            {
                try
                {
                    // If either parse throws, the exception message only goes to debug output and
                    // the browser keeps whatever page it showed before.
                    xml.LoadXml(deadlock.Graph);
                    var result = XDocument.Parse(deadlock.Graph);
                    // XDocument.ToString yields indented XML, which is turned into HTML, written
                    // to a file under the "deadlock-xml" name, and opened by its returned path.
                    WebControlXml.Source = new Uri(Helper.WriteHtmlFile("deadlock-xml", ExePlanHelper.BuildDeadlockXmlHtml(result.ToString())));

                }
                catch (Exception ex)
                {
                    Debug.WriteLine( ex.Message);
                }
               
            }

            // Runs even when there is no deadlock or parsing failed, so the process grid still
            // gets a first-row selection.
            UIHelper.SelectFirstGridRow(DataGridProcesses, true);
        }

        private void UpdateDeadlockTextBox(TextBox sqlTb, DataGrid dg)
        {
            var row = ((Deadlock)dg.CurrentItem);
            if (row != null)
            {
                sqlTb.Text = row.Graph;
            }
        }

        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            return;
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            return;
        }

        public void HandleSqlServerRefresh(object sender, EventArgs e)
        {
            // The axis is only updated while the control is visible.
            if (IsVisible)
            {
                SetYAxis();
            }
        }

        public void SetYAxis()
        {
        }
        private void ErrorLogPermissionLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("DeadlockPermFixClick", null);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Starts the refresh without waiting for it; the handler returns at the first await.
            RefreshDeadlocks();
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
            // Stores the copy mode returned by select-all so later copy commands apply to the
            // whole grid.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }
        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Locks", "csv");
        }
        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Locks", "xlsx");
        }
        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void dataGridDeadLocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            LoadXml();
        }

        private void WebControlXml_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            Helper.HideScriptErrors(WebControlXml, true);
        }

        protected static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Debug.Write("Deadlocks1 unloaded");
        }

        private void TimeViewSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = (IDeadlocksVM)DataContext;

            if (vm != null)
            {
                // With no server name the historic range change is not forwarded.
                if (string.IsNullOrEmpty(vm.ServerName)) return;
                App.Mw.HistoricComboSelectionChange(sender, HistoryTab.Deadlocks, vm.ServerName, priteZaCommon.InstanceType.SqlServer);
            }
        }

        private void DataGridDeadlocks_MouseMove(object sender, MouseEventArgs e)
        {
            // The cursor depends on the element under the pointer; leaving the grid restores the
            // arrow.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void DataGridDeadlocks_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.Arrow;
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Vm = (IDeadlocksVM)e.NewValue;

            if (DBColumn == null) return;

            // The database column is shown by default and collapsed only for the Azure database
            // view model.
            DBColumn.Visibility = Visibility.Visible;
            if (e.NewValue is AzureDbDeadlocksVM)
            {
                DBColumn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Explicit interface member that forwards to the control's own Visibility.
        /// </summary>
        Visibility IExcelExportable.Visibility { get => Visibility; set => Visibility = value; }

        private void SelectProcess()
        {
            // Clears the text first, so a missing process or an empty input buffer leaves the box
            // blank rather than showing the previous process's query.
            Helper.ShowQueryText(DeadlockText, "", true);

            var process = (DlProcess)DataGridProcesses.ActiveItem;
            if (process == null) return;
            if (!string.IsNullOrEmpty(process.InputBuf))
                Helper.ShowQueryText(DeadlockText, process.InputBuf, true);
        }

        private void dataGridProcessess_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Mouse release and key press both re-read the active process row.
            SelectProcess();
        }

        private void dataGridProcesses_KeyDown(object sender, KeyEventArgs e)
        {
            SelectProcess();
        }
    }
}
