/*
 * Carries one SQL Server instance's state across a service boundary as a data contract: identity
 * and error text, settings, permission flags, two string dictionaries, alerts, baselines and many
 * lists of rows, plus the small row classes those lists use. Only members marked DataMember are
 * serialized, and each property name is its wire name, so renaming a member stops it matching a
 * peer that still uses the old name. Nothing here computes anything; every value is set by the
 * sender and read by the receiver as sent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// Snapshot of one SQL Server instance that the service pushes to the desktop after each of
    /// its refreshes. Server properties and point in time counters travel as strings formatted
    /// with the invariant culture, keyed by the model property names.
    /// </summary>
    [DataContract]
    public class SqlServerStatusResponse : ServerResponse
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public bool IsConnected { get; set; }
        /// <summary>
        /// Both error texts are plain strings and may be null, so test them with
        /// string.IsNullOrEmpty rather than comparing to an empty string.
        /// </summary>
        [DataMember] public string ErrorMessage { get; set; }
        [DataMember] public string SqlConnectionErrorMessage { get; set; }
        [DataMember] public int RefreshInterval { get; set; }
        [DataMember] public bool ExecuteEveryMinuteQueries { get; set; }
        /// <summary>
        /// A DateTime the sender never set arrives as DateTime.MinValue, not null, so compare
        /// against that value to tell an unset snooze from a past one.
        /// </summary>
        [DataMember] public DateTime AlertsSnoozeTime { get; set; }
        /// <summary>
        /// Held as text, not a number, so a receiver must parse it before doing any arithmetic.
        /// </summary>
        [DataMember] public string priteZaServerMemoryMb { get; set; }
        [DataMember] public string ServerGroupName { get; set; }

        [DataMember] public string MyServerPerms { get; set; }
        [DataMember] public string AccessLevel { get; set; }
        /// <summary>
        /// Text, not a bool like the member after it, so it is compared as a string.
        /// </summary>
        [DataMember] public string PerfmonSqlCountersConnected { get; set; }
        [DataMember] public bool PerfmonServerCountersConnected { get; set; }
        /// <summary>
        /// Every bool flag here defaults to false, so a check the sender never ran reads the same
        /// as one that came back negative.
        /// </summary>
        [DataMember] public bool HasViewServerState { get; set; }
        [DataMember] public bool HasReadErrorLog { get; set; }
        [DataMember] public bool HasAlterAnyEventSession { get; set; }
        [DataMember] public bool HasViewAnyDatabase { get; set; }
        [DataMember] public bool HasViewAnyDefinition { get; set; }
        [DataMember] public bool HasAlterTrace { get; set; }
        [DataMember] public bool HasTraceFlag1222 { get; set; }
        [DataMember] public bool DefaultTraceRunning { get; set; }
        [DataMember] public bool HasAlterAnyConnection { get; set; }
        [DataMember] public bool HasSysJobs { get; set; }
        [DataMember] public bool HasSsrs { get; set; }
        [DataMember] public bool FailedGetWmiData { get; set; }

        /// <summary>
        /// These two start as empty dictionaries when the object is built with new, so the sender
        /// can add to them directly. DataContractSerializer builds the receiving object without
        /// running initializers, so on that side they hold exactly what was sent, or null if the
        /// member was missing.
        /// </summary>
        [DataMember] public Dictionary<string, string> ServerProperties { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Values are invariant-culture strings, so parse them with CultureInfo.InvariantCulture:
        /// under a culture whose decimal separator is a comma, "1.5" parsed with the current
        /// culture would not read as one and a half.
        /// </summary>
        [DataMember] public Dictionary<string, string> PointInTimeCountersDictionary { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// This and every collection member after it has no initializer, so it is null unless the
        /// sender assigned it; check for null before iterating.
        /// </summary>
        [DataMember] public List<Alert> CurrentAlerts { get; set; }
        [DataMember] public Dictionary<string, ReplicaPerformance> DbReplicaPerfDictionary { get; set; }
        [DataMember] public Dictionary<string, CounterHourlyBaseline> CounterHourlyBaselines { get; set; }

        [DataMember] public List<DbProcedureActivityRow> DbProcedureActivity { get; set; }
        [DataMember] public List<DbTriggerActivityRow> DbTriggerActivity { get; set; }
        [DataMember] public List<DbIndexActivityRow> DbIndexActivity { get; set; }
        [DataMember] public List<BasicFileIo> BasicFileIo { get; set; }
        [DataMember] public List<File> FileIo { get; set; }
        [DataMember] public List<File> ServerFiles { get; set; }
        [DataMember] public List<ServerProcess> Processes { get; set; }
        [DataMember] public List<DbPropertiesRow> DbProperties { get; set; }
        [DataMember] public List<BackupRow> Backups { get; set; }
        [DataMember] public List<DbPermRow> DbPerms { get; set; }
        [DataMember] public List<DriveCounters> LogicalDriveCounters { get; set; }
        [DataMember] public List<DriveCounters> PhysicalDriveCounters { get; set; }
        [DataMember] public List<CpuCoreCounterInfo> Cores { get; set; }
        [DataMember] public List<SchedulerRow> Schedulers { get; set; }
        [DataMember] public List<TraceRow> Traces { get; set; }
        [DataMember] public List<TraceFlagRow> TraceFlags { get; set; }
        [DataMember] public List<DbStorageRow> DbStorage { get; set; }
        [DataMember] public List<PCntr> ServerPerfCounters { get; set; }
        /// <summary>
        /// A list of pairs rather than a dictionary, so two samples with the same DateTime can both
        /// travel and their order is kept.
        /// </summary>
        [DataMember] public List<KeyValuePair<DateTime, double>> RingBufferCpu { get; set; }
        [DataMember] public List<KeyValuePair<DateTime, double>> RingBufferNonCpu { get; set; }
        [DataMember] public List<SessionRequest> SessionRequests { get; set; }
        [DataMember] public List<BasicRequest> BasicRequests { get; set; }
        [DataMember] public List<Deadlock> NewDeadlocks { get; set; }
        [DataMember] public List<WaitTotal> Waits { get; set; }
        [DataMember] public List<AlwaysOnGroup> ListAlwaysOnGroups { get; set; }
        [DataMember] public List<AlwaysOnReplica> ListAlwaysOnReplicas { get; set; }
        [DataMember] public List<AlwaysOnDatabase> ListAlwaysOnDatabases { get; set; }
        [DataMember] public List<Model.LoggedSqlError> LoggedSqlErrors { get; set; }
    }

    /// <summary>Hourly average of one counter, from the service's history.</summary>
    [DataContract]
    public class CounterHourlyBaseline
    {
        /// <summary>
        /// All three are doubles, so a baseline of a fractional counter keeps its decimals; a
        /// member missing from the message deserializes as 0.
        /// </summary>
        [DataMember] public double Avg { get; set; }
        [DataMember] public double Min { get; set; }
        [DataMember] public double Max { get; set; }
    }

    // The rows below carry the columns of the model's DataTables, named as the DMVs name them.

    [DataContract]
    public class DbProcedureActivityRow
    {
        [DataMember] public string dbname { get; set; }
        /// <summary>
        /// long matches the bigint type of these cumulative DMV counters, which can pass the int
        /// range on a long-running server.
        /// </summary>
        [DataMember] public long execution_count { get; set; }
        [DataMember] public long physical_reads { get; set; }
        [DataMember] public long logical_reads { get; set; }
        [DataMember] public long logical_writes { get; set; }
    }

    [DataContract]
    public class DbTriggerActivityRow
    {
        [DataMember] public string dbname { get; set; }
        /// <summary>
        /// An object_id is unique only within one database, so a trigger is identified by dbname
        /// together with object_id.
        /// </summary>
        [DataMember] public int object_id { get; set; }
        [DataMember] public long execution_count { get; set; }
        [DataMember] public long total_physical_reads { get; set; }
        [DataMember] public long total_logical_reads { get; set; }
        [DataMember] public long total_logical_writes { get; set; }
    }

    [DataContract]
    public class DbIndexActivityRow
    {
        [DataMember] public string dbname { get; set; }
        [DataMember] public long user_seeks { get; set; }
        [DataMember] public long user_scans { get; set; }
        [DataMember] public long user_lookups { get; set; }
        [DataMember] public long user_updates { get; set; }
    }

    [DataContract]
    public class DbPropertiesRow
    {
        [DataMember] public string name { get; set; }
        [DataMember] public string state_desc { get; set; }
        [DataMember] public string user_access_desc { get; set; }
        [DataMember] public string recovery_model_desc { get; set; }
        [DataMember] public string collation_name { get; set; }
        [DataMember] public int compatibility_level { get; set; }
        [DataMember] public bool is_in_standby { get; set; }
        [DataMember] public bool is_read_only { get; set; }
        [DataMember] public string log_reuse_wait_desc { get; set; }
        [DataMember] public bool is_auto_shrink_on { get; set; }
        [DataMember] public string snapshot_isolation_state_desc { get; set; }
        [DataMember] public bool is_auto_create_stats_on { get; set; }
        [DataMember] public bool is_auto_update_stats_on { get; set; }
        [DataMember] public bool is_auto_update_stats_async_on { get; set; }
        [DataMember] public bool is_ansi_null_default_on { get; set; }
        [DataMember] public bool is_ansi_nulls_on { get; set; }
        [DataMember] public bool is_ansi_padding_on { get; set; }
        [DataMember] public bool is_ansi_warnings_on { get; set; }
        [DataMember] public bool is_arithabort_on { get; set; }
        [DataMember] public bool is_concat_null_yields_null_on { get; set; }
        [DataMember] public bool is_numeric_roundabort_on { get; set; }
        [DataMember] public bool is_quoted_identifier_on { get; set; }
        [DataMember] public bool is_fulltext_enabled { get; set; }
        [DataMember] public bool is_published { get; set; }
        [DataMember] public bool is_subscribed { get; set; }
        [DataMember] public bool is_merge_published { get; set; }
        [DataMember] public bool is_distributor { get; set; }
        [DataMember] public bool is_sync_with_backup { get; set; }
        [DataMember] public bool is_broker_enabled { get; set; }
    }

    [DataContract]
    public class BackupRow
    {
        [DataMember] public string name { get; set; }
        /// <summary>
        /// Nullable, so a row without a finish date arrives as null; check HasValue before
        /// comparing it with other dates.
        /// </summary>
        [DataMember] public DateTime? finish_date { get; set; }
    }

    [DataContract]
    public class DbPermRow
    {
        /// <summary>
        /// One row per database and permission pair, so a database with several permissions appears
        /// in several rows.
        /// </summary>
        [DataMember] public string db { get; set; }
        [DataMember] public string perm { get; set; }
    }

    [DataContract]
    public class SchedulerRow
    {
        [DataMember] public int scheduler_id { get; set; }
        [DataMember] public int cpu_id { get; set; }
        [DataMember] public string status { get; set; }
        [DataMember] public bool is_online { get; set; }
        [DataMember] public int current_workers_count { get; set; }
        [DataMember] public int active_workers_count { get; set; }
        [DataMember] public int current_tasks_count { get; set; }
        [DataMember] public int work_queue_count { get; set; }
        [DataMember] public int runnable_tasks_count { get; set; }
        [DataMember] public int pending_disk_io_count { get; set; }
    }

    [DataContract]
    public class TraceRow
    {
        [DataMember] public int reader_spid { get; set; }
        [DataMember] public string login_name { get; set; }
        /// <summary>
        /// Not nullable, so an unset start_time arrives as DateTime.MinValue.
        /// </summary>
        [DataMember] public DateTime start_time { get; set; }
    }

    [DataContract]
    public class TraceFlagRow
    {
        [DataMember] public int flag { get; set; }
        [DataMember] public bool status { get; set; }
        [DataMember] public bool global { get; set; }
        [DataMember] public bool session { get; set; }
    }

    [DataContract]
    public class DbStorageRow
    {
        [DataMember] public string dbname { get; set; }
        /// <summary>
        /// size has no _mb suffix, unlike the columns after it; no unit is fixed here, so keep
        /// whatever unit the source query used.
        /// </summary>
        [DataMember] public double size { get; set; }
        [DataMember] public double unallocated_mb { get; set; }
        [DataMember] public double reserved_mb { get; set; }
        [DataMember] public double data_mb { get; set; }
        [DataMember] public double index_mb { get; set; }
        [DataMember] public double unused_mb { get; set; }
    }
}
