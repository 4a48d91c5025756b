/*
 * Runs SQL health checks and records each outcome on the HealthCheck object itself.
 * HealthCheckRunner.Run opens its own connection per check, turns every returned row into one
 * comma-separated line of Details and sets Result to Pass, Fail or Error. Errors from the
 * connection or the query are logged and recorded instead of being thrown. SqlServerHealthchecks
 * holds fixed instance-level checks and runs them all concurrently under a token that Dispose
 * cancels. SqlDbHealthchecks holds database-level checks whose queries depend on the database the
 * connection string opens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Runs health checks: each check's Sql returns one row per finding, so no rows is a Pass and
    /// any row a Fail whose Details list the rows. A check that errors ends as "Error".
    /// </summary>
    public static class HealthCheckRunner
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// SetRunning is called before the try, so a check shows as running before its connection
        /// opens. The token reaches open, execute and read; a cancellation raises
        /// OperationCanceledException, which the catch records as Error like any other failure.
        /// </summary>
        public static async Task Run(string connectionString, HealthCheck hc, CancellationToken token)
        {
            hc.SetRunning();
            try
            {
                var details = new List<string>();
                using (var conn = new SqlConnection(connectionString))
                using (var cmd = new SqlCommand(hc.Sql, conn) { CommandTimeout = hc.QueryTimeoutSecs ?? 30 })
                {
                    await conn.OpenAsync(token);
                    using (var reader = await cmd.ExecuteReaderAsync(token))
                    {
                        while (await reader.ReadAsync(token))
                        {
                            // Each row becomes one line: its values in column order joined by ",
                            // ", with DBNull shown as an empty string. Example: the row ("db1",
                            // DBNull) becomes "db1, ". Values go through ToString, so numbers and
                            // dates follow the current culture.
                            var values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            details.Add(string.Join(", ", values.Select(v => v == DBNull.Value ? "" : v.ToString())));
                        }
                    }
                }

                // Set only after the reader finishes, so a failure while reading records no
                // partial Details. Example: three rows give Result Fail and Comment "3
                // finding(s)", with the three lines separated by newlines.
                hc.Details = string.Join(Environment.NewLine, details);
                hc.Result = details.Count == 0 ? "Pass" : "Fail";
                hc.Comment = details.Count == 0 ? "No findings" : details.Count + " finding(s)";
            }
            catch (Exception ex)
            {
                // The catch sets only Result and ErrorMessage; it does not touch Details or
                // Comment.
                logger.Warn(ex, "Health check " + hc.Name);
                hc.Result = "Error";
                hc.ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Builds a check with the given identity and query. Any other HealthCheck members keep
        /// whatever the constructor gives them.
        /// </summary>
        public static HealthCheck Create(string name, HealthCheckCategory category, int sortOrder, string description, string sql)
        {
            return new HealthCheck(name, category) { SortOrder = sortOrder, Description = description, Sql = sql };
        }
    }

    /// <summary>The instance-level health checks of one server.</summary>
    public class SqlServerHealthchecks : IDisposable
    {
        private SqlServer _sqlServer;
        /// <summary>
        /// Cancelled by Dispose, which stops RefreshHealthChecks runs in progress. Each cancelled
        /// check ends as Error.
        /// </summary>
        private CancellationTokenSource _cancel = new CancellationTokenSource();

        public SqlServerHealthchecks(SqlServer sqlServer)
        {
            _sqlServer = sqlServer;
            // Sort orders run from 1 to 10. In msdb.dbo.backupset, type 'D' is a full database
            // backup and 'L' a log backup, and offline databases are left out of both backup
            // checks. In sysjobhistory, step_id 0 is the job outcome row and run_status 0 a
            // failure; agent_datetime joins the integer date and time into a datetime.
            HealthChecksList = new List<HealthCheck>
            {
                HealthCheckRunner.Create("Full backups", HealthCheckCategory.Server, 1,
                    "Databases without a full backup in the last 7 days",
                    @"select d.name from sys.databases d where d.name <> 'tempdb' and d.state_desc = 'ONLINE' and not exists
 (select 1 from msdb.dbo.backupset b where b.database_name = d.name and b.type = 'D' and b.backup_finish_date > dateadd(day, -7, getdate()))"),
                HealthCheckRunner.Create("Log backups", HealthCheckCategory.Server, 2,
                    "Databases in full recovery without a log backup in the last 24 hours",
                    @"select d.name from sys.databases d where d.recovery_model_desc = 'FULL' and d.state_desc = 'ONLINE' and not exists
 (select 1 from msdb.dbo.backupset b where b.database_name = d.name and b.type = 'L' and b.backup_finish_date > dateadd(hour, -24, getdate()))"),
                HealthCheckRunner.Create("Databases offline", HealthCheckCategory.Server, 3,
                    "Databases that are not online", "select name, state_desc from sys.databases where state_desc <> 'ONLINE'"),
                HealthCheckRunner.Create("Auto shrink", HealthCheckCategory.Server, 4,
                    "Databases with auto shrink on", "select name from sys.databases where is_auto_shrink_on = 1"),
                HealthCheckRunner.Create("Page verify", HealthCheckCategory.Server, 5,
                    "Databases whose page verify option is not CHECKSUM",
                    "select name, page_verify_option_desc from sys.databases where page_verify_option_desc <> 'CHECKSUM' and name <> 'tempdb'"),
                HealthCheckRunner.Create("Max server memory", HealthCheckCategory.Performance, 6,
                    "Max server memory left at its default",
                    "select name, value_in_use from sys.configurations where name = 'max server memory (MB)' and value_in_use = 2147483647"),
                HealthCheckRunner.Create("Cost threshold for parallelism", HealthCheckCategory.Performance, 7,
                    "Cost threshold for parallelism left at its default of 5",
                    "select name, value_in_use from sys.configurations where name = 'cost threshold for parallelism' and value_in_use = 5"),
                HealthCheckRunner.Create("Priority boost", HealthCheckCategory.Performance, 8,
                    "Priority boost is on", "select name from sys.configurations where name = 'priority boost' and value_in_use = 1"),
                HealthCheckRunner.Create("Blank passwords", HealthCheckCategory.Security, 9,
                    "SQL logins with a blank password",
                    "select name from sys.sql_logins where PWDCOMPARE('', password_hash) = 1"),
                HealthCheckRunner.Create("Failed jobs", HealthCheckCategory.Server, 10,
                    "Agent jobs that failed in the last 24 hours",
                    @"select j.name, msdb.dbo.agent_datetime(h.run_date, h.run_time) from msdb.dbo.sysjobhistory h join msdb.dbo.sysjobs j on j.job_id = h.job_id
 where h.step_id = 0 and h.run_status = 0 and msdb.dbo.agent_datetime(h.run_date, h.run_time) > dateadd(hour, -24, getdate())")
            };
        }

        /// <summary>
        /// The same list instance on every call; the refresh updates its items in place.
        /// </summary>
        public List<HealthCheck> HealthChecksList { get; }

        /// <summary>Runs every check in parallel and returns the list with each outcome.</summary>
        public async Task<List<HealthCheck>> RefreshHealthChecks(bool includeBlitzDbObjects)
        {
            // Reading Token after Dispose throws ObjectDisposedException, so this method must not
            // run after Dispose.
            var token = _cancel.Token;
            // All checks start at once, each on its own connection, and WhenAll completes when the
            // slowest one does. The outcomes land on the items, so the returned list is simply
            // HealthChecksList.
            await Task.WhenAll(HealthChecksList.Select(hc => HealthCheckRunner.Run(_sqlServer.ConnectionString, hc, token)));
            return HealthChecksList;
        }

        /// <summary>
        /// Uses the caller's token, not the one Dispose cancels.
        /// </summary>
        public Task TestCustomHealthCheckDirect(HealthCheck custom, CancellationToken token)
        {
            return HealthCheckRunner.Run(_sqlServer.ConnectionString, custom, token);
        }

        public void Dispose()
        {
            // Cancel comes before Dispose so that running checks see the cancellation.
            _cancel.Cancel();
            _cancel.Dispose();
            _sqlServer = null;
        }
    }

    /// <summary>The database-level health checks of one database; the log ones also run alone.</summary>
    public class SqlDbHealthchecks
    {
        private readonly SqlDb _sqlDb;

        public SqlDbHealthchecks(SqlDb sqlDb)
        {
            _sqlDb = sqlDb;
            // Sort orders are 1 to 3 for the log checks and 10 to 14 for the rest. Every query
            // reads the current database through db_id(), sys.dm_db_log_space_usage or
            // sys.database_files, so the connection string must open the database being checked.
            ListLogHealthChecks = new List<HealthCheck>
            {
                HealthCheckRunner.Create("Log reuse wait", HealthCheckCategory.Log, 1,
                    "The log cannot be truncated because of the reason shown",
                    "select log_reuse_wait_desc from sys.databases where database_id = db_id() and log_reuse_wait_desc not in ('NOTHING', 'CHECKPOINT')"),
                HealthCheckRunner.Create("Log used", HealthCheckCategory.Log, 2,
                    "The log is more than 80% used",
                    "select used_log_space_in_percent from sys.dm_db_log_space_usage where used_log_space_in_percent > 80"),
                HealthCheckRunner.Create("Log growth", HealthCheckCategory.Log, 3,
                    "Log files that grow by a percentage",
                    "select name from sys.database_files where type_desc = 'LOG' and is_percent_growth = 1")
            };
            // ListDbHealthChecks starts with the very same HealthCheck objects as
            // ListLogHealthChecks, so a run in All mode also updates the log checks' outcomes. In
            // sys.indexes, index_id 0 marks a heap.
            ListDbHealthChecks = ListLogHealthChecks.Concat(new[]
            {
                HealthCheckRunner.Create("Auto close", HealthCheckCategory.Database, 10,
                    "Auto close is on", "select name from sys.databases where database_id = db_id() and is_auto_close_on = 1"),
                HealthCheckRunner.Create("Auto create statistics", HealthCheckCategory.Database, 11,
                    "Auto create statistics is off", "select name from sys.databases where database_id = db_id() and is_auto_create_stats_on = 0"),
                HealthCheckRunner.Create("Disabled indexes", HealthCheckCategory.Database, 12,
                    "Indexes that are disabled",
                    "select object_schema_name(object_id) + '.' + object_name(object_id), name from sys.indexes where is_disabled = 1"),
                HealthCheckRunner.Create("Untrusted foreign keys", HealthCheckCategory.Database, 13,
                    "Foreign keys that are not trusted",
                    "select object_schema_name(parent_object_id) + '.' + object_name(parent_object_id), name from sys.foreign_keys where is_not_trusted = 1 and is_disabled = 0"),
                HealthCheckRunner.Create("Heaps", HealthCheckCategory.Database, 14,
                    "User tables without a clustered index",
                    "select object_schema_name(t.object_id) + '.' + t.name from sys.tables t join sys.indexes i on i.object_id = t.object_id and i.index_id = 0 where t.is_ms_shipped = 0")
            }).ToList();
        }

        /// <summary>
        /// Both lists have public setters; replacing one does not change the other.
        /// </summary>
        public List<HealthCheck> ListDbHealthChecks { get; set; }
        public List<HealthCheck> ListLogHealthChecks { get; set; }

        /// <summary>Runs all checks, or only the log ones, against this database.</summary>
        public async Task RefreshHealthChecks(DbHealthcheckMode mode)
        {
            // Any mode other than All runs only the log checks.
            var checks = mode == DbHealthcheckMode.All ? ListDbHealthChecks : ListLogHealthChecks;
            // Checks not marked custom always run, while a custom check runs only when it has Sql.
            // With CancellationToken.None, a check ends only on completion, error or command
            // timeout.
            await Task.WhenAll(checks.Where(x => !x.IsCustom || !string.IsNullOrEmpty(x.Sql))
                .Select(hc => HealthCheckRunner.Run(_sqlDb.ConnectionString, hc, CancellationToken.None)));
        }

        /// <summary>Runs a custom check against this database; its outcome is left on the check.</summary>
        public Task TestCustomHealthCheck(HealthCheck custom)
        {
            return HealthCheckRunner.Run(_sqlDb.ConnectionString, custom, CancellationToken.None);
        }
    }
}
