#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Infragistics.DataPresenter;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Interfaces;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.ViewModel.Sql;
using NLog;

#endregion

using priteZaCommon.Vm.Azure;
namespace quateRo.ViewModel.Azure;

/// <summary>
/// View model for one Azure database's Waits tab. It copies the model's total, current and
/// accumulating waits into collections for the grids and pie charts, and keeps a rolling 20-point
/// wait-over-time series.
/// </summary>
public class AzureDbWaitsVM : TreeViewItemVM, IWaitsVM
{
	private           bool                       _waitsBeingSkipped;
	protected         priteZaCommon.Model.Sql.SqlDb SqlDb;
	private           bool                       _busyIndicatorVisible;
	private           bool                       _twoRefreshesBusyIndicatorVisible;
	private           string                     _WaitsAccessibleLabel;
	private           long                       _refreshCount;
	private           string                     _controlTitle;
	private           string                     _errorMessage;
	private           string                     _refreshMenuItemText;
	private           string                     _refreshIntervalSecs;
	private           string                     _gridsFreezeStatusText;
	private           string                     _pauseButtonText;
	private           string                     _accumulatingStartTime;
	public            priteZaCommon.Model.Azure.AzureDb    AzureDb;
	public bool HasRefreshed;
	public bool WaitsBeingSkipped
	{
		get => _waitsBeingSkipped;
		set
		{
			if (_waitsBeingSkipped == value) return;
			_waitsBeingSkipped = value;
			OnPropertyChanged();
		}
	}
	/// <summary>
	/// AzureDbVM is assigned first because the title, the event subscription and InitWaitsOverTime
	/// all read AzureDbVM.AzureDb. Both busy indicators start visible and are cleared by the first
	/// and second handled refresh.
	/// </summary>
	public AzureDbWaitsVM(DesktopAzureDbVM azureDbVM) : base( null, true, "Images\\waits.png", "Images\\Greyed\\waits_grey.png", App.IsLiteModeEnabled )
	{
		AzureDbVM          =  azureDbVM;
		AzureDb                =  AzureDbVM?.AzureDb;
		_controlTitle           =  AzureDbVM.AzureDb.Name + " > Waits";
		WaitsAccessible        =  true;
		StartRefreshing();
		BusyIndicatorVisible = true;
		TwoRefreshesBusyIndicatorVisible = true;

		AzureDbVM.AzureDb.DataRefreshed += AzureDbDataRefreshed;
		// We need to create a dummy, empty array of WaitsOverTime, which we'll populate later.
		// ..this is because the chart will display only time points that have actual data
		InitWaitsOverTime();
	}
	private void InitWaitsOverTime()
	{
		WaitsOverTimeList = new List<WaitsOverTime>();
		// Create 20 list items - the first time will be 20 refresh intervals ago, with 0 for wait times,
		// ..and each following item will have a time one refresh interval later, *plus 
		// ..0 for wait time.
		// This will allow the chart to display a blank chart at first, showing the last 20 intervals
		// ..of (empty) wait time history, and the results will then grow 1 data point every time
		// ..monitoring data is added
		DateTime initTime = DateTime.Now.AddSeconds(-20 * AzureDbVM.AzureDb.RefreshIntervalSecs);
		// With a 15 s refresh interval the points sit at 300, 285, ... 15 s ago. RefreshData
		// removes the first point and appends one for now each time, so the series stays at
		// exactly 20 points and the removal never meets an empty list.
		for (int i = 0; i < 20; i++)
		{
			WaitsOverTimeList.Add(new WaitsOverTime() {Time = initTime, TotalWaitMs = 0});
			initTime = initTime.AddSeconds(AzureDbVM.AzureDb.RefreshIntervalSecs);
		}
	}
	private void AzureDbDataRefreshed(object sender, EventArgs e)
	{
		// We only want to refresh when we're the active Tab in the parent ServerVM.
		// ..otherwise, the servers will refresh via round robin, which can be slow if
		// ..just one has a problem - eg: can't connect - so we see old data when trying
		//..to view a "Healthy" server's data
		if (!IsSelected) return;	// bail out if we're not the current tab!
		// _refreshCount only counts refreshes handled while this tab is selected. After one the
		// main indicator hides, and after two the two-refresh indicator hides.
		RefreshData();
		_refreshCount++;
		if (_refreshCount > 0)
		{
			BusyIndicatorVisible = false;
		}
		if (_refreshCount > 1)
		{
			TwoRefreshesBusyIndicatorVisible = false;
		}
		// Every time we refresh, we'll send a message to the server for immediate wait refreshing
		SetServerWaitsFlag();

		// Raise event that our back end wait data has been updated - this will allow the server and instance
		// ..VMs to also update, so they'll always show the latest wait data, regardless of this being the
		// ..active tab or not
		OnDataRefreshed(new EventArgs());
	}
	
