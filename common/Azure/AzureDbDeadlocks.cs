/*
 * Reads one Azure SQL database's deadlock events from the server-level telemetry target and keeps
 * a bounded history of them with no duplicates. GetDeadLocksFromSql queries through the parent
 * server's connection, converts each row's time to local time and fills in its resource object
 * list. It then merges the rows through AddNew and returns every kept deadlock, newest first.
 * ExistingDeadlocks is shared state: AddNew and the final copy both lock on it, so a merge and a
 * read never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using NLog;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// Deadlocks of one Azure SQL database. Azure keeps them in the server's deadlock telemetry,
    /// which is read from master and filtered to this database.
    /// </summary>
    public class AzureDbDeadlocks : IDeadlocks
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Upper bound on ExistingDeadlocks; AddNew trims to it only after all incoming rows are
        /// merged.
        /// </summary>
        private const int MaxDeadlocks = 100;

        private readonly AzureDb _azureDb;

        public AzureDbDeadlocks(AzureDb azureDb)
        {
            _azureDb = azureDb;
        }

        /// <summary>The newest deadlocks, at most 100.</summary>
        public List<Deadlock> ExistingDeadlocks { get; } = new List<Deadlock>();

        /// <summary>Adds the deadlocks not yet known (same time and graph) and keeps the newest 100.</summary>
        public void AddNew(IEnumerable<Deadlock> deadlocks)
        {
            // Locks the list itself, the same object GetDeadLocksFromSql locks when it copies the
            // result.
            lock (ExistingDeadlocks)
            {
                foreach (var dl in deadlocks)
                {
                    // A deadlock is known when both Time and Graph match, so an event returned
                    // again on a later read is stored once; each incoming row scans the whole
                    // list.
                    if (!ExistingDeadlocks.Any(x => x.Time == dl.Time && x.Graph == dl.Graph))
                    {
                        ExistingDeadlocks.Add(dl);
                    }
                }
                // Example: 98 kept plus 5 new gives 103, so only the 100 with the latest Time
                // survive, and the list is left ordered newest first.
                if (ExistingDeadlocks.Count > MaxDeadlocks)
                {
                    var keep = ExistingDeadlocks.OrderByDescending(x => x.Time).Take(MaxDeadlocks).ToList();
                    ExistingDeadlocks.Clear();
                    ExistingDeadlocks.AddRange(keep);
                }
            }
        }

        public async Task<List<Deadlock>> GetDeadLocksFromSql(int commandTimeoutSeconds)
        {
            const string sql = @"
WITH dl AS (
    SELECT CAST(event_data AS xml) AS x
    FROM sys.fn_xe_telemetry_blob_target_read_file('dl', NULL, NULL, NULL))
SELECT x.value('(event/@timestamp)[1]', 'datetime2') AS [Time],
       x.value('(event/data[@name=""database_name""]/value)[1]', 'nvarchar(128)') AS [Database],
       CAST(x.query('(event/data[@name=""xml_report""]/value/deadlock)[1]') AS nvarchar(max)) AS Graph
FROM dl
WHERE x.value('(event/data[@name=""database_name""]/value)[1]', 'nvarchar(128)') = @db;";
            var found = new List<Deadlock>();
            // Uses the parent server's connection string rather than the database's; the database
            // is selected by name inside the query.
            using (var conn = new SqlConnection(_azureDb.ParentAzureServer.ConnectionString))
            {
                await conn.OpenAsync();
                // Dapper maps the Time, Database and Graph columns onto Deadlock by name, and the
                // database name goes in as the @db parameter.
                var rows = await conn.QueryAsync<Deadlock>(sql, new { db = _azureDb.Name }, commandTimeout: commandTimeoutSeconds);
                foreach (var dl in rows)
                {
                    // SqlClient returns datetime2 with an unspecified kind, which ToLocalTime
                    // treats as UTC. Converting before AddNew keeps every stored Time in the same
                    // form, so the duplicate check compares like with like.
                    dl.Time = dl.Time.ToLocalTime();
                    dl.ResourceObjects = GetResourceObjects(dl.Graph);
                    found.Add(dl);
                }
            }
            AddNew(found);
            // The copy is taken under the lock and holds deadlocks kept from earlier reads as well
            // as the ones just read.
            lock (ExistingDeadlocks)
            {
                return ExistingDeadlocks.OrderByDescending(x => x.Time).ToList();
            }
        }

        /// <summary>The distinct object names of a deadlock graph's resource list, comma separated.</summary>
        public static string GetResourceObjects(string graph)
        {
            // A null or empty graph gives an empty string without parsing.
            if (string.IsNullOrEmpty(graph))
            {
                return "";
            }
            try
            {
                // Takes each child of any resource-list element and reads its objectname
                // attribute. Example: two locks on dbo.Orders and one on dbo.Items give
                // "dbo.Orders, dbo.Items"; resources without the attribute are skipped.
                var names = XDocument.Parse(graph).Descendants("resource-list").Elements()
                    .Select(e => (string)e.Attribute("objectname"))
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct();
                return string.Join(", ", names);
            }
            catch (Exception ex)
            {
                // Unreadable XML is logged only at Debug and yields an empty string, so one bad
                // graph does not fail the whole read.
                logger.Debug(ex, "Deadlock graph not readable");
                return "";
            }
        }
    }
}
