/*
 * Drives a SQL Server extended-events profiler view whose state lives in a SqlServerProfilerVM
 * taken from the DataContext. When the DataContext becomes that view model, sessions are loaded if
 * needed and a one-second timer starts; each tick moves queued events of the displayed session
 * into its grid collection on the UI thread. Choosing a session in the combo disconnects the one
 * it replaces, connects the new one, and for the slow-queries session reads the duration threshold
 * out of the server-side predicate. Selecting a grid row fills the detail, statement and plan
 * panels, and the plan button fetches a plan from its handle at most once per event. Grid handlers
 * share App.GridCopyType, so the copy commands act on whatever the last click, key or select-all
 * chose.
 */
using Infragistics.Windows.DataPresenter.ExcelExporter;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using priteZaCommon.Model;
using System.Threading.Tasks;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Editors;
using quateRo.ViewModel.Sql;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for SqlServerProfiler.xaml
    /// </summary>
    public partial class SqlServerProfiler : UserControl, IExcelExportable
    {
        /// <summary>
        /// Static so every profiler instance writes to the same logger for this class.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Polls the displayed session's event queue; it is created stopped and only started once a
        /// SqlServerProfilerVM arrives as DataContext.
        /// </summary>
        private System.Timers.Timer SessionCheckTimer;
        public SqlServerProfiler()
        {
            InitializeComponent();


            // Interval is 1000 ms, so queued events reach the grid in batches roughly once a
            // second rather than one by one.
            SessionCheckTimer = new System.Timers.Timer(1000);
            SessionCheckTimer.Elapsed += SessionCheckTimer_Elapsed;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the checks below run off
        /// the UI thread and the grid work is marshalled through the dispatcher.
        /// </summary>
        private async void SessionCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Get the event queue, where any new event coming through are stored.
            // Pop them all one by one and display them in the grid.

            if (_vm.CurrentlyDisplayedExSession == null)
                return;
            // An empty queue skips the dispatcher round trip entirely, which keeps idle ticks
            // cheap.
            if (_vm.CurrentlyDisplayedExSession.EventQueue.Count == 0)
                return;
            if (!_vm.IsSelected)
                return; // only show events for the currently displayed server. It will keep on updating through the other servers until something is selected.

            var app = System.Windows.Application.Current;
            // The collection update and ScrollIntoView touch UI-bound objects and must run on the
            // dispatcher thread; awaiting keeps ticks from piling up work on this handler.
            await app.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Any exception here, including from Last() on an empty collection, is caught
                    // and logged so a single bad tick does not escape the async void handler and
                    // take down the process.
                    _vm.CurrentlyDisplayedExSession.UpdateEventCollection();

                    // Counts how many times events were pushed into the UI, once per non-empty
                    // tick that reaches this line.
                    App.ExEventsRefreshesInUi += 1;
                    if (_vm.AutoScrollEnabled)
                    {
                        // Scrolls to the newest row so the latest events stay in view while
                        // auto-scroll is on.
                        dataGridEvents.ScrollIntoView(_vm.CurrentlyDisplayedExSession.EventCollection.Last());
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            });
        }

        /// <summary>
        /// Runs each time the DataContext changes; anything other than a SqlServerProfilerVM is
        /// ignored and leaves _vm as it was.
        /// </summary>
        private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var previousViewModel = e.OldValue;

            if (DataContext is SqlServerProfilerVM)
            {
                _vm = (SqlServerProfilerVM)this.DataContext;
                // Sessions are fetched from the server only the first time this view model is
                // shown, not on every DataContext switch.
                if (!_vm.HasRefreshedSessions)
                {
                    await _vm.RefreshAvailableExSessions();
                }
                // Start is called again on each switch to a profiler view model; starting a
                // running timer leaves it running.
                SessionCheckTimer.Start();
                // Restores the combo selection to the session the view model was already showing,
                // found by reference equality.
                foreach (var session in _vm.ExEventsProducer.ExEvents.ExSessionsCollection)
                {
                    if (session == _vm.CurrentlyDisplayedExSession)
                    {
                        ExEventsSessionsCombo.SelectedItem = session;
                    }
                }

            }
        }

        /// <summary>
        /// Compared case-insensitively against both the SMO session name and the session name to
        /// detect the slow-queries session.
        /// </summary>
        private string _slowQueriesSessionName = priteZaCommon.Helper.AppTitleSingleWord + "-SlowQueries";
        private string _planMissingWarning = "No plan found in cache";

        private SqlServerProfilerVM _vm;
        private ExEventFilters _filtersScreen;
        /// <summary>
        /// Guards LoadUi so its work happens at most once per control.
        /// </summary>
        private bool _persistedLayoutLoaded = false;

        public void LoadUi()
        {
            if (_persistedLayoutLoaded)
                return;
            // When grid layout persistence is off, the flag stays false and a later call will
            // check the setting again.
            if (!global::quateRo.Properties.Settings.Default.PersistGridUi)
                return;

            _persistedLayoutLoaded = true;
        }

        /// <summary>
        /// A click marks the copy mode as selected cells, so the copy menu copies the selection
        /// rather than a previous select-all.
        /// </summary>
        private void dataGridEvents_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            // App.GridCopyType is application-wide, shared with the other grids and read by the
            // copy handlers below.
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateEventDetailsTextBox();
        }

        private void dataGridEvents_KeyUp_1(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateEventDetailsTextBox();
        }

        public void ExportExcel()
        {
            var vm = this.DataContext as SqlServerProfilerVM;

        }

        /// <summary>
        /// Explicit interface implementation that forwards to the control's own Visibility
        /// property.
        /// </summary>
        Visibility IExcelExportable.Visibility
        {
            get { return this.Visibility; }
            set { this.Visibility = value; }
        }

        /// <summary>
        /// Resets the hand cursor set by the row and grid MouseEnter handlers.
        /// </summary>
        private void DataGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void dataGridErrorLog_LayoutUpdated(object sender, EventArgs e)
        {
            // Clears any application-wide cursor override each time layout completes, so an
            // override set elsewhere does not outlive the next layout pass.
            Mouse.OverrideCursor = null;
        }

        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // An Azure database's profiler has no server view model to select.
            var viewModel = this.DataContext as SqlServerProfilerVM;
            // The null-conditional covers both a DataContext that is not a SqlServerProfilerVM and
            // a view model without a server.
            if (viewModel?.SqlServerVM != null)
            {
                var sqlVm = viewModel.SqlServerVM;
                sqlVm.IsSelected = true;
            }
        }


        /// <summary>
        /// Called after clicks and key presses in either grid; with no selected row it leaves every
        /// panel unchanged.
        /// </summary>
        private void UpdateEventDetailsTextBox()
        {
            App.AddFeatureUse("UpdateEventDetailsTextBox");
            // A direct cast, so the selected item of the grid is expected to be an ExEvent or
            // null.
            var selectedEvent = (ExEvent)dataGridEvents.SelectedItem;
            if (selectedEvent != null)
            {
                // The message is cleared first so a warning from a previously selected event does
                // not linger.
                ShowPlanMessageText.Text = "";
                // The warning appears only when a lookup has already been tried and produced no
                // plan; events never looked up show no warning.
                if (selectedEvent.HasAttemptedPlanLookup)
                    if (string.IsNullOrEmpty(selectedEvent.PlanXml))
                        ShowPlanMissingWarning();

                // Stored on the view model so the Show Plan button acts on this event.
                _vm.CurrentlyDisplayedExEvent = selectedEvent;
                SelectedEventTitleText.Text = string.Format("{0} @ {1}", selectedEvent.EventName, selectedEvent.Timestamp);
                EventDetailText.Text = selectedEvent.PropertiesString;
                // Batch text is shown first; for events with no plan handle but inline plan XML,
                // the next step replaces it with that XML.
                Helper.ShowQueryText(StatementText, selectedEvent.BatchText, true);

                if (!selectedEvent.HasPlanHandle)
                    if (!string.IsNullOrEmpty(selectedEvent.PlanXml))
                    {
                        Helper.ShowQueryText(StatementText, selectedEvent.PlanXml, true);
                    }

                // The plan panel is visible when a plan can be fetched by handle or is already
                // present as XML, and collapsed otherwise.
                if (selectedEvent.HasPlanHandle || !string.IsNullOrEmpty(selectedEvent.PlanXml))
                    PlanDetailsPanel.Visibility = Visibility.Visible;
                else
                    PlanDetailsPanel.Visibility = Visibility.Collapsed;
            }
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
            // Select-all returns the copy mode that matches what it selected, which the copy
            // handlers then use.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void dataGridErrorLog_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateEventDetailsTextBox();
        }

        private void dataGridErrorLog_KeyUp_1(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateEventDetailsTextBox();
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // Exports under the base name "ErrorLog" with the given extension; the Excel variant
            // differs only in passing "xlsx".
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

        internal void PersistUi()
        {
        }

        /// <summary>
        /// Re-reads the available sessions from the server on demand, regardless of
        /// HasRefreshedSessions.
        /// </summary>
        private async void RefreshSessions_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ProfilerRefreshSessions");
            await _vm.RefreshAvailableExSessions();
        }

        private async void ConnectSession_Click(object sender, RoutedEventArgs e)
        {
            if (ExEventsSessionsCombo.SelectedItem == null)
                return;

            await ConnectSession((ExEventsSession)ExEventsSessionsCombo.SelectedItem);
        }

        /// <summary>
        /// Fires both for user picks and for the programmatic selection set in
        /// UserControl_DataContextChanged.
        /// </summary>
        private async void ExEventsSessionsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Disconnect a session when it's no longer displayed, but only to the closest when switching between two
            // This is to provide the desired behavior where anything can keep on running in the background
            // at any point of time, and the UI just shows a single session at a time.
            if (e.RemovedItems.Count == 1)
            {
                // Exactly one removed item means a switch from a previous session; the first
                // selection has no removed items, so nothing is disconnected.
                var previousSession = (ExEventsSession)e.RemovedItems[0];
                previousSession.DisconnectIfNecessary(false);
            }
            if (ExEventsSessionsCombo.SelectedItem == null)
                return;

            // The server filter controls are enabled once any session is selected.
            ServerFilterButton.IsEnabled = true;
            ServerFilerInfoPng.IsEnabled = true;

            ExEventsSession newSession = (ExEventsSession)ExEventsSessionsCombo.SelectedItem;

            // Connection happens before the slow-queries check, so the threshold below is written
            // to the session the view model now displays.
            await ConnectSession(newSession);

            // this special case gives an easy to use option to reconfigure slow query tracking from the UI
            if ((newSession.SmoSession?.Name.ToUpper() == _slowQueriesSessionName.ToUpper()) ||
                (newSession?.Name.ToUpper() == _slowQueriesSessionName.ToUpper()))
            {
                DurationShortcutPanel.Visibility = Visibility.Visible;
                // Reads the session's event definitions to recover the current duration threshold
                // from the sp_statement_completed predicate.
                var sessionEvents = await App.ExEventManager.GetSessionEvents(_vm.ExEventsProducer.ExEvents, newSession?.Name);
                var spStatementCompleted = sessionEvents.FirstOrDefault(x => x.EventName == "sqlserver.sp_statement_completed");
                if (spStatementCompleted != null && !string.IsNullOrEmpty(spStatementCompleted.PredicateExpression))
                {
                    var predicateText = spStatementCompleted.PredicateExpression;
                    // The threshold is the text between this marker and the next ')'; for a
                    // predicate containing "[duration],(1000000)" the value parsed is 1000000
                    // microseconds, stored as 1000 milliseconds.
                    var shortcutDurationRexEx = "[duration],(";
                    if (predicateText.Contains(shortcutDurationRexEx))
                    {
                        var startRemovalIndex = predicateText.IndexOf(shortcutDurationRexEx) + shortcutDurationRexEx.Length;
                        var strAfter = predicateText.Substring(startRemovalIndex);
                        var parenthesisIndex = strAfter.IndexOf(')');
                        var microsecondsStr = strAfter.Substring(0, parenthesisIndex);
                        _vm.CurrentlyDisplayedExSession.ShortcutDurationMicroseconds = Int64.Parse(microsecondsStr);
                        // Multiplying by 0.001 then casting truncates, so 1500 microseconds
                        // becomes 1 millisecond.
                        _vm.CurrentlyDisplayedExSession.ShortcutDurationMilliseconds =
                                (Int64)(_vm.CurrentlyDisplayedExSession.ShortcutDurationMicroseconds * 0.001);
                    }
                    else
                    {
                        // A predicate without the duration marker resets both shortcut values to
                        // zero.
                        _vm.CurrentlyDisplayedExSession.ShortcutDurationMicroseconds = 0;
                        _vm.CurrentlyDisplayedExSession.ShortcutDurationMilliseconds = 0;
                    }
                }
            }
            else
            {
                DurationShortcutPanel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shared by the connect button, combo selection and tab re-show; errors are logged and
        /// reflected in the status instead of being thrown.
        /// </summary>
        private async Task ConnectSession(ExEventsSession session)
        {
            App.AddFeatureUse("ProfilrConnSess");
            // Records usage twice: once in general and once tagged with the session name.
            App.AddFeatureUse("ProfilrConnSess:" + session.Name);
            try
            {
                await _vm.ConnectExEventSession(session);
                // Status is set on the view model's current session after the connect call, not on
                // the argument directly.
                if (_vm.CurrentlyDisplayedExSession != null)
                {
                    _vm.CurrentlyDisplayedExSession.Status = "Connected";
                    _vm.CurrentlyDisplayedExSession.IsConnected = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                if (_vm.CurrentlyDisplayedExSession != null)
                {
                    _vm.CurrentlyDisplayedExSession.Status = "Disconnected (error)";
                    _vm.CurrentlyDisplayedExSession.IsConnected = false;
                }
            }
        }

        /// <summary>
        /// Calls both the view model's disconnect and the session's own Disconnect(true), in that
        /// order.
        /// </summary>
        private void DisconnectSession_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ProfilerDisconnectSession");
            _vm.DisConnectExEventSession(_vm.CurrentlyDisplayedExSession);
            _vm.CurrentlyDisplayedExSession.Disconnect(true);
        }

        private void ColumnLayoutCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only items whose content is "Standard" or "SQL Duration", compared
            // case-insensitively, change the duration column; any other text leaves it as is.
            if (((ComboBoxItem)e.AddedItems[0]).Content == null)
                return;
            var text = ((ComboBoxItem)e.AddedItems[0]).Content.ToString();
            if (text == null)
                return;

            if (text.ToUpper() == "STANDARD")
            {
                DurationColumn.Visibility = Visibility.Collapsed;
            }
            if (text.ToUpper() == "SQL DURATION")
            {
                DurationColumn.Visibility = Visibility.Visible;
            }
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ProfilerColumnChooser");
        }

        /// <summary>
        /// Reacts to Visibility on this control: hiding disconnects the displayed session when
        /// needed, showing reconnects it.
        /// </summary>
        private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // for usability reasons, when switching to another tab, disconnect the current displayed grid
            if (this.Visibility != Visibility.Visible)
            {
                if (_vm != null)
                {
                    if (_vm.CurrentlyDisplayedExSession != null && _vm.CurrentlyDisplayedExSession != null)
                    {
                        _vm.CurrentlyDisplayedExSession.DisconnectIfNecessary(false);
                    }
                }
            }

            // Reconnect if necessary when switching back to a tab, but only if it was connected and not forcibly disconnected.
            if (this.Visibility == Visibility.Visible)
            {
                // Reconnection is skipped when the user disconnected the session or its name
                // contains "fake".
                if (_vm != null
                    && _vm.CurrentlyDisplayedExSession != null
                    && !_vm.CurrentlyDisplayedExSession.UserRequestDisconnect
                    && !_vm.CurrentlyDisplayedExSession.Name.Contains("fake"))
                {
                    await ConnectSession(_vm.CurrentlyDisplayedExSession);
                }
            }
        }

        private void ClearGridButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ProfilerClearGrid");
            // Clears only the grid collection; events still waiting in the queue appear on the
            // next timer tick.
            _vm.CurrentlyDisplayedExSession.EventCollection.Clear();
        }

        private async void ShowPlanButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ProfilerShowPlan");
            if (_vm.CurrentlyDisplayedExEvent == null)
                return;

            // Disabled while the lookup runs so repeated clicks cannot start overlapping fetches;
            // the button is disabled only after the null check, so an early return leaves it
            // enabled.
            this.ShowPlanButton.IsEnabled = false;
            ShowPlanMessageText.Text = "";
            try
            {
                var currentEvent = _vm.CurrentlyDisplayedExEvent;
                // The plan is fetched by handle at most once per event; after a failed lookup
                // HasAttemptedPlanLookup blocks further server calls for it.
                if (string.IsNullOrEmpty(currentEvent.PlanXml) && !currentEvent.HasAttemptedPlanLookup)
                {
                    currentEvent.PlanXml = await _vm.GetQueryPlan(currentEvent.PlanHandle);
                    currentEvent.HasAttemptedPlanLookup = true;
                }
                if (string.IsNullOrEmpty(currentEvent.PlanXml))
                {
                    ShowPlanMissingWarning();
                }
                else
                {
                    App.Mw.ShowEstPlanPopoutWindow(currentEvent.PlanXml);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Exceptions are caught above, so the button is re-enabled on every path after it was
            // disabled.
            this.ShowPlanButton.IsEnabled = true;
        }

        private void ShowPlanMissingWarning()
        {
            App.AddFeatureUse("ShowPlanMissingWarning");
            ShowPlanMessageText.Text = this._planMissingWarning;
        }

        private async void ServerFilterButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ProfilerServerFilter");
            // Any earlier filter window is closed before a new one is built, so at most one exists
            // at a time.
            if (_filtersScreen != null)
                _filtersScreen.Close();

            _filtersScreen = new ExEventFilters(_vm.CurrentlyDisplayedExSession, _vm.ExEventsProducer);
            // The session is refreshed before ShowDialog, which blocks until the modal window
            // closes.
            await _filtersScreen.RefreshSession();
            _filtersScreen.ShowDialog();
        }

        private async void DurationShortcutSave_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ProfilerDurationShortcutSave");
            // Only when connected to the service is the threshold saved through the event manager;
            // otherwise the text is only pushed to its bound property.
            if (App.IsConnectedToPriteZaService)
            {
                int enteredMs;
                // The bounds keep the product within Int32: Int32.MaxValue / 1000 is 2147483, so
                // 2147483 passes and 2147484 is rejected without saving; non-numeric text is
                // rejected too.
                if (!Int32.TryParse(DurationShortcutText.Text, out enteredMs)
                    || enteredMs > Int32.MaxValue / 1000 || enteredMs < Int32.MinValue / 1000)
                    return;
                // The entered number is multiplied by 1000, so entering 500 passes 500000 to
                // SaveSessionDuration.
                int timeInMs = enteredMs * 1000;
                var sessionName = _vm.CurrentlyDisplayedExSession.Name;
                App.ExEventManager.SaveSessionDuration(_vm.ExEventsProducer.ExEvents, sessionName, timeInMs);
            }
            else
            {
                var bindingExpression = DurationShortcutText.GetBindingExpression(TextBox.TextProperty);
                bindingExpression.UpdateSource();
            }
        }

        /// <summary>
        /// Row, grid and column handlers pair up: entering shows a hand cursor, leaving restores
        /// the arrow.
        /// </summary>
        private void Row_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        private void Row_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void dataGridEvents_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        private void dataGridEvents_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void DataGridTextColumn_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        private void DataGridTextColumn_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The link's absolute URI is handed to Process.Start to open, and Handled is set so
            // the event is not processed further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
