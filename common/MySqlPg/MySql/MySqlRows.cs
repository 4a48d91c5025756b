/*
 * Row types that Dapper fills from MySQL sys views and information_schema. Each is a data
 * contract, so the same rows can also travel serialized. Property names match the view columns or
 * query aliases, which is how Dapper maps them. The last type instead wraps its values in
 * change-notifying properties for binding.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace priteZaCommon.Model.MySql.Dapper
{
    /// <summary>A row of sys.x$statement_analysis (latencies in picoseconds).</summary>
    [DataContract]
    public class MySqlStatementAnalysis
    {
        [DataMember] public string query { get; set; }
        [DataMember] public string db { get; set; }
        [DataMember] public string full_scan { get; set; }
        [DataMember] public long exec_count { get; set; }
        [DataMember] public long err_count { get; set; }
        [DataMember] public long warn_count { get; set; }
        /// <summary>
        /// Latencies are raw picoseconds held as double; 2.5e12 here is 2.5 seconds.
        /// </summary>
        [DataMember] public double total_latency { get; set; }
        [DataMember] public double max_latency { get; set; }
        [DataMember] public double avg_latency { get; set; }
        [DataMember] public double lock_latency { get; set; }
        [DataMember] public long rows_sent { get; set; }
        /// <summary>
        /// Per-execution averages, typed decimal, unlike the whole-number totals beside them.
        /// </summary>
        [DataMember] public decimal rows_sent_avg { get; set; }
        [DataMember] public long rows_examined { get; set; }
        [DataMember] public decimal rows_examined_avg { get; set; }
        [DataMember] public long rows_affected { get; set; }
        [DataMember] public decimal rows_affected_avg { get; set; }
        [DataMember] public long tmp_tables { get; set; }
        [DataMember] public long tmp_disk_tables { get; set; }
        [DataMember] public long rows_sorted { get; set; }
        [DataMember] public long sort_merge_passes { get; set; }
        [DataMember] public string digest { get; set; }
        [DataMember] public DateTime first_seen { get; set; }
        [DataMember] public DateTime last_seen { get; set; }
    }

    /// <summary>An index that sys.schema_unused_indexes lists as never read since start-up.</summary>
    [DataContract]
    public class MySqlIndex
    {
        /// <summary>
        /// Schema and table of the index. Together with index_name they name one index, since the
        /// same index name can occur in many tables.
        /// </summary>
        [DataMember] public string object_schema { get; set; }
        [DataMember] public string object_name { get; set; }
        [DataMember] public string index_name { get; set; }
    }
}

namespace priteZaCommon.Model.MySql.Dapper.SysViews
{
    /// <summary>
    /// One row per file, with operation counts and picosecond latencies split into read, write and
    /// other. total is the count of all three kinds; 120 reads, 30 writes and 10 others give 160.
    /// </summary>
    [DataContract]
    public class io_global_by_file_by_latency
    {
        [DataMember] public string file { get; set; }
        [DataMember] public long total { get; set; }
        [DataMember] public double total_latency { get; set; }
        [DataMember] public long count_read { get; set; }
        [DataMember] public double read_latency { get; set; }
        [DataMember] public long count_write { get; set; }
        [DataMember] public double write_latency { get; set; }
        [DataMember] public long count_misc { get; set; }
        [DataMember] public double misc_latency { get; set; }
    }

    /// <summary>
    /// One row per file I/O wait event. The count_* fields count operations, while total_read and
    /// total_written are byte amounts.
    /// </summary>
    [DataContract]
    public class io_global_by_wait_by_latency
    {
        [DataMember] public string event_name { get; set; }
        [DataMember] public long total { get; set; }
        [DataMember] public double total_latency { get; set; }
        [DataMember] public double avg_latency { get; set; }
        [DataMember] public double max_latency { get; set; }
        [DataMember] public double read_latency { get; set; }
        [DataMember] public double write_latency { get; set; }
        [DataMember] public double misc_latency { get; set; }
        [DataMember] public long count_read { get; set; }
        [DataMember] public double total_read { get; set; }
        [DataMember] public long count_write { get; set; }
        [DataMember] public double total_written { get; set; }
    }

    /// <summary>
    /// One recent file operation of a thread, with its latency and the number of bytes requested.
    /// </summary>
    [DataContract]
    public class latest_file_io
    {
        [DataMember] public string thread { get; set; }
        [DataMember] public string file { get; set; }
        [DataMember] public double latency { get; set; }
        [DataMember] public string operation { get; set; }
        [DataMember] public double requested { get; set; }
    }

    /// <summary>
    /// Memory currently held per user account: current_count_used counts allocations, and the
    /// *_alloc values are bytes.
    /// </summary>
    [DataContract]
    public class memory_by_user_by_current_bytes
    {
        [DataMember] public string user { get; set; }
        [DataMember] public long current_count_used { get; set; }
        [DataMember] public double current_allocated { get; set; }
        [DataMember] public double current_avg_alloc { get; set; }
        [DataMember] public double current_max_alloc { get; set; }
        [DataMember] public double total_allocated { get; set; }
    }

    /// <summary>
    /// The same figures grouped by client host instead of by user.
    /// </summary>
    [DataContract]
    public class memory_by_host_by_current_bytes
    {
        [DataMember] public string host { get; set; }
        [DataMember] public long current_count_used { get; set; }
        [DataMember] public double current_allocated { get; set; }
        [DataMember] public double current_avg_alloc { get; set; }
        [DataMember] public double current_max_alloc { get; set; }
        [DataMember] public double total_allocated { get; set; }
    }

    /// <summary>
    /// Per instrumented memory event; the high_* fields are the peak reached so far, beside the
    /// current_* figures.
    /// </summary>
    [DataContract]
    public class memory_global_by_current_bytes
    {
        [DataMember] public string event_name { get; set; }
        [DataMember] public long current_count { get; set; }
        [DataMember] public double current_alloc { get; set; }
        [DataMember] public double current_avg_alloc { get; set; }
        [DataMember] public long high_count { get; set; }
        [DataMember] public double high_alloc { get; set; }
        [DataMember] public double high_avg_alloc { get; set; }
    }
}

namespace priteZaCommon.Model.Pg
{
    /// <summary>
    /// Size figures of one MySQL schema, summed from information_schema.TABLES. Setters raise
    /// PropertyChanged only on a real change.
    /// </summary>
    [DataContract]
    public class MySqlSysDatabase : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the properties below. DataMember sits on the properties, so
        /// serialization also goes through the setters.
        /// </summary>
        private string _database;
        private double _sizeMb;
        private double _dataMb;
        private double _indexMb;
        private long _tableCount;
        private long _tableRows;
        private DateTime? _maxUpdateTime;

        [DataMember]
        public string Database
        {
            get => _database;
            // Property names are passed as string literals, so renaming a property also needs its
            // literal changed, or listeners bound to the name get no update.
            set { if (_database == value) return; _database = value; OnPropertyChanged("Database"); }
        }

        [DataMember]
        public double SizeMB
        {
            get => _sizeMb;
            // Exact double equality: any change to the size, however small, raises
            // PropertyChanged, and an identical value from a repeat refresh raises nothing.
            set { if (_sizeMb == value) return; _sizeMb = value; OnPropertyChanged("SizeMB"); }
        }

        [DataMember]
        public double DataMb
        {
            get => _dataMb;
            set { if (_dataMb == value) return; _dataMb = value; OnPropertyChanged("DataMb"); }
        }

        [DataMember]
        public double IndexMb
        {
            get => _indexMb;
            set { if (_indexMb == value) return; _indexMb = value; OnPropertyChanged("IndexMb"); }
        }

        [DataMember]
        public long TableCount
        {
            get => _tableCount;
            set { if (_tableCount == value) return; _tableCount = value; OnPropertyChanged("TableCount"); }
        }

        [DataMember]
        public long TableRows
        {
            get => _tableRows;
            set { if (_tableRows == value) return; _tableRows = value; OnPropertyChanged("TableRows"); }
        }

        [DataMember]
        public DateTime? MaxUpdateTime
        {
            get => _maxUpdateTime;
            // Nullable comparison: null to null is no change, and null to a date is a change.
            set { if (_maxUpdateTime == value) return; _maxUpdateTime = value; OnPropertyChanged("MaxUpdateTime"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // With no subscriber, as right after deserialization, a setter only stores the value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
