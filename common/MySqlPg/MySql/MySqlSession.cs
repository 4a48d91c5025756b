using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace priteZaCommon.Model.MySql
{
    /// <summary>
    /// One connection as sys.x$session shows it, with the lock-wait links and, once asked for, its
    /// estimated plan.
    /// </summary>
    [DataContract]
    public class MySqlSession : INotifyPropertyChanged
    {
        [DataMember] public long thd_id { get; set; }
        [DataMember] public long conn_id { get; set; }
        [DataMember] public string user { get; set; }
        [DataMember] public string db { get; set; }
        [DataMember] public string command { get; set; }
        [DataMember] public string state { get; set; }
        [DataMember] public long time { get; set; }
        [DataMember] public string current_statement { get; set; }
        [DataMember] public double statement_latency_ms { get; set; }
        [DataMember] public double lock_latency_ms { get; set; }
        [DataMember] public double cpu_latency { get; set; }
        [DataMember] public long rows_examined { get; set; }
        [DataMember] public long rows_sent { get; set; }
        [DataMember] public long rows_affected { get; set; }
        [DataMember] public long tmp_tables { get; set; }
        [DataMember] public long tmp_disk_tables { get; set; }
        [DataMember] public string full_scan { get; set; }
        [DataMember] public string last_statement { get; set; }
        [DataMember] public double last_statement_latency_ms { get; set; }
        [DataMember] public double current_memory { get; set; }
        [DataMember] public string last_wait { get; set; }
        [DataMember] public double last_wait_latency { get; set; }
        [DataMember] public string trx_state { get; set; }
        [DataMember] public string program_name { get; set; }
        /// <summary>When this sample was taken.</summary>
        [DataMember] public System.DateTime TimeX { get; set; }
        /// <summary>The connection this one waits for (0 when it waits for none).</summary>
        [DataMember] public long blocking_connid { get; set; }
        /// <summary>A connection that waits for this one (0 when none does).</summary>
        [DataMember] public long? waiting_pid { get; set; }
        [DataMember] public string QueryPlanJSON { get; set; }
        [DataMember] public string QueryPlanTree { get; set; }
        [DataMember] public List<MySqlPlanOperator> QueryPlanOperators { get; set; } = new List<MySqlPlanOperator>();

        public string SqlText => current_statement ?? last_statement;

        /// <summary>Position of the session in its list, shown as the row number.</summary>
        public int SqlIndex { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the live figures of a newer snapshot of the same connection, keeping this instance
        /// (and what is bound to it).
        /// </summary>
        public void UpdateFrom(MySqlSession s)
        {
            thd_id = s.thd_id;
            user = s.user;
            db = s.db;
            command = s.command;
            state = s.state;
            time = s.time;
            current_statement = s.current_statement;
            statement_latency_ms = s.statement_latency_ms;
            lock_latency_ms = s.lock_latency_ms;
            cpu_latency = s.cpu_latency;
            rows_examined = s.rows_examined;
            rows_sent = s.rows_sent;
            rows_affected = s.rows_affected;
            tmp_tables = s.tmp_tables;
            tmp_disk_tables = s.tmp_disk_tables;
            full_scan = s.full_scan;
            last_statement = s.last_statement;
            last_statement_latency_ms = s.last_statement_latency_ms;
            current_memory = s.current_memory;
            last_wait = s.last_wait;
            last_wait_latency = s.last_wait_latency;
            trx_state = s.trx_state;
            program_name = s.program_name;
            TimeX = s.TimeX;
            blocking_connid = s.blocking_connid;
            waiting_pid = s.waiting_pid;
            SqlIndex = s.SqlIndex;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>One row of a tabular EXPLAIN.</summary>
    [DataContract]
    public class MySqlPlanOperator
    {
        [DataMember] public string id { get; set; }
        [DataMember] public string select_type { get; set; }
        [DataMember] public string table { get; set; }
        [DataMember] public string type { get; set; }
        [DataMember] public string possible_keys { get; set; }
        [DataMember] public string key { get; set; }
        [DataMember] public string key_len { get; set; }
        [DataMember] public string @ref { get; set; }
        [DataMember] public string rows { get; set; }
        [DataMember] public string filtered { get; set; }
        [DataMember] public string Extra { get; set; }
    }

    /// <summary>A deadlock as SHOW ENGINE INNODB STATUS reports its latest one.</summary>
    [DataContract]
    public class MySqlDeadlock
    {
        [DataMember] public System.DateTime Time { get; set; }
        [DataMember] public string DeadlockInfo { get; set; }
    }
}
