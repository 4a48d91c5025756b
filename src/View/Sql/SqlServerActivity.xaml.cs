// SqlServerActivity.xaml.cs

namespace quateRo.View.Sql;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Documents.Parsing;
using Infragistics.Windows.Editors;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;
using Microsoft.Data.SqlClient;
using Ab2d.Controls;
using MahApps.Metro.Controls;
using NLog;

/// <summary>
/// Interaction logic for SqlServerActivity.xaml
/// </summary>
public partial class SqlServerActivity : UserControl, IExcelExportable
{
	private static Logger _logger = LogManager.GetCurrentClassLogger();
	/// <summary>
	/// Static, so every instance of this control shares it. HandleServerRefresh reads it to decide
	/// whether pushed data refreshes redraw the view, and SetVmRefreshMode is the only code that
	/// changes it. It starts as true, so server pushes are ignored until the refresh mode is
	/// switched away from "Manual".
	/// </summary>
	private static bool _isManualRefreshMode = true;

	/// <summary>
	/// Typed view model cached by UserControl_DataContextChanged. It keeps its last
	/// SqlServerActivityVM value when DataContext changes to another type or to null, so code that
	/// reads _vm can see a different model than DataContext does.
	/// </summary>
	private SqlServerActivityVM _vm;

	/// <summary>
	/// Each worker runs one kind of blocking call off the UI thread, and its completed handler
	/// updates the controls afterwards. Callers check IsBusy before RunWorkerAsync because starting
	/// a worker that is already busy throws InvalidOperationException.
	/// </summary>
	BackgroundWorker bgwKill = new();
	BackgroundWorker bgwDetails = new();
	BackgroundWorker bgwLiveStats = new();
	BackgroundWorker bgwRefreshProps = new();
	/// <summary>
	/// This worker only sleeps. It holds the refresh animation on screen for a fixed time before
	/// its completed handler hides it.
	/// </summary>
	BackgroundWorker bgwFlasher = new();
	BackgroundWorker BgWorkerExePlanOperatorDetails = new();

	/// <summary>
	/// The constructor wires each worker's DoWork and RunWorkerCompleted handlers exactly once,
	/// because the workers are fields created together with the control.
	/// </summary>
	public SqlServerActivity()
	{
		InitializeComponent();

		if(App.IsAppWhiteLabel)
			MiniDBAMetricsHubText.Visibility = Visibility.Collapsed;

		bgwKill.DoWork += BgwKill_DoWork;
		bgwKill.RunWorkerCompleted += BgwKill_RunWorkerCompleted;
		bgwDetails.DoWork += BgwDetails_DoWork;
		bgwDetails.RunWorkerCompleted += BgwDetails_RunWorkerCompleted;
		bgwDetails.WorkerSupportsCancellation = true;
		BgWorkerExePlanOperatorDetails.DoWork += BgWorkerExePlanOperatorDetails_DoWork;
		BgWorkerExePlanOperatorDetails.RunWorkerCompleted += BgWorkerExePlanOperatorDetails_RunWorkerCompleted;
		bgwLiveStats.DoWork += BgwLiveStats_DoWork;
		bgwLiveStats.RunWorkerCompleted += BgwLiveStats_RunWorkerCompleted;
		bgwRefreshProps.DoWork += BgwRefreshProps_DoWork;
		bgwRefreshProps.RunWorkerCompleted += BgwRefreshProps_RunWorkerCompleted;
		bgwFlasher.DoWork += BgwFlasher_DoWork;
		bgwFlasher.RunWorkerCompleted += BgwFlasher_RunWorkerCompleted;

		// The query editor gets a fresh document with T-SQL highlighting and placeholder text.
		// RequestSessionData replaces that text once a row is chosen.
		QueryText.Document = new();
		QueryText.Document.Language = new TSqlLanguage();
		QueryText.Document.Append("Click above grid");

		// Manual refresh as default at beginning   
		if(Properties.Settings.Default.IsManualActivityRefresh)
		{
			// Changing SelectedIndex can raise RefreshModeCombo_SelectionChanged. If _vm is still
			// null at that point, SetVmRefreshMode returns without changing the view model or the
			// static flag.
			RefreshModeCombo.SelectedIndex = 1;
		}
	}

	/// <summary>
	/// Runs on a pool thread. The 400 ms sleep is the minimum time the busy animation stays visible
	/// for each flash.
	/// </summary>
	private void BgwFlasher_DoWork (object? sender, DoWorkEventArgs e) =>

		Thread.Sleep(400); //med sleep

	/// <summary>
	/// Runs back on the UI thread, so it can hide the animation directly.
	/// </summary>
	private void BgwFlasher_RunWorkerCompleted (object? sender, RunWorkerCompletedEventArgs e) =>

		ManualRefreshBusyAnimation.Visibility = Visibility.Collapsed;

	/// <summary>
	/// The work is queued through Dispatcher.BeginInvoke, so callers on any thread reach the
	/// controls through the UI thread. The IsBusy check turns refreshes that overlap within the 400
	/// ms window into a single flash instead of a second RunWorkerAsync.
	/// </summary>
	private void FlashRefreshBusyGif ()
	{
		Dispatcher.BeginInvoke(new Action(() =>
		{
			if(!bgwFlasher.IsBusy)
			{
				ManualRefreshBusyAnimation.Visibility = Visibility.Visible;
				bgwFlasher.RunWorkerAsync();
			}
		}));
	}

	/// <summary>
	/// Reloads server properties for the view model passed as the worker argument. When connected
	/// to the service, it injects the service's result into the SqlServer model; otherwise the
	/// model queries them itself. Service errors are logged and swallowed, so the completed handler
	/// still runs UpdateUi with whatever properties are present.
	/// </summary>
	private void BgwRefreshProps_DoWork (object? sender, DoWorkEventArgs e)
	{
		// The view model arrives as the argument because DataContext, a dependency property,
		// cannot be read from this pool thread.
		var vm = (SqlServerActivityVM)e.Argument;
		if(App.IsConnectedToPriteZaService)
		{
			try
			{
				vm.SqlServer.InjectServerProperties(App.PriteZaServerProxy.Service.RefreshProperties(vm.SqlServer.Name));
			}
			catch(Exception ex)
			{
				_logger.Error(ex);
			}
		}
		else
		{
			vm.SqlServer.GetProps();
		}
	}

	/// <summary>
	/// Restores the wait cursor set by LiveStatsNotSupportedRefresh_Click. It then reruns UpdateUi
	/// so the live-stats support checks read the reloaded properties.
	/// </summary>
	private async void BgwRefreshProps_RunWorkerCompleted (object sender, RunWorkerCompletedEventArgs e)
	{
		Cursor = Cursors.Arrow;
		await UpdateUi();
	}

	/// <summary>
	/// Static live-stats target shared by all instances: the session and request last sampled, plus
	/// the plan handle of the last sample. RefreshSessionButton_Click and
	/// RefreshLiveOpsButton_Click replay these values. BgwLiveStats_RunWorkerCompleted resets all
	/// three when a sample returns no nodes.
	/// </summary>
	static int _liveStatSessionId;
	static int _liveStatRequestId;
	static string _liveStatPlanHandle;

