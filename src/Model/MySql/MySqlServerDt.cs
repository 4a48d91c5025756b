/*
 * Applies status snapshots, received as MySqlServerStatusResponse objects, to this MySqlServer
 * model. OnRefreshServiceData drops null snapshots and those whose Name differs from this server's
 * Name, stores the accepted one in ServerResponse, then hands it to RefreshServiceData. That
 * method holds a per-instance lock while it copies connection state, settings, sessions, metrics,
 * host OS figures and logged errors into the inherited members. It then calls the base class's
 * database sync and each child database's refresh. OnDataRefreshed is called once per call, after
 * the lock is released.
 */
using System;
using System.Linq;
using priteZaCommon.DTO.MySql;
using priteZaCommon.Model.HostOs.Linux;
using priteZaCommon.Model.MySql.Db;
using priteZaCommon.Model.MySql.MySqlServer;

namespace quateRo.Model.MySql;

public class MySqlServerDt : MySqlServer
{
    /// <summary>
    /// Passes every argument unchanged to MySqlServer; the optional credentials default to null and
    /// runningAsService to false.
    /// </summary>
    public MySqlServerDt(string servername, int refreshIntervalSecs, string username = null,
        string password = null, string osUsername = null,
        string osPassword = null, bool runningAsService = false) : base(servername, refreshIntervalSecs, username,
        password, osUsername, osPassword, runningAsService)
    {
    }

    /// <summary>
    /// Per-instance lock for RefreshServiceData, so two snapshots applied at the same time are
    /// written one after the other rather than interleaved.
    /// </summary>
    object _refreshServiceDataLock = new();

    /// <summary>
    /// Only a non-null response whose Name equals this server's Name gets through. The comparison
    /// is ordinal and case-sensitive, so "db1" and "DB1" count as different servers and the second
    /// is ignored.
    /// </summary>
    public async void OnRefreshServiceData(MySqlServerStatusResponse response)
    {
        if (response == null)
        {
            return;
        }

        if (response.Name != Name)
        {
            return;
        }

        // ServerResponse is replaced before the lock is taken, so it can already hold a newer
        // response while an earlier one is still being applied.
        ServerResponse = response;
        RefreshServiceData(response);
    } // end of method 

