/*
 * Code-behind for a WPF server view that scales its chart axes to the current data and sends its
 * context-menu, combo box and link actions to the main window. A DataContext change casts the new
 * context to PgServerVmDt, stores it in Vm and rescales the axes; HandleDbRefresh rescales again
 * while the control is visible. UpdateYAxis queues its work on the dispatcher, takes per-chart
 * maxima from the view model and sets each NumericYAxis to run from zero up to them. History menu
 * items cast DataContext to IHistoryLogger and open a time range on one HistoryTab. Alert menu
 * items go through ShowAlertConfig or ShowAlertHistory, which both pass the enterprise check
 * before selecting the alert node and a tab.
 */
using Infragistics.Controls.Charts;
using quateRo.ViewModel.Pg;
using priteZaCommon.Vm;
using quateRo;
using NLog;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using quateRo.View.Pg;

namespace quateRo.View.Oracle
{
    /// <summary>
    ///     Interaction logic for OracleServer.xaml
    /// </summary>
    public partial class OracleServer
    {
        public bool DataBinding { get; set; }

        private bool hasEverHadGraphsBound = false;

        /// <summary>
        /// Static, so it is shared by every instance, and each constructor call assigns it again
        /// from the current class logger; UpdateShowBaseling writes caught exceptions to it.
        /// </summary>
        private static Logger _logger;
        /// <summary>
        /// Set only in UserControl_DataContextChanged, so it stays null until a data context is
        /// assigned; UpdateYAxis, ShowAlerts, the time combo and the permissions link check it for
        /// null first.
        /// </summary>
        public PgServerVmDt Vm;

        private double outlineBrightness = 0.4;

        public OracleServer()
        {
            // Loads the XAML-defined elements, such as the axes and ChartConnections, which the
            // other methods read by field name.
            InitializeComponent();
            _logger = LogManager.GetCurrentClassLogger();
        }

        public void UnbindGraphs()
        {
            // UIHelper.GetChildren is called with true and each visual it yields is passed to
            // UnbindGraphItemSource.
            foreach (Visual item in UIHelper.GetChildren(this, true)) UIHelper.UnbindGraphItemSource(item);
        }

        public void UnbindControls()
        {
            // Graph item sources are detached first; only then is DataContext cleared.
            UnbindGraphs();
            DataContext = null;
        }

