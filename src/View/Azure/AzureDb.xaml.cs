/*
 * Code-behind for a WPF panel that shows one Azure database, with a DesktopAzureDbVM as its
 * DataContext. The charts get their data through XAML bindings. This code sets only the
 * connections chart's Y range, from the view model's ConnectionMin and ConnectionMax. That update
 * is queued on the dispatcher when the DataContext changes or when HandleDbRefresh fires. Menu and
 * combo handlers send the user to main-window views: history for a fixed time span on a chosen
 * tab, alert configuration or history for a named trigger, and the memory and permissions windows.
 * UnbindControls tears the panel down by clearing chart sources, detaching the refresh handler and
 * clearing the DataContext.
 */
using CommunityToolkit.Mvvm.Messaging;
using Infragistics.Controls.Charts;
using LogicNP;
using priteZaCommon;
using quateRo.ViewModel.Azure;
using NLog;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace quateRo.View.Azure
{
    /// <summary>Interaction logic for AzureDb.xaml</summary>
    public partial class AzureDb : UserControl
    {
        /// <summary>
        /// While true, UpdateYAxis leaves the axis alone. The flag is read when the queued work
        /// runs, not when UpdateYAxis is called.
        /// </summary>
        public bool DataBinding { get; set; }

        /// <summary>
        /// Set the first time UpdateYAxis applies a range and never cleared here, so forceRedraw is
        /// what picks the first branch after that.
        /// </summary>
        private bool hasEverHadGraphsBound;

        private double outlineBrightness = .4;

        /// <summary>
        /// Static, so every instance shares one logger, and each constructor assigns it again.
        /// UpdateShowBaseling writes caught exceptions to it.
        /// </summary>
        private static Logger _logger;

        public AzureDb()
        {
            InitializeComponent();
            // The logger is fetched after InitializeComponent, so any exception thrown while the
            // XAML loads happens before the shared logger is reassigned.
            _logger = NLog.LogManager.GetCurrentClassLogger();
        }

        public void UnbindGraphs()
        {
            // Walks the visuals that UIHelper.GetChildren returns for this control and has
            // UIHelper clear each one's graph item source, so the charts stop holding the view
            // model's lists.
            foreach (Visual vis in UIHelper.GetChildren(this, true))
            {
                UIHelper.UnbindGraphItemSource(vis);
            }
        }

        public void UnbindControls()
        {
            UnbindGraphs();
            // If the DataContext is null or some other type, no refresh handler is detached, but
            // the graphs are still unbound and the DataContext is still cleared.
            if (DataContext is DesktopAzureDbVM)
            {
                var vm = ((DesktopAzureDbVM)DataContext);
                // A database view model without a parent server has no server event to detach
                // from, so this step is skipped.
                if (vm.ParentAzureServerVM != null)
                    vm.ParentAzureServerVM.AzureServer.DataRefreshed -= HandleDbRefresh;
            }

            // Setting null raises DataContextChanged with a null NewValue, so
            // UserControl_DataContextChanged does not queue a Y-axis update for a panel being torn
            // down.
            DataContext = null;
        }

        /// <summary>
        /// forceRedraw only chooses which branch runs. Both branches copy the same ConnectionMin
        /// and ConnectionMax onto XmYAxisConnections.
        /// </summary>
        public void UpdateYAxis(bool forceRedraw = false)
        {
			// The work is queued on the dispatcher, so it runs after the caller returns, and does
			// nothing unless DataContext is still a DesktopAzureDbVM by then.
			_ = Dispatcher.BeginInvoke(new Action(() =>
			{


				// Both conditions are checked inside the queued action. A DataContext cleared by
				// UnbindControls before the action runs makes it a no-op.
				if (!DataBinding && DataContext is DesktopAzureDbVM)
				{
					// The charts take their lists from the view model through the XAML bindings;
					// each call resets the connections chart's Y range.
					if (forceRedraw || hasEverHadGraphsBound == false)
					{
						// After this first pass, later calls without forceRedraw take the else
						// branch, which applies the same range.
						hasEverHadGraphsBound = true;

						// The DataContext is cast again for each read. The pattern check above
						// guarantees the cast succeeds on the dispatcher thread.
						XmYAxisConnections.MinimumValue = ((DesktopAzureDbVM)DataContext).ConnectionMin;
						XmYAxisConnections.MaximumValue = ((DesktopAzureDbVM)DataContext).ConnectionMax;
					}
					else if (hasEverHadGraphsBound == true && DataBinding == false)
					{
						XmYAxisConnections.MinimumValue = ((DesktopAzureDbVM)DataContext).ConnectionMin;
						XmYAxisConnections.MaximumValue = ((DesktopAzureDbVM)DataContext).ConnectionMax;
					}
				}
			}));
		}

        /// <summary>
        /// Writes the bounds onto whichever axis is passed in, maximum first and then minimum.
        /// minInterval does not reach the axis in this method.
        /// </summary>
        public void SetYAxisProperties(NumericYAxis axis, double min, double max, int minInterval)
        {
            axis.MaximumValue = max;
            axis.MinimumValue = min;
        }

        /// <summary>
        /// Raised on the refreshing thread, so visibility is read on the UI thread; hidden panels
        /// skip the axis update. The handler is detached in UnbindControls.
        /// </summary>
        public void HandleDbRefresh(object sender, EventArgs e)
        {
            // Queued at Background priority, below input and rendering. UpdateYAxis then queues a
            // second item at the default priority, so the axis changes two dispatcher hops after
            // the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // IsVisible is read when the queued item runs. A panel hidden at that moment keeps
                // its old range until the next refresh or DataContext change.
                if (IsVisible)
                    UpdateYAxis();
            }), DispatcherPriority.Background);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link's absolute URI as a new process, so the system's handler for that
            // scheme opens it outside this app.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops WPF from also trying to navigate to the URI itself.
            e.Handled = true;
        }

        private void Expander_MouseEnter(object sender, MouseEventArgs e)
        {
            // A wait cursor set elsewhere is kept, so hovering the expander does not hide a busy
            // state.
            if (Cursor != Cursors.Wait)
                Cursor = Cursors.Hand;
        }

        private void Expander_MouseLeave(object sender, MouseEventArgs e)
        {
            // Setting null restores the inherited cursor, but again only when no wait cursor is
            // showing.
            if (Cursor != Cursors.Wait)
                Cursor = null;
        }

        private void ChartConnections_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// A new DataContext rebinds the charts through XAML; here only the Y range is refreshed.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null value, as set by UnbindControls, or any other type leaves the axis unchanged.
            if (e.NewValue is DesktopAzureDbVM)
                UpdateYAxis();
        }

        private void ChartConnections_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the right-click does not bubble past the chart to parent elements.
            e.Handled = true;
        }

        private void ChartConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void MenuItemSessions_Click(object sender, EventArgs e)
        {

        }

        private void MenuItemSessionsHour_Click(object sender, EventArgs e)
        {
            // The DataContext is cast straight to IHistoryLogger. A null DataContext passes
            // through as null, and any other non-implementing type throws InvalidCastException.
            App.Mw.ShowLastHour((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Queries);
        }

        private void MenuItemSessions12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Queries);
        }

        private void MenuItemSessionsDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Queries);
        }

        private void MenuItemSessionsWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Queries);
        }

        private void MenuItemMaxSessionConfig_Click(object sender, EventArgs e)
        {
            // The category and trigger-name pair must match a trigger known to the alerts view,
            // because SelectTrigger looks it up by these strings.
            ShowAlertConfig("Availability", "Maximum Connections");
        }

        private void MenuItemMaxSessionHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Maximum Connections");
        }

        private void MenuItemLongRunningConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Query", "Long Running Queries");
        }

        private void MenuItemLongRunningHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Long Running Queries");
        }

        private void MenuItemBlockingConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Query", "Blocking Processes");
        }

        private void MenuItemBlockingHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Blocking Processes");
        }

        private void TimeViewSelectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is treated as the resting entry. Choosing it does nothing except the reset
            // at the end.
            if (TimeViewSelectionCombo.SelectedIndex != 0)
            {
                // The item is cast to ComboBoxItem, so a combo filled with any other item type
                // throws here.
                var selection = (ComboBoxItem)TimeViewSelectionCombo.SelectedItem;
                if (selection.Content != null)
                {
                    App.AddFeatureUse($"AzDbTimeCombo ({selection.Content})");
                    // Casting a null DataContext gives null, which the next check catches. A
                    // non-null value of another type throws.
                    var azureDbVm = (DesktopAzureDbVM)DataContext;

                    if (azureDbVm != null)
                    {
                        var logManager = azureDbVm.LogManager;

                        // The chosen label and index are stored on the main window before the
                        // history view opens.
                        App.Mw.SelectedSqlHistoryTimeFrame = selection.Content.ToString();
                        App.Mw.SelectedSqlHistoryTimeFrameIndex = TimeViewSelectionCombo.SelectedIndex;
                        var instanceType = InstanceType.AzureSql;
                        // The instance name is what ShowHistory gets as its connection argument
                        // for the Azure SQL history.
                        var connectionString = azureDbVm.AzureDb.InstanceName;
                        // Labels are matched exactly. Any other text opens nothing, though the
                        // time frame was already stored above.
                        switch (selection.Content.ToString())
                        {
                            case "Last Hour":
                                // Example: "Last Hour" at 10:00 local time gives a span from 09:00
                                // to 10:00. DateTime.Now is read twice, so the end time is a few
                                // ticks later than the start plus one hour.
                                App.Mw.ShowHistory(connectionString, DateTime.Now.AddHours(-1), DateTime.Now, instanceType, HistoryTab.Server);
                                break;
                            case "Last 12 Hours":
                                App.Mw.ShowHistory(connectionString, DateTime.Now.AddHours(-12), DateTime.Now, instanceType, HistoryTab.Server);
                                break;
                            case "Last Day":
                                App.Mw.ShowHistory(connectionString, DateTime.Now.AddDays(-1), DateTime.Now, instanceType, HistoryTab.Server);
                                break;
                            case "Last Week":
                                App.Mw.ShowHistory(connectionString, DateTime.Now.AddDays(-7), DateTime.Now, instanceType, HistoryTab.Server);
                                break;
                            case "Custom":
                                // "Custom" opens the history view with no instance or span and
                                // leaves the choice to that view.
                                App.Mw.ShowHistory();
                                break;
                        }

                    }
                }
            }
            // Resetting to 0 raises SelectionChanged again. That pass skips the block and sets 0
            // once more, which raises no further event, so the combo can fire the same choice
            // again.
            TimeViewSelectionCombo.SelectedIndex = 0;
        }

        private void TimeViewSelection_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The warning is shown on mouse-down and the event is not marked handled, so the
            // dropdown still opens.
            if (!Helper.HasEnterpriseFeatures(App.EngineVersion))
                App.Mw.ShowEnterpriseLicenseWarning();
        }

        private void UpdateShowBaseling(bool flag)
        {
            try
            {
                // The setting is stored app-wide and saved before the view model is touched, so it
                // persists even when the DataContext is null.
                App.ShowHourBaseline = flag;
                App.SaveVolatileProperties();

                DesktopAzureDbVM vm = (DesktopAzureDbVM)DataContext;
                if (vm == null) return;

                // Any exception from saving or from the cast is logged and swallowed, leaving
                // DisplayAverages unchanged.
                vm.DisplayAverages = flag;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                _logger.Error(ex);
            }
        }

        private void MenuItemDashboardHour_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastHour((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Server);
        }

        private void MenuItemDashboard12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Server);
        }

        private void MenuItemDashboardDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Server);
        }

        private void MenuItemDashboardWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Server);
        }

        private void MenuItemMemory_Click(object sender, EventArgs e)
        {
            // Direct cast. A null DataContext throws NullReferenceException on the next line
            // instead of being skipped.
            DesktopAzureDbVM dbVm = (DesktopAzureDbVM)DataContext;
            dbVm.IsExpanded = true;
            // Looks up the child view model by its type-name string and casts it. A lookup that
            // returns null fails at the next line.
            var memVm = (AzureDbMemoryDesktopVM)Helper.GetAzureDbChildVm(dbVm, "AzureDbMemoryDesktopVM");
            memVm.IsExpanded = true;
            // The parent and child are expanded and selected before the memory view is shown.
            memVm.IsSelected = true;

            App.Mw.ShowAzureDbMemory(memVm);
        }

        private void MenuItemBufferHitRatioConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "Buffer Hit Ratio");
        }

        private void ShowAlertConfig(string category, string name)
        {
            // When the check returns true, nothing is selected or switched.
            if (App.Mw.WarnEnterpriseNotEnabled()) return;
            // The database's alert node is selected first, so the tab and trigger chosen next
            // apply to this database.
            ShowAlerts();
            App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
            App.Mw.Alerts1.SelectTrigger(category, name);
        }

        private void ShowAlerts()
        {
            // The DataContext is cast before the null check, so a DataContext of another type
            // throws instead of being skipped.
            var azureDbVm = (DesktopAzureDbVM)DataContext;
            if (azureDbVm != null)
                App.Mw.SelectAlertNode(azureDbVm);
        }

        private void MenuItemBufferHitRatioHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Buffer Hit Ratio");
        }

        private void ShowAlertHistory(string alertName)
        {
            if (App.Mw.WarnEnterpriseNotEnabled()) return;
            ShowAlerts();
            App.Mw.Alerts1.TabHistory.IsSelected = true;
            // The history is filtered by alert name only, so it depends on the node that
            // ShowAlerts selected.
            App.Mw.Alerts1.FilterHistory(alertName);
        }

        private void MenuItemPlanHitRatioConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "Plan Hit Ratio");
        }

        private void MenuItemPlanHitRatioHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Plan Hit Ratio");
        }

        private void MenuItemDeadlock_Click(object sender, EventArgs e)
        {
            // Only expands the database node. No deadlock view is opened here.
            DesktopAzureDbVM dbVm = (DesktopAzureDbVM)DataContext;
            dbVm.IsExpanded = true;
        }

        private void MenuItemDeadlockHour_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastHour((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlock12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlockDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlockWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Deadlocks);
        }

        private void MenuItemMaxCpuDtuConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("CPU", "Cpu %");
        }

        private void MenuItemMaxCpuDtuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Cpu %");
        }

        private void MenuItemMaxMemoryDtuConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "Memory %");
        }

        private void MenuItemMaxMemoryDtuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Memory %");
        }

        private void MenuItemMaxLogIoDtuConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "Write Log %");
        }

        private void MenuItemMaxLogIoDtuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Write Log %");
        }

        private void MenuItemMaxDataIoDtuConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "Data IO %");
        }

        private void MenuItemMaxDataDtuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Data IO %");
        }

        private void MenuItemMemoryWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Memory);
        }

        private void MenuItemMemoryDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Memory);
        }

        private void MenuItemMemory12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Memory);
        }

        private void MenuItemMemoryHour_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastHour((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Memory);
        }

        private void MenuItemWaitsHour_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastHour((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Waits);
        }

        private void MenuItemWaits12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Waits);
        }

        private void MenuItemWaitsDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Waits);
        }

        private void MenuItemWaitsWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((priteZaCommon.Vm.IHistoryLogger)DataContext, HistoryTab.Waits);
        }

        private void PermissionsLabel_Click(object sender, RoutedEventArgs e)
        {
            // The feature is recorded before the DataContext check, so a click with no view model
            // still counts.
            App.AddFeatureUse("SqlSrvrPermsHypalnk");

            DesktopAzureDbVM vm = (DesktopAzureDbVM)DataContext;
            if (vm != null)
            {
                // The permissions window opens on its DatabaseState tab for this view model.
                App.Mw.ShowAzureDbPermissions(vm, AzurePermissionWindowTab.DatabaseState);
            }
        }
    }
}
