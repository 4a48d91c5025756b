/*
 * Code-behind for a tabbed SQL Server Reporting Services view whose DataContext is expected to be
 * an SsrsVM. The refresh buttons check HasSsrs, then run the load on a thread-pool task, either
 * through App.PriteZaServerProxy when App.IsConnectedToPriteZaService is true or through vm.Ssrs
 * itself, and rebind the grids on the UI thread. Clicking or keying in a grid copies the active
 * row's details into the text boxes below it, and the chosen subscription is kept in
 * vm.SelectedSubscription. The context menus share copy, select-all and export handlers that
 * communicate through App.GridCopyType.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using priteZaCommon.DTO;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel.Sql;

namespace quateRo.View.Sql
{
    public partial class Ssrs : UserControl
    {
        private bool _persistedLayoutLoaded;

        public Ssrs()
        {
            InitializeComponent();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The DataContext must already be an SsrsVM; if it is null, reading SqlServer throws
            // before the HasSsrs check.
            SsrsVM vm = (SsrsVM)this.DataContext;
            priteZaCommon.Model.Sql.SqlServer server = vm.SqlServer;
            if (server.HasSsrs)
            {
                RefreshData();
                return;
            }
            MessageBox.Show("SSRS Not Installed", "Error", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Async void, so callers cannot await it. Every exception after the busy flag is set is
        /// caught and only written to the debug output, so the indicator is always cleared.
        /// </summary>
        public async void RefreshData()
        {
            SsrsVM vm = (SsrsVM)this.DataContext;
            if (vm == null)
            {
                return;
            }
            BusyIndicator1.IsBusy = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // Three requests are made in sequence on one pool thread, each keyed by the
                    // server name, and the results replace the lists on vm.Ssrs.
                    await Task.Run(() =>
                    {
                        vm.Ssrs.SsrsExecutionList = App.PriteZaServerProxy.Service.RequestSsrsExecutions(vm.SqlServer.Name);
                        vm.Ssrs.SsrsSubscriptionList = App.PriteZaServerProxy.Service.RequestSsrsSubscriptions(vm.SqlServer.Name);
                        vm.Ssrs.SsrsActivesList = App.PriteZaServerProxy.Service.RequestSsrsActives(vm.SqlServer.Name);
                    });
                }
                else
                {
                    // Without the service, vm.Ssrs loads its data itself; the same three lists are
                    // then read below.
                    await Task.Run(() => vm.Ssrs.GetAllDatasets());
                }
                // After the await, the code is back on the UI thread. Clearing ItemsSource first
                // forces a rebind even when the list instance has not changed.
                dataGridSsrsExecutions.ItemsSource = null;
                dataGridSsrsExecutions.ItemsSource = (IEnumerable)vm.Ssrs.SsrsExecutionList;
                dataGridSsrsSubscriptions.ItemsSource = null;
                dataGridSsrsSubscriptions.ItemsSource = (IEnumerable)vm.Ssrs.SsrsSubscriptionList;
                dataGridSsrsActives.ItemsSource = null;
                dataGridSsrsActives.ItemsSource = (IEnumerable)vm.Ssrs.SsrsActivesList;
                // Three active reports, for example, give the title "Active Reports (3)". A null
                // list throws here, and the catch leaves the subscription row unbound.
                ActiveReportTitle.Text = "Active Reports (" + vm.Ssrs.SsrsActivesList.Count.ToString() + ")";
                // Runs after the subscriptions grid has been rebound, because it reads that grid's
                // ActiveItem and Rows.
                BindSelectedSubscriptionRow();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
            BusyIndicator1.IsBusy = false;
        }

        private void DataGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the default cursor once the pointer leaves a grid, undoing the cursor that
            // DataGrid_MouseMove may have set.
            this.Cursor = Cursors.Arrow;
        }

        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // UIHelper chooses the cursor from the element under the pointer, with the current
            // cursor passed in as well.
            this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
        }

        private void dataGridErrorLog_LayoutUpdated(object sender, EventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            // Clears any application-wide override cursor on every layout pass of this control.
            Mouse.OverrideCursor = null;
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SsrsVM vm = (SsrsVM)this.DataContext;
            if (vm != null)
            {
                SqlServerVMDt serverVm = vm.SqlServerVm;
                // Marks the owning server's view model as selected.
                serverVm.IsSelected = true;
            }
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // Copies using the copy type that the last Select All stored in App.GridCopyType.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Stores the result for the next Copy or Copy With Headers.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "ErrorLog", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "ErrorLog", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void DataGridSsrsExecutions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BindExecutionRow();
        }

        private void DataGridSsrsExecutions_KeyUp(object sender, KeyEventArgs e)
        {
            BindExecutionRow();
        }

        /// <summary>
        /// Shared by the actives and executions grids, but it always reads the active item of
        /// dataGridSsrsExecutions. If no row is active, the details text is left unchanged.
        /// </summary>
        private void BindExecutionRow()
        {
            if (dataGridSsrsExecutions.ActiveItem != null)
            {
                SsrsExecution execution = (SsrsExecution)dataGridSsrsExecutions.ActiveItem;
                if (execution.Parameters == null)
                {
                    ExecutionDetailsText.Text = "Parameters: none";
                    return;
                }
                // Decodes only %20, %2F and %3A and puts a space before each ampersand. For
                // example, "a=1&b=x%20y" becomes "a=1 &b=x y" on the line after "Parameters:".
                ExecutionDetailsText.Text = "Parameters: \n" + execution.Parameters.Replace("%20", " ").Replace("%2F", "/").Replace("%3A", ":").Replace("&", " &");
            }
        }

        private void RefreshSubs_Click(object sender, RoutedEventArgs e)
        {
            // Same precondition as Refresh_Click: a null DataContext throws here.
            SsrsVM vm = (SsrsVM)this.DataContext;
            priteZaCommon.Model.Sql.SqlServer server = vm.SqlServer;
            if (server.HasSsrs)
            {
                RefreshSubsData();
                return;
            }
            MessageBox.Show("SSRS Not Installed", "Error", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Reloads only the subscriptions, using BusyIndicator2. Unlike RefreshData, it does not
        /// rebind the selected row's text boxes afterward.
        /// </summary>
        public async void RefreshSubsData()
        {
            SsrsVM vm = (SsrsVM)this.DataContext;
            if (vm == null)
            {
                return;
            }
            BusyIndicator2.IsBusy = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    await Task.Run(() =>
                    {
                        vm.Ssrs.SsrsSubscriptionList = App.PriteZaServerProxy.Service.RequestSsrsSubscriptions(vm.SqlServer.Name);
                    });
                }
                else
                {
                    await Task.Run(() => vm.Ssrs.GetSubscriptions());
                }
                dataGridSsrsSubscriptions.ItemsSource = null;
                dataGridSsrsSubscriptions.ItemsSource = (IEnumerable)vm.Ssrs.SsrsSubscriptionList;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
            BusyIndicator2.IsBusy = false;
        }

        private void tabControlSsrs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// With no stored selection, the first row is chosen. Otherwise, when the list is
        /// non-empty, the grid's active item becomes the selection, and a null active item leaves
        /// the text boxes unchanged.
        /// </summary>
        public void BindSelectedSubscriptionRow()
        {
            SsrsVM vm = (SsrsVM)this.DataContext;
            if (vm.SelectedSubscription == null)
            {
                SelectFirstSubscriptionRow();
                return;
            }
            if (vm.Ssrs.SsrsSubscriptionList.Count > 0)
            {
                vm.SelectedSubscription = (SsrsSubscription)dataGridSsrsSubscriptions.ActiveItem;
                BindSubscriptionFields(vm.SelectedSubscription);
            }
        }

        /// <summary>
        /// On an empty list, nothing changes. Otherwise the first list element is made active,
        /// stored in the view model and its grid row is highlighted.
        /// </summary>
        public void SelectFirstSubscriptionRow()
        {
            SsrsVM vm = (SsrsVM)this.DataContext;
            if (vm.Ssrs.SsrsSubscriptionList.Count > 0)
            {
                dataGridSsrsSubscriptions.ActiveItem = vm.Ssrs.SsrsSubscriptionList[0];
                vm.SelectedSubscription = (SsrsSubscription)dataGridSsrsSubscriptions.ActiveItem;
                dataGridSsrsSubscriptions.Rows[0].IsSelected = true;
                BindSubscriptionFields(vm.SelectedSubscription);
            }
        }

        private void BindSubscriptionFields(SsrsSubscription sub)
        {
            // A null subscription keeps whatever status, parameters and match data were shown
            // before.
            if (sub == null)
            {
                return;
            }
            LastStatusText.Text = sub.LastStatus;
            ParametersText.Text = sub.Parameters;
            MatchDataText.Text = sub.MatchData;
        }

        private void DataGridSsrsSubscriptions_KeyUp(object sender, KeyEventArgs e)
        {
            // Keyboard navigation and mouse clicks both re-sync the selection and the detail text
            // boxes.
            BindSelectedSubscriptionRow();
        }

        private void DataGridSsrsSubscriptions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BindSelectedSubscriptionRow();
        }
    }
}