	protected virtual void OnDataRefreshed(EventArgs e)
	{
		DataRefreshed?.Invoke(this, e);
	}
	// Copy data to local VM for display
	public void RefreshData(bool includeSystemWaits = true)
	{
		if (!IsSelected) return;	// bail out if we're not the current tab!
		Debug.WriteLine("az waits VM refresh");
		AzureDbVM.AzureDb.IncludeWaitsQuery();
		WaitsBeingSkipped = false;
		WaitsAccessible = true;
		WaitsAccessibleLabel = "";
		HasRefreshed = true;

		// The pie-chart lists are rebuilt from scratch on every refresh. The List* collections are
		// instead updated in place and matched by WaitType.
		TotalWaitForPieChartList.Clear();
		CurrentWaitForPieChartList.Clear();
		AccumulatingWaitForPieChartList.Clear();

		// Can't use the "ListTotalWaits.Update(AzureDb.ListTotalWaits)" approach here - this doesn't work
		// ..if the control is not visible in the tab ("ObservableCollection modified from thread other than
		// ..UI thread" runtime error)
		Func<WaitTotal, WaitTotal, bool> compare = (vm, model) => vm.WaitType == model.WaitType;
		Func<WaitTotal, WaitTotal> create = m => new WaitTotal
		{
			// m is a WaitTotal
			WaitType = m.WaitType,
			WaitTime = m.WaitTime,
			AvgResourceWaitTime = m.AvgResourceWaitTime,
			AvgSignalWaitTime = m.AvgSignalWaitTime,
			AvgWaitTime = m.AvgWaitTime,
			PcOfAllWaitTypes = m.PcOfAllWaitTypes,
			HasChanged = m.HasChanged,
			MaxWaitTime = m.MaxWaitTime,
			PcOfMonitoredWaitTypes = m.PcOfMonitoredWaitTypes,
			ResourceWaitTime = m.ResourceWaitTime,
			SignalWaitTime = m.SignalWaitTime,
			WaitingTasksCount = m.WaitingTasksCount,
		};
		// Every field except WaitType is refreshed on an existing item.
		Action<WaitTotal, WaitTotal> update = (vm, model) => vm.CopyFiguresFrom(model);
		// Locks the model list while copying. The copy is consistent only against writers that
		// lock the same list object.
		lock (AzureDbVM.AzureDb.ListTotalWaits)
		{
			ListTotalWaits.UpdateItems(AzureDbVM.AzureDb.ListTotalWaits,compare,create,update);
		}
		foreach (var total in ListTotalWaits)
		{
			// Label example: a PcOfMonitoredWaitTypes of 12.345 gives "<type> 12.35%", with
			// separators from the current culture.
			TotalWaitForPieChartList.Add(new WaitForPieChart { WaitType = total.WaitType, TimeMs = total.WaitTime, WaitTypePlusPc = total.WaitType + " " + total.PcOfMonitoredWaitTypes.ToString("N2") + "%" });
		}

		Func<WaitChange, WaitChange, bool> compareCurrent = (vm, model) => vm.WaitType == model.WaitType;
		Func<WaitChange, WaitChange> createCurrent = m => new WaitChange
		{
			WaitType = m.WaitType,
			WaitTime = m.WaitTime,
		};
		Action<WaitChange, WaitChange> updateCurrent = (vm, model) =>
		{
			vm.WaitTime = model.WaitTime;
		};

		lock (AzureDbVM.AzureDb.ListCurrentWaits)
		{
			ListCurrentWaits.UpdateItems(AzureDbVM.AzureDb.ListCurrentWaits,compareCurrent,createCurrent,updateCurrent);
		}
		foreach (var currentWait in ListCurrentWaits)
		{
			// Current and accumulating labels show the raw wait time with "N0", e.g. 1234 gives
			// "<type> 1,234" under an English culture.
			CurrentWaitForPieChartList.Add(new WaitForPieChart {WaitType = currentWait.WaitType, TimeMs = currentWait.WaitTime, WaitTypePlusPc = currentWait.WaitType + " " + currentWait.WaitTime.ToString("N0") });
		}

		//---------------------accumulating
		lock (AzureDbVM.AzureDb.ListAccumulatingWaits)
		{
			// Accumulating waits are WaitChange items too, so the current-wait delegates are
			// reused.
			ListAccumulatingWaits.UpdateItems(AzureDbVM.AzureDb.ListAccumulatingWaits,compareCurrent,createCurrent,updateCurrent);
		}
		foreach (var currentWait in ListAccumulatingWaits)
		{
			AccumulatingWaitForPieChartList.Add(new WaitForPieChart { WaitType = currentWait.WaitType, TimeMs = currentWait.WaitTime, WaitTypePlusPc = currentWait.WaitType + " " + currentWait.WaitTime.ToString("N0") });
		}

		// Let's create a record that shows the total wait time per previous time point
		// We need to delete the oldest time point then add a new one for now
		// Delete oldest data point - replace with new data point
		WaitsOverTimeList.RemoveAt(0);
		// Now loop through currentWaits for current time
		//..and set tooltip and text
		var tooltipString = "";
		// The tooltip and the new point's total are read from the model's ListCurrentWaits. There
		// is one tooltip line per wait type, such as "<type>: 250".
		foreach (var currentWait in AzureDbVM.AzureDb.ListCurrentWaits)
		{
			tooltipString += $"{currentWait.WaitType.TrimStart()}: {currentWait.WaitTime}\n";
		}
		// Add a new data point for now - at total of ListCurrentWaits
		var newChartTotal = AzureDbVM.AzureDb.ListCurrentWaits.Sum(x => x.WaitTime);
		// Create the record
		WaitsOverTimeList.Add(new WaitsOverTime { Time = DateTime.Now, TotalWaitMs = newChartTotal, Tooltip = tooltipString });
	}

