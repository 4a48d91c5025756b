/*
 * Runs SQL Server catalog and DMV queries that describe indexes (usage, partitions, missing and
 * unused indexes, fragmentation), and builds and runs the ALTER INDEX statements that defragment
 * them. Every read goes through Query, which opens a fresh SqlConnection per call and uses Dapper
 * to map rows to the target type by column alias. Each SQL alias must therefore match a property
 * name of the type it fills. ForDatabase points a server connection string at another catalog, so
 * names from ReadOnlineDatabases can be read one database at a time. PartitionRow holds one
 * partitions row and turns it into the FragmentIndex that AnalyseIndex and DefragStatement take,
 * or into an IndexPhysicalStat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("quateRo.Tests")]

namespace priteZaCommon.Sql
{
    /// <summary>
    /// The index DMV queries shared by SqlIndexes (a database node's index views) and the local
    /// IndexManager (analysis, defragmentation and jobs). Each runs on its own connection to the
    /// database named in the connection string.
    /// </summary>
    internal static class IndexQueries
    {
        /// <summary>
        /// Lists the indexes of user tables in the current database with read and write counts. The
        /// LEFT JOIN keeps indexes that have no usage row yet, and ISNULL turns their counts into
        /// 0. LastUserRead is the latest of the three read timestamps, taken through a VALUES row
        /// constructor; MAX ignores nulls there. Rows come most-read first.
        /// </summary>
        private const string UsageSql = @"
SELECT s.name AS [Schema], o.name AS TableName, i.name AS IndexName, i.type_desc AS IndexType,
       ISNULL(u.user_seeks, 0) AS UserSeeks, ISNULL(u.user_scans, 0) AS UserScans,
       ISNULL(u.user_lookups, 0) AS UserLookups, ISNULL(u.user_updates, 0) AS UserUpdates,
       (SELECT MAX(v) FROM (VALUES (u.last_user_seek), (u.last_user_scan), (u.last_user_lookup)) AS r(v)) AS LastUserRead,
       u.last_user_update AS LastUserUpdate
FROM sys.indexes i
JOIN sys.objects o ON o.object_id = i.object_id
JOIN sys.schemas s ON s.schema_id = o.schema_id
LEFT JOIN sys.dm_db_index_usage_stats u ON u.database_id = DB_ID() AND u.object_id = i.object_id AND u.index_id = i.index_id
WHERE o.is_ms_shipped = 0 AND o.type = 'U' AND i.type > 0
ORDER BY ISNULL(u.user_seeks, 0) + ISNULL(u.user_scans, 0) + ISNULL(u.user_lookups, 0) DESC;";

        /// <summary>
        /// Gives one row per partition of each named index on user tables, so an unpartitioned
        /// index yields a single row. SizeMb turns 8 KB pages into megabytes, e.g. 1280 used pages
        /// give 10.0. The scheme and function joins are LEFT JOINs, so for an unpartitioned index
        /// they are null and IsPartitioned is 0. Partition n's lower bound is boundary n-1 and its
        /// upper bound is boundary n, so the first partition has no lower value and the last has no
        /// upper value. Boundary values are converted to nvarchar(200) so any key type fits one
        /// string column.
        /// </summary>
        private const string PartitionsSql = @"
SELECT s.name AS [Schema], o.name AS TableName, i.name AS IndexName, i.index_id AS IndexId, i.type_desc AS IndexType,
       p.partition_number AS PartitionNum, i.is_primary_key AS IsPrimaryKey, i.is_disabled AS IsDisabled,
       ps.used_page_count AS PageCount, CAST(ps.used_page_count * 8 / 1024.0 AS float) AS SizeMb, ps.row_count AS [RowCount],
       STATS_DATE(i.object_id, i.index_id) AS StatsUpdated,
       DATEDIFF(hour, STATS_DATE(i.object_id, i.index_id), GETDATE()) AS StatsAgeHours,
       CAST(CASE WHEN pf.function_id IS NULL THEN 0 ELSE 1 END AS bit) AS IsPartitioned,
       pf.name AS PartitionFunction, sch.name AS PartitionScheme,
       CASE WHEN pf.function_id IS NULL THEN NULL WHEN pf.boundary_value_on_right = 1 THEN 'RANGE RIGHT' ELSE 'RANGE LEFT' END AS PartitionRange,
       CONVERT(nvarchar(200), lo.value) AS PartitionLowerBoundaryValue,
       CONVERT(nvarchar(200), hi.value) AS PartitionUpperBoundaryValue
FROM sys.indexes i
JOIN sys.objects o ON o.object_id = i.object_id AND o.is_ms_shipped = 0 AND o.type = 'U'
JOIN sys.schemas s ON s.schema_id = o.schema_id
JOIN sys.partitions p ON p.object_id = i.object_id AND p.index_id = i.index_id
JOIN sys.dm_db_partition_stats ps ON ps.partition_id = p.partition_id
LEFT JOIN sys.partition_schemes sch ON sch.data_space_id = i.data_space_id
LEFT JOIN sys.partition_functions pf ON pf.function_id = sch.function_id
LEFT JOIN sys.partition_range_values lo ON lo.function_id = pf.function_id AND lo.boundary_id = p.partition_number - 1
LEFT JOIN sys.partition_range_values hi ON hi.function_id = pf.function_id AND hi.boundary_id = p.partition_number
WHERE i.type > 0 AND i.name IS NOT NULL
ORDER BY s.name, o.name, i.name, p.partition_number;";

        /// <summary>
        /// Format template: {0} is an optional TOP clause and {1} the database filter, filled by
        /// ReadMissing and ReadTopMissing. Impact multiplies seeks plus scans by average total cost
        /// and average impact, e.g. 100 seeks, 0 scans, cost 2.5 and impact 40 give 10000. Names
        /// are resolved with the row's database id, so rows of other databases still get names from
        /// one connection.
        /// </summary>
        private const string MissingSelect = @"
SELECT {0} DB_NAME(d.database_id) AS [Database],
       OBJECT_SCHEMA_NAME(d.object_id, d.database_id) AS [Schema], OBJECT_NAME(d.object_id, d.database_id) AS [Table],
       d.equality_columns AS EqualityColumns, d.inequality_columns AS InequalityColumns, d.included_columns AS IncludedColumns,
       s.user_seeks AS UserSeeks, s.user_scans AS UserScans, s.avg_user_impact AS AvgUserImpact,
       CAST((s.user_seeks + s.user_scans) * s.avg_total_user_cost * s.avg_user_impact AS float) AS Impact
FROM sys.dm_db_missing_index_details d
JOIN sys.dm_db_missing_index_groups g ON g.index_handle = d.index_handle
JOIN sys.dm_db_missing_index_group_stats s ON s.group_handle = g.index_group_handle
WHERE {1}
ORDER BY Impact DESC;";

        /// <summary>
        /// Nonclustered indexes that back neither a primary key nor a unique constraint, with usage
        /// counts (0 when there is no usage row) and size summed over all partitions. Sorted by
        /// reads ascending, then updates descending, so indexes never read but often written come
        /// first.
        /// </summary>
        private const string UnusedSql = @"
SELECT DB_NAME() AS [Database], s.name AS [Schema], o.name AS [Table], i.name AS [Index],
       ISNULL(u.user_seeks, 0) AS UserSeeks, ISNULL(u.user_scans, 0) AS UserScans,
       ISNULL(u.user_lookups, 0) AS UserLookups, ISNULL(u.user_updates, 0) AS UserUpdates,
       CAST(ISNULL((SELECT SUM(ps.used_page_count) FROM sys.dm_db_partition_stats ps
                    WHERE ps.object_id = i.object_id AND ps.index_id = i.index_id), 0) * 8 / 1024.0 AS float) AS SizeMb
FROM sys.indexes i
JOIN sys.objects o ON o.object_id = i.object_id AND o.is_ms_shipped = 0 AND o.type = 'U'
JOIN sys.schemas s ON s.schema_id = o.schema_id
LEFT JOIN sys.dm_db_index_usage_stats u ON u.database_id = DB_ID() AND u.object_id = i.object_id AND u.index_id = i.index_id
WHERE i.type_desc = 'NONCLUSTERED' AND i.is_primary_key = 0 AND i.is_unique_constraint = 0
ORDER BY ISNULL(u.user_seeks, 0) + ISNULL(u.user_scans, 0) + ISNULL(u.user_lookups, 0), ISNULL(u.user_updates, 0) DESC;";

        private const string AnalyseSql = @"
DECLARE @objectId int = OBJECT_ID(@table);
DECLARE @indexId int = (SELECT index_id FROM sys.indexes WHERE object_id = @objectId AND name = @index);
IF @indexId IS NOT NULL
    SELECT TOP (1) CAST(ps.avg_fragmentation_in_percent AS decimal(9, 2)) AS AvgFragPcDecimal,
           ps.page_count AS PageCount, CAST(ps.page_count * 8 / 1024.0 AS float) AS SizeMb
    FROM sys.dm_db_index_physical_stats(DB_ID(), @objectId, @indexId, @partition, 'LIMITED') ps
    WHERE ps.alloc_unit_type_desc = 'IN_ROW_DATA';";

        /// <summary>
        /// Database names the login can open, after the id and state filters, sorted by name;
        /// QueryStoreManager walks this list one database at a time.
        /// </summary>
        private const string OnlineDatabasesSql = @"
SELECT name FROM sys.databases
WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1
ORDER BY name;";

        public static async Task<List<IndexUsageStat>> ReadUsage(string connectionString, CancellationToken token)
        {
            return await Query<IndexUsageStat>(connectionString, UsageSql, null, token).ConfigureAwait(false);
        }

        public static async Task<List<PartitionRow>> ReadPartitions(string connectionString, CancellationToken token)
        {
            return await Query<PartitionRow>(connectionString, PartitionsSql, null, token).ConfigureAwait(false);
        }

        public static async Task<List<IndexMissing>> ReadMissing(string connectionString, CancellationToken token)
        {
            // No TOP, and only suggestions for the database the connection is on.
            return await Query<IndexMissing>(connectionString, string.Format(MissingSelect, "", "d.database_id = DB_ID()"), null, token).ConfigureAwait(false);
        }

        /// <summary>The server's highest-impact missing indexes across its user databases.</summary>
        public static async Task<List<IndexMissing>> ReadTopMissing(string connectionString, int top, CancellationToken token)
        {
            // top goes in as a parameter, not spliced into the SQL text. The filter spans every
            // database on the server above that id, not just the connected one.
            return await Query<IndexMissing>(connectionString, string.Format(MissingSelect, "TOP (@top)", "d.database_id > 4"), new { top }, token).ConfigureAwait(false);
        }

        public static async Task<List<IndexUnused>> ReadUnused(string connectionString, CancellationToken token)
        {
            return await Query<IndexUnused>(connectionString, UnusedSql, null, token).ConfigureAwait(false);
        }

        public static async Task<List<string>> ReadOnlineDatabases(string connectionString, CancellationToken token)
        {
            // The single name column maps straight to string.
            return await Query<string>(connectionString, OnlineDatabasesSql, null, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Fragmentation of one index partition (LIMITED scan); null when the index no longer exists.
        /// </summary>
        public static async Task<FragmentIndex> AnalyseIndex(string connectionString, FragmentIndex index, CancellationToken token)
        {
            // A PartitionNum of 0 or less is sent as partition 1 so the DMV gets a valid partition
            // number; the original PartitionNum is still copied back below.
            var rows = await Query<FragmentIndex>(connectionString, AnalyseSql,
                new { table = index.QuotedTable, index = index.IndexName, partition = index.PartitionNum < 1 ? 1 : index.PartitionNum }, token).ConfigureAwait(false);
            var result = rows.FirstOrDefault();
            // No row (the name no longer resolves, or that partition has no in-row data) gives
            // null.
            if (result == null) return null;
            // The query fills only AvgFragPcDecimal, PageCount and SizeMb, so identity fields are
            // copied from the input onto the new object; the input itself is left unchanged.
            result.Server = index.Server;
            result.Database = index.Database;
            result.Schema = index.Schema;
            result.TableName = index.TableName;
            result.IndexName = index.IndexName;
            result.PartitionNum = index.PartitionNum;
            result.IsAzureServer = index.IsAzureServer;
            // Rounds half away from zero, e.g. 12.50 gives 13 where the default to-even rounding
            // would give 12; 12.49 gives 12.
            result.AvgFragPc = (int)Math.Round(result.AvgFragPcDecimal, MidpointRounding.AwayFromZero);
            result.AvgFragPcDesc = result.AvgFragPc.ToString();
            result.TaskStatus = "Analyzed";
            return result;
        }

        /// <summary>The ALTER INDEX statement that reorganizes or rebuilds one index (or one of its partitions).</summary>
        public static string DefragStatement(FragmentIndex index, bool rebuild, bool sortInTempDb, bool online)
        {
            // For example, a partitioned index on partition 3 with rebuild and online set gives
            // ALTER INDEX <index> ON <table> REBUILD PARTITION = 3 WITH (ONLINE = ON);
            var sql = "ALTER INDEX " + FragmentIndex.Quote(index.IndexName) + " ON " + index.QuotedTable + (rebuild ? " REBUILD" : " REORGANIZE");
            // Unpartitioned indexes get no PARTITION clause and are processed whole.
            if (index.IsPartitioned) sql += " PARTITION = " + index.PartitionNum;
            // Options apply only to a rebuild, so REORGANIZE ignores both flags. WITH is added
            // only when at least one flag is set, so an empty WITH () never appears.
            if (rebuild && (sortInTempDb || online))
            {
                var options = new List<string>();
                if (sortInTempDb) options.Add("SORT_IN_TEMPDB = ON");
                if (online) options.Add("ONLINE = ON");
                sql += " WITH (" + string.Join(", ", options) + ")";
            }

            return sql + ";";
        }

        public static async Task ExecuteDefrag(string connectionString, string statement, CancellationToken token)
        {
            // Uses its own command rather than Query because the statement returns no rows.
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(token).ConfigureAwait(false);
                // A CommandTimeout of 0 means no time limit, so a long rebuild stops only through
                // the token.
                using (var cmd = new SqlCommand(statement, conn) { CommandTimeout = 0 })
                {
                    await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                }
            }
        }

        public static async Task<List<T>> Query<T>(string connectionString, string sql, object parameters, CancellationToken token, int timeoutSeconds = 300)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(token).ConfigureAwait(false);
                var rows = await conn.QueryAsync<T>(new CommandDefinition(sql, parameters, commandTimeout: timeoutSeconds, cancellationToken: token)).ConfigureAwait(false);
                // Materializes the rows into a List inside the using block, while the connection
                // is still open.
                return rows.ToList();
            }
        }

        /// <summary>The connection string with another initial catalog.</summary>
        public static string ForDatabase(string connectionString, string database)
        {
            // Replaces only the initial catalog and keeps the server, credentials and other
            // settings of the original string.
            return new SqlConnectionStringBuilder(connectionString) { InitialCatalog = database }.ConnectionString;
        }
    }

    /// <summary>One row of the partitions query.</summary>
    internal class PartitionRow
    {
        /// <summary>
        /// Dapper fills these from the PartitionsSql column aliases, so renaming a property means
        /// renaming its alias too.
        /// </summary>
        public string Schema { get; set; }
        public string TableName { get; set; }
        public string IndexName { get; set; }
        public int IndexId { get; set; }
        public string IndexType { get; set; }
        public int PartitionNum { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsDisabled { get; set; }
        public long PageCount { get; set; }
        public double SizeMb { get; set; }
        public long RowCount { get; set; }
        public DateTime? StatsUpdated { get; set; }
        /// <summary>
        /// Null when the statistics were never updated, because STATS_DATE then gives null.
        /// </summary>
        public int? StatsAgeHours { get; set; }
        public bool IsPartitioned { get; set; }
        public string PartitionFunction { get; set; }
        public string PartitionScheme { get; set; }
        public string PartitionRange { get; set; }
        public string PartitionLowerBoundaryValue { get; set; }
        public string PartitionUpperBoundaryValue { get; set; }

        /// <summary>
        /// Fragmentation stays unset and TaskStatus reads "Not Analyzed" until AnalyseIndex runs.
        /// StatsAge shows hours below 48 and whole days otherwise: 47 gives "47 hours", 50 gives "2
        /// days" by integer division, and null gives "".
        /// </summary>
        public FragmentIndex ToFragmentIndex(string server, string database, bool isAzure)
        {
            return new FragmentIndex
            {
                Server = server,
                Database = database,
                Schema = Schema,
                TableName = TableName,
                IndexName = IndexName,
                IndexId = IndexId,
                IndexType = IndexType,
                PartitionNum = PartitionNum,
                IsPrimaryKey = IsPrimaryKey,
                IsDisabled = IsDisabled,
                PageCount = PageCount,
                SizeMb = SizeMb,
                StatsUpdated = StatsUpdated,
                StatsAgeHours = StatsAgeHours,
                StatsAge = StatsAgeHours == null ? "" : StatsAgeHours < 48 ? StatsAgeHours + " hours" : (StatsAgeHours / 24) + " days",
                IsPartitioned = IsPartitioned,
                PartitionFunction = PartitionFunction,
                PartitionScheme = PartitionScheme,
                PartitionRange = PartitionRange,
                PartitionLowerBoundaryValue = PartitionLowerBoundaryValue,
                PartitionUpperBoundaryValue = PartitionUpperBoundaryValue,
                IsAzureServer = isAzure,
                TaskStatus = "Not Analyzed"
            };
        }

        /// <summary>
        /// Keeps only names and size figures; no server or database is set.
        /// </summary>
        public IndexPhysicalStat ToPhysicalStat()
        {
            return new IndexPhysicalStat
            {
                Schema = Schema,
                TableName = TableName,
                IndexName = IndexName,
                PartitionNum = PartitionNum,
                RowCount = RowCount,
                PageCount = PageCount,
                SizeMb = SizeMb
            };
        }
    }
}
