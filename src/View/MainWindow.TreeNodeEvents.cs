/*
 * Handles the main window's tree-node interactions: dragging server nodes between server groups,
 * context-menu commands on groups and on SQL Server, Azure, Postgres and MySQL nodes, and the
 * performance-tuning tree. A drag begins in the PreviewMouseLeftButtonDown handlers, which record
 * _mouseStartPoint. The shared DraggableServerPreviewMouseMove then compares the pointer against
 * that point and, once past the system drag threshold, wraps the node's view model under
 * "ServerVMFormat". ServerGroupVMNode_Drop reads that format and moves every selected tree item
 * into the target group. Most menu handlers read TreeViewDbExplorer.SelectedItems[0] and pass it
 * to Show... methods on the window. Group create, rename and delete show a warning instead when
 * App.ServiceRoleIsReader is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting.Contexts;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Infragistics.Controls.Menus;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.OutlookBar;
using Infragistics.Windows.Themes;
using priteZaCommon;
using priteZaCommon.Vm;
using priteZaCommon.Vm.Azure;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using NLog;
using HistoryInstanceDate = priteZaCommon.DTO.HistoryInstanceDate;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region "ServerGroup drag drop"
        
        /// <summary>
        /// moves the drag/dropped control server to the target group
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ServerGroupVMNode_Drop(object sender, DragEventArgs e)
        {
            // Only drops that carry the format set in DraggableServerPreviewMouseMove are handled;
            // any other drop on a group header does nothing.
            if (e.Data.GetDataPresent("ServerVMFormat"))
            {
                // The drop target must be a StackPanel whose DataContext is the target
                // ServerGroupVM; any other sender makes these casts throw.
                var p = (StackPanel)sender;
                var targetGroupVm = (ServerGroupVM)p.DataContext;

                // The items moved come from the tree's current selection, not from the drag
                // payload, so a multi-selection moves together. Copying them into a list gives a
                // fixed snapshot to loop over while the group Children collections below are
                // changed.
                var selectedItems = new List<object>();
                foreach (var selectedItem in TreeViewDbExplorer.SelectedItems)
                {
                    selectedItems.Add(selectedItem);
                }

                //change ownership/parent group in GUI.
                foreach (var controlObj in selectedItems)
                {
                    // Each selected item must be both an IControllableServerObjectVm and a
                    // TreeViewItemVM, or the casts throw.
                    var controllableTree = (IControllableServerObjectVm)controlObj;
                    // Children[0] of the enterprise view model is taken as the group header, and
                    // its children as the groups. The node is removed from whichever group holds
                    // it, so after the Add it sits under exactly one group. If it was already in
                    // the target group, it is removed and appended again at the end.
                    foreach (TreeViewItemVM serverGroupVm in EnvVm.EntVm.Children[0].Children)
                    {
                        var node = (TreeViewItemVM)controllableTree;
                        if (serverGroupVm.Children.Contains(node))
                        {
                            serverGroupVm.Children.Remove(node);
                        }
                    }
                    targetGroupVm.Children.Add((TreeViewItemVM)controllableTree);
                    // The new group name is saved for each item in turn, awaiting each save; the
                    // tree is refreshed once, after all items are saved.
                    await controllableTree.SaveServerGroup(targetGroupVm.GroupName);
                }
                await EnvVm.EntVm.Refresh();
            }
        }

        #endregion


        /// <summary>
        /// The start point is taken relative to the window (GetPosition(null)), the same frame the
        /// move handler uses, so the two points can be subtracted.
        /// </summary>
        private void SqlServerVMNode_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _mouseStartPoint = e.GetPosition(null);
        }

        private void SqlServerVMNode_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            //extracted this to a static method so other do drag drop's can use the same code
            DraggableServerPreviewMouseMove(sender, e);
        }

        /// <summary>
        /// Static so that SQL, Azure and Postgres nodes share one drag routine; it reads the start
        /// point left by whichever PreviewMouseLeftButtonDown handler ran last.
        /// </summary>
        private static void DraggableServerPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                var p = e.GetPosition(null);
                // Example: start (100,100) and current (103,110) give diff (-3,-10). With a
                // minimum drag distance of 4, |−10| > 4 on Y, so a drag starts even though X moved
                // only 3.
                var diff = _mouseStartPoint - p;

                // Moves while the left button is up never start a drag.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // The dragged element must be a Grid whose DataContext is the server view
                        // model; that view model becomes the drag payload.
                        var g = (System.Windows.Controls.Grid)sender;

                        //pass the whole server vm to the target service group
                        var controlableSqlServerVm = (IControllableServerObjectVm)g.DataContext;

                        var dragData = new DataObject("ServerVMFormat", controlableSqlServerVm);
                        // DoDragDrop runs the whole drag loop and returns only when the drag ends,
                        // so the drop handler runs before this call returns.
                        DragDrop.DoDragDrop(g, dragData, System.Windows.DragDropEffects.Move);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures, such as a failed cast, are logged and not rethrown, so a bad drag
                // leaves the window running.
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Azure nodes write the same shared start point as SQL nodes.
        /// </summary>
        private void AzureServerVMNode_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _mouseStartPoint = e.GetPosition(null);
        }

        private void AzureServerVMNode_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            //see SqlServerVMNode_PreviewMouseMove for notes
            DraggableServerPreviewMouseMove(sender, e);
        }

        #region droppable server group header
        private async void MenuItem_ServerGroupHeader_Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the server groups shown in the tree through App.
            await App.RefreshTreeViewServerGroups();
        }

        #endregion

        private void MenuItem_ServerGroupHeader_New_Click(object sender, RoutedEventArgs e)
        {
            // Users in the reader role get a warning and no dialog opens.
            if (App.ServiceRoleIsReader)
            {
                System.Windows.MessageBox.Show("You do not have permission to create server groups", "Permission Denied", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            var ctl = new NewServerGroup();
            ctl.ShowDialog();
        }

        #region droppable server group item
        private void MenuItem_ServerGroup_Rename_Click(object sender, RoutedEventArgs e)
        {
            if (App.ServiceRoleIsReader)
            {
                System.Windows.MessageBox.Show("You do not have permission to rename server groups", "Permission Denied", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            var menuItem = (MenuItem)sender;
            // The group comes from the menu item's DataContext, that is, the group the menu was
            // opened on, not from the tree selection.
            var serverGroupVm = (ServerGroupVM)menuItem.DataContext;
            var ctl = new RenameServerGroup(serverGroupVm);
            ctl.ShowDialog();
        }

        private async void MenuItem_ServerGroup_Refresh_Click(object sender, RoutedEventArgs e)
        {
            await App.RefreshTreeViewServerGroups();
        }

        private void MenuItem_ServerGroup_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (App.ServiceRoleIsReader)
            {
                System.Windows.MessageBox.Show("You do not have permission to delete server groups", "Permission Denied", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            var menuItem = (MenuItem)sender;
            var serverGroupVm = (ServerGroupVM)menuItem.DataContext;
            // Only an explicit Yes deletes the group; No or closing the box leaves it unchanged.
            var r = System.Windows.MessageBox.Show("Are you sure you want to delete " + serverGroupVm.GroupName + "?",
                              "Delete", System.Windows.MessageBoxButton.YesNo);
            if (r == System.Windows.MessageBoxResult.Yes)
            {
                EnvVm.EntVm.ServerGroupHeaderVM.DeleteGroup(serverGroupVm);
            }
        }
        #endregion

        private void RefreshPerfObjectsNodeMenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        private void TreeViewPerfObjects_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            App.AddFeatureUse("TreeVwPerf.NodeClk",null);
        }

        private void TreeViewPerfObjects_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The dashboard's details grid is bound to the newly selected perf node. A null
            // selection casts to null and is bound as null.
            PerfTuningDash1.GridNodeDetails.DataContext = (PerfTuningNodeVM)TreeViewPerfObjects.SelectedItem;
            ShowPerfTuningDashboard();
        }

        private async void RefreshPerfNodeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PerfTuningDash1.RefreshSchemas();
        }

        private void PerfServerVmTreeGrid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //update perf tune grid indexes tab 
            PerfTuningDash1.Vm.CurrentSelectedPerfTreeNode = (PerfTuningNodeVM)TreeViewPerfObjects.SelectedItem;
            // The perf node is set on the dashboard's view model before the dashboard is shown, so
            // the dashboard opens on that node.
            ShowPerfTuningDashboard();
        }

        private async void AnalyzePerfNodeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The node must be set before StartScan, which runs against the current node and is
            // awaited after the dashboard is shown.
            PerfTuningDash1.Vm.CurrentSelectedPerfTreeNode = (PerfTuningNodeVM)TreeViewPerfObjects.SelectedItem;
            ShowPerfTuningDashboard();
            await PerfTuningDash1.StartScan();
        }

        private void PerformanceTune_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // When the command comes from a tree item, the dashboard is first opened for that
            // item's server. The parameterless call below runs in either case.
            if (e.OriginalSource is MultiSelectTreeViewItem)
            {
                var serverVm = (TreeViewItemVM)((MultiSelectTreeViewItem)e.OriginalSource).DataContext;
                ShowPerfTuningDashboard(false, serverVm);
            }
            ShowPerfTuningDashboard();
           
        }

        private void PerformanceTune_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // The command is available only when the enterprise feature is on; otherwise
            // CanExecute stays false.
            if (App.IsEnterpriseEnabled())
            {
                e.CanExecute = true;
                return;
            }
            e.CanExecute = false;
        }

        private void MainWindow1_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized fires once the window handle exists, so the saved placement from
            // settings can be applied before the window is shown.
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.MainWindowPlacement);
        }

        private void MetricServersCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected item is used, and it must be a SqlServerVMDt.
            MetricsHub1.ShowSqlServer((SqlServerVMDt)e.AddedItems[0]);
        }

        #region dash menu events


        private void AzureCosts_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // The Azure costs command is always enabled.
            e.CanExecute = true;
        }

        private void AzureCosts_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            ShowAzureCosts();
        }

        #endregion

        private void TestLoginButton_Click(object sender, RoutedEventArgs e)
        {
        }

        #region context menu events

        private void TreeViewDbExplorer_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void TreeViewDbExplorer_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void XamMenuItem_Click(object sender, EventArgs e)
        {
        }


        private void XamMenuItem_PerformanceTune_Click(object sender, EventArgs e)
        {
            // Only the first selected item is used; a null entry returns without opening the
            // dashboard.
            var serverVm = (TreeViewItemVM)TreeViewDbExplorer.SelectedItems[0];
            if (serverVm == null)
            {
                Debug.WriteLine("wha!");
                return;
            }
            ShowPerfTuningDashboard(false, serverVm);
        }

        private void XamMenuItem_SqlServerPermissions_Click(object sender, EventArgs e)
        {
            // The runtime type name is compared as a string, so only exactly SqlServerVMDt passes
            // and a derived type is rejected. The permissions window opens on its Server tab.
            if (TreeViewDbExplorer.SelectedItems[0].GetType().Name != "SqlServerVMDt") return;
            var sqlServerVm = (SqlServerVMDt)TreeViewDbExplorer.SelectedItems[0];
            ShowSqlPermissions(sqlServerVm, global::quateRo.View.Sql.PermissionWindowTab.Server);
        }

        private async void XamMenuItem_GenerateSnapshot_Click(object sender, EventArgs e)
        {
            await ShowSnapshotReport();
        }

        private void MenuItemSqlServerMetricsHub_Click(object sender, EventArgs e)
        {
            ShowGlobalMetrics();
        }

        private async void XamMenuItem_SqlServerSettings_Click(object sender, EventArgs e)
        {
            await ShowSqlServerSettings();
        }

        private async void XamMenuItem_SqlServerConnectivityLog_Click(object sender, EventArgs e)
        {
            await ViewConnectivityLog();
        }

        private void XamMenuItem_StartStopSqlServer_Click(object sender, EventArgs e)
        {
            StartStopServer();
        }

        private void XamMenuItem_DisconnectSqlServer_Click(object sender, EventArgs e)
        {
            DisconnectServer();
        }

        #region "db globals"

        private void Grid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void Grid_SqlServerVM_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Right-clicking a server row marks its view model as selected, so the commands on the
            // context menu that follows apply to that server.
            Debug.WriteLine("Grid_SqlServerVM_PreviewMouseRightButtonDown so selecting grid item");
            ((SqlServerVMDt)((Grid)sender).DataContext).IsSelected = true;
        }

        #endregion

        #region "AzureDatabase"

        private void XamMenuItem_AzServer_ShowAzureCosts_Click(object sender, EventArgs e)
        {
            ShowAzureCosts();
        }
        private void XamMenuItem_AzServer_Disconnect_Click(object sender, EventArgs e)
        {
            DisconnectServer();
        }

        private void AzDb_PerfTune_Click(object sender, EventArgs e)
        {
            ShowPerfTuningDashboard();
        }

        private void XamMenuItem_AzDb_Permissions_Click(object sender, EventArgs e)
        {
            // The same exact type-name check is used, here for DesktopAzureDbVM; permissions open
            // on the DatabaseState tab.
            if (TreeViewDbExplorer.SelectedItems[0].GetType().Name != "DesktopAzureDbVM") return;
            var az = (DesktopAzureDbVM)TreeViewDbExplorer.SelectedItems[0];
            ShowAzureDbPermissions(az, global::quateRo.View.Azure.AzurePermissionWindowTab.DatabaseState);
        }

        private async void XamMenuItem_AzDb_SnapshotReport_Click(object sender, EventArgs e)
        {
            await ShowSnapshotReport();
        }

        private void XamMenuItem_AzDb_StartStop_Click(object sender, EventArgs e)
        {
            StartStopServer();
        }

        private async void XamMenuItem_AzDb_ConnLog_Click(object sender, EventArgs e)
        {
            await ViewConnectivityLog();
        }

        #endregion

        private void XamMenuItem_AzServer_ShowAzurePortal_Click(object sender, EventArgs e)
        {
            // Opens the Azure portal address with the system's default handler for it.
            System.Diagnostics.Process.Start("http://portal.azure.com");
        }

        private void MenuItem_ServerGroup_Settings_Click(object sender, RoutedEventArgs e)
        {
            ShowServerGroupSettings();
        }

        #endregion

        #region metrics usercontrol
        private void SelectAllDatesCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Checking "select all" marks every logged day as selected.
            foreach (var dte in InstanceLoggedDaysList)
            {
                dte.Selected = true;
            }
        }

        private void SelectAllDatesCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking clears the selection on every logged day.
            foreach (var dte in InstanceLoggedDaysList)
            {
                dte.Selected = false;
            }
        }
        #endregion

        private void AzServerGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Every server in the master list is deselected first, so only the right-clicked Azure
            // server stays selected.
            UnSelectServerNodes();
            ((AzureServerVM)((Grid)sender).DataContext).IsSelected = true;
        }

        private void UnSelectServerNodes()
        {
            foreach (var s in EnvVm.ServerVmsMasterList)
            {
                s.IsSelected = false;
            }
        }

        #region postgres
        private void PgServerVMNode_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            DraggableServerPreviewMouseMove(sender, e);
        }

        private void PgServerVMNode_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Postgres nodes write the same shared start point used by
            // DraggableServerPreviewMouseMove.
            _mouseStartPoint = e.GetPosition(null);
        }

        private void PgServerPermissions_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // The routed command reuses the menu handler, passing its ExecutedRoutedEventArgs as
            // plain EventArgs.
            XamMenuItem_PgServerPermissions_Click(sender, e);
        }

        private void XamMenuItem_PgServerPermissions_Click(object sender, EventArgs e)
        {
            // nameof gives the same exact type-name comparison as the SQL and Azure handlers.
            // Permissions open on the PgMonitor tab.
            if (TreeViewDbExplorer.SelectedItems[0].GetType().Name != nameof(PgServerVmDt)) return;
            var pgServerVmDt = (PgServerVmDt)TreeViewDbExplorer.SelectedItems[0];
            ShowPgPermissions(pgServerVmDt, global::quateRo.View.Pg.PgPermissionWindowTab.PgMonitor);
        }

        private async void MenuItem_AzDbSummary_Refresh_Click(object sender, EventArgs e)
        {
            // The first selected item is cast with no type check, so it must be a
            // DesktopAzureServerVM; its children are then reloaded.
            DesktopAzureServerVM o = (DesktopAzureServerVM)TreeViewDbExplorer.SelectedItems[0];
            await o.LoadChildren();
        }

        private void XamMenuItem_MySqlServerPermissions_Click(object sender, EventArgs e)
        {
            if (TreeViewDbExplorer.SelectedItems[0].GetType().Name != "MySqlServerVmDt") return;
            var serverVmDt = (MySqlServerVmDt)TreeViewDbExplorer.SelectedItems[0];
            // MySQL permissions open with the Postgres tab value PgMonitor.
            ShowMySqlPermissions(serverVmDt, global::quateRo.View.Pg.PgPermissionWindowTab.PgMonitor);
        }

        #endregion
    }


}
