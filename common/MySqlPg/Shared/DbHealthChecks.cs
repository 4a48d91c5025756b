/*
 * Runs SQL health checks one at a time, each on its own new connection. Add registers a check
 * together with the result it gives when it has findings. Run executes a check's query, sets Pass,
 * that result or Error on the check, and raises CompleteHealthCheck. RunAll walks the checks in
 * the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model
{
    /// <summary>
    /// A set of health checks run against one MySQL or PostgreSQL server. Each check's query
    /// returns one row per finding: no rows pass, rows give the check's failing result with the rows
    /// as details, an error gives "Error".
    /// </summary>
    public class DbHealthChecks
    {
        private readonly Func<DbConnection> _newConnection;
        /// <summary>
        /// Keyed by check name, so two checks added with the same name both stay in the list but
        /// share the last failResult given.
        /// </summary>
        private readonly Dictionary<string, string> _failResults = new Dictionary<string, string>();

        public DbHealthChecks(Func<DbConnection> newConnection)
        {
            _newConnection = newConnection;
        }

        public event EventHandler<CompleteHealthCheckArgs> CompleteHealthCheck;

        public List<HealthCheck> HealthChecksList { get; } = new List<HealthCheck>();

        /// <summary>Adds a check whose findings count as failResult ("Fail" or "Warning").</summary>
        public void Add(string name, HealthCheckCategory category, string description, string sql, string failResult = "Warning")
        {
            // SortOrder is the list position at the time of adding, 0 for the first check.
            HealthChecksList.Add(new HealthCheck(name, category)
                { Description = description, Sql = sql, SortOrder = HealthChecksList.Count });
            _failResults[name] = failResult;
        }

        public async Task RunAll(CancellationToken token = default(CancellationToken))
        {
            foreach (var hc in HealthChecksList)
            {
                // Cancellation is checked before each check and also passed to the open, execute
                // and read calls, so it can stop a run between checks or during one.
                token.ThrowIfCancellationRequested();
                await Run(hc, token);
            }
        }

        public async Task Run(HealthCheck hc, CancellationToken token = default(CancellationToken))
        {
            hc.SetRunning();
            try
            {
                var details = new List<string>();
                using (var cn = _newConnection())
                {
                    await cn.OpenAsync(token);
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = hc.Sql;
                        // A null QueryTimeoutSecs falls back to 30 seconds.
                        cmd.CommandTimeout = hc.QueryTimeoutSecs ?? 30;
                        using (var r = await cmd.ExecuteReaderAsync(token))
                        {
                            while (await r.ReadAsync(token))
                            {
                                // Each row becomes one detail line with its columns joined by " |
                                // "; a database null comes out as an empty string through
                                // Convert.ToString.
                                details.Add(string.Join(" | ", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i)))));
                            }
                        }
                    }
                }

                hc.Details = string.Join(Environment.NewLine, details);
                // A name with no registered failResult falls back to "Warning". Example: 3 rows
                // for a check added as "Fail" give Result "Fail" and Comment "3 found".
                hc.Result = details.Count == 0 ? "Pass" : _failResults.TryGetValue(hc.Name, out var fail) ? fail : "Warning";
                hc.Comment = details.Count == 0 ? "No issues found" : $"{details.Count} found";
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // Cancellation is let through uncaught, so a cancelled check is not marked Error
                // and raises no completion event. Any other failure gives Error with the
                // exception's message.
                hc.Result = "Error";
                hc.ErrorMessage = e.Message;
            }

            // Raised after both a finished check and an Error.
            CompleteHealthCheck?.Invoke(this, new CompleteHealthCheckArgs { HealthCheck = hc });
        }
    }
}
