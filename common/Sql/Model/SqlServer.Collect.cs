/*
 * Collects a SQL Server instance's data directly: each RefreshSqlData pass opens one connection
 * and runs the readers below in a fixed order, then derives lists and refreshes the child database
 * models. Properties and permissions are read once per model, and failed jobs and default trace
 * events at most once a minute. Cumulative server values become per-second rates in two ways:
 * PerfCounterSet keeps the previous raw values in the shared _previousRaw dictionary, while
 * ApplyWaits and ApplyFileIo compare against the objects kept from the last pass. ReadCounters
 * must run before ReadFiles in a pass because it sets _passSeconds, which ReadFiles reuses.
 * GetProps, RefreshSessions, GetDbPerms, KillSession and GetBPA open their own connections and can
 * run between passes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using File = priteZaCommon.DTO.Sql.File;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Direct-mode collection: each pass reads the DMVs and catalog views and fills the same
    /// members that the service snapshot fills in service mode.
    /// </summary>
    public partial class SqlServer
    {
        private readonly Dictionary<string, long> _previousRaw = new Dictionary<string, long>();
        /// <summary>
        /// Time of the previous ReadCounters; MinValue means there was none, which makes
        /// _passSeconds 0 and every Delta 0 on the first pass.
        /// </summary>
        private DateTime _previousRawTime = DateTime.MinValue;
        /// <summary>
        /// Seconds between the last two ReadCounters calls, set there and reused by ReadFiles for
        /// its own deltas.
        /// </summary>
        private double _passSeconds;

        /// <summary>True once this model has collected its own data (direct mode).</summary>
        public bool CollectsDirectly { get; private set; }
        /// <summary>
        /// Set after the first successful property and permission read, by either the first pass or
        /// GetProps, so later passes skip both.
        /// </summary>
        private bool _propsRead;
        /// <summary>
        /// MinValue makes the first pass run the every-minute queries.
        /// </summary>
        private DateTime _lastEveryMinuteQueries = DateTime.MinValue;
        /// <summary>
        /// Highest agent history instance_id already reported; null until the first alert read
        /// records where the history ends.
        /// </summary>
        private long? _lastFailedJobId;
        /// <summary>
        /// StartTime of the newest default trace event already reported; while null the query looks
        /// back one minute.
        /// </summary>
        private DateTime? _lastTraceEventTime;

        private const string FailedJobsSql = @"
select h.instance_id Id, j.name + ' failed at ' + convert(nvarchar(19), msdb.dbo.agent_datetime(h.run_date, h.run_time), 120) Text
from msdb.dbo.sysjobhistory h join msdb.dbo.sysjobs j on j.job_id = h.job_id
where h.step_id = 0 and h.run_status = 0 and h.instance_id > @lastId";

        private const string AlertTraceEventsSql = @"
declare @file nvarchar(260) = (select path from sys.traces where is_default = 1);
select t.StartTime, e.name EventName, t.DatabaseName, t.FileName
from sys.fn_trace_gettable(@file, default) t join sys.trace_events e on e.trace_event_id = t.EventClass
where t.EventClass in (69, 92, 93, 167) and t.StartTime > isnull(@since, dateadd(minute, -1, getdate()))";

        /// <summary>
        /// Every SERVERPROPERTY value is cast to text, so the dynamic row carries strings that
        /// ReadServerProperties copies as they are. PhysicalCpus is integer division, for example
        /// 16 logical CPUs with ratio 8 give 2.
        /// </summary>
        private const string ServerPropsSql = @"
select cast(SERVERPROPERTY('MachineName') as nvarchar(128)) MachineName, cast(SERVERPROPERTY('InstanceName') as nvarchar(128)) InstanceName,
 cast(SERVERPROPERTY('ProductVersion') as nvarchar(128)) ProductVersion, cast(SERVERPROPERTY('ProductLevel') as nvarchar(128)) ProductLevel,
 cast(SERVERPROPERTY('EngineEdition') as nvarchar(128)) EngineEdition, cast(SERVERPROPERTY('Edition') as nvarchar(128)) Edition,
 cast(SERVERPROPERTY('IsClustered') as nvarchar(10)) IsClustered, cast(SERVERPROPERTY('IsIntegratedSecurityOnly') as nvarchar(10)) IsIntegratedSecurityOnly,
 cast(SERVERPROPERTY('LicenseType') as nvarchar(128)) LicenseType, cast(SERVERPROPERTY('NumLicenses') as nvarchar(20)) NumLicenses,
 cast(SERVERPROPERTY('IsFullTextInstalled') as nvarchar(10)) IsFullTextInstalled, cast(SERVERPROPERTY('Collation') as nvarchar(128)) Collation,
 cast(SERVERPROPERTY('CollationID') as nvarchar(20)) CollationId, cast(SERVERPROPERTY('ComparisonStyle') as nvarchar(20)) ComparisonStyle,
 cast(SERVERPROPERTY('BuildClrVersion') as nvarchar(128)) BuildClrVersion, cast(SERVERPROPERTY('SqlCharSet') as nvarchar(20)) SqlCharSet,
 cast(SERVERPROPERTY('SqlCharSetName') as nvarchar(128)) SqlCharSetName, cast(SERVERPROPERTY('SqlSortOrder') as nvarchar(20)) SqlSortOrderId,
 cast(SERVERPROPERTY('SqlSortOrderName') as nvarchar(128)) SqlSortOrderName, cast(SERVERPROPERTY('IsHadrEnabled') as nvarchar(10)) IsHadrEnabled,
 cast(SERVERPROPERTY('HadrManagerStatus') as nvarchar(10)) HadrManagerStatus, @@VERSION ProductDescription,
 cast(i.cpu_count / i.hyperthread_ratio as nvarchar(20)) PhysicalCpus, cast(i.hyperthread_ratio as nvarchar(20)) HyperthreadRatio,
 cast(i.cpu_count as nvarchar(20)) LogicalCpus, cast(i.max_workers_count as nvarchar(20)) ServerMaxWorkers, i.sqlserver_start_time SqlServerStartTime,
 (select cast(value_in_use as bigint) from sys.configurations where name = 'max server memory (MB)') MaxServerMb,
 (select cast(value_in_use as bigint) from sys.configurations where name = 'min server memory (MB)') MinServerMb,
 (select count(*) from sys.traces) TraceCount,
 (select count(*) from sys.traces where is_default = 1 and status = 1) DefaultTraceRunning
from sys.dm_os_sys_info i";

        /// <summary>
        /// isnull turns a NULL from the role and msdb checks into 0, so the "== 1" tests in
        /// ReadPermissions give false. MyServerPerms is a comma-separated list: FOR XML PATH
        /// concatenates ", name" items and STUFF removes the first two characters.
        /// </summary>
        private const string PermsSql = @"
select HAS_PERMS_BY_NAME(null, null, 'VIEW SERVER STATE') HasViewServerState,
 HAS_PERMS_BY_NAME(null, null, 'ALTER ANY EVENT SESSION') HasAlterAnyEventSession,
 HAS_PERMS_BY_NAME(null, null, 'VIEW ANY DATABASE') HasViewAnyDatabase,
 HAS_PERMS_BY_NAME(null, null, 'VIEW ANY DEFINITION') HasViewAnyDefinition,
 HAS_PERMS_BY_NAME(null, null, 'ALTER TRACE') HasAlterTrace,
 HAS_PERMS_BY_NAME(null, null, 'ALTER ANY CONNECTION') HasAlterAnyConnection,
 isnull(IS_SRVROLEMEMBER('sysadmin'), 0) IsSysAdmin, isnull(IS_SRVROLEMEMBER('securityadmin'), 0) IsSecurityAdmin,
 isnull(HAS_PERMS_BY_NAME('msdb.dbo.sysjobs', 'OBJECT', 'SELECT'), 0) HasSysJobs,
 case when DB_ID('ReportServer') is null then 0 else 1 end HasSsrs,
 SUSER_SNAME() LoginName,
 stuff((select ', ' + permission_name from fn_my_permissions(null, 'SERVER') for xml path('')), 1, 2, '') MyServerPerms";

        private const string CountersSql = @"
select rtrim(object_name) Obj, rtrim(counter_name) Cntr, rtrim(instance_name) Inst, cast(cntr_value as nvarchar(30)) Val, cntr_type Type
from sys.dm_os_performance_counters
where object_name like '%:General Statistics%' or object_name like '%:SQL Statistics%' or object_name like '%:Buffer Manager%'
 or object_name like '%:Memory Manager%' or object_name like '%:Access Methods%' or object_name like '%:SQL Errors%'
 or object_name like '%:Transactions%' or object_name like '%:Cursor Manager by Type%' or object_name like '%:Availability Replica%'
 or object_name like '%:Database Replica%'
 or object_name like '%:Databases%' or (object_name like '%:Locks%' and instance_name = '_Total')
 or (object_name like '%:Plan Cache%' and instance_name = '_Total') or (object_name like '%:Wait Statistics%' and instance_name = 'Waits in progress');
select m.available_physical_memory_kb / 1024.0 OsAvailableMb, m.system_memory_state_desc, p.physical_memory_in_use_kb / 1024.0 PhysicalMemoryInUseMb,
 cast(@@PACK_SENT as bigint) PackSent, cast(@@PACK_RECEIVED as bigint) PackReceived, cast(@@PACKET_ERRORS as bigint) PacketErrors,
 cast(@@CPU_BUSY as bigint) * cast(@@TIMETICKS as bigint) / 1000 CpuBusyMs
from sys.dm_os_sys_memory m cross join sys.dm_os_process_memory p";

        private const string RingBufferSql = @"
declare @ts bigint = (select ms_ticks from sys.dm_os_sys_info);
select top (@points) dateadd(ms, -1 * (@ts - [timestamp]), getdate()) EventTime,
 record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') SqlCpu,
 100 - record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int')
  - record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') OtherCpu
from (select [timestamp], convert(xml, record) record from sys.dm_os_ring_buffers
      where ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' and record like N'%<SystemHealth>%') x
order by [timestamp] desc";

        /// <summary>
        /// Every user session except this connection's own, with its running request if any; for
        /// idle sessions the request columns fall back to session values or 0 through isnull. The
        /// plan handle is hex text in CONVERT style 1.
        /// </summary>
        private const string SessionsSql = @"
select s.session_id SessionId, isnull(r.request_id, 0) RequestId, cast(isnull(r.blocking_session_id, 0) as nvarchar(10)) BlockingSpid,
 db_name(isnull(r.database_id, s.database_id)) DbName, isnull(r.status, s.status) Status, r.command Command, t.text Query,
 s.host_name Host, s.login_name Login, s.program_name Program, s.status SessionStatus, cast(s.cpu_time as bigint) SessionCpuTime,
 s.reads SessionReads, s.writes SessionWrites, cast(s.memory_usage as bigint) SessionMemUsage,
 cast(s.open_transaction_count as nvarchar(10)) SessionOpenTranCount, s.last_request_end_time LastRequestEndTime,
 cast(isnull(r.open_transaction_count, 0) as nvarchar(10)) OpenTranCount, isnull(r.start_time, s.last_request_start_time) StartTime,
 isnull(r.scheduler_id, 0) SchedulerId, cast(isnull(r.cpu_time, 0) as bigint) CpuTime, cast(isnull(r.total_elapsed_time, 0) as bigint) TotalElapsedTime,
 isnull(r.reads, 0) Reads, isnull(r.writes, 0) Writes, isnull(r.logical_reads, 0) LogicalReads, isnull(r.row_count, 0) [RowCount],
 cast(isnull(r.granted_query_memory, 0) as bigint) GrantedQueryMemory, r.wait_type WaitType, cast(isnull(r.wait_time, 0) as bigint) WaitTime,
 r.last_wait_type LastWaitType, convert(nvarchar(130), r.plan_handle, 1) PlanHandle
from sys.dm_exec_sessions s
left join sys.dm_exec_requests r on r.session_id = s.session_id
outer apply sys.dm_exec_sql_text(r.sql_handle) t
where s.is_user_process = 1 and s.session_id <> @@SPID";

        /// <summary>
        /// The wait types in the exclusion lists are dropped before percentages are taken, so
        /// PcOfAllWaitTypes is a share of the remaining types only.
        /// </summary>
        private const string WaitsSql = @"
with w as (select wait_type, wait_time_ms, signal_wait_time_ms, max_wait_time_ms, waiting_tasks_count from sys.dm_os_wait_stats
 where wait_time_ms > 0 and wait_type not like 'SLEEP%' and wait_type not like 'XE%' and wait_type not like 'BROKER%'
 and wait_type not like 'SQLTRACE%' and wait_type not like 'HADR_FILESTREAM%' and wait_type not like 'PREEMPTIVE_OS_%'
 and wait_type not in ('CLR_AUTO_EVENT', 'CLR_MANUAL_EVENT', 'LAZYWRITER_SLEEP', 'CHECKPOINT_QUEUE', 'REQUEST_FOR_DEADLOCK_SEARCH',
 'LOGMGR_QUEUE', 'ONDEMAND_TASK_QUEUE', 'DIRTY_PAGE_POLL', 'DISPATCHER_QUEUE_SEMAPHORE', 'FT_IFTS_SCHEDULER_IDLE_WAIT',
 'FT_IFTSHC_MUTEX', 'SP_SERVER_DIAGNOSTICS_SLEEP', 'QDS_PERSIST_TASK_MAIN_LOOP_SLEEP', 'QDS_CLEANUP_STALE_QUERIES_TASK_MAIN_LOOP_SLEEP',
 'WAITFOR', 'KSOURCE_WAKEUP', 'RESOURCE_QUEUE', 'SERVER_IDLE_CHECK', 'WAIT_XTP_OFFLINE_CKPT_NEW_LOG', 'CXCONSUMER'))
select wait_type WaitType, cast(100.0 * wait_time_ms / sum(wait_time_ms) over () as real) PcOfAllWaitTypes, wait_time_ms WaitTime,
 signal_wait_time_ms SignalWaitTime, max_wait_time_ms MaxWaitTime, waiting_tasks_count WaitingTasksCount
from w";

        /// <summary>
        /// Sizes are in 8 KB pages: 1280 pages * 8 / 1024.0 gives 10 MB. max_size -1 shows as
        /// Unlimited, and growth shows as a percent or as MB depending on is_percent_growth. The
        /// I/O columns are cumulative totals from sys.dm_io_virtual_file_stats.
        /// </summary>
        private const string FilesSql = @"
select f.file_id Id, f.database_id DbId, f.name Name, db_name(f.database_id) DatabaseName, f.physical_name PhysicalName,
 f.type_desc TypeDesc, f.state_desc StateDesc, f.size * 8 / 1024.0 SizeMb,
 case when f.max_size = -1 then 'Unlimited' else cast(cast(f.max_size as bigint) * 8 / 1024 as nvarchar(20)) + ' MB' end MaxSize,
 case when f.is_percent_growth = 1 then cast(f.growth as nvarchar(10)) + '%' else cast(f.growth * 8 / 1024 as nvarchar(20)) + ' MB' end Growth,
 v.io_stall_read_ms IoReadStallMs, v.io_stall_write_ms IoWriteStallMs, v.num_of_reads NumOfReads, v.num_of_writes NumOfWrites
from sys.master_files f join sys.dm_io_virtual_file_stats(null, null) v on v.database_id = f.database_id and v.file_id = f.file_id";

        /// <summary>
        /// Eight result sets that ReadDatabases reads strictly in this order, so a set added or
        /// moved here must be matched there. The backup set gives each database's last full backup
        /// ('D'), or NULL when there is none, and leaves out tempdb.
        /// </summary>
        private const string DatabasesSql = @"
select name, state_desc, user_access_desc, recovery_model_desc, collation_name, cast(compatibility_level as int) compatibility_level,
 is_in_standby, is_read_only, log_reuse_wait_desc, is_auto_shrink_on, snapshot_isolation_state_desc, is_auto_create_stats_on,
 is_auto_update_stats_on, is_auto_update_stats_async_on, is_ansi_null_default_on, is_ansi_nulls_on, is_ansi_padding_on,
 is_ansi_warnings_on, is_arithabort_on, is_concat_null_yields_null_on, is_numeric_roundabort_on, is_quoted_identifier_on,
 is_fulltext_enabled, is_published, is_subscribed, is_merge_published, is_distributor, is_sync_with_backup, is_broker_enabled
from sys.databases;
select d.name, max(b.backup_finish_date) finish_date from sys.databases d
 left join msdb.dbo.backupset b on b.database_name = d.name and b.type = 'D' where d.name <> 'tempdb' group by d.name;
select db_name(database_id) dbname, sum(size) * 8 / 1024.0 size,
 sum(case when type = 0 then size else 0 end) * 8 / 1024.0 data_mb, sum(case when type = 1 then size else 0 end) * 8 / 1024.0 unused_mb
from sys.master_files group by database_id;
select db_name(database_id) dbname, sum(user_seeks) user_seeks, sum(user_scans) user_scans, sum(user_lookups) user_lookups,
 sum(user_updates) user_updates from sys.dm_db_index_usage_stats group by database_id;
select db_name(database_id) dbname, sum(execution_count) execution_count, sum(total_physical_reads) physical_reads,
 sum(total_logical_reads) logical_reads, sum(total_logical_writes) logical_writes from sys.dm_exec_procedure_stats group by database_id;
select db_name(database_id) dbname, object_id, execution_count, total_physical_reads, total_logical_reads, total_logical_writes
from sys.dm_exec_trigger_stats;
select scheduler_id, cpu_id, status, is_online, current_workers_count, active_workers_count, current_tasks_count, work_queue_count,
 runnable_tasks_count, pending_disk_io_count from sys.dm_os_schedulers where status = 'VISIBLE ONLINE';
select t.reader_spid, s.login_name, t.start_time from sys.traces t left join sys.dm_exec_sessions s on s.session_id = t.reader_spid;";

        /// <summary>
        /// Three result sets: groups, replicas and database replica states. The ids are cast to
        /// text so that ReadAlwaysOn links them by string equality.
        /// </summary>
        private const string AlwaysOnSql = @"
select cast(g.group_id as nvarchar(36)) GroupId, g.name Name, gs.primary_replica PrimaryReplica,
 gs.primary_recovery_health_desc PrimaryRecoveryHealthDesc, gs.secondary_recovery_health_desc SecondaryRecoveryHealthDesc,
 gs.synchronization_health_desc SynchronizationHealthDesc
from sys.availability_groups g join sys.dm_hadr_availability_group_states gs on gs.group_id = g.group_id;
select cast(r.replica_id as nvarchar(36)) ReplicaId, cast(r.group_id as nvarchar(36)) GroupId, r.replica_server_name ReplicaServerName,
 r.availability_mode_desc AvailabilityMode, cast(isnull(rs.is_local, 0) as bit) IsLocal, rs.role_desc Role,
 rs.operational_state_desc OperationalState, rs.recovery_health_desc RecoveryHealth, rs.synchronization_health_desc SynchronizationHealth,
 rs.connected_state_desc ConnectedState
from sys.availability_replicas r left join sys.dm_hadr_availability_replica_states rs on rs.replica_id = r.replica_id;
select db_name(ds.database_id) Name, cast(ds.group_database_id as nvarchar(36)) GroupDatabaseId, cast(ds.replica_id as nvarchar(36)) ReplicaId,
 ds.is_local IsLocal, cast(case when rs.role = 1 then 1 else 0 end as bit) IsPrimaryReplica, ds.is_commit_participant IsCommitParticipant,
 ds.synchronization_state_desc SynchronizationState, ds.synchronization_health_desc SynchronizationHealth,
 ds.database_state_desc DatabaseState, ds.is_suspended IsSuspended, ds.suspend_reason_desc SuspendReason
from sys.dm_hadr_database_replica_states ds left join sys.dm_hadr_availability_replica_states rs on rs.replica_id = ds.replica_id;";

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        protected SqlConnection OpenConnection()
        {
            var conn = new SqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// One direct-mode pass. A failure to connect marks the server disconnected and raises
        /// ConnectivityExceptionEmitted; DataRefreshed is raised after every pass.
        /// </summary>
        public virtual async Task RefreshSqlData(bool addDataPoints = true)
        {
            // A connect failure is handled apart from later failures: it marks the server
            // disconnected and returns, and the return still passes through finally, so
            // DataRefreshed is raised for failed connections too.
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                    }
                    catch (Exception ex)
                    {
                        IsConnected = false;
                        SqlConnectionErrorMessage = ex.Message;
                        logger.Warn(ex, "Connecting to " + Name);
                        SqlErrorManager.Add(Name, ex);
                        OnConnectivityExceptionEmitted(ex);
                        return;
                    }

                    IsConnected = true;
                    CollectsDirectly = true;
                    SqlConnectionErrorMessage = null;
                    // The first pass uses the configured interval; later passes use the measured
                    // seconds since LastTimeRefreshed, rounded and at least 1. For example 14.6
                    // seconds gives 15.
                    var intervalSecs = LastTimeRefreshed == DateTime.MinValue
                        ? RefreshIntervalSecs
                        : Math.Max(1, (int)Math.Round((DateTime.Now - LastTimeRefreshed).TotalSeconds));

                    // This must come before the reads below, because IsHadrEnabled, HasSysJobs,
                    // MachineName and PerfmonInstanceName are set here and gate or feed later
                    // steps.
                    if (!_propsRead)
                    {
                        await ReadServerProperties(conn);
                        await ReadPermissions(conn);
                        _propsRead = true;
                    }

                    // Alerts are tested on the passes that run the every-minute queries.
                    ExecuteEveryMinuteQueries = (DateTime.Now - _lastEveryMinuteQueries).TotalSeconds >= 60;
                    if (ExecuteEveryMinuteQueries)
                    {
                        // The timestamp is set before the read, so a failing alert read is still
                        // retried only a minute later.
                        _lastEveryMinuteQueries = DateTime.Now;
                        await ReadAlertEvents(conn);
                    }

                    // Must stay the first per-pass reader that uses rates, since it sets
                    // _passSeconds for ReadFiles and DeadLocksSec for the deadlock test below.
                    await ReadCounters(conn);
                    await ReadRingBufferCpu(conn);
                    await ReadSessions(conn);
                    await ReadWaits(conn);
                    await ReadFiles(conn);
                    await ReadDatabases(conn);
                    // IsHadrEnabled holds the text of SERVERPROPERTY('IsHadrEnabled'), hence the
                    // comparison with "1".
                    if (IsHadrEnabled == "1")
                        await ReadAlwaysOn(conn);
                    if (HasSysJobs)
                        ActiveJobs = await Agent.ReadActiveJobs(conn, QueryTimeoutSeconds);
                    ReadWindowsCounters();
                    // Deadlock details are fetched only on passes where the counter shows
                    // deadlocks per second above 0.
                    if (DetectDeadlockDetails && DeadLocksSec > 0)
                        await Deadlocks.GetDeadLocksFromSql(QueryTimeoutSeconds);

                    // These run only after every reader succeeded; ProcessIndexActivity uses the
                    // measured interval, and RefreshData passes the new server data on to the
                    // child databases.
                    RefreshCounter++;
                    ProcessIndexActivity(intervalSecs);
                    UpdateLists(addDataPoints);
                    RefreshData();
                    ErrorMessage = null;
                }
            }
            catch (Exception ex)
            {
                // A failure after connecting leaves IsConnected true and records the error in
                // ErrorMessage, the error manager and ExceptionEmitted.
                ErrorMessage = ex.Message;
                logger.Error(ex, "RefreshSqlData for " + Name);
                SqlErrorManager.Add(Name, ex);
                OnExceptionEmitted(ex);
            }
            finally
            {
                OnDataRefreshed(EventArgs.Empty);
            }
        }

        /// <summary>
        /// The failed jobs (agent history after the last one seen; the first pass only notes where
        /// the history ends) and the default trace events that the event triggers test, each only
        /// while its switch is on.
        /// </summary>
        private async Task ReadAlertEvents(SqlConnection conn)
        {
            try
            {
                // Both results are reset to null first, so consumers see no events from an earlier
                // minute when a switch is off or a read fails.
                FailedJobs = null;
                if (IncludeQueryFailedJobs && HasSysJobs)
                {
                    if (_lastFailedJobId == null)
                        _lastFailedJobId = await conn.ExecuteScalarAsync<long?>("select max(instance_id) from msdb.dbo.sysjobhistory", commandTimeout: QueryTimeoutSeconds) ?? 0;
                    var failed = (await conn.QueryAsync<(long Id, string Text)>(FailedJobsSql, new { lastId = _lastFailedJobId }, commandTimeout: QueryTimeoutSeconds)).ToList();
                    if (failed.Count > 0)
                        _lastFailedJobId = failed.Max(x => x.Id);
                    FailedJobs = failed.Select(x => x.Text).ToList();
                }

                DefaultTraceEvents = null;
                if (IncludeDefaultTrace && DefaultTraceRunning)
                {
                    DefaultTraceEvents = (await conn.QueryAsync<DefaultTraceEvent>(AlertTraceEventsSql, new { since = _lastTraceEventTime },
                        commandTimeout: QueryTimeoutSeconds)).ToList();
                    if (DefaultTraceEvents.Count > 0)
                        _lastTraceEventTime = DefaultTraceEvents.Max(x => x.StartTime);
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, so the rest of the pass continues without these
                // alerts.
                logger.Warn(ex, "Reading failed jobs and default trace events of " + Name);
            }
        }

        /// <summary>
        /// Samples the host's disk and processor counters once they are connected (or asked for
        /// through IncludeDriveCounters). A host without reachable counters just has none.
        /// </summary>
        private void ReadWindowsCounters()
        {
            try
            {
                // Created once, with the machine and perfmon instance names read from the server
                // properties.
                if (PerfmonCounters == null)
                    PerfmonCounters = new SqlServerCounters(MachineName, PerfmonInstanceName);
                // Connecting is retried on every pass while not connected, but only when drive
                // counters are asked for.
                if (!PerfmonCounters.ServerCountersConnected && IncludeDriveCounters)
                    PerfmonCounters.ConnectCounters(ProductYear);
                if (!PerfmonCounters.ServerCountersConnected)
                    return;
                PerfmonCounters.ReadCounters();
                PerfmonServerCountersConnected = true;
                LogicalDriveCounters = PerfmonCounters.LogicalDrives.Cast<DriveCounters>().ToList();
                PhysicalDriveCounters = PerfmonCounters.PhysicalDrives.Cast<DriveCounters>().ToList();
                CpuCores = PerfmonCounters.Cores;
            }
            catch (Exception ex)
            {
                // A failing host counter read only marks perfmon as disconnected; the SQL data of
                // the pass is kept.
                PerfmonServerCountersConnected = false;
                logger.Warn(ex, "Windows counters of " + MachineName);
            }
        }

        /// <summary>Reads the instance's properties (SERVERPROPERTY, sys.dm_os_sys_info, sys.configurations).</summary>
        public void GetProps()
        {
            // Blocks on the async readers with GetAwaiter().GetResult(), so their exceptions reach
            // the caller unwrapped; setting _propsRead makes the next pass skip both reads.
            using (var conn = OpenConnection())
            {
                ReadServerProperties(conn).GetAwaiter().GetResult();
                ReadPermissions(conn).GetAwaiter().GetResult();
                _propsRead = true;
            }
        }

        private async Task ReadServerProperties(SqlConnection conn)
        {
            // QueryFirstAsync returns a dynamic row, so each assignment below relies on the column
            // aliases in ServerPropsSql.
            var p = await conn.QueryFirstAsync(ServerPropsSql, commandTimeout: QueryTimeoutSeconds);
            MachineName = p.MachineName;
            // The default instance has no InstanceName property, so null is mapped to MSSQLSERVER.
            InstanceName = p.InstanceName ?? "MSSQLSERVER";
            ProductVersion = p.ProductVersion;
            ProductLevel = p.ProductLevel;
            ProductDescription = p.ProductDescription;
            EngineEdition = p.EngineEdition;
            Edition = p.Edition;
            ProductEdition = p.Edition;
            IsClustered = p.IsClustered;
            IsIntegratedSecurityOnly = p.IsIntegratedSecurityOnly;
            LicenseType = p.LicenseType;
            NumLicenses = p.NumLicenses;
            IsFullTextInstalled = p.IsFullTextInstalled;
            Collation = p.Collation;
            CollationId = p.CollationId;
            ComparisonStyle = p.ComparisonStyle;
            BuildClrVersion = p.BuildClrVersion;
            SqlCharSet = p.SqlCharSet;
            SqlCharSetName = p.SqlCharSetName;
            SqlSortOrderId = p.SqlSortOrderId;
            SqlSortOrderName = p.SqlSortOrderName;
            IsHadrEnabled = p.IsHadrEnabled;
            HadrManagerStatus = p.HadrManagerStatus;
            PhysicalCpus = p.PhysicalCpus;
            HyperthreadRatio = p.HyperthreadRatio;
            LogicalCpus = p.LogicalCpus;
            ServerMaxWorkers = p.ServerMaxWorkers;
            SqlServerStartTime = p.SqlServerStartTime;
            MaxServerMb = p.MaxServerMb ?? 0;
            MinServerMb = p.MinServerMb ?? 0;
            TraceCount = p.TraceCount;
            DefaultTraceRunning = p.DefaultTraceRunning > 0;
            ProductYear = ProductYearFromVersion(ProductVersion);
            ProductName = "SQL Server " + (ProductYear > 0 ? ProductYear.ToString() : ProductVersion);
            // A preset perfmon name is kept; otherwise the default instance uses "SQLServer" and a
            // named one "MSSQL$" plus its name, for example "MSSQL$SALES".
            if (string.IsNullOrEmpty(PerfmonInstanceName))
                PerfmonInstanceName = InstanceName == "MSSQLSERVER" ? "SQLServer" : "MSSQL$" + InstanceName;
            InstanceName = InstanceName.Trim();

            // sys.dm_os_host_info is queried only for versions mapped to 2017 or later; when it
            // returns no row the three host values become null.
            if (ProductYear >= 2017)
            {
                var host = await conn.QueryFirstOrDefaultAsync(
                    "select host_platform, host_distribution, host_release from sys.dm_os_host_info", commandTimeout: QueryTimeoutSeconds);
                HostOsPlatform = host?.host_platform;
                HostOsDistribution = host?.host_distribution;
                HostOsRelease = host?.host_release;
            }

            try
            {
                IsAgentRunning = await conn.ExecuteScalarAsync<string>(
                    "select top 1 status_desc from sys.dm_server_services where servicename like 'SQL Server Agent%'",
                    commandTimeout: QueryTimeoutSeconds);
            }
            catch (SqlException ex)
            {
                logger.Debug(ex, "sys.dm_server_services");
            }
        }

        /// <summary>The release year of a product version: 16.x is 2022, 15.x 2019, 14.x 2017 and so on.</summary>
        public static int ProductYearFromVersion(string productVersion)
        {
            // Only the major number before the first dot counts: "15.0.4153.1" gives 15, mapped to
            // 2019. An empty or non-numeric version gives 0.
            if (string.IsNullOrEmpty(productVersion) || !int.TryParse(productVersion.Split('.')[0], out var major))
                return 0;
            switch (major)
            {
                case 9: return 2005;
                case 10: return productVersion.StartsWith("10.5") ? 2008 : 2008;
                case 11: return 2012;
                case 12: return 2014;
                case 13: return 2016;
                case 14: return 2017;
                case 15: return 2019;
                case 16: return 2022;
                // Majors above 16 step by three years, so 17 gives 2025; unknown majors below 9
                // give 0.
                default: return major > 16 ? 2022 + (major - 16) * 3 : 0;
            }
        }

        private async Task ReadPermissions(SqlConnection conn)
        {
            var p = await conn.QueryFirstAsync(PermsSql, commandTimeout: QueryTimeoutSeconds);
            bool sysadmin = p.IsSysAdmin == 1;
            HasViewServerState = p.HasViewServerState == 1;
            HasAlterAnyEventSession = p.HasAlterAnyEventSession == 1;
            HasViewAnyDatabase = p.HasViewAnyDatabase == 1;
            HasViewAnyDefinition = p.HasViewAnyDefinition == 1;
            HasAlterTrace = p.HasAlterTrace == 1;
            HasAlterAnyConnection = p.HasAlterAnyConnection == 1;
            // Reading the error log is assumed for sysadmin or securityadmin members only.
            HasReadErrorLog = sysadmin || p.IsSecurityAdmin == 1;
            HasSysJobs = p.HasSysJobs == 1;
            HasSsrs = p.HasSsrs == 1;
            MyServerPerms = p.MyServerPerms;
            // A user name already set is kept; the login name from the server fills it only when
            // empty.
            UserName = string.IsNullOrEmpty(UserName) ? (string)p.LoginName : UserName;
            // The first matching level wins: sysadmin, then VIEW SERVER STATE, then Limited.
            AccessLevel = sysadmin ? "sysadmin" : HasViewServerState ? "VIEW SERVER STATE" : "Limited";
        }

        private async Task ReadCounters(SqlConnection conn)
        {
            List<PCntr> counters;
            dynamic mem;
            // Both result sets are read inside the using block, before the reader is disposed.
            using (var multi = await conn.QueryMultipleAsync(CountersSql, commandTimeout: QueryTimeoutSeconds))
            {
                counters = (await multi.ReadAsync<PCntr>()).ToList();
                mem = await multi.ReadFirstAsync();
            }

            // Both lists are locked while they are cleared and refilled, so other threads never
            // see them half filled. Objects containing ":Databases" or ":Database Replica" go to
            // the database list, all others to the server list.
            lock (ServerPerfCountersList)
            {
                lock (DatabasePerfCountersList)
                {
                    ServerPerfCountersList.Clear();
                    DatabasePerfCountersList.Clear();
                    foreach (var c in counters)
                    {
                        if (c.Obj.Contains(":Databases") || c.Obj.Contains(":Database Replica"))
                            DatabasePerfCountersList.Add(c);
                        else
                            ServerPerfCountersList.Add(c);
                    }
                }
            }

            var now = DateTime.Now;
            // Computed before the PerfCounterSet is built so that per-second counters divide by
            // the real time between passes.
            _passSeconds = _previousRawTime == DateTime.MinValue ? 0 : (now - _previousRawTime).TotalSeconds;
            var counterSet = new PerfCounterSet(counters, _previousRaw, _passSeconds);

            UserConnections = counterSet.Value("General Statistics", "User Connections");
            LogicalConnections = counterSet.Value("General Statistics", "Logical Connections");
            TransactionsGS = counterSet.Value("General Statistics", "Transactions");
            ProcessesBlocked = counterSet.Value("General Statistics", "Processes blocked");
            ActiveTempTables = counterSet.Value("General Statistics", "Active Temp Tables");
            BatchRequestsSec = counterSet.Value("SQL Statistics", "Batch Requests/sec");
            SQLCompilationsSec = counterSet.Value("SQL Statistics", "SQL Compilations/sec");
            SQLReCompilationsSec = counterSet.Value("SQL Statistics", "SQL Re-Compilations/sec");
            BufferPageLookupsSec = counterSet.Value("Buffer Manager", "Page lookups/sec");
            BufferLazyWritesSec = counterSet.Value("Buffer Manager", "Lazy writes/sec");
            BufferReadaheadPagesSec = counterSet.Value("Buffer Manager", "Readahead pages/sec");
            BufferPagePhysicalReadsSec = counterSet.Value("Buffer Manager", "Page reads/sec");
            BufferPagePhysicalWritesSec = counterSet.Value("Buffer Manager", "Page writes/sec");
            BufferCacheHitRatio = counterSet.Value("Buffer Manager", "Buffer cache hit ratio");
            BufferPageLifeExpectancy = counterSet.Value("Buffer Manager", "Page life expectancy");
            FreeListStallsSec = counterSet.Value("Buffer Manager", "Free list stalls/sec");
            BufferTargetPages = counterSet.Value("Buffer Manager", "Target pages");
            BufferDatabasePages = counterSet.Value("Buffer Manager", "Database pages");
            // Memory Manager reports KB and the Buffer properties count 8 KB pages: 81,920 KB / 8
            // gives 10,240 pages.
            BufferFreePages = counterSet.Value("Memory Manager", "Free Memory (KB)") / 8;
            BufferStolenPages = counterSet.Value("Memory Manager", "Stolen Server Memory (KB)") / 8;
            BufferReservedPages = counterSet.Value("Memory Manager", "Reserved Server Memory (KB)") / 8;
            BufferTotalPages = counterSet.Value("Memory Manager", "Total Server Memory (KB)") / 8;
            ConnectionMemoryKB = counterSet.Value("Memory Manager", "Connection Memory (KB)");
            GrantedWorkspaceMemoryKB = counterSet.Value("Memory Manager", "Granted Workspace Memory (KB)");
            LockMemoryKB = counterSet.Value("Memory Manager", "Lock Memory (KB)");
            MaximumWorkspaceMemoryKB = counterSet.Value("Memory Manager", "Maximum Workspace Memory (KB)");
            OptimizerMemoryKB = counterSet.Value("Memory Manager", "Optimizer Memory (KB)");
            SQLCacheMemoryKB = counterSet.Value("Memory Manager", "SQL Cache Memory (KB)");
            InstanceTargetKB = counterSet.Value("Memory Manager", "Target Server Memory (KB)");
            InstanceTotalKB = counterSet.Value("Memory Manager", "Total Server Memory (KB)");
            MemoryGrantsPending = counterSet.Value("Memory Manager", "Memory Grants Pending");
            MemoryGrantsOutstanding = counterSet.Value("Memory Manager", "Memory Grants Outstanding");
            DataFilesSizeKb = (float)counterSet.Value("Databases", "Data File(s) Size (KB)", "_Total");
            LogFilesSizeKb = counterSet.Value("Databases", "Log File(s) Size (KB)", "_Total");
            LogFilesUsedSizeKb = counterSet.Value("Databases", "Log File(s) Used Size (KB)", "_Total");
            PercentLogUsed = counterSet.Value("Databases", "Percent Log Used", "_Total");
            ActiveTransactions = counterSet.Value("Databases", "Active Transactions", "_Total");
            TransactionsSec = counterSet.Value("Databases", "Transactions/sec", "_Total");
            WriteTransactionsSec = counterSet.Value("Databases", "Write Transactions/sec", "_Total");
            LogCacheReadsSec = counterSet.Value("Databases", "Log Cache Reads/sec", "_Total");
            BulkCopyRowsSec = counterSet.Value("Databases", "Bulk Copy Rows/sec", "_Total");
            BulkCopyThroughputSec = counterSet.Value("Databases", "Bulk Copy Throughput/sec", "_Total");
            BackupRestoreThroughputSec = counterSet.Value("Databases", "Backup/Restore Throughput/sec", "_Total");
            // Bytes per second divided by 1,048,576 give MB per second.
            ShrinkDataMovementMBytesSec = counterSet.Value("Databases", "Shrink Data Movement Bytes/sec", "_Total") / 1048576d;
            LogFlushesSec = counterSet.Value("Databases", "Log Flushes/sec", "_Total");
            LogBytesFlushedSec = counterSet.Value("Databases", "Log Bytes Flushed/sec", "_Total");
            LogFlushWaitsSec = counterSet.Value("Databases", "Log Flush Waits/sec", "_Total");
            LogFlushWaitTime = counterSet.Value("Databases", "Log Flush Wait Time", "_Total");
            LogTruncations = counterSet.Value("Databases", "Log Truncations", "_Total");
            LogGrowths = counterSet.Value("Databases", "Log Growths", "_Total");
            LogShrinks = counterSet.Value("Databases", "Log Shrinks", "_Total");
            FullScansSec = counterSet.Value("Access Methods", "Full Scans/sec");
            RangeScansSec = counterSet.Value("Access Methods", "Range Scans/sec");
            ProbeScansSec = counterSet.Value("Access Methods", "Probe Scans/sec");
            IndexSearchesSec = counterSet.Value("Access Methods", "Index Searches/sec");
            FreeSpaceScansSec = counterSet.Value("Access Methods", "FreeSpace Scans/sec");
            PagesAllocatedSec = counterSet.Value("Access Methods", "Pages Allocated/sec");
            ExtentsAllocatedSec = counterSet.Value("Access Methods", "Extents Allocated/sec");
            MixedPageAllocationsSec = counterSet.Value("Access Methods", "Mixed page allocations/sec");
            ExtentDeallocationsSec = counterSet.Value("Access Methods", "Extent Deallocations/sec");
            PageDeallocationsSec = counterSet.Value("Access Methods", "Page Deallocations/sec");
            PageSplitsSec = counterSet.Value("Access Methods", "Page Splits/sec");
            TableLockEscalationsSec = counterSet.Value("Access Methods", "Table Lock Escalations/sec");
            PageCompressionAttemptsSec = counterSet.Value("Access Methods", "Page compression attempts/sec");
            PagesCompressedSec = counterSet.Value("Access Methods", "Pages compressed/sec");
            LockRequestsSec = counterSet.Value("Locks", "Lock Requests/sec");
            LockTimeoutsSec = counterSet.Value("Locks", "Lock Timeouts/sec");
            LockWaitsSec = counterSet.Value("Locks", "Lock Waits/sec");
            LockWaitTime = counterSet.Value("Locks", "Lock Wait Time (ms)");
            LockAvgWaitTimeMs = counterSet.Value("Locks", "Average Wait Time (ms)");
            // Raw is used here, so the base is the counter's unconverted value.
            LockAvgWaitTimeBase = counterSet.Raw("Locks", "Average Wait Time Base");
            DeadLocksSec = counterSet.Value("Locks", "Number of Deadlocks/sec");
            PlanCacheHitRatio = counterSet.Value("Plan Cache", "Cache Hit Ratio");
            PlanCachePages = counterSet.Value("Plan Cache", "Cache Pages");
            PlanCacheObjects = counterSet.Value("Plan Cache", "Cache Object Counts");
            PlanCacheObjectsInUse = counterSet.Value("Plan Cache", "Cache Objects in use");
            ErrorsSecTotal = counterSet.Value("SQL Errors", "Errors/sec", "_Total");
            // The float copy carries the same value as ErrorsSecTotal.
            ErrorsSec = (float)ErrorsSecTotal;
            ErrorsSecDBOffline = counterSet.Value("SQL Errors", "Errors/sec", "DB Offline Errors");
            ErrorsSecKillConnection = counterSet.Value("SQL Errors", "Errors/sec", "Kill Connection Errors");
            ErrorsSecUser = counterSet.Value("SQL Errors", "Errors/sec", "User Errors");
            ErrorsSecInfo = counterSet.Value("SQL Errors", "Errors/sec", "Info Errors");
            Transactions = counterSet.Value("Transactions", "Transactions");
            LongestTransactionRunningTime = counterSet.Value("Transactions", "Longest Transaction Running Time");
            FreeSpaceInTempdbKB = counterSet.Value("Transactions", "Free Space in tempdb (KB)");
            LockWaits = counterSet.Value("Wait Statistics", "Lock waits");
            MemoryGrantQueueWaits = counterSet.Value("Wait Statistics", "Memory grant queue waits");
            LogWriteWaits = counterSet.Value("Wait Statistics", "Log write waits");
            LogBufferWaits = counterSet.Value("Wait Statistics", "Log buffer waits");
            NetworkIOWaits = counterSet.Value("Wait Statistics", "Network IO waits");
            PageLatchWaits = counterSet.Value("Wait Statistics", "Page latch waits");
            NonPageLatchWaits = counterSet.Value("Wait Statistics", "Non-Page latch waits");
            WaitsForWorker = counterSet.Value("Wait Statistics", "Wait for the worker");
            CursorsKB = (long)counterSet.Value("Cursor Manager by Type", "Cursor memory usage", "_Total");

            OsAvailableMb = (double)mem.OsAvailableMb;
            PhysicalMemoryInUseMb = (double)mem.PhysicalMemoryInUseMb;
            SystemMemoryStateDesc = mem.system_memory_state_desc;
            SystemMemoryStateDescShort = ShortMemoryState(SystemMemoryStateDesc);
            // The @@ values are cumulative since the instance started, so Delta turns them into
            // per-second rates over _passSeconds.
            TotalPacketsSent = (float)counterSet.Delta("@@PACK_SENT", (long)mem.PackSent);
            TotalPacketsReceived = (float)counterSet.Delta("@@PACK_RECEIVED", (long)mem.PackReceived);
            TotalPacketErrors = (float)counterSet.Delta("@@PACKET_ERRORS", (long)mem.PacketErrors);
            TotalCpuMs = (float)counterSet.Delta("@@CPU_BUSY", (long)mem.CpuBusyMs);
            // Set last, after every Delta of this pass has used the previous time.
            _previousRawTime = now;
        }

        /// <summary>"Available physical memory is high" gives "High", and so on; other text is kept.</summary>
        public static string ShortMemoryState(string desc)
        {
            // Null or empty text is returned unchanged. "is high" and "is low" are tested before
            // the looser "steady" and "transition" matches.
            if (string.IsNullOrEmpty(desc))
                return desc;
            if (desc.IndexOf("is high", StringComparison.OrdinalIgnoreCase) >= 0)
                return "High";
            if (desc.IndexOf("is low", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Low";
            if (desc.IndexOf("steady", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Steady";
            if (desc.IndexOf("transition", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Transitioning";
            return desc;
        }

        private async Task ReadRingBufferCpu(SqlConnection conn)
        {
            // The query returns the newest 60 points, newest first; they are sorted oldest first
            // for the charts.
            var rows = (await conn.QueryAsync(RingBufferSql, new { points = 60 }, commandTimeout: QueryTimeoutSeconds))
                .OrderBy(r => (DateTime)r.EventTime).ToList();
            ListRingBufferSqlCpu.Clear();
            ListRingBufferOtherCpu.Clear();
            foreach (var r in rows)
            {
                DateTime t = r.EventTime;
                ListRingBufferSqlCpu.Add(new KeyValuePair<DateTime, double>(t, (int)r.SqlCpu));
                // OtherCpu can come out negative from the subtraction in the query, so it is
                // clamped at 0.
                ListRingBufferOtherCpu.Add(new KeyValuePair<DateTime, double>(t, Math.Max(0, (int)r.OtherCpu)));
            }

            // Sets the CPU values from the lists just filled, so it must follow them.
            SetCpuVarsFromRingBuffer();
        }

        /// <summary>Re-reads the sessions and their requests and rebuilds the blocking lists.</summary>
        public async Task RefreshSessions()
        {
            // Uses its own connection, so it can run between collection passes.
            using (var conn = new SqlConnection(ConnectionString))
            {
                await conn.OpenAsync();
                await ReadSessions(conn);
            }
        }

        private async Task ReadSessions(SqlConnection conn)
        {
            var list = (await conn.QueryAsync<SessionRequest>(SessionsSql, commandTimeout: QueryTimeoutSeconds)).ToList();
            if (!IncludeMiniDbaSessions)
                list.RemoveAll(x => x.Program == new SqlConnectionStringBuilder(ConnectionString).ApplicationName);
            // The shared list is replaced under its lock, and the blocking lists are then rebuilt
            // from it.
            lock (SessionRequests)
            {
                SessionRequests.Clear();
                foreach (var s in list)
                    SessionRequests.Add(s);
            }

            BuildRequestsFromMainList();
        }

        private async Task ReadWaits(SqlConnection conn)
        {
            var fresh = (await conn.QueryAsync<WaitTotal>(WaitsSql, commandTimeout: QueryTimeoutSeconds)).ToList();
            ApplyWaits(fresh);
        }

        /// <summary>
        /// Merges cumulative wait totals: ListTotalWaits takes the new totals, ListCurrentWaits
        /// the increases since the previous pass (largest first) and ListAccumulatingWaits adds
        /// them up. Totals that went down (restart or cleared stats) reset all three lists.
        /// </summary>
        public void ApplyWaits(List<WaitTotal> fresh)
        {
            // An empty or missing result keeps all three lists as they were and sets
            // WaitsBeingSkipped.
            if (fresh == null || fresh.Count == 0)
            {
                WaitsBeingSkipped = true;
                return;
            }

            WaitsBeingSkipped = false;
            float sum = fresh.Sum(x => (float)x.WaitTime);
            var changes = new List<WaitChange>();
            var restarted = false;
            foreach (var w in fresh)
            {
                // The percentage is of the wait types in this result only; with a sum of 0 every
                // share is 0.
                w.PcOfMonitoredWaitTypes = sum > 0 ? w.WaitTime / sum * 100 : 0;
                var existing = ListTotalWaits.FirstOrDefault(x => x.WaitType == w.WaitType);
                if (existing == null)
                {
                    // A wait type seen for the first time is stored as is and counts as changed,
                    // but adds nothing to the current or accumulating lists.
                    w.CalcTotals();
                    w.HasChanged = true;
                    ListTotalWaits.Add(w);
                    continue;
                }

                // Example: a type at 1000 ms that now shows 1600 ms gives 600 ms, which goes into
                // ListCurrentWaits and is added to its ListAccumulatingWaits entry.
                var dif = w.WaitTime - existing.WaitTime;
                // A total that went down means the statistics started over, so the loop stops and
                // all lists are reset below; the next pass then adds every type as new.
                if (dif < 0)
                {
                    restarted = true;
                    break;
                }

                existing.HasChanged = dif > 0;
                if (dif > 0)
                {
                    changes.Add(new WaitChange { WaitType = w.WaitType, WaitTime = dif });
                    var acc = ListAccumulatingWaits.FirstOrDefault(x => x.WaitType == w.WaitType);
                    if (acc != null)
                        acc.WaitTime += dif;
                    else
                        ListAccumulatingWaits.Add(new WaitChange { WaitType = w.WaitType, WaitTime = dif });
                }

                existing.WaitTime = w.WaitTime;
                existing.SignalWaitTime = w.SignalWaitTime;
                existing.MaxWaitTime = w.MaxWaitTime;
                existing.WaitingTasksCount = w.WaitingTasksCount;
                existing.PcOfAllWaitTypes = w.PcOfAllWaitTypes;
                existing.PcOfMonitoredWaitTypes = w.PcOfMonitoredWaitTypes;
                existing.CalcTotals();
            }

            // Cleared in both branches, so after a reset there are no current waits until the next
            // pass.
            ListCurrentWaits.Clear();
            if (restarted)
            {
                ListTotalWaits.Clear();
                ListAccumulatingWaits.Clear();
                return;
            }

            // Largest increase first.
            foreach (var c in changes.OrderByDescending(x => x.WaitTime))
                ListCurrentWaits.Add(c);
        }

        private async Task ReadFiles(SqlConnection conn)
        {
            // File is the DTO type aliased at the top, not System.IO.File.
            var fresh = (await conn.QueryAsync<File>(FilesSql, commandTimeout: QueryTimeoutSeconds)).ToList();
            long reads = 0, writes = 0;
            foreach (var f in fresh)
            {
                reads += f.NumOfReads;
                writes += f.NumOfWrites;
            }

            // The empty counter list is used only for Delta, which shares _previousRaw and
            // _passSeconds with ReadCounters, so file reads and writes get rates over the same
            // interval.
            var counterSet = new PerfCounterSet(new List<PCntr>(), _previousRaw, _passSeconds);
            TotalReads = counterSet.Delta("file reads", reads);
            TotalWrites = counterSet.Delta("file writes", writes);
            ApplyFileIo(fresh);
            // ServerFiles holds this pass's rows, while Files keeps the long-lived objects that
            // carry history.
            ServerFiles = fresh;
        }

        /// <summary>
        /// Merges cumulative file I/O into Files: per-second rates over RefreshIntervalSecs and the
        /// stall per read and per write. A file seen for the first time only records its totals.
        /// </summary>
        public void ApplyFileIo(List<File> fresh)
        {
            foreach (var f in fresh)
            {
                f.IoStallMs = f.IoReadStallMs + f.IoWriteStallMs;
                // A file without reads divides by 1 instead of 0, so its average stall is its
                // whole stall time.
                f.AvgReadStallMs = f.IoReadStallMs / (f.NumOfReads == 0 ? 1 : f.NumOfReads);
                f.AvgWriteStallMs = f.IoWriteStallMs / (f.NumOfWrites == 0 ? 1 : f.NumOfWrites);
                f.TotalIo = f.NumOfReads + f.NumOfWrites;
                // Files are matched by file id and database id together, since file ids repeat
                // across databases.
                var existing = Files.FirstOrDefault(x => x.Id == f.Id && x.DbId == f.DbId);
                if (existing == null)
                {
                    // A new file only records its totals, because no earlier totals exist to take
                    // rates from.
                    lock (Files)
                        Files.Add(f);
                    continue;
                }

                // Rates divide by the configured RefreshIntervalSecs rather than the measured
                // time. Example: reads from 1000 to 1300 with 15 seconds give 20 per second; read
                // stall from 300 to 600 ms gives 20 ms per second; the current stall is then 20 /
                // 20 = 1 ms per read.
                existing.IoReadStallMsChange = (float)(f.IoReadStallMs - existing.IoReadStallMs) / RefreshIntervalSecs;
                existing.IoWriteStallMsChange = (float)(f.IoWriteStallMs - existing.IoWriteStallMs) / RefreshIntervalSecs;
                existing.NumOfReadsChange = (float)(f.NumOfReads - existing.NumOfReads) / RefreshIntervalSecs;
                existing.NumOfWritesChange = (float)(f.NumOfWrites - existing.NumOfWrites) / RefreshIntervalSecs;
                existing.IoReadStallCurrent = existing.NumOfReadsChange > 0 ? existing.IoReadStallMsChange / existing.NumOfReadsChange : 0;
                existing.IoWriteStallCurrent = existing.NumOfWritesChange > 0 ? existing.IoWriteStallMsChange / existing.NumOfWritesChange : 0;
                existing.IoReadStallMs = f.IoReadStallMs;
                existing.IoWriteStallMs = f.IoWriteStallMs;
                existing.IoStallMs = f.IoStallMs;
                existing.NumOfReads = f.NumOfReads;
                existing.NumOfWrites = f.NumOfWrites;
                existing.AvgReadStallMs = f.AvgReadStallMs;
                existing.AvgWriteStallMs = f.AvgWriteStallMs;
                existing.TotalIo = f.TotalIo;
                existing.SizeMb = f.SizeMb;
                existing.StateDesc = f.StateDesc;
                existing.MaxSize = f.MaxSize;
                existing.Growth = f.Growth;
                // The existing object is updated in place so that its history queues continue
                // across passes.
                var now = DateTime.Now;
                Enqueue(existing.ListReads, now, existing.NumOfReadsChange);
                Enqueue(existing.ListWrites, now, existing.NumOfWritesChange);
                Enqueue(existing.ListReadStalls, now, existing.IoReadStallCurrent);
                Enqueue(existing.ListWriteStalls, now, existing.IoWriteStallCurrent);
            }
        }

        /// <summary>
        /// Keeps at most CollectionDataPoints entries by dropping the oldest.
        /// </summary>
        private void Enqueue(Queue<KeyValuePair<DateTime, float>> queue, DateTime time, float value)
        {
            queue.Enqueue(new KeyValuePair<DateTime, float>(time, value));
            while (queue.Count > CollectionDataPoints)
                queue.Dequeue();
        }

        private async Task ReadDatabases(SqlConnection conn)
        {
            using (var multi = await conn.QueryMultipleAsync(DatabasesSql, commandTimeout: QueryTimeoutSeconds))
            {
                // The sets must be read in the order DatabasesSql returns them, since each read
                // takes the next result set.
                var props = (await multi.ReadAsync<DbPropertiesRow>()).ToList();
                var backups = await multi.ReadAsync<BackupRow>();
                var storage = await multi.ReadAsync<DbStorageRow>();
                var indexActs = await multi.ReadAsync<DbIndexActivityRow>();
                var procActs = await multi.ReadAsync<DbProcedureActivityRow>();
                var trigActs = await multi.ReadAsync<DbTriggerActivityRow>();
                var scheds = await multi.ReadAsync<SchedulerRow>();
                var traces = await multi.ReadAsync<TraceRow>();

                FillTable(DbProperties, props, p => new object[]
                {
                    p.name, p.state_desc, p.user_access_desc, p.recovery_model_desc, p.collation_name, p.compatibility_level,
                    p.is_in_standby, p.is_read_only, p.log_reuse_wait_desc, p.is_auto_shrink_on, p.snapshot_isolation_state_desc,
                    p.is_auto_create_stats_on, p.is_auto_update_stats_on, p.is_auto_update_stats_async_on, p.is_ansi_null_default_on,
                    p.is_ansi_nulls_on, p.is_ansi_padding_on, p.is_ansi_warnings_on, p.is_arithabort_on,
                    p.is_concat_null_yields_null_on, p.is_numeric_roundabort_on, p.is_quoted_identifier_on, p.is_fulltext_enabled,
                    p.is_published, p.is_subscribed, p.is_merge_published, p.is_distributor, p.is_sync_with_backup, p.is_broker_enabled
                });
                // Backups is locked while refilled, because other code reads it under the same
                // lock.
                lock (Backups)
                    FillTable(Backups, backups, b => new object[] { b.name, (object)b.finish_date ?? DBNull.Value });
                // The zeros fill the table columns that this query does not compute.
                FillTable(DbStorage, storage, s => new object[] { s.dbname, s.size, 0d, s.size, s.data_mb, 0d, s.unused_mb });
                FillTable(DbIndexActivity, indexActs, a => new object[] { a.dbname, a.user_seeks, a.user_scans, a.user_lookups, a.user_updates });
                FillTable(DbProcedureActivity, procActs, a => new object[] { a.dbname, a.execution_count, a.physical_reads, a.logical_reads, a.logical_writes });
                FillTable(DbTriggerActivity, trigActs, a => new object[]
                    { a.dbname, a.object_id, a.execution_count, a.total_physical_reads, a.total_logical_reads, a.total_logical_writes });
                FillTable(Schedulers, scheds, s => new object[]
                {
                    s.scheduler_id, s.cpu_id, s.status, s.is_online, s.current_workers_count, s.active_workers_count,
                    s.current_tasks_count, s.work_queue_count, s.runnable_tasks_count, s.pending_disk_io_count
                });
                lock (Traces)
                {
                    FillTable(Traces, traces, t => new object[] { t.reader_spid, t.login_name, t.start_time });
                    // TraceCount, first read from the server properties, is replaced on each pass
                    // by the number of traces found now.
                    TraceCount = Traces.Rows.Count;
                }

            }
        }

        /// <summary>
        /// Clears the table, then adds one row per item; the array order must match the column
        /// order of the table as it was created.
        /// </summary>
        private static void FillTable<T>(DataTable table, IEnumerable<T> rows, Func<T, object[]> values)
        {
            table.Clear();
            foreach (var r in rows)
                table.Rows.Add(values(r));
        }

        /// <summary>Adds a SqlDb for each online database in DbProperties and drops those that are gone.</summary>
        public void SyncChildDbs()
        {
            var current = OnlineDbNames();
            // With no online database known, for example before DbProperties is first filled,
            // nothing is removed.
            if (current.Count == 0)
                return;
            // Locks are taken in the order ChildDbsLock, then ChildSqlDbs.
            lock (ChildDbsLock)
            lock (ChildSqlDbs)
            {
                // Databases that are gone or not online are dropped, and each online database
                // without a model gets one from CreateSqlDb.
                ChildSqlDbs.RemoveAll(db => !current.Contains(db.Name));
                foreach (var name in current.Where(n => ChildSqlDbs.All(db => db.Name != n)))
                    ChildSqlDbs.Add(CreateSqlDb(name));
            }
        }

        private List<string> OnlineDbNames()
        {
            // Names are taken from DbProperties as ReadDatabases last filled it.
            return DbProperties.Rows.Cast<DataRow>()
                .Where(r => r["state_desc"] as string == "ONLINE")
                .Select(r => r["name"] as string).ToList();
        }

        /// <summary>Creates the model of one database of this server.</summary>
        protected virtual SqlDb CreateSqlDb(string name)
        {
            // Virtual so a derived server class can create its own database model.
            return new SqlDb(this, name);
        }

        /// <summary>Refreshes every child database from the server's latest data.</summary>
        public virtual void RefreshData()
        {
            List<SqlDb> dbs;
            // Works on a copy so the children refresh without holding ChildDbsLock.
            lock (ChildDbsLock)
                dbs = ChildSqlDbs.ToList();
            foreach (var db in dbs)
            {
                try
                {
                    // Each database is locked while it refreshes; a failure is logged at Info
                    // level and the remaining databases still refresh.
                    lock (db)
                        db.RefreshData();
                }
                catch (Exception ex)
                {
                    logger.Info("SqlDb.RefreshData() " + db.Name + ": " + ex.Message);
                }
            }
        }

        private async Task ReadAlwaysOn(SqlConnection conn)
        {
            using (var multi = await conn.QueryMultipleAsync(AlwaysOnSql, commandTimeout: QueryTimeoutSeconds))
            {
                var groups = (await multi.ReadAsync<AlwaysOnGroup>()).ToList();
                var replicas = (await multi.ReadAsync<AlwaysOnReplica>()).ToList();
                var dbs = (await multi.ReadAsync<AlwaysOnDatabase>()).ToList();
                // Databases are attached to replicas by ReplicaId and replicas to groups by
                // GroupId, both compared as text.
                foreach (var r in replicas)
                    r.Databases = dbs.Where(d => d.ReplicaId == r.ReplicaId).ToList();
                foreach (var g in groups)
                    g.Replicas = replicas.Where(r => r.GroupId == g.GroupId).ToList();
                // The lists are replaced only after the linking is done.
                ListAlwaysOnGroups.Clear();
                ListAlwaysOnGroups.AddRange(groups);
                ListAlwaysOnReplicas.Clear();
                ListAlwaysOnReplicas.AddRange(replicas);
                ListAlwaysOnDatabases.Clear();
                ListAlwaysOnDatabases.AddRange(dbs);
            }
        }

        /// <summary>Each database and the permissions this login holds in it (fn_my_permissions).</summary>
        public async Task GetDbPerms()
        {
            var rows = new List<DbPermRow>();
            using (var conn = new SqlConnection(ConnectionString))
            {
                await conn.OpenAsync();
                // Only online databases this login can enter are listed.
                var names = await conn.QueryAsync<string>(
                    "select name from sys.databases where state_desc = 'ONLINE' and HAS_DBACCESS(name) = 1", commandTimeout: QueryTimeoutSeconds);
                foreach (var name in names)
                {
                    try
                    {
                        // quotename wraps the name for the dynamic "use", so names with brackets
                        // or spaces work; fn_my_permissions then runs in that database. A database
                        // that raises a SqlException is logged and skipped.
                        var perms = await conn.QueryAsync<string>(
                            "declare @sql nvarchar(400) = N'use ' + quotename(@db) + N'; select permission_name from fn_my_permissions(null, ''DATABASE'')'; exec sp_executesql @sql",
                            new { db = name }, commandTimeout: QueryTimeoutSeconds);
                        rows.AddRange(perms.Select(p => new DbPermRow { db = name, perm = p }));
                    }
                    catch (SqlException ex)
                    {
                        logger.Debug(ex, "GetDbPerms " + name);
                    }
                }
            }

            // DbPerms is refilled under its lock, then the child databases take their members from
            // it.
            lock (DbPermsLock)
                FillTable(DbPerms, rows, r => new object[] { r.db, r.perm });
            SyncChildDbMembersFromPerms();
        }

        /// <summary>Ends a session with KILL; returns null on success, else the error text.</summary>
        public async Task<string> KillSession(int spid)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    await conn.OpenAsync();
                    // KILL accepts no variable, so the id is validated as an int and formatted invariantly.
                    await conn.ExecuteAsync("kill " + spid.ToString(CultureInfo.InvariantCulture), commandTimeout: QueryTimeoutSeconds);
                }

                // Null means the KILL succeeded; on failure the error message is returned instead
                // of being thrown.
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "KillSession " + spid);
                return ex.Message;
            }
        }

        /// <summary>
        /// Best practice checks, one table per section; the first column of each table names its
        /// section (Information, Processor_checks, Memory_checks, Instance_checks, tempDB_checks,
        /// Security_checks, Maintenance_Monitoring_checks).
        /// </summary>
        public async Task<DataSet> GetBPA()
        {
            const string sql = @"
select 'Information' Category, @@SERVERNAME Server, cast(SERVERPROPERTY('ProductVersion') as nvarchar(50)) Version,
 cast(SERVERPROPERTY('Edition') as nvarchar(128)) Edition, i.sqlserver_start_time StartTime from sys.dm_os_sys_info i;
select 'Processor_checks' Category, i.cpu_count LogicalCpus, i.hyperthread_ratio HyperthreadRatio,
 (select cast(value_in_use as int) from sys.configurations where name = 'max degree of parallelism') MaxDop,
 (select cast(value_in_use as int) from sys.configurations where name = 'cost threshold for parallelism') CostThreshold,
 case when (select cast(value_in_use as int) from sys.configurations where name = 'cost threshold for parallelism') <= 5
  then 'Cost threshold for parallelism is at the default 5; consider raising it' else 'OK' end Deviation
from sys.dm_os_sys_info i;
select 'Memory_checks' Category, i.physical_memory_kb / 1024 PhysicalMb,
 (select cast(value_in_use as bigint) from sys.configurations where name = 'max server memory (MB)') MaxServerMb,
 (select cast(value_in_use as bigint) from sys.configurations where name = 'min server memory (MB)') MinServerMb,
 case when (select cast(value_in_use as bigint) from sys.configurations where name = 'max server memory (MB)') >= i.physical_memory_kb / 1024
  then 'Max server memory is not below the physical memory' else 'OK' end Deviation
from sys.dm_os_sys_info i;
select 'Instance_checks' Category, name Setting, cast(value_in_use as nvarchar(50)) Value,
 case when name in ('priority boost', 'lightweight pooling', 'auto close') and cast(value_in_use as int) <> 0 then 'Not recommended' else 'OK' end Deviation
from sys.configurations where name in ('priority boost', 'lightweight pooling', 'optimize for ad hoc workloads', 'backup compression default',
 'remote admin connections', 'xp_cmdshell', 'clr enabled');
select 'tempDB_checks' Category, name FileName, type_desc Type, size * 8 / 1024 SizeMb,
 case when is_percent_growth = 1 then 'Percent growth' else 'OK' end Deviation from tempdb.sys.database_files;
select 'Security_checks' Category, p.name Login, p.type_desc Type, p.is_disabled IsDisabled from sys.server_principals p
 join sys.server_role_members m on m.member_principal_id = p.principal_id where m.role_principal_id = SUSER_ID('sysadmin');
select 'Maintenance_Monitoring_checks' Category, d.name DbName, d.recovery_model_desc RecoveryModel,
 (select max(backup_finish_date) from msdb.dbo.backupset b where b.database_name = d.name and b.type = 'D') LastFullBackup,
 (select max(backup_finish_date) from msdb.dbo.backupset b where b.database_name = d.name and b.type = 'L') LastLogBackup,
 d.page_verify_option_desc PageVerify, d.is_auto_shrink_on AutoShrink
from sys.databases d where d.name <> 'tempdb';";
            var ds = new DataSet();
            // The timeout is at least 120 seconds, whatever the configured query timeout.
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = Math.Max(QueryTimeoutSeconds, 120) })
            using (var adapter = new SqlDataAdapter(cmd))
            {
                await conn.OpenAsync();
                // The adapter fills one DataTable per result set, in the order of the SELECTs
                // above.
                adapter.Fill(ds);
            }

            // Tables without rows are removed, so a section with nothing to show is missing from
            // the set; callers identify sections by the Category column, not by position.
            foreach (var empty in ds.Tables.Cast<DataTable>().Where(t => t.Rows.Count == 0).ToList())
                ds.Tables.Remove(empty);
            return ds;
        }

        /// <summary>
        /// Turns sys.dm_os_performance_counters rows into values: per-second counters
        /// (cntr_type 272696576) become the change since the previous pass divided by the seconds
        /// between passes, ratio counters (537003264) are divided by their base, others are raw.
        /// </summary>
        internal class PerfCounterSet
        {
            /// <summary>
            /// Built fresh on each pass, but _previous is the server's shared dictionary, so deltas
            /// carry over from pass to pass.
            /// </summary>
            private readonly List<PCntr> _counters;
            private readonly Dictionary<string, long> _previous;
            private readonly double _seconds;

            public PerfCounterSet(List<PCntr> counters, Dictionary<string, long> previous, double seconds)
            {
                _counters = counters;
                _previous = previous;
                _seconds = seconds;
            }

            /// <summary>
            /// The object name is matched after its ':' prefix, so the instance-specific part of
            /// names such as "SQLServer:Buffer Manager" does not matter. Without an instance the
            /// first matching row of any instance is taken.
            /// </summary>
            private PCntr Find(string obj, string counter, string instance = null)
            {
                return _counters.FirstOrDefault(c => c.Obj.EndsWith(":" + obj, StringComparison.OrdinalIgnoreCase)
                                                     && string.Equals(c.Cntr, counter, StringComparison.OrdinalIgnoreCase)
                                                     && (instance == null || c.Inst == instance));
            }

            /// <summary>
            /// The unconverted value, or 0 when the counter is missing or not a whole number.
            /// </summary>
            public double Raw(string obj, string counter, string instance = null)
            {
                var c = Find(obj, counter, instance);
                return c != null && long.TryParse(c.Val, out var v) ? v : 0;
            }

            private double RawBase(string obj, string baseName, string instance)
            {
                var c = _counters.FirstOrDefault(x => x.Obj.EndsWith(":" + obj, StringComparison.OrdinalIgnoreCase)
                                                      && string.Equals(x.Cntr, baseName, StringComparison.OrdinalIgnoreCase)
                                                      && (instance == null || x.Inst == instance));
                return c != null && long.TryParse(c.Val, out var v) ? v : 0;
            }

            /// <summary>
            /// Missing or unparsable counters give 0. Example for a ratio: 950 over a base of 1000
            /// gives 95.
            /// </summary>
            public double Value(string obj, string counter, string instance = null)
            {
                var c = Find(obj, counter, instance);
                if (c == null || !long.TryParse(c.Val, out var v))
                    return 0;
                switch (c.Type)
                {
                    case 272696576:
                        // The key joins object, counter and instance so that each counter instance
                        // keeps its own previous value.
                        return Delta(c.Obj + c.Cntr + c.Inst, v);
                    case 537003264:
                        var b = RawBase(obj, counter + " base", instance);
                        return b > 0 ? v * 100d / b : 0;
                    case 1073874176:
                        // The base name drops " (ms)" and appends " Base", so "Average Wait Time
                        // (ms)" is divided by "Average Wait Time Base".
                        var basis = RawBase(obj, counter.Replace(" (ms)", "") + " Base", instance);
                        return basis > 0 ? v / basis : 0;
                    default:
                        return v;
                }
            }

            /// <summary>Change per second of a cumulative value since the previous pass; 0 on the first pass or after a reset.</summary>
            public double Delta(string key, long value)
            {
                // Example: a previous 1000 and a current 1600 over 15 seconds give 40 per second.
                // A missing previous value, zero seconds or a decrease all give 0.
                var result = 0d;
                if (_previous.TryGetValue(key, out var prev) && _seconds > 0 && value >= prev)
                    result = (value - prev) / _seconds;
                // The new value is stored in every case, so after a reset it becomes the baseline
                // for the next pass.
                _previous[key] = value;
                return result;
            }
        }
    }
}
