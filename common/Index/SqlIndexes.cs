using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The index lists of one database, read straight from the server in direct mode (in service
    /// mode the view model fills the same lists from the service). Current usage is the change in
    /// the usage counters since the previous refresh, so the first refresh only takes a baseline.
    /// </summary>
    public class SqlIndexes
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private CancellationTokenSource _cancelSource = new CancellationTokenSource();
        private Dictionary<string, IndexUsageStat> _previousUsage;

        public event ExceptionEmittedEventHandler ExceptionEmitted;

        public SqlIndexes(string connectionString, string serverName, string dbName)
        {
            ConnectionString = connectionString;
            ServerName = serverName;
            DbName = dbName;
        }

        public string ConnectionString { get; set; }
        public string ServerName { get; }
        public string DbName { get; }
        public bool IsAzure { get; set; }

        public AsyncObservableCollection<IndexUsageStat> ListCurrentUsageStats { get; } = new AsyncObservableCollection<IndexUsageStat>();
        public List<IndexUsageStat> ListTotalUsageStats { get; set; } = new List<IndexUsageStat>();
        public List<FragmentIndex> ListIndexFragPartitions { get; set; } = new List<FragmentIndex>();
        public List<IndexPhysicalStat> ListPhysicalUsageStats { get; set; } = new List<IndexPhysicalStat>();
        public List<IndexUnused> ListUnused { get; set; } = new List<IndexUnused>();
        public List<IndexMissing> ListMissing { get; set; } = new List<IndexMissing>();

        internal CancellationToken Token => _cancelSource.Token;

        /// <summary>
        /// Replaces ListCurrentUsageStats with the indexes whose counters moved since the last
        /// call, holding the differences (not the totals).
        /// </summary>
        public async Task RefreshCurrentUsage()
        {
            var current = await Run(() => IndexQueries.ReadUsage(ConnectionString, Token));
            if (current == null) return;
            var deltas = ComputeCurrentUsage(current);
            ListCurrentUsageStats.Clear();
            foreach (var stat in deltas) ListCurrentUsageStats.Add(stat);
        }

        internal List<IndexUsageStat> ComputeCurrentUsage(List<IndexUsageStat> current)
        {
            var deltas = new List<IndexUsageStat>();
            lock (this)
            {
                if (_previousUsage != null)
                {
                    foreach (var stat in current)
                    {
                        if (!_previousUsage.TryGetValue(stat.Key, out var before)) before = new IndexUsageStat();
                        var delta = new IndexUsageStat
                        {
                            Schema = stat.Schema,
                            TableName = stat.TableName,
                            IndexName = stat.IndexName,
                            IndexType = stat.IndexType,
                            // Counters restart with the server; a drop means a restart, so the
                            // new value is all activity since.
                            UserSeeks = Diff(stat.UserSeeks, before.UserSeeks),
                            UserScans = Diff(stat.UserScans, before.UserScans),
                            UserLookups = Diff(stat.UserLookups, before.UserLookups),
                            UserUpdates = Diff(stat.UserUpdates, before.UserUpdates),
                            LastUserRead = stat.LastUserRead,
                            LastUserUpdate = stat.LastUserUpdate
                        };
                        if (delta.UserSeeks + delta.UserScans + delta.UserLookups + delta.UserUpdates > 0) deltas.Add(delta);
                    }
                }

                var snapshot = new Dictionary<string, IndexUsageStat>();
                foreach (var stat in current) snapshot[stat.Key] = stat;
                _previousUsage = snapshot;
            }

            return deltas;
        }

        private static long Diff(long now, long before)
        {
            return now >= before ? now - before : now;
        }

        public async Task RefreshTotalUsage()
        {
            var rows = await Run(() => IndexQueries.ReadUsage(ConnectionString, Token));
            if (rows != null) ListTotalUsageStats = rows;
        }

        /// <summary>Reads every index partition with its size and statistics date.</summary>
        public async Task RefreshPartitions()
        {
            var rows = await Run(() => IndexQueries.ReadPartitions(ConnectionString, Token));
            if (rows == null) return;
            ListIndexFragPartitions = rows.Select(r => r.ToFragmentIndex(ServerName, DbName, IsAzure)).ToList();
            ListPhysicalUsageStats = rows.Select(r => r.ToPhysicalStat()).ToList();
        }

        public async Task RefreshUnused()
        {
            var rows = await Run(() => IndexQueries.ReadUnused(ConnectionString, Token));
            if (rows != null) ListUnused = rows;
        }

        public async Task RefreshMissing()
        {
            var rows = await Run(() => IndexQueries.ReadMissing(ConnectionString, Token));
            if (rows != null) ListMissing = rows;
        }

        /// <summary>Cancels the queries running now; later refreshes run again.</summary>
        public void CancelQuery()
        {
            var old = Interlocked.Exchange(ref _cancelSource, new CancellationTokenSource());
            old.Cancel();
            old.Dispose();
        }

        /// <summary>Runs a query; a failure is logged, reported through ExceptionEmitted and gives null.</summary>
        private async Task<T> Run<T>(Func<Task<T>> query) where T : class
        {
            try
            {
                return await query();
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Index query failed on {0}.{1}", ServerName, DbName);
                ExceptionEmitted?.Invoke(this, ex);
                return null;
            }
        }
    }
}
