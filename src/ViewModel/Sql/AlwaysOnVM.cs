/*
 * Keeps an Always On view for one SQL Server in step with its parent server view model. Each time
 * that model raises DataRefreshed, it queues work on the WPF dispatcher, but only while this tree
 * item is selected and the server reports HADR enabled. That work merges the server's Always On
 * databases, replicas and groups into DatabaseFullMetaList. It then feeds per-replica counter
 * values into ReplicaPerformanceInstances, from live perfmon collections when they are connected
 * or otherwise from the server's cached counter rows. Once a pass completes, it appends each
 * replica's values and raises its own DataRefreshed for listeners.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.Model.Sql;
using NLog;

namespace quateRo.ViewModel.Sql;

public class AlwaysOnVM : TreeViewItemVM
{
  private string _controlTitle;
  public SqlServerVMDt SqlServerVm { get; set; }
  public AlwaysOnGroup SelectedGroup { get; set; }

  public bool HasRefreshed;

  public SqlServer SqlServer { get; set; }

  public AsyncObservableCollection<AlwaysOnDatabaseFullMeta> DatabaseFullMetaList { get; set; } = new();

  public AsyncObservableCollection<AlwaysOnGroupDt> AlwaysOnGroupsCollection { get; set; } = new();

  public string ControlTitle => _controlTitle;

  /// <summary>
  /// Holds one entry per perfmon instance and only ever grows. Every access in this class holds a
  /// lock on the list object itself, so other code that touches it should lock the same object.
  /// </summary>
  public List<ReplicaPerformance> ReplicaPerformanceInstances = new();
  /// <summary>
  /// MinValue means no pass has completed yet. Each completed pass stamps it so the next pass can
  /// measure its real interval.
  /// </summary>
  private DateTime _lastRefreshedAt = DateTime.MinValue;

  /// <summary>
  /// Subscribes to the parent's DataRefreshed, so Dispose must run to detach this object from that
  /// event.
  /// </summary>
  public AlwaysOnVM(SqlServerVMDt sqlServerVm) : base(null, true, "Images\\database_refresh.png", "Images\\Greyed\\database_refresh_grey.png", App.IsLiteModeEnabled)
  {
    this.SqlServerVm = sqlServerVm;
    // The server model is captured once here. A later replacement of ServerModel on the parent is
    // not seen by this object.
    this.SqlServer = sqlServerVm.ServerModel;
    this._controlTitle = "Always On - " + this.SqlServer.Name;

    this.SqlServerVm.DataRefreshed += this.SqlServerDataRefreshed;
  }

  /// <summary>
  /// Removing the handler means the parent's event no longer references this object and stops
  /// driving refreshes into it.
  /// </summary>
  public override void Dispose()
  {
    this.SqlServerVm.DataRefreshed -= this.SqlServerDataRefreshed;
  }

  public event EventHandler? DataRefreshed;

  /// <summary>
  /// Raised only at the very end of a dispatcher pass that finished without an exception and
  /// without an early return.
  /// </summary>
  protected virtual void OnDataRefreshed(EventArgs e)
  {
    this.DataRefreshed?.Invoke(this, e);
  }


  private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

  /// <summary>
  /// Runs on whatever thread raises the parent event. The heavy work is pushed to the dispatcher,
  /// so this method returns before any collection is updated.
  /// </summary>
  private void SqlServerDataRefreshed(object? sender, EventArgs e)
  {
    // Unselected items skip all work, including the diagnostic logging below.
    if (!this.IsSelected)
      return;
    // Logging sits in its own try block so that a failure while building the message cannot stop
    // the refresh.
    try
    {
      var logStr = $"SqlServer.IsHadrEnabled: {SqlServer.IsHadrEnabled},";
      if (SqlServer.PerfmonCounters != null)
      {
        logStr += $"SqlServer.PerfmonCounters.SqlCountersConnected: {SqlServer.PerfmonCounters.SqlCountersConnected}, ";
        if (SqlServer.PerfmonCounters.AvailabilityReplicaDataCollectionArray != null)
        {
          logStr += $"SqlServer.PerfmonCounters.AvailabilityReplicaDataCollectionArray.length: {SqlServer.PerfmonCounters.AvailabilityReplicaDataCollectionArray.Length}, ";
        }
        else
        {
          logStr += $"SqlServer.PerfmonCounters.AvailabilityReplicaDataCollectionArray is null, ";
        }
      }
      else
      {
        logStr += $"SqlServer.PerfmonCounters is null, ";
      }
      logger.Info(logStr);
    }
    catch (Exception ex)
    {
      logger.Error(ex, "Error logging SqlServer data refresh status.");
    }

    // IsHadrEnabled is a string, and anything other than exactly "1" (null, "0" or empty) ends the
    // handler.
    if (this.SqlServer.IsHadrEnabled != "1")
      return;
    // BeginInvoke is used so the observable collections are changed on the UI thread.
    Application.Current.Dispatcher.BeginInvoke(() =>
    {
      try
      {
        // Moved outside the foreach loop to be calculated only once
        int intervalInSeconds = this.SqlServer.RefreshIntervalSecs;
        // The first pass uses the configured refresh interval. Later passes use the measured
        // seconds since the last completed pass, rounded; for example, 14.6 s elapsed gives 15.
        if (_lastRefreshedAt != DateTime.MinValue)
        {
          var ts = DateTime.Now - _lastRefreshedAt;
          intervalInSeconds = (int)Math.Round(ts.TotalSeconds);
        }

        foreach (AlwaysOnDatabase db in SqlServer.ListAlwaysOnDatabases)
        {
          // A database whose ReplicaId has no matching replica is skipped entirely: it is neither
          // added nor updated.
          AlwaysOnReplica replica = SqlServer.ListAlwaysOnReplicas.FirstOrDefault(x => x.ReplicaId == db.ReplicaId);
          if (replica != null)
          {
            AlwaysOnDatabaseFullMeta v = new AlwaysOnDatabaseFullMeta()
            {
              GroupDatabaseId = db.GroupDatabaseId,
              ReplicaId = db.ReplicaId,
              Name = db.Name,
              IsLocal = db.IsLocal,
              IsPrimaryReplica = db.IsPrimaryReplica,
              SynchronizationState = db.SynchronizationState,
              IsCommitParticipant = db.IsCommitParticipant,
              SynchronizationHealth = db.SynchronizationHealth,
              DatabaseState = db.DatabaseState,
              IsSuspended = db.IsSuspended,
              SuspendReason = db.SuspendReason
            };
            v.ReplicaAvailabilityMode = replica.AvailabilityMode;
            v.ReplicaConnectedState = replica.ConnectedState;
            v.ReplicaIsLocal = replica.IsLocal;
            v.ReplicaOperationalState = replica.OperationalState;
            v.ReplicaRecoveryHealth = replica.RecoveryHealth;
            v.ReplicaRole = replica.Role;
            v.ReplicaServerName = replica.ReplicaServerName;
            v.ReplicaSynchronizationHealth = replica.SynchronizationHealth;
            // Likewise, a replica whose GroupId matches no group causes the database to be
            // skipped.
            AlwaysOnGroup group = SqlServer.ListAlwaysOnGroups.FirstOrDefault(x => x.GroupId == replica.GroupId);
            if (group != null)
            {
              v.GroupName = group.Name;
              v.GroupPrimaryReplica = group.PrimaryReplica;
              v.GroupPrimaryRecoveryHealthDesc = group.PrimaryRecoveryHealthDesc;
              v.GroupSecondaryRecoveryHealthDesc = group.SecondaryRecoveryHealthDesc;
              v.GroupSynchronizationHealthDesc = group.SynchronizationHealthDesc;
              // Entries are matched on name and replica together and are never removed here. A
              // database whose IsPrimaryReplica changes therefore updates its existing entry.
              var match = this.DatabaseFullMetaList.FirstOrDefault(x => x.Name == db.Name && x.ReplicaId == db.ReplicaId);
              if (match == null)
              {
                this.DatabaseFullMetaList.Add(v);
              }
              else
              {
                match.IsPrimaryReplica = v.IsPrimaryReplica;
                match.SynchronizationState = v.SynchronizationState;
                match.IsCommitParticipant = v.IsCommitParticipant;
                match.SynchronizationHealth = v.SynchronizationHealth;
                match.DatabaseState = v.DatabaseState;
                match.IsSuspended = v.IsSuspended;
                match.SuspendReason = v.SuspendReason;
                match.GroupPrimaryReplica = v.GroupPrimaryReplica;
                match.GroupPrimaryRecoveryHealthDesc = v.GroupPrimaryRecoveryHealthDesc;
                match.GroupSecondaryRecoveryHealthDesc = v.GroupSecondaryRecoveryHealthDesc;
                match.GroupSynchronizationHealthDesc = v.GroupSynchronizationHealthDesc;
                match.ReplicaServerName = v.ReplicaServerName;
                match.ReplicaAvailabilityMode = v.ReplicaAvailabilityMode;
                match.ReplicaIsLocal = v.ReplicaIsLocal;
                match.ReplicaRole = v.ReplicaRole;
                match.ReplicaOperationalState = v.ReplicaOperationalState;
                match.ReplicaRecoveryHealth = v.ReplicaRecoveryHealth;
                match.ReplicaSynchronizationHealth = v.ReplicaSynchronizationHealth;
                match.ReplicaConnectedState = v.ReplicaConnectedState;
              }
            }
          }
        }
        // SQL 2016 performance counters FOR Availability Replica
        if (SqlServer.PerfmonCounters != null &&
            SqlServer.PerfmonCounters.SqlCountersConnected &&
            SqlServer.PerfmonCounters.AvailabilityReplicaDataCollectionArray != null)
        {
          logger.Info("Updating Availability Replica performance counters from SqlServer.PerfmonCounters");
          SqlServerCounters sqlPerformanceCountersRow = SqlServer.PerfmonCounters;
          // This try covers the whole counter loop. One exception abandons the remaining live
          // counters for this pass, but AddValuesToLists, the timestamp and the event still run
          // afterwards.
          try
          {
            for (int h = 0; h < sqlPerformanceCountersRow.AvailabilityReplicaDataCollectionArray.Length; h++)
            {
              var collection = sqlPerformanceCountersRow.AvailabilityReplicaDataCollectionArray[h];
              foreach (System.Diagnostics.InstanceData id in collection.Values)
              {
                // "_Total" is the aggregate instance and is not tracked as a replica.
                if (id.InstanceName == "_Total")
                  continue;

                ReplicaPerformance data;
                lock (this.ReplicaPerformanceInstances)
                {
                  // Live instances are matched on OriginalInstanceName, while the cached-row
                  // branch goes through LookupReplicaPerformance instead.
                  data = this.ReplicaPerformanceInstances.FirstOrDefault(x => x.OriginalInstanceName == id.InstanceName);
                  if (data == null)
                  {
                    // A new entry is created with the instance name, the server's data point count
                    // and the current interval.
                    data = new ReplicaPerformance(id.InstanceName, SqlServer.CollectionDataPoints, intervalInSeconds);
                    this.ReplicaPerformanceInstances.Add(data);
                  }
                }

                // Each counter name is tested in a separate if block, and since the names differ
                // at most one branch runs per instance value. The previous raw value is passed by
                // reference to CalculateDiff together with the new raw string.
                if (collection.CounterName == "Bytes Sent to Replica/sec")
                {
                  var raw = id.RawValue.ToString();
                  // Debug.WriteLine is compiled only into DEBUG builds, so this tracing is absent
                  // from release builds.
                  System.Diagnostics.Debug.WriteLine($"C Raw:{raw}, counter val: {data.BytesSentToReplicaSecCounter}, instance: {id.InstanceName}, " +
                                                     $" interval: {intervalInSeconds}");
                  // Byte counters are divided by 1024, while message and flow-control counters
                  // keep CalculateDiff's result unscaled.
                  data.BytesSentToReplicaSec = Helper.CalculateDiff(ref data.BytesSentToReplicaSecCounter, raw, intervalInSeconds, true) /
                                               1024; // KB
                  System.Diagnostics.Debug.WriteLine("Calculated:" + data.BytesSentToReplicaSec);
                }

                if (collection.CounterName == "Bytes Received from Replica/sec")
                  data.BytesReceivedFromReplicaSec =
                    Helper.CalculateDiff(ref data.BytesReceivedFromReplicaSecCounter, id.RawValue.ToString(), intervalInSeconds, true) /
                    1024; // KB

                if (collection.CounterName == "Bytes Sent to Transport/sec")
                  data.BytesSentToTransportSec =
                    Helper.CalculateDiff(ref data.BytesSentToTransportSecCounter, id.RawValue.ToString(), intervalInSeconds, true) / 1024; // KB

                if (collection.CounterName == "Receives from Replica/sec")
                  data.ReceivesFromReplicaSec =
                    Helper.CalculateDiff(ref data.ReceivesFromReplicaSecCounter, id.RawValue.ToString(), intervalInSeconds, true);

                if (collection.CounterName == "Sends to Replica/sec")
                  data.SendsToReplicaSec =
                    Helper.CalculateDiff(ref data.SendsToReplicaSecCounter, id.RawValue.ToString(), intervalInSeconds, true);

                if (collection.CounterName == "Sends to Transport/sec")
                  data.SendsToTransportSec =
                    Helper.CalculateDiff(ref data.SendsToTransportSecCounter, id.RawValue.ToString(), intervalInSeconds, true);

                if (collection.CounterName == "Resent Messages/sec")
                  data.ResentMessagesSec =
                    Helper.CalculateDiff(ref data.ResentMessagesSecCounter, id.RawValue.ToString(), intervalInSeconds, true);

                if (collection.CounterName == "Flow Control Time (ms/sec)")
                  data.FlowControlTimeMsSec =
                    Helper.CalculateDiff(ref data.FlowControlTimeMsSecCounter, id.RawValue.ToString(), intervalInSeconds, true);

                if (collection.CounterName == "Flow Control/sec")
                  data.FlowControlSec = Helper.CalculateDiff(ref data.FlowControlSecCounter, id.RawValue.ToString(), intervalInSeconds, true);
              }
            }
          }
          catch (Exception ex)
          {
            logger.Error(ex);
          }
        }
        else
        {
          // use the cached view of the performance objects until there is a freshed version available from disk
          logger.Info(
            $"Updating Availability Replica performance counters from SqlServer.ServerPerfCountersTable, rows: {SqlServer.ServerPerfCountersList.Count}");
          // This early return, and the one after the filter, exits before AddValuesToLists, the
          // timestamp and the event. The next pass then measures its interval from the older
          // timestamp.
          if (SqlServer.ServerPerfCountersList.Count == 0)
            return;
          // create filtered view of availability replica collection counters
          List<PCntr> filteredReplicaView = SqlServer.ServerPerfCountersList.Where(x => x.Obj == this.SqlServer.PerfmonInstanceName + ":Availability Replica").Select(x => x).ToList();
          logger.Info($"Filtered replica performance counters count: {filteredReplicaView.Count}");
          if (filteredReplicaView.Count == 0)
            return;
          foreach (PCntr data in filteredReplicaView)
          {
            // Here the try wraps each row, so a bad row skips only itself and the loop moves on to
            // the next.
            try
            {
              string name = data.Cntr;
              string val = data.Val;
              // Inst is trimmed before lookup and creation, so padded names still map to one
              // entry.
              string perfmonInstanceName = data.Inst.Trim();

              //OR group: for AlwaysOn  , or :for regular instance
              ReplicaPerformance rp;
              // LookupReplicaPerformance takes no lock of its own, so it is called inside this
              // lock, and the search and the add happen as one step.
              lock (this.ReplicaPerformanceInstances)
              {
                rp = LookupReplicaPerformance(perfmonInstanceName);
                if (rp == null)
                {
                  Debug.WriteLine($"Creating new ReplicaPerformance for instance: {perfmonInstanceName}");
                  rp = new ReplicaPerformance(perfmonInstanceName, SqlServer.CollectionDataPoints, intervalInSeconds);
                  this.ReplicaPerformanceInstances.Add(rp);
                }
              }

              if (name == "Bytes Sent to Replica/sec")
                rp.BytesSentToReplicaSec = Helper.CalculateDiff(ref rp.BytesSentToReplicaSecCounter, val, intervalInSeconds, true) / 1024; // KB

              if (name == "Bytes Received from Replica/sec")
                rp.BytesReceivedFromReplicaSec = Helper.CalculateDiff(ref rp.BytesReceivedFromReplicaSecCounter, val, intervalInSeconds, true) /
                                                 1024; // KB

              if (name == "Bytes Sent to Transport/sec")
                rp.BytesSentToTransportSec = Helper.CalculateDiff(ref rp.BytesSentToTransportSecCounter, val, intervalInSeconds, true) / 1024; // KB

              if (name == "Sends to Replica/sec")
                rp.SendsToReplicaSec = Helper.CalculateDiff(ref rp.SendsToReplicaSecCounter, val, intervalInSeconds, true);

              if (name == "Sends to Transport/sec")
                rp.SendsToTransportSec = Helper.CalculateDiff(ref rp.SendsToTransportSecCounter, val, intervalInSeconds, true);

              if (name == "Resent Messages/sec")
                rp.ResentMessagesSec = Helper.CalculateDiff(ref rp.ResentMessagesSecCounter, val, intervalInSeconds, true);

              if (name == "Receives from Replica/sec")
                rp.ReceivesFromReplicaSec = Helper.CalculateDiff(ref rp.ReceivesFromReplicaSecCounter, val, intervalInSeconds, true);

              if (name == "Flow Control Time (ms/sec)")
                rp.FlowControlTimeMsSec = Helper.CalculateDiff(ref rp.FlowControlTimeMsSecCounter, val, intervalInSeconds, true);

              if (name == "Flow Control/sec")
                rp.FlowControlSec = Helper.CalculateDiff(ref rp.FlowControlSecCounter, val, intervalInSeconds, true);
            }
            catch (Exception ex)
            {
              logger.Error(ex);
            }
          }
        }
        // Every tracked instance appends values, including ones that got no new counter data in
        // this pass.
        lock (this.ReplicaPerformanceInstances)
        {
          this.ReplicaPerformanceInstances.ForEach(x => x.AddValuesToLists());
        }
        // The timestamp is stamped after the work, so the next interval covers the whole span
        // between completed passes.
        this._lastRefreshedAt = DateTime.Now;
        this.OnDataRefreshed(new EventArgs());
      }
      catch (Exception ex)
      {
        logger.Error(ex);
      }
    }, new object[] { });
  }

  /// <summary>
  /// Splits at the first colon into group and instance. For "AG1:Rep2", the colon index is 3, Group
  /// is "AG1", and InstanceName is Substring(4, 8 - 4) = "Rep2"; both parts must match. A name
  /// without a colon matches on InstanceName alone. A null name throws, and no match returns null.
  /// </summary>
  public ReplicaPerformance LookupReplicaPerformance(string perfmonInstanceName)
  {
    ReplicaPerformance rp = null;
    if (perfmonInstanceName.Contains(":"))
    {
      var Group = perfmonInstanceName.Substring(0, perfmonInstanceName.IndexOf(":"));
      var InstanceName = perfmonInstanceName.Substring(perfmonInstanceName.IndexOf(":") + 1, perfmonInstanceName.Length - (perfmonInstanceName.IndexOf(":") + 1));
      rp = this.ReplicaPerformanceInstances.FirstOrDefault(x =>
        x.InstanceName == InstanceName &&
        x.Group == Group);
    }
    else rp = this.ReplicaPerformanceInstances.FirstOrDefault(x => x.InstanceName == perfmonInstanceName);

    return rp;
  }
}
