/*
 * Runs a fixed set of diagnostic SQL queries against one Azure SQL database and records each
 * outcome on a HealthCheck object. The constructor builds the built-in list through Check, which
 * also records in _failResults whether rows from that check mean "Fail" or "Warning".
 * RefreshHealthChecks walks HealthChecksList in order and hands each check to RunCheck. It passes
 * a token from a fresh CancellationTokenSource that Cancel can trigger. RunCheck opens its own
 * connection, turns every returned row into a line of Details and sets Result and Comment, or
 * Error on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// The health checks of one Azure SQL database. Each check's query returns one row per
    /// finding: no rows passes, rows make the check fail (or warn) with the rows as its details.
    /// </summary>
    public class AzureDbHealthchecks
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly AzureDb _azureDb;
        /// <summary>
        /// Replaced on every refresh; Cancel acts on the latest one and does nothing before the
        /// first refresh.
        /// </summary>
        private CancellationTokenSource _cancel;

        public AzureDbHealthchecks(AzureDb azureDb)
        {
            _azureDb = azureDb;
            // Field initializers run before the constructor body, so _failResults already exists
            // when CreateChecks fills it through Check.
            HealthChecksList = CreateChecks();
        }

        public List<HealthCheck> HealthChecksList { get; }

        /// <summary>The result of a built-in check that finds rows: "Fail", or "Warning" for advice.</summary>
        private readonly Dictionary<string, string> _failResults = new Dictionary<string, string>();

        /// <summary>
        /// The fail result is keyed by check name, so a later check with the same name overwrites
        /// the earlier entry. Order, description and SQL go straight onto the new HealthCheck.
        /// </summary>
        private HealthCheck Check(int order, string name, HealthCheckCategory category, string description, string sql, string failResult = "Fail")
        {
            _failResults[name] = failResult;
            return new HealthCheck(name, category) { SortOrder = order, Description = description, Sql = sql };
        }

        private List<HealthCheck> CreateChecks()
        {
            // Each query returns rows only for findings. In Storage Space, SpaceUsed counts 8 KB
            // pages, and HAVING without GROUP BY treats all data files as one group, so at most
            // one row appears. Example: 100,000 pages is 781 MB after integer division, under 90%
            // of a 1,024 MB maximum (921.6 MB), so the check passes. Heaps, Disabled Indexes,
            // Untrusted Foreign Keys and Stale Statistics each cap their findings at 50 rows.
            return new List<HealthCheck>
            {
                Check(1, "Auto Create Statistics", HealthCheckCategory.Database, "Statistics should be created automatically",
                    "SELECT name FROM sys.databases WHERE name = DB_NAME() AND is_auto_create_stats_on = 0"),
                Check(2, "Auto Update Statistics", HealthCheckCategory.Database, "Statistics should be updated automatically",
                    "SELECT name FROM sys.databases WHERE name = DB_NAME() AND is_auto_update_stats_on = 0"),
                Check(3, "Query Store", HealthCheckCategory.Performance, "Query Store should be on and writable",
                    "SELECT actual_state_desc FROM sys.database_query_store_options WHERE actual_state_desc <> 'READ_WRITE'", "Warning"),
                Check(4, "Storage Space", HealthCheckCategory.Database, "Data should use under 90% of the maximum size",
                    "SELECT CAST(SUM(CAST(FILEPROPERTY(name, 'SpaceUsed') AS bigint)) * 8 / 1024 AS varchar(20)) + ' MB used of ' + CAST(CAST(DATABASEPROPERTYEX(DB_NAME(), 'MaxSizeInBytes') AS bigint) / 1048576 AS varchar(20)) + ' MB' " +
                    "FROM sys.database_files WHERE type = 0 HAVING SUM(CAST(FILEPROPERTY(name, 'SpaceUsed') AS bigint)) * 8192.0 > 0.9 * CAST(DATABASEPROPERTYEX(DB_NAME(), 'MaxSizeInBytes') AS bigint)"),
                Check(5, "Resource Limits", HealthCheckCategory.Performance, "CPU, data IO, log IO and memory stayed under 90% in the last hour",
                    "SELECT CONVERT(varchar(20), end_time, 120) + ' cpu ' + CAST(avg_cpu_percent AS varchar(10)) + '% data io ' + CAST(avg_data_io_percent AS varchar(10)) + '% log io ' + CAST(avg_log_write_percent AS varchar(10)) + '% memory ' + CAST(avg_memory_usage_percent AS varchar(10)) + '%' " +
                    "FROM sys.dm_db_resource_stats WHERE avg_cpu_percent > 90 OR avg_data_io_percent > 90 OR avg_log_write_percent > 90 OR avg_memory_usage_percent > 90", "Warning"),
                Check(6, "Heaps", HealthCheckCategory.Performance, "User tables should have a clustered index",
                    "SELECT TOP (50) s.name + '.' + t.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id JOIN sys.indexes i ON i.object_id = t.object_id AND i.index_id = 0 WHERE t.is_ms_shipped = 0", "Warning"),
                Check(7, "Disabled Indexes", HealthCheckCategory.Performance, "No index should be disabled",
                    "SELECT TOP (50) OBJECT_SCHEMA_NAME(object_id) + '.' + OBJECT_NAME(object_id) + ' ' + name FROM sys.indexes WHERE is_disabled = 1", "Warning"),
                Check(8, "Untrusted Foreign Keys", HealthCheckCategory.Database, "Foreign keys should be trusted so the optimizer can use them",
                    "SELECT TOP (50) OBJECT_SCHEMA_NAME(parent_object_id) + '.' + OBJECT_NAME(parent_object_id) + ' ' + name FROM sys.foreign_keys WHERE is_not_trusted = 1 AND is_disabled = 0", "Warning"),
                Check(9, "Stale Statistics", HealthCheckCategory.Performance, "Statistics of changed tables should have been updated in the last 30 days",
                    "SELECT TOP (50) OBJECT_SCHEMA_NAME(s.object_id) + '.' + OBJECT_NAME(s.object_id) + ' ' + s.name FROM sys.stats s CROSS APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) p " +
                    "WHERE OBJECTPROPERTY(s.object_id, 'IsUserTable') = 1 AND p.modification_counter > 0 AND p.last_updated < DATEADD(DAY, -30, GETDATE())", "Warning")
            };
        }

        /// <summary>Runs every check against the database, one after another.</summary>
        public async Task RefreshHealthChecks()
        {
            // Each refresh gets a new source, so its token starts uncancelled even after an
            // earlier Cancel.
            _cancel?.Dispose();
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            foreach (var hc in HealthChecksList)
            {
                // Checked between checks; the same token also interrupts the running check's open,
                // execute and read calls.
                if (token.IsCancellationRequested)
                {
                    break;
                }
                // Awaited one at a time, so a slow query delays the checks after it. RunCheck
                // catches its own errors, so one failing check does not end the loop.
                await RunCheck(hc, token);
            }
        }

        public void Cancel()
        {
            // Null before the first refresh, when there is nothing to cancel.
            _cancel?.Cancel();
        }

        /// <summary>Runs one check (a built-in or a custom one): rows mean it failed.</summary>
        public async Task RunCheck(HealthCheck hc, CancellationToken token)
        {
            // Custom checks always use "Fail". Built-in ones take the value Check stored under
            // their name, or "Fail" if the name is not found.
            string failResult = !hc.IsCustom && _failResults.TryGetValue(hc.Name, out var r) ? r : "Fail";
            // Marked running before the connection opens, so a slow connect already shows as
            // running.
            hc.SetRunning();
            var details = new List<string>();
            try
            {
                // Uses the database's own connection string, not the server's.
                using (var conn = new SqlConnection(_azureDb.ConnectionString))
                {
                    await conn.OpenAsync(token);
                    // A check with no timeout of its own gets 30 seconds.
                    using (var cmd = new SqlCommand(hc.Sql, conn) { CommandTimeout = hc.QueryTimeoutSecs ?? 30 })
                    using (var rdr = await cmd.ExecuteReaderAsync(token))
                    {
                        while (await rdr.ReadAsync(token))
                        {
                            var values = new object[rdr.FieldCount];
                            rdr.GetValues(values);
                            // Each row becomes one line of its column values joined by ", ", with
                            // NULL shown as empty text; for example, a Heaps row gives
                            // "dbo.Orders".
                            details.Add(string.Join(", ", values.Select(v => v is DBNull ? "" : Convert.ToString(v))));
                        }
                    }
                }
                hc.Details = string.Join(Environment.NewLine, details);
                // Zero rows passes with empty Details and Comment. Example: three Heaps rows give
                // Result "Warning" and Comment "3 finding(s)".
                hc.Result = details.Count == 0 ? "Pass" : failResult;
                hc.Comment = details.Count == 0 ? "" : details.Count + " finding(s)";
            }
            catch (Exception ex)
            {
                // Any failure lands here, including cancellation through the token. Result becomes
                // "Error", Comment is cleared, the message is kept and the exception is logged
                // only at Debug.
                logger.Debug(ex, "Health check " + hc.Name + " failed on " + _azureDb.InstanceName);
                hc.Result = "Error";
                hc.Comment = "";
                hc.ErrorMessage = ex.Message;
            }
        }
    }
}
