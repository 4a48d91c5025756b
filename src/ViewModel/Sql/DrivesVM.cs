/*
 * Tree-node view model that keeps a list of logical-drive view models in step with a SQL Server's
 * drive data and refreshes them. SyncDrives picks the source: the service-supplied
 * LogicalDriveCounters when App.IsConnectedToPriteZaService is true, otherwise the server model's
 * perfmon LogicalDrives. Both paths drop entries whose name contains "Total" and rebuild
 * LogicalDriveVMs only when its count differs from the remaining drives. Both then refresh every
 * drive view model under a lock on that collection. A ServerModel DataRefreshed event starts a
 * sync only while the node is selected.
 */
using priteZaCommon;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace quateRo.ViewModel.Sql;

public class DrivesVM : TreeViewItemVM
{
    /// <summary>
    /// Dispatcher of the thread that runs the constructor.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    private long perfmonCountersRefershCount;
    public string ControlTitle { get; set; }

    public SqlServerVMDt SqlServerVM { get; set; }

    public List<SqlServerPhysicalDriveVM> PhysicalDriveVMs = new List<SqlServerPhysicalDriveVM>();
    public AsyncObservableCollection<SqlServerLogicalDriveVM> LogicalDriveVMs = new AsyncObservableCollection<SqlServerLogicalDriveVM>();

    // Needed for import
    public DrivesVM() : base(null, true, null, null, false) { }

    /// <summary>
    /// sqlServerVM must not be null; its ServerModel supplies the title and the refresh event.
    /// </summary>
    public DrivesVM(SqlServerVMDt sqlServerVM) : base(null, true, "Images\\drive.png", "Images\\Greyed\\drive_grey.png", App.IsLiteModeEnabled)
    {
        this.SqlServerVM = sqlServerVM;
        this.ControlTitle = sqlServerVM.ServerModel.DisplayName;

        this._dispatcher = Dispatcher.CurrentDispatcher;
        SqlServerVM.ServerModel.DataRefreshed += SqlServerDataRefreshed;
    }

    /// <summary>
    /// Detaches from both the view model's and the model's DataRefreshed, disposes and removes
    /// every child and every logical-drive view model, then clears SqlServerVM.
    /// </summary>
    public override void Dispose()
    {
        this.SqlServerVM.DataRefreshed -= SqlServerDataRefreshed;
        this.SqlServerVM.ServerModel.DataRefreshed -= SqlServerDataRefreshed;

        foreach (var item in this.Children)
        {
            item?.Dispose();
        }

        while (this.Children.Count > 0)
        {
            var vm = this.Children[0];
            this.Children.Remove(vm);
            vm = null!;
        }

        foreach (var driveVm in LogicalDriveVMs)
        {
            driveVm?.Dispose();
        }

        while (LogicalDriveVMs.Count > 0)
        {
            SqlServerLogicalDriveVM vm = LogicalDriveVMs[0];
            LogicalDriveVMs.Remove(vm);
            vm = null!;
        }

        this.SqlServerVM = null!;
    }

    public void SyncDrives()
    {
        if (App.IsConnectedToPriteZaService)
        {
            SyncDrivesFromLocalServiceData();
        }
        else
        {
            SyncDrivesFromPerfmonCounters();
        }
    }

    public void SqlServerDataRefreshed(object sender, EventArgs e)
    {
        // Unselected nodes skip the sync, so only the node being shown keeps its drive list
        // current.
        if (!IsSelected) return;

        SyncDrives();
    }

    public void SyncDrivesFromPerfmonCounters()
    {
        IEnumerable<LogicalDriveCounterInfo>? nonTotalDrives;
        try
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();

            if (this.SqlServerVM.ServerModel.PerfmonCounters != null &&
                this.SqlServerVM.ServerModel.PerfmonCounters.LogicalDrives != null)
            {
                var logicalDrives = this.SqlServerVM.ServerModel.PerfmonCounters.LogicalDrives;
                // Example: counters named C:, D: and _Total leave two drives; if two drive view
                // models already exist, nothing is rebuilt.
                nonTotalDrives = logicalDrives.Where(x => !x.Name.Contains("Total"));

                // Only a change in count triggers a rebuild; drives that change name while the
                // count stays the same keep their old view models.
                if (LogicalDriveVMs.Count != nonTotalDrives.Count())
                {
                    // The rebuild runs on a pool thread and is not awaited, so RefreshData below
                    // may run against the old list. The lock on LogicalDriveVMs keeps the two from
                    // touching the collection at the same time.
                    _ = Task.Run(() =>
                    {
                        Debug.WriteLine($"Adding drives, LogicalDriveVMs: {nonTotalDrives.Count()}");
                        lock (this.LogicalDriveVMs)
                        {
                            this.LogicalDriveVMs.Clear();
                            try
                            {
                                foreach (LogicalDriveCounterInfo drive in nonTotalDrives)
                                    this.LogicalDriveVMs.Add(new SqlServerLogicalDriveVM(drive));
                            }
                            catch (Exception ex)
                            {
                                App.EnqueueException(ex, "LogicalDriveVMs.Add");
                            }
                        }
                    });
                }
            }

            perfmonCountersRefershCount++;
            RefreshData();
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex);
        }
    }

    public void SyncDrivesFromLocalServiceData()
    {
        // A missing server view model, model or counter list makes the call a no-op, and
        // RefreshData is skipped as well.
        if (this.SqlServerVM == null || this.SqlServerVM.ServerModel == null ||
            this.SqlServerVM.ServerModel.LogicalDriveCounters == null)
        {
            return;
        }

        try
        {
            var logicalDrives = this.SqlServerVM.ServerModel.LogicalDriveCounters;
            var nonTotalDrives = logicalDrives.Where(x => !x.DriveName.Contains("Total"));

            if (LogicalDriveVMs.Count != nonTotalDrives.Count())
            {
                lock (this.LogicalDriveVMs)
                {
                    LogicalDriveVMs.Clear();
                    foreach (var drive in nonTotalDrives)
                    {
                        // Each new drive view model subscribes to the server view model's
                        // DataRefreshed so it can update its own collections from service data.
                        var vm = new SqlServerLogicalDriveVM(this, drive.DriveName);
                        this.SqlServerVM.DataRefreshed += vm.UpdateCollectionsFomService;
                        LogicalDriveVMs.Add(vm);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex);
        }

        // Runs even after a caught error, so existing drive view models still refresh.
        RefreshData();
    }

    /// <summary>
    /// Takes the same lock as the rebuilds, so a refresh waits for any rebuild in progress and
    /// iterates a complete list.
    /// </summary>
    public void RefreshData()
    {
        lock (LogicalDriveVMs)
        {

            foreach (var driveVm in LogicalDriveVMs)
            {
                driveVm.RefreshData();
            }
        }
    }
}