        public void UpdateYAxis(bool forceRedraw = false)
        {
            // BeginInvoke queues the work on the UI thread and returns at once, so the axes change
            // after the caller has continued; Vm is read when the queued action runs, not when it
            // is queued.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If no view model is set by the time the action runs, no legend or axis is
                // touched.
                if (Vm == null)
                    return;
                var maxTransaction = GetYAxisMax(Vm.ExecutionHistoryCol);
                var maxTransSec = GetYAxisMax(Vm.TransactionsSec);
                var maxSessTmIdle = GetYAxisMax(Vm.HistoryCol);
                var maxSessTmActive = GetYAxisMax(Vm.HistoryCol);
                var maxIndexLookups = GetYAxisMax(Vm.HistoryCol);
                var maxIndexScans = GetYAxisMax(Vm.HistoryCol);
                var maxTuplesIns = GetYAxisMax(Vm.HistoryCol);
                var maxTuplesUp = GetYAxisMax(Vm.HistoryCol);
                var maxTuplesDel = GetYAxisMax(Vm.HistoryCol);
                var maxTuplesFetch = GetYAxisMax(Vm.TuplesFetched);
                var maxTuplesReturn = GetYAxisMax(Vm.TuplesReturned);
                var maxTempBytes = GetYAxisMax(Vm.TempBytes);
                var maxBlocksEvict = GetYAxisMax(Vm.BlocksEvicted);
                var maxBlocksWrite = GetYAxisMax(Vm.BlocksWritten);
                var maxBlocksRead = GetYAxisMax(Vm.BlocksRead);
                var maxBlocksHit = GetYAxisMax(Vm.BlocksHit);
                var maxReads = GetYAxisMax(Vm.ReadsSec);
                var maxWrites = GetYAxisMax(Vm.WritesSec);
                var maxDeadlock = GetYAxisMax(Vm.DeadlocksCol);
                // The connections axis must fit the largest of four averages; for example all 3,
                // active 5, blocked 1 and blocking 0 give 5.
                var maxConnAvg = Math.Max(Vm.AvgConnectionsAll,
                    Math.Max(Vm.AvgConnectionsActive,
                        Math.Max(Vm.AvgConnectionsBlocked, Vm.AvgConnectionsBlocking)));

                // Legends are refreshed before any axis range is changed.
                UpdateLegends();

                // Reads and writes share one axis, so it takes the larger maximum; reads 120 and
                // writes 80 give a range of 0 to 120.
                SetYAxisProperties(XmYAxisIOs, 0, Math.Max(maxReads, maxWrites), 0);
                SetYAxisProperties(XmYAxisTransSec, 0, maxTransSec, 0);
                SetYAxisProperties(XmYAxisSessionTime, 0, Math.Max(maxSessTmIdle, maxSessTmActive), 0);
                SetYAxisProperties(XmYAxisBlockIo, 0, Math.Max(maxBlocksRead, maxBlocksHit), 0);
                // Three series share this axis, so nested Math.Max keeps the largest of the three.
                SetYAxisProperties(XmYAxisTuplesIn, 0, Math.Max(maxTuplesIns, Math.Max(maxTuplesUp, maxTuplesDel)), 0);
                SetYAxisProperties(XmYAxisTuplesOut, 0, Math.Max(maxTuplesFetch, maxTuplesReturn), 0);
                SetYAxisProperties(XmYAxisTempBytes, 0, maxTempBytes, 0);
                SetYAxisProperties(XmYAxisDeadlocks, 0, maxDeadlock, 0);
                // Small connection counts get a 0.7 gap between ticks and larger ones get none; a
                // maximum of 8 gives 0.7, a maximum of 25 gives 0.
                XmXAxisConnectionsTicks.Gap = maxConnAvg <= 10 ? 0.7 : 0;

                SetYAxisProperties(XmYAxisConnections, 0, maxConnAvg, 0);
                // Set after the connections axis range, and only the last call's forceRedraw value
                // stays in place.
                ChartConnections.ForceRedraw = forceRedraw;
            }));
        }

        /// <summary>
        /// Assigns the maximum before the minimum; every caller in this class passes zero for min.
        /// </summary>
        public void SetYAxisProperties(NumericYAxis axis, double min, double max, int minInterval)
        {
            axis.MaximumValue = max;
            axis.MinimumValue = min;
        }

        public void HandleDbRefresh(object sender, EventArgs e)
        {
            // Refresh events are ignored while the control is hidden, so hidden views do not
            // rescale.
            if (!IsVisible)
                return;
            UpdateYAxis();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link's absolute URI is handed to Process.Start; marking the event handled stops
            // WPF from also trying to navigate it.
            var ps = new ProcessStartInfo(e.Uri.AbsoluteUri);
            Process.Start(ps);
            e.Handled = true;
        }

        private void Expander_MouseEnter(object sender, MouseEventArgs e)
        {
            // A wait cursor is left alone so a busy state is not hidden by the hover cursor.
            if (Cursor != Cursors.Wait)
                Cursor = Cursors.Hand;
        }

        private void Expander_MouseLeave(object sender, MouseEventArgs e)
        {
            // Null makes the control fall back to its inherited cursor, again unless a wait cursor
            // is showing.
            if (Cursor != Cursors.Wait)
                Cursor = null;
        }
        private void ChartConnections_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }


        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A context of another type makes this cast throw InvalidCastException; a null context
            // is stored as null. The axes are then rescaled for the new model.
            Vm = (PgServerVmDt) DataContext;
            UpdateYAxis();
        }

        private void ChartConnections_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the right-click from routing on to parent elements.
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
            // DataContext must implement IHistoryLogger; the main window opens the last hour on
            // the Queries tab, and the 12-hour, day and week items below differ only in the range.
            App.Mw.ShowLastHour((IHistoryLogger) DataContext, HistoryTab.Queries);
        }

        private void MenuItemSessions12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((IHistoryLogger) DataContext, HistoryTab.Queries);
        }

        private void MenuItemSessionsDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((IHistoryLogger) DataContext, HistoryTab.Queries);
        }

        private void MenuItemSessionsWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((IHistoryLogger) DataContext, HistoryTab.Queries);
        }

        private void MenuItemMaxSessionConfig_Click(object sender, EventArgs e)
        {
            // Category and trigger name are passed as they appear in the alert configuration; the
            // history item passes only the name.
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
            // Index 0 is the resting entry. The method resets to it at the end, and that reset
            // raises this event again, which returns here without doing anything more.
            if (TimeViewSelectionCombo.SelectedIndex == 0)
                return;
            var item = (ComboBoxItem) TimeViewSelectionCombo.SelectedItem;
            if (item.Content != null)
            {
                // Feature usage is recorded for every non-null choice, even when Vm is null.
                App.AddFeatureUse($"AzDbTimeCombo ({item.Content?.ToString()})");

                if (Vm != null)
                {
                    var log = Vm.LogManager;
                    // The chosen text and index are saved on the main window before the combo box
                    // is reset.
                    App.Mw.SelectedSqlHistoryTimeFrame = item.Content.ToString();
                    App.Mw.SelectedSqlHistoryTimeFrameIndex = TimeViewSelectionCombo.SelectedIndex;
                    var iType = Vm.InstanceType;
                    var serverName = Vm.ServerModel.Name;

                    // Matches on the displayed text. Live only saves the choice, and text with no
                    // case opens nothing.
                    switch (item.Content.ToString())
                    {
                        case "Live":
                            break;
                        case "Last Hour":
                            // The range ends at DateTime.Now; Last Hour means from one hour before
                            // now until now, and Last Week is seven days.
                            App.Mw.ShowHistory(serverName, DateTime.Now.AddHours(-1), DateTime.Now, iType, HistoryTab.Server);
                            break;
                        case "Last 12 Hours":
                            App.Mw.ShowHistory(serverName, DateTime.Now.AddHours(-12), DateTime.Now, iType, HistoryTab.Server);
                            break;
                        case "Last Day":
                            App.Mw.ShowHistory(serverName, DateTime.Now.AddDays(-1), DateTime.Now, iType, HistoryTab.Server);
                            break;
                        case "Last Week":
                            App.Mw.ShowHistory(serverName, DateTime.Now.AddDays(-7), DateTime.Now, iType, HistoryTab.Server);
                            break;
                        case "Custom":
                            // Custom calls ShowHistory without arguments instead of passing a
                            // range.
                            App.Mw.ShowHistory();
                            break;
                    }
                }
            }

            // Runs whatever the branch taken, including a null Content or a null Vm, so the combo
            // box always goes back to its first entry.
            TimeViewSelectionCombo.SelectedIndex = 0;
        }

        private void TimeViewSelection_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only shows the warning and does not mark the event handled, so the combo box still
            // opens.
            if (Helper.HasEnterpriseFeatures(App.EngineVersion) == false)
                App.Mw.ShowEnterpriseLicenseWarning();
        }

        private void UpdateShowBaseling(bool flag)
        {
            // Stores the flag and persists the volatile properties; any exception is written to
            // debug output and the logger and is not rethrown.
            try
            {
                App.ShowHourBaseline = flag;
                App.SaveVolatileProperties();
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc);
                _logger.Error(exc);
            }
        }


        private void MenuItemDashboardHour_Click(object sender, EventArgs e)
        {
            // Same pattern as the query items, but opens the Server tab.
            App.Mw.ShowLastHour((IHistoryLogger) DataContext, HistoryTab.Server);
        }

        private void MenuItemDashboard12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((IHistoryLogger) DataContext, HistoryTab.Server);
        }

        private void MenuItemDashboardDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((IHistoryLogger) DataContext, HistoryTab.Server);
        }

        private void MenuItemDashboardWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((IHistoryLogger) DataContext, HistoryTab.Server);
        }


        private void MenuItemMemory_Click(object sender, EventArgs e)
        {
            // Sets IsExpanded on the view model.
            Vm.IsExpanded = true;
        }
        private void MenuItemBufferHitRatioConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "Buffer Hit Ratio");
        }

        private void ShowAlertConfig(string category, string name)
        {
            // When the enterprise warning applies, nothing is selected. Otherwise the alert node
            // is selected before the configure tab and trigger.
            if (App.Mw.WarnEnterpriseNotEnabled()) return;
            ShowAlerts();
            App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
            App.Mw.Alerts1.SelectTrigger(category, name);
        }

        private void ShowAlerts()
        {
            // When Vm is null no node is selected, but the callers still go on to select the alert
            // tab.
            if (Vm != null)
                App.Mw.SelectAlertNode(Vm);
        }

        private void MenuItemBufferHitRatioHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Buffer Hit Ratio");
        }

        /// <summary>
        ///     Selects Alert Tab
        ///     Selects History sub-tab
        ///     Sends alert name to the Alert.FilterHistory()
        /// </summary>
        /// <param name="alertName">Alert's display name</param>
        private void ShowAlertHistory(string alertName)
        {
            // Uses the same enterprise gate and node selection as ShowAlertConfig, then filters
            // history by the name alone.
            if (App.Mw.WarnEnterpriseNotEnabled()) return;
            ShowAlerts();
            App.Mw.Alerts1.TabHistory.IsSelected = true;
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
            // Sets the same IsExpanded flag as the memory item.
            Vm.IsExpanded = true;
        }

        private void MenuItemDeadlockHour_Click(object sender, EventArgs e)
        {
            // Opens the Deadlocks tab; the other three deadlock items differ only in the time
            // range.
            App.Mw.ShowLastHour((IHistoryLogger) DataContext, HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlock12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((IHistoryLogger) DataContext, HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlockDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((IHistoryLogger) DataContext, HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlockWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((IHistoryLogger) DataContext, HistoryTab.Deadlocks);
        }

        private void MenuItemMaxCpuDtuConfig_Click(object sender, EventArgs e)
        {
            // Each DTU pair uses one name for both config and history; the category differs (CPU,
            // Memory or Disk).
            ShowAlertConfig("CPU", "DTU Cpu %");
        }

        private void MenuItemMaxCpuDtuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("DTU Cpu %");
        }

        private void MenuItemMaxMemoryDtuConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "DTU Memory %");
        }

        private void MenuItemMaxMemoryDtuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("DTU Memory %");
        }

        private void MenuItemMaxLogIoDtuConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "DTU Write Log %");
        }

        private void MenuItemMaxLogIoDtuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("DTU Write Log %");
        }

        private void MenuItemMaxDataIoDtuConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "DTU Data IO %");
        }

        private void MenuItemMaxDataDtuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("DTU Data IO %");
        }


        private void MenuItemMemoryWeek_Click(object sender, EventArgs e)
        {
            // Memory history items use the Memory tab in week, day, 12-hour and hour order.
            App.Mw.ShowLastWeek((IHistoryLogger) DataContext, HistoryTab.Memory);
        }

        private void MenuItemMemoryDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((IHistoryLogger) DataContext, HistoryTab.Memory);
        }

        private void MenuItemMemory12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((IHistoryLogger) DataContext, HistoryTab.Memory);
        }

        private void MenuItemMemoryHour_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastHour((IHistoryLogger) DataContext, HistoryTab.Memory);
        }


        private void MenuItemWaitsHour_Click(object sender, EventArgs e)
        {
            // Waits history items follow the same pattern with the Waits tab.
            App.Mw.ShowLastHour((IHistoryLogger) DataContext, HistoryTab.Waits);
        }

        private void MenuItemWaits12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours((IHistoryLogger) DataContext, HistoryTab.Waits);
        }

        private void MenuItemWaitsDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay((IHistoryLogger) DataContext, HistoryTab.Waits);
        }

        private void MenuItemWaitsWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek((IHistoryLogger) DataContext, HistoryTab.Waits);
        }

        private void PermissionsLabel_Click(object sender, RoutedEventArgs e)
        {
            // The link click is recorded even with no view model; the permissions window opens on
            // the PgMonitor tab only when Vm is set.
            App.AddFeatureUse("PostgresPermsHypalnk");
            if (Vm != null)
                App.Mw.ShowPostgresPermissions(Vm, PgPermissionWindowTab.PgMonitor);
        }
    }
}
