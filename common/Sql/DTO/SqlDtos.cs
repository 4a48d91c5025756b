/*
 * Data contracts for the SQL Server views: sessions and requests, connections, database files with
 * their I/O, health checks, AlwaysOn groups, deadlocks, blocking, buffer pool, locks, cached
 * queries, live plan operators, tables, partitions, file size history, throttling and per-server
 * options. Only DataMember members are serialized. The rest, such as File's change values and
 * history queues or LiveQueryNode's progress figures, stay unset after deserialization until
 * filled locally. HealthCheck and the AlwaysOn types raise PropertyChanged, so a bound view
 * follows results and states rewritten in place; the other types are plain containers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One session, with its running request when it has one (sys.dm_exec_sessions left join
    /// sys.dm_exec_requests).
    /// </summary>
    [DataContract]
    public class SessionRequest
    {
        [DataMember] public int SessionId { get; set; }
        [DataMember] public int RequestId { get; set; }
        /// <summary>
        /// A string, not an int, so callers must handle null or empty when nothing blocks, and must
        /// convert it before comparing it with a SessionId.
        /// </summary>
        [DataMember] public string BlockingSpid { get; set; }
        [DataMember] public string DbName { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public string Command { get; set; }
        [DataMember] public string Query { get; set; }
        [DataMember] public string Host { get; set; }
        [DataMember] public string Login { get; set; }
        [DataMember] public string Program { get; set; }
        [DataMember] public string SessionStatus { get; set; }
        /// <summary>
        /// The Session* values are the session's running totals, while CpuTime, Reads and Writes
        /// further down belong to the current request only.
        /// </summary>
        [DataMember] public long SessionCpuTime { get; set; }
        [DataMember] public long SessionReads { get; set; }
        [DataMember] public long SessionWrites { get; set; }
        [DataMember] public long SessionMemUsage { get; set; }
        [DataMember] public string SessionOpenTranCount { get; set; }
        [DataMember] public DateTime LastRequestEndTime { get; set; }
        /// <summary>
        /// The request's open transaction count, kept apart from SessionOpenTranCount. Both are
        /// strings and need parsing before any arithmetic.
        /// </summary>
        [DataMember] public string OpenTranCount { get; set; }
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public int SchedulerId { get; set; }
        [DataMember] public long CpuTime { get; set; }
        [DataMember] public long TotalElapsedTime { get; set; }
        [DataMember] public long Reads { get; set; }
        [DataMember] public long Writes { get; set; }
        [DataMember] public long LogicalReads { get; set; }
        [DataMember] public long RowCount { get; set; }
        [DataMember] public long GrantedQueryMemory { get; set; }
        [DataMember] public string WaitType { get; set; }
        [DataMember] public long WaitTime { get; set; }
        [DataMember] public string LastWaitType { get; set; }
        [DataMember] public string PlanHandle { get; set; }
        [DataMember] public string EstimatedPlan { get; set; }
    }

    /// <summary>A running request as the waits view lists it.</summary>
    [DataContract]
    public class Request
    {
        /// <summary>
        /// A lighter row than SessionRequest: it has no session totals or plan, and a single User
        /// in place of Host, Login and Program.
        /// </summary>
        [DataMember] public int SessionId { get; set; }
        [DataMember] public string BlockingSpid { get; set; }
        [DataMember] public string DbName { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public string User { get; set; }
        [DataMember] public string Query { get; set; }
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public int SchedulerId { get; set; }
        [DataMember] public long Reads { get; set; }
        [DataMember] public long Writes { get; set; }
        [DataMember] public long LogicalReads { get; set; }
        [DataMember] public string WaitType { get; set; }
        [DataMember] public long WaitTime { get; set; }
        [DataMember] public string LastWaitType { get; set; }
    }

    /// <summary>A row of sys.sysprocesses as the database connections view shows it.</summary>
    [DataContract]
    public class Connection
    {
        /// <summary>
        /// Most member names keep sys.sysprocesses' own lower-case column names. DataMember names
        /// default to property names, so renaming one changes the contract.
        /// </summary>
        [DataMember] public string spid { get; set; }
        /// <summary>
        /// Holds the spid of the blocking process, 0 when the row is not blocked. Because spid is a
        /// string, matching a blocker to its row needs a conversion.
        /// </summary>
        [DataMember] public int blocked { get; set; }
        [DataMember] public string status { get; set; }
        [DataMember] public string loginame { get; set; }
        [DataMember] public string hostname { get; set; }
        [DataMember] public string program_name { get; set; }
        [DataMember] public string database { get; set; }
        [DataMember] public string cmd { get; set; }
        [DataMember] public long cpu_ms { get; set; }
        [DataMember] public long physical_io { get; set; }
        [DataMember] public long memusage { get; set; }
        [DataMember] public int open_tran { get; set; }
        [DataMember] public string last_batch { get; set; }
        [DataMember] public string lastwaittype { get; set; }
        [DataMember] public string waitresource { get; set; }
        /// <summary>
        /// stmt_start and stmt_end are offsets, as sysprocesses reports them, of the current
        /// statement within the batch held in text.
        /// </summary>
        [DataMember] public long stmt_start { get; set; }
        [DataMember] public long stmt_end { get; set; }
        [DataMember] public string text { get; set; }
    }

    /// <summary>A database file with its cumulative I/O (sys.master_files join sys.dm_io_virtual_file_stats).</summary>
    [DataContract]
    public class File
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int DbId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string DatabaseName { get; set; }
        [DataMember] public string PhysicalName { get; set; }
        [DataMember] public string TypeDesc { get; set; }
        [DataMember] public string StateDesc { get; set; }
        /// <summary>
        /// Sizes are decimal megabytes, while the Change and Current figures below are float.
        /// </summary>
        [DataMember] public decimal SizeMb { get; set; }
        [DataMember] public decimal UsedMb { get; set; }
        [DataMember] public string MaxSize { get; set; }
        [DataMember] public string Growth { get; set; }
        [DataMember] public long IoStallMs { get; set; }
        [DataMember] public long IoReadStallMs { get; set; }
        [DataMember] public long IoWriteStallMs { get; set; }
        [DataMember] public long AvgReadStallMs { get; set; }
        [DataMember] public long AvgWriteStallMs { get; set; }
        [DataMember] public long NumOfReads { get; set; }
        [DataMember] public long NumOfWrites { get; set; }
        [DataMember] public long TotalIo { get; set; }
        /// <summary>
        /// Not DataMembers, so they are not serialized and read 0 on a deserialized File until
        /// something sets them.
        /// </summary>
        public float IoReadStallMsChange { get; set; }
        public float IoWriteStallMsChange { get; set; }
        public float NumOfReadsChange { get; set; }
        public float NumOfWritesChange { get; set; }
        public float IoReadStallCurrent { get; set; }
        public float IoWriteStallCurrent { get; set; }
        /// <summary>
        /// Time-stamped value histories. They are not serialized, so OnDeserialized below recreates
        /// them.
        /// </summary>
        public Queue<KeyValuePair<DateTime, float>> ListReads { get; set; } = new Queue<KeyValuePair<DateTime, float>>();
        public Queue<KeyValuePair<DateTime, float>> ListWrites { get; set; } = new Queue<KeyValuePair<DateTime, float>>();
        public Queue<KeyValuePair<DateTime, float>> ListReadStalls { get; set; } = new Queue<KeyValuePair<DateTime, float>>();
        public Queue<KeyValuePair<DateTime, float>> ListWriteStalls { get; set; } = new Queue<KeyValuePair<DateTime, float>>();

        /// <summary>The drive letter (e.g. "C:") of PhysicalName, or null for a path without one.</summary>
        public string Drive => PhysicalName != null && PhysicalName.Length > 1 && PhysicalName[1] == ':'
            ? PhysicalName.Substring(0, 2).ToUpper()
            : null;

        /// <summary>
        /// DataContractSerializer skips constructors and initializers, so without this hook all
        /// four queues would be null on a deserialized File. Recreating them also starts each
        /// received file with an empty history.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            ListReads = new Queue<KeyValuePair<DateTime, float>>();
            ListWrites = new Queue<KeyValuePair<DateTime, float>>();
            ListReadStalls = new Queue<KeyValuePair<DateTime, float>>();
            ListWriteStalls = new Queue<KeyValuePair<DateTime, float>>();
        }
    }

    /// <summary>Cumulative I/O of one file, without its metadata, for the quick refresh.</summary>
    [DataContract]
    public class BasicFileIo
    {
        /// <summary>
        /// Matched to a File by the pair Id and DbId, because a file id alone repeats across
        /// databases.
        /// </summary>
        [DataMember] public int Id { get; set; }
        [DataMember] public int DbId { get; set; }
        [DataMember] public long Reads { get; set; }
        [DataMember] public long Writes { get; set; }
        [DataMember] public long RSM { get; set; }
        [DataMember] public long WSM { get; set; }
    }

    /// <summary>
    /// The members take the values 0 to 5 in order. Server, at 0, is the default for a check built
    /// without a category.
    /// </summary>
    public enum HealthCheckCategory
    {
        Server,
        Database,
        Log,
        Performance,
        Security,
        Custom
    }

    /// <summary>
    /// A named check: Sql returns one row per finding; Result is "Pass", "Fail", "Warning" or
    /// "Error", Comment explains it and Details holds the rows.
    /// </summary>
    [DataContract]
    public class HealthCheck : INotifyPropertyChanged
    {
        private string _result;
        private string _comment;
        private string _errorMessage;

        /// <summary>
        /// Leaves Category at Server (value 0) and IsCustom false; the serializer does not call it.
        /// </summary>
        public HealthCheck()
        {
        }

        public HealthCheck(string name, HealthCheckCategory category)
        {
            Name = name;
            Category = category;
            // IsCustom follows the category only here. It is a settable DataMember on its own, so
            // a later change to Category does not update it.
            IsCustom = category == HealthCheckCategory.Custom;
        }

        [DataMember] public string Name { get; set; }
        [DataMember] public HealthCheckCategory Category { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Sql { get; set; }
        [DataMember] public bool IsCustom { get; set; }
        [DataMember] public int SortOrder { get; set; }
        /// <summary>
        /// Nullable, with 30 set for a new check. A deserialized check takes the payload's value
        /// instead, and gets null if the value is absent.
        /// </summary>
        [DataMember] public int? QueryTimeoutSecs { get; set; } = 30;
        /// <summary>The rows the check found, one line each.</summary>
        [DataMember] public string Details { get; set; }
        /// <summary>Related pages: the link text as Key and its address as Value.</summary>
        [DataMember] public List<KeyValuePair<string, string>> Links { get; set; } = new List<KeyValuePair<string, string>>();

        [DataMember]
        public string Result
        {
            get => _result;
            // Raises PropertyChanged on every set, even when the value is unchanged.
            // CallerMemberName supplies "Result" as the property name.
            set { _result = value; OnPropertyChanged(); }
        }

        [DataMember]
        public string Comment
        {
            get => _comment;
            set { _comment = value; OnPropertyChanged(); }
        }

        [DataMember]
        public string ErrorMessage
        {
            get => _errorMessage;
            set { _errorMessage = value; OnPropertyChanged(); }
        }

        /// <summary>Marks the check as running and clears the previous outcome.</summary>
        public void SetRunning()
        {
            Result = "Running";
            Comment = "";
            ErrorMessage = null;
            // Details has a plain setter, so of these four assignments only Result, Comment and
            // ErrorMessage raise PropertyChanged.
            Details = "";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Base of the AlwaysOn DTOs: raises PropertyChanged through SetProperty.</summary>
    [DataContract]
    public abstract class AlwaysOnItem : INotifyPropertyChanged
    {
        private string _value;

        /// <summary>A one-line summary that the tree shows beside the item.</summary>
        [DataMember]
        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Compares with EqualityComparer&lt;T&gt;.Default, which is ordinal for strings. For
        /// example, setting Value from "OK" to "OK" returns false and raises nothing, while setting
        /// it to "Lost" raises PropertyChanged("Value") and returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            // The field is written before the event fires, so handlers that read the property see
            // the new value.
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }

    [DataContract]
    public class AlwaysOnGroup : AlwaysOnItem
    {
        /// <summary>
        /// Only the two recovery-health descriptions and the inherited Value notify on change.
        /// GroupId, Name, PrimaryReplica and SynchronizationHealthDesc are plain properties, so
        /// rewriting them in place does not update a bound view.
        /// </summary>
        private string _primaryRecoveryHealthDesc;
        private string _secondaryRecoveryHealthDesc;

        [DataMember] public string GroupId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string PrimaryReplica { get; set; }
        [DataMember] public string SynchronizationHealthDesc { get; set; }
        [DataMember] public List<AlwaysOnReplica> Replicas { get; set; } = new List<AlwaysOnReplica>();

        [DataMember]
        public string PrimaryRecoveryHealthDesc
        {
            get => _primaryRecoveryHealthDesc;
            set => SetProperty(ref _primaryRecoveryHealthDesc, value);
        }

        [DataMember]
        public string SecondaryRecoveryHealthDesc
        {
            get => _secondaryRecoveryHealthDesc;
            set => SetProperty(ref _secondaryRecoveryHealthDesc, value);
        }
    }

    [DataContract]
    public class AlwaysOnReplica : AlwaysOnItem
    {
        /// <summary>
        /// None of a replica's own members notify, only the inherited Value. A bound view sees
        /// other changes only when Value is set or the replica object is replaced.
        /// </summary>
        [DataMember] public string ReplicaId { get; set; }
        [DataMember] public string GroupId { get; set; }
        [DataMember] public string ReplicaServerName { get; set; }
        [DataMember] public string AvailabilityMode { get; set; }
        [DataMember] public bool IsLocal { get; set; }
        [DataMember] public string Role { get; set; }
        [DataMember] public string OperationalState { get; set; }
        [DataMember] public string RecoveryHealth { get; set; }
        [DataMember] public string SynchronizationHealth { get; set; }
        [DataMember] public string ConnectedState { get; set; }
        [DataMember] public List<AlwaysOnDatabase> Databases { get; set; } = new List<AlwaysOnDatabase>();
    }

    [DataContract]
    public class AlwaysOnDatabase : AlwaysOnItem
    {
        /// <summary>
        /// Backing fields for the state members, which notify through SetProperty. The identity
        /// members from Name to IsCommitParticipant are plain properties.
        /// </summary>
        private string _synchronizationState;
        private string _synchronizationHealth;
        private string _databaseState;
        private bool _isSuspended;
        private string _suspendReason;

        [DataMember] public string Name { get; set; }
        [DataMember] public string GroupDatabaseId { get; set; }
        [DataMember] public string ReplicaId { get; set; }
        [DataMember] public bool IsLocal { get; set; }
        [DataMember] public bool IsPrimaryReplica { get; set; }
        [DataMember] public bool IsCommitParticipant { get; set; }

        [DataMember]
        public string SynchronizationState
        {
            get => _synchronizationState;
            set => SetProperty(ref _synchronizationState, value);
        }

        [DataMember]
        public string SynchronizationHealth
        {
            get => _synchronizationHealth;
            set => SetProperty(ref _synchronizationHealth, value);
        }

        [DataMember]
        public string DatabaseState
        {
            get => _databaseState;
            set => SetProperty(ref _databaseState, value);
        }

        [DataMember]
        public bool IsSuspended
        {
            get => _isSuspended;
            // For a bool, SetProperty compares values, so setting false over false raises nothing.
            set => SetProperty(ref _isSuspended, value);
        }

        [DataMember]
        public string SuspendReason
        {
            get => _suspendReason;
            set => SetProperty(ref _suspendReason, value);
        }
    }

    /// <summary>A deadlock graph (xml_deadlock_report) read from the system_health session or the error log.</summary>
    [DataContract]
    public class Deadlock
    {
        [DataMember] public DateTime Time { get; set; }
        /// <summary>
        /// Graph holds the raw deadlock XML that VictimCount scans. It counts "&lt;victimProcess"
        /// followed by a word boundary, so a graph with two victimProcess elements gives 2, a name
        /// such as victimProcessX is not counted, and a null or empty Graph gives 0 without running
        /// the regex.
        /// </summary>
        [DataMember] public string Graph { get; set; }
        [DataMember] public string Database { get; set; }
        [DataMember] public string ResourceObjects { get; set; }
        [DataMember] public List<DlProcess> Processes { get; set; } = new List<DlProcess>();

        /// <summary>The processes that the deadlock graph names as victims.</summary>
        public int VictimCount => string.IsNullOrEmpty(Graph) ? 0 : Regex.Matches(Graph, "<victimProcess\\b").Count;
    }

    [DataContract]
    public class DlProcess
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Spid { get; set; }
        [DataMember] public string InputBuf { get; set; }
    }

    /// <summary>A logged session with what blocked it; Sql is its statement, taken from the history's master list.</summary>
    [DataContract]
    public class BlockingQuery : priteZaCommon.Model.Session
    {
        [DataMember] public string Blocked { get; set; }
        [DataMember] public string Query { get; set; }
        [DataMember] public long WaitTime { get; set; }
        [DataMember] public string Sql { get; set; }
        [DataMember] public string EstimatedPlan { get; set; }
    }

    /// <summary>Buffer pool usage of one object of a database (sys.dm_os_buffer_descriptors).</summary>
    [DataContract]
    public class Buffer
    {
        [DataMember] public string ObjectName { get; set; }
        [DataMember] public string IndexId { get; set; }
        [DataMember] public long BufferPages { get; set; }
        /// <summary>
        /// Not computed from BufferPages in this class; the two are set independently.
        /// </summary>
        [DataMember] public float BufferSizeMb { get; set; }
    }

    /// <summary>Buffer pool megabytes of one database.</summary>
    [DataContract]
    public class BufferDescriptor
    {
        /// <summary>
        /// The lower-case names are kept as they stand. Each DataMember takes its property name, so
        /// renaming one changes the contract on both sides.
        /// </summary>
        [DataMember] public string db_name { get; set; }
        [DataMember] public float mb { get; set; }
        [DataMember] public int c { get; set; }
    }

    /// <summary>A row of sys.dm_tran_locks with its session and transaction.</summary>
    [DataContract]
    public class SqlLock
    {
        /// <summary>
        /// Every member is a string, including session_id, blocking_session_id and the time and
        /// duration values. Sorting or comparing them goes by text, so "10" sorts before "9".
        /// </summary>
        [DataMember] public string session_id { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string resource_type { get; set; }
        [DataMember] public string resource_description { get; set; }
        [DataMember] public string request_mode { get; set; }
        [DataMember] public string request_type { get; set; }
        [DataMember] public string request_status { get; set; }
        [DataMember] public string request_owner_type { get; set; }
        [DataMember] public string index { get; set; }
        [DataMember] public string blocking_session_id { get; set; }
        [DataMember] public string transaction_begin_time { get; set; }
        [DataMember] public string trans_duration { get; set; }
        [DataMember] public string object_name { get; set; }
        [DataMember] public string login_name { get; set; }
        [DataMember] public string host { get; set; }
        [DataMember] public string program_name { get; set; }
    }

    /// <summary>A cached statement with its sys.dm_exec_query_stats totals.</summary>
    [DataContract]
    public class SqlQuery
    {
        /// <summary>
        /// The avg_* values are longs and cannot hold a fraction. For example, total_worker_time 10
        /// over execution_count 4 is 2.5 but is stored as a whole number.
        /// </summary>
        [DataMember] public string db { get; set; }
        [DataMember] public string schema_name { get; set; }
        [DataMember] public string object_name { get; set; }
        [DataMember] public string objtype { get; set; }
        [DataMember] public string query_text { get; set; }
        [DataMember] public string plan_handle { get; set; }
        [DataMember] public long execution_count { get; set; }
        [DataMember] public long avg_elapsed_time { get; set; }
        [DataMember] public long avg_worker_time { get; set; }
        [DataMember] public long avg_logical_reads { get; set; }
        [DataMember] public long avg_physical_reads { get; set; }
        [DataMember] public long total_worker_time { get; set; }
        [DataMember] public long total_logical_reads { get; set; }
        [DataMember] public long total_physical_reads { get; set; }
        [DataMember] public long min_worker_time { get; set; }
        [DataMember] public long max_worker_time { get; set; }
        [DataMember] public DateTime last_execution_time { get; set; }
        [DataMember] public DateTime creation_time { get; set; }
    }

    /// <summary>One operator of a running plan (sys.dm_exec_query_profiles).</summary>
    [DataContract]
    public class LiveQueryNode
    {
        /// <summary>
        /// SessionId, RequestId, NodeId and ThreadId together identify a row, because
        /// sys.dm_exec_query_profiles reports each operator once per thread.
        /// </summary>
        [DataMember] public int SessionId { get; set; }
        [DataMember] public int RequestId { get; set; }
        [DataMember] public int NodeId { get; set; }
        [DataMember] public int ThreadId { get; set; }
        [DataMember] public string PhysicalOperator { get; set; }
        [DataMember] public string PlanHandle { get; set; }
        [DataMember] public long RowCount { get; set; }
        [DataMember] public long EstimateRowCount { get; set; }
        [DataMember] public long CloseTime { get; set; }
        [DataMember] public string NodeXmlIncChildren { get; set; }
        /// <summary>
        /// RowChange through Completed are not DataMembers. They are not serialized and read 0 or
        /// false after deserialization, so any value must be set after each sample arrives.
        /// </summary>
        public long RowChange { get; set; }
        public long RowChangePerSecond { get; set; }
        public float RowPcCompleteOfEstimate { get; set; }
        public float EstActDeviationPc { get; set; }
        public bool Changed { get; set; }
        public bool Completed { get; set; }
    }

    [DataContract]
    public class SessionWait
    {
        [DataMember] public string WaitType { get; set; }
        [DataMember] public long WaitTimeMs { get; set; }
        [DataMember] public long WaitingTasksCount { get; set; }
    }

    /// <summary>What one session is doing: its text, plan, locks and waits.</summary>
    [DataContract]
    public class SessionDetail
    {
        [DataMember] public int SessionId { get; set; }
        [DataMember] public string SqlText { get; set; }
        [DataMember] public string QueryPlan { get; set; }
        [DataMember] public List<SqlLock> LocksList { get; set; } = new List<SqlLock>();
        [DataMember] public List<SessionWait> WaitsList { get; set; } = new List<SessionWait>();
    }

    [DataContract]
    public class Table
    {
        [DataMember] public int ObjectId { get; set; }
        [DataMember] public string Schema { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public long Rows { get; set; }
        /// <summary>
        /// Sizes are double megabytes. Nothing in this class ties ReservedMb to the sum of DataMb,
        /// IndexMb and UnusedMb.
        /// </summary>
        [DataMember] public double ReservedMb { get; set; }
        [DataMember] public double DataMb { get; set; }
        [DataMember] public double IndexMb { get; set; }
        [DataMember] public double UnusedMb { get; set; }
        /// <summary>
        /// Not a DataMember, so it is not sent with the sizes and is null after deserialization
        /// until set locally.
        /// </summary>
        public priteZaCommon.Model.Sql.TableSchema TableSchema { get; set; }
    }

    [DataContract]
    public class Partition
    {
        /// <summary>
        /// ObjectId matches Table.ObjectId, so one table yields a row for each index and partition
        /// number.
        /// </summary>
        [DataMember] public int ObjectId { get; set; }
        [DataMember] public int PartitionNumber { get; set; }
        [DataMember] public string IndexName { get; set; }
        [DataMember] public long Rows { get; set; }
        [DataMember] public string DataCompression { get; set; }
    }

    /// <summary>Size history of one logged file.</summary>
    [DataContract]
    public class LoggedFile
    {
        [DataMember] public string Name { get; set; }
        /// <summary>
        /// Pairs of sample time and size data. As a List rather than a dictionary, it can hold two
        /// samples with the same time.
        /// </summary>
        [DataMember] public List<KeyValuePair<DateTime, priteZaCommon.Model.LoggedFileData>> ListFileSize { get; set; } = new List<KeyValuePair<DateTime, priteZaCommon.Model.LoggedFileData>>();
        /// <summary>The largest, smallest and change of the file's size over the loaded range, set by the history view.</summary>
        [DataMember] public double MaxSizeMb { get; set; }
        [DataMember] public double MinSizeMb { get; set; }
        [DataMember] public double ChangeMb { get; set; }
    }

    [DataContract]
    public class Throttling
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public string Database { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int EventCount { get; set; }
    }

    /// <summary>Per-server connection options that the settings dialog sends to the service.</summary>
    [DataContract]
    public class SqlServerOptions
    {
        /// <summary>
        /// Name identifies the server the options apply to. The values are plain ints and bools
        /// with no range checks here, so 0 or a negative interval passes through unchanged.
        /// </summary>
        [DataMember] public string Name { get; set; }
        [DataMember] public int RefreshInterval { get; set; }
        [DataMember] public int QueryTimeoutSeconds { get; set; }
        [DataMember] public int RetryConnectionMinutes { get; set; }
        [DataMember] public int BackgroundSamplingIntervalMinutes { get; set; }
        [DataMember] public bool WriteToLog { get; set; }
        [DataMember] public bool DetectDeadlockDetails { get; set; }
    }
}
