/*
 * Code-behind for a WPF user control that shows the sessions and requests of an Azure SQL database
 * from an AzureDbActivityDesktopBaseVM, which it caches in _vm when DataContextChanged delivers
 * one. A row click in any session grid goes through RequestSessionData: SetActiveQuery shows the
 * row's own query text and estimated plan at once, then a BackgroundWorker fetches locks, waits
 * and the query plan, which the completion handler binds on the UI thread. Rows from the active
 * and blocked grids also start a second worker for live operator statistics, from which a
 * percent-complete figure is summed. Refresh is either manual, through
 * RefreshSessionsManuallyAsync, or automatic, through HandleServerRefresh, and SetVmRefreshMode
 * saves the choice in application settings. Kill commands go through the connected service when
 * there is one and otherwise straight to the database model, then refresh the lists.
 */
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Documents;
using Infragistics.Documents.Parsing;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Xml.Linq;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure.AzureDbActivity;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;

namespace quateRo.View.Sql
{
  public partial class AzureDbActivity : UserControl, IExcelExportable, IDisposable
  {
    private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    private AzureDbActivityDesktopBaseVM _vm;
    /// <summary>
    /// Static, so shared by every instance of this control, and true at start, so
    /// HandleServerRefresh ignores refresh events until SetVmRefreshMode picks automatic mode.
    /// </summary>
    private static bool _isManualRefreshMode = true;

    /// <summary>
    /// Target of the live-statistics fetch, also static; a session id of 0 means no target, and
    /// BgwLiveStats_RunWorkerCompleted resets both ids to 0 when no live nodes come back.
    /// </summary>
    private static int _liveStatSessionId = 0;
    private static int _liveStatRequestId = 0;
    /// <summary>
    /// Plan handle of the first live node from the last fetch; BgwLiveStats_DoWork compares against
    /// it to decide whether a second sample is needed.
    /// </summary>
    private static string _liveStatPlanHandle = null;

    /// <summary>
    /// Last row passed to SetActiveQuery; its session id and start time decide whether the next
    /// click is the same request or a new one.
    /// </summary>
    private static SessionRequest _selectedSession;
    /// <summary>
    /// Session id as text, read by the details worker at the start of each run and parsed by
    /// KillActive_Click; null until a row has been selected.
    /// </summary>
    private static string _detailSpid;
    private static string _queryPlanHandle;
    /// <summary>
    /// RefreshSessionButton_Click re-requests live statistics only while this is true.
    /// </summary>
    private bool _LiveStatsEnabled;
    private bool _currentlyRequestingText;
    /// <summary>
    /// Set by a right-click in the live plan grid and read by OperatorInEstPlan_Click.
    /// </summary>
    private LiveQueryNode _selectedLiveQueryNode;
    /// <summary>
    /// Makes LoadUi apply persisted grid layouts at most once per instance.
    /// </summary>
    private bool _persistedLayoutLoaded;
    /// <summary>
    /// Each worker below is started only after an IsBusy check, because
    /// BackgroundWorker.RunWorkerAsync throws while a run is still in progress.
    /// </summary>
    private readonly BackgroundWorker bgwKill;
    private readonly BackgroundWorker bgwDetails;
    private readonly BackgroundWorker bgwLiveStats;
    private readonly BackgroundWorker bgwRefreshProps;
    private readonly BackgroundWorker bgwFlasher;
    private readonly BackgroundWorker BgWorkerExePlanOperatorDetails;

    public AzureDbActivity()
    {
      bgwKill = new BackgroundWorker();
      bgwDetails = new BackgroundWorker();
      bgwLiveStats = new BackgroundWorker();
      bgwRefreshProps = new BackgroundWorker();
      bgwFlasher = new BackgroundWorker();
      BgWorkerExePlanOperatorDetails = new BackgroundWorker();

      InitializeComponent();

      // DoWork runs on a thread-pool thread, while RunWorkerCompleted comes back on the UI thread,
      // so all control updates live in the completion handlers.
      bgwDetails.DoWork += BgwDetails_DoWork;
      bgwDetails.RunWorkerCompleted += BgwDetails_RunWorkerCompleted;

      BgWorkerExePlanOperatorDetails.DoWork += BgWorkerExePlanOperatorDetails_DoWork;
      BgWorkerExePlanOperatorDetails.RunWorkerCompleted += BgWorkerExePlanOperatorDetails_RunWorkerCompleted;

      bgwLiveStats.DoWork += BgwLiveStats_DoWork;
      bgwLiveStats.RunWorkerCompleted += BgwLiveStats_RunWorkerCompleted;

      bgwRefreshProps.DoWork += BgwRefreshProps_DoWork;
      bgwRefreshProps.RunWorkerCompleted += BgwRefreshProps_RunWorkerCompleted;

      bgwFlasher.DoWork += BgwFlasher_DoWork;
      bgwFlasher.RunWorkerCompleted += BgwFlasher_RunWorkerCompleted;

      // The query box gets a T-SQL-aware document and placeholder text, which remains until a row
      // is clicked.
      QueryText.Document = new TextDocument();
      QueryText.Document.Language = new TSqlLanguage();


      QueryText.Document.Append("Click above grid");

      // Selecting index 1 raises SelectionChanged, but _vm is still null here, so SetVmRefreshMode
      // returns early and only the combo shows the saved mode until the setting is applied again.
      if (quateRo.Properties.Settings.Default.IsManualActivityRefresh)
      {
        RefreshModeCombo.SelectedIndex = 1;
      }
    }

    /// <summary>
    /// Sleeping on the worker thread keeps the busy animation visible for about 400 ms without
    /// blocking the UI; the completion handler then hides it.
    /// </summary>
    private void BgwFlasher_DoWork(object sender, DoWorkEventArgs e)
    {
      Thread.Sleep(400);
    }