    public void RefreshServiceData(MySqlServerStatusResponse response)
    {
        lock (
            _refreshServiceDataLock) // if another thread is processing RefreshServiceData, wait until it finishes then we can be sure a complete data set will be sent to the UI
        {
            try
            {
                // Counts every applied snapshot, connected or not, because it runs before the
                // IsConnected check.
                RefreshCounter++;
                // These four values are taken even from a disconnected snapshot. The UI can then
                // show the error text and alerts, while every field below keeps the values of the
                // last connected snapshot.
                CurrentlyDisplayedAlerts = response.CurrentAlerts;
                SqlConnectionErrorMessage = response.SqlConnectionErrorMessage;
                IsConnected = response.IsConnected;
                RefreshIntervalSecs = response.RefreshInterval;


                if (IsConnected)
                {
                    // Properties and the lists below are replaced by reference. Metrics and
                    // HostOsMetrics keep their existing objects and receive values field by field
                    // instead.
                    Properties = response.Properties;

                    PermissionsDic = response.PermissionsDic;
                    Sessions = response.Sessions;
                    InnoDbMetricList = response.InnoDbMetricList;
                    StatusVariableList = response.StatusVariableList;

                    MySqlSysDatabaseList = response.MySqlSysDatabaseList;

                    // Each raw counter is copied onto the existing Metrics object one at a time. A
                    // field added to the metrics type needs its own line here, or it keeps
                    // whatever value it had before.
                    Metrics.aborted_connects = response.Metrics.aborted_connects;
                    Metrics.active_sessions = response.Metrics.active_sessions;
                    Metrics.all_sessions = response.Metrics.all_sessions;
                    Metrics.blocked_sessions = response.Metrics.blocked_sessions;
                    Metrics.blocking_sessions = response.Metrics.blocking_sessions;
                    Metrics.buffer_pages_read = response.Metrics.buffer_pages_read;
                    Metrics.buffer_pool_pages_data = response.Metrics.buffer_pool_pages_data;
                    Metrics.buffer_pool_pages_free = response.Metrics.buffer_pool_pages_free;
                    Metrics.buffer_pool_pages_total = response.Metrics.buffer_pool_pages_total;
                    Metrics.buffer_pool_pages_misc = response.Metrics.buffer_pool_pages_misc;
                    Metrics.buffer_pool_reads = response.Metrics.buffer_pool_reads;
                    Metrics.buffer_pool_size = response.Metrics.buffer_pool_size;
                    Metrics.buffer_pool_write_requests = response.Metrics.buffer_pool_write_requests;
                    Metrics.bytes_received = response.Metrics.bytes_received;
                    Metrics.bytes_sent = response.Metrics.bytes_sent;
                    Metrics.com_select = response.Metrics.com_select;
                    Metrics.com_insert = response.Metrics.com_insert;
                    Metrics.com_update = response.Metrics.com_update;
                    Metrics.com_delete = response.Metrics.com_delete;
                    Metrics.cpu_stime_pct = response.Metrics.cpu_stime_pct;
                    Metrics.cpu_utime_pct = response.Metrics.cpu_utime_pct;
                    Metrics.created_tmp_disk_tables = response.Metrics.created_tmp_disk_tables;
                    Metrics.created_tmp_tables = response.Metrics.created_tmp_tables;
                    Metrics.innodb_checkpoint_age = response.Metrics.innodb_checkpoint_age;
                    Metrics.innodb_buffer_pool_reads = response.Metrics.innodb_buffer_pool_reads;
                    Metrics.innodb_buffer_pool_read_requests = response.Metrics.innodb_buffer_pool_read_requests;
                    Metrics.innodb_checkpoint_age = response.Metrics.innodb_checkpoint_age;
                    Metrics.innodb_checkpoint_max_age = response.Metrics.innodb_checkpoint_max_age;
                    Metrics.innodb_data_read = response.Metrics.innodb_data_read;
                    Metrics.innodb_data_written = response.Metrics.innodb_data_written;
                    Metrics.innodb_dblwr_writes = response.Metrics.innodb_dblwr_writes;
                    Metrics.innodb_os_log_written = response.Metrics.innodb_os_log_written;
                    Metrics.innodb_rows_deleted = response.Metrics.innodb_rows_deleted;
                    Metrics.innodb_rows_inserted = response.Metrics.innodb_rows_inserted;
                    Metrics.innodb_rows_read = response.Metrics.innodb_rows_read;
                    Metrics.innodb_rows_updated = response.Metrics.innodb_rows_updated;
                    Metrics.innodb_row_lock_time = response.Metrics.innodb_row_lock_time;
                    Metrics.lock_deadlocks = response.Metrics.lock_deadlocks;
                    Metrics.lock_timeouts = response.Metrics.lock_timeouts;
                    Metrics.lock_row_lock_current_waits = response.Metrics.lock_row_lock_current_waits;
                    Metrics.lock_table_locks = response.Metrics.lock_table_locks;
                    Metrics.lock_threads_waiting = response.Metrics.lock_threads_waiting;
                    Metrics.lock_timeouts = response.Metrics.lock_timeouts;
                    Metrics.log_waits = response.Metrics.log_waits;
                    Metrics.log_writes = response.Metrics.log_writes;
                    Metrics.open_files = response.Metrics.open_files;
                    Metrics.os_data_reads = response.Metrics.os_data_reads;
                    Metrics.os_data_writes = response.Metrics.os_data_writes;
                    Metrics.os_log_bytes_written = response.Metrics.os_log_bytes_written;
                    Metrics.pc_open_files_of_limit = response.Metrics.pc_open_files_of_limit;
                    Metrics.pc_selects_scanning = response.Metrics.pc_selects_scanning;
                    Metrics.pc_total_queries_slow_queries = response.Metrics.pc_total_queries_slow_queries;
                    Metrics.qcache_hits = response.Metrics.qcache_hits;
                    Metrics.qcache_inserts = response.Metrics.qcache_inserts;
                    Metrics.queries = response.Metrics.queries;
                    Metrics.raw_total_wait_time_ms_sec = response.Metrics.raw_total_wait_time_ms_sec;
                    Metrics.slow_queries = response.Metrics.slow_queries;
                    Metrics.sort_scans = response.Metrics.sort_scans;
                    Metrics.statements_sec = response.Metrics.statements_sec;
                    Metrics.threads_running = response.Metrics.threads_running;
                    Metrics.total_aborted_connects = response.Metrics.total_aborted_connects;
                    Metrics.total_com_select = response.Metrics.total_com_select;
                    Metrics.total_created_tmp_disk_tables = response.Metrics.total_created_tmp_disk_tables;
                    Metrics.total_created_tmp_tables = response.Metrics.total_created_tmp_tables;
                    Metrics.total_pc_created_tmp_tables_on_disk = response.Metrics.total_pc_created_tmp_tables_on_disk;
                    Metrics.total_pc_selects_scanning = response.Metrics.total_pc_selects_scanning;
                    Metrics.total_queries = response.Metrics.total_queries;
                    Metrics.total_com_select = response.Metrics.total_com_select;
                    Metrics.total_select_scans = response.Metrics.total_select_scans;
                    Metrics.total_slow_queries = response.Metrics.total_slow_queries;
                    Metrics.total_wait_time_ms_sec = response.Metrics.total_wait_time_ms_sec;

                    // Host figures are copied onto the existing HostOsMetrics object the same way,
                    // except DiskFileSystems, which is set to the response's own list object.
                    HostOsMetrics.CpuPc = response.HostOsMetrics.CpuPc;
                    HostOsMetrics.UsedMemoryMb = response.HostOsMetrics.UsedMemoryMb;
                    HostOsMetrics.FreeMemoryMb = response.HostOsMetrics.FreeMemoryMb;
                    HostOsMetrics.TotalMemoryMb = response.HostOsMetrics.TotalMemoryMb;
                    HostOsMetrics.CanLogin = response.HostOsMetrics.CanLogin;
                    HostOsMetrics.ErrorMessage = response.HostOsMetrics.ErrorMessage;
                    HostOsMetrics.DiskFileSystems = response.HostOsMetrics.DiskFileSystems;
                    HostOsMetrics.HasGotMetrics = response.HostOsMetrics.HasGotMetrics;
                    foreach (var dfs in HostOsMetrics.DiskFileSystems)
                    {
                        var i = HostOsMetrics.DiskFileSystems.FirstOrDefault(x => x.Name == dfs.Name);
                        if (i != null)
                        {
                            i.AvailableMb = dfs.AvailableMb;
                            i.UsedMb = dfs.UsedMb;
                            i.UsedPc = dfs.UsedPc;
                            i.ReadsSecMb = dfs.ReadsSecMb;
                            i.WritesSecMb = dfs.WritesSecMb;
                            i.ReadsSec = dfs.ReadsSec;
                            i.WritesSec = dfs.WritesSec;
                            i.AvgQueueLength = dfs.AvgQueueLength;
                            i.ReadAwait = dfs.ReadAwait;
                            i.WriteAwait = dfs.WriteAwait;
                            i.PcUtil = dfs.PcUtil;
                        }
                        else
                        {
                            HostOsMetrics.DiskFileSystems.Add(dfs);
                        }
                    }

                    // CalcMetrics runs only after every raw counter above has been copied, so it
                    // works on this snapshot's figures and not on a mix of old and new ones.
                    Metrics.CalcMetrics();

                    // Runs after Metrics and the database lists have been set from this snapshot.
                    SyncDbsFromData();

                    CurrentlyDisplayedAlerts = response.CurrentAlerts;
                    // Only a non-empty error list replaces SqlErrorManager's errors; a null or
                    // empty one leaves the previous errors in place. For example, a snapshot with
                    // 3 logged errors replaces the list, and a following snapshot with 0 leaves
                    // those 3 shown.
                    if (response.LoggedSqlErrors != null && response.LoggedSqlErrors.Count > 0)
                    {
                        SqlErrorManager.LoggedSqlErrors = response.LoggedSqlErrors;
                    }


                    // Runs last, after SyncDbsFromData, over ChildDbs as it stands at that point.
                    foreach (var db in ChildDbs)
                    {
                        db.RefreshData();
                    }
                } // end of if connected
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed. Fields set before the failing line keep
                // their new values, so a failed refresh can leave a mix of this snapshot and the
                // previous one.
                _logger.Error(e);
            }
        }

        // Called outside the lock and on every call, whether or not the server is connected and
        // whether or not the update threw.
        OnDataRefreshed(new EventArgs());
    } // end of RefreshServiceData method
} // end of class 
