/*
 * Turns the wait statistics held on a SQL Server model into grids, pie charts and a rolling line
 * graph for one tree node. When the server view model reports a refresh, SqlServerDataRefreshed
 * acts only if the node is selected. It takes the sender's server model and awaits RefreshData.
 * RefreshData copies the server's total, current and accumulating wait lists into observable
 * collections, locking each source list, rebuilds three pie lists from those copies and appends a
 * point to WaitsOverTimeList. The handler then counts the refresh, may hide the busy indicators
 * and raises DataRefreshed. Through the service, GetTotalWaits can fetch totals remotely and
 * SetServerWaitsFlag asks for wait collection on a background worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Interfaces;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.Model.Sql;

namespace quateRo.ViewModel.Sql;

public partial class WaitsVM : TreeViewItemVM, IWaitsVM
{
    protected priteZaCommon.Model.Sql.SqlDb SqlDb;
    private bool _busyIndicatorVisible;
    private bool _twoRefreshesBusyIndicatorVisible; // first refresh has no data.
    private string _WaitsAccessibleLabel;
    /// <summary>
    /// Counts refresh events that have been handled. The second one switches
    /// TwoRefreshesBusyIndicatorVisible off.
    /// </summary>
    private long _refreshCount;
    private string _controlTitle;
    private string _errorMessage;
    private string _refreshMenuItemText;
    private string _refreshIntervalSecs;
    private string _gridsFreezeStatusText;
    private string _pauseButtonText;
    private string _accumulatingStartTime;
    /// <summary>
    /// Replaced with the sender's ServerModel on every refresh event. RefreshData reads its wait
    /// lists and InitWaitsOverTime reads its RefreshIntervalSecs, so it must be set before either
    /// runs.
    /// </summary>
    public SqlServerDt SqlServer;
    /// <summary>
    /// While false, and when connected with no total waits yet, RefreshData fetches the totals from
    /// the service.
    /// </summary>
    public bool HasRefreshed;
    private bool _waitsBeingSkipped;

    /// <summary>
    /// A rolling window: InitWaitsOverTime seeds 20 zero points, and each refresh removes the
    /// oldest point and adds one, so the count stays fixed.
    /// </summary>
    public List<WaitsOverTime> WaitsOverTimeList { get; set; }
    /// <summary>
    /// The three pie lists are cleared and rebuilt from the grid copies on every refresh.
    /// </summary>
    public List<WaitForPieChart> TotalWaitForPieChartList { get; set; }
    public List<WaitForPieChart> CurrentWaitForPieChartList { get; set; }
    public List<WaitForPieChart> AccumulatingWaitForPieChartList { get; set; }
    public bool DebugListedUnknownWaits { get; set; }

    public event EventHandler DataRefreshed;

    //IList parameters in mvvm style
    public AsyncObservableCollection<WaitTotal> ListTotalWaits { get; set; }
    public AsyncObservableCollection<WaitChange> ListCurrentWaits { get; set; }
    public AsyncObservableCollection<WaitChange> ListAccumulatingWaits { get; set; }

    //list of properties for view
    public string ServerName => SqlServer.Name;
    public bool WaitsAccessible { get; set; }
    public SqlServerVMDt SqlServerVM { get; set; }

    public string ControlTitle => _controlTitle;

    public string AccumulatingStartTime
    {
        get => _accumulatingStartTime;
        set
        {
            if (_accumulatingStartTime == value)
            {
                return;
            }

            _accumulatingStartTime = value;
            OnPropertyChanged("AccumulatingStartTime");
        }
    }

    public bool WaitsBeingSkipped
    {
        get => _waitsBeingSkipped;
        set
        {
            if (_waitsBeingSkipped == value)
            {
                return;
            }

            _waitsBeingSkipped = value;
            OnPropertyChanged("WaitsBeingSkipped");
        }
    }

    /// <summary>
    /// Unsubscribing stops the server view model from invoking this node after disposal.
    /// </summary>
    public override void Dispose()
    {
        SqlServerVM.DataRefreshed -= SqlServerDataRefreshed;
        ListTotalWaits = null;
    }

    /// <summary>
    /// Declared async void so it can serve as an event handler. The casts throw unless the sender
    /// is a SqlServerVMDt whose ServerModel is a SqlServerDt.
    /// </summary>
    public async void SqlServerDataRefreshed(object sender, EventArgs e)
    {
        if (!IsSelected)
        {
            return;
        }

        SqlServer = (SqlServerDt)((SqlServerVMDt)sender).ServerModel;
        // SqlServer must be assigned first, because RefreshData reads every wait list from it.
        await RefreshData();
        _refreshCount++;

        // After the increment the count is at least 1, so this hides the busy indicator as soon as
        // the totals grid has any row.
        if (_refreshCount > 0 && ListTotalWaits.Count > 0)
        {
            BusyIndicatorVisible = false;
        }

        // Tested for equality, so only the second refresh changes the indicator and later ones
        // leave it alone.
        if (_refreshCount == 2)
        {
            TwoRefreshesBusyIndicatorVisible = false;
        }

        OnDataRefreshed(new EventArgs());
    }

    protected virtual void OnDataRefreshed(EventArgs e)
    {
        DataRefreshed?.Invoke(this, e);
    }

    /// <summary>
    /// Returns at once when the node is not selected. Any exception is logged and the remaining
    /// steps are skipped, including the graph update when RemoveAt finds an empty list.
    /// </summary>
    public async Task RefreshData(bool includeSystemWaits = true)
    {
        if (!IsSelected)
        {
            return;
        }

        Debug.WriteLine("WaitsVm RefreshData");

        try
        {
            // Written to the backing field, so no change notification is raised for ControlTitle.
            _controlTitle = SqlServerVM.ServerModel.DisplayName;

            // With HasRefreshed set a few lines below, this fetch can run on the first pass at
            // most.
            if (App.IsConnectedToPriteZaService && !HasRefreshed && SqlServer.ListTotalWaits.Count == 0)
            {
                await GetTotalWaits();
                BusyIndicatorVisible = false;
            }

            WaitsAccessible = true;
            WaitsAccessibleLabel = "";
            HasRefreshed = true;
            WaitsBeingSkipped = SqlServerVM.ServerModel.WaitsBeingSkipped;

            // Clearing first makes each pass rebuild the slices instead of appending duplicates.
            TotalWaitForPieChartList.Clear();
            CurrentWaitForPieChartList.Clear();
            AccumulatingWaitForPieChartList.Clear();

            // 1. total wait pie chart
            lock (SqlServer.ListTotalWaits)
            {
                // Holding the same lock GetTotalWaits uses while it clears and refills this list
                // keeps the copy from seeing a half-filled list.
                if (SqlServer.ListTotalWaits.Count > 0)
                {
                    Debug.WriteLine($"SqlServer.ListTotalWaits.Count > 0; ExecuteEveryMinuteQueries: {SqlServer.ExecuteEveryMinuteQueries}");
                }

                // A row that already exists gets every field but WaitType updated.
                ListTotalWaits.UpdateItems(
                    SqlServer.ListTotalWaits,
                    (vm, model) => vm.WaitType == model.WaitType,
                    m => new WaitTotal
                    {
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
                        PcNormalness = m.PcNormalness
                    },
                    (vm, model) => vm.CopyFiguresFrom(model)
                );

                // Only entries without a Category are looked up. An unknown wait type keeps a null
                // Category and a PcNormalness of 0, so it is looked up again on the next refresh.
                foreach (var wt in SqlServer.ListTotalWaits.Where(o => o.Category == null))
                {
                    var waitStatEntry = App.WaitInfoHelper.LookupWaitStat(wt.WaitType);
                    wt.Category = waitStatEntry?.Category;
                    wt.PcNormalness = waitStatEntry?.PcOfServers ?? 0;
                }
            }

            // PcNormalness is set again on the view rows because new rows copied the model value
            // before the loop above filled it in. A wait type "X" at 12.5 percent gets the label
            // "X 12.50%".
            foreach (var wt in ListTotalWaits)
            {
                var waitStatEntry = App.WaitInfoHelper.LookupWaitStat(wt.WaitType);
                wt.PcNormalness = waitStatEntry?.PcOfServers ?? 0;
                TotalWaitForPieChartList.Add(new WaitForPieChart
                {
                    WaitType = wt.WaitType,
                    TimeMs = wt.WaitTime,
                    WaitTypePlusPc = wt.WaitType + " " + wt.PcOfMonitoredWaitTypes.ToString("N2") + "%"
                });
            }

            // 2. current waits data grid
            lock (SqlServer.ListCurrentWaits)
            {
                // Rows are matched by WaitType. An existing row gets only its WaitTime updated.
                ListCurrentWaits.UpdateItems(
                    SqlServer.ListCurrentWaits,
                    (vm, model) => vm.WaitType == model.WaitType,
                    m => new WaitChange { WaitType = m.WaitType, WaitTime = m.WaitTime },
                    (vm, model) =>
                    {
                        vm.WaitTime = model.WaitTime;
                    }
                );
            }

            foreach (var wt in ListCurrentWaits)
            {
                // The label shows whole milliseconds with group separators: 1234 becomes "X 1,234"
                // in an English culture.
                CurrentWaitForPieChartList.Add(new WaitForPieChart
                {
                    WaitType = wt.WaitType,
                    TimeMs = wt.WaitTime,
                    WaitTypePlusPc = wt.WaitType + " " + wt.WaitTime.ToString("N0")
                });
            }

            // 3. accumulating waits data grid
            lock (SqlServer.ListAccumulatingWaits)
            {
                // Uses the same matching and update rule as the current waits grid.
                ListAccumulatingWaits.UpdateItems(
                    SqlServer.ListAccumulatingWaits,
                    (vm, model) => vm.WaitType == model.WaitType,
                    m => new WaitChange { WaitType = m.WaitType, WaitTime = m.WaitTime },
                    (vm, model) =>
                    {
                        vm.WaitTime = model.WaitTime;
                    }
                );
            }

            foreach (var wt in ListAccumulatingWaits)
            {
                AccumulatingWaitForPieChartList.Add(new WaitForPieChart
                {
                    WaitType = wt.WaitType,
                    TimeMs = wt.WaitTime,
                    WaitTypePlusPc = wt.WaitType + " " + wt.WaitTime.ToString("N0")
                });
            }

            // 4. waits over time line graph
            WaitsOverTimeList.RemoveAt(0); // trim first item
            // Reached only if there was a point to remove; on an empty list RemoveAt throws, and
            // the catch skips the rest of this section.
            // Read from the copy made in step 2, not the server's list, which the refresh thread
            // may be changing.
            var totalWaitMs = ListCurrentWaits.Sum(x => x.WaitTime);

            // Only writes a debug line. The point added below is unchanged.
            if (totalWaitMs > 50000)
            {
                Debug.WriteLine("big waits!");
            }

            // Builds one tooltip line per current wait, with leading spaces trimmed from the wait
            // type, for example "X: 300".
            var tt = "";

            foreach (var w in ListCurrentWaits)
            {
                tt += $"{w.WaitType.TrimStart()}: {w.WaitTime}\n";
            }

            // Because this adds one point after one was removed, the window keeps its length,
            // which is 20 after InitWaitsOverTime.
            WaitsOverTimeList.Add(new WaitsOverTime { Time = DateTime.Now, TotalWaitMs = totalWaitMs, Tooltip = tt });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "WaitsVM.RefreshData");
        }
    }


    /// <summary>
    /// Places 20 zero points one RefreshIntervalSecs apart, starting 20 intervals back. With a
    /// 5-second interval, the first is at now minus 100 s and the last at now minus 5 s.
    /// </summary>
    private void InitWaitsOverTime()
    {
        WaitsOverTimeList = new List<WaitsOverTime>();
        var t = DateTime.Now.AddSeconds(-20 * SqlServer.RefreshIntervalSecs);

        for (var i = 0; i < 20; i++)
        {
            WaitsOverTimeList.Add(new WaitsOverTime { Time = t, TotalWaitMs = 0 });
            t = t.AddSeconds(SqlServer.RefreshIntervalSecs);
        }
    }

    /// <summary>
    /// The server's list is cleared as well, otherwise the next refresh would copy the old rows
    /// back into the grid.
    /// </summary>
    public void ClearAccumulatingWaits()
    {
        ListAccumulatingWaits.Clear();
        SqlServer.ListAccumulatingWaits.Clear();
    }

    public void StartRefreshing()
    {
        // Stored as a local-time string marking where the accumulating totals restart from the
        // view's point of view.
        AccumulatingStartTime = DateTime.Now.ToString();
        RefreshMenuItemText = "Stop Refreshing";
        GridsFreezeStatusText = "";
        PauseButtonText = "Pause Grid";
    }

    public void StopRefreshing()
    {
        RefreshMenuItemText = "Start Refreshing";
        GridsFreezeStatusText = "Paused";
        PauseButtonText = "Un-Pause Grid";
    }

    /// <summary>
    /// Runs the service call on the thread pool. A null result leaves the list untouched, and
    /// errors are logged rather than rethrown.
    /// </summary>
    public async Task GetTotalWaits()
    {
        if (App.IsConnectedToPriteZaService)
        {
            try
            {
                Debug.WriteLine("GetTotalWaits from server...");
                var x = await Task.Run(() => App.PriteZaServerProxy.Service.GetTotalWaits(SqlServer.Name));
                Debug.WriteLine($"GetTotalWaits got {x?.Count} from server...");

                if (x != null)
                {
                    lock (SqlServer.ListTotalWaits)
                    {
                        // Clear and AddRange run under the lock RefreshData takes, so a refresh
                        // never copies a partly filled list.
                        SqlServer.ListTotalWaits.Clear();
                        SqlServer.ListTotalWaits.AddRange(x);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }

    /// <summary>
    /// Runs on the background worker's thread and asks the service to set the wait request for this
    /// server as a SqlServer instance.
    /// </summary>
    private void BgwSetServerWaitsFlag_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        try
        {
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.Service.SetServerWaitRequest(SqlServer.Name, true, InstanceType.SqlServer);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    public void SetServerWaitsFlag()
    {
        // While a request is in flight, further calls are dropped rather than queued.
        if (!bgwSetServerWaitsFlag.IsBusy)
        {
            bgwSetServerWaitsFlag.RunWorkerAsync();
        }
    }

    public bool BusyIndicatorVisible
    {
        get => _busyIndicatorVisible;
        set
        {
            if (_busyIndicatorVisible == value)
            {
                return;
            }

            _busyIndicatorVisible = value;
            OnPropertyChanged("BusyIndicatorVisible");
        }
    }

    public bool TwoRefreshesBusyIndicatorVisible
    {
        get => _twoRefreshesBusyIndicatorVisible;
        set
        {
            if (_twoRefreshesBusyIndicatorVisible == value)
            {
                return;
            }

            _twoRefreshesBusyIndicatorVisible = value;
            OnPropertyChanged("TwoRefreshesBusyIndicatorVisible");
        }
    }

    public string PauseButtonText
    {
        get => _pauseButtonText;
        set
        {
            if (_pauseButtonText == value)
            {
                return;
            }

            _pauseButtonText = value;
            OnPropertyChanged("PauseButtonText");
        }
    }

    public string GridsFreezeStatusText
    {
        get => _gridsFreezeStatusText;
        set
        {
            if (_gridsFreezeStatusText == value)
            {
                return;
            }

            _gridsFreezeStatusText = value;
            OnPropertyChanged("GridsFreezeStatusText");
        }
    }

    public string WaitsAccessibleLabel
    {
        get => _WaitsAccessibleLabel;
        set
        {
            if (_WaitsAccessibleLabel == value)
            {
                return;
            }

            _WaitsAccessibleLabel = value;
            OnPropertyChanged("WaitsAccessibleLabel");
        }
    }

    public string RefreshMenuItemText
    {
        get => _refreshMenuItemText;
        set
        {
            if (_refreshMenuItemText == value)
            {
                return;
            }

            _refreshMenuItemText = value;
            OnPropertyChanged("RefreshMenuItemText");
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage == value)
            {
                return;
            }

            _errorMessage = value;
            OnPropertyChanged("ErrorMessage");
        }
    }

    public string RefreshIntervalSecs
    {
        get => _refreshIntervalSecs;
        set
        {
            if (_refreshIntervalSecs == value)
            {
                return;
            }

            _refreshIntervalSecs = value;
            OnPropertyChanged("RefreshIntervalSecs");
        }
    }

    public List<Request> ListRequests { get; set; }
}