    private void BgwFlasher_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      ManualRefreshBusyAnimation.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// No background work is done; the run only defers the completion handler, which restores the
    /// wait cursor set in LiveStatsNotSupportedRefresh_Click and redraws.
    /// </summary>
    private void BgwRefreshProps_DoWork(object sender, DoWorkEventArgs e)
    {
    }

    private void BgwRefreshProps_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {

      Cursor = Cursors.Arrow;
      UpdateUi();
    }

    /// <summary>
    /// With session 0, the id is taken from the SessionId box and the request id is set to 0, but
    /// nothing is fetched; int.Parse throws if the box holds non-numeric text. A call made while a
    /// fetch is running is dropped, not queued.
    /// </summary>
    private void RequestLiveStats(int session, int request)
    {
      if (session == 0)
      {
        if (SessionId.Text != "")
        {
          _liveStatSessionId = int.Parse(SessionId.Text);
          _liveStatRequestId = 0;
        }
        return;
      }
      if (!bgwLiveStats.IsBusy)
      {
        _liveStatSessionId = session;
        _liveStatRequestId = request;

        if (_vm == null)
        {
          return;
        }

        // The grid is disabled and unbound while the fetch runs, so no stale nodes remain visible.
        BusyIndicatorLiveOperators.IsBusy = true;
        LiveExePlanGrid.IsEnabled = false;
        LiveExePlanGrid.ItemsSource = null;
        GC.Collect();

        // The view model goes in as the worker argument, so DoWork reads it from e.Argument
        // instead of touching the field.
        bgwLiveStats.RunWorkerAsync(_vm);
      }
    }

    private AzureDbActivityDesktopBaseVM GetDataContext()
    {
      return (AzureDbActivityDesktopBaseVM)DataContext;
    }
    /// <summary>
    /// Blocks the worker thread on the async fetch. If the first node's plan handle differs from
    /// the last one seen, a second sample is taken with an extra argument of 1. For example, the
    /// first fetch returns handle A against null, so two samples are taken; a later fetch still on
    /// A takes one. Exceptions are only logged, so the completion handler still runs normally.
    /// </summary>
    private void BgwLiveStats_DoWork(object sender, DoWorkEventArgs e)
    {
      try
      {
        var vm = (AzureDbActivityDesktopBaseVM)e.Argument;

        vm.GetLiveSessionStatsAsync(_liveStatSessionId, _liveStatRequestId).GetAwaiter().GetResult();
        if (vm.LiveRequestNodes.Count > 0)
        {
          var nextHandle = vm.LiveRequestNodes[0].PlanHandle;
          if (nextHandle != _liveStatPlanHandle)
          {
            _liveStatPlanHandle = nextHandle;
            vm.GetLiveSessionStatsAsync(_liveStatSessionId, _liveStatRequestId,  1).GetAwaiter().GetResult();
            Debug.WriteLine("New plan - getting 2nd sample...");
          }
        }
      }
      catch (Exception ex)
      {
        _logger.Error(ex);
      }
    }

    /// <summary>
    /// Sums across all live nodes: 250 actual rows against 1000 estimated gives 25.0%, formatted
    /// with the current culture. An estimate sum of 0 shows "N/A" rather than dividing by zero, and
    /// an empty node list clears the live target so later refreshes skip live statistics.
    /// </summary>
    private void BgwLiveStats_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      try
      {
        BusyIndicatorLiveOperators.IsBusy = false;

        LiveExePlanGrid.IsEnabled = true;
        if (_vm == null)
        {
          return;
        }

        LiveExePlanGrid.ItemsSource = null;

        if (_vm.LiveRequestNodes.Count > 0)
        {
          LiveExePlanGrid.ItemsSource = _vm.LiveRequestNodes;
        }

        var estRows = _vm.LiveRequestNodes.Sum(x => x.EstimateRowCount);
        var actualRows = _vm.LiveRequestNodes.Sum(x => x.RowCount);
        if (estRows > 0)
        {
          var pcCompl = ((float)actualRows / (float)estRows) * 100;
          TotalPcComplete.Text = pcCompl.ToString("N1") + "%";
        }
        else
        {
          TotalPcComplete.Text = "N/A";
        }

        if (!string.IsNullOrEmpty(_vm.LiveSessionPlanString) && !_vm.LiveSessionPlanString.Contains("type limitations"))
        {
          var planXn = XDocument.Parse(_vm.LiveSessionPlanString);
        }

        if (_vm.LiveRequestNodes.Count == 0)
        {
          _liveStatSessionId = 0;
          _liveStatRequestId = 0;
          _liveStatPlanHandle = null;
        }
      }
      catch (Exception ex)
      {
        _logger.Error(ex);
      }
    }