	/// <summary>
	/// Starts a live operator sample for a session and request. A session of 0 means "use the
	/// SessionId text box": text "57" gives session 57 with request 0, and an empty box returns at
	/// once. Non-numeric text is only logged, and the call carries on with session 0.
	/// </summary>
	private void RequestLiveStats (int session, int request)
	{
		Debug.WriteLine($"passed in session: {session}");
		if(session == 0)
		{
			if(SessionId.Text != "")
			{
				var numSession = -1;
				if(Int32.TryParse(SessionId.Text, out numSession))
				{
					_liveStatSessionId = numSession;
					session = _liveStatSessionId;
					_liveStatRequestId = 0;
				}
				else
				{
					_logger.Info($"Requested SessionId was not a number!: {SessionId.Text}");
				}
			}
			else
			{
				Debug.WriteLine("RequestLiveStats passed 0 sessionid - returning");
				return;
			}
		}

		// Requests that arrive while a sample is running are dropped, not queued. The parse branch
		// above may already have changed the stored session id by then.
		if(!bgwLiveStats.IsBusy)
		{
			_liveStatSessionId = session;
			_liveStatRequestId = request;

			// The direct cast expects a server-level view model. A null context returns before any
			// control is touched.
			var vm = (SqlServerActivityVM)DataContext;
			if(vm == null)
			{
				return;
			}

			// The grid is disabled and emptied before the worker starts, so the previous request's
			// operators are not shown while the new sample loads.
			BusyIndicatorLiveOperators.IsBusy = true;
			LiveExePlanGrid.IsEnabled = false;
			LiveExePlanGrid.ItemsSource = null;


			GC.Collect();

			// The estimated plan is cleared as well, since it belongs to the previously selected
			// request.
			EstPlanControl1.ClearPlan();

			bgwLiveStats.RunWorkerAsync(vm);
		}
	}

	/// <summary>
	/// Set by UpdateUi from the server's feature flags. RefreshSessionButton_Click only replays
	/// live stats when this is true.
	/// </summary>
	private bool _LiveStatsEnabled;
	/// <summary>
	/// UnRequestQueryText reads this flag to decide whether to clear the service's full-text flag.
	/// </summary>
	private bool _currentlyRequestingText;

	/// <summary>
	/// Times the live-stats round trip across DoWork and RunWorkerCompleted for the debug trace. It
	/// is restarted for each sample.
	/// </summary>
	Stopwatch _LiveStatsSw = new();

	/// <summary>
	/// Takes a sample with third argument 0 for the stored session and request. If the first node's
	/// plan handle differs from the one remembered, it stores the new handle and takes another
	/// sample with argument 1. An unchanged plan therefore costs one call per refresh and a changed
	/// plan costs two. Exceptions are logged, and the node list is left as it is.
	/// </summary>
	private void BgwLiveStats_DoWork (object? sender, DoWorkEventArgs e)
	{
		try
		{
			_LiveStatsSw.Restart();

			Debug.WriteLine("BgwLiveStats_DoWork, Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
			var vm = (SqlServerActivityVM)e.Argument;

			vm.GetLiveSessionStats(_liveStatSessionId, _liveStatRequestId, 0);

			Debug.WriteLine("BgwLiveStats_DoWork got data @ " + _LiveStatsSw.ElapsedMilliseconds + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

			if(vm.LiveRequestNodes.Count > 0)
			{
				// second sample as plan has changed
				var planHandle = vm.LiveRequestNodes[0].PlanHandle;
				// The remembered handle is static and reset to null on an empty sample, so after a
				// reset any non-null handle counts as new.
				if(planHandle != _liveStatPlanHandle)
				{
					_liveStatPlanHandle = planHandle;
					vm.GetLiveSessionStats(_liveStatSessionId, _liveStatRequestId, 1);
					Debug.WriteLine("New plan - getting 2nd sample...");
				}
			}
		}
		catch(Exception ex)
		{
			_logger.Error(ex);
		}
	}

	/// <summary>
	/// Runs on the UI thread. It rebinds the operator grid only when nodes exist, then shows
	/// overall progress as total actual rows over total estimated rows. For example, estimates 200
	/// + 800 = 1000 with 250 actual rows shows "25.0%". The value can exceed 100% when actual rows
	/// outrun the estimates, and a zero estimate shows "N/A" instead of dividing by zero.
	/// </summary>
	private void BgwLiveStats_RunWorkerCompleted (object? sender, RunWorkerCompletedEventArgs e)
	{
		Debug.WriteLine("BgwLiveStats_RunWorkerCompleted starting @ " + _LiveStatsSw.ElapsedMilliseconds + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
		try
		{
			BusyIndicatorLiveOperators.IsBusy = false;
			LiveExePlanGrid.IsEnabled = true;
			var vm = (SqlServerActivityVM)DataContext;
			if(vm == null)
			{
				return;
			}

			LiveExePlanGrid.ItemsSource = null;

			if(vm.LiveRequestNodes.Count > 0)
			{
				LiveExePlanGrid.ItemsSource = vm.LiveRequestNodes;
			}

			var est = vm.LiveRequestNodes.Sum(x => x.EstimateRowCount);
			var act = vm.LiveRequestNodes.Sum(x => x.RowCount);

			if(est > 0)
			{
				float pc = ((float)act / (float)est) * 100;
				TotalPcComplete.Text = pc.ToString("N1") + "%";
			}
			else
			{
				TotalPcComplete.Text = "N/A";
			}

			// An empty sample clears the stored target. RefreshSessionButton_Click needs a session
			// id above 0, so it stops replaying this target.
			if(vm.LiveRequestNodes.Count == 0)
			{
				_liveStatSessionId = 0;
				_liveStatRequestId = 0;
				_liveStatPlanHandle = null;
			}
		}
		catch(Exception ex)
		{
			_logger.Error(ex);
		}

		Debug.WriteLine("BgwLiveStats_RunWorkerCompleted finished @ " + _LiveStatsSw.ElapsedMilliseconds + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
	}

	private void BgwKill_RunWorkerCompleted (object sender, RunWorkerCompletedEventArgs e)
	{
		// Runs after bgwKill: clears the details pane, then reloads the session list. The returned
		// task is discarded, so problems there show up only in RefreshSessionsManually's own
		// logging.
		ClearSessionDetails();
		_ = RefreshSessionsManually();
	}

	/// <summary>
	/// Set by LoadUi, so saved grid layouts are applied only on the first load of this control.
	/// </summary>
	bool _persistedLayoutLoaded;
	/// <summary>
	/// Subscribed to the server model's DataRefreshed event and removed again by UnbindControls.
	/// The body runs on the UI thread and skips manual mode and a null context. Because the async
	/// lambda is passed as an Action, awaiting the dispatcher operation only waits until the lambda
	/// reaches its own await of UpdateUi.
	/// </summary>
	public async void HandleServerRefresh (object? sender, EventArgs e)
	{
		await Dispatcher.BeginInvoke(new Action(async () =>
		{
			if(_isManualRefreshMode || DataContext == null)
			{
				return;
			}

			// Matches on the type name, so any type whose full name contains "DbActivity" takes
			// the database-level branch. Every other type is cast to the server-level model.
			if(DataContext.GetType().ToString().Contains("DbActivity"))
			{
				var vm = (SqlDbActivityVM)DataContext;
				if(vm == null)
				{
					return;
				}

				vm.CopyDbSessionsToLocal();
			}
			else
			{
				var vm = (SqlServerActivityVM)DataContext;
				if(vm == null)
				{
					return;
				}

				vm.CopySessionsToLocal();
			}

			await UpdateUi();
		}));
	}

	public void ExportExcel ()
	{
	}

	/// <summary>
	/// Explicit interface member that forwards to the control's own Visibility.
	/// </summary>
	Visibility IExcelExportable.Visibility
	{
		get => Visibility;
		set => Visibility = value;
	}

	/// <summary>
	/// Detaches HandleServerRefresh before clearing DataContext, so the server model's event no
	/// longer references this control. _vm keeps its value.
	/// </summary>
	public void UnbindControls ()
	{
		if(DataContext != null)
		{
			if(DataContext is SqlServerActivityVM)
			{
				((SqlServerActivityVM)DataContext).SqlServer.DataRefreshed -= HandleServerRefresh;
			}
		}

		DataContext = null;
	}

	/// <summary>
	/// Returns the cached view model's sample time. It returns an empty string when DataContext or
	/// _vm is null.
	/// </summary>
	private string GetSampleTime ()
	{
		var sampleTime = "";
		if(DataContext != null)
		{
			if(_vm != null)
			{
				sampleTime = _vm.SampleTime;
			}
		}

		return sampleTime;
	}

	/// <summary>
	/// ItemsSource is only an IEnumerable, so the method counts by enumerating it. A null source
	/// gives 0.
	/// </summary>
	private int GetDataGridItemCount (XamGrid grid)
	{
		var count = 0;
		if(grid.ItemsSource != null)
		{
			foreach(var item in grid.ItemsSource)
			{
				count++;
			}
		}

		return count;
	}

	/// <summary>
	/// Main redraw path, run on the UI thread. Two try/catch layers mean a failure is only logged.
	/// Environment-level, enterprise-level or null contexts return early. Otherwise it rebinds tab
	/// headers and the treemap source, flashes the refresh indicator in auto mode, and works out
	/// from the server's feature flags whether live statistics are available.
	/// </summary>
	public async Task UpdateUi ()
	{
		try
		{
			await Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					if(DataContext is EnvironmentVM | DataContext is EnterpriseVm | DataContext == null)
					{
						return;
					}

					priteZaCommon.Model.Sql.SqlServer sqlServer = null;
					// These calls run even when _vm is null: SetTreeMapSource checks _vm itself,
					// and BindSessionsGrid works from DataContext.
					BindSessionsGrid();
					SetTreeMapSource();

					if(_vm == null)
					{
						return;
					}

					sqlServer = _vm.SqlServer;

					// Notification for flashing blue update arrow for refresh time
					if(!_vm.IsManualRefreshMode)
						this.FlashRefreshBusyGif();

					if(sqlServer != null)
					{
						// The flags are recomputed first, so the two checks below read current
						// values.
						sqlServer.SqlSessionActivity.SetSupportedFeatureFlags();

						var unsupportedReason = "";
						// Hidden by default. Only the trace-flag case shows this button, and
						// clicking it reloads server properties through bgwRefreshProps.
						LiveStatsNotSupportedRefreshButton.Visibility = Visibility.Hidden;
						if(sqlServer.SqlSessionActivity.HasExecQueryStatisticsXml)
						{
							if(sqlServer.SqlSessionActivity.HasLightweightStatisticsEnabled)
							{
								_LiveStatsEnabled = true;
								LiveStatsNotSupportedGrid.Visibility = Visibility.Hidden;
							}
							else
							{
								unsupportedReason = "Trace Flag 7412 (Lightweight statistics profiling infrastructure) required." +
													"\nDBCC TRACEON (7412, -1); ";
								LiveStatsNotSupportedRefreshButton.Visibility = Visibility.Visible;
							}
						}
						else
						{
							unsupportedReason = "SQL Server 2016 SP1 and later required." +
												"\n\nThis version: " + sqlServer.ProductName;
						}

						// Outcomes: no statistics XML gives the version message; statistics XML
						// without lightweight profiling gives the trace-flag message plus the
						// refresh button; both together enable live stats and hide the panel.
						if(!String.IsNullOrEmpty(unsupportedReason))
						{
							_LiveStatsEnabled = false;
							LiveStatsNotSupportedGrid.Visibility = Visibility.Visible;
							LiveStatsNotSupportedMessage.Text = unsupportedReason;
						}

						// A ProductYear below 2016 hides the waits grid and shows the
						// not-supported panel. The same threshold makes
						// BgwDetails_RunWorkerCompleted label the waits tab "N/A".
						if(sqlServer.ProductYear < 2016)
						{
							NontSupportedGrid.Visibility = Visibility.Visible;
							dataGridSessionWaits.Visibility =
								Visibility.Hidden; // I got jarring grid row color same change, probably grid virt vs no
						}
						else
						{
							NontSupportedGrid.Visibility = Visibility.Hidden;
							dataGridSessionWaits.Visibility = Visibility.Visible;
						}
					}
				}
				catch(Exception ex)
				{
					_logger.Error(ex);
				}
			}));
		}
		catch(Exception ex)
		{
			_logger.Error(ex);
		}
	}

