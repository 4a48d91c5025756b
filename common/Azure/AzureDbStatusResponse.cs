/*
 * Carries the state of one Azure SQL database from the service to the desktop as a data contract.
 * It covers identity and connection flags, permission flags, waits, alerts, requests and new
 * deadlocks, tier and sizing, and database options as text. Only members marked DataMember are
 * serialized here; members inherited from ServerResponse follow that class's own contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// Snapshot of one Azure SQL database that the service pushes to the desktop. The point in
    /// time counters travel in PointInTimeCountersDictionary, keyed by counter name
    /// and formatted with the invariant culture.
    /// </summary>
    [DataContract]
    public class AzureDbStatusResponse : ServerResponse
    {
        /// <summary>
        /// Created empty with each new instance, so a sender can add counters without a null check.
        /// </summary>
        [DataMember] public Dictionary<string, string> PointInTimeCountersDictionary { get; set; } = new Dictionary<string, string>();
        [DataMember] public string Name { get; set; }
        [DataMember] public string ServerName { get; set; }
        [DataMember] public string DbName { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool IsConnected { get; set; }
        [DataMember] public bool IsStoppedByUser { get; set; }
        [DataMember] public int RefreshInterval { get; set; }
        [DataMember] public bool ExecuteEveryMinuteQueries { get; set; }

        [DataMember] public bool HasViewDatabaseState { get; set; }
        [DataMember] public bool HasViewDefinition { get; set; }
        [DataMember] public bool HasAlterEventSession { get; set; }
        [DataMember] public bool HasKillDatabaseConnection { get; set; }
        [DataMember] public bool HasViewServerPerformanceState { get; set; }

        /// <summary>
        /// Unlike SessionRequests, these lists have no initializer, so Waits, CurrentWaits,
        /// CurrentAlerts, BasicRequests and NewDeadlocks stay null unless the sender sets them;
        /// readers need a null check.
        /// </summary>
        [DataMember] public List<WaitTotal> Waits { get; set; }
        [DataMember] public List<WaitChange> CurrentWaits { get; set; }
        [DataMember] public List<Alert> CurrentAlerts { get; set; }
        [DataMember] public List<SessionRequest> SessionRequests { get; set; } = new List<SessionRequest>();
        [DataMember] public List<BasicRequest> BasicRequests { get; set; }
        [DataMember] public List<Deadlock> NewDeadlocks { get; set; }

        [DataMember] public string AccessLevel { get; set; }
        [DataMember] public string ServiceTier { get; set; }
        [DataMember] public string ServiceObjective { get; set; }
        /// <summary>
        /// DtuLimit and CoreCount are plain integers and stay 0 when not set.
        /// </summary>
        [DataMember] public int DtuLimit { get; set; }
        [DataMember] public int CoreCount { get; set; }
        [DataMember] public string ElasticPoolName { get; set; }
        /// <summary>
        /// Both storage figures are in MB.
        /// </summary>
        [DataMember] public double AzureAllocatedStorageMb { get; set; }
        [DataMember] public double AzureStorageMb { get; set; }

        /// <summary>
        /// Database properties travel as text rather than typed values, so the receiver shows them
        /// exactly as sent.
        /// </summary>
        [DataMember] public string PropStateDesc { get; set; }
        /// <summary>
        /// Log usage is in KB, whereas the storage figures above are in MB.
        /// </summary>
        [DataMember] public double LogFilesUsedSizeKb { get; set; }
        [DataMember] public string Collation { get; set; }
        [DataMember] public string CompatibilityLevel { get; set; }
        [DataMember] public string ReadOnly { get; set; }
        [DataMember] public string LogReuseWait { get; set; }
        [DataMember] public string SnapshotIsolation { get; set; }
        [DataMember] public string AutoCreateStats { get; set; }
        [DataMember] public string AutoUpdateStats { get; set; }
        [DataMember] public string AutoUpdateStatsAsync { get; set; }
        [DataMember] public string AnsiNullDefault { get; set; }
        [DataMember] public string AnsiNulls { get; set; }
        [DataMember] public string AnsiPadding { get; set; }
        [DataMember] public string AnsiWarnings { get; set; }
        [DataMember] public string ArithAbort { get; set; }
        [DataMember] public string ConcatNullYieldsNull { get; set; }
        [DataMember] public string NumericRoundAbort { get; set; }
        [DataMember] public string QuotedIdentifier { get; set; }
        [DataMember] public string FulltextEnabled { get; set; }
        [DataMember] public string Published { get; set; }
        [DataMember] public string Subscribed { get; set; }
        [DataMember] public string MergePublished { get; set; }
        [DataMember] public string Distributor { get; set; }
        [DataMember] public string SyncWithBackup { get; set; }
        [DataMember] public string BrokerEnabled { get; set; }
    }
}