    private void BgwKill_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      ClearSessionDetails();
      RefreshSessionsManuallyAsync();
    }

    /// <summary>
    /// Handler for AzureDb.DataRefreshed: the view model copies the model's refreshed session
    /// lists, and UpdateUi marshals to the UI thread. The flash runs only when the view model is
    /// also in automatic mode.
    /// </summary>
    public void HandleServerRefresh(object sender, EventArgs e)
    {
      if (_isManualRefreshMode)
      { 
        return;
      }

      // The view model copies the new lists first, so the queued UI update reads them.
      _vm?.RefreshData();
      UpdateUi();

      if (_vm == null)
      {
        return;
      }

      if (!_vm.IsManualRefreshMode)
      {
        FlashRefreshBusyGif();
      }
    }

    /// <summary>
    /// Detaches from the model's DataRefreshed event so this control stops receiving refreshes,
    /// then clears DataContext. The DataContextChanged handler only assigns _vm for a view model,
    /// so _vm keeps its old reference.
    /// </summary>
    public void UnbindControls()
    {
      if (DataContext != null)
      {
        if (DataContext is AzureDbActivityDesktopBaseVM)
        {
          var viewModel = (AzureDbActivityDesktopBaseVM)DataContext;
          viewModel.AzureDb.DataRefreshed -= HandleServerRefresh;
        }

        DataContext = null;
      }
    }

    
    /// <summary>
    /// Posted to the dispatcher because StartBusyFlash touches controls and may be reached from the
    /// model's refresh event.
    /// </summary>
    private void FlashRefreshBusyGif()
    {
      Dispatcher.BeginInvoke(new Action(() =>
      {
        StartBusyFlash();
      }), null);
    }
    /// <summary>
    /// ItemsSource is a plain IEnumerable with no Count, so items are counted by enumerating; a
    /// null source counts as 0.
    /// </summary>
    private int GetDataGridItemCount(XamGrid grid)
    {
      var activeRows = 0;

      if (grid.ItemsSource != null)
      {
        foreach (var item in grid.ItemsSource)
        {
          activeRows ++;
        }
      }
      return activeRows;
    }
    /// <summary>
    /// The work is queued with BeginInvoke, so this can be called from any thread and returns
    /// before the UI is updated. Errors inside the queued action are logged by the inner catch; the
    /// outer catch covers only the scheduling.
    /// </summary>
    public void UpdateUi()
    {
      try
      {
        Dispatcher.BeginInvoke(new Action(() =>
        {
          try
          {
            // Environment and enterprise view models, or no context at all, leave the tabs
            // untouched.
            if (DataContext is EnvironmentVM)
            {
              return;
            }
            if (DataContext is EnterpriseVm)
            {
              return;
            }
            if (DataContext == null)
            {
              return;
            }

            BindSessionsGrid();

            if (_vm == null)
            {
              return;
            }

            // While the view model is selected, the model is asked to include full query text in
            // its refreshes.
            if (_vm.IsSelected)
            {
              _vm.AzureDbVM.SetIncludeQueryFullQueryText(true);
            }

            var setting = _vm?.AzureDb;
            if (setting != null)
            {
              var str = "";


              LiveStatsNotSupportedRefreshButton.Visibility = Visibility.Hidden;

              if (!string.IsNullOrEmpty(str))
              {
         
                _LiveStatsEnabled = false;
                LiveStatsNotSupportedGrid.Visibility = Visibility.Visible;
                LiveStatsNotSupportedMessage.Text = str;

              }
        
          
            }

          }
          catch (Exception exception)
          {
            _logger.Error(exception);
          }
        }), null);
      }
      catch (Exception exception)
      {
        _logger.Error(exception.Message);
      }
    }

    /// <summary>
    /// Tells the service to stop sending full query text for this view model's name, only when
    /// connected and a request is flagged. It runs on the thread pool and is not awaited, so the
    /// caller is never held up by the service call.
    /// </summary>
    public void UnRequestQueryText()
    {
      if (App.IsConnectedToPriteZaService)
      {
        if (_currentlyRequestingText)
        {
          try
          {
            Debug.WriteLine("UnRequestQueryText az db activity @ " + DateTime.Now);
            Task.Run(() =>
            {
              App.PriteZaServerProxy.Service.SetFlagIncludeQueryFullQueryText(_vm.Name, false, InstanceType.SqlServer);
            });
          }
          catch (Exception ex)
          {
            _logger.Error(ex);
          }
        }
      }
    }
    public void ExportExcel()
    {
    }
    public void RequestQueryText()
    {
      if (App.IsConnectedToPriteZaService)
      {

        try
        {
          var vms = DataContext as AzureDbActivityDesktopBaseVM;

        }
        catch (Exception ex)
        {
          _logger.Error(ex);
        }

      }
    }
    #region Grid / session click events

    private void UpdateSampleTextBoxes(TextBlock timeTb, XamGrid dg)
    {

      App.AddFeatureUse("ServerSessionGridLine");
    }
    /// <summary>
    /// Any key or click in the active grid shows the kill button.
    /// </summary>
    private void dataGridActiveConnections_KeyUp(object sender, KeyEventArgs e)
    {
      KillActive.Visibility = Visibility.Visible;
      UpdateSampleTextBoxes(ActiveStatementTime, (XamGrid)sender);
    }
    private void dataGridActiveConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      KillActive.Visibility = Visibility.Visible;
      UpdateSampleTextBoxes(ActiveStatementTime, (XamGrid)sender);
    }
    private void DisplayNameText_MouseDown(object sender, MouseButtonEventArgs e)
    {
    }

    #endregion
    public void ResetUi()
    {
      ActiveStatementTime.Text = string.Empty;
    }

    /// <summary>
    /// Empties the session id, timestamp, locks, waits and plan; used before another session is
    /// shown and after a kill.
    /// </summary>
    public void ClearSessionDetails()
    {
      SessionId.Text = string.Empty;
      ActiveStatementTime.Text = string.Empty;
      dataGridSessionLocks.ItemsSource = null;
      dataGridSessionWaits.ItemsSource = null;
      EstPlanControl1.ClearPlan();
    }

    #region Util Functions
    private void ViewPlan_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Kill is enabled only when the database model reports a kill connection. SetActiveQuery shows
    /// the row's data at once; the details fetch then runs only if the worker is idle, so a click
    /// during a running fetch gets no new details until the refresh button is used.
    /// </summary>
    private void RequestSessionData(SessionRequest sr)
    {
      App.AddFeatureUse("RequestSessionData");
      Debug.WriteLine("RequestSessionData @ " + DateTime.Now.ToLongTimeString());

      if (_vm == null)
      {
        return;
      }

      RefreshSessionButton.IsEnabled = true;

      if (_vm.AzureDb.HasKillDatabaseConnection)
      {
        KillActive.IsEnabled = true;
      }
      else
      {
        KillActive.IsEnabled = false;
      }

      SetActiveQuery(sr);

      if (!bgwDetails.IsBusy)
      {
        Debug.WriteLine("SPID - " + _detailSpid);
        bgwDetails.RunWorkerAsync(_vm);
      }
    }
    #endregion

    /// <summary>
    /// Same request means the same session id and start time, so a session id reused with a new
    /// start time counts as new. For the same request, text and plan are replaced only when the row
    /// has them; for a new one, everything is cleared first and the ids and timestamp are taken
    /// from the row.
    /// </summary>
    private void SetActiveQuery(SessionRequest sr)
    {

      if (_selectedSession != null && _selectedSession.SessionId == sr.SessionId && sr.StartTime == _selectedSession.StartTime)
      {
        if (!string.IsNullOrEmpty(sr.Query))
        {
          Helper.ShowQueryText(QueryText, sr.Query);
        }

        if (!string.IsNullOrEmpty(sr.EstimatedPlan))
        {
          EstPlanControl1.LoadPlan(sr.EstimatedPlan);
        }

        if (!string.IsNullOrEmpty(_queryPlanHandle))
        {
          _queryPlanHandle = sr.PlanHandle;
        }
      }
      else
      {
        ClearSessionDetails();
        Helper.ShowQueryText(QueryText, sr.Query);

      

        if (!string.IsNullOrEmpty(sr.EstimatedPlan))
        {
          EstPlanControl1.LoadPlan(sr.EstimatedPlan);
        }

        _detailSpid = string.Copy(sr.SessionId.ToString());
        _queryPlanHandle = sr.PlanHandle;
        SessionId.Text = sr.SessionId.ToString();
        ActiveStatementTime.Visibility = Visibility.Visible;
        ActiveStatementTime.Text = DateTime.Now.ToString();
      }
      // Stored after the comparison so the next call compares against this row.
      _selectedSession = sr;
      return;
    }



    /// <summary>
    /// Reads the static _detailSpid and _queryPlanHandle when the run starts; the view model keeps
    /// the result in SessionDetail for the completion handler.
    /// </summary>
    private void BgwDetails_DoWork(object sender, DoWorkEventArgs e)
    {
      var vm = (AzureDbActivityDesktopBaseVM)e.Argument;

      vm.GetSessionDetailAsync(_detailSpid, _queryPlanHandle).GetAwaiter().GetResult();
    }

    /// <summary>
    /// A missing detail or session id 0 is treated as no detail. The plan text is always handed to
    /// the plan control, but the plan is drawn only when that control is visible; the pop-out
    /// window gets it either way.
    /// </summary>
    private void BgwDetails_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      Debug.WriteLine("BgwDetails_RunWorkerCompleted");
 
      Cursor = Cursors.Arrow;
      EstPlanControl1.EstPlanBusyIndicator.IsBusy = false; //hide extraneous busy from xml deserialize

      try
      {
        if (_vm == null)
        {
          return;
        }

        if (_vm.SessionDetail == null || _vm.SessionDetail.SessionId == 0 )
        {
          return;
        }

        if (!string.IsNullOrEmpty(_vm.SessionDetail?.SqlText))
        {
          Helper.ShowQueryText(QueryText, _vm.SessionDetail.SqlText);
        }

        dataGridSessionLocks.ItemsSource = _vm.SessionDetail.LocksList;

        if (_vm.SessionDetail.LocksList != null)
        {
          // The header shows the lock count, for example "Locks (4)", or plain "Locks" when the
          // list is null.
          tabLocks.Header = "Locks (" + _vm.SessionDetail.LocksList.Count + ")";
        }
        else
        {
          tabLocks.Header = "Locks";
        }

        tabWaits.Header = "Waits (" + _vm.SessionDetail.WaitsList.Count + ")";

        tabWaits.Header = "Waits (" + _vm.SessionDetail.WaitsList.Count + ")";


        EstPlanControl1.SetQueryPlanText(_vm.SessionDetail.QueryPlan);

        if (EstPlanControl1.IsVisible)
        {
          Debug.WriteLine("EstPlanControl visible so loading plan");
          EstPlanControl1.LoadPlan(_vm.SessionDetail.QueryPlan);


        }
        else
        {
          Debug.WriteLine("Not load est plan as not selected");
        }
        App.Mw.LoadEstPlanPopoutWindowIfVisible(_vm.SessionDetail.QueryPlan);

        // Unbinding first makes the grid rebind even when the same list instance comes back.
        dataGridSessionWaits.ItemsSource = null;
        dataGridSessionWaits.ItemsSource = _vm.SessionDetail.WaitsList;
        SessionId.Text = _vm.SessionDetail.SessionId.ToString();
        ActiveStatementTime.Visibility = Visibility.Visible;
        ActiveStatementTime.Text = DateTime.Now.ToString();
      }
      catch (Exception ex)
      {
        _logger.Error(ex);
      }


      Cursor = Cursors.Arrow;
    }




    /// <summary>
    /// Hands the link to Process.Start and marks the event handled so WPF does not also try to
    /// navigate.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      App.AddFeatureUse("Hyperlink to HUB");
      Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
      e.Handled = true;
    }

    /// <summary>
    /// Only sets tab headers from the view model's list counts, for example "Active SQL (3)". The
    /// type-name test matches any context whose full type name contains "EnvironmentVM", and a
    /// hidden control is skipped.
    /// </summary>
    public void BindSessionsGrid()
    {
      if (DataContext == null)
      {
        return;
      }

      if (DataContext.GetType().ToString().Contains("EnvironmentVM"))
      {
        return;
      }

      if (DataContext is EnterpriseVm)
      {
        return;
      }

      if (Visibility != Visibility.Visible)
      {
        return;
      }


      tabActive.Header = "Active SQL (" + _vm.Requests.Count + ")";
      tabBlocked.Header = "Blocked SQL (" + _vm.BlockedRequests.Count + ")";
      tabBlocking.Header = "Blocking SQL (" + _vm.BlockingRequests.Count + ")";
      tabAll.Header = "Idle Connections (" + _vm.SessionsNoRequests.Count + ")";
    }

    private void tabControlSessionTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      UpdateUi();
    }

    /// <summary>
    /// Clears locks and waits, refetches details for the last selected session if the worker is
    /// idle, and refetches live statistics when they are enabled and a target is set.
    /// </summary>
    private void RefreshSessionButton_Click(object sender, RoutedEventArgs e)
    {
      dataGridSessionLocks.ItemsSource = null;
      dataGridSessionWaits.ItemsSource = null;
      if (!bgwDetails.IsBusy && _detailSpid != null)
      {
        if (_vm == null)
        {
          return;
        }

        Cursor = Cursors.Wait;
        bgwDetails.RunWorkerAsync(_vm);
      }

      if (_LiveStatsEnabled && _liveStatSessionId > 0)
      {
        RequestLiveStats(_liveStatSessionId, _liveStatRequestId);
      }
    }

    #region Wait Description function

    /// <summary>
    /// Uses the active row of the waits grid; with no active row nothing changes. The description
    /// and the global metrics come from App.WaitInfoHelper, and missing metrics show "unknown".
    /// </summary>
    private void UpdateSessionWaitsDescriptionBox()
    {
      App.AddFeatureUse("WaitsSessDescBox");
      var waitStat = (SessionWait)dataGridSessionWaits.ActiveItem;

      if (waitStat == null)
      {
        return;
      }

      WaitNameText.Text = waitStat.WaitType;
      var desc = App.WaitInfoHelper.LookupWaitDescription(waitStat.WaitType);
      WaitsDescriptionTextBlock.Text = desc;


      MetricsWaitType.Text = waitStat.WaitType;
      var metrics = App.WaitInfoHelper.LookupWaitStat(waitStat.WaitType);
      if (metrics != null)
      {
        MetricsOccurances.Text = "Occurs on " + metrics.PcOfServers + "% of SQL Servers";
        MetricsAvgWaitTime.Text = "Global Avg wait time Ms:  " + metrics.AvgWaitTime;
      }
      else
      {
        MetricsOccurances.Text = "Occurs on unknown % of SQL Servers";
        MetricsAvgWaitTime.Text = "Global Avg wait time Ms: Unknown";
      }
    }
    #endregion

    #region mouse down cell click handler
    private void dataGridSessionWaits_CellClicked(object sender, CellClickedEventArgs e)
    {
      UpdateSessionWaitsDescriptionBox();
    }
    #endregion

    #region Execution Plan  functions

    private void BgWorkerExePlanOperatorDetails_DoWork(object sender, DoWorkEventArgs e)
    {
    }

    private void BgWorkerExePlanOperatorDetails_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
    }

    #endregion

    /// <summary>
    /// Clicking or keying in a grid resets App.GridCopyType to SelectedCells;
    /// DataGrid_SelectAll_Click sets it to whatever UIHelper.GridSelectAll returns.
    /// </summary>
    private void dataGridSessions_KeyDown(object sender, KeyEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;

      SessionRowSelect();
    }

    private void dataGridSessions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;

      SessionRowSelect();
    }

    /// <summary>
    /// Idle sessions hide the locks, waits, estimated plan and live tabs and never start a
    /// live-statistics fetch; the SQL tab keeps its visibility.
    /// </summary>
    private void SessionRowSelect()
    {
      tabLocks.Visibility = Visibility.Collapsed;
      tabWaits.Visibility = Visibility.Collapsed;
      tabEstimatedPlan.Visibility = Visibility.Collapsed;
      tabLivePlanStats.Visibility = Visibility.Collapsed;


      if (dataGridSessions.ActiveItem != null)
      {
        var selectedSession = (SessionRequest)dataGridSessions.ActiveItem;

        if (selectedSession != null)
        {
          RequestSessionData(selectedSession);
        }

      }
    }

    private void dataGridBlockingSessions_KeyDown(object sender, KeyEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;

      BlockingSessionRowSelect();
    }

    private void dataGridBlockingSessions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;

      BlockingSessionRowSelect();
    }

    /// <summary>
    /// Blocking sessions show all detail tabs and fetch details, but no live statistics.
    /// </summary>
    private void BlockingSessionRowSelect()
    {
      ShowAllSessionTabs();


      if (dataGridBlockingSessions.ActiveItem != null)
      {
        var sr2 = (SessionRequest)dataGridBlockingSessions.ActiveItem;

        if (sr2 != null)
        {
          RequestSessionData(sr2);
        }

      }
    }
    private void dataGridBlockedRequests_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;

      BlockedRowSelect();
    }
    private void dataGridBlockedRequests_KeyDown(object sender, KeyEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;

      BlockedRowSelect();
    }
    /// <summary>
    /// Blocked requests fetch both details and live statistics for the row's session and request.
    /// </summary>
    private void BlockedRowSelect()
    {
      ShowAllSessionTabs();

      if (dataGridBlockedRequests.ActiveItem != null)
      {
        var sr = (SessionRequest)dataGridBlockedRequests.ActiveItem;
        if (sr != null)
        {
          RequestSessionData(sr);
          RequestLiveStats(sr.SessionId, sr.RequestId);

        }

      }
    }

    private void dataGridRequests_KeyDown(object sender, KeyEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;

      RequestsRowSelect();
    }

    private void dataGridRequests_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;

      RequestsRowSelect();
    }

    private void ShowAllSessionTabs()
    {
      tabSql.Visibility = Visibility.Visible;
      tabLocks.Visibility = Visibility.Visible;
      tabWaits.Visibility = Visibility.Visible;
      tabEstimatedPlan.Visibility = Visibility.Visible;
      tabLivePlanStats.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Active requests follow the same path as blocked ones: all tabs, details and live statistics.
    /// </summary>
    private void RequestsRowSelect()
    {
      ShowAllSessionTabs();


      if (dataGridRequests.ActiveItem != null)
      {
        var sr = (SessionRequest)dataGridRequests.ActiveItem;

        if (sr != null)
        {
          RequestSessionData(sr);
          RequestLiveStats(sr.SessionId, sr.RequestId);
        }

      }

    }
    private void dataGridLiveStats_CellClicked(object sender, CellClickedEventArgs e)
    {
    }
    private void RefreshLiveOpsButton_Click(object sender, RoutedEventArgs e)
    {
      RequestLiveStats(_liveStatSessionId, _liveStatRequestId);
    }

    /// <summary>
    /// Walks up from the clicked element to its grid cell. A click outside a cell clears the
    /// selected node; otherwise the cell's row object is kept for the context menu.
    /// </summary>
    private void ExePlanGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      var originalSource = e.OriginalSource as DependencyObject;
      var xcEditorParent = Infragistics.Windows.Utilities.GetAncestorFromType(originalSource, typeof(CellControl), true) as CellControl;

      if (xcEditorParent == null)
      {
        _selectedLiveQueryNode = null;
        return;
      }

      var json = xcEditorParent.Cell.Value;

      _selectedLiveQueryNode = null;
      _selectedLiveQueryNode = (LiveQueryNode)xcEditorParent.DataContext;
    }
    /// <summary>
    /// Highlights the right-clicked live operator in the estimated plan by its node id; does
    /// nothing when no node was right-clicked.
    /// </summary>
    private void OperatorInEstPlan_Click(object sender, EventArgs e)
    {
      if (_selectedLiveQueryNode == null)
      {
        return;
      }

      EstPlanControl1.SelectExePlanOpByNodeId(_selectedLiveQueryNode.NodeId);
    }
    /// <summary>
    /// Shows the wait cursor and runs the empty worker so the completion handler redraws the UI.
    /// </summary>
    private void LiveStatsNotSupportedRefresh_Click(object sender, RoutedEventArgs e)
    {
      if (!bgwRefreshProps.IsBusy)
      {
        if (_vm == null)
        {
          return;
        }
        Cursor = Cursors.Wait;
        bgwRefreshProps.RunWorkerAsync(_vm);
      }
    }
    /// <summary>
    /// Both copy commands use App.GridCopyType, so what they copy depends on the last click or
    /// select-all in a grid.
    /// </summary>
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
      App.GridCopyType = UIHelper.GridSelectAll(sender);
    }
    /// <summary>
    /// CSV and Excel export share one helper and the base name "Activity", differing only in the
    /// extension.
    /// </summary>
    private void DataGrid_CSV_Click(object sender, EventArgs e)
    {
      UIHelper.CopyGridToCsvFile(sender, "Activity", "csv");
    }
    private void DataGrid_Excel_Click(object sender, EventArgs e)
    {
      UIHelper.CopyGridToCsvFile(sender, "Activity", "xlsx");
    }

    private void dataGridSessionLocks_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;
    }
    private void dataGridSessionWaits_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      App.GridCopyType = GridClipboardCopyType.SelectedCells;
    }
    private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
    {
      Helper.ViewExportFileFolder();
    }
    private void ExePlanGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
    }
    /// <summary>
    /// Tabs are matched by their XAML names, so renaming a tab in markup silently stops these
    /// branches.
    /// </summary>
    private void tabControlRequests_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (tabControlRequests.SelectedItem == null)
      {
        return;
      }

      var sel = (TabItem)tabControlRequests.SelectedItem;

      if (sel.Name == "tabLocks")
      {
        App.AddFeatureUse("ActivtyTabLoks");

      }
      if (sel.Name == "tabWaits")
      {
        App.AddFeatureUse("ActivtyTabWaits");

      }
      if (sel.Name == "tabEstimatedPlan")
      {
        App.AddFeatureUse("ActivtyTabEstPlan");


        // Opening the estimated plan tab calls LoadPlan with null.
        EstPlanControl1.LoadPlan(null);
      }
      if (sel.Name == "tabLivePlanStats")
      {
        App.AddFeatureUse("ActivtyLivePlanStats");
      }

    }

    /// <summary>
    /// Runs at most once per instance and only when PersistGridUi is set; only the sessions and
    /// requests grids are restored, under keys that must match PersistUi.
    /// </summary>
    public void LoadUi()
    {
      if (_persistedLayoutLoaded
            || !quateRo.Properties.Settings.Default.PersistGridUi)
      {
        return;
      }

      _persistedLayoutLoaded = true;
      App.LoadDataGridSettings(dataGridSessions, "activity-sessions");
      App.LoadDataGridSettings(dataGridRequests, "activity-requests");
    }

    /// <summary>
    /// Saves the layouts without checking PersistGridUi.
    /// </summary>
    public void PersistUi()
    {
      App.SaveDataGridSettings(dataGridSessions, "activity-sessions");
      App.SaveDataGridSettings(dataGridRequests, "activity-requests");
    }

    /// <summary>
    /// The helper returns the cursor to use for the element under the mouse; leaving the grid
    /// restores the arrow.
    /// </summary>
    private void dataGridSessions_MouseMove(object sender, MouseEventArgs e)
    {
      Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
    }

    private void dataGridSessions_MouseLeave(object sender, MouseEventArgs e)
    {
      Cursor = Cursors.Arrow;
    }

    private void dataGridRequests_MouseMove(object sender, MouseEventArgs e)
    {
      Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
    }

    private void dataGridRequests_MouseLeave(object sender, MouseEventArgs e)
    {
      Cursor = Cursors.Arrow;
    }

    private void dataGridBlockingSessions_MouseMove(object sender, MouseEventArgs e)
    {
      Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
    }

    private void dataGridBlockingSessions_MouseLeave(object sender, MouseEventArgs e)
    {
      Cursor = Cursors.Arrow;
    }

    private void dataGridBlockedRequests_MouseMove(object sender, MouseEventArgs e)
    {
      Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
    }

    private void dataGridBlockedRequests_MouseLeave(object sender, MouseEventArgs e)
    {
      Cursor = Cursors.Arrow;
    }

    private void dataGridSessionWaits_MouseMove(object sender, MouseEventArgs e)
    {
      Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
    }

    private void dataGridSessionWaits_MouseLeave(object sender, MouseEventArgs e)
    {
      Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// async void because it is an event handler; the refresh is awaited so the button stays
    /// disabled until it ends.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
      App.AddFeatureUse("SsActivtyManualRefresh");
      await RefreshSessionsManuallyAsync();
    }

    /// <summary>
    /// Triggers a single refresh in manual mode when the view model has never refreshed, so the
    /// first display is not empty. The call is not awaited.
    /// </summary>
    public void RefreshManualIfRequired()
    {
      if (quateRo.Properties.Settings.Default.IsManualActivityRefresh)
      {
        if (DataContext == null)
        {
          return;
        }

        if (!_vm.HasEverRefreshed)
        {
          RefreshSessionsManuallyAsync();
        }
      }
    }
    /// <summary>
    /// The refresh runs on the thread pool; called from the UI thread, the await resumes there, so
    /// the button, animation and UpdateUi that follow can touch controls.
    /// </summary>
    public async Task RefreshSessionsManuallyAsync()
    {
      ManualRefreshButton.IsEnabled = false;
      ManualRefreshBusyAnimation.Visibility = Visibility.Visible;

      await Task.Run(() => _vm.RefreshSessionsAsync());

      ManualRefreshButton.IsEnabled = true;
      ManualRefreshBusyAnimation.Visibility = Visibility.Hidden;

      UpdateUi();
    }
    /// <summary>
    /// Selects the first blocking row, marks it in the grid and runs the same path as a user click,
    /// showing all tabs and fetching its details.
    /// </summary>
    public void SelectBlockingSession()
    {
      if (_vm?.BlockingRequests?.Count == 0)
      {
        return;
      }
      BindSessionsGrid();
      dataGridBlockingSessions.ActiveItem = _vm.BlockingRequests[0];
      dataGridBlockingSessions.Rows[0].IsSelected = true;
      BlockingSessionRowSelect();
    }
    /// <summary>
    /// A null selection, as while the combo is being set up, is ignored.
    /// </summary>
    private void RefreshModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (RefreshModeCombo.SelectedValue == null)
      {
        return;
      }
      SetVmRefreshMode();
    }

    /// <summary>
    /// The choice is found by comparing the selected value's text with "Manual". Settings are saved
    /// on every call, and the static flag changes refresh handling for every instance.
    /// </summary>
    public void SetVmRefreshMode()
    {
      if (_vm == null)
      {
        return;
      }

      if (RefreshModeCombo.SelectedValue.ToString() == "Manual")
      {
        App.AddFeatureUse("SsActivtyModeCombo-Manual");
        quateRo.Properties.Settings.Default.IsManualActivityRefresh = true;
        ManualRefreshButton.Visibility = Visibility.Visible;
        AutoRefreshSecondsTextPanel.Visibility = Visibility.Collapsed;

        _vm.IsManualRefreshMode = true;
        _isManualRefreshMode = true;
      }
      else
      {
        App.AddFeatureUse("SsActivtyModeCombo-Auto");
        quateRo.Properties.Settings.Default.IsManualActivityRefresh = false;
        ManualRefreshButton.Visibility = Visibility.Collapsed;
        AutoRefreshSecondsTextPanel.Visibility = Visibility.Visible;

        _vm.IsManualRefreshMode = false;
        _isManualRefreshMode = false;

      }

      quateRo.Properties.Settings.Default.Save();
    }





    #region Activity grids Visibility changed event handlers

    /// <summary>
    /// When a grid's Visibility is Visible as its visibility changes, UpdateUi refreshes the tab
    /// counts.
    /// </summary>
    private void DataGridSessions_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (dataGridSessions.Visibility == Visibility.Visible)
      {
        UpdateUi();
      }
    }

    private void DataGridRequests_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (dataGridRequests.Visibility == Visibility.Visible)
      {
        UpdateUi();
      }
    }

    private void DataGridBlockingSessions_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (dataGridBlockingSessions.Visibility == Visibility.Visible)
      {
        UpdateUi();
      }
    }

    private void DataGridBlockedRequests_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (dataGridBlockedRequests.Visibility == Visibility.Visible)
      {
        UpdateUi();
      }
    }


    #endregion

    /// <summary>
    /// Each button opens the last live plan string through EstPlanControl under a fixed file name;
    /// the .sqlplan variant uses the extension that SQL Server tools read as a plan.
    /// </summary>
    private void OpenDiagramButton_Click(object sender, RoutedEventArgs e)
    {
      EstPlanControl.OpenDiagramHtml(_vm.LiveSessionPlanString, "live-stats-diagram.html");
    }

    private void OpenXmlButton_Click(object sender, RoutedEventArgs e)
    {
      EstPlanControl.OpenPlanXml(_vm.LiveSessionPlanString, "live-stats.xml");
    }

    private void OpenXmlPlanFileButton_Click(object sender, RoutedEventArgs e)
    {
      EstPlanControl.OpenPlanXml(_vm.LiveSessionPlanString, "live-stats.sqlplan");
    }

    /// <summary>
    /// Only a view model of this type replaces _vm, and its first session refresh is awaited here.
    /// Other contexts leave _vm unchanged.
    /// </summary>
    private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (DataContext is AzureDbActivityDesktopBaseVM)
      {
        _vm = (AzureDbActivityDesktopBaseVM)DataContext;
        await _vm.RefreshSessionsAsync();
      }
    }

    public void Dispose()
    {
    }


    #region kill stuff
    /// <summary>
    /// A null list does nothing. A connected Reader only gets a permission message. Otherwise,
    /// after confirmation, a connected client sends all ids in one service call with the server and
    /// database names, while an unconnected one kills each id in turn on the database model.
    /// Non-empty results are logged as info. On an exception, the clear and refresh are skipped.
    /// </summary>
    private async Task KillSessions(List<int> spids)
    {
      if (spids == null)
        return;

      App.AddFeatureUse("KillAzureSession");

      if ((App.IsConnectedToPriteZaService) && (App.ServiceRoleIsReader))
      {
        MessageBox.Show("You must be a " + App.AppTitleShort + " Administrator to kill sessions - you are logged in, in the Reader role.", "Permission Error", MessageBoxButton.OK);
      }
      else
      if (MessageBox.Show("Are you sure you want to KILL session?", "Confirm Kill", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
      {

        try
        {

          if (App.IsConnectedToPriteZaService)
          {
            var result = await Task.Run(async () =>
            {
              var res = await App.PriteZaServerProxy.Service.KillSession(_vm.AzureDbVM.ParentAzureServerVM.Name, _vm.AzureDb.Name, spids);
              return res;
            });

            var msg = result;
            if (!string.IsNullOrEmpty(msg))
            {
              _logger.Info(msg);
            }
          }
          else
          {
            foreach (var spid in spids)
            {
              var result = await _vm.AzureDb.KillSession(spid);
              var msg = result;
              if (!string.IsNullOrEmpty(msg))
              {
                _logger.Info(msg);
              }
            }
          }


          ClearSessionDetails();
          await RefreshSessionsManuallyAsync();
        }
        catch (Exception ex)
        {
          _logger.Error(ex);
        }
      }
    }
    /// <summary>
    /// Kills the session held in _detailSpid, the last one selected, clearing the statement time
    /// first.
    /// </summary>
    private void KillActive_Click(object sender, RoutedEventArgs e)
    {
      if (_detailSpid == null)
      {
        return;
      }

      ActiveStatementTime.Text = string.Empty;
      var spids = new List<int>();
      spids.Add(int.Parse(_detailSpid));
      KillSessions(spids);
    }
    /// <summary>
    /// Each grid's kill menu item passes the ids that Helper.GetActiveSpidsFromGrid gathers from
    /// that grid.
    /// </summary>
    private async void DataGridSessions_Kill_Click(object sender, System.EventArgs e)
    {
      await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridSessions));
    }

    private async void DataGridBlocked_Kill_Click(object sender, System.EventArgs e)
    {
      await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridBlockedRequests));
    }

    private async void DataGridBlocking_Kill_Click(object sender, System.EventArgs e)
    {
      await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridBlockingSessions));
    }

    private async void DataGridRequests_Kill_Click(object sender, System.EventArgs e)
    {
      await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridRequests));
    }

    #endregion

    /// <summary>
    /// Chooses the grid and list from the selected tab and takes the first entry with the session
    /// id; for example, 57 on the Blocked tab is looked up in BlockedRequests. No matching tab or
    /// session returns without change. The row whose data is that same instance is marked selected,
    /// then details and live statistics are fetched.
    /// </summary>
    public void SelectLiveSessionInGrid(int sessionId)
    {
      XamGrid grid = null;
      SessionRequest item = null;

      if (tabActive.IsSelected)
      {
        grid = dataGridRequests;
        item = _vm.Requests.FirstOrDefault(x => x.SessionId == (sessionId));
      }
      if (tabBlocked.IsSelected)
      {
        grid = dataGridBlockedRequests;
        item = _vm.BlockedRequests.FirstOrDefault(x => x.SessionId == sessionId);
      }
      if (tabBlocking.IsSelected)
      {
        grid = dataGridBlockingSessions;
        item = _vm.BlockingRequests.FirstOrDefault(x => x.SessionId == (sessionId));
      }
      if (tabAll.IsSelected)
      {
        grid = dataGridSessions;
        item = _vm.SessionRequests.FirstOrDefault(x => x.SessionId == (sessionId));
      }

      if (_vm == null)
      {
        return;
      }

      if (item == null)
      {
        return;
      }

      grid.ActiveItem = item;
      var itemRow = grid.Rows.FirstOrDefault(r => ReferenceEquals(r.Data, item));
      if (itemRow != null)
      {
        itemRow.IsSelected = true;
      }

      // The plan is cleared only when the session changes. SetActiveQuery then takes the new
      // session as _selectedSession.
      if (_selectedSession != item)
      {
        EstPlanControl1.ClearPlan();
      }

      RequestSessionData(item);
      RequestLiveStats(item.SessionId, item.RequestId);

    }

    /// <summary>
    /// Shows the animation and starts the 400 ms worker unless a flash is already running; the
    /// worker's completion hides it.
    /// </summary>
    private void StartBusyFlash()
    {
      if (!bgwFlasher.IsBusy)
      {
        ManualRefreshBusyAnimation.Visibility = Visibility.Visible;
        bgwFlasher.RunWorkerAsync();
      }
    }
  }
}