	private void BgwKill_DoWork (object? sender, DoWorkEventArgs e)
	{
		// _killSpid is static. A null or non-numeric value fails TryParse and nothing is sent.
		// Only the parsed integer goes into the command, so the text is "kill " followed by a
		// number.
		if(!int.TryParse(_killSpid, out var killSpidNumber))
		{
			return;
		}

		var vm = (SqlServerActivityVM)e.Argument;
		if(App.IsConnectedToPriteZaService)
		{
			// A service exception is not caught here, so BackgroundWorker puts it in the
			// completion event's Error. BgwKill_RunWorkerCompleted still clears the details and
			// refreshes.
			App.PriteZaServerProxy.Service.RequestExecuteSqlServerQuery(vm.SqlServer.Name, $"kill {killSpidNumber}", 5);
		}
		else
		{
			// Without the service, the kill opens its own connection from the server's connection
			// string. Local errors are logged.
			using(var conn = new SqlConnection(vm.SqlServer.ConnectionString))
			{
				try
				{
					conn.Open();
					var cmd = conn.CreateCommand();
					cmd.CommandText = $"kill {killSpidNumber}";
					cmd.ExecuteNonQuery();
				}
				catch(Exception ex)
				{
					_logger.Error(ex);
				}
				finally
				{
					conn.Close();
				}
			}
		}
	}

	/// <summary>
	/// called when moving round grid, disabling mid wait
	/// </summary>
	public void UnRequestQueryText ()
	{
		// Acts only when connected to the service and _currentlyRequestingText is true. It then
		// clears the full-query-text flag for _vm.Name.
		if(App.IsConnectedToPriteZaService)
		{
			if(_currentlyRequestingText)
			{
				try
				{
					App.PriteZaServerProxy.Service.SetFlagIncludeQueryFullQueryText(_vm.Name, false, priteZaCommon.InstanceType.SqlServer);
				}
				catch(Exception ex)
				{
					_logger.Error(ex);
				}
			}
		}
	}

