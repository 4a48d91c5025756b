/*
 * Drives a WPF dashboard control for one SQL Server instance, whose view model is a SqlServerVMDt
 * and whose graphs are Infragistics XamDataChart series. Refresh events, DataContext changes,
 * visibility changes and the community-average checkbox all lead to SetYaxis. SetYaxis queues onto
 * the dispatcher a rebuild of the chart series from the view model's SqlServerDt model. Clicks on
 * charts drill into child nodes of the instance's tree view model, found by type name, while
 * context-menu items hand off to the main window (App.Mw) for history ranges, alert configuration
 * and alert history, several of them behind an edition or license check. UnbindGraphs saves each
 * chart's ItemsSource binding in _graphBindings before clearing it, so RebindGraphs can restore it
 * later; UnbindControls also detaches the refresh handler and drops the DataContext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Documents;
using quateRo.ViewModel.Sql;
using Infragistics.Controls.Charts;
using quateRo.Model.Sql;
using priteZaCommon;
using priteZaCommon.Models;
using priteZaCommon.Vm;
using NLog;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for SqlServer.xaml
    /// </summary>
    public partial class SqlServer
    {
        # region fields
        private bool hasEverHadGraphsBound;
        // 0.7 -a bit darker, 0.5 = darker, 0.3 darker still
        private static NLog.Logger logger;
        private readonly List<IgSeriesDataPoint> CpuMsDataPoints = new List<IgSeriesDataPoint>();
        /// <summary>
        /// Read only in the constructor, so changing it after construction does not restyle
        /// outlines that have already been set.
        /// </summary>
        private double outlineBrightness = 0.7;
        /// <summary>
        /// Together with _previousWidth, it is written by SqlServer_OnSizeChanged after the column
        /// and label layout has been chosen.
        /// </summary>
        private double _previousHeight;
        private double _previousWidth;
        private priteZaCommon.LogManager _logManager;
        /// <summary>
        /// Set by UserControl_Loaded. UserControl_IsVisibleChanged rebuilds the series only once
        /// this is true, so a visibility change before the first load does no rebuild.
        /// </summary>
        public bool PageLoaded;
        public List<IgSeriesDataPoint> StackedBufferPagesList;
        private DateTime _currentBufferHistoryOldestTime;
        /// <summary>
        /// Keyed by chart visual, and holds the ItemsSource property plus the binding it had.
        /// UnbindGraphs fills it and RebindGraphs replays it. No shown code removes entries, and
        /// the indexer write means a visual seen again keeps only its latest binding.
        /// </summary>
        private readonly Dictionary<DependencyObject, KeyValuePair<DependencyProperty, BindingBase>> _graphBindings =
            new Dictionary<DependencyObject, KeyValuePair<DependencyProperty, BindingBase>>();

        /// <summary>
        /// While true, comboBoxSampleSeconds_SelectionChanged returns at once. Selection changes
        /// made during that time neither change the refresh interval nor write the servers file.
        /// </summary>
        public bool DataBinding { get; set; }
        #endregion
        
        /// <summary>
        /// ctor
        /// </summary>
        public SqlServer()
        {
            logger = NLog.LogManager.GetCurrentClassLogger();
            // Must come before the calls below: EnableLicenseFunctionality and the outline loop
            // use named elements (TimeViewSelectionCombo, GraphsGrid) that exist only after the
            // XAML is loaded.
            InitializeComponent();
            // Runs again on every DataContext change; here it sets the initial enabled state of
            // the time-view combo.
            EnableLicenseFunctionality();
            // Restores the hour-baseline checkbox from the application-wide flag that
            // UpdateShowBaseling saves.
            ShowBaselineCheck.IsChecked = App.ShowHourBaseline;
            //hack for outlines
            foreach (XamDataChart chart in UIHelper.FindVisualChildren<XamDataChart>(GraphsGrid))
            {
                // Walks every series of every XamDataChart found under GraphsGrid, so series added
                // after construction get no outline treatment.
                foreach (Series series in chart.Series)
                {
                    // Only category series get an outline; any other series type keeps its default
                    // border.
                    if (!(series is CategorySeries)) continue;
                    var cs = (CategorySeries)series;
                    // The outline starts as a copy of the fill brush and is then scaled by
                    // outlineBrightness, so each border is a darker shade of its own fill (0.7
                    // keeps 70% brightness).
                    cs.Outline = cs.Brush;
                    // change between 0 & 1 to change darkness, 1 is as-is brightness
                    cs.Outline = UIHelper.SetBrightness(cs.Outline, outlineBrightness);
                }
            }
        }
        /// <summary>
        /// Method to extract model from this control 
        /// instead of using a dependency property to avoid the trap.
        /// </summary>
        /// <returns>Model object containing this control info.</returns>
        private SqlServerDt GetModel()
        {
            SqlServerDt model = null;
            var vm = (SqlServerVMDt)DataContext;
            if (vm != null && vm.ServerModel != null)
            {
                model = (SqlServerDt)vm.ServerModel;
            }
            return model;
        }
        #region helpers

        /// <summary>
        /// Does nothing if the control is hidden when the queued delegate runs, or if there is no
        /// view model or model. Otherwise it refreshes the error label, re-initialises the model's
        /// grids and has the model reset each series. The awaited task completes when the
        /// dispatcher has run the delegate. forceRedraw only raises the model's
        /// ForceRedrawOnDataRefresh flag before that work.
        /// </summary>
        public async Task SetYaxis(bool forceRedraw=false)
        {
            await Dispatcher.BeginInvoke((Action) (() =>
            {
                // Checked inside the queued delegate, not before queueing, because visibility can
                // change between the BeginInvoke call and the moment the dispatcher runs the work.
                if (this.IsVisible)
                {
                    #region get show averages flag - set by menu action

                    bool showComm = false;
                    // IsChecked is a nullable bool; comparing with true treats the indeterminate
                    // (null) state as unchecked.
                    showComm = ShowCommunityAvgCheck.IsChecked == true;                    

                    #endregion
                    var vm = (SqlServerVMDt)DataContext;
                    if (vm?.ServerModel != null)
                    {
                        // Set only when forced and never cleared here, so a forced call leaves the
                        // flag raised on the model for whatever reads it.
                        if(forceRedraw) vm.ServerModel.ForceRedrawOnDataRefresh = true;
                        var errorCount = vm.ServerModel.SqlErrorManager.LoggedSqlErrors.Count;
                        // A count of 0 shows "No Errors"; any other count is written as the number
                        // followed by "Errors", so 3 gives "3 Errors" and 1 gives "1 Errors".
                        ErrorText.Text = errorCount == 0 ? "No Errors" : errorCount + " Errors";
                        ((SqlServerDt)vm.ServerModel).ResetGridInitialized();
                        ((SqlServerDt)vm.ServerModel).InitGrids();
                        ((SqlServerDt)vm.ServerModel).SetMemorySeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetStackedBufferSeries(showComm, vm.RefreshIntervalSecs);
                        ((SqlServerDt)vm.ServerModel).SetWasteSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetSpaceUsedSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetFragmentationTotalSeries(ref FragmentSeriesDatabase);
                        ((SqlServerDt)vm.ServerModel).SetFragmentationStolenSeries(ref FragmentSeriesStolen);
                        ((SqlServerDt)vm.ServerModel).SetFragmentationFreeSeries(ref FragmentSeriesFree);
                        ((SqlServerDt)vm.ServerModel).SetHitRatioSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetReadAheadSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetLazyWriteSeries(showComm, vm.RefreshIntervalSecs);
                        ((SqlServerDt)vm.ServerModel).SetLookupsSeries(showComm, vm.RefreshIntervalSecs);
                        ((SqlServerDt)vm.ServerModel).SetIndexSeeksSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetIndexScansSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetIndexLookupsSeries(showComm, vm.RefreshIntervalSecs);
                        ((SqlServerDt)vm.ServerModel).SetDataMovementSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetBackupSeries(showComm);

                        ((SqlServerDt)vm.ServerModel).SetBufferCommunitySeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetPlanHitRatioSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetCacheHitRatioCommunitySeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetTransactionsSecCommunitySeries(showComm);

                        ((SqlServerDt)vm.ServerModel).SetBatchesSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetCompilationsSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetRecompilationsSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetBufferPagePhysicalReadsSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetBufferPagePhysicalWritesSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetCpuMsSeries(showComm, 0);
                        ((SqlServerDt)vm.ServerModel).SetNetworkSentSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetNetworkReceivedNetworkSeries(showComm);
                        ((SqlServerDt)vm.ServerModel).SetNetworkErrorNetworkSeries(showComm);
                    }
                }
            }));
        }

        private void ColourPermsBackground(SqlServerVMDt vm)
        {
            if (vm.PermissionsOkCount < 7)
            {
                AccessValue.Background = new SolidColorBrush(Colors.Orange);
            }
            else
            {
                AccessValue.Background = new SolidColorBrush(Colors.Transparent);
            }
        }
        #endregion

        #region event handlers
        /// <summary>
        /// Handler for the view model's DataRefreshed event, which UnbindControls removes. It
        /// rebuilds the series only while the control is visible, so hidden dashboards skip the
        /// work.
        /// </summary>
        public async void HandleSqlServerRefresh(object sender, EventArgs e)
        {
            if (this.IsVisible)
            {
                await SetYaxis();
            }
        }

        /// <summary>
        /// Hands the link's absolute URI to Process.Start. Marking the event handled keeps the
        /// hyperlink's host from also navigating to it.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Opens the summary of the errors the instance's data collection has met.
        /// </summary>
        private void ErrorStatusPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The type pattern covers both a DataContext of another type (or null) and a missing
            // model. ToList hands the popup its own list rather than the live error collection.
            if (DataContext is SqlServerVMDt vm && vm.ServerModel != null)
            {
                App.Mw.ShowSqlErrorsSummaryPopup(vm.ServerModel.SqlErrorManager.LoggedSqlErrors.ToList());
            }
        }

        /// <summary>
        /// Leaves a wait cursor in place, so hovering an expander does not hide that work is in
        /// progress.
        /// </summary>
        private void Expander_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Cursor != Cursors.Wait)
            {
                Cursor = Cursors.Hand;
            }
        }

        private void Expander_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Cursor != Cursors.Wait)
            {
                // Setting the cursor to null returns the control to its inherited cursor, not to a
                // fixed arrow.
                Cursor = null;
            }
        }

        /// <summary>
        /// A null child, which GetChild returns when nothing matches, is ignored. Otherwise the
        /// node is cast to TreeViewItemVM, then expanded and selected.
        /// </summary>
        private void SelectChild(object child)
        {
            if (child == null) return;
            var item = (TreeViewItemVM)child;
            item.IsExpanded = true;
            item.IsSelected = true;
        }

        /// <summary>
        /// Returns the first entry in the view model's Children whose full type name, namespace
        /// included, contains vmType as a substring, so the order of Children decides between
        /// several matches. Returns null when DataContext is null or nothing matches.
        /// </summary>
        private object GetChild(string vmType)
        {
            var sqlServerVm = (SqlServerVMDt)this.DataContext;
            if (sqlServerVm != null)
            {
                foreach (var vm in sqlServerVm.Children)
                {
                    if (vm.GetType().ToString().Contains(vmType))
                    {
                        return vm;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Need to re-contron to setup dependency properties with databinding
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A new view model may come from a different context, so the edition gate is applied
            // again before the series are rebuilt for it.
            EnableLicenseFunctionality();
            if (this.IsVisible)
            {
                await SetYaxis();
            }
        }

        private void EnableLicenseFunctionality()
        {
            // Returns without change while the combo does not yet exist.
            if (TimeViewSelectionCombo == null) return;
            // The time-view combo is enabled exactly when the engine version has enterprise
            // features, and disabled in every other case.
            if (Helper.HasEnterpriseFeatures(App.EngineVersion))
            {
                TimeViewSelectionCombo.IsEnabled = true;
            }
            else
            {
                TimeViewSelectionCombo.IsEnabled = false;
            }
        }

        private void ChartConnections_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;// supress xamdatachart context menu
        }

        private void ChartConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;// supress xamdatachart context menu
        }

        #endregion

        private void comboBoxSampleSeconds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guard for programmatic selection changes; see the DataBinding property.
            if (DataBinding) return; 
            var vm = (SqlServerVMDt)this.DataContext;
            // SelectedValue is null when the selection is cleared; nothing is recorded or changed
            // then.
            if (vm != null && comboBoxSampleSeconds.SelectedValue != null)
            {
                App.AddFeatureUse(
                    $"SqlServerSampleSecondsCombo ({comboBoxSampleSeconds.SelectedValue?.ToString()} secs)", null);
                // The selected value is converted to whole seconds, so a value of "30" gives a
                // 30-second interval; a value that is not numeric makes Convert throw.
                vm.RefreshIntervalSecs = Convert.ToInt32(comboBoxSampleSeconds.SelectedValue);

                // The setting is persisted only when the model is not in the middle of updating
                // from the server, so interval changes that arrive during such an update are not
                // written back to the servers file.
                if (!((SqlServerDt)vm.ServerModel).UpdatingFromServerSuspendReUpdating)
                    Helper.WriteServersFileAttribute(vm.ServerModel?.Name, InstanceType.SqlServer.ToString(), "RefreshInterval", comboBoxSampleSeconds.SelectedValue.ToString(), true);
            }
        }

        /// <summary>
        /// Chooses layout by the control's width. Above 950 there are four equal star columns; at
        /// 950 or less there are three equal columns and the right graph column collapses. Above
        /// 1100 the labels are full; at 1100 or less they are abbreviated. So 1200 gives four
        /// columns with full labels, 1000 gives four columns with short labels, and 900 gives three
        /// columns with short labels.
        /// </summary>
        private void SqlServer_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
               try
            {
                const int smallCut = 950;
                const int largeCut = 1100;

                if (this.ActualWidth > smallCut)
                {
                    // Equal star weights of 25 share the width in four equal parts; only the ratio
                    // between the weights matters, not the value 25.
                    FirstColumn.Width = new System.Windows.GridLength(25, GridUnitType.Star);
                    SecondColumn.Width = new System.Windows.GridLength(25, GridUnitType.Star);
                    ThirdColumn.Width = new System.Windows.GridLength(25, GridUnitType.Star);
                    RightGraphsGridColumn.Width = new System.Windows.GridLength(25, GridUnitType.Star);
                }
                else
                {
                    FirstColumn.Width = new System.Windows.GridLength(33, GridUnitType.Star);
                    SecondColumn.Width = new System.Windows.GridLength(33, GridUnitType.Star);
                    ThirdColumn.Width = new System.Windows.GridLength(33, GridUnitType.Star);
                    // A zero-pixel width hides the right-hand graphs column while the other three
                    // share the space.
                    RightGraphsGridColumn.Width = new System.Windows.GridLength(0, GridUnitType.Pixel);
                }

                if (this.ActualWidth > largeCut)
                {
                    ReadAheadPages.Text = "ReadAheadPages";
                    DatabaseLabel.Text = "Database";
                    BackupLabel.Text = "Backup/Restore";
                    LookupsLabel.Text = "Lookups";
                    SessionsText.Text = "Sessions";
                    RequestsText.Text = "Requests";
                    BlockedText.Text = "Blocked";
                    BlockingText.Text = "Blocking";
                }
                else
                {
                    ReadAheadPages.Text = "RAPages";
                    DatabaseLabel.Text = "DB";
                    BackupLabel.Text = "Bkup/Rstr";
                    LookupsLabel.Text = "Lkups";
                    SessionsText.Text = "Sess";
                    RequestsText.Text = "Reqs";
                    BlockedText.Text = "Blked";
                    BlockingText.Text = "Blkng";
                }

                _previousWidth = this.ActualWidth;
                _previousHeight = this.ActualHeight;
            }            
            catch (Exception ex)
            {
                // Any layout failure is only written to debug output, so the control keeps its
                // previous layout and labels.
                Debug.WriteLine(ex.Message);
            }
        }
        #region graph drill through

        private void ChartConnections_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Chart clicks drill into the matching child node. If the node isn't found,
            // SelectChild ignores the null and the click does nothing.
            SelectChild(GetChild(@"SqlServerConnectionsVM"));
        }

        private void ChartRingBuffer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Both the ring buffer chart and the CPU chart lead to the same CPU node.
            SelectChild(GetChild(@"SqlServerCpuVM"));
        }

        private void ChartCpu_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"SqlServerCpuVM"));
        }

        private void ChartTransactionsSec_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Transactions, index activity and data movement charts all drill into the database
            // summary node.
            SelectChild(GetChild(@"SqlDbSummaryVM"));
        }

        private void ChartDiskIO_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"DrivesVM"));
        }

        private void ChartBufferActivity_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Buffer activity, compilations, cache hit ratio, OS memory, buffer pages and physical
            // memory charts all lead to the memory node.
            SelectChild(GetChild(@"SqlServerMemoryVM"));
        }

        private void ChartCompilations_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"SqlServerMemoryVM"));
        }

        private void ChartTempDbLog_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                //tempdb
                var sqlDbSummaryVm = (SqlDbSummaryVM)GetChild(@"SqlDbSummaryVM");
                // If no database summary node exists, the cast yields null and this line throws;
                // the catch below reports it to debug output and nothing is selected.
                sqlDbSummaryVm.IsExpanded = true;

                foreach (var child in sqlDbSummaryVm.Children)
                {
                    var sqlDbvm = (SqlDbVM)child;
                    // The name test ignores case, so "TempDB" also matches. The loop does not stop
                    // at a match, so every child with that name is expanded and selected.
                    if (sqlDbvm.DbName.ToLower() == "tempdb")
                    {
                        sqlDbvm.IsExpanded = true;
                        sqlDbvm.IsSelected = true;
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.WriteLine(@"cant get tempdb: " + exception.Message);
            }
        }

        private void ChartIndexActivity_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"SqlDbSummaryVM"));
        }

        private void ChartCacheHitRatios_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"SqlServerMemoryVM"));
        }

        private void ChartOsAvailableMb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"SqlServerMemoryVM"));
        }

        private void ChartDataMovement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"SqlDbSummaryVM"));
        }


        private void ChartErrors_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The errors chart drills into the deadlocks node, not the error summary; that summary
            // opens from ErrorStatusPanel_MouseDown.
            SelectChild(GetChild(@"SqlServerDeadlocksVM"));
        }

        private void ChartBufferPages_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"SqlServerMemoryVM"));
        }

        private void ChartPhysicalMemInUse_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectChild(GetChild(@"SqlServerMemoryVM"));
        }
        #endregion
        #region perfmon error dialog

        private void PerfmonErrorMessage_Click(object sender, RoutedEventArgs e)
        {
            App.ShowPerfmonConnectionAdvice();
        }

        private void PermissionsLabel_Click(object sender, RoutedEventArgs e)
        {
            // The feature use is recorded even when there is no view model and no permissions
            // window opens.
            App.AddFeatureUse("SqlSrvrPermsHypalnk", null);
            var sqlserverVm = (SqlServerVMDt)this.DataContext;
            // Opens the permissions window on its Server tab for this instance.
            if (sqlserverVm != null) App.Mw.ShowSqlPermissions(sqlserverVm, PermissionWindowTab.Server);
        }
        #endregion

        private void TimeViewSelectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = (SqlServerVMDt)this.DataContext;

            // check not new server dialog case
            if (vm != null)
            {
                // An empty name is treated as the new-server dialog case, so no history is
                // requested for a server that does not exist yet.
                if (String.IsNullOrEmpty(vm.Name)) return;
                // The combo itself is passed on as the sender, so the main window reads the chosen
                // time frame from it.
                App.Mw.HistoricComboSelectionChange(sender, HistoryTab.Server, vm.Name,
                       InstanceType.SqlServer);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            PageLoaded = true;
        }

        private void TimeViewSelection_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only warns; the click is not marked handled, so the combo still gets the mouse
            // event.
            if (Helper.HasEnterpriseFeatures(App.EngineVersion) == false)
            {
                App.Mw.ShowEnterpriseLicenseWarning();
            }

        }

        private void ChartConnections_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {

        }
        /// <summary>
        /// Unchain graphic visuals to ensure garbage collection is possible
        /// </summary>
        public void UnbindGraphs()
        {
            // Each visual in the returned list is checked for a saved-able binding before its
            // source is cleared.
            var graphAreasList = UIHelper.GetChildren(this, true);

            foreach (var visual in graphAreasList)
            {
                // The {Binding} sources of the XAML are kept, for RebindGraphs to set again.
                var property = visual is Series ? Series.ItemsSourceProperty
                    : visual is CategoryAxisBase ? CategoryAxisBase.ItemsSourceProperty : null;
                // GetBindingBase returns null when the property has no binding, for example a
                // source set directly in code. Such sources are cleared but not recorded, so
                // RebindGraphs cannot restore them.
                var binding = property == null ? null : BindingOperations.GetBindingBase(visual, property);
                if (binding != null)
                    _graphBindings[visual] = new KeyValuePair<DependencyProperty, BindingBase>(property, binding);
                // The binding is read before this call, so what is saved is the binding as it
                // stood before the source was cleared.
                UIHelper.UnbindGraphItemSource(visual);
            }
        }

        /// <summary>
        /// Sets again the chart sources that UnbindGraphs cleared.
        /// </summary>
        public void RebindGraphs()
        {
            // Does nothing until UnbindGraphs has saved something. The dictionary is not emptied
            // afterwards, so each call applies the same bindings again; SetBinding replaces
            // whatever binding the property has at that moment.
            foreach (var pair in _graphBindings)
            {
                BindingOperations.SetBinding(pair.Key, pair.Value.Key, pair.Value.Value);
            }
        }

        /// <summary>
        /// Set all bindings to ToNull to allow garbage collection to happen.
        /// </summary>
        public void UnbindControls()
        {
            // Chart sources are cleared first, then the refresh handler is removed while
            // DataContext still reaches the view model, and only then is DataContext dropped.
            UnbindGraphs();
            if (this.DataContext is SqlServerVMDt)
            {
                var sqlserverVm = (SqlServerVMDt) DataContext;
                if (sqlserverVm.ServerModel != null)
                {
                    // Removed only when the model exists; with no model the handler stays
                    // subscribed to the view model.
                    sqlserverVm.DataRefreshed -= HandleSqlServerRefresh;
                }
            }

            this.DataContext = null;
        }
        private void MenuItemSessions_Click(object sender, EventArgs e)
        {
            // In the lite edition the menu does nothing, and no feature use is recorded.
            if (App.Mw.LiteEditionTest()) return;
            App.AddFeatureUse("SSvrChrtCtxSessions", null);
            if (DataContext == null) return;
            var vm = (SqlServerVMDt)DataContext;
            vm.IsExpanded = true;
            // The activity child comes from the view model itself, not from a type-name search,
            // and is selected before the main window shows it.
            var sqlServerActivityVm = (SqlServerActivityVM)vm.GetActivityVm();
            sqlServerActivityVm.IsSelected = true;
            App.Mw.ShowSqlActivity(sqlServerActivityVm);
        }

        private void MenuItemCpu_Click(object sender, EventArgs e)
        {
            if (App.Mw.LiteEditionTest()) return;
            App.AddFeatureUse("SSvrChrtCtxCpu", null);
            if (DataContext == null) return;
            var vm = (SqlServerVMDt)DataContext;
            vm.IsExpanded = true;
            // Looked up by type name through Helper; the hard cast and the property sets assume
            // the CPU child exists.
            var cpuVm = (SqlServerCpuVM)Helper.GetSqlServerChildVm(vm, "SqlServerCpuVM");
            cpuVm.IsExpanded = true;
            cpuVm.IsSelected = true;
            App.Mw.ShowCpu();
            // Same path as MenuItemCpuProcesses_Click, except that this one opens the main tab
            // instead of the processes tab.
            App.Mw.SqlServerCpu1.TabMain.IsSelected = true;
        }

        private async void MenuItemDiskIo_Click(object sender, EventArgs e)
        {
            if (App.Mw.LiteEditionTest()) return;
            App.AddFeatureUse("SSvrChrtCtxDiskIo", null);
            if (DataContext == null) return;
            var vm = (SqlServerVMDt)DataContext;
            vm.IsExpanded = true;
            var sqlServerIoVm = (SqlServerIOVM)Helper.GetSqlServerChildVm(vm, "SqlServerIOVM");
            sqlServerIoVm.IsExpanded = true;
            sqlServerIoVm.IsSelected = true;
            // Awaited so that the IO view is shown after the node selection above has been
            // applied.
            await App.Mw.ShowServerIo();
        }

        private void MenuItemMemory_Click(object sender, EventArgs e)
        {
            if (App.Mw.LiteEditionTest()) return;
            App.AddFeatureUse("SSvrChrtCtxMemory", null);
            if (DataContext == null) return;
            var vm = (SqlServerVMDt)DataContext;
            vm.IsExpanded = true;
            // Unlike the other menu items, no child node is selected; only the server node is
            // expanded before the memory view is shown.
            App.Mw.ShowServerMemory();
        }

        private void MenuItemTempDb_Click(object sender, EventArgs e)
        {
            if (App.Mw.LiteEditionTest()) return;
            App.AddFeatureUse("SSvrChrtCtxTempDb", null);
            // The whole lookup is inside the try, so a missing summary node or tempdb entry ends
            // the action with a debug message and no dashboard change.
            try
            {
                if (DataContext == null) return;
                var vm = (SqlServerVMDt)DataContext;
                vm.IsExpanded = true;
                var sqlDbSummaryVm = (SqlDbSummaryVM)Helper.GetSqlServerChildVm(vm, "SqlDbSummaryVM");
                sqlDbSummaryVm.IsExpanded = true;
                var sqlDbVm = Helper.GetSqlDbVmFromSqlServerVm(vm, "tempdb");
                sqlDbVm.IsExpanded = true;
                sqlDbVm.IsSelected = true;
                // The tempdb node is bound to the dashboard after it is selected, so the dashboard
                // shows that database.
                App.Mw.BindSqlDbVmToDashboard(sqlDbVm);
            }
            catch (Exception exception)
            {
                Debug.WriteLine(exception);
            }
        }

        private void MenuItemDeadlock_Click(object sender, EventArgs e)
        {
            if (App.Mw.LiteEditionTest()) return;
            App.AddFeatureUse("SSvrChrtCtxDeadlock", null);
            if (DataContext == null) return;
            var vm = (SqlServerVMDt)DataContext;
            vm.IsExpanded = true;
            // Located by type name, then expanded and selected before the deadlocks view is shown.
            var deadLockVm = (SqlServerDeadlocksVM)Helper.GetSqlServerChildVm(vm, "SqlServerDeadlocksVM");
            deadLockVm.IsExpanded = true;
            deadLockVm.IsSelected = true;
            App.Mw.ShowDeadlocks();

        }

        private void MenuItemCpuProcesses_Click(object sender, EventArgs e)
        {
            if (App.Mw.LiteEditionTest()) return;
            App.AddFeatureUse("SSvrChrtCtxProcesses", null);
            if (DataContext == null) return;
            var vm = (SqlServerVMDt)DataContext;
            vm.IsExpanded = true;
            var cpuVm = (SqlServerCpuVM)Helper.GetSqlServerChildVm(vm, "SqlServerCpuVM");
            cpuVm.IsExpanded = true;
            cpuVm.IsSelected = true;
            App.Mw.ShowCpu();
            App.Mw.SqlServerCpu1.TabProcesses.IsSelected = true;
        }
        #region Historic data functions

        /// <summary>
        /// Requires enterprise licensing; without it the user is warned and nothing else happens.
        /// Otherwise it sets the main window's time-frame label and index 1 before asking for the
        /// history window from one hour ago until now.
        /// </summary>
        public void ShowLastHour()
        {
            if (!App.IsEnterpriseEnabled())
            {
                App.Mw.ShowEnterpriseLicenseWarning();
                return;
            }
            App.AddFeatureUse("ShowLastHour", null);

            // A hard cast: DataContext must implement IHistoryLogger or this throws. A null
            // DataContext just skips the history call.
            var iHistoryLoggerVm = (IHistoryLogger)DataContext;
            if (iHistoryLoggerVm != null)
            {
                App.Mw.SelectedSqlHistoryTimeFrame = "Last Hour";
                App.Mw.SelectedSqlHistoryTimeFrameIndex = 1;
                App.Mw.ShowHistory(
                    iHistoryLoggerVm.UniqueLoggingName,
                        DateTime.Now.AddHours(-1),
                        DateTime.Now,
                        InstanceType.SqlServer, HistoryTab.Server);
            }
        }

        private void MenuItemSessionsHour_Click(object sender, EventArgs e)
        {
            // The sessions history items open the Queries tab for one hour, twelve hours, a day or
            // a week, with no license check here.
            App.Mw.ShowLastHour(((IHistoryLogger)DataContext), HistoryTab.Queries);
        }

        private void MenuItemSessions12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours(((IHistoryLogger)DataContext), HistoryTab.Queries);
        }

        private void MenuItemSessionsDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay(((IHistoryLogger)DataContext), HistoryTab.Queries);
        }

        private void MenuItemSessionsWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek(((IHistoryLogger)DataContext), HistoryTab.Queries);
        }

        #endregion

        #region Alert management

        private void MenuItemMaxSessionConfig_Click(object sender, EventArgs e)
        {
            // Each alert item names a trigger as category plus display name; ShowAlertConfig opens
            // it on the configure tab.
            ShowAlertConfig("Availability", "Maximum Connections");
        }

        private void ShowSqlAlerts()
        {
            var vm = (SqlServerVMDt)DataContext;
            // Selects this instance's alert node in the main window; with no view model nothing is
            // selected.
            if (vm != null) App.Mw.SelectAlertNode(vm);
        }

        private void ShowAlertConfig(string category, string name)
        {
            // Stops here when App.Mw.WarnEnterpriseNotEnabled returns true. Otherwise the node
            // must be selected before the tab and trigger, so that the trigger lookup runs in this
            // instance's alerts.
            if (App.Mw.WarnEnterpriseNotEnabled()) return;
            ShowSqlAlerts();
            App.Mw.Alerts1.TabConfigureAlerts.IsSelected = true;
            App.Mw.Alerts1.SelectTrigger(category, name);
        }

        private void MenuItemLongRunningConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Query", "Long Running Queries");
        }

        private void MenuItemBlockingConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Query", "Blocking Processes");
        }

        private void MenuItemMaxSessionHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Maximum Connections");
        }

        private void ShowAlertHistory(string name)
        {
            if (App.Mw.WarnEnterpriseNotEnabled()) return;
            ShowSqlAlerts();
            // The history tab is selected before filtering, so the filter applies to the list the
            // user sees.
            App.Mw.Alerts1.TabHistory.IsSelected = true;
            App.Mw.Alerts1.FilterHistory(name);
        }

        private void MenuItemLongRunningHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Long Running Queries");
        }

        private void MenuItemBlockingHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Blocking Processes");
        }

        private void MenuItemDashboardHour_Click(object sender, EventArgs e)
        {
            // The dashboard history items open the Server tab over the same four time ranges as
            // the sessions items.
            App.Mw.ShowLastHour(((IHistoryLogger)DataContext), HistoryTab.Server);
        }

        private void MenuItemDashboard12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours(((IHistoryLogger)DataContext), HistoryTab.Server);
        }

        private void MenuItemDashboardDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay(((IHistoryLogger)DataContext), HistoryTab.Server);
        }

        private void MenuItemDashboardWeek_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastWeek(((IHistoryLogger)DataContext), HistoryTab.Server);
        }

        private void MenuItemInstanceCpuConfig_Click(object sender, EventArgs e)
        {
            // CPU alert triggers: instance CPU here and non-instance CPU below, each with config
            // and history entries.
            ShowAlertConfig("CPU", "Instance Cpu %");
        }

        private void MenuItemInstanceCpuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Instance Cpu %");
        }

        private void MenuItemNonInstanceCpuConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("CPU", "Non Instance Cpu %");
        }

        private void MenuItemNonInstanceCpuHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Non Instance Cpu %");
        }

        private void MenuItemFreeDiskSpaceConfig_Click(object sender, EventArgs e)
        {
            // Disk alert triggers, paired in the same config-and-history pattern.
            ShowAlertConfig("Disk", "Free Disk Space");
        }

        private void MenuItemFreeDiskSpaceHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Free Disk Space");
        }

        private void MenuItemDiskQueueLengthConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "Disk Queue Length");
        }

        private void MenuItemDiskQueueLengthHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Disk Queue Length");
        }

        private void MenuItemLogWriteTimeConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "Log Write Time");
        }

        private void MenuItemLogWriteTimeHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Log Write Time");
        }

        private void MenuItemAverageLogWriteTimeConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "Average Log Write Time");
        }

        private void MenuItemAverageLogWriteTimeHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Average Log Write Time");
        }

        private void MenuItemDataFileWriteTimeConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "Data File Write Time");
        }

        private void MenuItemDataFileWriteTimeHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Data File Write Time");
        }

        private void MenuItemAverageDataFileWriteTimeConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "Average Data File Write Time");
        }

        private void MenuItemAverageDataFileWriteTimeHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Average Data File Write Time");
        }

        private void MenuItemIOErrorConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Disk", "IO Error");
        }

        private void MenuItemIOErrorHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("IO Error");
        }

        private void MenuItemDeadlockWeek_Click(object sender, EventArgs e)
        {
            // The deadlock history items open the Deadlocks tab over the same four ranges.
            App.Mw.ShowLastWeek(((IHistoryLogger)DataContext), HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlockDay_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastDay(((IHistoryLogger)DataContext), HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlock12_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLast12Hours(((IHistoryLogger)DataContext), HistoryTab.Deadlocks);
        }

        private void MenuItemDeadlockHour_Click(object sender, EventArgs e)
        {
            App.Mw.ShowLastHour(((IHistoryLogger)DataContext), HistoryTab.Deadlocks);
        }


        private void MenuItemBufferHitRatioConfig_Click(object sender, EventArgs e)
        {
            // Memory alert triggers, in the same config-and-history pattern.
            ShowAlertConfig("Memory", "Buffer Hit Ratio");
        }

        private void MenuItemBufferHitRatioHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Buffer Hit Ratio");
        }

        private void MenuItemPlanHitRatioConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "Plan Hit Ratio");
        }

        private void MenuItemPlanHitRatioHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Plan Hit Ratio");
        }

        private void MenuItemInstanceMemoryConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "Instance Memory");
        }

        private void MenuItemInstanceMemoryHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Instance Memory");
        }

        private void MenuItemPageLifeExpectancyConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "Page Life Expectancy");
        }

        private void MenuItemPageLifeExpectancyHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Page Life Expectancy");
        }

        private void MenuItemOSMemoryStateConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "OS Memory State");
        }

        private void MenuItemOSMemoryStateHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("OS Memory State");
        }

        private void MenuItemInsufficientSystemMemoryConfig_Click(object sender, EventArgs e)
        {
            ShowAlertConfig("Memory", "Insufficient System Memory");
        }

        private void MenuItemInsufficientSystemMemoryHistory_Click(object sender, EventArgs e)
        {
            ShowAlertHistory("Insufficient System Memory");
        }

        #endregion
        private void ShowBaselineCheck_Checked(object sender, RoutedEventArgs e)
        {
            UpdateShowBaseling(true);
            // The feature use is recorded after the setting change has been applied.
            App.AddFeatureUse("HourBaselineOn", null);
        }

        private void ShowBaselineCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateShowBaseling(false);
            App.AddFeatureUse("HourBaselineOff", null);
        }

        /// <summary>
        /// Saves the flag app-wide and persists it before touching the view model. With no view
        /// model the method returns, but the saved setting stays changed. The memory view's
        /// checkbox is then set to match. Any failure goes to both debug output and the NLog
        /// logger.
        /// </summary>
        private void UpdateShowBaseling(bool flag)
        {
            try
            {
                App.ShowHourBaseline = flag;
                App.SaveVolatileProperties();
                var vw = (SqlServerVMDt)DataContext;

                if (vw == null) return;
                vw.DisplayAverages = flag;

                if (App.Mw != null && App.Mw.SqlServerMemory1 != null)
                    App.Mw.SqlServerMemory1.ShowBaselineCheck.IsChecked = flag;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                logger.Error(ex);
            }
        }

        private async void ShowCommunityAvgCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Checking or unchecking the community-average box forces a redraw, so every series is
            // rebuilt with or without the averages.
            await SetYaxis(true);
        }

        private async void ShowCommunityAvgCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            await SetYaxis(true);
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                // A hard cast: a DataContext of another type throws here, while null only skips
                // SetUserInterest.
                var vm = ((SqlServerVMDt)DataContext);
                vm?.SetUserInterest();
                // The rebuild is started without awaiting, so this handler returns before the
                // queued series work has run.
                if(PageLoaded) SetYaxis();
            }
        }
    }
}
