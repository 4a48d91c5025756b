/*
 * Holds the data-contract types for a server snapshot and turns successive counter samples into
 * rates and percentages. A caller builds a dictionary of counter values keyed by lower-case name
 * and passes it to Update on a MySqlServerMetrics instance, then calls CalcMetrics, which derives
 * percentages from values that Update stored. Update keeps a copy of the previous sample and its
 * time, so the same instance must be reused from sample to sample. Each rate is the change since
 * that sample divided by the elapsed seconds, and a negative change counts as zero. ParseNumber
 * turns status text into a double and yields 0 when the text will not parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace priteZaCommon.Model.MySql.MySqlServer
{
    /// <summary>Server-wide settings read once per connection.</summary>
    [DataContract]
    public class MySqlServerProperties
    {
        [DataMember] public string ServerVersion { get; set; }
        [DataMember] public string VersionComment { get; set; }
        [DataMember] public string InnodbVersion { get; set; }
        [DataMember] public string BaseDir { get; set; }
        /// <summary>
        /// Divisor for pc_open_files_of_limit in CalcMetrics; 0 leaves that percentage as it was.
        /// </summary>
        [DataMember] public long OpenFilesLimit { get; set; }
        /// <summary>
        /// Update copies this into buffer_pool_size, or 0 when no properties are given.
        /// </summary>
        [DataMember] public double BufferPoolSizeMb { get; set; }
        [DataMember] public bool PerformanceSchema { get; set; }
        /// <summary>Amazon RDS installs its binaries under /rdsdbbin.</summary>
        [DataMember] public bool IsRds { get; set; }
        [DataMember] public bool IsAzure { get; set; }
    }

    /// <summary>A row of SHOW GLOBAL STATUS.</summary>
    [DataContract]
    public class MySqlStatusVariable
    {
        [DataMember] public string Variable_name { get; set; }
        [DataMember] public string Value { get; set; }
    }

    /// <summary>An enabled counter of information_schema.INNODB_METRICS.</summary>
    [DataContract]
    public class InnoDbMetric
    {
        [DataMember] public string NAME { get; set; }
        [DataMember] public string SUBSYSTEM { get; set; }
        [DataMember] public long COUNT { get; set; }
        [DataMember] public string COMMENT { get; set; }
    }

    /// <summary>
    /// Server counters. The total_* members and the current gauges are read from the server; the
    /// others are per-second rates from the change since the previous sample.
    /// </summary>
    [DataContract]
    public class MySqlServerMetrics
    {
        /// <summary>
        /// Copy of the previous sample's counters; it stays null until the first Update, which is
        /// how Update knows there is no interval yet.
        /// </summary>
        private Dictionary<string, double> _previous;
        /// <summary>
        /// Time of that sample; the elapsed seconds for every rate are measured from it.
        /// </summary>
        private DateTime _previousTime;
        /// <summary>
        /// Kept from the properties so that CalcMetrics, which takes no arguments, can still use
        /// the limit.
        /// </summary>
        private double _openFilesLimit;
        /// <summary>
        /// Raw changes of select_scan and com_select over the last interval, kept so CalcMetrics
        /// can give the scan percentage for that interval alone.
        /// </summary>
        private double _selectScanDelta;
        private double _comSelectDelta;

        [DataMember] public double aborted_connects { get; set; }
        [DataMember] public double active_sessions { get; set; }
        [DataMember] public double all_sessions { get; set; }
        [DataMember] public double blocked_sessions { get; set; }
        [DataMember] public double blocking_sessions { get; set; }
        [DataMember] public double buffer_pages_read { get; set; }
        [DataMember] public double buffer_pool_pages_data { get; set; }
        [DataMember] public double buffer_pool_pages_free { get; set; }
        [DataMember] public double buffer_pool_pages_total { get; set; }
        [DataMember] public double buffer_pool_pages_misc { get; set; }
        [DataMember] public double buffer_pool_reads { get; set; }
        [DataMember] public double buffer_pool_size { get; set; }
        [DataMember] public double buffer_pool_used_pc { get; set; }
        [DataMember] public double buffer_pool_write_requests { get; set; }
        [DataMember] public double bytes_received { get; set; }
        [DataMember] public double bytes_sent { get; set; }
        [DataMember] public double com_select { get; set; }
        [DataMember] public double com_insert { get; set; }
        [DataMember] public double com_update { get; set; }
        [DataMember] public double com_delete { get; set; }
        [DataMember] public double cpu_stime_pct { get; set; }
        [DataMember] public double cpu_utime_pct { get; set; }
        [DataMember] public double created_tmp_disk_tables { get; set; }
        [DataMember] public double created_tmp_tables { get; set; }
        [DataMember] public double innodb_buffer_pool_reads { get; set; }
        [DataMember] public double innodb_buffer_pool_read_requests { get; set; }
        /// <summary>Percentage of page reads served from the buffer pool.</summary>
        [DataMember] public double innodb_buffer_pool_read_ratio { get; set; }
        [DataMember] public double innodb_checkpoint_age { get; set; }
        [DataMember] public double innodb_checkpoint_max_age { get; set; }
        [DataMember] public double innodb_data_read { get; set; }
        [DataMember] public double innodb_data_written { get; set; }
        [DataMember] public double innodb_dblwr_writes { get; set; }
        [DataMember] public double innodb_os_log_written { get; set; }
        [DataMember] public double innodb_rows_deleted { get; set; }
        [DataMember] public double innodb_rows_inserted { get; set; }
        [DataMember] public double innodb_rows_read { get; set; }
        [DataMember] public double innodb_rows_updated { get; set; }
        [DataMember] public double innodb_row_lock_time { get; set; }
        [DataMember] public double lock_deadlocks { get; set; }
        [DataMember] public double lock_timeouts { get; set; }
        [DataMember] public double lock_row_lock_current_waits { get; set; }
        [DataMember] public double lock_table_locks { get; set; }
        [DataMember] public double lock_threads_waiting { get; set; }
        [DataMember] public double log_waits { get; set; }
        [DataMember] public double log_writes { get; set; }
        [DataMember] public double open_files { get; set; }
        [DataMember] public double os_data_reads { get; set; }
        [DataMember] public double os_data_writes { get; set; }
        [DataMember] public double os_log_bytes_written { get; set; }
        /// <summary>
        /// Keeps its previous value when the open files limit is 0 or unknown.
        /// </summary>
        [DataMember] public double pc_open_files_of_limit { get; set; }
        /// <summary>
        /// Changes only when com_select grew during the interval; otherwise the old percentage
        /// stays.
        /// </summary>
        [DataMember] public double pc_selects_scanning { get; set; }
        [DataMember] public double pc_total_queries_slow_queries { get; set; }
        [DataMember] public double qcache_hits { get; set; }
        [DataMember] public double qcache_inserts { get; set; }
        [DataMember] public double queries { get; set; }
        /// <summary>
        /// Includes idle waits, while total_wait_time_ms_sec is built from the not-idle sum.
        /// </summary>
        [DataMember] public double raw_total_wait_time_ms_sec { get; set; }
        [DataMember] public double slow_queries { get; set; }
        [DataMember] public double sort_scans { get; set; }
        [DataMember] public double statements_sec { get; set; }
        [DataMember] public double threads_running { get; set; }
        [DataMember] public double total_aborted_connects { get; set; }
        [DataMember] public double total_com_select { get; set; }
        [DataMember] public double total_created_tmp_disk_tables { get; set; }
        [DataMember] public double total_created_tmp_tables { get; set; }
        [DataMember] public double total_pc_created_tmp_tables_on_disk { get; set; }
        [DataMember] public double total_pc_selects_scanning { get; set; }
        [DataMember] public double total_queries { get; set; }
        [DataMember] public double total_select_scans { get; set; }
        [DataMember] public double total_slow_queries { get; set; }
        [DataMember] public double total_wait_time_ms_sec { get; set; }

        /// <summary>
        /// Takes one sample: the status variables and enabled InnoDB counters (by lower-case name),
        /// plus the summed wait time in picoseconds with and without idle waits. Rates need two
        /// samples; the first one leaves them at 0.
        /// </summary>
        public void Update(Dictionary<string, double> counters, MySqlServerProperties properties, DateTime now)
        {
            // A null properties object gives a limit and pool size of 0 rather than an exception.
            _openFilesLimit = properties?.OpenFilesLimit ?? 0;
            buffer_pool_size = properties?.BufferPoolSizeMb ?? 0;
            // A counter that is absent on this server reads as 0, so servers that lack some
            // variables still fill every member.
            double Cur(string name) => counters.TryGetValue(name, out var v) ? v : 0;
            // Zero on the first call, and no rate can be positive while seconds is 0 or negative,
            // for example when the clock goes back.
            var seconds = _previous == null ? 0 : (now - _previousTime).TotalSeconds;
            double Rate(string name)
            {
                // Also 0 for a counter that was missing from the previous sample, such as one
                // enabled between samples.
                if (seconds <= 0 || !_previous.TryGetValue(name, out var before)) return 0;
                // A counter that drops, as after a restart, gives 0 instead of a negative rate;
                // for example, 1000 rising to 1600 over 30 s gives 20 per second, while 1000
                // falling to 50 gives 0.
                return Math.Max(0, Cur(name) - before) / seconds;
            }

            aborted_connects = Rate("aborted_connects");
            buffer_pages_read = Rate("innodb_pages_read");
            buffer_pool_pages_data = Cur("innodb_buffer_pool_pages_data");
            buffer_pool_pages_free = Cur("innodb_buffer_pool_pages_free");
            buffer_pool_pages_total = Cur("innodb_buffer_pool_pages_total");
            buffer_pool_pages_misc = Cur("innodb_buffer_pool_pages_misc");
            buffer_pool_reads = Rate("innodb_buffer_pool_reads");
            buffer_pool_write_requests = Rate("innodb_buffer_pool_write_requests");
            bytes_received = Rate("bytes_received");
            bytes_sent = Rate("bytes_sent");
            com_select = Rate("com_select");
            com_insert = Rate("com_insert");
            com_update = Rate("com_update");
            com_delete = Rate("com_delete");
            created_tmp_disk_tables = Rate("created_tmp_disk_tables");
            created_tmp_tables = Rate("created_tmp_tables");
            innodb_buffer_pool_reads = Cur("innodb_buffer_pool_reads");
            innodb_buffer_pool_read_requests = Cur("innodb_buffer_pool_read_requests");
            // MariaDB reports the checkpoint age as status variables, MySQL as InnoDB counters.
            innodb_checkpoint_age = counters.ContainsKey("innodb_checkpoint_age") ? Cur("innodb_checkpoint_age") : Cur("log_lsn_checkpoint_age");
            innodb_checkpoint_max_age = counters.ContainsKey("innodb_checkpoint_max_age") ? Cur("innodb_checkpoint_max_age") : Cur("log_max_modified_age_async");
            innodb_data_read = Rate("innodb_data_read");
            innodb_data_written = Rate("innodb_data_written");
            innodb_dblwr_writes = Rate("innodb_dblwr_writes");
            innodb_os_log_written = Rate("innodb_os_log_written");
            innodb_rows_deleted = Rate("innodb_rows_deleted");
            innodb_rows_inserted = Rate("innodb_rows_inserted");
            innodb_rows_read = Rate("innodb_rows_read");
            innodb_rows_updated = Rate("innodb_rows_updated");
            innodb_row_lock_time = Rate("innodb_row_lock_time");
            // A raw total, not a rate; the presence of innodb_deadlocks decides the source, so
            // even a 0 value under that key beats lock_deadlocks.
            lock_deadlocks = counters.ContainsKey("innodb_deadlocks") ? Cur("innodb_deadlocks") : Cur("lock_deadlocks");
            lock_timeouts = Cur("lock_timeouts");
            lock_row_lock_current_waits = Cur("innodb_row_lock_current_waits");
            // Per-second rate of table_locks_waited, not a count of locks held.
            lock_table_locks = Rate("table_locks_waited");
            lock_threads_waiting = Cur("lock_threads_waiting");
            log_waits = Rate("innodb_log_waits");
            log_writes = Rate("innodb_log_writes");
            open_files = Cur("open_files");
            os_data_reads = Rate("innodb_data_reads");
            os_data_writes = Rate("innodb_data_writes");
            // The raw total of the same counter whose rate goes into innodb_os_log_written.
            os_log_bytes_written = Cur("innodb_os_log_written");
            qcache_hits = Rate("qcache_hits");
            qcache_inserts = Rate("qcache_inserts");
            queries = Rate("queries");
            slow_queries = Rate("slow_queries");
            sort_scans = Rate("sort_scan");
            // Taken from questions, while queries is taken from the queries counter.
            statements_sec = Rate("questions");
            threads_running = Cur("threads_running");
            total_aborted_connects = Cur("aborted_connects");
            total_com_select = Cur("com_select");
            total_created_tmp_disk_tables = Cur("created_tmp_disk_tables");
            total_created_tmp_tables = Cur("created_tmp_tables");
            total_queries = Cur("queries");
            total_select_scans = Cur("select_scan");
            total_slow_queries = Cur("slow_queries");
            // Picoseconds of waiting per second, in milliseconds.
            raw_total_wait_time_ms_sec = Rate("wait_time_ps") / 1e9;
            // For example, 5e12 ps of waiting over 10 s is 5e11 ps per second, which divided by
            // 1e9 gives 500 ms per second.
            total_wait_time_ms_sec = Rate("wait_time_ps_not_idle") / 1e9;
            // Multiplying the rate back by the seconds recovers the clamped raw change;
            // select_scan going from 200 to 260 gives 60.
            _selectScanDelta = seconds > 0 ? Rate("select_scan") * seconds : 0;
            _comSelectDelta = seconds > 0 ? Rate("com_select") * seconds : 0;

            // Copied so that later changes to the caller's dictionary leave the baseline intact;
            // this must come after every Rate call, because Rate reads the old _previous.
            _previous = new Dictionary<string, double>(counters);
            _previousTime = now;
        }

        /// <summary>Derives the percentages from the counters in place.</summary>
        public void CalcMetrics()
        {
            // For example, 300 open files against a limit of 5000 gives 6.
            pc_open_files_of_limit = _openFilesLimit > 0 ? open_files / _openFilesLimit * 100 : pc_open_files_of_limit;
            // For example, 60 scanning selects out of 400 selects in the interval gives 15.
            if (_comSelectDelta > 0) pc_selects_scanning = _selectScanDelta / _comSelectDelta * 100;
            // Built from the raw totals rather than the interval, so it moves slowly; 0 when no
            // select has been counted.
            total_pc_selects_scanning = total_com_select > 0 ? total_select_scans / total_com_select * 100 : 0;
            // Share of temporary tables that went to disk; 0 when none were created, which avoids
            // dividing by zero.
            total_pc_created_tmp_tables_on_disk = total_created_tmp_tables > 0
                ? total_created_tmp_disk_tables / total_created_tmp_tables * 100
                : 0;
            pc_total_queries_slow_queries = total_queries > 0 ? total_slow_queries / total_queries * 100 : 0;
            // For example, 8192 pages with 2048 free gives 75.
            buffer_pool_used_pc = buffer_pool_pages_total > 0
                ? (buffer_pool_pages_total - buffer_pool_pages_free) / buffer_pool_pages_total * 100
                : 0;
            // For example, 50 disk reads out of 10000 read requests gives 99.5; with no requests
            // the ratio is 0, not 100.
            innodb_buffer_pool_read_ratio = innodb_buffer_pool_read_requests > 0
                ? (1 - innodb_buffer_pool_reads / innodb_buffer_pool_read_requests) * 100
                : 0;
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same on any machine locale; null or
        /// unparsable text gives 0, and NumberStyles.Float accepts a sign, a decimal point and an
        /// exponent but no thousands separators.
        /// </summary>
        internal static double ParseNumber(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }
    }
}
