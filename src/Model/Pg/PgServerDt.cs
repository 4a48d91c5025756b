/*
 * Applies PgServerStatusResponse snapshots to this PgServer model. OnRefreshServiceData filters
 * out null responses and those for other servers, and RefreshServiceData applies the rest under a
 * per-instance lock. Configuration settings are copied field by field into the existing Properties
 * object. Sessions and waits are handed to their own objects' methods, permissions are rebuilt
 * from the role data, and the other statistics lists are assigned by reference. OnDataRefreshed is
 * called after the lock is released.
 */
using System;
using System.Diagnostics;
using System.Linq;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Model.HostOs.Linux;
using priteZaCommon.Model.Pg.Db;
using priteZaCommon.Model.Pg.PgServer;

namespace quateRo.Model.Pg;

public class PgServerDt : PgServer
{
    /// <summary>
    /// Passes every argument unchanged to PgServer.
    /// </summary>
    public PgServerDt(string servername, int refreshIntervalSecs, string username = null,
        string password = null, string osUsername = null,
        string osPassword = null, bool runningAsService = false) : base(servername, refreshIntervalSecs, username,
        password, osUsername, osPassword, runningAsService)
    {
    }

    public PgServerStatusResponse? ServerResponse;
    /// <summary>
    /// Per-instance lock that makes concurrent RefreshServiceData calls apply one snapshot at a
    /// time.
    /// </summary>
    object _refreshServiceDataLock = new();
    
    /// <summary>
    /// Only a non-null response whose Name equals this server's Name (ordinal, case-sensitive)
    /// reaches RefreshServiceData.
    /// </summary>
    public async void OnRefreshServiceData(PgServerStatusResponse? response)
    {
        if(response == null)
        {
            return;
        }
        
        if(response.Name != Name)
        {
            return;
        }
        
        RefreshServiceData(response);
    } // end of method 
    
    public void RefreshServiceData(PgServerStatusResponse response)
    {
        lock (_refreshServiceDataLock) // if another thread is processing RefreshServiceData, wait until it finishes then we can be sure a complete data set will be sent to the UI
        {
            try
            {
                // Counted for every snapshot, including disconnected ones, since it runs before
                // the IsConnected check.
                RefreshCounter++;
                CurrentlyDisplayedAlerts = response.CurrentAlerts;
                IsConnected = response.IsConnected;
                RefreshIntervalSecs = response.RefreshInterval;


                // When disconnected, only alerts, the connection flag and the interval change;
                // everything below keeps the last connected snapshot's values.
                if (IsConnected)
                {
                    // Settings are copied into the existing Properties object rather than
                    // replacing it, so a setting added to the DTO needs its own line here.
                    Properties.AutoVacuum = response.Properties.AutoVacuum;
                    Properties.AutoVacuumVacuumScaleFactor = response.Properties.AutoVacuumVacuumScaleFactor;
                    Properties.AutoVacuumVacuumThreshold = response.Properties.AutoVacuumVacuumThreshold;
                    Properties.AutoVacuumMaxWorkers = response.Properties.AutoVacuumMaxWorkers;
                    Properties.AutoVacuumWorkMem = response.Properties.AutoVacuumWorkMem;
                    Properties.MaintenanceWorkMem = response.Properties.MaintenanceWorkMem;
                    Properties.WorkMem = response.Properties.WorkMem;
                    Properties.EffectiveCacheSize = response.Properties.EffectiveCacheSize;
                    Properties.WalBuffers = response.Properties.WalBuffers;
                    Properties.CheckpointTimeout = response.Properties.CheckpointTimeout;
                    Properties.MaxWalSize = response.Properties.MaxWalSize;
                    Properties.SynchronousCommit = response.Properties.SynchronousCommit;
                    Properties.WalCompression = response.Properties.WalCompression;
                    Properties.TrackActivityQuerySize = response.Properties.TrackActivityQuerySize;
                    Properties.ServerVersion = response.Properties.ServerVersion;
                    Properties.ServerEncoding = response.Properties.ServerEncoding;
                    Properties.Port = response.Properties.Port;
                    Properties.MaintenanceDb = response.Properties.MaintenanceDb;
                    Properties.ClientEncoding = response.Properties.ClientEncoding;
                    Properties.LogTimezone = response.Properties.LogTimezone;
                    Properties.TransactionIsolation = response.Properties.TransactionIsolation;
                    Properties.StatementTimeout = response.Properties.StatementTimeout;
                    Properties.DeadlockTimeout = response.Properties.DeadlockTimeout;
                    Properties.LockTimeout = response.Properties.LockTimeout;
                    Properties.MaxConnections = response.Properties.MaxConnections;
                    Properties.Ssl = response.Properties.Ssl;
                    Properties.ClusterName = response.Properties.ClusterName;
                    Properties.SharedBuffers = response.Properties.SharedBuffers;
                    Properties.TempBuffers = response.Properties.TempBuffers;
                    Properties.SharedPreloadLibraries = response.Properties.SharedPreloadLibraries;
                    
                    // Sessions receives the activity list through Refresh instead of assignment,
                    // so the Sessions object itself is kept.
                    Sessions.Refresh(response.PgStatActivityList);
                    Metrics.PingMs = response.Metrics.PingMs;
                    PgStatDatabaseList = response.PgStatDatabaseList;
                    // An empty database list is only reported through Debug.WriteLine, which is
                    // compiled out of builds without DEBUG. Processing continues normally.
                    if (PgStatDatabaseList.Count == 0)
                    {
                        Debug.WriteLine("PgStatDatabaseList.Count == 0");
                    }
                    
                    // Runs after PgStatDatabaseList is set from this snapshot, and before the
                    // host, IO and role data are taken.
                    SyncDbsFromData();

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


                    PgStatIoList = response.PgStatIoList;
                    PgRoleDto = response.PgRoleDto;

                    // Rebuilds permissions from the role data just stored, so it must follow the
                    // PgRoleDto assignment.
                    PopulatePermissionsFromDto(PgRoleDto);

                    HasPgStatStatements = response.HasPgStatStatements;
                    HasPgShowPlans = response.HasPgShowPlans;
                    PgExtensions = response.PgExtensions;


                    PgStatReplicationList = response.PgStatReplicationList;
                    PgBufferCacheSummary = response.PgBufferCacheSummary;
                    PgStatProgressVacuumList = response.PgStatProgressVacuumList;

                    PgWaitTypeByPidList = response.PgWaitTypeByPidList;
                    // Waits is given the same list object just stored in PgWaitTypeByPidList.
                    Waits.SetWaitTypeByPidList(PgWaitTypeByPidList);

                    // Runs after PingMs, the statistics lists and the wait data have all been set
                    // from this snapshot.
                    Metrics.CalcMetrics();


                    CurrentlyDisplayedAlerts = response.CurrentAlerts;
                    // Only a non-empty error list replaces the logged errors; a null or empty one
                    // keeps the previous ones.
                    if (response.LoggedSqlErrors != null && response.LoggedSqlErrors.Count > 0)
                    {
                        SqlErrorManager.LoggedSqlErrors = response.LoggedSqlErrors;
                    }


                    // Child databases refresh last, after SyncDbsFromData and CalcMetrics.
                    foreach (var db in ChildDbs)
                    {
                        db.RefreshData();
                    }
                } // end of if connected
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, and any fields already copied from this
                // snapshot stay in place.
                _logger.Error(e);
            }
        }

        // Called outside the lock on every call, even when disconnected or after an exception.
        OnDataRefreshed(new EventArgs());
    } // end of RefreshServiceData method
} // end of class 