	public void RequestQueryText ()
	{
		// Counterpart of UnRequestQueryText. It asks the service to include full query text for
		// this server. A view model of another type is skipped, and service errors are logged.
		if(App.IsConnectedToPriteZaService)
		{
			try
			{
				if(DataContext is SqlServerActivityVM)
				{
					var vm = (SqlServerActivityVM)DataContext;
					App.PriteZaServerProxy.Service.SetFlagIncludeQueryFullQueryText(vm.SqlServer.Name, true,
						priteZaCommon.InstanceType.SqlServer);
				}
			}
			catch(Exception ex)
			{
				_logger.Error(ex);
			}
		}
	}

	private void UpdateSampleTextBoxes (TextBlock timeTb, XamGrid dg)
	{
		// Writes the active row's spid and the sample time into the given text block. With no
		// active row the text is left unchanged. The cast requires the grid's active item to be a
		// Connection.
		App.AddFeatureUse("ServerSessionGridLine");
		var active = (Connection)dg.ActiveItem;
		if(active != null)
		{
			timeTb.Text = $"Spid: {active.spid}, sampled @ {GetSampleTime()}";
		}
	}

	private void dataGridActiveConnections_KeyUp (object sender, KeyEventArgs e)
	{
		// The key-up and mouse-up handlers do the same work, so keyboard navigation and clicks
		// behave alike.
		KillActive.Visibility = Visibility.Visible;
		UpdateSampleTextBoxes(ActiveStatementTime, (XamGrid)sender);
	}

	private void dataGridActiveConnections_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
	{
		KillActive.Visibility = Visibility.Visible;
		UpdateSampleTextBoxes(ActiveStatementTime, (XamGrid)sender);
	}

	private void DisplayNameText_MouseDown (object sender, MouseButtonEventArgs e)
	{
		// Clicking the display name sets IsSelected on the server's view model.
		var vm = (SqlServerActivityVM)DataContext;
		if(vm != null)
		{
			var serverVm = vm.SqlServerVM;
			serverVm.IsSelected = true;
		}
	}

	/// <summary>
	/// Shared kill path for the single-session button and each grid's context menu. A null list
	/// returns silently. Service users in the Reader role get a message and nothing is sent;
	/// everyone else must confirm. With the service, the whole list goes in one call. Otherwise
	/// each spid is killed locally in turn. Both paths then clear the details and reload the
	/// sessions.
	/// </summary>
	private async Task KillSessions (List<int> spids)
	{
		if(spids == null)
		{
			return;
		}

		App.AddFeatureUse("KillSqlSession");
		if(App.IsConnectedToPriteZaService && App.ServiceRoleIsReader)
		{
			MessageBox.Show($"You must be a {App.AppTitleShort} server Administrator to kill sessions - you are logged in, in the Reader role.", "Permission Error",
				MessageBoxButton.OK);
		}
		else if(MessageBox.Show("Are you sure you want to KILL session?", "Confirm Kill", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) ==
				MessageBoxResult.Yes)
		{
			try
			{
				if(App.IsConnectedToPriteZaService)
				{
					// Task.Run moves the service call off the UI thread. Execution resumes on the
					// UI thread after the await, so AddErrorToUi runs there.
					var retVal = await Task.Run(async () =>
					{
						var res = await App.PriteZaServerProxy.Service.KillSession(_vm.SqlServer.Name, null, spids);
						return res;
					});
					// A non-empty string returned by the service is shown in the UI and logged.
					if(!String.IsNullOrEmpty(retVal))
					{
						_vm.AddErrorToUi(retVal);
						_logger.Info(retVal);
					}
				}
				else
				{
					// Each kill is awaited before the next, so for spids [51, 52] the second
					// starts only after the first returns. An exception stops the loop, skips the
					// remaining spids and the refresh, and lands in the catch.
					foreach(var spid in spids)
					{
						var retVal = await _vm.SqlServer.KillSession(spid);
						if(!String.IsNullOrEmpty(retVal))
						{
							_logger.Info(retVal);
						}
					}
				}

				ClearSessionDetails();
				await RefreshSessionsManually();
			}
			catch(Exception ex)
			{
				_logger.Error(ex);
			}
		}
	}


	/// <summary>
	/// Static, so values set by one instance are seen by all. RequestSessionData writes detailSpid
	/// and queryPlanHandle. The details worker and KillActive_Click read them, and BgwKill_DoWork
	/// reads _killSpid.
	/// </summary>
	private static string _killSpid, detailSpid, queryPlanHandle;

	public void ResetUi ()
	{
		// Clears only the time text. ClearSessionDetails clears that and more.
		ActiveStatementTime.Text = string.Empty;
	}

	public void ClearSessionDetails ()
	{
		// The SQL text and the tab headers keep their previous values. RequestSessionData and the
		// details worker overwrite them.
		SessionId.Text = string.Empty;
		ActiveStatementTime.Text = string.Empty;
		dataGridSessionLocks.ItemsSource = null;
		dataGridSessionWaits.ItemsSource = null;
		EstPlanControl1.ClearPlan();
	}

	private void KillActive_Click (object sender, RoutedEventArgs e)
	{
		// A null value means no session has been loaded into the pane. detailSpid is only written
		// from an int's ToString, so int.Parse below succeeds.
		if(detailSpid == null)
		{
			return;
		}

		ActiveStatementTime.Text = string.Empty;
		var spids = new List<int>();
		spids.Add(int.Parse(detailSpid));
		_ = KillSessions(spids);
	}

	private void ViewPlan_Click (object sender, RoutedEventArgs e)
	{
	}

	private void RequestSessionData (SessionRequest sr)
	{
		// Entry point when a session row is chosen. The kill button is enabled only when
		// HasAlterAnyConnection is true. The row's own query text appears at once, and the spid
		// and plan handle go into static fields for bgwDetails. If that worker is busy, this
		// request is dropped, and the running worker's completion later fills the pane with the
		// session it loaded.
		App.AddFeatureUse("RequestSessionData");
		Debug.WriteLine($"\nRequestSessionData @ {DateTime.Now.ToLongTimeString()}, Mem: {priteZaCommon.Helper.GetCurrentMb()} Mb");

		var vm = (SqlServerActivityVM)DataContext;
		if(vm == null)
		{
			return;
		}

		RefreshSessionButton.IsEnabled = true;

		if(vm.SqlServer.HasAlterAnyConnection)
		{
			KillActive.IsEnabled = true;
		}
		else
		{
			KillActive.IsEnabled = false;
		}

		ClearSessionDetails();

		Helper.ShowQueryText(QueryText, sr.Query);
		detailSpid = string.Copy(sr.SessionId.ToString());
		queryPlanHandle = sr.PlanHandle;
		SessionId.Text = sr.SessionId.ToString();
		ActiveStatementTime.Visibility = Visibility.Visible;
		ActiveStatementTime.Text = DateTime.Now.ToString();

		if(!bgwDetails.IsBusy)
		{
			Debug.WriteLine($"SPID - {detailSpid}");
			Cursor = Cursors.Wait;
			EstPlanControl1.EstPlanBusyIndicator.IsBusy = true;
			bgwDetails.RunWorkerAsync(vm);
		}
		else
		{
			Debug.WriteLine($"RequestSessionData.bgwDetails busy so ignoring request @ {DateTime.Now.ToLongTimeString()}, Mem: {priteZaCommon.Helper.GetCurrentMb()} Mb");
		}
	}

	private void BgwDetails_DoWork (object sender, DoWorkEventArgs e)
	{
		// Reads the static spid and plan handle when it runs, not when it was queued.
		var vm = (SqlServerActivityVM)e.Argument;
		vm.GetSessionDetail(detailSpid, queryPlanHandle);
	}

