/*
 * Each test gets its own LogManager in a fresh temp folder, collects whatever it emits as errors,
 * writes one or two samples from a filled model, then reads them back through GetSqlHistory or the
 * day log and checks a few series. The SQL Server, Azure and day-log tests need no server. The
 * MySQL test connects to a live server named by environment variables and makes a real InnoDB
 * deadlock, while its Postgres part uses a model filled by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using Xunit;
using SqlFile = priteZaCommon.DTO.Sql.File;

namespace quateRo.Tests
{
    /// <summary>
    /// Direct-mode history: samples written through the models and LogManager, read back as the
    /// history view and reports read them.
    /// </summary>
    [Collection("LogFolder")] // LogManager sets the static Helper.LogFolder that the log readers use
    public class HistoryTests
    {
        /// <summary>
        /// planSeconds is passed through to LogManager. The MySQL test lowers it to 5 and then
        /// expects a logged plan only for its session that has run 30 seconds, not for the one at 1
        /// second.
        /// </summary>
        private static LogManager NewLog(List<Exception> errors, int planSeconds = 10)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var logs = new LogManager(folder, Path.Combine(folder, "none.db"), 100, 50, planSeconds, null);
            // Errors arrive through this event, so each test asserts that the list stays empty.
            logs.ExceptionEmitted += (o, e) => errors.Add(e);
            return logs;
        }

        [Fact]
        public async Task SqlServerSampleComesBackInEveryTab()
        {
            var errors = new List<Exception>();
            var logs = NewLog(errors);
            var m = new SqlServer("DBHOST", 5, "", "") { BatchRequestsSec = 12 };
            // Session 52 is blocked by 51; "0" marks 51 as not blocked.
            m.SessionRequests.Add(new SessionRequest { SessionId = 51, RequestId = 1, Query = "update t set a = 1", BlockingSpid = "0" });
            m.SessionRequests.Add(new SessionRequest { SessionId = 52, RequestId = 1, Query = "select * from t", BlockingSpid = "51" });
            m.BuildRequestsFromMainList();
            // Two wait totals, 100 then 150, so the logged wait is the difference of 50 checked
            // below.
            m.ApplyWaits(new List<WaitTotal> { new WaitTotal { WaitType = "LCK_M_X", WaitTime = 100 } });
            m.ApplyWaits(new List<WaitTotal> { new WaitTotal { WaitType = "LCK_M_X", WaitTime = 150 } });
            m.Deadlocks.AddExistingDeadlock(new Deadlock { Time = DateTime.Now, Graph = "<deadlock />" });
            m.LogicalDriveCounters = new List<DriveCounters> { new DriveCounters { DriveName = "C:", DiskReadsSec = 3 } };
            m.ServerFiles = new List<SqlFile> { new SqlFile { Name = "sales", PhysicalName = @"C:\data\sales.mdf", SizeMb = 100, UsedMb = 40 } };

            // Written twice, hence two batch-request points of 12.
            await logs.WriteSqlServerLogDb(m);
            await logs.WriteSqlServerLogDb(m);
            var h = (SqlServerHistory)await logs.GetSqlHistory("DBHOST", InstanceType.SqlServer, null, null, null, null);

            Assert.Empty(errors);
            Assert.Equal(new double[] { 12, 12 }, h.ListBatchRequests.Select(p => p.Value));
            Assert.StartsWith("LCK_M_X: 50", h.WaitsList.First().Details);
            // Statement text is stored once in a master list, and each query row points into it by
            // index.
            Assert.Equal("update t set a = 1", h.SqlStatementMasterList[h.ActiveQueriesList.First(q => q.Spid == "51").SqlIndex]);
            Assert.Equal("51", h.BlockingQueriesList.First().Blocked);
            Assert.Single(h.DeadlocksGraphList);
            Assert.Equal(3, h.LoggedDrives["C:"].First().Value.DiskReadsSec);
            Assert.Equal(40, h.LoggedFilesList.Single().ListFileSize.First().Value.UsedMb);
            var sampleTime = h.ListAllConnections.First().Key;
            // The file snapshot is looked up by sample time and drive name, so the time is taken
            // from a logged series.
            Assert.Equal("sales", (await logs.GetDrivesFileIoSnapthot("DBHOST", sampleTime, "C:")).First().Name);
        }

        [Fact]
        public async Task MySqlAndPgSessionsComeBackWithTheirStatementsAndPlans()
        {
            var errors = new List<Exception>();
            var logs = NewLog(errors, planSeconds: 5);
            var my = new MySqlServer(Env("QUATERO_MYSQL_HOST") + ":" + Env("QUATERO_MYSQL_PORT"), 2, Env("QUATERO_MYSQL_USER"),
                Env("QUATERO_MYSQL_PASSWORD"));
            await my.RefreshData();
            // a deadlock today, which the first sample (it runs the every-minute queries) logs
            var table = Env("QUATERO_MYSQL_DB") + ".history_locks";
            using (var a = my.NewConnection())
            using (var b = my.NewConnection())
            {
                await a.OpenAsync();
                await b.OpenAsync();
                // Returns the command's task without awaiting it, so b's blocked statement can be
                // held as a pending task while a runs.
                Task Exec(MySqlConnector.MySqlConnection c, string sql) => new MySqlConnector.MySqlCommand(sql, c).ExecuteNonQueryAsync();
                await Exec(a, $"CREATE TABLE IF NOT EXISTS {table} (id INT PRIMARY KEY) ENGINE=InnoDB; REPLACE INTO {table} VALUES (1), (2)");
                // a holds row 1 and b holds row 2; then b asks for row 1 and waits. The pause lets
                // that wait start before a asks for row 2 and closes the cycle. InnoDB then rolls
                // one transaction back, its statement throws, and WhenAll rethrows the exception.
                await Exec(a, $"START TRANSACTION; SELECT * FROM {table} WHERE id = 1 FOR UPDATE");
                await Exec(b, $"START TRANSACTION; SELECT * FROM {table} WHERE id = 2 FOR UPDATE");
                var bWaits = Exec(b, $"SELECT * FROM {table} WHERE id = 1 FOR UPDATE");
                await Task.Delay(500);
                await Assert.ThrowsAsync<MySqlConnector.MySqlException>(() => Task.WhenAll(Exec(a, $"SELECT * FROM {table} WHERE id = 2 FOR UPDATE"), bWaits));
            }
            // Sessions set by hand: 7 has run for 30 seconds and 8 is blocked by 7.
            my.Sessions.Refresh(new List<MySqlSession>
            {
                new MySqlSession { conn_id = 7, command = "Query", time = 30, current_statement = "select 1" },
                new MySqlSession { conn_id = 8, command = "Query", time = 1, current_statement = "select 2", blocking_connid = 7 }
            });
            var pg = new PgServer("pghost", 2);
            pg.Sessions.Refresh(new List<PgStatActivity> { new PgStatActivity { pid = 9, state = "active", query = "select 3", blocking_pid = 4 } });

            // the test server is MariaDB, whose history the program logs under its own type
            await logs.WriteMySqlServerLogDb(my, InstanceType.MariaDb);
            logs.WritePgServerLogDb(pg);
            logs.PopulateAvailableLogs();
            // The host and port come from the environment, so the logged name is found by its type
            // suffix.
            var myName = logs.InstanceNames.Single(n => n.EndsWith("(MariaDb)"));
            var myH = (MySqlHistory)await logs.GetSqlHistory(myName, InstanceType.MariaDb, null, null, null, null);
            var pgH = (PgHistory)await logs.GetSqlHistory("pghost (Pg)", InstanceType.Postgres, null, null, null, null);

            Assert.Empty(errors);
            // The blocking row's statement is the blocked session's, select 2.
            Assert.Equal("select 2", myH.SqlStatementMasterList[myH.BlockingQueriesList.Single().SqlIndex]);
            var longRunning = myH.ActiveQueriesList.Single(s => s.conn_id == 7);
            Assert.NotNull((await logs.GetMySqlSessionExecutionPlan(myName, longRunning)).QueryPlanTree);
            Assert.Null((await logs.GetMySqlSessionExecutionPlan(myName, myH.ActiveQueriesList.Single(s => s.conn_id == 8))).QueryPlanTree);
            // The logged deadlock text must carry InnoDB's rollback line, which shows that the
            // deadlock made above was captured.
            Assert.Contains("WE ROLL BACK TRANSACTION", myH.DeadlockList.Single().DeadlockInfo);
            Assert.Equal(9, pgH.ActiveQueriesList.Single().pid);
            Assert.Equal("select 3", pgH.SqlStatementMasterList[pgH.BlockingQueriesList.Single().SqlIndex]);
            Assert.Equal(1, pgH.ListAllConnections.Single().Value);
        }

        /// <summary>
        /// An Azure database's history is a SQL Server history whose Azure series are filled; the
        /// quick ranges find an instance in the list by its one name form.
        /// </summary>
        [Fact]
        public async Task AzureDatabaseFillsTheAzureSeriesAndNamesHaveOneForm()
        {
            var errors = new List<Exception>();
            var logs = NewLog(errors);
            // DbAvgCpuPc and WaitMs come back in their own series of the SQL Server history that
            // is read below.
            logs.WriteAzureDatabaseLogDb(new AzureDb("srv1/sales", new AzureServer { Name = "srv1" }, true) { DbAvgCpuPc = 30, WaitMs = 5 });

            var h = (SqlServerHistory)await logs.GetSqlHistory("srv1/sales (AzureSql)", InstanceType.AzureSql, null, null, null, null);

            Assert.Empty(errors);
            Assert.Equal(30, h.ListAzureDbAvgCpuPc.Single().Value);
            Assert.Equal(5, h.ListAzureDbWaitMs.Single().Value);
            // A name that already has a suffix keeps it whatever type is passed, "(Pg)" becomes
            // "(Postgres)", and a plain SQL Server name stays as it is.
            Assert.Equal("x (MySql)", LogManager.DisplayName("x (MySql)", InstanceType.MySql));
            Assert.Equal("x (MySql)", LogManager.DisplayName("x (MySql)", InstanceType.SqlServer));
            Assert.Equal("x (Postgres)", LogManager.DisplayName("x (Pg)", InstanceType.Postgres));
            Assert.Equal(@"HOST\I", LogManager.DisplayName(@"HOST\I", InstanceType.SqlServer));
        }

        /// <summary>
        /// The Azure server history reads a day's log as the program does: counter type ids into an
        /// int-keyed name table, then each counter of instance 1 by its id.
        /// </summary>
        [Fact]
        public async Task DayLogCountersResolveToTheirNamesById()
        {
            var logs = NewLog(new List<Exception>());
            logs.WriteAzureDatabaseLogDb(new AzureDb("srv1/sales", new AzureServer { Name = "srv1" }, true) { AllSessionsCount = 7 });
            logs.PopulateAvailableLogs();
            // One instance was written, so exactly one day log is listed.
            var log = logs.LogDbs.Single();

            var names = (await log.GetCounterTypes()).ToDictionary(k => k.Id, v => v.name);
            var counters = await log.GetDailyCounters(1);

            // Counter values come back as strings, so 7 is parsed; every counter id must have an
            // entry in the name table.
            var all = counters.Single(c => names[c.counterid] == "AllConnections");
            Assert.Equal(7, double.Parse(all.count));
            Assert.All(counters, c => Assert.True(names.ContainsKey(c.counterid)));
        }

        private static string Env(string name)
        {
            // An unset or empty variable fails the test with a message that names it, instead of a
            // connection error later on.
            var v = Environment.GetEnvironmentVariable(name);
            Assert.False(string.IsNullOrEmpty(v), $"{name} is not set: start the servers with .ci/databases.sh");
            return v;
        }
    }
}
