/*
 * Shows one server's alerts and triggers in a WPF control and edits them through a bound
 * DesktopAlerterVM held in _vm. BindAlerterVm attaches to the view model's PropertyChanged, and
 * the trigger grid is rebound whenever IsBusy falls back to false. The trigger on show lives in
 * TriggerPropertyPanel.DataContext and is copied to the view model's SelectedTrigger. A name asked
 * for too early waits in _pendingTriggerName until a rebind finds it. History is fetched only when
 * its tab is shown, once per bound view model, and a name filter is then applied to the
 * collection's default view. An admin flag gates editing, and a save goes to the service when
 * connected or else to a local trigger store.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Grids.Primitives;
using NLog;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;
using Trigger = priteZaCommon.DTO.Trigger;

namespace quateRo.View.Alerts
{
    /// <summary>
    /// One server's alerts: the current ones, the uncleared ones, the history, and the trigger
    /// configuration. The DataContext is the server's alerter view model.
    /// </summary>
    public partial class Alerts : UserControl
    {
        /// <summary>
        /// Records failed saves and failed recipient lookups.
        /// </summary>
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This is null when nothing is bound or the bound alerter is not a DesktopAlerterVM, and
        /// most members then return early.
        /// </summary>
        private DesktopAlerterVM _vm;
        /// <summary>
        /// Compared by reference with _vm, so history is fetched at most once for each bound view
        /// model until something resets this.
        /// </summary>
        private DesktopAlerterVM _historyLoadedFor;
        /// <summary>
        /// An empty string means no filter, and the value is never null because FilterHistory turns
        /// null into empty.
        /// </summary>
        private string _historyFilter = "";
        /// <summary>
        /// A trigger asked for before the triggers had loaded; it is selected once they have.
        /// </summary>
        private string _pendingTriggerName;
        /// <summary>
        /// Starts true and is changed only by EnableAdminContent and DisableAdminContent, so it
        /// carries over when another view model is bound.
        /// </summary>
        private bool _adminContentEnabled = true;

        public Alerts()
        {
            InitializeComponent();
            // No trigger is on show at first, so the configuration panel starts empty.
            TriggerPropertyPanel.DataContext = null;
            // Grouping by Category produces the GroupByRow rows that HighlightTriggerInGrid
            // expands.
            TriggersGrid.GroupBySettings.GroupByColumns.Add(TriggersGrid.Columns["Category"]);
            AlertsTabControl.SelectionChanged += AlertsTabControl_SelectionChanged;
        }

        public async Task BindAlerterVm(AlerterVM alerterVm)
        {
            if (_vm != null)
            {
                // Detaching from the old view model stops its event from keeping a reference to
                // this control.
                _vm.PropertyChanged -= Vm_PropertyChanged;
            }

            // An alerter of another type still becomes the DataContext, but _vm stays null, so no
            // grid is bound and no history is fetched.
            _vm = alerterVm as DesktopAlerterVM;
            DataContext = alerterVm;
            // This runs after _vm is assigned, so it also clears the new view model's
            // SelectedTrigger.
            BindTriggerPropertyPanel(null);
            DescriptionText.Text = "";
            if (_vm == null)
            {
                return;
            }

            // GetTriggerData replaces the trigger list and clears IsBusy when done; the grid is
            // rebound then.
            _vm.PropertyChanged += Vm_PropertyChanged;
            BindTriggersGrid();
            // The kept filter is set on the new view model's history view.
            ApplyHistoryFilter();
            // History is fetched here only if its tab is already open; otherwise selecting the tab
            // fetches it.
            if (TabHistory.IsSelected)
            {
                await GetAlertHistory();
            }
        }

        /// <summary>
        /// Called before a refresh of the dashboards: the view lets go of its view model.
        /// </summary>
        public void UnbindControls()
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= Vm_PropertyChanged;
            }
            _vm = null;
            // Clearing this makes the next bind fetch history again, even if the same view model
            // is bound.
            _historyLoadedFor = null;
            BindTriggerPropertyPanel(null);
            TriggersGrid.ItemsSource = null;
            DataContext = null;
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the bound view model turning not busy counts, so events from a view model that
            // was swapped out are ignored.
            if (e.PropertyName == nameof(AlerterVM.IsBusy) && sender == _vm && !_vm.IsBusy)
            {
                // BeginInvoke queues the rebind on the control's dispatcher, so it runs on the UI
                // thread whichever thread raised the event.
                Dispatcher.BeginInvoke((Action)BindTriggersGrid);
            }
        }

        /// <summary>
        /// Shows the view model's current trigger list, keeping the trigger on show selected.
        /// </summary>
        public void BindTriggersGrid()
        {
            if (_vm == null)
            {
                return;
            }

            // The name is read before rebinding so the matching trigger can be found in the new
            // list, which may hold different instances.
            var shownName = (TriggerPropertyPanel.DataContext as Trigger)?.Name;
            // Setting null first makes the grid rebuild even when ListTriggers is the same list
            // instance as before.
            TriggersGrid.ItemsSource = null;
            TriggersGrid.ItemsSource = _vm.Triggers.ListTriggers;
            HistoryFilterCombo.ItemsSource = _vm.Triggers.ListTriggers;

            // A pending name wins over the one on show, and it is cleared only once found. For
            // example, if SelectTrigger asks for CPU before the list loads, the name waits here;
            // when IsBusy falls, this rebind finds CPU, shows it and clears the pending name.
            var name = _pendingTriggerName ?? shownName;
            if (name != null)
            {
                var trigger = FindTrigger(name);
                if (trigger != null)
                {
                    _pendingTriggerName = null;
                    BindTriggerPropertyPanel(trigger);
                    HighlightTriggerInGrid(trigger);
                }
            }
        }

        /// <summary>
        /// Shows the trigger in the configuration panel. The category names the group that the
        /// callers expect the trigger in; the trigger is found by its name.
        /// </summary>
        public void SelectTrigger(string category, string name)
        {
            // The category plays no part in the lookup, so the first trigger whose name matches,
            // ignoring case, is taken from whatever group it is in.
            var trigger = FindTrigger(name);
            if (trigger == null)
            {
                // With no match, because nothing is bound or the list has not loaded, the name is
                // kept for BindTriggersGrid, and a later call replaces it.
                _pendingTriggerName = name;
                return;
            }

            BindTriggerPropertyPanel(trigger);
            HighlightTriggerInGrid(trigger);
        }

        public void ShowTriggerForAlert(Alert alert)
        {
            // An alert with no trigger falls back to its own name and passes a null category.
            SelectTrigger(alert.Trigger?.Category.ToString(), alert.Trigger?.Name ?? alert.Name);
        }

        public void BindTriggerPropertyPanel(Trigger trigger)
        {
            TriggerPropertyPanel.DataContext = trigger;
            // The panel is editable only when there is a trigger and admin content is enabled, the
            // same rule SetAdminContent applies.
            TriggerPropertyPanel.IsEnabled = trigger != null && _adminContentEnabled;
            if (_vm != null)
            {
                _vm.SelectedTrigger = trigger;
            }
            // Any earlier save status belonged to the trigger shown before, so it is cleared.
            SaveStatusText.Text = "";
            DescriptionText.Text = trigger?.Description ?? "";
        }

        /// <summary>
        /// Opens the trigger's group and makes its row the active one.
        /// </summary>
        public void HighlightTriggerInGrid(Trigger trigger)
        {
            // The trigger is looked up again by name, so an instance from an older list still
            // reaches the row in the current list.
            var item = FindTrigger(trigger.Name);
            if (item == null)
            {
                return;
            }

            // Only group rows are checked, and each group that holds the item is opened so its row
            // can become active.
            foreach (var row in TriggersGrid.Rows)
            {
                if (row is GroupByRow groupRow && groupRow.GroupByData.Items.Contains(item))
                {
                    groupRow.IsExpanded = true;
                }
            }
            TriggersGrid.ActiveItem = item;
        }

        public void ShowDescriptionGrid()
        {
            DescriptionGrid.Visibility = Visibility.Visible;
        }

        public void ShowNewCustomAlertWindow()
        {
            if (_vm == null)
            {
                return;
            }

            var dlg = new CustomAlert(_vm);
            dlg.CreateNewTrigger();
            dlg.ShowDialog();
        }

        public void ShowCopySettingsWindow()
        {
            if (_vm == null)
            {
                return;
            }

            var dlg = new AlertConfigCopy(_vm.InstanceType, _vm.InstanceName, this);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Maintenance windows are part of a SQL Server instance's settings; that dialog opens on
        /// its maintenance windows tab.
        /// </summary>
        public async void ShowMaintWindow()
        {
            // Only the SQL alerter view model carries the server view model these settings belong
            // to; any other alerter gets an explanation instead.
            if (!(_vm is SqlAlertsVM sqlAlertsVm))
            {
                MessageBox.Show("Maintenance windows are set in a SQL Server instance's settings.", App.AppTitleShort,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SqlServerOptions(sqlAlertsVm.SqlServerVM) { Owner = App.Mw };
            // ShowDialog comes after the awaited SetUi, so the dialog opens already filled in on
            // its second tab.
            await dlg.SetUi();
            dlg.TabControl1.SelectedIndex = 1;
            dlg.ShowDialog();
        }

        public void EnableAdminContent()
        {
            _adminContentEnabled = true;
            SetAdminContent();
        }

        public void DisableAdminContent()
        {
            _adminContentEnabled = false;
            SetAdminContent();
        }

        private void SetAdminContent()
        {
            // The check box follows the flag, so toggling it by command keeps the two in step.
            AdminCheckBox.IsChecked = _adminContentEnabled;
            AdminButtonsPanel.IsEnabled = _adminContentEnabled;
            ClearAllButton.IsEnabled = _adminContentEnabled;
            ClearSelectedButton.IsEnabled = _adminContentEnabled;
            // The panel stays disabled while no trigger is on show, even with admin content
            // enabled.
            TriggerPropertyPanel.IsEnabled = _adminContentEnabled && TriggerPropertyPanel.DataContext != null;
        }

        /// <summary>
        /// Stores the trigger (by default the one on show) for this server: with the service when
        /// connected, otherwise in the local trigger store. A quiet save shows no status.
        /// </summary>
        public void SaveCurrentTrigger(Trigger trigger, bool quiet)
        {
            // A null argument means the trigger on show; with neither there is nothing to save.
            trigger = trigger ?? TriggerPropertyPanel.DataContext as Trigger;
            if (_vm == null || trigger == null)
            {
                return;
            }

            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    App.PriteZaServerProxy.Service.SaveTrigger(_vm.InstanceName, _vm.InstanceType, trigger);
                }
                else
                {
                    // The local store is opened on the first offline save.
                    if (_vm.TriggerDb == null)
                    {
                        _vm.OpenTriggerFile();
                    }
                    _vm.TriggerDb.WriteTrigger(_vm.InstanceName, _vm.InstanceType, trigger);
                }

                // Feature use is recorded only after a save succeeds.
                App.AddFeatureUse("SaveTrigger");
                if (!quiet)
                {
                    SaveStatusText.Text = "Saved";
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in the status even on a quiet save.
                logger.Error(ex, "Saving trigger {0} failed", trigger.Name);
                SaveStatusText.Text = "Not saved: " + ex.Message;
            }
        }

        /// <summary>
        /// Loads the alert history of the chosen number of days.
        /// </summary>
        public async Task GetAlertHistory()
        {
            if (_vm == null)
            {
                return;
            }

            // The view model is captured before the await. If another one is bound meanwhile, the
            // history counts as loaded for the one it was fetched for, and the new one still
            // fetches its own when asked.
            var vm = _vm;
            // Each combo item's content is a day count as text; for example, 7 gives the range
            // from seven days ago to now. The items must be ComboBoxItems holding strings, or the
            // casts or Parse throw.
            var days = int.Parse((string)((ComboBoxItem)HistoryDaysCombo.SelectedItem).Content);
            await vm.GetAlertsHistory(DateTime.Now.AddDays(-days), DateTime.Now);
            _historyLoadedFor = vm;
            // The filter is set on the default view of the collection the view model holds after
            // loading.
            ApplyHistoryFilter();
        }

        /// <summary>
        /// Shows only the history of the named alert; an empty name shows all of it.
        /// </summary>
        public void FilterHistory(string alertName)
        {
            _historyFilter = alertName ?? "";
            // The combo shows the filter in effect.
            HistoryFilterCombo.Text = _historyFilter;
            ApplyHistoryFilter();
            // The call is not awaited, so this returns before loading ends, and GetAlertHistory
            // filters the result itself once loaded.
            if (_vm != null && _historyLoadedFor != _vm)
            {
                GetAlertHistory();
            }
        }

        private void ApplyHistoryFilter()
        {
            if (_vm == null)
            {
                return;
            }

            // A local copy keeps the predicate tied to the filter it was built with.
            var filter = _historyFilter;
            var view = CollectionViewSource.GetDefaultView(_vm.AlertHistoryCollection);
            // An empty filter removes the predicate; otherwise only alerts whose Name equals the
            // filter, ignoring case, stay, so cpu keeps CPU but not CPU High.
            view.Filter = filter.Length == 0 ? null : (Predicate<object>)(o => string.Equals(((Alert)o).Name, filter, StringComparison.OrdinalIgnoreCase));
        }

        public async Task CopyConfigFromTriggers(System.Collections.Generic.List<Trigger> triggers)
        {
            // This expects a bound view model, and the grid is rebound afterward to show the
            // copied settings.
            await _vm.CopyConfigFromTriggers(triggers);
            BindTriggersGrid();
        }

        public async Task CopyConfigFromServer(string sourceInstanceName)
        {
            await _vm.CopyConfigFromServer(sourceInstanceName);
            BindTriggersGrid();
        }

        public async Task CopyConfigToServers(System.Collections.Generic.List<string> serverNames)
        {
            await _vm.CopyConfigToServers(serverNames);
        }

        private Trigger FindTrigger(string name)
        {
            // Returns null when nothing is bound; matching ignores case and takes the first of any
            // duplicate names.
            return _vm?.Triggers.ListTriggers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private async void AlertsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of the grids inside the tabs bubble up here as well.
            if (e.OriginalSource != AlertsTabControl)
            {
                return;
            }

            // History is fetched when its tab opens, unless it is already loaded for this view
            // model.
            if (TabHistory.IsSelected && _vm != null && _historyLoadedFor != _vm)
            {
                await GetAlertHistory();
            }
        }

        private void AlertGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowAlertDescription((XamGrid)sender);
        }

        private void AlertGrid_KeyUp(object sender, KeyEventArgs e)
        {
            ShowAlertDescription((XamGrid)sender);
        }

        private void ShowAlertDescription(XamGrid grid)
        {
            // A click or key in an alert grid sets the copy mode back to selected cells, undoing a
            // select-all.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            if (grid.ActiveItem is Alert alert)
            {
                DescriptionText.Text = alert.Description;
                ShowDescriptionGrid();
            }
        }

        private void TriggersGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowActiveTrigger();
        }

        private void TriggersGrid_KeyUp(object sender, KeyEventArgs e)
        {
            ShowActiveTrigger();
        }

        private void ShowActiveTrigger()
        {
            // Nothing changes when the active item is not a trigger, such as a group row.
            if (TriggersGrid.ActiveItem is Trigger trigger)
            {
                BindTriggerPropertyPanel(trigger);
                ShowDescriptionGrid();
            }
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no view model is bound.
            _vm?.ClearAllAlerts();
        }

        /// <summary>
        /// Marks the selected uncleared alert cleared and stores the change.
        /// </summary>
        private void ClearSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null || !(dataGridUnclearedAlerts.ActiveItem is Alert alert))
            {
                return;
            }

            // The status is set, queued and flushed at once, and only then is the alert removed
            // from the uncleared list on screen.
            alert.Status = AlertStatus.Cleared;
            _vm.AddAlertToUpdateList(alert);
            _vm.FlushAlertUpdates();
            _vm.UnclearedAlertsCollection.Remove(alert);
        }

        private async void RefreshHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            await GetAlertHistory();
        }

        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            FilterHistory(HistoryFilterCombo.Text);
        }

        private void ShowAllButton_Click(object sender, RoutedEventArgs e)
        {
            FilterHistory("");
        }

        private void SaveTriggerButton_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentTrigger(null, false);
        }

        private async void MajorRecipientsButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowRecipients(AlertPriority.Major);
        }

        private async void MinorRecipientsButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowRecipients(AlertPriority.Minor);
        }

        private async Task ShowRecipients(AlertPriority priority)
        {
            if (!(TriggerPropertyPanel.DataContext is Trigger trigger))
            {
                return;
            }

            try
            {
                // Recipients and groups are fetched one after the other; if either fails, the
                // error is only logged and no dialog opens.
                var recipients = await App.TriggerManager.GetRecipients();
                var groups = await App.TriggerManager.GetRecipientGroups();
                var dlg = new AlertEmail(this) { DataContext = new AlertEmailVM(trigger, priority, groups, recipients) };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Opens the custom alert on show to change or delete it.
        /// </summary>
        private void EditCustomAlertButton_Click(object sender, RoutedEventArgs e)
        {
            // Only custom triggers are edited here; a missing view model, no trigger on show or
            // another category all get the same message.
            if (_vm == null || !(TriggerPropertyPanel.DataContext is Trigger trigger) || trigger.Category != TriggerCategory.Custom)
            {
                MessageBox.Show("Select a custom alert first.", App.AppTitleShort, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new CustomAlert(_vm);
            dlg.SetExistingTrigger(trigger);
            dlg.UpdateUi();
            dlg.ShowDialog();
            // After the dialog closes, the panel shows the trigger found again by name, or nothing
            // if no trigger has that name any more.
            BindTriggerPropertyPanel(FindTrigger(trigger.Name));
        }

        private void HasAlerter_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _vm != null;
        }

        private void UnSnooze_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Comparing with true turns a missing view model into false.
            e.CanExecute = _vm?.IsSnoozed == true;
        }

        private void Admin_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Admin commands need both a bound view model and the admin flag.
            e.CanExecute = _vm != null && _adminContentEnabled;
        }

        /// <summary>
        /// A reader of the service may not change the alerts.
        /// </summary>
        private void AdminEnabled_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // This gates only the toggle of the admin flag, by the service role alone.
            e.CanExecute = !App.ServiceRoleIsReader;
        }

        private void AdminEnabled_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (_adminContentEnabled)
            {
                DisableAdminContent();
            }
            else
            {
                EnableAdminContent();
            }
        }

        private void Snooze_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Each snooze command maps to its hours, and any other command routed here gives 0.
            var hours = e.Command == AlertsCommands.SnoozeHour ? 1
                : e.Command == AlertsCommands.Snooze4Hour ? 4
                : e.Command == AlertsCommands.Snooze12Hour ? 12
                : e.Command == AlertsCommands.Snooze24Hour ? 24 : 0;
            _vm?.Snooze(hours);
            // Use is recorded even when no view model is bound, and 0 hours counts as an unsnooze.
            App.AddFeatureUse(hours == 0 ? "AlertsUnSnooze" : "AlertsSnooze");
        }

        private void CreateCustomAlert_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowNewCustomAlertWindow();
        }

        private void CopyConfig_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowCopySettingsWindow();
        }

        private void MaintWindowButton_Click(object sender, RoutedEventArgs e)
        {
            // The maintenance dialog is not awaited, so this handler returns while SetUi is still
            // running.
            ShowMaintWindow();
        }

        private void CompareButton_Click(object sender, RoutedEventArgs e)
        {
            if (TriggerPropertyPanel.DataContext is Trigger trigger)
            {
                // Owning the dialog by the main window keeps it in front of that window.
                new AlertCompare(trigger) { Owner = App.Mw }.ShowDialog();
            }
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // Copies using the mode last set by a grid click, a key press or select-all.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Select-all returns the copy mode that later copies use.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Alerts", "csv");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }
    }
}
