using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace priteZaCommon.Model
{
    /// <summary>
    /// A database's Query Store as the query store manager reaches it: the connection string of
    /// the database whose sys.query_store_* views are read.
    /// </summary>
    public class QueryStore
    {
        public QueryStore()
        {
        }

        public QueryStore(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }
    }

    /// <summary>One query's totals over a time range, from the Query Store runtime statistics.</summary>
    [DataContract]
    public class QueryStoreQuery
    {
        [DataMember] public string DbName { get; set; }
        [DataMember] public long QueryId { get; set; }
        [DataMember] public string SqlText { get; set; }
        [DataMember] public long ExecutionCount { get; set; }
        /// <summary>Milliseconds, over all executions.</summary>
        [DataMember] public double TotalDuration { get; set; }
        [DataMember] public double AvgDuration { get; set; }
        [DataMember] public double TotalCpu { get; set; }
        [DataMember] public double TotalLogicalReads { get; set; }
        [DataMember] public int PlanCount { get; set; }
        /// <summary>This query's share of the duration of all the queries read with it.</summary>
        [DataMember] public double PcOfTotalServerDuration { get; set; }
    }

    /// <summary>One plan's executions in one Query Store interval.</summary>
    [DataContract]
    public class QueryStoreQueryPlanBucket
    {
        [DataMember] public long PlanId { get; set; }
        [DataMember] public DateTimeOffset BucketStart { get; set; }
        [DataMember] public long ExecutionCount { get; set; }
        /// <summary>Milliseconds.</summary>
        [DataMember] public double TotalDuration { get; set; }
        [DataMember] public double AvgDuration { get; set; }

        public DateTime BucketStartDt => BucketStart.LocalDateTime;
    }

    /// <summary>A database's Query Store settings, from sys.database_query_store_options.</summary>
    [DataContract]
    public class QueryStoreProperties
    {
        [DataMember] public string DbName { get; set; }
        /// <summary>OFF, READ_ONLY, READ_WRITE or ERROR.</summary>
        [DataMember] public string State { get; set; }
        [DataMember] public string DesiredState { get; set; }
        [DataMember] public int? ReadOnlyReason { get; set; }
        [DataMember] public long CurrentStorageSizeMb { get; set; }
        [DataMember] public long MaxStorageSizeMb { get; set; }
        [DataMember] public string QueryCaptureMode { get; set; }
        [DataMember] public long StaleQueryThresholdDays { get; set; }
        [DataMember] public long IntervalLengthMinutes { get; set; }
    }

    /// <summary>A finding of sp_BlitzQueryStore about one query plan; the names are the procedure's columns.</summary>
    [DataContract]
    public class QueryStoreHealthCheck
    {
        [DataMember] public string database_name { get; set; }
        [DataMember] public long? query_id { get; set; }
        [DataMember] public long? plan_id { get; set; }
        [DataMember] public string warnings { get; set; }
        [DataMember] public string pattern { get; set; }
        [DataMember] public string query_sql_text { get; set; }
        [DataMember] public string query_plan_xml { get; set; }
    }
}

namespace priteZaCommon.Model.Sql
{
    /// <summary>The runtime buckets of every Query Store plan with one plan hash.</summary>
    [DataContract]
    public class QueryStorePlanHistory
    {
        [DataMember] public string PlanHash { get; set; }
        [DataMember] public List<QueryStoreQueryPlanBucket> Buckets { get; set; } = new List<QueryStoreQueryPlanBucket>();
    }
}