	/// <summary>
	/// Runs only when connected to the monitoring service. The request is started on a pool thread
	/// and not awaited, so the caller continues at once.
	/// </summary>
	public void SetServerWaitsFlag()
	{
		if (App.IsConnectedToPriteZaService)
			{
			Task.Run(() =>
				{
					App.PriteZaServerProxy.Service.SetServerWaitRequest(AzureDbVM.InstanceName,true,InstanceType.AzureSql);
				}
			);
		}
	}
	/// <summary>
	/// Both the view's list and the model's list are cleared, so the accumulating chart restarts
	/// from whatever the model gathers next.
	/// </summary>
	public void ClearAccumulatingWaits()
	{
		ListAccumulatingWaits.Clear();
		AzureDbVM.AzureDb.ListAccumulatingWaits.Clear();
	}
	/// <summary>
	/// Required by IWaitsVM. This view model has no request list: reads return null and writes are
	/// ignored.
	/// </summary>
	public List<Request> ListRequests
	{
		get => null;
		set { }
	}
	public bool DebugListedUnknownWaits { get; set; }
	public event EventHandler DataRefreshed;
	#region INotifyPropertyChanged Members

	public bool BusyIndicatorVisible
	{
		get => _busyIndicatorVisible;
		set
		{
			if (_busyIndicatorVisible == value) return;
			_busyIndicatorVisible = value;
			OnPropertyChanged();
		}
	}
	public bool TwoRefreshesBusyIndicatorVisible
	{
		get => _twoRefreshesBusyIndicatorVisible;
		set
		{
			if (_twoRefreshesBusyIndicatorVisible == value) return;
			_twoRefreshesBusyIndicatorVisible = value;
			OnPropertyChanged();
		}
	}
	public string PauseButtonText
	{
		get => _pauseButtonText;
		set
		{
			if (_pauseButtonText == value) return;
			_pauseButtonText = value;
			OnPropertyChanged();
		}
	}
	public string GridsFreezeStatusText
	{
		get => _gridsFreezeStatusText;
		set
		{
			if (_gridsFreezeStatusText == value) return;
			_gridsFreezeStatusText = value;
			OnPropertyChanged();
		}
	}
	public string WaitsAccessibleLabel
	{
		get => _WaitsAccessibleLabel;
		set
		{
			if (_WaitsAccessibleLabel == value) return;
			_WaitsAccessibleLabel = value;
			OnPropertyChanged();
		}
	}
	public string RefreshMenuItemText
	{
		get => _refreshMenuItemText;
		set
		{
			if (_refreshMenuItemText == value) return;
			_refreshMenuItemText = value;
			OnPropertyChanged();
		}
	}
	public string ErrorMessage
	{
		get => _errorMessage;
		set
		{
			if (_errorMessage == value) return;
			_errorMessage = value;
			OnPropertyChanged();
		}
	}
	public string RefreshIntervalSecs
	{
		get => _refreshIntervalSecs;
		set
		{
			if (_refreshIntervalSecs == value) return;
			_refreshIntervalSecs = value;
			OnPropertyChanged();
		}
	}
	public List<WaitForPieChart> TotalWaitForPieChartList { get; set; } = new();
	public List<WaitForPieChart> CurrentWaitForPieChartList { get; set; } = new();
	public List<WaitForPieChart> AccumulatingWaitForPieChartList { get; set; } = new();
	public AsyncObservableCollection<WaitTotal> ListTotalWaits { get; set; } = new();
	public AsyncObservableCollection<WaitChange> ListCurrentWaits { get; set; } = new();
	public AsyncObservableCollection<WaitChange> ListAccumulatingWaits { get; set; } = new();
	public List<WaitsOverTime> WaitsOverTimeList { get; set; } = new();
	public string ServerName => AzureDb.ServerName;
	public bool WaitsAccessible { get; set; }
	public DesktopAzureDbVM AzureDbVM { get; set; }
	public string ControlTitle => _controlTitle;
	public string AccumulatingStartTime
	{
		get => _accumulatingStartTime;
		set
		{
			if (_accumulatingStartTime == value) return;
			_accumulatingStartTime = value;
			OnPropertyChanged();
		}
	}
	#endregion
	/// <summary>
	/// Resets AccumulatingStartTime to the current local time in the current culture's format.
	/// </summary>
	public void StartRefreshing()
	{
		AccumulatingStartTime	=	DateTime.Now.ToString();
		RefreshMenuItemText		=	"Stop Refreshing";
		GridsFreezeStatusText	=	"";
		PauseButtonText			=	"Pause Grid";
	}
	/// <summary>
	/// Leaves AccumulatingStartTime as it is, so resuming with StartRefreshing sets a new start
	/// time.
	/// </summary>
	public void StopRefreshing()
	{
		RefreshMenuItemText		=	"Start Refreshing";
		GridsFreezeStatusText	=	"Paused";
		PauseButtonText			=	"Un-Pause Grid";
	}
}
