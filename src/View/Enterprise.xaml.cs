/*
 * Drives a WPF enterprise dashboard: summary tiles coloured by alert, job, session and online
 * counts, three charts of the busiest servers, an hourly alert-count chart, and grids of current,
 * uncleared and historic alerts with side property panels. The constructor fetches the tile
 * brushes, restores the saved tile layout and takes the main window's data context.
 * UserControl_DataContextChanged caches that context as _vm for GetAlertsHistory and the hourly
 * chart, while most other methods cast DataContext afresh. Refresh, UpdateUI and the minute
 * handler pull data from the view model and apply it on the dispatcher thread. Grid clicks and key
 * presses fill the property panels, whose buttons and context menus pass the chosen alert on to
 * performance history, trigger configuration, session activity or its link.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Infragistics.Collections;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Layouts;
using Infragistics.Controls.Menus;
using Infragistics.Persistence;
using Infragistics.Windows.DataPresenter;
using priteZaCommon;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure.AzureDbActivity;
using quateRo.ViewModel.Sql;
using Trigger = priteZaCommon.DTO.Trigger;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for Enterprise.xaml
    /// </summary>
    public partial class Enterprise : UserControl
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set on every context menu opening to the cell under the pointer, or to null when there
        /// is none. OpenJiraLinkFromLastClickedCell reads it later, so it still holds the last
        /// clicked cell after the menu closes.
        /// </summary>
        private CellControl clickedCellControl;
        /// <summary>
        /// Filled only by PopulateTriggerFilterList, which appends without clearing, so a second
        /// call repeats "All" and every trigger name.
        /// </summary>
        public List<string> TriggerFilterList = new List<string>();
        /// <summary>
        /// How many instances each top-server chart shows. BindTopGraphs writes Series[0] up to
        /// Series[count - 1], so every top chart must declare at least this many series. Otherwise
        /// the indexer throws, and the catch there stops the remaining charts.
        /// </summary>
        private int _topServerCount = 3;
        /// <summary>
        /// Factor handed to UIHelper.SetBrightness in Enterprise_Loaded, which derives each series
        /// outline from that series' own fill brush.
        /// </summary>
        private double _outlineBrightness = 0.6;
        /// <summary>
        /// Becomes true in Enterprise_OnLoaded; until then, selecting the instances tab or the
        /// current-alerts tab records no feature use.
        /// </summary>
        private bool _pageLoaded;
        private MainWindow _mainWindow;
        /// <summary>
        /// Assigned only in UserControl_DataContextChanged when the new context is an EnterpriseVm,
        /// and never reset. While it is null, GetAlertsHistory returns without loading anything.
        /// </summary>
        private EnterpriseVm _vm;
        /// <summary>
        /// Looked up once in the constructor from resources and handed by UpdateUI to the view
        /// model's tile background properties.
        /// </summary>
        private Brush RedTileBrush;
        private Brush GreenTileBrush;
        private Brush OrangeTileBrush;
        /// <summary>
        /// Trigger cache for historic alerts whose Trigger is null. BindHistoricAlertPropertyPanel
        /// refetches it from the view model while it holds fewer than 10 entries.
        /// </summary>
        protected List<Trigger> _triggerLookupList = new List<Trigger>();
        public Enterprise(MainWindow mainWindow)
        {
            // Named elements and resources are available only after InitializeComponent, so every
            // line below depends on it running first.
            InitializeComponent();
            // FindResource throws when a key is absent, so these three brush keys must exist in
            // this control's or the application's resources.
            RedTileBrush = (Brush)this.FindResource("RedTileBrush");
            GreenTileBrush = (Brush)this.FindResource("GreenTileBrush");
            OrangeTileBrush = (Brush)this.FindResource("OrangeTileBrush");
            ServiceConnectionLabel.Text = App.AppTitleShort + " Service:";
            _mainWindow = mainWindow;

            // When the enterprise feature is off, the status panel is collapsed and takes no
            // layout space.
            if (App.IsEnterpriseEnabled())
            {
                EnterpriseStatusPanel.Visibility = Visibility.Visible;
            }
            else
            {
                EnterpriseStatusPanel.Visibility = Visibility.Collapsed;
            }

            this.Loaded += Enterprise_Loaded;
            // The saved layout is restored before the control is shown. A missing file keeps the
            // XAML layout, and a failure is only logged.
            LoadTileLayout();
            // The control shares the main window's data context. The methods below cast it to
            // EnterpriseVm, so it must be one for the charts, tiles and alert grids to fill.
            this.DataContext = App.Mw.DataContext;
        }

        /// <summary>
        /// runs when the control is loaded.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Enterprise_Loaded(object sender, RoutedEventArgs e)
        {
            // Each outline is computed from its series' fill brush with factor _outlineBrightness,
            // so changing a fill colour in XAML changes its outline too. This runs on Loaded,
            // after the XAML brushes are in place.
            SeriesTransTile.Outline = UIHelper.SetBrightness(SeriesTransTile.Brush, _outlineBrightness);
            SeriesTrans2Tile.Outline = UIHelper.SetBrightness(SeriesTrans2Tile.Brush, _outlineBrightness);
            SeriesTrans3Tile.Outline = UIHelper.SetBrightness(SeriesTrans3Tile.Brush, _outlineBrightness);
            SeriesCpuTile.Outline = UIHelper.SetBrightness(SeriesCpuTile.Brush, _outlineBrightness);
            SeriesIo1Tile.Outline = UIHelper.SetBrightness(SeriesIo1Tile.Brush, _outlineBrightness);
            SeriesIo2Tile.Outline = UIHelper.SetBrightness(SeriesIo2Tile.Brush, _outlineBrightness);
            SeriesIo3Tile.Outline = UIHelper.SetBrightness(SeriesIo3Tile.Brush, _outlineBrightness);
        }

        /// <summary>
        /// This is used to select and activate the enterprise dashboard
        /// showing the requested alert in the alert history.
        /// </summary>
        /// <returns></returns>
        public async Task ShowRequestedAlertId()
        {
            try
            {
                // Without a requested id there is nothing to show; this early return also skips
                // the reset at the end of the method.
                if (!App.RequestedAlertId.HasValue)
                {
                    return;
                }

                var alertid = App.RequestedAlertId.Value;
                _logger.Info($"alertid{alertid}");
                // History is loaded first because the requested alert is looked up in
                // _vm.AlertHistoryCollection, which GetAlertsHistory fills.
                await GetAlertsHistory();
                var alert = _vm.AlertHistoryCollection.FirstOrDefault(x => x.AlertId == alertid);
                // When the id is not in the loaded history, this return skips the final line, so
                // App.RequestedAlertId stays set and the next call retries, for example on the
                // next DataContext change. Only a found alert or a logged exception clears it.
                if (alert == null)
                {
                    return;
                }

                // The window, tab and grid work is queued on this control's dispatcher, since
                // those elements may only be touched from the UI thread that owns them.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    // The first entry of the application's open windows is shown, activated and
                    // focused before the dashboard is switched to.
                    Window window = Application.Current.Windows[0];
                    _logger.Info("in invoke");
                    window.Show();
                    window.Activate();
                    window.Focus();
                    App.Mw.ShowEnterpriseDashboard();
                    // Index 3 is a fixed position in TabControl1, so reordering its tabs in XAML
                    // changes which tab this opens.
                    TabControl1.SelectedIndex = 3;
                    // ActiveItem is set first because BindHistoricAlertPropertyPanel reads its
                    // alert from DataGridHistoricAlerts.ActiveItem.
                    DataGridHistoricAlerts.ActiveItem = alert;
                    BindHistoricAlertPropertyPanel();
                    // Rows are matched by reference to the alert found above. The matching row is
                    // selected, its first cell is made active and scrolled into view, and the loop
                    // stops at the first match.
                    foreach (Row row in DataGridHistoricAlerts.Rows)
                    {
                        if (row.Data == alert)
                        {
                            row.IsSelected = true;
                            DataGridHistoricAlerts.ActiveCell = row.Cells[0];
                            DataGridHistoricAlerts.ScrollCellIntoView(row.Cells[0]);
                            break;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Reached after a successful display or a logged exception, so the same request is not
            // shown twice.
            App.RequestedAlertId = null;
        }

        private void themeChangeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Rebinds the top server graphs on the minute refresh.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void HandleMinuteRefresh(object sender, EventArgs e)
        {
            // BindTopGraphs touches chart controls, so it is queued on the application dispatcher.
            // It catches and logs its own exceptions, which matters because this handler is async
            // void.
            await Application.Current.Dispatcher.InvokeAsync(BindTopGraphs);
        }

        public void UnbindGraphs()
        {
        }

        /// <summary>
        /// Binds the top servers charts for cpu, io and transactions
        /// to the histories held in the view model.
        /// </summary>
        private void BindTopGraphs()
        {
            try
            {
                // A DataContext that is not an EnterpriseVm throws here, and the catch below logs
                // it, leaving all charts as they were.
                var vm = (EnterpriseVm)this.DataContext;

                // Makes sure the current-alerts grid has an active alert before the charts are
                // rebound.
                BindCurrentGrid();
                // Top instances by CPU percent, highest first. With only two instances, Take
                // returns two, so Series[2] keeps whatever it was bound to before; nothing here
                // clears it.
                var instances = vm.ListEnterpriseInstances.OrderByDescending(x => x.PcCpu).Take(_topServerCount).ToList();
                UnbindGraphs();

                if (instances.Count > 0)
                {
                    var idx = 0;
                    foreach (var inst in instances)
                    {
                        // The history dictionaries are keyed by instance name. A missing name
                        // throws KeyNotFoundException, and an empty history makes First or Last
                        // throw. Either one also stops the IO and transaction charts, because the
                        // catch wraps the whole method.
                        var firstVal = vm.ServersCpuHistories[inst.InstanceName].First();
                        var lastVal = vm.ServersCpuHistories[inst.InstanceName].Last();
                        // Rank decides the series. With CPU at 80, 40 and 20 percent, the 80
                        // percent instance goes to Series[0], 40 to Series[1] and 20 to Series[2],
                        // and each series title puts the instance name in the shared legend.
                        ChartTop5CpuTile.Series[idx].ItemsSource = vm.ServersCpuHistories[inst.InstanceName];
                        ChartTop5CpuTile.Series[idx].Title = inst.InstanceName;
                        ChartTop5CpuTile.Series[idx].Legend = TopCpuLegendTile;
                        idx++;
                    }

                    // The x axis takes its categories from the top-ranked instance's history, so
                    // every series in this chart is laid out against that one set of points.
                    XmXAxisTop5CpuTile.ItemsSource = vm.ServersIoHistories[instances[0].InstanceName];
                }

                // Same ranking, but by IO per second, so this chart can pick different instances
                // than the CPU chart, or a different order.
                var instances2 = vm.ListEnterpriseInstances.OrderByDescending(x => x.IosSec).Take(_topServerCount).ToList();
                if (instances2.Count > 0)
                {
                    var idx = 0;
                    foreach (var inst in instances2)
                    {
                        var firstVal = vm.ServersIoHistories[inst.InstanceName].First();
                        var lastVal = vm.ServersIoHistories[inst.InstanceName].Last();
                        // ItemsSource is cleared before it is set so the chart sees a change even
                        // when the same collection object is assigned again. Assigning the same
                        // object on its own would not raise a property change.
                        ChartTop5IoTile.Series[idx].ItemsSource = null;
                        ChartTop5IoTile.Series[idx].ItemsSource = vm.ServersIoHistories[inst.InstanceName];
                        ChartTop5IoTile.Series[idx].Title = inst.InstanceName;
                        ChartTop5IoTile.Series[idx].Legend = TopIoLegendTile;
                        idx++;
                    }

                    XmXAxisTop5IoTile.ItemsSource = vm.ServersIoHistories[instances[0].InstanceName];
                }

                // Ranking by transactions per second. Unlike the two loops above, this one does
                // not call First or Last, so an empty history does not throw here.
                var instances3 = vm.ListEnterpriseInstances.OrderByDescending(x => x.TransSec).Take(_topServerCount).ToList();
                if (instances3.Count > 0)
                {
                    var idx = 0;
                    foreach (var inst in instances3)
                    {
                        ChartTop5TransTile.Series[idx].ItemsSource = null;
                        ChartTop5TransTile.Series[idx].ItemsSource = vm.ServersTransHistories[inst.InstanceName];
                        ChartTop5TransTile.Series[idx].Title = inst.InstanceName;
                        ChartTop5TransTile.Series[idx].Legend = TopTransLegendTile;
                        idx++;
                    }

                    XmXAxisTop5TransTile.ItemsSource = vm.ServersTransHistories[instances[0].InstanceName];
                }

                // Called last because it reads the ItemsSource of every series bound above to
                // scale the IO and transaction y axes.
                SetYAxis();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public async Task UpdateUI()
        {
            // All view model reads and brush writes run inside one dispatcher callback. An
            // exception there is logged inside the callback, so the awaiting caller never sees it.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var vm = (EnterpriseVm)this.DataContext;
                    // The header shows the live count, for example "Current Alerts (4)" when
                    // CurrentAlertsCollection holds four alerts.
                    TabCurrent.Header = "Current Alerts (" + vm.CurrentAlertsCollection.Count + ")";

                    // Each tile follows the same rule: green at a count of zero, red or orange
                    // above it. Major alerts and offline instances turn red; minor alerts, offline
                    // databases, blocking sessions and failed jobs turn orange. A MajorAlertCount
                    // of 2 with a MinorAlertCount of 0 gives a red major tile and a green minor
                    // tile.
                    if (vm.MajorAlertCount > 0)
                    {
                        vm.MajorAlertsBgBrush = RedTileBrush;
                    }
                    else
                    {
                        vm.MajorAlertsBgBrush = GreenTileBrush;
                    }

                    if (vm.MinorAlertCount > 0)
                    {
                        vm.MinorAlertsBgBrush = OrangeTileBrush;
                    }
                    else
                    {
                        vm.MinorAlertsBgBrush = GreenTileBrush;
                    }

                    if (vm.DbOfflineCount > 0)
                    {
                        vm.DbOnlineBgBrush = OrangeTileBrush;
                    }
                    else
                    {
                        vm.DbOnlineBgBrush = GreenTileBrush;
                    }

                    if (vm.InstancesOfflineCount > 0)
                    {
                        vm.InstancesOnlineBgBrush = RedTileBrush;
                    }
                    else
                    {
                        vm.InstancesOnlineBgBrush = GreenTileBrush;
                    }

                    if (vm.BlockingSessionCount > 0)
                    {
                        vm.BlockingSessionsBgBrush = OrangeTileBrush;
                    }
                    else
                    {
                        vm.BlockingSessionsBgBrush = GreenTileBrush;
                    }

                    if (vm.FailedJobCount > 0)
                    {
                        vm.FailedJobsBgBrush = OrangeTileBrush;
                    }
                    else
                    {
                        vm.FailedJobsBgBrush = GreenTileBrush;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            });
        }

        /// <summary>
        /// Refreshes the dashboard
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async void HandleRefresh(object sender, EventArgs e)
        {
            // Recolours the tiles from the view model's current counts without asking the view
            // model to reload.
            await UpdateUI();
        }

        /// <summary>
        /// refresher
        /// </summary>
        /// <returns></returns>
        public async Task Refresh()
        {
            var vm = (EnterpriseVm)this.DataContext;
            // The view model reloads before UpdateUI runs, so the tile colours and header count
            // reflect the new data.
            await vm.Refresh();
            await UpdateUI();
        }

        /// <summary>
        /// Sets the range on the y axis for the IO and transactions tiles.
        /// </summary>
        private void SetYAxis()
        {
            // The direct cast throws for a DataContext of another type, while a null context takes
            // the return below.
            EnterpriseVm vm = (EnterpriseVm)this.DataContext;

            if (vm == null)
            {
                return;
            }

            if (ChartTop5IoTile.Series == null)
            {
                return;
            }

            if (XmYAxisTop5IoTile == null)
            {
                return;
            }

            // The axis never drops below 5, so a chart of zeros or small values still gets a
            // usable range.
            double maxValue = 5;
            foreach (Series series in ChartTop5IoTile.Series)
            {
                var src = series.ItemsSource;
                // One series without an ItemsSource ends the whole method, leaving both the IO and
                // the transaction maxima unchanged. This happens, for example, after ClearGraphs.
                if (src == null)
                {
                    return;
                }

                // Each item is cast to KeyValuePair<DateTime, double?>. A source holding another
                // item type throws, and BindTopGraphs' catch logs it.
                foreach (KeyValuePair<DateTime, double?> kp in src)
                {
                    // A point raises the maximum to 110 percent of itself, compared against the
                    // maximum already padded. Points 3, 8, 6 and 9 give 5, then 8.8, then 8.8
                    // again since 6 is lower, then 9.9. A null value compares false and is
                    // skipped.
                    if (kp.Value > maxValue)
                    {
                        maxValue = (double)(kp.Value * 1.1);
                    }
                }
            }

            XmYAxisTop5IoTile.MaximumValue = maxValue;

            if (ChartTop5TransTile.Series == null)
            {
                return;
            }

            if (XmYAxisTop5TransTile == null)
            {
                return;
            }

            // The floor is reset, so the transaction axis is scaled only from its own series and
            // not from the IO maximum above.
            maxValue = 5;
            foreach (Series series in ChartTop5TransTile.Series)
            {
                var src = series.ItemsSource;
                if (src == null)
                {
                    return;
                }

                foreach (KeyValuePair<DateTime, double?> kp in src)
                {
                    if (kp.Value.HasValue && kp.Value > maxValue)
                    {
                        maxValue = kp.Value.Value * 1.1;
                    }
                }
            }

            XmYAxisTop5TransTile.MaximumValue = maxValue;
        }

        /// <summary>
        /// Marks the record of the clicked DataRecordPresenter as selected; the sender is expected
        /// to be one.
        /// </summary>
        private void Alert_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (sender as DataRecordPresenter).Record.IsSelected = true;
        }

        private void DataGridAllInstances_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void SaveHistoricAlert_Click(object sender, RoutedEventArgs e)
        {
            // The panel's DataContext is the alert bound by BindHistoricAlertPropertyPanel;
            // nothing is saved while no alert has been bound.
            if (HistoricAlertPropertyGrid.DataContext != null)
            {
                if (HistoricAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    Alert al = (Alert)HistoricAlertPropertyGrid.DataContext;
                    // Saving goes through the view model taken from DataContext; when that is
                    // null, the alert is not saved.
                    SaveAlert(al);
                }
            }
        }

        private async void BtnRefreshHistory_Click(object sender, RoutedEventArgs e)
        {
            await GetAlertsHistory();
        }

        private void btnHistoricAlertPerfData_Click(object sender, RoutedEventArgs e)
        {
            // The string is a feature-use tag recorded by App.AddFeatureUse; the button and grid
            // handlers in this control each record their own tag.
            App.AddFeatureUse("EntHistPerfDataCli");
            // ShowPerfData checks that the panel's context is an Alert before opening the
            // performance history around the alert's start time.
            ShowPerfData(HistoricAlertPropertyGrid);
        }

        private void btnHistoricAlertConfigure_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("HistAlConfCli");
            if (HistoricAlertPropertyGrid.DataContext != null)
            {
                if (HistoricAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    Alert al = (Alert)HistoricAlertPropertyGrid.DataContext;
                    App.Mw.ShowTriggerConfigForAlert(al);
                }
            }
        }

        private void btnHistoricAlertOccurances_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("HistAlFilter");
            if (HistoricAlertPropertyGrid.DataContext != null)
            {
                if (HistoricAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    Alert al = (Alert)HistoricAlertPropertyGrid.DataContext;
                }
            }
        }

        /// <summary>
        /// Fills the historic property panel from DataGridHistoricAlerts.ActiveItem. A missing
        /// Trigger is looked up by name in _triggerLookupList and stored on the alert. The
        /// description line is shown only for a trigger with a non-empty description, and the link
        /// button only when JiraUrl is set. Any exception is logged, and the panel keeps whatever
        /// had been set before it.
        /// </summary>
        private void BindHistoricAlertPropertyPanel()
        {
            if (DataGridHistoricAlerts.ActiveItem != null)
            {
                try
                {
                    Alert selectedAlert = (Alert)DataGridHistoricAlerts.ActiveItem;
                    HistoricAlertPropertyGrid.DataContext = selectedAlert;
                    HistoricTriggerName.Text = selectedAlert.Name;
                    HistoricAlertDescriptionText.Visibility = Visibility.Collapsed;
                    if (selectedAlert.Trigger == null)
                    {
                        // The cache is refetched while it holds fewer than 10 triggers. With 4
                        // distinct triggers, every bind asks the view model again, while a list of
                        // 10 or more is kept for the life of the control.
                        if (_triggerLookupList.Count < 10)
                        {
                            EnterpriseVm vm = (EnterpriseVm)this.DataContext;
                            if (vm != null)
                            {
                                _triggerLookupList = vm.GetDistinctTriggers().ToList();
                            }
                        }

                        // The loop does not stop at a match, so if two triggers share the alert's
                        // name, the later one wins. The trigger is written onto the alert, so the
                        // next bind of the same alert skips this lookup.
                        foreach (Trigger t in _triggerLookupList)
                        {
                            if (t.Name == selectedAlert.Name)
                            {
                                selectedAlert.Trigger = t;
                            }
                        }
                    }

                    if (selectedAlert.Trigger != null)
                    {
                        // A null Description throws here. The catch logs it, and the button states
                        // below are left as they were.
                        if (selectedAlert.Trigger.Description.Length > 0)
                        {
                            HistoricAlertDescriptionText.Visibility = Visibility.Visible;
                            HistoricAlertDescriptionText.Text = selectedAlert.Trigger.Description;
                        }
                    }

                    LargeHistoricDescriptionText.Visibility = Visibility.Visible;
                    btnHistoricAlertPerfData.IsEnabled = true;
                    btnHistoricAlertConfigure.IsEnabled = true;
                    // Hidden keeps the button's space in the layout, so the panel does not shift
                    // when it appears.
                    if (string.IsNullOrEmpty(selectedAlert.JiraUrl))
                    {
                        btnHistoricAlertOpenJiraUrl.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        btnHistoricAlertOpenJiraUrl.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        private void DataGridAlertsHistory_KeyUp(object sender, KeyEventArgs e)
        {
            // Copy commands read App.GridCopyType, so a click or key press in a grid makes the
            // next copy take the selected cells.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindHistoricAlertPropertyPanel();
        }

        private void DataGridAlertsHistory_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindHistoricAlertPropertyPanel();
        }

        private void HistoricTriggerConfig_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (HistoricAlertPropertyGrid.DataContext != null)
            {
                if (HistoricAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    App.Mw.ShowTriggerConfigForAlert((Alert)HistoricAlertPropertyGrid.DataContext);
                }
            }
        }

        /// <summary>
        /// The current-alerts counterpart of the historic panel, with no trigger lookup and no
        /// catch. The active alert must already carry a Trigger with a non-null Description, or the
        /// exception goes to the handler that called this.
        /// </summary>
        private void BindCurrentAlertPropertyPanel()
        {
            if (DataGridCurrentAlerts.ActiveItem != null)
            {
                Alert selectedAlert = (Alert)DataGridCurrentAlerts.ActiveItem;
                CurrentAlertPropertyGrid.DataContext = selectedAlert;
                CurrentTriggerName.Text = selectedAlert.Name;
                CurrentAlertDescriptionText.Visibility = Visibility.Collapsed;
                if (selectedAlert.Trigger.Description.Length > 0)
                {
                    CurrentAlertDescriptionText.Visibility = Visibility.Visible;
                }

                LargeCurrentDescriptionText.Visibility = Visibility.Visible;
                btnAlertPerfData.IsEnabled = true;
                btnAlertConfigure.IsEnabled = true;

                if (!string.IsNullOrEmpty(selectedAlert.JiraUrl))
                {
                    btnOpenJiraUrl.Visibility = Visibility.Visible;
                }
                else
                {
                    // Collapsed gives up the button's layout space, unlike the Hidden used in the
                    // historic and inbox panels.
                    btnOpenJiraUrl.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void CurrentTriggerConfig_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (CurrentAlertPropertyGrid.DataContext != null)
            {
                if (CurrentAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    App.Mw.ShowTriggerConfigForAlert((Alert)CurrentAlertPropertyGrid.DataContext);
                }
            }
        }

        private void dataGridCurrentAlerts_KeyUp(object sender, KeyEventArgs e)
        {
            App.AddFeatureUse("EntCurrAlGridKey");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindCurrentAlertPropertyPanel();
        }

        private void dataGridCurrentAlerts_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("EntCurrAlGridCli");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindCurrentAlertPropertyPanel();
        }

        private void btnInboxAlertOccurances_Click(object sender, RoutedEventArgs e)
        {
                App.AddFeatureUse("EntUnclOccCli");
                if (InboxAlertPropertyGrid.DataContext != null)
                {
                    if (InboxAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                    {
                        Alert al = (Alert)InboxAlertPropertyGrid.DataContext;
                    }
                }

                // Selecting the history tab raises tabControl_SelectionChanged, which loads the
                // alert history.
                TabHistory.IsSelected = true;
        }

        private void btnInboxAlertPerfData_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EntUnclPerfDataCli");
            ShowPerfData(InboxAlertPropertyGrid);
        }

        private void UnclearedAlertsGrid_KeyUp(object sender, KeyEventArgs e)
        {
            App.AddFeatureUse("EntUnclAlKeyUp");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindInboxTriggerPropertyPanel();
        }

        private void UnclearedAlertsGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("EntUnclAlCli");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            BindInboxTriggerPropertyPanel();
        }

        private void UnclearedAlertsGrid_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext.GetType().ToString() == "quateRo.ViewModel.Sql.SqlAlertsVM")
                {
                }
            }
        }

        private void ButtonInboxClear_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EntClearSingleUncl");
            ClearSelectedAlerts();
        }

        private void BindInboxTriggerPropertyPanel()
        {
            // The cast throws if the active item is not an Alert. A null active item means no row
            // is active, and the method returns without touching the panel.
            Alert selectedAlert = (Alert)UnclearedAlertsGrid.ActiveItem;
            if (selectedAlert == null)
            {
                return;
            }

            InboxAlertPropertyGrid.DataContext = selectedAlert;
            InboxTriggerName.Text = selectedAlert.Name;
            LargeInboxDescriptionText.Visibility = Visibility.Visible;
            btnInboxAlertPerfData.IsEnabled = true;
            btnInboxAlertConfigure.IsEnabled = true;
            if (string.IsNullOrEmpty(selectedAlert.JiraUrl))
            {
                btnInboxOpenJiraUrl.Visibility = Visibility.Hidden;
            }
            else
            {
                btnInboxOpenJiraUrl.Visibility = Visibility.Visible;
            }
        }

        private void MenuItemClear_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EntClearAlMenuCli");
            ClearSelectedAlerts();
        }

        /// <summary>
        /// Removes every selected uncleared alert through the view model. The alerts are gathered
        /// into a list before any is cleared, so enumerating SelectedRows finishes before the view
        /// model changes anything.
        /// </summary>
        private void ClearSelectedAlerts()
        {
            List<Alert> alerts = new List<Alert>();
            foreach (Row row in UnclearedAlertsGrid.SelectionSettings.SelectedRows)
            {
                alerts.Add((Alert)row.Data);
            }

            EnterpriseVm vm = (EnterpriseVm)this.DataContext;
            // With no view model nothing is cleared, and with an empty selection the loop does
            // nothing.
            if (vm != null)
            {
                foreach (Alert al in alerts)
                {
                    vm.ClearAlert(al);
                }
            }
        }

        private void SaveInboxAlert_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EntAlCommentSave");
            if (InboxAlertPropertyGrid.DataContext != null)
            {
                if (InboxAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    Alert al = (Alert)InboxAlertPropertyGrid.DataContext;
                    SaveAlert(al);
                }
            }
        }

        private void ClearAllAlerts()
        {
            // Only an explicit Yes goes on; No returns before anything is recorded or cleared.
            MessageBoxResult dr = MessageBox.Show("Are you sure you want to clear all alerts?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (dr == MessageBoxResult.No)
            {
                return;
            }

            // The feature-use tag is recorded only for a confirmed clear.
            App.AddFeatureUse("EntClearAllAls");
            EnterpriseVm vm = (EnterpriseVm)this.DataContext;
            if (vm != null)
            {
                vm.ClearAllAlerts();
            }
        }

        private void btnInboxAlertConfigure_Click(object sender, RoutedEventArgs e)
        {
            if (InboxAlertPropertyGrid.DataContext != null)
            {
                if (InboxAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    Alert al = (Alert)InboxAlertPropertyGrid.DataContext;
                    App.Mw.ShowTriggerConfigForAlert(al);
                }
            }
        }

        private void ShowPerfData(Grid grid)
        {
            if (grid.DataContext != null)
            {
                // The full type name is compared, so only an object whose exact type is
                // priteZaCommon.Alert passes. A type derived from Alert does not.
                if (grid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    Alert al = (Alert)grid.DataContext;
                    ShowPerfDataFromAlert(al);
                }
            }
        }

        /// <summary>
        /// Sets up a performance history view around the alert, writing every requested value to
        /// the main window before ShowHistory is called. The window spans 30 minutes either side of
        /// the start: an alert started at 14:10 gives 13:40 to 14:40, with 14:10 marked as the
        /// alert time.
        /// </summary>
        private void ShowPerfDataFromAlert(Alert al)
        {
            App.Mw.PerfHistoryRequestedInstance = al.Instance;
            App.Mw.PerfHistoryRequestedStart = al.StartedTime.AddMinutes(-30);
            App.Mw.PerfHistoryRequestedEnd = al.StartedTime.AddMinutes(30);
            App.Mw.PerfHistoryRequestedAlertTime = al.StartedTime;
            App.Mw.PerfHistoryRequestedAlert = al;
            App.Mw.ShowHistory();
        }

        private void MenuItemPerformance_Click(object sender, RoutedEventArgs e)
        {
            // UIHelper.GetSelectedAlertFromMenuItem gives null when the menu has no alert to
            // offer, and then nothing happens.
            var al = UIHelper.GetSelectedAlertFromMenuItem(sender);
            if (al != null)
            {
                ShowPerfDataFromAlert(al);
            }
        }

        private void btnAlertPerfData_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EntCurrAlPerfData");
            ShowPerfData(CurrentAlertPropertyGrid);
        }

        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            // Every layout pass clears any override cursor, so a wait cursor set elsewhere lasts
            // only until the next layout completes.
            Mouse.OverrideCursor = null;
        }

        private async void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from grids, combo boxes and other selectors inside the
            // tabs; only events whose source is a TabControl are handled.
            if (e.Source is TabControl == false)
            {
                return;
            }

            if (this.DataContext is EnterpriseVm == false)
            {
                return;
            }

            var vm = (EnterpriseVm)this.DataContext;
            // The branches form an else-if chain, so the work of exactly one tab runs, or none
            // when no listed tab is selected.
            if (this.TabInstances != null && this.TabInstances.IsSelected)
            {
                var uptime = DateTime.Now - Process.GetCurrentProcess().StartTime;
                if (_pageLoaded)
                {
                    App.AddFeatureUse("EntInstaTab");
                }
            }
            else if (this.TabCurrent.IsSelected)
            {
                // Before the page has loaded, the initial tab selection is not counted as feature
                // use.
                if (_pageLoaded)
                {
                    App.AddFeatureUse("EntCurrTab");
                }
                BindCurrentGrid();
            }
            else if (this.TabInbox.IsSelected)
            {
                App.AddFeatureUse("AlUnclTab");
                // History loads only when the event started at the TabControl itself, not at a
                // child selector.
                if (e.OriginalSource is TabControl && vm != null)
                {
                    await GetAlertsHistory();
                }
            }
            else if (this.TabHistory != null && this.TabHistory.IsSelected)
            {
                App.AddFeatureUse("EntAlHistoryTab");
                if (vm != null)
                {
                    // The time taken before the load is passed to App.AddOperationTime, so the
                    // history load's duration is recorded.
                    DateTime gethist = DateTime.Now;
                    await GetAlertsHistory();
                    App.AddOperationTime("EnterpriseAlertsHistory", gethist);
                }
            }

            // After any tab switch, each alert grid without an active item gets its first alert
            // selected.
            SelectFirstGridAlert();
            // Marking the event handled stops outer selectors from processing it again.
            e.Handled = true;
        }

        /// <summary>
        /// Activates the first current alert only when none is active, so a user's choice survives
        /// refreshes. An empty collection leaves the grid alone.
        /// </summary>
        public void BindCurrentGrid()
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is EnterpriseVm)
                {
                    EnterpriseVm vm = (EnterpriseVm)this.DataContext;
                    if (DataGridCurrentAlerts.ActiveItem == null)
                    {
                        if (vm.CurrentAlertsCollection.Count > 0)
                        {
                            DataGridCurrentAlerts.ActiveItem = vm.CurrentAlertsCollection[0];
                            BindCurrentAlertPropertyPanel();
                        }
                    }
                }
            }
        }

        private void Enterprise_OnLoaded(object sender, RoutedEventArgs e)
        {
            _pageLoaded = true;
        }

        public void ExportExcel()
        {
        }

        /// <summary>
        /// Unbinds every series of the three top charts, removing data, title and legend, so each
        /// chart stays empty until BindTopGraphs runs again.
        /// </summary>
        public void ClearGraphs()
        {
            foreach (Series s in this.ChartTop5TransTile.Series)
            {
                s.ItemsSource = null;
                s.Title = null;
                s.Legend = null;
            }

            foreach (Series s in this.ChartTop5IoTile.Series)
            {
                s.ItemsSource = null;
                s.Title = null;
                s.Legend = null;
            }

            foreach (Series s in this.ChartTop5CpuTile.Series)
            {
                s.ItemsSource = null;
                s.Title = null;
                s.Legend = null;
            }
        }

        private void btnAlertConfigure_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentAlertPropertyGrid.DataContext != null)
            {
                if (CurrentAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    Alert al = (Alert)CurrentAlertPropertyGrid.DataContext;
                    App.Mw.ShowTriggerConfigForAlert(al);
                }
            }
        }

        private void MenuItemIgnore_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EntIgnoreAl");
            if (this.DataContext != null)
            {
                // The alert comes from the current-alerts grid's ActiveItem, and the ignore is
                // recorded through that alert's own Alerter.
                Alert al = (Alert)DataGridCurrentAlerts.ActiveItem;
                al.Alerter.AddIgnoreAlert(al);
            }
        }

        private void btnAlertOccurances_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("CurrAlOccuraCli");
            if (CurrentAlertPropertyGrid.DataContext != null)
            {
                if (CurrentAlertPropertyGrid.DataContext.GetType().ToString() == "priteZaCommon.Alert")
                {
                    Alert al = (Alert)CurrentAlertPropertyGrid.DataContext;
                }
            }

            // Switching to the history tab triggers its history load in
            // tabControl_SelectionChanged.
            this.TabHistory.IsSelected = true;
        }

        /// <summary>
        /// Appends "All" and then each trigger name in the collection's order; the list is not
        /// cleared first.
        /// </summary>
        public void PopulateTriggerFilterList(ObservableCollection<Trigger> triggers)
        {
            TriggerFilterList.Add("All");
            foreach (Trigger t in triggers)
            {
                TriggerFilterList.Add(t.Name);
            }
        }

        /// <summary>
        /// context menu item to go to the trigger configuration
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemConfigure_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("UnclConfigCli");
            var al = UIHelper.GetSelectedAlertFromMenuItem(sender);
            if (al != null)
            {
                App.Mw.ShowTriggerConfigForAlert(al);
            }
        }

        private void MenuItemOccurances_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EntOccurancesCli");
            var al = UIHelper.GetSelectedAlertFromMenuItem(sender);
            if (al != null)
            {
                this.TabHistory.IsSelected = true;
            }
        }

        /// <summary>
        /// For each of the three alert grids with no active item, activates the first alert of the
        /// matching view model collection, selects cell 1 of row 0 and binds that grid's property
        /// panel. Each grid needs at least two columns for Cells[1].
        /// </summary>
        private void SelectFirstGridAlert()
        {
            if (this.DataContext is EnterpriseVm)
            {
                EnterpriseVm vm = (EnterpriseVm)this.DataContext;
                if (DataGridCurrentAlerts.ActiveItem == null)
                {
                    // Rows[0] and the collection's first item are both used below, so both must be
                    // non-empty.
                    if (DataGridCurrentAlerts.Rows.Count > 0)
                    {
                        if (vm.CurrentAlertsCollection.Count > 0)
                        {
                            DataGridCurrentAlerts.ActiveItem = vm.CurrentAlertsCollection[0];
                            DataGridCurrentAlerts.Rows[0].Cells[1].IsSelected = true;

                            BindCurrentAlertPropertyPanel();
                        }
                    }
                }

                if (DataGridHistoricAlerts.ActiveItem == null)
                {
                    if (DataGridHistoricAlerts.Rows.Count > 0)
                    {
                        if (vm.AlertHistoryCollection.Count > 0)
                        {
                            DataGridHistoricAlerts.ActiveItem = vm.AlertHistoryCollection[0];
                            DataGridHistoricAlerts.Rows[0].Cells[1].IsSelected = true;
                            BindHistoricAlertPropertyPanel();
                        }
                    }
                }

                if (UnclearedAlertsGrid.ActiveItem == null)
                {
                    if (UnclearedAlertsGrid.Rows.Count > 0)
                    {
                        if (vm.UnclearedAlertsCollection.Count > 0)
                        {
                            UnclearedAlertsGrid.ActiveItem = vm.UnclearedAlertsCollection[0];
                            UnclearedAlertsGrid.Rows[0].Cells[1].IsSelected = true;
                            BindInboxTriggerPropertyPanel();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads alert history through _vm, showing busy indicators on the history and inbox views
        /// meanwhile. Control work is queued on the dispatcher, while the load itself runs outside
        /// it. The catch logs without rethrowing, so the indicators are switched off at the end
        /// even after a failed load.
        /// </summary>
        public async Task GetAlertsHistory()
        {
            if (_vm == null)
            {
                return;
            }

            await this.Dispatcher.InvokeAsync(() =>
            {
                BusyIndicatorHistory.IsBusy = true;
                BusyIndicatorInbox.IsBusy = true;
            });
            try
            {
                await _vm.GetAlertsHistory();
                await this.Dispatcher.InvokeAsync(() =>
                {
                    // The uncleared tab header and the hourly buckets are recomputed from the
                    // freshly loaded alerts, and grids without an active alert get their first
                    // alert selected.
                    _vm.UpdateUnclearedTabHeader();
                    SelectFirstGridAlert();
                    _vm.UpdateHourlyAlertCountBuckets();
                    // Both ItemsSource values are cleared before being set, so the chart rebuilds
                    // even when HourlyAlertCountList is the same object as before.
                    XmXAxisHourlyAlertCounts.ItemsSource = null;
                    SeriesHourlyAlertCounts.ItemsSource = null;

                    XmXAxisHourlyAlertCounts.ItemsSource = _vm.HourlyAlertCountList;
                    SeriesHourlyAlertCounts.ItemsSource = _vm.HourlyAlertCountList;
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            await this.Dispatcher.InvokeAsync(() =>
            {
                BusyIndicatorHistory.IsBusy = false;
                BusyIndicatorInbox.IsBusy = false;
            });
        }

        /// <summary>
        /// The cast throws for a DataContext of another type, and a null context means the alert is
        /// not saved.
        /// </summary>
        private void SaveAlert(Alert al)
        {
            EnterpriseVm vm = (EnterpriseVm)this.DataContext;
            if (vm != null)
            {
                vm.SaveAlert(al);
            }
        }

        private void BtnUnclearAll_Click(object sender, RoutedEventArgs e)
        {
            ClearAllAlerts();
        }

        private void MajorAlert_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Index 1 is a fixed tab position in TabControl1, so reordering the tabs changes where
            // this click leads.
            TabControl1.SelectedIndex = 1;
        }

        private void DataGridAllInstances_Cell_Clicked(object sender, MouseButtonEventArgs e)
        {
        }

        private void DataGridCurrentAlerts_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectRowOnRightMouseDown(sender, e);
        }

        /// <summary>
        /// Selects the row under a right-click so the context menu acts on it. The visual tree is
        /// walked up from the clicked element, itself included, to the enclosing CellControl. A
        /// click outside any cell, or a sender that is not a XamGrid, changes nothing.
        /// </summary>
        private void SelectRowOnRightMouseDown(object sender, MouseButtonEventArgs e)
        {
            var rightClickedCell = Infragistics.Windows.Utilities.GetAncestorFromType(e.OriginalSource as DependencyObject,
                typeof(CellControl), true) as CellControl;

            var grid = sender as XamGrid;

            if (rightClickedCell == null || grid == null)
            {
                return;
            }
            // select the row at the index property from above.
            grid.Rows[rightClickedCell.Cell.Row.Index].IsSelected = true;
        }

        /// <summary>
        /// Overload for menus that pass plain EventArgs; it behaves like the RoutedEventArgs
        /// version above but also records a feature-use tag.
        /// </summary>
        private void MenuItemPerformance_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("EntCurrAlPerf");
            var al = UIHelper.GetSelectedAlertFromMenuItem(sender);
            if (al != null)
            {
                ShowPerfDataFromAlert(al);
            }
        }

        private void MenuItemOccurances_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("EntCurrAlOccs");
            var al = UIHelper.GetSelectedAlertFromMenuItem(sender);
            if (al != null)
            {
                this.TabHistory.IsSelected = true;
            }
        }

        private void MenuItemConfigure_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("EntCurrAlConfig");
            var al = UIHelper.GetSelectedAlertFromMenuItem(sender);
            if (al != null)
            {
                App.Mw.ShowTriggerConfigForAlert(al);
            }
        }

        /// <summary>
        /// Whichever menu raised it, this clears the selected rows of UnclearedAlertsGrid.
        /// </summary>
        private void MenuItemClear_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("ClearAl");
            ClearSelectedAlerts();
        }

        private void UnclearedAlertsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectRowOnRightMouseDown(sender, e);
        }

        private void DataGridHistoricAlerts_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectRowOnRightMouseDown(sender, e);
        }

        /// <summary>
        /// Called when the major alerts tile changes size.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void majorAlertsTile_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// This happens when a tile is Maximized or restored.
        /// Records the tile and its new state as feature use.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TileManager_TileStateChanging(object sender, TileStateChangingEventArgs e)
        {
            var tile = e.Tile;
            // The tag joins the tile name and the new state, for example
            // "TlChnge:DbsOnlineTile:Maximized" when the databases-online tile is maximized.
            App.AddFeatureUse("TlChnge:" + tile.Name + ":" + e.NewState);
            var state = e.NewState;
        }

        private void dataGridMajorAlertsTile_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectRowOnRightMouseDown(sender, e);
        }

        /// <summary>
        /// copies the description of the active alert in the grid
        /// into the view model for the major alerts tile.
        /// </summary>
        /// <param name="sender"></param>
        private void UpdateMajorAlertTileDescription(object sender)
        {
            // Copies the active alert's Description into the view model for the major alerts tile;
            // nothing changes when no row is active. The sender must be a XamGrid.
            var grid = (XamGrid)sender;
            EnterpriseVm vm = (EnterpriseVm)this.DataContext;
            if (grid.ActiveItem != null)
            {
                Alert al = (Alert)grid.ActiveItem;
                vm.SelectedMajorAlertTileDescription = al.Description;
            }
        }

        private void dataGridMajorAlertsTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("EntMajAltsTileGrdCli");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateMajorAlertTileDescription(sender);
        }

        private void dataGridMajorAlertsTile_KeyUp(object sender, KeyEventArgs e)
        {
            App.AddFeatureUse("EntMajAltsTileGrdKey");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateMajorAlertTileDescription(sender);
        }

        /// <summary>
        /// Minor-tile counterpart of UpdateMajorAlertTileDescription, writing
        /// SelectedMinorAlertTileDescription instead.
        /// </summary>
        private void UpdateMinorAlertTileDescription(object sender)
        {
            var grid = (XamGrid)sender;
            EnterpriseVm vm = (EnterpriseVm)this.DataContext;
            if (grid.ActiveItem != null)
            {
                Alert al = (Alert)grid.ActiveItem;
                vm.SelectedMinorAlertTileDescription = al.Description;
            }
        }

        private void dataGridMinorAlertsTile_KeyUp(object sender, KeyEventArgs e)
        {
            App.AddFeatureUse("EntMinAltsTileGrdKey");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateMinorAlertTileDescription(sender);
        }

        private void dataGridMinorAlertsTile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("EntMinAltsTileGrdCli");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateMinorAlertTileDescription(sender);
        }

        private void dataGridMinorAlertsTile_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectRowOnRightMouseDown(sender, e);
        }

        /// <summary>
        /// Writes the TileManager layout, as serialized by PersistenceManager.Save, to
        /// TileLayout.config in the local app data folder, the same path LoadTileLayout reads.
        /// Errors are logged. A failure after the delete leaves no saved layout, so the next start
        /// keeps the XAML layout.
        /// </summary>
        public void SaveTileLayout()
        {
            try
            {
                using (MemoryStream stream = PersistenceManager.Save(TileManager))
                {
                    string fileName = @"TileLayout.config";
                    string ap = App.LocalAppDataFolder + @"\" + fileName;
                    // The old file is deleted before the new bytes are written.
                    if (File.Exists(ap))
                    {
                        File.Delete(ap);
                    }

                    File.WriteAllBytes(ap, stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Restores the layout saved by SaveTileLayout. When the file is absent the XAML layout
        /// stays; a read or load failure is logged and the layout remains as PersistenceManager
        /// left it.
        /// </summary>
        public void LoadTileLayout()
        {
            try
            {
                string fileName = @"TileLayout.config";
                string ap = App.LocalAppDataFolder + @"\" + fileName;
                if (File.Exists(ap))
                {
                    // FileMode.Open requires an existing file, which the check above ensures, and
                    // the using block releases the file after loading.
                    using (FileStream stream = new FileStream(ap, FileMode.Open))
                    {
                        PersistenceManager.Load(TileManager, stream);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Opens the live activity view for the clicked blocking session. For a session linked to a
        /// SqlServerVm or an AzureDbVM node, it expands that node, selects the activity child found
        /// by type name, hides the dashboards, shows the activity view, switches to its blocking
        /// tab and selects the blocking session there. Finally, the dashboard's own node is
        /// deselected.
        /// </summary>
        private async void BlockingSessionsTileDataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("EntBlockerCli");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            var grid = (XamGrid)sender;
            if (grid.ActiveItem != null)
            {
                EnterpriseSession session = (EnterpriseSession)grid.ActiveItem;
                // The two branches are checked independently, so a session carrying both view
                // models runs both.
                if (session.SqlServerVm != null)
                {
                    var item1 = session.SqlServerVm;
                    item1.IsExpanded = true;
                    var act = (SqlServerActivityVM)Helper.GetSqlServerChildVm(item1, "SqlServerActivityVM");

                    act.IsSelected = true;
                    App.Mw.HideDashboards();
                    // The blocking tab is selected only after ShowSqlActivity has completed, so it
                    // applies to the activity view just shown. The Azure path below calls its show
                    // method without awaiting.
                    await App.Mw.ShowSqlActivity(act);
                    App.Mw.SqlServerActivity1.tabBlocking.IsSelected = true;
                    App.Mw.SqlServerActivity1.SelectBlockingSession();
                }

                if (session.AzureDbVM != null)
                {
                    var item1 = session.AzureDbVM;
                    item1.IsExpanded = true;
                    var act = (AzureDbActivityDesktopBaseVM)Helper.GetAzureDbChildVm(item1, "AzureDbActivityDesktopBaseVM");

                    act.IsSelected = true;
                    App.Mw.HideDashboards();
                    App.Mw.ShowAzureDbActivity(act);
                    App.Mw.AzureDbActivity1.tabBlocking.IsSelected = true;
                    App.Mw.AzureDbActivity1.SelectBlockingSession();
                }

                EnterpriseVm vm = (EnterpriseVm)this.DataContext;
                // Clearing IsSelected deselects the dashboard's node once navigation has moved to
                // the activity view.
                vm.IsSelected = false;
            }
        }

        private void BlockedSessionsTileDataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.AddFeatureUse("EntBlockedCli");
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        //Dbs Online
        private void DbsOnlineText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking a tile's count text maximizes that tile; the handlers below do the same for
            // the other tiles.
            DbsOnlineTile.IsMaximized = true;
        }

        private void DbsOnlineTextSmall_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DbsOnlineTile.IsMaximized = true;
        }

        //Current Sessions
        private void BlockingSessionCountTextSmall_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BlockingSessionTile.IsMaximized = true;
        }

        //Instances Online/Offline
        private void InstancesOnlineTextSmall_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            InstancesOfflineTile.IsMaximized = true;
        }

        //Job Failures
        private void FailedJobCountSmall_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FailedJobsTile.IsMaximized = true;
        }

        private void MajorAlertCountSmall_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            majorAlertsTile.IsMaximized = true;
        }

        private void MinorAlertCountSmall_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            minorAlertsTile.IsMaximized = true;
        }

        private void FailedJobsText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FailedJobsTile.IsMaximized = true;
        }

        private void BlockedSessionTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BlockingSessionTile.IsMaximized = true;
        }

        private void MinorAlertText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            minorAlertsTile.IsMaximized = true;
        }

        private void MajorAlertText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            majorAlertsTile.IsMaximized = true;
        }

        private void InstancesOnlineText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            InstancesOfflineTile.IsMaximized = true;
        }

        private void InstancesOfflineText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            InstancesOfflineTile.IsMaximized = true;
        }

        private void ComboUnclearedFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FilterUncleared();
        }

        private void ComboUnclearedPriorityFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FilterUncleared();
        }

        private void ComboPriorityFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void FilterUncleared()
        {
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // The copy type comes from the last grid interaction: SelectedCells after a click or
            // key press, or whatever GridSelectAll returned.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // UIHelper.GridSelectAll returns the copy type that later copy commands use.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // The CSV and Excel handlers differ only in the extension passed, with "Enterprise" as
            // the file name part.
            UIHelper.CopyGridToCsvFile(sender, "Enterprise", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Enterprise", "xlsx");
        }

        private void DataGridAllInstances_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void DataGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // Resets the cursor that DataGrid_MouseMove may have changed over a cell.
            Cursor = Cursors.Arrow;
        }

        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // UIHelper.SetXamGridHandCellCursor gets the element under the mouse and the current
            // cursor, and returns the cursor to use.
            Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
        }

        private void BtnLookupBuildNos_Click(object sender, RoutedEventArgs e)
        {
            var url = "https://buildnumbers.wordpress.com/sqlserver/";
            Process.Start(new ProcessStartInfo(url));
        }

        private void XamContextMenu_Opening(object sender, Infragistics.Controls.Menus.OpeningEventArgs e)
        {
            // Remember the clicked cell and only show the Jira menu items when its alert has a Jira link.
            clickedCellControl = e.GetClickedElements<CellControl>().FirstOrDefault();
            if (clickedCellControl != null)
            {
                // The as-cast gives null for a cell whose data is not an Alert, and al?.JiraUrl is
                // then null, so the items are hidden. All three grids' link items are set
                // together, whichever grid was clicked.
                var al = clickedCellControl.DataContext as Alert;
                if (!string.IsNullOrEmpty(al?.JiraUrl))
                {
                    DgCurrentJiraMenuItem.Visibility = Visibility.Visible;
                    DgInboxJiraMenuItem.Visibility = Visibility.Visible;
                    DgHistoricJiraMenuItem.Visibility = Visibility.Visible;
                }
                else
                {
                    DgCurrentJiraMenuItem.Visibility = Visibility.Collapsed;
                    DgInboxJiraMenuItem.Visibility = Visibility.Collapsed;
                    DgHistoricJiraMenuItem.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void XamContextMenu_ItemClicked(object sender, ItemClickedEventArgs e)
        {
        }

        private void DgCurrentJiraMenuItem_Click(object sender, EventArgs e)
        {
            OpenJiraLinkFromLastClickedCell();
        }

        private void OpenJiraLinkFromLastClickedCell()
        {
            // Nothing happens when the last menu opening was not over a cell.
            if (clickedCellControl == null)
            {
                return;
            }

            // A direct cast, so a cell whose data is not an Alert throws here.
            var al = (Alert)clickedCellControl.DataContext;
            OpenJiraLinkFromAlert(al);
        }

        /// <summary>
        /// Opens an alert's JiraUrl with Process.Start, but only when it parses as an absolute http
        /// or https URI. Anything else, such as a relative path or a file or mailto address, writes
        /// a debug line and returns. A null alert does nothing, and an empty link writes only a
        /// debug line.
        /// </summary>
        private void OpenJiraLinkFromAlert(Alert al)
        {
            if (al == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(al.JiraUrl))
            {
                Uri jiraUri;
                if (!Uri.TryCreate(al.JiraUrl, UriKind.Absolute, out jiraUri) ||
                    (jiraUri.Scheme != Uri.UriSchemeHttp && jiraUri.Scheme != Uri.UriSchemeHttps))
                {
                    Debug.WriteLine("al.jiraurl is not a web address");
                    return;
                }

                Debug.WriteLine("opening " + al.JiraUrl);
                Process.Start(new ProcessStartInfo(al.JiraUrl));
            }
            else
            {
                Debug.WriteLine("al.jiraurl is NULL");
            }
        }

        private void btnAlertOpenJiraUrl_Click(object sender, RoutedEventArgs e)
        {
            // The panel's DataContext is cast directly: null reaches OpenJiraLinkFromAlert and
            // returns there, while another type throws.
            OpenJiraLinkFromAlert((Alert)CurrentAlertPropertyGrid.DataContext);
        }

        private void btnInboxAlertOpenJiraUrl_Click(object sender, RoutedEventArgs e)
        {
            OpenJiraLinkFromAlert((Alert)InboxAlertPropertyGrid.DataContext);
        }

        private void btnHistoricAlertOpenJiraUrl_Click(object sender, RoutedEventArgs e)
        {
            OpenJiraLinkFromAlert((Alert)HistoricAlertPropertyGrid.DataContext);

        }

        /// <summary>
        /// Caches the new context as _vm when it is an EnterpriseVm, and starts showing the
        /// requested alert if an id is waiting.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is EnterpriseVm)
            {
                _vm = (EnterpriseVm)this.DataContext;
                if (App.RequestedAlertId.HasValue)
                {
                    // The returned task is not awaited, so the handler returns while the history
                    // loads, and the alert is shown later.
                    ShowRequestedAlertId();
                }
            }
        }

        private void BtnRefresgAzureRest_Click(object sender, RoutedEventArgs e)
        {
        }

        private void EstateDataGridViewSource_Filter(object sender, System.Windows.Data.FilterEventArgs e)
        {
        }

        private void MenuItemSessionActivity_Click(object sender, EventArgs e)
        {
            App.AddFeatureUse("EntCurrAlSessActiv");
            var al = UIHelper.GetSelectedAlertFromMenuItem(sender);
            if (al != null)
            {
                // The dashboard's node is deselected before the live sessions for the alert are
                // shown.
                _vm.IsSelected = false;
                UIHelper.ShowLiveAlertSessionsFromAlert(al);
            }
        }

        private void ChartHourlyAlertCounts_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Debug.WriteLine("ChartHourlyAlertCounts_DataContextChanged");
        }

        private void MenuItemDeadlock_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Moves the historic alerts grid to the alerts of a clicked hourly bucket; any error is
        /// logged.
        /// </summary>
        private void SeriesHourlyAlertCounts_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var series = (StackedColumnSeries)sender;
                // GetChartPointInTime gives DateTime.MinValue when the click maps to no time, and
                // then nothing happens.
                var hour = UIHelper.GetChartPointInTime(ChartHourlyAlertCounts, e);
                if (hour == DateTime.MinValue)
                {
                    return;
                }

                HourlyAlertCount ac = null;
                // Buckets are searched in time order for the first whose Hour is at or after the
                // clicked time. With buckets at 10:00, 11:00 and 12:00, a click mapped to 10:30
                // picks 11:00. A click after the last bucket finds none and returns.
                foreach(HourlyAlertCount item in _vm.HourlyAlertCountList.OrderBy(x => x.Hour))
                {
                    if(item.Hour >= hour)
                    {
                        ac = item;
                        break;
                    }
                }
                if(ac==null)
                {
                    return;
                }
                // Rows are scanned in the grid's display order, and the first alert started at or
                // before the bucket hour becomes active and selected. With rows sorted newest
                // first, that is the newest alert up to that hour. If no alert qualifies, the
                // selection is unchanged.
                foreach (Row row in DataGridHistoricAlerts.Rows)
                {
                    Alert al = (Alert)row.Data;
                    if (al.StartedTime <= ac.Hour)
                    {
                        DataGridHistoricAlerts.ActiveItem = al;
                        DataGridHistoricAlerts.Rows[row.Index].IsSelected = true;
                        break;
                    }
                }
                // The scroll runs once, one second later, from a dispatcher timer that stops
                // itself on its first tick, after the selection change above has been handled.
                var dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
                //attach event handler
                dispatcherTimer.Tick += (s, e2) =>
                {
                    DataGridHistoricAlerts.ScrollCellIntoView( DataGridHistoricAlerts.ActiveCell);
                    dispatcherTimer.Stop();
                };
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1);    //1 seconds
                dispatcherTimer.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}
