/*
 * Holds the row types that PostgreSQL monitoring queries fill: backends, locks, deadlock log
 * entries, indexes, settings, I/O, statement and database counters, extensions, replication,
 * buffer cache, vacuum progress and waits. Most are plain DataContract records. PgStatActivity and
 * PgStatIo also raise PropertyChanged after UpdateFrom copies a newer sample into an existing
 * instance, so whatever holds that instance sees the new values without replacing it. The event
 * carries an empty property name, which under INotifyPropertyChanged means every property may have
 * changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Pg
{
    /// <summary>A backend from pg_stat_activity, with the lock-wait links and, where pg_show_plans is
    /// installed, its running plan.</summary>
    [DataContract]
    public class PgStatActivity : INotifyPropertyChanged
    {
        /// <summary>
        /// UpdateFrom leaves pid unchanged, so it stays the key that matches a newer sample to this
        /// instance.
        /// </summary>
        [DataMember] public int pid { get; set; }
        [DataMember] public string datname { get; set; }
        [DataMember] public string usename { get; set; }
        [DataMember] public string application_name { get; set; }
        [DataMember] public string client_addr { get; set; }
        [DataMember] public string client_hostname { get; set; }
        [DataMember] public int? client_port { get; set; }
        [DataMember] public DateTime? backend_start { get; set; }
        [DataMember] public DateTime? xact_start { get; set; }
        [DataMember] public DateTime? query_start { get; set; }
        [DataMember] public DateTime? state_change { get; set; }
        [DataMember] public string wait_event_type { get; set; }
        [DataMember] public string wait_event { get; set; }
        [DataMember] public string state { get; set; }
        [DataMember] public long query_id { get; set; }
        [DataMember] public string query { get; set; }
        [DataMember] public string backend_type { get; set; }
        /// <summary>The first backend this one waits for (0 when none).</summary>
        [DataMember] public int blocking_pid { get; set; }
        /// <summary>The backends waiting for this one, comma-separated (null when none).</summary>
        [DataMember] public string blockedspids { get; set; }
        /// <summary>Seconds since the current query started.</summary>
        [DataMember] public double elapsed { get; set; }
        /// <summary>When this sample was taken.</summary>
        [DataMember] public DateTime TimeX { get; set; }
        [DataMember] public string ExePlan { get; set; }
        [DataMember] public int SqlIndex { get; set; }

        /// <summary>
        /// Raised once per UpdateFrom and never by the property setters, so setting a property
        /// directly notifies no one.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Copies a newer sample of the same backend into this instance.</summary>
        public void UpdateFrom(PgStatActivity s)
        {
            // Copies every field except pid and raises PropertyChanged once at the end, so the
            // single notification comes after all fields hold the new sample.
            datname = s.datname;
            usename = s.usename;
            application_name = s.application_name;
            client_addr = s.client_addr;
            client_hostname = s.client_hostname;
            client_port = s.client_port;
            backend_start = s.backend_start;
            xact_start = s.xact_start;
            query_start = s.query_start;
            state_change = s.state_change;
            wait_event_type = s.wait_event_type;
            wait_event = s.wait_event;
            state = s.state;
            query_id = s.query_id;
            query = s.query;
            backend_type = s.backend_type;
            blocking_pid = s.blocking_pid;
            blockedspids = s.blockedspids;
            elapsed = s.elapsed;
            TimeX = s.TimeX;
            ExePlan = s.ExePlan;
            SqlIndex = s.SqlIndex;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>The plan of a statement, and the locks and waits of the backends running it.</summary>
    [DataContract]
    public class PgSessionDetail
    {
        [DataMember] public int pid { get; set; }
        [DataMember] public int SessionId { get; set; }
        [DataMember] public string SqlText { get; set; }
        [DataMember] public string QueryPlan { get; set; }
        [DataMember] public string QueryPlanXml { get; set; }
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        [DataMember] public List<PgLock> LocksList { get; set; } = new List<PgLock>();
        [DataMember] public List<SessionWait> WaitsList { get; set; } = new List<SessionWait>();
    }

    /// <summary>
    /// A lock held or requested by one backend; granted false means the backend is still waiting
    /// for it.
    /// </summary>
    [DataContract]
    public class PgLock
    {
        [DataMember] public int pid { get; set; }
        [DataMember] public string locktype { get; set; }
        [DataMember] public string relation { get; set; }
        [DataMember] public string mode { get; set; }
        [DataMember] public bool granted { get; set; }
    }

    /// <summary>A "deadlock detected" entry of the server log.</summary>
    [DataContract]
    public class PgDeadlock
    {
        /// <summary>
        /// GetAllDeadlocks sets this to DateTime.MinValue, and ProcessId to 0, when the log row has
        /// no value.
        /// </summary>
        [DataMember] public DateTime LogTime { get; set; }
        [DataMember] public string Database { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public int ProcessId { get; set; }
        [DataMember] public string Detail { get; set; }
        [DataMember] public string Context { get; set; }
        [DataMember] public string Query { get; set; }
    }

    /// <summary>An index of one database, from pg_stat_user_indexes.</summary>
    [DataContract]
    public class PgIndex
    {
        [DataMember] public string Server { get; set; }
        [DataMember] public string Database { get; set; }
        [DataMember] public string schemaname { get; set; }
        [DataMember] public string relname { get; set; }
        [DataMember] public string indexrelname { get; set; }
        /// <summary>
        /// An idx_scan of 0 means no scans were counted since the statistics were last reset.
        /// </summary>
        [DataMember] public long idx_scan { get; set; }
        [DataMember] public long size_bytes { get; set; }
    }

    /// <summary>A row of pg_settings.</summary>
    [DataContract]
    public class PgSettings
    {
        /// <summary>
        /// All values are text as pg_settings gives them; setting is in the unit named by unit, so
        /// setting 128 with unit 8kB means 128 blocks of 8kB.
        /// </summary>
        [DataMember] public string name { get; set; }
        [DataMember] public string setting { get; set; }
        [DataMember] public string unit { get; set; }
        [DataMember] public string category { get; set; }
        [DataMember] public string short_desc { get; set; }
        [DataMember] public string context { get; set; }
        [DataMember] public string vartype { get; set; }
        [DataMember] public string source { get; set; }
        [DataMember] public string boot_val { get; set; }
        [DataMember] public string reset_val { get; set; }
        /// <summary>
        /// True when a changed value waits for a server restart to take effect.
        /// </summary>
        [DataMember] public bool pending_restart { get; set; }
    }

    /// <summary>A row of pg_stat_io (PostgreSQL 16 and later), or of pg_stat_bgwriter's counters before.</summary>
    [DataContract]
    public class PgStatIo : INotifyPropertyChanged
    {
        /// <summary>
        /// backend_type, obj and context together identify the row; UpdateFrom leaves them alone
        /// and copies only the counters and times.
        /// </summary>
        [DataMember] public string backend_type { get; set; }
        [DataMember] public string obj { get; set; }
        [DataMember] public string context { get; set; }
        [DataMember] public long reads { get; set; }
        /// <summary>
        /// read_time and write_time are milliseconds, as pg_stat_io reports them, and stay 0 unless
        /// track_io_timing is on.
        /// </summary>
        [DataMember] public double read_time { get; set; }
        [DataMember] public long writes { get; set; }
        [DataMember] public double write_time { get; set; }
        [DataMember] public long extends { get; set; }
        [DataMember] public long hits { get; set; }
        [DataMember] public long evictions { get; set; }
        [DataMember] public long reuses { get; set; }
        [DataMember] public long fsyncs { get; set; }

        /// <summary>
        /// Raised once per UpdateFrom, with an empty property name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public void UpdateFrom(PgStatIo io)
        {
            reads = io.reads;
            read_time = io.read_time;
            writes = io.writes;
            write_time = io.write_time;
            extends = io.extends;
            hits = io.hits;
            evictions = io.evictions;
            reuses = io.reuses;
            fsyncs = io.fsyncs;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>A row of pg_stat_statements (times in milliseconds).</summary>
    [DataContract]
    public class PgStatStatement
    {
        [DataMember] public long queryid { get; set; }
        [DataMember] public string datname { get; set; }
        [DataMember] public string query { get; set; }
        [DataMember] public long calls { get; set; }
        [DataMember] public double total_exec_time { get; set; }
        [DataMember] public double mean_exec_time { get; set; }
        [DataMember] public double max_exec_time { get; set; }
        [DataMember] public long rows { get; set; }
        /// <summary>
        /// These two counts feed hit_percent: 90 hits and 10 reads give 90, and no blocks at all
        /// give 100 instead of a division by zero.
        /// </summary>
        [DataMember] public long shared_blks_hit { get; set; }
        [DataMember] public long shared_blks_read { get; set; }
        [DataMember] public long temp_blks_written { get; set; }
        /// <summary>Time spent planning (PostgreSQL 13 and later; 0 before).</summary>
        [DataMember] public double total_plan_time { get; set; }
        /// <summary>Whether the statement ran at top level (PostgreSQL 14 and later; true before).</summary>
        [DataMember] public bool toplevel { get; set; } = true;

        /// <summary>Share of the statement's shared block reads found in the buffer cache.</summary>
        public double hit_percent => shared_blks_hit + shared_blks_read == 0
            ? 100 : 100.0 * shared_blks_hit / (shared_blks_hit + shared_blks_read);
    }

    /// <summary>A row of pg_stat_database (cumulative counters).</summary>
    [DataContract]
    public class PgStatDatabase
    {
        /// <summary>
        /// Every counter here is cumulative since the statistics reset, which is why PgDb needs two
        /// rows of the same database to get rates. numbackends is a current count, not a cumulative
        /// one.
        /// </summary>
        [DataMember] public string datname { get; set; }
        [DataMember] public int numbackends { get; set; }
        [DataMember] public long xact_commit { get; set; }
        [DataMember] public long xact_rollback { get; set; }
        [DataMember] public long blks_read { get; set; }
        [DataMember] public long blks_hit { get; set; }
        [DataMember] public long tup_returned { get; set; }
        [DataMember] public long tup_fetched { get; set; }
        [DataMember] public long tup_inserted { get; set; }
        [DataMember] public long tup_updated { get; set; }
        [DataMember] public long tup_deleted { get; set; }
        [DataMember] public long deadlocks { get; set; }
        [DataMember] public long temp_bytes { get; set; }
        [DataMember] public double blk_read_time { get; set; }
        [DataMember] public double blk_write_time { get; set; }
        [DataMember] public double session_time { get; set; }
        [DataMember] public double active_time { get; set; }
        [DataMember] public double idle_in_transaction_time { get; set; }
        /// <summary>
        /// Stamped per sample; PgDb treats a changed SampleTime as a new sample and keeps the older
        /// row as the previous one.
        /// </summary>
        [DataMember] public DateTime SampleTime { get; set; }
    }

    /// <summary>
    /// An installed extension and its version, as listed in pg_extension.
    /// </summary>
    [DataContract]
    public class PgExtension
    {
        [DataMember] public string extname { get; set; }
        [DataMember] public string extversion { get; set; }
    }

    /// <summary>
    /// A standby connected to this server, with its replay lag held as seconds.
    /// </summary>
    [DataContract]
    public class PgStatReplication
    {
        [DataMember] public int pid { get; set; }
        [DataMember] public string application_name { get; set; }
        [DataMember] public string client_addr { get; set; }
        [DataMember] public string state { get; set; }
        [DataMember] public string sync_state { get; set; }
        [DataMember] public double replay_lag_sec { get; set; }
    }

    /// <summary>Shared buffer use from pg_buffercache, where installed.</summary>
    [DataContract]
    public class PgBufferCacheSummary
    {
        [DataMember] public long buffers_used { get; set; }
        [DataMember] public long buffers_unused { get; set; }
        [DataMember] public long buffers_dirty { get; set; }
    }

    /// <summary>
    /// A running vacuum from pg_stat_progress_vacuum; heap_blks_scanned counts up toward
    /// heap_blks_total.
    /// </summary>
    [DataContract]
    public class PgStatProgressVacuum
    {
        [DataMember] public int pid { get; set; }
        [DataMember] public string datname { get; set; }
        [DataMember] public string relname { get; set; }
        [DataMember] public string phase { get; set; }
        [DataMember] public long heap_blks_total { get; set; }
        [DataMember] public long heap_blks_scanned { get; set; }
    }

    /// <summary>What one backend waits on in a sample.</summary>
    [DataContract]
    public class PgWaitTypeByPid
    {
        [DataMember] public int pid { get; set; }
        [DataMember] public string wait_event_type { get; set; }
        [DataMember] public string wait_event { get; set; }
    }
}

namespace priteZaCommon.DTO
{
    /// <summary>
    /// Event data holding a list of PgIndex rows; the list has no initializer, so it is null until
    /// set.
    /// </summary>
    public class GotPgDbSchemaArgs : EventArgs
    {
        public List<priteZaCommon.Model.Pg.PgIndex> Indexes { get; set; }
    }
}
