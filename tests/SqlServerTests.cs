/*
 * Tests that check, without a live server, how SqlServer, SqlDb, Agent and Deadlocks turn raw
 * readings into the values shown. The inputs are wait totals, file I/O totals, permission and
 * property rows, performance counters, version strings, job runs and deadlock XML. The wait and
 * file tests apply several readings in a row, because changes are worked out against the reading
 * before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using Xunit;
using File = priteZaCommon.DTO.Sql.File;

namespace quateRo.Tests
{
    /// <summary>
    /// The rules the SQL Server jobs apply to what they read, without a server: waits, file I/O,
    /// versions, agent job runs and deadlock graphs.
    /// </summary>
    public class SqlServerTests
    {
        [Fact]
        public void DirectWaitsGiveChangesAndResetOnRestart()
        {
            var server = new SqlServer("DBHOST", 5, "", "");
            server.ApplyWaits(new List<WaitTotal> { new WaitTotal("CXPACKET", 0, 1000, 100, 10, 10, 0) });
            // The first reading only sets the baseline, so there is no change to report yet; the
            // expected average of 90 fits 1000 less 100, divided by 10.
            Assert.Empty(server.ListCurrentWaits);
            Assert.Equal(90, server.ListTotalWaits.Single().AvgResourceWaitTime);

            server.ApplyWaits(new List<WaitTotal> { new WaitTotal("CXPACKET", 0, 1600, 100, 10, 20, 0) });
            // 1600 minus the previous 1000 gives a change of 600 since the last reading.
            Assert.Equal(600, server.ListCurrentWaits.Single().WaitTime);
            server.ApplyWaits(new List<WaitTotal> { new WaitTotal("CXPACKET", 0, 1900, 100, 10, 25, 0) });
            // The accumulating list counts from the first reading, so 1900 minus 1000 gives 900.
            Assert.Equal(900, server.ListAccumulatingWaits.Single().WaitTime);

            // Totals that go down mean the server restarted or its stats were cleared.
            server.ApplyWaits(new List<WaitTotal> { new WaitTotal("CXPACKET", 0, 50, 0, 10, 1, 0) });
            // After the drop, all three lists are expected to be empty rather than to hold
            // negative changes.
            Assert.Empty(server.ListTotalWaits);
            Assert.Empty(server.ListCurrentWaits);
            Assert.Empty(server.ListAccumulatingWaits);
        }

        [Fact]
        public void DirectFileIoGivesRatesAndStallPerRead()
        {
            var server = new SqlServer("DBHOST", 10, "", "");
            server.ApplyFileIo(new List<File> { new File { Id = 1, DbId = 5, NumOfReads = 1000, IoReadStallMs = 3000 } });
            server.ApplyFileIo(new List<File> { new File { Id = 1, DbId = 5, NumOfReads = 1200, IoReadStallMs = 4200, NumOfWrites = 0 } });
            var file = server.Files.Single();
            // 200 more reads over the 10 given to the constructor gives 20.
            Assert.Equal(20f, file.NumOfReadsChange);
            // 1200 ms of added read stall over 200 added reads gives 6 ms per read.
            Assert.Equal(6f, file.IoReadStallCurrent);
            // With no writes the write stall rate is expected as 0.
            Assert.Equal(0f, file.IoWriteStallCurrent);
            Assert.Equal(3, file.AvgReadStallMs);
        }

        [Fact]
        public void DatabasesTheLoginCanUseBecomeChildrenWhenOnline()
        {
            var server = new SqlServer("DBHOST", 5, "", "");
            server.DbPerms.Rows.Add("sales", "CONNECT");
            server.DbPerms.Rows.Add("sales", "SELECT");
            server.DbPerms.Rows.Add("hr", "CONNECT");
            server.SyncChildDbMembersFromPerms();
            // Without any DbProperties rows, each database named in the permissions becomes a
            // child once, even though sales has two permission rows.
            Assert.Equal(new[] { "hr", "sales" }, server.ChildSqlDbs.Select(d => d.Name).OrderBy(n => n));

            var other = new SqlServer("DBHOST", 5, "", "");
            other.DbProperties.Rows.Add("sales", "ONLINE");
            other.DbProperties.Rows.Add("hr", "OFFLINE");
            other.DbPerms.Rows.Add("sales", "CONNECT");
            other.DbPerms.Rows.Add("hr", "CONNECT");
            other.SyncChildDbMembersFromPerms();
            // Once properties are known, the OFFLINE hr database is left out.
            Assert.Equal("sales", other.ChildSqlDbs.Single().Name);
        }

        [Fact]
        public void ReplicaCountersOfADatabaseBecomeItsAlwaysOnSeries()
        {
            var server = new SqlServer("DBHOST", 5, "", "");
            var sales = new SqlDb(server, "sales");
            var hr = new SqlDb(server, "hr");
            // The hr counter comes from the Databases object, not Database Replica, so hr is
            // expected to get no Always On series.
            server.DatabasePerfCountersList.Add(new PCntr { Obj = "SQLServer:Databases", Cntr = "Active Transactions", Inst = "hr", Val = "1", Type = 65792 });
            server.DatabasePerfCountersList.Add(new PCntr { Obj = "SQLServer:Database Replica", Cntr = "Log Send Queue", Inst = "sales", Val = "2048", Type = 65792 });
            server.DatabasePerfCountersList.Add(new PCntr { Obj = "SQLServer:Database Replica", Cntr = "Recovery Queue", Inst = "sales", Val = "64", Type = 65792 });

            sales.RefreshData();
            hr.RefreshData();

            Assert.Equal(2048, sales.ListLogSendQueueKb.Single().Value);
            Assert.Equal(64, sales.ListRecoveryQueueKb.Single().Value);
            Assert.Empty(hr.ListLogSendQueueKb);
        }

        [Theory]
        [InlineData("16.0.4135.4", 2022)]
        [InlineData("13.0.5026.0", 2016)]
        [InlineData("", 0)]
        public void ProductYearFollowsTheMajorVersion(string version, int year)
        {
            // The year is expected from the major version alone: 16 gives 2022, 13 gives 2016, and
            // an empty string gives 0.
            Assert.Equal(year, SqlServer.ProductYearFromVersion(version));
        }

        [Fact]
        public void JobRunComparesWithTheAverageOfItsRuns()
        {
            var agent = new Agent(new SqlServer("DBHOST", 5, "", ""));
            var runs = new List<AgentJobExecution>
            {
                new AgentJobExecution { JobId = "j", Seconds = 60, RunDate = new DateTime(2026, 1, 1, 1, 0, 0) },
                new AgentJobExecution { JobId = "j", Seconds = 180, RunDate = new DateTime(2026, 1, 2, 1, 0, 0) }
            };
            agent.AgentJobStepExecutionList = new List<AgentJobStepExecution>
            {
                new AgentJobStepExecution { JobId = "j", StepId = 1, RunDate = new DateTime(2026, 1, 2, 1, 0, 0) },
                new AgentJobStepExecution { JobId = "j", StepId = 1, RunDate = new DateTime(2026, 1, 1, 1, 0, 10) }
            };
            // The average of the 60 and 180 second runs is 120 seconds, and 180 is 150 percent of
            // that.
            agent.GetStepAverages(runs[1], runs);
            Assert.Equal(TimeSpan.FromSeconds(120), runs[1].AvgDuration);
            Assert.Equal(150, runs[1].PcOfAvg);
            // For the first run, the expected step is the one ten seconds after that run started,
            // not the one at the second run's time.
            Assert.Equal(new DateTime(2026, 1, 1, 1, 0, 10), agent.PopulateJobSteps(runs[0]).Steps.Single().RunDate);
        }

        [Fact]
        public void DeadlockGraphNamesItsDatabaseAndObjects()
        {
            var d = new Deadlock
            {
                Graph = "<deadlock><victim-list/><process-list><process id=\"p1\" spid=\"51\" currentdbname=\"sales\"><inputbuf>update t</inputbuf></process></process-list>" +
                        "<resource-list><keylock objectname=\"sales.dbo.orders\"/><keylock objectname=\"sales.dbo.lines\"/></resource-list></deadlock>"
            };
            // The database comes from the process's currentdbname. The resource object names are
            // joined with ", " in the order they appear, and the input buffer text is kept per
            // process.
            Deadlocks.ParseGraph(d);
            Assert.Equal("sales", d.Database);
            Assert.Equal("sales.dbo.orders, sales.dbo.lines", d.ResourceObjects);
            Assert.Equal("update t", d.Processes.Single().InputBuf);
        }
    }
}