	private void BgwDetails_RunWorkerCompleted (object sender, RunWorkerCompletedEventArgs e)
	{
		// Fills the details pane from SessionDetail on the UI thread. A null view model or detail
		// leaves the pane as ClearSessionDetails left it.
		Cursor = Cursors.Arrow;
		var sw = new Stopwatch();
		sw.Start();
		try
		{
			var vm = (SqlServerActivityVM)DataContext;
			if(vm == null || vm.SessionDetail == null)
			{
				return;
			}

			// The full SQL text replaces the grid's snapshot only when it is non-empty.
			if(!String.IsNullOrEmpty(vm.SessionDetail?.SqlText))
			{
				Helper.ShowQueryText(QueryText, vm.SessionDetail.SqlText);
			}

			Debug.WriteLine("BgwDetails_RunWorkerCompleted 1 in " + sw.ElapsedMilliseconds + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

			dataGridSessionLocks.ItemsSource = vm.SessionDetail.LocksList;

			if(vm.SessionDetail.LocksList != null)
			{
				// Tab header with the lock count: three locks show "Locks (3)".
				tabLocks.Header = "Locks (" + vm.SessionDetail.LocksList.Count + ")";
			}
			else
			{
				tabLocks.Header = "Locks";
			}

			tabWaits.Header = $"Waits ({vm.SessionDetail.WaitsList.Count})";
			if(vm.SqlServer.ProductYear < 2016)
			{
				tabWaits.Header = "Waits N/A";
			}
			else
			{
				tabWaits.Header = $"Waits ({vm.SessionDetail.WaitsList.Count})";
			}

			// The plan text is always handed to the control, but the graphical plan is drawn only
			// when the control is visible. Opening the plan tab later calls LoadPlan in
			// tabControlRequests_SelectionChanged.
			EstPlanControl1.SetQueryPlanText(vm.SessionDetail.QueryPlan);
			if(EstPlanControl1.IsVisible)
			{
				Debug.WriteLine("EstPlanControl visible so loading plan");
				EstPlanControl1.LoadPlan(vm.SessionDetail.QueryPlan);
			}
			else
			{
				Debug.WriteLine("Not load est plan as not selected");
			}

			Debug.WriteLine("BgwDetails_RunWorkerCompleted LoadPlan in " + sw.ElapsedMilliseconds +
							", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");


			// Also passes the plan to the main window's popout plan window, which
			// LoadEstPlanPopoutWindowIfVisible loads only if it is visible.
			App.Mw.LoadEstPlanPopoutWindowIfVisible(vm.SessionDetail.QueryPlan);

			Debug.WriteLine("BgwDetails_RunWorkerCompleted LoadEstPlanPopoutWindowIfVisible in " + sw.ElapsedMilliseconds +
							", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

			// Setting null first makes the grid rebind even when the same list instance is
			// assigned again.
			dataGridSessionWaits.ItemsSource = null;
			dataGridSessionWaits.ItemsSource = vm.SessionDetail.WaitsList;

			SessionId.Text = vm.SessionDetail.SessionId.ToString();
			ActiveStatementTime.Visibility = Visibility.Visible;
			ActiveStatementTime.Text = DateTime.Now.ToString();
		}
		catch(Exception ex)
		{
			_logger.Error(ex);
		}

		Debug.WriteLine("BgwDetails_RunWorkerCompleted complete in " + sw.ElapsedMilliseconds + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
	}

	/// <summary>
	/// Opens the link's absolute URI with Process.Start. Marking the event handled stops WPF from
	/// also navigating.
	/// </summary>
	private void Hyperlink_RequestNavigate (object sender, RequestNavigateEventArgs e)
	{
		App.AddFeatureUse("Hyperlink to HUB");
		var ps = new ProcessStartInfo(e.Uri.AbsoluteUri);
		Process.Start(ps);
		e.Handled = true;
	}

	/// <summary>
	/// Only updates the four tab headers with list counts; three active requests show "Active SQL
	/// (3)". It returns early for a null context, an environment-level or enterprise-level model,
	/// or a control that is not visible. A database-level model first copies its sessions locally.
	/// </summary>
	public void BindSessionsGrid ()
	{
		if(DataContext == null)
		{
			return;
		}

		if(DataContext.GetType().ToString().Contains("EnvironmentVM"))
		{
			return;
		}

		if(DataContext is EnterpriseVm)
		{
			return;
		}

		if(Visibility != Visibility.Visible)
		{
			return;
		}


		if(DataContext.GetType().ToString().Contains("DbActivity"))
		{
			var vm = (SqlDbActivityVM)DataContext;
			vm.CopyDbSessionsToLocal();

			if(vm.Requests.Count > 0)
			{
				if(String.IsNullOrEmpty(vm.Requests[0].Host))
				{
					Debug.WriteLine("how? because binding called by UpdateUi() sometimes called by DataGridRequests_IsVisibleChanged so before data can be requested");
				}
			}

			tabAll.Header = $"Idle Connections ({vm.SessionsNoRequests.Count})";
			tabActive.Header = $"Active SQL ({vm.Requests.Count})";
			tabBlocked.Header = $"Blocked SQL ({vm.BlockedRequests.Count})";
			tabBlocking.Header = $"Blocking SQL ({vm.BlockingRequests.Count})";
		}
		else
		{
			var vm = (SqlServerActivityVM)DataContext;

			tabAll.Header = $"Idle Connections ({vm.SessionsNoRequests.Count})";
			tabActive.Header = $"Active SQL ({vm.Requests.Count})";
			tabBlocked.Header = $"Blocked SQL ({vm.BlockedRequests.Count})";

			tabBlocking.Header = $"Blocking SQL ({vm.BlockingRequests.Count})";
		}
	}

	private async void tabControlSessionTypes_SelectionChanged (object sender, SelectionChangedEventArgs e)
	{
		// Switching session tabs redraws through UpdateUi, so headers and the treemap show the
		// latest lists.
		await UpdateUi();
	}


	private void RefreshSessionButton_Click (object sender, RoutedEventArgs e)
	{
		// Clears the pane first in every case. If the worker is busy or no spid was loaded, the
		// pane ends up empty. Unlike RequestSessionData, this path does not set the plan busy
		// indicator. Live stats are replayed only when enabled and a session id above 0 is stored.
		ClearSessionDetails();

		if(!bgwDetails.IsBusy && detailSpid != null)
		{
			var vm = (SqlServerActivityVM)DataContext;
			if(vm == null)
			{
				return;
			}

			Cursor = Cursors.Wait;
			bgwDetails.RunWorkerAsync(vm);
		}

		if(_LiveStatsEnabled && _liveStatSessionId > 0)
		{
			RequestLiveStats(_liveStatSessionId, _liveStatRequestId);
		}
	}

	private void UpdateSessionWaitsDescriptionBox ()
	{
		// Fills the wait panel for the active waits row from App.WaitInfoHelper. With no row
		// selected the panel is unchanged. Text saying "unknown" replaces the global figures when
		// no stats exist for that wait type.
		App.AddFeatureUse("WaitsSessDescBox");
		var selectedWait = (SessionWait)dataGridSessionWaits.ActiveItem;
		if(selectedWait == null)
		{
			return;
		}

		WaitNameText.Text = selectedWait.WaitType;
		WaitsDescriptionTextBlock.Text = App.WaitInfoHelper.LookupWaitDescription(selectedWait.WaitType);

		MetricsWaitType.Text = selectedWait.WaitType;
		var waitStats = App.WaitInfoHelper.LookupWaitStat(selectedWait.WaitType);
		if(waitStats != null)
		{
			MetricsOccurances.Text = $"Occurs on {waitStats.PcOfServers}% of SQL Servers";
			MetricsAvgWaitTime.Text = $"Global Avg wait time Ms:  {waitStats.AvgWaitTime}";
		}
		else
		{
			MetricsOccurances.Text = $"Occurs on unknown % of SQL Servers";
			MetricsAvgWaitTime.Text = "Global Avg wait time Ms: Unknown";
		}
	}

	private void dataGridSessionWaits_CellClicked (object sender, CellClickedEventArgs e)
	{
		UpdateSessionWaitsDescriptionBox();
	}

	private void BgWorkerExePlanOperatorDetails_DoWork (object sender, DoWorkEventArgs e)
	{
	}

	private void BgWorkerExePlanOperatorDetails_RunWorkerCompleted (object sender, RunWorkerCompletedEventArgs e)
	{
	}

	private void dataGridSessions_KeyDown (object sender, KeyEventArgs e)
	{
		// Each row handler resets GridCopyType to SelectedCells, so copy commands use the user's
		// latest pick instead of an earlier select-all.
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
		SessionRowSelect();
	}

	private void dataGridSessions_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
		SessionRowSelect();
	}

	private void SessionRowSelect ()
	{
		// For the idle-sessions grid the locks, waits and both plan tabs are hidden, tabSql is
		// left as it is, and no live-stats sample is started.
		tabLocks.Visibility = Visibility.Hidden;
		tabWaits.Visibility = Visibility.Hidden;
		tabEstimatedPlan.Visibility = Visibility.Hidden;
		tabLivePlanStats.Visibility = Visibility.Hidden;

		if(dataGridSessions.ActiveItem != null)
		{
			var sr = (SessionRequest)dataGridSessions.ActiveItem;
			if(sr != null)
			{
				RequestSessionData(sr);
			}
		}
	}

	private void dataGridBlockingSessions_KeyDown (object sender, KeyEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
		BlockingSessionRowSelect();
	}

	private void dataGridBlockingSessions_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
		BlockingSessionRowSelect();
	}

	private void BlockingSessionRowSelect ()
	{
		// Blocking rows show every detail tab but start no live-stats sample. Blocked and active
		// rows do start one.
		ShowAllSessionTabs();
		if(dataGridBlockingSessions.ActiveItem != null)
		{
			var sr = (SessionRequest)dataGridBlockingSessions.ActiveItem;
			if(sr != null)
			{
				RequestSessionData(sr);
			}
		}
	}

	private void dataGridBlockedRequests_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;

		BlockedRowSelect();
	}

