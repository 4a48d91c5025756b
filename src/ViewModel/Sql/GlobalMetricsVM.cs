/*
 * Compares one SQL Server with the community figures. For the selected server it builds one row
 * per compared metric, pairing the server's rolling counter average with the community average,
 * and one row per wait type the server recorded, joined with that type's described figures.
 * SyncServers keeps the server list in step with a given list and clears the rows when the
 * selected server drops out. ShowSqlServer selects a server and fills its rows. Each fill empties
 * both lists first, so they hold only the last bound server's rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NLog;
using priteZaCommon;
using priteZaCommon.Model.Sql;

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// The metrics hub: the selected SQL Server's own averages (its rolling counter averages and
    /// wait totals) beside the community averages of App.CommunitySqlMetrics, with each wait
    /// type's description from App.WaitInfoHelper.
    /// </summary>
    public class GlobalMetricsVM : INotifyPropertyChanged
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The metrics compared: the label, the server's rolling average counter and the matching
        /// community average.
        /// </summary>
        private static readonly (string Metric, string Counter, Func<CommunitySqlMetrics, double> Community)[] Metrics =
        {
            ("Sessions", "SessionsTotal", c => c.AvgAllSessions),
            ("Active sessions", "SessionsActive", c => c.AvgActiveSessions),
            ("Blocking sessions", "SessionsBlocking", c => c.AvgBlockingSessions),
            ("Blocked sessions", "SessionsBlocked", c => c.AvgBlockedSessions),
            ("Transactions/sec", "TransactionsSec", c => c.AvgTransSec),
            ("Batches/sec", "BatchRequests", c => c.AvgBatches),
            ("CPU ms", "TotalCpuMs", c => c.AvgCpuMs),
            ("Disk reads", "TotalReads", c => c.AvgDiskReads),
            ("Disk writes", "TotalWrites", c => c.AvgDiskWrites),
            ("Buffer lookups/sec", "BufferPageLookups", c => c.AvgBufferLookups),
            ("Buffer lazy writes/sec", "BufferLazyWrites", c => c.AvgBufferWrites),
            ("Buffer read-ahead/sec", "BufferReadaheadPages", c => c.AvgBufferReadAhead),
            ("Buffer physical reads/sec", "BufferPagePhysicalReadsSec", c => c.AvgBufferIoReads),
            ("Buffer physical writes/sec", "BufferPagePhysicalWritesSec", c => c.AvgBufferIoWrites),
            ("Buffer MB", "BufferTotalMb", c => c.AvgBufferMbUsed),
            ("Buffer cache hit ratio", "BufferRatio", c => c.AvgBufferRatio),
            ("Plan cache hit ratio", "PlanRatio", c => c.AvgPlanRatio),
            ("Compilations/sec", "Compilations", c => c.AvgCompilations),
            ("Re-compilations/sec", "ReCompilations", c => c.AvgReCompilations),
            ("Index scans/sec", "IndexScans", c => c.AvgIndexScans),
            ("Index seeks/sec", "IndexSeeks", c => c.AvgIndexSeeks),
            ("Index lookups/sec", "IndexLookups", c => c.AvgIndexLookups),
            ("Index updates/sec", "IndexUpdates", c => c.AvgIndexUpdates),
            ("Network packets sent", "PacketsSent", c => c.AvgNetworkSent),
            ("Network packets received", "PacketsReceived", c => c.AvgNetworkReceived),
            ("Physical memory MB in use", "PhysicalMemoryInUseMb", c => c.AvgPhysicalMbUsed),
            ("TempDb log MB used", "TempDbLogUsed", c => c.AvgTempDbUsed),
            ("Backup/restore throughput/sec", "BackupRestoreThroughput", c => c.AvgBackup),
            ("Bulk copy throughput/sec", "BulkCopyThroughput", c => c.AvgBulkInsert)
        };

        /// <summary>
        /// Set only through the private setter, by ShowSqlServer and by SyncServers when the
        /// selected server leaves the list.
        /// </summary>
        private SqlServerVMDt _selectedSqlServer;
        /// <summary>
        /// Starts true, so the average wait columns show first.
        /// </summary>
        private bool _isAvgWaitVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The SQL Servers of the explorer tree, in the main window's metrics combo.</summary>
        public AsyncObservableCollection<SqlServerVMDt> ServersVmsList { get; } = new AsyncObservableCollection<SqlServerVMDt>();

        /// <summary>
        /// One row per entry of Metrics whose counter the server has, in the order of Metrics.
        /// </summary>
        public AsyncObservableCollection<GlobalUsageMetric> PerformanceMetrics { get; } = new AsyncObservableCollection<GlobalUsageMetric>();

        /// <summary>
        /// One row per wait type of the server, ordered by the server's wait time, largest first.
        /// </summary>
        public AsyncObservableCollection<WaitStatInfo> Waits { get; } = new AsyncObservableCollection<WaitStatInfo>();

        public SqlServerVMDt SelectedSqlServer
        {
            get { return _selectedSqlServer; }
            private set
            {
                // An unchanged value raises no PropertyChanged, so re-selecting the same server
                // doesn't notify the combo.
                if (_selectedSqlServer == value)
                    return;
                _selectedSqlServer = value;
                OnPropertyChanged("SelectedSqlServer");
            }
        }

        /// <summary>True shows the average wait time columns, false the maximum wait time ones.</summary>
        public bool IsAvgWaitVisible
        {
            get { return _isAvgWaitVisible; }
            set
            {
                if (_isAvgWaitVisible == value)
                    return;
                _isAvgWaitVisible = value;
                OnPropertyChanged("IsAvgWaitVisible");
            }
        }

        /// <summary>
        /// Makes the list hold exactly the given servers, in their order, keeping the objects
        /// already listed so that the combo's selection survives. A selected server that is no
        /// longer listed is unselected and its metrics cleared.
        /// </summary>
        public void SyncServers(List<SqlServerVMDt> sqlServers)
        {
            // Stale servers are removed before reordering, on a ToList snapshot so the list isn't
            // changed while it is enumerated. Once they are gone, every listed server is in
            // sqlServers, so each Insert or Move target i is within the list. For example, with
            // [A,B,C] and given [C,A,D]: B goes, giving [A,C]; at i=0 C moves from 1 to 0, giving
            // [C,A]; A is already at 1; D is inserted at 2, giving [C,A,D].
            foreach (var gone in ServersVmsList.Where(s => !sqlServers.Contains(s)).ToList())
                ServersVmsList.Remove(gone);
            for (int i = 0; i < sqlServers.Count; i++)
            {
                int at = ServersVmsList.IndexOf(sqlServers[i]);
                if (at < 0)
                    ServersVmsList.Insert(i, sqlServers[i]);
                else if (at != i)
                    ServersVmsList.Move(at, i);
            }

            // Only a selection that is no longer listed is dropped; a listed selection and its
            // rows are left untouched.
            if (SelectedSqlServer != null && !ServersVmsList.Contains(SelectedSqlServer))
            {
                SelectedSqlServer = null;
                // With SelectedSqlServer already null, this call finds no server and just empties
                // both lists.
                BindSelectedSqlServer(null);
            }
        }

        /// <summary>
        /// Binds even when the server is already selected, so showing it again rebuilds its rows
        /// from current values.
        /// </summary>
        public void ShowSqlServer(SqlServerVMDt sqlServer)
        {
            SelectedSqlServer = sqlServer;
            BindSelectedSqlServer(sqlServer);
        }

        /// <summary>
        /// Fills the metrics and waits of the given server, or with null of the server already
        /// selected; with no server both lists are emptied.
        /// </summary>
        public void BindSelectedSqlServer(SqlServerVMDt sqlServer)
        {
            // A null argument falls back to the current selection; if both are null, nothing is
            // bound.
            var server = sqlServer ?? SelectedSqlServer;
            // Both lists are cleared before the null checks, so a server without a model or
            // counters leaves them empty rather than showing the previous server's rows.
            PerformanceMetrics.Clear();
            Waits.Clear();
            if (server?.ServerModel == null || server.RACountersDic == null)
                return;

            try
            {
                var community = App.CommunitySqlMetrics;
                foreach (var metric in Metrics)
                {
                    // Metrics whose counter the server lacks are skipped, so there can be fewer
                    // rows than the 29 entries of Metrics.
                    if (!server.RACountersDic.TryGetValue(metric.Counter, out var counter))
                        continue;
                    counter.Calculate();
                    PerformanceMetrics.Add(new GlobalUsageMetric
                    {
                        Metric = metric.Metric,
                        GlobalAvg = metric.Community(community),
                        ThisServerAvg = counter.Avg
                    });
                }

                // The wait totals are copied with ToList before sorting. OrderByDescending keeps
                // the original order of equal wait times.
                foreach (WaitTotal wt in server.ServerModel.ListTotalWaits.ToList().OrderByDescending(w => w.WaitTime))
                {
                    // Null for a wait type the file doesn't describe. The row then gets "Unknown
                    // Type", a null category and zero for every community figure, while the
                    // server's own times are kept.
                    WaitStatInfo global = App.WaitInfoHelper.LookupWaitStat(wt.WaitType);
                    Waits.Add(new WaitStatInfo
                    {
                        WaitType = wt.WaitType,
                        Description = global?.Description ?? "Unknown Type",
                        Category = global?.Category,
                        PcOfServers = global?.PcOfServers ?? 0,
                        AvgPcOfMonitoredWaitTypes = global?.AvgPcOfMonitoredWaitTypes ?? 0,
                        AvgWaitTime = global?.AvgWaitTime ?? 0,
                        AvgSignalWaitTime = global?.AvgSignalWaitTime ?? 0,
                        AvgResourceWaitTime = global?.AvgResourceWaitTime ?? 0,
                        MaxWaitTime = global?.MaxWaitTime ?? 0,
                        ThisAvgWaitTime = wt.AvgWaitTime,
                        ThisMaxWaitTime = wt.MaxWaitTime
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged. Rows added before it stay, so the lists can be
                // partly filled.
                logger.Error(ex);
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
