/*
 * Covers index maintenance. IndexManager saves jobs under a folder made for each test, schedules
 * and runs them, and keeps their run history and logs, which a second manager on the same folder
 * reads back. Static rules on IndexManager and IndexJob decide which indexes are ignored, rebuild
 * versus reorganize, load limits and next run times, while IndexQueries and the index models build
 * the SQL text. The schema test needs live MySQL and PostgreSQL servers named by environment
 * variables; the others need no server to be running and also cover usage deltas, extended event
 * parsing and routing, and Query Store helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Npgsql;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Sql;
using priteZaCommon.Sql;
using Xunit;

namespace quateRo.Tests
{
    public class IndexTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test, since xUnit creates a fresh class instance for every test;
        /// Dispose deletes it with everything the managers wrote.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "index-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Selected databases are written as "ss:", the server, ":db" and the database, each entry
        /// ending in ";". NOSUCHSERVER is in no manager's server list, so a run skips it.
        /// </summary>
        private static IndexJob DailyJob(int hour, int minute) => new IndexJob(Guid.NewGuid().ToString())
        {
            Name = "Nightly",
            Enabled = true,
            ScheduleType = IndexJobScheduleEnum.Daily,
            StartHour = hour,
            StartMinute = minute,
            SelectedDatabases = "ss:NOSUCHSERVER:dbSales;",
            DatabaseCount = 1
        };

        [Fact]
        public void SavedJobIsReloadedAndScheduledByAnotherManager()
        {
            var job = DailyJob(23, 15);
            // The first manager is disposed before the second opens the same folder, so the reload
            // reads only what was saved.
            using (var manager = new IndexManager(_folder, null))
            {
                manager.SaveJob(job);
            }

            using (var reloaded = new IndexManager(_folder, null))
            {
                var loaded = Assert.Single(reloaded.LoadIndexJobs());
                Assert.Equal(job.Id, loaded.Id);
                Assert.Equal("ss:NOSUCHSERVER:dbSales;", loaded.SelectedDatabases);
                // The reloaded manager has already scheduled the job; its next run matches what
                // the job computes from now.
                Assert.Equal(job.GetNextRunTime(DateTime.Now), reloaded.GetNextRun(job.Id));

                reloaded.DeleteJob(loaded);
                Assert.Empty(reloaded.LoadIndexJobs());
                // Deleting removes both the saved job and its schedule.
                Assert.Null(reloaded.GetNextRun(job.Id));
            }
        }

        [Fact]
        public void DueJobRunsOnceAndItsHistoryAndLogAreKept()
        {
            var job = DailyJob(2, 30);
            // Adds a database on a server that is in the list below, at port 1 with a one-second
            // connect timeout, so the run reaches it and then stops on an error.
            job.SelectedDatabases += "ss:localhost,1:dbHR;";
            var disabled = DailyJob(2, 30);
            disabled.Enabled = false;
            var statuses = new List<IndexJobStatus>();
            using (var manager = new IndexManager(_folder, null))
            {
                // The main window hands over its servers while they are still connecting.
                manager.SetSqlServerList(new List<SqlServer> { new SqlServer("localhost,1", 5, "", "") { ConnectionString = "Data Source=localhost,1;Connect Timeout=1" } });
                manager.SaveJob(job);
                manager.SaveJob(disabled);
                manager.OnJobStatusChange += (s, e) => statuses.Add(e.Job.Status);
                var due = manager.GetNextRun(job.Id).Value;

                // One minute before the due time nothing runs and no status changes.
                manager.RunDueJobs(due.AddMinutes(-1)).Wait();
                Assert.Empty(statuses);

                // One minute after, the enabled job runs once: Running, then Stopped after the
                // error. Its next run moves one day on, and the disabled job never gets one.
                manager.RunDueJobs(due.AddMinutes(1)).Wait();
                Assert.Equal(new[] { IndexJobStatus.Running, IndexJobStatus.Stopped }, statuses.ToArray());
                Assert.Equal(due.AddDays(1), manager.GetNextRun(job.Id));
                Assert.Null(manager.GetNextRun(disabled.Id));
            }

            using (var reloaded = new IndexManager(_folder, null))
            {
                var loadedJob = reloaded.LoadIndexJobs().Single(j => j.Id == job.Id);
                IndexJob historyEventJob = null;
                reloaded.OnLoadedJobHistory += (s, e) => historyEventJob = e.Job;
                // History is loaded into the job object passed in, and the event hands back that
                // same object.
                reloaded.LoadJobHistory(loadedJob);

                Assert.Same(loadedJob, historyEventJob);
                var run = Assert.Single(loadedJob.HistoricExecutions);
                Assert.Equal(IndexJobStatus.Stopped, run.Status);
                Assert.Equal(1, loadedJob.HistoricExecutionsCount);
                var log = reloaded.GetJobExecutionLogContent(job.Id, run.FileName);
                // The log records the skipped server that is not monitored, the attempt on the
                // listed one (with "db" dropped from the database name) and the stop.
                Assert.Contains("Server NOSUCHSERVER is not monitored here; database Sales skipped.", log);
                Assert.Contains("Database localhost,1.HR: reading indexes.", log);
                Assert.Contains("Stopped by an error", log);
                // An unknown log file gives null.
                Assert.Null(reloaded.GetJobExecutionLogContent(job.Id, "missing.log"));
                Assert.Empty(reloaded.LoadIndexJobs().Single(j => j.Id == disabled.Id).HistoricExecutions);
            }
        }

        private static string Env(string name)
        {
            var v = Environment.GetEnvironmentVariable(name);
            Assert.False(string.IsNullOrEmpty(v), $"{name} is not set: start the servers with .ci/databases.sh");
            return v;
        }

        private static void Exec(System.Data.Common.DbConnection cn, string sql)
        {
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The index dashboard's MySQL and PostgreSQL schema reads, against the CI servers.</summary>
        [Fact]
        public async Task MySqlAndPostgresSchemasListTheTablesIndexes()
        {
            var myServer = Env("QUATERO_MYSQL_HOST") + ":" + Env("QUATERO_MYSQL_PORT");
            var myDb = Env("QUATERO_MYSQL_DB");
            using (var cn = new MySqlConnection(MySqlDataAccess.BuildConnectionString(myServer, Env("QUATERO_MYSQL_USER"), Env("QUATERO_MYSQL_PASSWORD"), myDb)))
            {
                cn.Open();
                // idx_t is recreated on every run with a primary key and a two-column index, so
                // the schema read has known names to find.
                Exec(cn, "DROP TABLE IF EXISTS idx_t; CREATE TABLE idx_t (id INT PRIMARY KEY, a INT, b INT, KEY ix_ab (a, b));");
            }

            var pgServer = Env("QUATERO_PG_HOST") + ":" + Env("QUATERO_PG_PORT");
            var pgDb = Env("QUATERO_PG_DB");
            using (var cn = new NpgsqlConnection(PgDataAccess.BuildConnectionString(pgServer, Env("QUATERO_PG_USER"), Env("QUATERO_PG_PASSWORD"), pgDb)))
            {
                cn.Open();
                Exec(cn, "DROP TABLE IF EXISTS idx_t; CREATE TABLE idx_t (id int PRIMARY KEY, a int); CREATE INDEX ix_a ON idx_t (a);");
            }

            using (var manager = new IndexManager(_folder, null))
            {
                List<FragmentIndex> mySchema = null;
                List<PgIndex> pgSchema = null;
                manager.OnGotDbSchema += (s, e) => mySchema = e.Indexes;
                manager.OnGotPgDbSchema += (s, e) => pgSchema = e.Indexes;

                // The connection string here names no database; the database to read is passed
                // separately, along with the label "my1" that each row carries as its server.
                await manager.GetMySqlDbSchema(MySqlDataAccess.BuildConnectionString(myServer, Env("QUATERO_MYSQL_USER"), Env("QUATERO_MYSQL_PASSWORD")), myDb, "my1");
                var ix = mySchema.Single(i => i.TableName == "idx_t" && i.IndexName == "ix_ab");
                // Index columns come back joined by a comma and a space, a before b, and MySQL
                // names its primary key index PRIMARY.
                Assert.Equal("a, b", ix.Columns);
                Assert.Equal("my1", ix.Server);
                Assert.False(ix.IsPrimaryKey);
                Assert.True(mySchema.Single(i => i.TableName == "idx_t" && i.IndexName == "PRIMARY").IsPrimaryKey);

                await manager.GetPgDbSchema(PgDataAccess.BuildConnectionString(pgServer, Env("QUATERO_PG_USER"), Env("QUATERO_PG_PASSWORD")), pgDb, "pg1");
                var pgIx = pgSchema.Single(i => i.relname == "idx_t" && i.indexrelname == "ix_a");
                Assert.Equal(pgDb, pgIx.Database);
                // The created index has a size above zero, and each row carries the database it
                // came from.
                Assert.True(pgIx.size_bytes > 0);
            }
        }

        [Fact]
        public void ScheduleGivesNextWeeklyAndMonthlyRuns()
        {
            var saturday = new DateTime(2026, 12, 12, 22, 0, 0);
            var weekly = new IndexJob { ScheduleType = IndexJobScheduleEnum.Weekly, WeeklyDay = "Saturday", StartHour = 22 };
            // Weekly on Saturday at 22:00: an hour before, the run is that evening; at exactly
            // 22:00 it is a week later, so a run time equal to now is not returned.
            Assert.Equal(saturday, weekly.GetNextRunTime(saturday.AddHours(-1)));
            Assert.Equal(saturday.AddDays(7), weekly.GetNextRunTime(saturday));

            var byDate = new IndexJob { ScheduleType = IndexJobScheduleEnum.Monthly, MonthlyUseDate = true, MonthlyDate = "31", StartHour = 1 };
            // Monthly on the 31st at 01:00, asked an hour after such a run: the next month is
            // February, which has no 31st, so the run falls on its last day.
            Assert.Equal(new DateTime(2027, 2, 28, 1, 0, 0), byDate.GetNextRunTime(new DateTime(2027, 1, 31, 2, 0, 0)));

            var firstWednesday = new IndexJob { ScheduleType = IndexJobScheduleEnum.Monthly, MonthlyDay = "Wednesday", StartHour = 14 };
            // Asked an hour after the 14:00 run on a month's first Wednesday, the next run is the
            // first Wednesday of the following month.
            Assert.Equal(new DateTime(2027, 1, 6, 14, 0, 0), firstWednesday.GetNextRunTime(new DateTime(2026, 12, 2, 15, 0, 0)));

            var selected = new IndexJob { SelectedDatabases = "ss:S1:dbSales;ss:tcp:az,1433:dbHR;" }.GetSelectedDatabaseList();
            // Server names may contain colons, as "tcp:az,1433" does; the database name is what
            // follows ":db".
            Assert.Equal(new[] { "S1/Sales", "tcp:az,1433/HR" }, selected.Select(p => p.Key + "/" + p.Value));
        }

        [Fact]
        public void JobRulesPickIndexesActionsAndStops()
        {
            var job = new IndexJob { IgnoreMinMb = 5, IgnoreMaxMb = 100, IgnoreModifyOpWithinMins = 10, IgnoreNoUserOperations = true, RebuildThreshold = 30 };
            var now = new DateTime(2026, 1, 1, 12, 0, 0);
            var used = new IndexUsageStat { UserSeeks = 3, LastUserUpdate = now.AddHours(-1) };
            // 50 MB lies inside the 5 to 100 MB range, the index has seeks, and its last update an
            // hour ago is outside the 10-minute window, so no reason is given.
            Assert.Null(IndexManager.IgnoreReason(job, new FragmentIndex { SizeMb = 50 }, used, now));
            Assert.Equal("smaller than 5 MB", IndexManager.IgnoreReason(job, new FragmentIndex { SizeMb = 1 }, used, now));
            Assert.Equal("larger than 100 MB", IndexManager.IgnoreReason(job, new FragmentIndex { SizeMb = 500 }, used, now));
            // With no usage row and IgnoreNoUserOperations set, the index counts as unused since
            // the server started.
            Assert.Equal("no user operations since the server started", IndexManager.IgnoreReason(job, new FragmentIndex { SizeMb = 50 }, null, now));
            Assert.StartsWith("modified within", IndexManager.IgnoreReason(job, new FragmentIndex { SizeMb = 50 },
                new IndexUsageStat { UserSeeks = 1, LastUserUpdate = now.AddMinutes(-2) }, now));

            // The rebuild threshold is inclusive: 30% rebuilds and 29% does not. With Reorganize
            // chosen, even 90% does not rebuild.
            Assert.True(IndexManager.ChooseRebuild(new FragmentIndex { AvgFragPc = 30 }, job));
            Assert.False(IndexManager.ChooseRebuild(new FragmentIndex { AvgFragPc = 29 }, job));
            job.DefragType = DefragActionType.Reorganize;
            Assert.False(IndexManager.ChooseRebuild(new FragmentIndex { AvgFragPc = 90 }, job));

            var limits = new IndexJob { StopActiveRequests = 5, StopTranLogFillPc = 90, StopServerCpuOverPc = 95 };
            // A limit is exceeded only above its value: 5 requests and 90% log fill pass at limits
            // of 5 and 90. A job with no limits set never stops, even at 1000 requests and
            // sessions.
            Assert.Null(IndexManager.ExceededLimit(limits, new ServerLoad { ActiveRequests = 5, TranLogFillPc = 90 }));
            Assert.Equal("6 active requests (limit 5)", IndexManager.ExceededLimit(limits, new ServerLoad { ActiveRequests = 6 }));
            Assert.Equal("server CPU 99% (limit 95%)", IndexManager.ExceededLimit(limits, new ServerLoad { ServerCpuPc = 99 }));
            Assert.Null(IndexManager.ExceededLimit(new IndexJob(), new ServerLoad { ActiveRequests = 1000, ConnectedSessions = 1000 }));
        }

        [Fact]
        public void StatementsQuoteNamesAndCarryOptions()
        {
            var index = new FragmentIndex { Schema = "dbo", TableName = "Order]s", IndexName = "IX_1", IsPartitioned = true, PartitionNum = 3 };
            // A "]" in a name is doubled inside the brackets. With all three flags set, the
            // rebuild carries the partition and both WITH options; the reorganize carries only the
            // partition.
            Assert.Equal("ALTER INDEX [IX_1] ON [dbo].[Order]]s] REBUILD PARTITION = 3 WITH (SORT_IN_TEMPDB = ON, ONLINE = ON);",
                IndexQueries.DefragStatement(index, true, true, true));
            Assert.Equal("ALTER INDEX [IX_1] ON [dbo].[Order]]s] REORGANIZE PARTITION = 3;", IndexQueries.DefragStatement(index, false, true, true));

            var missing = new IndexMissing { Schema = "dbo", Table = "T", EqualityColumns = "[A], [B]", IncludedColumns = "[C]" };
            // The index name is IX_, the table and the equality columns with brackets stripped,
            // all joined by underscores.
            Assert.Equal("CREATE NONCLUSTERED INDEX [IX_T_A_B] ON [dbo].[T] ([A], [B]) INCLUDE ([C])", missing.CreateStatement);
            Assert.Equal("DROP INDEX [IX] ON [s].[T]", new IndexUnused { Schema = "s", Table = "T", Index = "IX" }.DropStatement);
        }

        [Fact]
        public void CurrentUsageIsTheChangeSinceThePreviousRead()
        {
            // The connection string points nowhere, since computing usage needs no connection.
            var indexes = new SqlIndexes("Server=nowhere", "S1", "Sales");
            IndexUsageStat Stat(long seeks, long updates) => new IndexUsageStat { Schema = "dbo", TableName = "T", IndexName = "IX", UserSeeks = seeks, UserUpdates = updates };

            // The first read only sets the baseline, so nothing is returned; an unchanged second
            // read returns nothing either.
            Assert.Empty(indexes.ComputeCurrentUsage(new List<IndexUsageStat> { Stat(10, 4) }));
            Assert.Empty(indexes.ComputeCurrentUsage(new List<IndexUsageStat> { Stat(10, 4) }));
            // Seeks went from 10 to 15, so the delta is 5 seeks with 0 updates.
            var delta = Assert.Single(indexes.ComputeCurrentUsage(new List<IndexUsageStat> { Stat(15, 4) }));
            Assert.Equal(5, delta.UserSeeks);
            Assert.Equal(0, delta.UserUpdates);
            // counters restarted with the server: everything since is new
            Assert.Equal(2, Assert.Single(indexes.ComputeCurrentUsage(new List<IndexUsageStat> { Stat(2, 0) })).UserSeeks);
        }

        [Fact]
        public void RingBufferEventsReachOnlyTheirConnectedSession()
        {
            // The statement event comes first in the XML but is stamped 1.5 seconds later than the
            // batch event.
            const string xml = @"<RingBufferTarget>
  <event name=""sp_statement_completed"" package=""sqlserver"" timestamp=""2026-05-01T10:00:01.500Z"">
    <data name=""duration""><value>2500000</value></data>
    <data name=""statement""><value>SELECT 1</value></data>
    <action name=""plan_handle"" package=""sqlserver""><value>0600050A</value></action>
  </event>
  <event name=""sql_batch_completed"" package=""sqlserver"" timestamp=""2026-05-01T10:00:00.000Z"">
    <data name=""batch_text""><value>EXEC p</value></data>
  </event>
</RingBufferTarget>";
            var events = ExEventManager.ParseRingBuffer(xml, "S1", "slow", DateTime.MinValue);
            // Events come back in timestamp order, batch first.
            Assert.Equal(new[] { "sql_batch_completed", "sp_statement_completed" }, events.Select(e => e.EventName));
            var statement = events[1];
            Assert.Equal(2500000, statement.Duration);
            Assert.Equal("SELECT 1", statement.BatchText);
            // The plan handle gains a "0x" prefix, and the statement data fills BatchText.
            Assert.Equal("0x0600050A", statement.PlanHandle);
            Assert.Contains("duration: 2500000", statement.PropertiesString);
            // Passing the batch event's timestamp as the cutoff drops that event, so only events
            // after the cutoff remain.
            Assert.Single(ExEventManager.ParseRingBuffer(xml, "S1", "slow", events[0].Timestamp));

            var exEvents = new ExEvents();
            var slow = new ExEventsSession("S1", "slow");
            var other = new ExEventsSession("S1", "other") { IsConnected = true };
            exEvents.ExSessionsCollection.Add(slow);
            exEvents.ExSessionsCollection.Add(other);
            // Delivery needs both a matching session name and a connected session. slow is not yet
            // connected and other has the wrong name, so neither queue gets the event.
            exEvents.OnExEventReceived(statement);
            Assert.Empty(slow.EventQueue);

            slow.IsConnected = true;
            exEvents.OnExEventReceived(statement);
            // UpdateEventCollection moves the queued event into EventCollection, which the
            // assertion reads.
            slow.UpdateEventCollection();
            Assert.Same(statement, Assert.Single(slow.EventCollection));
            Assert.Empty(other.EventQueue);

            // Passing true records the disconnect as a request from the user.
            slow.DisconnectIfNecessary(true);
            Assert.True(slow.UserRequestDisconnect);
            Assert.Equal("Disconnected", slow.Status);
        }

        [Fact]
        public void SlowQuerySessionKeepsTheDurationFormThatTheProfilerReads()
        {
            var sql = ExEventManager.SlowQuerySessionSql("app-Slow]Queries", 5000000, false);
            // The duration filter is written as "[duration],(value)", and a "]" in the session
            // name is doubled; passing true scopes the session to the database instead of the
            // server.
            Assert.Contains("[duration],(5000000)", sql);
            Assert.Contains("CREATE EVENT SESSION [app-Slow]]Queries] ON SERVER", sql);
            Assert.Contains("ON DATABASE", ExEventManager.SlowQuerySessionSql("s", 1, true));

            Assert.Equal(new byte[] { 0x0A, 0xFF }, QueryStoreManager.ParsePlanHash("0x0AFF"));
            // "0x0AFF" gives two bytes, while three hex digits do not form whole bytes and throw
            // FormatException.
            Assert.Throws<FormatException>(() => QueryStoreManager.ParsePlanHash("0xABC"));
            var queries = new List<QueryStoreQuery> { new QueryStoreQuery { TotalDuration = 300 }, new QueryStoreQuery { TotalDuration = 100 } };
            QueryStoreManager.SetShares(queries);
            // Durations of 300 and 100 total 400, so the shares are 75% and 25%.
            Assert.Equal(new[] { 75.0, 25.0 }, queries.Select(q => q.PcOfTotalServerDuration));
        }
    }
}