	private void dataGridBlockedRequests_KeyDown (object sender, KeyEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
		BlockedRowSelect();
	}

	private void ShowAllSessionTabs ()
	{
		tabSql.Visibility = Visibility.Visible;
		tabLocks.Visibility = Visibility.Visible;
		tabWaits.Visibility = Visibility.Visible;
		tabEstimatedPlan.Visibility = Visibility.Visible;
		tabLivePlanStats.Visibility = Visibility.Visible;
	}

	private void BlockedRowSelect ()
	{
		ShowAllSessionTabs();

		if(dataGridBlockedRequests.ActiveItem != null)
		{
			var sr = (SessionRequest)dataGridBlockedRequests.ActiveItem;
			if(sr != null)
			{
				RequestSessionData(sr);
				RequestLiveStats(sr.SessionId, sr.RequestId);
			}
		}
	}

	private void dataGridRequests_KeyDown (object sender, KeyEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
		RequestsRowSelect();
	}

	private void dataGridRequests_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
		RequestsRowSelect();
	}

	/// <summary>
	/// Last request picked in the active grid or through SelectLiveSessionInGrid. Comparison is by
	/// reference, so an equal but distinct object counts as a new pick and clears the plan.
	/// </summary>
	SessionRequest _selectedSession;

	private void RequestsRowSelect ()
	{
		ShowAllSessionTabs();

		if(dataGridRequests.ActiveItem != null)
		{
			var sr = (SessionRequest)dataGridRequests.ActiveItem;
			if(sr != null)
			{
				if(!ReferenceEquals(_selectedSession, sr))
				{
					_selectedSession = sr;
					EstPlanControl1.ClearPlan();
				}

				// Details and live stats each check their own worker's IsBusy, so one can start
				// while the other is skipped.
				RequestSessionData(sr);
				RequestLiveStats(sr.SessionId, sr.RequestId);
			}
		}
	}

	private void LaunchLiveGraphicalInManagementStudio_Click (object sender, RoutedEventArgs e)
	{
		Cursor = Cursors.Wait;
		Cursor = Cursors.Arrow;
	}

	private void dataGridLiveStats_CellClicked (object sender, CellClickedEventArgs e)
	{
	}

	private void RefreshLiveOpsButton_Click (object sender, RoutedEventArgs e)
	{
		// Replays the stored target. After an empty sample the target is (0, 0), so
		// RequestLiveStats falls back to the SessionId text box.
		RequestLiveStats(_liveStatSessionId, _liveStatRequestId);
	}

	LiveQueryNode _selectedLiveQueryNode = null;

	private void ExePlanGrid_PreviewMouseRightButtonDown (object sender, MouseButtonEventArgs e)
	{
		// Walks up from the right-clicked element to its CellControl and keeps that row's live
		// node for OperatorInEstPlan_Click. A click outside any cell leaves null, so that menu
		// action does nothing.
		_selectedLiveQueryNode = null;
		var doSource = e.OriginalSource as DependencyObject;
		var cell = Infragistics.Windows.Utilities.GetAncestorFromType(doSource, typeof(CellControl), true) as CellControl;
		if(cell == null)
		{
			return;
		}

		_selectedLiveQueryNode = (LiveQueryNode)cell.DataContext;
	}

	private void OperatorInEstPlan_Click (object? sender, EventArgs e)
	{
		if(_selectedLiveQueryNode == null)
		{
			return;
		}

		// Selects the matching operator in the estimated plan by node id.
		EstPlanControl1.SelectExePlanOpByNodeId(_selectedLiveQueryNode.NodeId);
	}

	private void LiveStatsNotSupportedRefresh_Click (object sender, RoutedEventArgs e)
	{
		// Reloads server properties so UpdateUi can re-check live-stats support. Clicks while a
		// reload is running are ignored.
		if(!bgwRefreshProps.IsBusy)
		{
			var vm = (SqlServerActivityVM)DataContext;
			if(vm == null)
			{
				return;
			}

			Cursor = Cursors.Wait;
			bgwRefreshProps.RunWorkerAsync(vm);
		}
	}

	private void DataGrid_Copy_Click (object sender, EventArgs e)
	{
		UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
	}

	private void DataGrid_CopyWithHeaders_Click (object sender, EventArgs e)
	{
		UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
	}

	private void DataGrid_SelectAll_Click (object sender, EventArgs e)
	{
		// Stores the copy type that UIHelper returns after selecting all; later copy commands pass
		// it on.
		App.GridCopyType = UIHelper.GridSelectAll(sender);
	}

	private void DataGrid_CSV_Click (object sender, EventArgs e)
	{
		// The CSV and Excel exports both use CopyGridToCsvFile and differ only in the file
		// extension.
		UIHelper.CopyGridToCsvFile(sender, "Activity", "csv");
	}

	private void DataGrid_Excel_Click (object sender, EventArgs e)
	{
		UIHelper.CopyGridToCsvFile(sender, "Activity", "xlsx");
	}

	private void dataGridSessionLocks_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
	}

	private void dataGridSessionWaits_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
	{
		App.GridCopyType = GridClipboardCopyType.SelectedCells;
	}

	private void DataGrid_ExportFolder_Click (object sender, EventArgs e)
	{
		Helper.ViewExportFileFolder();
	}

	private void ExePlanGrid_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
	{
	}

	private void tabControlRequests_SelectionChanged (object sender, SelectionChangedEventArgs e)
	{
		// Records which detail tab was opened. The estimated plan tab also calls LoadPlan with
		// null, after SetQueryPlanText already received the plan text in the details handler.
		if(tabControlRequests.SelectedItem == null)
		{
			return;
		}

		var item = (TabItem)tabControlRequests.SelectedItem;

		if(item.Name == "tabLocks")
		{
			App.AddFeatureUse("ActivtyTabLoks");
		}

		if(item.Name == "tabWaits")
		{
			App.AddFeatureUse("ActivtyTabWaits");
		}

		if(item.Name == "tabEstimatedPlan")
		{
			App.AddFeatureUse("ActivtyTabEstPlan");
			EstPlanControl1.LoadPlan(null);
		}

		if(item.Name == "tabLivePlanStats")
		{
			App.AddFeatureUse("ActivtyLivePlanStats");
		}
	}

	public void LoadUi ()
	{
		// Applies saved column layouts once per control and only when persistence is on. The keys
		// must match the ones PersistUi uses.
		if(_persistedLayoutLoaded || !Properties.Settings.Default.PersistGridUi)
		{
			return;
		}

		_persistedLayoutLoaded = true;
		App.LoadDataGridSettings(dataGridSessions, "activity-sessions");
		App.LoadDataGridSettings(dataGridRequests, "activity-requests");
	}

	public void PersistUi ()
	{
		// persist grid column locations each time an app cycle closes
		App.SaveDataGridSettings(dataGridSessions, "activity-sessions");
		App.SaveDataGridSettings(dataGridRequests, "activity-requests");
	}


	private void dataGridSessions_MouseMove (object sender, MouseEventArgs e)
	{
		// Each grid's MouseMove asks UIHelper for the cursor for the element under the mouse. The
		// matching MouseLeave resets it to the arrow so a hand cursor does not stick outside the
		// grid.
		Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
	}

	private void dataGridSessions_MouseLeave (object sender, MouseEventArgs e)
	{
		Cursor = Cursors.Arrow;
	}

	private void dataGridRequests_MouseMove (object sender, MouseEventArgs e)
	{
		Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
	}

	private void dataGridRequests_MouseLeave (object sender, MouseEventArgs e)
	{
		Cursor = Cursors.Arrow;
	}

	private void dataGridBlockingSessions_MouseMove (object sender, MouseEventArgs e)
	{
		Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
	}

	private void dataGridBlockingSessions_MouseLeave (object sender, MouseEventArgs e)
	{
		Cursor = Cursors.Arrow;
	}

	private void dataGridBlockedRequests_MouseMove (object sender, MouseEventArgs e)
	{
		Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
	}

	private void dataGridBlockedRequests_MouseLeave (object sender, MouseEventArgs e)
	{
		Cursor = Cursors.Arrow;
	}

	private void dataGridSessionWaits_MouseMove (object sender, MouseEventArgs e)
	{
		Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, Cursor);
	}

	private void dataGridSessionWaits_MouseLeave (object sender, MouseEventArgs e)
	{
		Cursor = Cursors.Arrow;
	}

	private async void RefreshButton_Click (object sender, RoutedEventArgs e)
	{
		App.AddFeatureUse("SsActivtyManualRefresh");
		await RefreshSessionsManually();
	}

	public async Task RefreshManualIfRequired ()
	{
		// Refreshes only when the view model has never been refreshed. A null _vm returns.
		if(_vm == null)
		{
			return;
		}

		if(!_vm.HasEverRefreshed)
		{
			await RefreshSessionsManually();
		}
	}

	public void SelectBlockingSession ()
	{
		// A null or empty blocking list returns. Otherwise it rebinds the headers, makes the first
		// blocking request active, selects grid row 0 and loads its details.
		if((_vm?.BlockingRequests?.Count ?? 0) == 0)
		{
			return;
		}

		BindSessionsGrid();
		dataGridBlockingSessions.ActiveItem = _vm.BlockingRequests[0];
		dataGridBlockingSessions.Rows[0].IsSelected = true;
		BlockingSessionRowSelect();
	}

	public async Task RefreshSessionsManually ()
	{
		// Works with any view model that implements IActivityVm. The button is disabled and the
		// animation shown during the await. Errors are logged, so execution still reaches the
		// lines that re-enable the button, followed by UpdateUi.
		if(DataContext == null)
		{
			Debug.WriteLine("null datacontext");
			return;
		}

		ManualRefreshButton.IsEnabled = false;
		ManualRefreshBusyAnimation.Visibility = Visibility.Visible;
		var vm = (IActivityVm)DataContext;

		try
		{
			await vm.ManualRefreshSessions();
		}
		catch(Exception ex)
		{
			_logger.Error(ex);
		}

		ManualRefreshButton.IsEnabled = true;
		ManualRefreshBusyAnimation.Visibility = Visibility.Collapsed;
		// live ops from bg thread cause exception in update ui, UI should allow for this
		await UpdateUi();
	}

	private void RefreshModeCombo_SelectionChanged (object sender, SelectionChangedEventArgs e)
	{
		// A null selection is ignored.
		if(RefreshModeCombo.SelectedValue == null)
		{
			return;
		}

		SetVmRefreshMode();
	}

	public void SetVmRefreshMode ()
	{
		// A null _vm returns, leaving the settings and both flags unchanged. A selected value
		// whose text is "Manual" gives manual mode, and any other value is treated as auto. Each
		// change is saved to settings and updates both the view model's flag and the static flag
		// that HandleServerRefresh reads.
		if(_vm == null)
		{
			return;
		}

		// Manual Refresh
		if(RefreshModeCombo.SelectedValue.ToString() == "Manual")
		{
			App.AddFeatureUse("SsActivtyModeCombo-Manual");
			Properties.Settings.Default.IsManualActivityRefresh = true;
			ManualRefreshButton.Visibility = Visibility.Visible;
			AutoRefreshSecondsTextPanel.Visibility = Visibility.Hidden;
			_vm.IsManualRefreshMode = true;
			_isManualRefreshMode = true;
		}
		else
		{
			App.AddFeatureUse("SsActivtyModeCombo-Auto");
			Properties.Settings.Default.IsManualActivityRefresh = false;
			ManualRefreshButton.Visibility = Visibility.Hidden;
			AutoRefreshSecondsTextPanel.Visibility = Visibility.Visible;
			_vm.IsManualRefreshMode = false;
			_isManualRefreshMode = false;
		}

		Properties.Settings.Default.Save();
	}

	private async void DataGridSessions_IsVisibleChanged (object sender, DependencyPropertyChangedEventArgs e)
	{
		// These handlers check the grid's Visibility property, not IsVisible, before redrawing.
		if(dataGridSessions.Visibility == Visibility.Visible)
		{
			await UpdateUi();
		}
	}

	private async void DataGridRequests_IsVisibleChanged (object sender, DependencyPropertyChangedEventArgs e)
	{
		if(dataGridRequests.Visibility == Visibility.Visible)
		{
			await UpdateUi();
		}
	}

	private async void DataGridBlockingSessions_IsVisibleChanged (object sender, DependencyPropertyChangedEventArgs e)
	{
		if(dataGridBlockingSessions.Visibility == Visibility.Visible)
		{
			await UpdateUi();
		}
	}

	private async void DataGridBlockedRequests_IsVisibleChanged (object sender, DependencyPropertyChangedEventArgs e)
	{
		if(dataGridBlockedRequests.Visibility == Visibility.Visible)
		{
			await UpdateUi();
		}
	}

	private void OpenDiagramButton_Click (object sender, RoutedEventArgs e)
	{
		// The three buttons write the same live plan string and differ only in file name and
		// extension.
		EstPlanControl.OpenDiagramHtml(_vm.LiveSessionPlanString, "live-stats-diagram.html");
	}

	private void OpenXmlButton_Click (object sender, RoutedEventArgs e)
	{
		EstPlanControl.OpenPlanXml(_vm.LiveSessionPlanString, "live-stats.xml");
	}

	private void OpenXmlPlanFileButton_Click (object sender, RoutedEventArgs e)
	{
		EstPlanControl.OpenPlanXml(_vm.LiveSessionPlanString, "live-stats.sqlplan");
	}

	private void UserControl_DataContextChanged (object sender, DependencyPropertyChangedEventArgs e)
	{
		// Only a SqlServerActivityVM replaces the cache. Any other type, or null, leaves _vm as it
		// was.
		if(DataContext is SqlServerActivityVM)
		{
			_vm = (SqlServerActivityVM)DataContext;
		}
	}

	private void TimeViewSelection_SelectionChanged (object sender, SelectionChangedEventArgs e)
	{
		// Forwards the time view choice to the main window's history for the Queries tab. It is
		// skipped when there is no view model or the name is empty.
		if(_vm != null)
		{
			if(string.IsNullOrEmpty(_vm.Name))
			{
				return;
			}

			App.Mw.HistoricComboSelectionChange(sender, HistoryTab.Queries, _vm.Name, priteZaCommon.InstanceType.SqlServer);
		}
	}

	private void ShowMinidbaSessionsCheck_Checked (object sender, RoutedEventArgs e)
	{
	}

	private void ShowMinidbaSessionsCheck_Unchecked (object sender, RoutedEventArgs e)
	{
	}

	// kill session method

	private async void DataGridSessions_Kill_Click (object sender, EventArgs e)
	{
		// Each grid's context-menu kill collects that grid's active spids and goes through the
		// shared KillSessions path.
		await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridSessions));
	}

	private async void DataGridBlocked_Kill_Click (object sender, EventArgs e)
	{
		await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridBlockedRequests));
	}

	private async void DataGridBlocking_Kill_Click (object sender, EventArgs e)
	{
		await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridBlockingSessions));
	}

	private async void DataGridRequests_Kill_Click (object sender, EventArgs e)
	{
		await KillSessions(Helper.GetActiveSpidsFromGrid(dataGridRequests));
	}

	private void RadioButtonActiveView_Click (object sender, RoutedEventArgs e)
	{
	}

	private void ActivesTreemap_NodeMouseMove (object sender, TreemapNodeMouseEventArgs e)
	{
	}

	private void ActivesTreemap_NodeMouseLeftButtonUp (object sender, TreemapNodeClickEventArgs e)
	{
		// Makes the clicked node's request the active row and loads its details without a
		// live-stats sample. A node whose data is not a SessionRequest throws in the cast, and the
		// exception is logged.
		try
		{
			dataGridRequests.ActiveItem = e.Node.DataContext;
			RequestSessionData((SessionRequest)e.Node.DataContext);
		}
		catch(Exception ex)
		{
			_logger.Error(ex);
		}
	}

	private void NodeColourCombo_SelectionChanged (object sender, SelectionChangedEventArgs e)
	{
	}

	private void NodeSizeCombo_SelectionChanged (object sender, SelectionChangedEventArgs e)
	{
		Debug.WriteLine("NodeSizeCombo_SelectionChanged");
	}

	private void ShowIdleSessionsCheck_Checked (object sender, RoutedEventArgs e)
	{
		var cb = sender as CheckBox;
		App.AddFeatureUse($"ShowIdleSessionsCheck: {cb.IsChecked}");

		SetTreeMapSource();
	}

	private void SetTreeMapSource ()
	{
		if(_vm == null)
		{
			return;
		}

		// A null IsChecked counts as unchecked, so the treemap then shows active requests rather
		// than idle sessions.
		if(ShowIdleSessionsCheck.IsChecked.GetValueOrDefault())
		{
			_vm.CurrentTreeMapSourceRequests = _vm.SessionsNoRequests;
		}
		else
		{
			_vm.CurrentTreeMapSourceRequests = _vm.Requests;
		}
	}

	/// <summary>
	/// Picks the grid and list for the selected tab, with checks in the order active, blocked,
	/// blocking, all, so a later match overrides an earlier one. The first session with that id is
	/// used. Without a match it returns, so grid is never null below. After that it matches
	/// RequestsRowSelect, including the live-stats sample.
	/// </summary>
	public void SelectLiveSessionInGrid (int sessionId)
	{
		if(_vm == null)
		{
			return;
		}

		XamGrid grid = null;
		SessionRequest session = null;

		if(tabActive.IsSelected)
		{
			grid = dataGridRequests;
			session = _vm.Requests.FirstOrDefault(x => x.SessionId == sessionId);
		}

		if(tabBlocked.IsSelected)
		{
			grid = dataGridBlockedRequests;
			session = _vm.BlockedRequests.FirstOrDefault(x => x.SessionId == sessionId);
		}

		if(tabBlocking.IsSelected)
		{
			grid = dataGridBlockingSessions;
			session = _vm.BlockingRequests.FirstOrDefault(x => x.SessionId == sessionId);
		}

		if(tabAll.IsSelected)
		{
			grid = dataGridSessions;
			session = _vm.SessionRequests.FirstOrDefault(x => x.SessionId == sessionId);
		}

		if(session == null)
		{
			return;
		}

		grid.ActiveItem = session;
		// Setting ActiveItem does not select the row, so the row is found by reference and
		// selected separately.
		var sessionRow = grid.Rows.FirstOrDefault(r => ReferenceEquals(r.Data, session));
		if(sessionRow != null)
		{
			sessionRow.IsSelected = true;
		}

		if(!ReferenceEquals(_selectedSession, session))
		{
			_selectedSession = session;
			EstPlanControl1.ClearPlan();
		}

		RequestSessionData(session);
		RequestLiveStats(session.SessionId, session.RequestId);
	}

	private void RefreshSecondsCombo_SelectionChanged (object sender, SelectionChangedEventArgs e)
	{
	}
}
