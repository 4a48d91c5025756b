/*
 * Holds the types that carry SQL Server history and plan data, and reads one day's SQLite history
 * log. LogDbFileSql opens the file named by FileName read-only for each query, maps rows with
 * Dapper into LogType, LoggedCounter and LoggedWait, and returns them as lists. The lookup queries
 * give the names behind the counter and wait ids. SqlServerHistory is the serializable result for
 * a time range, with one time-keyed series per metric plus drive, file, deadlock, wait and alert
 * lists. SqlExecutionPlanOperation is a flat row of operator estimates linked to its parent by
 * node id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>One operator of an execution plan, as the plan viewers parse it from the plan XML.</summary>
    public class SqlExecutionPlanOperation
    {
        /// <summary>
        /// A list of these forms the plan tree only through the NodeId and ParentNodeId pairs;
        /// there are no child references.
        /// </summary>
        public int NodeId { get; set; }
        public int ParentNodeId { get; set; }
        public string PhysicalOperator { get; set; }
        public string LogicalOperator { get; set; }
        public string EstimatedExecutionMode { get; set; }
        public double EstimatedRows { get; set; }
        public double EstimatedIO { get; set; }
        public double EstimatedCPU { get; set; }
        /// <summary>
        /// Nullable, unlike the other estimates, so an absent value stays distinct from zero.
        /// </summary>
        public double? EstimateRebinds { get; set; }
        public double? EstimateRewinds { get; set; }
        public double EstimatedCostPc { get; set; }
    }
}

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// One day's history log (yyyyMMdd.db, SQLite) written by the LogManager: counter and wait
    /// samples keyed by instance, with their type names in lookup tables. Log times are
    /// yyyyMMddHHmmss longs.
    /// </summary>
    public class LogDbFileSql
    {
        public string FileName { get; set; }
        public int IsoDate { get; set; }

        /// <summary>
        /// Opens a new connection that the caller disposes. ReadOnly mode never creates the file,
        /// so a missing FileName makes Open throw, and none of these queries can write to the log.
        /// </summary>
        private SqliteConnection Open()
        {
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = FileName, Mode = SqliteOpenMode.ReadOnly }.ToString());
            conn.Open();
            return conn;
        }

        public async Task<List<LogType>> GetCounterTypes()
        {
            // The alias Id matches LogType.Id, and Dapper maps the name column onto LogType.name.
            using (var conn = Open())
                return (await conn.QueryAsync<LogType>("select id Id, name from countertypes")).ToList();
        }

        public async Task<List<LogType>> GetWaitTypes()
        {
            using (var conn = Open())
                return (await conn.QueryAsync<LogType>("select id Id, name from waittypes")).ToList();
        }

        /// <summary>The counter samples of one logged instance, in time order.</summary>
        public async Task<List<LoggedCounter>> GetDailyCounters(int instanceId)
        {
            // cast(count as text) returns each value as text whatever numeric type SQLite stored
            // it with, which matches the string LoggedCounter.count. The instanceId property of
            // the anonymous object binds @instanceId. Because logtime is a yyyyMMddHHmmss number,
            // numeric order is time order.
            using (var conn = Open())
                return (await conn.QueryAsync<LoggedCounter>(
                    "select logtime, counterid, cast(count as text) count from counters where instanceid = @instanceId order by logtime",
                    new { instanceId })).ToList();
        }

        /// <summary>The wait samples of one logged instance, in time order.</summary>
        public async Task<List<LoggedWait>> GetDailyWaits(int instanceId)
        {
            // Same filter and ordering as GetDailyCounters; waittime is read as a long.
            using (var conn = Open())
                return (await conn.QueryAsync<LoggedWait>(
                    "select logtime, typeid, waittime from waits where instanceid = @instanceId order by logtime",
                    new { instanceId })).ToList();
        }
    }

    /// <summary>
    /// An id and its name from countertypes or waittypes.
    /// </summary>
    public class LogType
    {
        public int Id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Property names match the selected columns in lower case. count stays text, and a caller that
    /// needs a number parses it.
    /// </summary>
    public class LoggedCounter
    {
        /// <summary>
        /// yyyyMMddHHmmss as one number. Dividing by 1000000 gives yyyyMMdd, and the remainder is
        /// HHmmss, so 123045 means 12:30:45.
        /// </summary>
        public long logtime { get; set; }
        public int counterid { get; set; }
        public string count { get; set; }
    }

    public class LoggedWait
    {
        public long logtime { get; set; }
        public int typeid { get; set; }
        public long waittime { get; set; }
    }

    /// <summary>A SQL Server instance's logged history over a time range, per metric.</summary>
    [DataContract]
    public class SqlServerHistory : HistoryDataBase
    {
        /// <summary>
        /// The fields have no initializers, so each series stays null until the code that builds
        /// the history assigns it. A deserialized instance holds only the members its data carried.
        /// </summary>
        [DataMember] public List<KeyValuePair<DateTime, double>> ListCpu;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListSqlCpuPc;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListNonSqlCpuPc;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListActiveConnections;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBlockedConnections;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBlockingConnections;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListReads;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListWrites;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBatchRequests;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListSqlCompilations;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListSqlReCompilations;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListTransactionsSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListDeadLocksSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferCacheHitRatio;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListPlanCacheHitRatio;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferPageLifeExpectancy;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferPageLookupsSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferLazyWritesSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferReadaheadPagesSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferPagePhysicalReadsSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferPagePhysicalWritesSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferFreePages;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferDatabasePages;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferStolenPages;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBufferReservedPages;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListFreeListStallsSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBulkCopyThroughputSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBackupRestoreThroughputSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListShrinkDataMovementBytesSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListIndexLookups;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListIndexScans;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListIndexSeeks;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListIndexUpdates;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListPacketErrors;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListPacketsReceived;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListPacketsSent;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListInstanceTargetMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListInstanceTotalMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListPlanCacheMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListFreeMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListGrantedMemMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListRequestedMemMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListMemoryGrantsPending;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListMemoryGrantsOutstanding;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListOsAvailableMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListPhysicalMemoryInUseMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListTempDbLogFreeMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListTempDbLogUsedMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListLogFlushWaitsSec;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAzureDbAvgCpuPc;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAzureDbAvgDataIoPc;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAzureDbAvgLogIoPc;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAzureDbAvgMemoryPc;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAzureDbAvgMemoryGrantWaitMs;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAzureDbLogFilesSizeMb;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAzureDbServerLatencyMs;
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAzureDbWaitMs;
        /// <summary>
        /// Drive history keyed by a string. Each sample is a full DriveCounters snapshot with its
        /// time rather than a single number.
        /// </summary>
        [DataMember] public Dictionary<string, List<KeyValuePair<DateTime, DriveCounters>>> LoggedDrives;
        [DataMember] public List<LoggedFile> LoggedFilesList;
        [DataMember] public List<Deadlock> DeadlocksGraphList;
        [DataMember] public List<Wait> WaitsList;
        [DataMember] public List<Alert> AlertsList;
        [DataMember] public List<string> SqlStatementMasterList;
    }
}
