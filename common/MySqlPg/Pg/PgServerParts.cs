/*
 * Turns raw PostgreSQL catalog rows into the figures the dashboard shows. PgServerProperties
 * flattens pg_settings into one string per setting. PgDbStatMetrics turns two pg_stat_database
 * samples into per-second rates. PgServerMetrics keeps the previous call's lists, so each
 * CalcMetrics call measures against the sample taken before it. It also reads the session lists of
 * its PgServer, so those must be refreshed before CalcMetrics for the session counts to be
 * current. PgWaits counts waiting backends by wait class, and PgRoleDto carries a login's role
 * memberships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace priteZaCommon.Model.Pg.PgServer
{
    /// <summary>The server settings shown on the dashboard, as pg_settings reports them.</summary>
    [DataContract]
    public class PgServerProperties
    {
        [DataMember] public string AutoVacuum { get; set; }
        [DataMember] public string AutoVacuumVacuumScaleFactor { get; set; }
        [DataMember] public string AutoVacuumVacuumThreshold { get; set; }
        [DataMember] public string AutoVacuumMaxWorkers { get; set; }
        [DataMember] public string AutoVacuumWorkMem { get; set; }
        [DataMember] public string MaintenanceWorkMem { get; set; }
        [DataMember] public string WorkMem { get; set; }
        [DataMember] public string EffectiveCacheSize { get; set; }
        [DataMember] public string WalBuffers { get; set; }
        [DataMember] public string CheckpointTimeout { get; set; }
        [DataMember] public string MaxWalSize { get; set; }
        [DataMember] public string SynchronousCommit { get; set; }
        [DataMember] public string WalCompression { get; set; }
        [DataMember] public string TrackActivityQuerySize { get; set; }
        [DataMember] public string ServerVersion { get; set; }
        [DataMember] public string ServerEncoding { get; set; }
        [DataMember] public string Port { get; set; }
        [DataMember] public string MaintenanceDb { get; set; }
        [DataMember] public string ClientEncoding { get; set; }
        [DataMember] public string LogTimezone { get; set; }
        [DataMember] public string TransactionIsolation { get; set; }
        [DataMember] public string StatementTimeout { get; set; }
        [DataMember] public string DeadlockTimeout { get; set; }
        [DataMember] public string LockTimeout { get; set; }
        [DataMember] public string MaxConnections { get; set; }
        [DataMember] public string Ssl { get; set; }
        [DataMember] public string ClusterName { get; set; }
        [DataMember] public string SharedBuffers { get; set; }
        [DataMember] public string TempBuffers { get; set; }
        [DataMember] public string SharedPreloadLibraries { get; set; }
        [DataMember] public bool IsRds { get; set; }
        [DataMember] public bool IsAzure { get; set; }

        /// <summary>Fills the settings from pg_settings rows (setting with its unit).</summary>
        public void FromSettings(List<PgSettings> settings)
        {
            // Takes the first row with exactly this name and appends its unit after a space:
            // setting "4096" with unit "kB" gives "4096 kB", and a unit-less "on" stays "on". A
            // name absent from the list gives null, which leaves the property empty instead of
            // throwing.
            string S(string name)
            {
                var s = settings.FirstOrDefault(x => x.name == name);
                return s == null ? null : s.setting + (string.IsNullOrEmpty(s.unit) ? "" : " " + s.unit);
            }

            AutoVacuum = S("autovacuum");
            AutoVacuumVacuumScaleFactor = S("autovacuum_vacuum_scale_factor");
            AutoVacuumVacuumThreshold = S("autovacuum_vacuum_threshold");
            AutoVacuumMaxWorkers = S("autovacuum_max_workers");
            AutoVacuumWorkMem = S("autovacuum_work_mem");
            MaintenanceWorkMem = S("maintenance_work_mem");
            WorkMem = S("work_mem");
            EffectiveCacheSize = S("effective_cache_size");
            WalBuffers = S("wal_buffers");
            CheckpointTimeout = S("checkpoint_timeout");
            MaxWalSize = S("max_wal_size");
            SynchronousCommit = S("synchronous_commit");
            WalCompression = S("wal_compression");
            TrackActivityQuerySize = S("track_activity_query_size");
            ServerVersion = S("server_version");
            ServerEncoding = S("server_encoding");
            Port = S("port");
            ClientEncoding = S("client_encoding");
            LogTimezone = S("log_timezone");
            TransactionIsolation = S("default_transaction_isolation");
            StatementTimeout = S("statement_timeout");
            DeadlockTimeout = S("deadlock_timeout");
            LockTimeout = S("lock_timeout");
            MaxConnections = S("max_connections");
            Ssl = S("ssl");
            ClusterName = S("cluster_name");
            SharedBuffers = S("shared_buffers");
            TempBuffers = S("temp_buffers");
            SharedPreloadLibraries = S("shared_preload_libraries");
            // Amazon RDS and Azure load their own management libraries and settings.
            IsRds = settings.Any(x => x.name.StartsWith("rds."));
            // One matching name is enough to set a flag, and the values of those settings play no
            // part; both flags can be true at once.
            IsAzure = settings.Any(x => x.name.StartsWith("azure."));
        }
    }

    /// <summary>
    /// Per-second rates between two pg_stat_database samples, summed over the given databases.
    /// </summary>
    [DataContract]
    public class PgDbStatMetrics : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only by NotifyChanged and never by the property setters, so bound views update
        /// only when the caller asks, after a whole batch of figures has changed.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>Tells the views bound to these figures that all of them may have changed.</summary>
        public void NotifyChanged()
        {
            // An empty property name tells data-binding listeners that every property may have
            // changed, so one event refreshes all the figures at once.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
        }

        [DataMember] public double XactCommitsSec { get; set; }
        [DataMember] public double TransactionsSec { get; set; }
        [DataMember] public double BlksHitSec { get; set; }
        [DataMember] public double BlksReadSec { get; set; }
        [DataMember] public double ReadsSec { get; set; }
        [DataMember] public double WritesSec { get; set; }
        [DataMember] public double TupReturnedSec { get; set; }
        [DataMember] public double TupFetchedSec { get; set; }
        [DataMember] public double TupInsertedSec { get; set; }
        [DataMember] public double TupUpdatedSec { get; set; }
        [DataMember] public double TupDeletedSec { get; set; }
        [DataMember] public double DeadlocksSec { get; set; }
        [DataMember] public double TempBytes { get; set; }
        [DataMember] public double BlkReadTimeSec { get; set; }
        [DataMember] public double BlkWriteTimeSec { get; set; }
        [DataMember] public double SessionTimeSec { get; set; }
        [DataMember] public double ActiveTimeSec { get; set; }
        [DataMember] public double IdleInTransactionTimeSec { get; set; }
        [DataMember] public double Sessions { get; set; }

        /// <summary>Rates from the change between two samples of the same databases.</summary>
        public void Calc(List<PgStatDatabase> before, List<PgStatDatabase> now)
        {
            // Sessions is the current backend count, not a rate, so it is set before the guards
            // and stays current even on the first call, when there is no earlier sample.
            Sessions = now.Sum(x => x.numbackends);
            // With no earlier sample or no current rows, the rate properties keep their previous
            // values instead of dropping to zero.
            if (before == null || before.Count == 0 || now.Count == 0) return;
            // The interval runs between the newest SampleTime of each sample, so the counters of
            // all databases share one time base.
            var secs = (now.Max(x => x.SampleTime) - before.Max(x => x.SampleTime)).TotalSeconds;
            // A zero or negative interval, such as the same sample passed twice, would divide by
            // zero or give negative rates, so the rates are left as they were.
            if (secs <= 0) return;
            // Sums one counter over all databases in each sample and divides the growth by the
            // interval. A shrinking total, as after a statistics reset, clamps to 0. Example:
            // 10,000 commits before and 10,600 now, over 60 s, give 10 per second.
            double Rate(Func<PgStatDatabase, double> f) => Math.Max(0, now.Sum(f) - before.Sum(f)) / secs;
            XactCommitsSec = Rate(x => x.xact_commit);
            TransactionsSec = Rate(x => x.xact_commit + x.xact_rollback);
            BlksHitSec = Rate(x => x.blks_hit);
            BlksReadSec = Rate(x => x.blks_read);
            ReadsSec = Rate(x => x.tup_returned + x.tup_fetched);
            WritesSec = Rate(x => x.tup_inserted + x.tup_updated + x.tup_deleted);
            TupReturnedSec = Rate(x => x.tup_returned);
            TupFetchedSec = Rate(x => x.tup_fetched);
            TupInsertedSec = Rate(x => x.tup_inserted);
            TupUpdatedSec = Rate(x => x.tup_updated);
            TupDeletedSec = Rate(x => x.tup_deleted);
            DeadlocksSec = Rate(x => x.deadlocks);
            TempBytes = Rate(x => x.temp_bytes);
            // The *_time counters are milliseconds; these are seconds spent per second.
            BlkReadTimeSec = Rate(x => x.blk_read_time) / 1000;
            // Example: blk_write_time growing by 30,000 ms over 60 s is a rate of 500 ms per
            // second, stored as 0.5 seconds of write time per second.
            BlkWriteTimeSec = Rate(x => x.blk_write_time) / 1000;
            SessionTimeSec = Rate(x => x.session_time) / 1000;
            ActiveTimeSec = Rate(x => x.active_time) / 1000;
            IdleInTransactionTimeSec = Rate(x => x.idle_in_transaction_time) / 1000;
        }
    }

    /// <summary>Server-wide figures: the database rates, the buffer I/O and the ping time.</summary>
    [DataContract]
    public class PgServerMetrics : PgDbStatMetrics
    {
        /// <summary>
        /// Source of the current database, I/O and session lists, read on every CalcMetrics call.
        /// </summary>
        private readonly PgServer _server;
        /// <summary>
        /// The database list from the previous CalcMetrics call. It is null before the first call,
        /// so that call's Calc sets only Sessions.
        /// </summary>
        private List<PgStatDatabase> _previousDatabases;
        private List<PgStatIo> _previousIo;
        /// <summary>
        /// The I/O rates are timed by the local clock between calls, not by any time carried in the
        /// rows.
        /// </summary>
        private DateTime _previousIoTime;

        public PgServerMetrics(PgServer server)
        {
            _server = server;
        }

        [DataMember] public double PingMs { get; set; }
        [DataMember] public double BlocksHit { get; set; }
        [DataMember] public double BlocksRead { get; set; }
        [DataMember] public double BlocksWritten { get; set; }
        [DataMember] public double BlocksEvicted { get; set; }
        [DataMember] public double ActiveSessions { get; set; }
        [DataMember] public double IdleSessions { get; set; }
        [DataMember] public double BlockedSessions { get; set; }
        [DataMember] public double BlockingSessions { get; set; }

        /// <summary>
        /// Derives the rates from the server's current lists and the previous call's lists.
        /// </summary>
        public void CalcMetrics()
        {
            // A null list from the server counts as empty, so Calc sees no rows and leaves the
            // rates unchanged.
            var dbs = _server.PgStatDatabaseList ?? new List<PgStatDatabase>();
            Calc(_previousDatabases, dbs);
            // Stored after Calc, so the next call measures against this sample.
            _previousDatabases = dbs;

            var io = _server.PgStatIoList ?? new List<PgStatIo>();
            var now = DateTime.Now;
            // Needs an earlier I/O sample and current rows; otherwise the block rates keep their
            // last values.
            if (_previousIo != null && io.Count > 0)
            {
                var secs = (now - _previousIoTime).TotalSeconds;
                // The same clamped growth-per-second as the database rates, but secs is tested
                // inside: two calls within one clock tick give 0 instead of dividing by zero.
                double Rate(Func<PgStatIo, double> f) => secs > 0 ? Math.Max(0, io.Sum(f) - _previousIo.Sum(f)) / secs : 0;
                BlocksHit = Rate(x => x.hits);
                BlocksRead = Rate(x => x.reads);
                BlocksWritten = Rate(x => x.writes);
                BlocksEvicted = Rate(x => x.evictions);
            }

            // Stored even on the first call, so the next call has a baseline.
            _previousIo = io;
            _previousIoTime = now;

            // Plain counts of the server's session lists, not rates. They reflect whatever
            // PgSessions.Refresh last stored.
            ActiveSessions = _server.Sessions.ActiveSessions.Count;
            IdleSessions = _server.Sessions.IdleSessions.Count;
            BlockedSessions = _server.Sessions.BlockedSessions.Count;
            BlockingSessions = _server.Sessions.BlockingSessions.Count;
        }
    }

    /// <summary>Number of backends waiting in each wait class, per sample.</summary>
    public class PgWaits
    {
        /// <summary>
        /// Replaced as a whole on each set, so a wait class with no waiting backend right now is
        /// absent rather than zero.
        /// </summary>
        public Dictionary<string, int> CurrentCountsByType { get; private set; } = new Dictionary<string, int>();

        /// <summary>
        /// Rows with a null wait_event_type are backends that are not waiting, and they are
        /// dropped. The rest are counted by class, so rows Lock, Lock and IO give {Lock: 2, IO: 1}.
        /// A null list gives an empty dictionary.
        /// </summary>
        public void SetWaitTypeByPidList(List<PgWaitTypeByPid> list)
        {
            CurrentCountsByType = (list ?? new List<PgWaitTypeByPid>())
                .Where(x => x.wait_event_type != null)
                .GroupBy(x => x.wait_event_type)
                .ToDictionary(g => g.Key, g => g.Count());
        }
    }

    /// <summary>The login's role memberships that decide what can be monitored.</summary>
    [DataContract]
    public class PgRoleDto
    {
        [DataMember] public string RoleName { get; set; }
        [DataMember] public bool IsSuperUser { get; set; }
        /// <summary>
        /// Starts empty, so code that builds a role can add memberships without a null check.
        /// </summary>
        [DataMember] public List<string> MemberOf { get; set; } = new List<string>();
    }
}
