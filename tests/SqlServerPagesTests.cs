/*
 * Tests that feed status snapshots into a SqlServerDt and check the chart series, lists and error
 * counts it keeps for the instance pages. Each test builds a server through Server, which runs a
 * per-test hook before each snapshot is applied. The hook lets a test change server or database
 * values between samples. The activity test instead calls the view model's private request filter
 * through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using quateRo.Model.Sql;
using quateRo.ViewModel.Sql;
using Xunit;

namespace quateRo.Tests
{
    /// <summary>
    /// What the SQL Server instance pages show, as the models fill it from the service's snapshots.
    /// </summary>
    public class SqlServerPagesTests
    {
        /// <summary>
        /// Builds a server and applies the snapshots in order. beforeEach runs before each one is
        /// applied, so values it sets become part of the sample that snapshot produces.
        /// </summary>
        private static SqlServerDt Server(Action<SqlServerDt> beforeEach, params SqlServerStatusResponse[] snapshots)
        {
            var server = new SqlServerDt("DBHOST\\PROD", 5, "", "");
            foreach (var snapshot in snapshots)
            {
                beforeEach(server);
                SqlServerDtTests.Apply(server, snapshot);
            }
            return server;
        }

        private static SqlServerStatusResponse Snapshot() => SqlServerDtTests.Snapshot("DBHOST\\PROD", 4000, 100);

        [Fact]
        public void DashboardDrawsTheTempDbLogAtItsSampleTimes()
        {
            // Adds an ONLINE tempdb row so tempdb shows up among the server's child databases.
            SqlServerStatusResponse WithTempDb()
            {
                var snapshot = Snapshot();
                snapshot.DbProperties.Add(new DbPropertiesRow { name = "tempdb", state_desc = "ONLINE" });
                return snapshot;
            }
            var log = 2048;
            // The test expects the first point to be 0, so the first hook leaves log at 2048. The
            // later hooks set log to 4096 and then 6144 KB, which the test expects as 4 and 6; the
            // fixed 1024 KB used size is expected as 1.
            var server = Server(s =>
            {
                var tempdb = s.ChildSqlDbs.FirstOrDefault(d => d.Name == "tempdb");
                if (tempdb == null) return;
                tempdb.LogFilesSizeKb = log += 2048;
                tempdb.LogFilesUsedSizeKb = 1024;
            }, WithTempDb(), WithTempDb(), WithTempDb());
            server.InitGrids();

            Assert.Equal(new double[] { 0, 4, 6 }, server.TempDbLogTotalPoints.Select(p => p.Y));
            Assert.Equal(1, server.TempDbLogUsedPoints.Last().Y);
            // The tempdb points must share their X values with the connection series so both line
            // up on the dashboard.
            Assert.Equal(server.AllConnsPoints.Select(p => p.X), server.TempDbLogTotalPoints.Select(p => p.X));
        }

        [Fact]
        public void ActivityKeepsIdleSessionsAndDropsItsOwn()
        {
            var idle = new SessionRequest { SessionId = 51, BlockingSpid = "0" };
            var own = new SessionRequest { SessionId = 52, Command = "SELECT", Query = "x", Program = "minidba" };
            // Creates the view model without running its constructor, since the test only needs
            // the private list-copying method.
            var vm = (SqlServerActivityVM)FormatterServices.GetUninitializedObject(typeof(SqlServerActivityVM));
            var target = new List<SessionRequest>();
            typeof(SqlServerActivityVM).GetMethod("CopyRequestsList", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(vm, new object[] { new List<SessionRequest> { idle, own }, target });

            // Only the idle session with no command or query is kept; the session whose Program is
            // "minidba" is dropped.
            Assert.Same(idle, target.Single());
        }

        [Fact]
        public void MemoryPageStacksAndAveragesItsSamples()
        {
            var ple = 200;
            // The hook raises page life expectancy by 100 before each sample, giving 300 and then
            // 400, which average to 350.
            var server = Server(s =>
            {
                s.InstanceTotalKB = 4096 * 1024;
                s.PhysicalMemoryInUseMb = 5120;
                s.OsAvailableMb = 1000;
                s.BufferPageLifeExpectancy = ple += 100;
            }, Snapshot(), Snapshot());
            server.SetServerMemorySeries();

            var use = server.MemUsePoints.Last();
            // 4096 * 1024 KB is 4096 MB for the instance. The 5120 MB in use minus that 4096
            // leaves the expected 1024, and 1000 is the available memory.
            Assert.Equal(new[] { 4096d, 1024, 1000 }, new[] { use.Y1, use.Y2, use.Y3 });
            Assert.Equal(8192, server.InstanceMaxPoints.Last().Y);
            Assert.Equal(new double[] { 300, 400 }, server.PlePoints.Select(p => p.Y));
            Assert.All(server.PleAvgPoints, p => Assert.Equal(350, p.Y));
            Assert.Equal(2, server.BufferPagesPoints.Count);
        }

        [Fact]
        public void ErrorSummaryShowsTheErrorsTheServiceLogged()
        {
            var snapshot = Snapshot();
            snapshot.LoggedSqlErrors = new List<LoggedSqlError> { new LoggedSqlError { Message = "DBHOST: timeout", Count = 3 } };
            // Only the middle snapshot carries the logged error, and the test expects the third
            // snapshot, which has none, not to clear it.
            var server = Server(s => { }, Snapshot(), snapshot, Snapshot());

            Assert.Equal(3, server.SqlErrorManager.LoggedSqlErrors.Single().Count);
            // Adding a timeout for the same host must raise the existing entry's count from 3 to 4
            // rather than add a second entry.
            server.SqlErrorManager.Add("DBHOST", new TimeoutException("timeout"));
            Assert.Equal(4, server.SqlErrorManager.LoggedSqlErrors.Single().Count);
        }

        [Fact]
        public void HostDriveCountersComeFromTheServiceAndStayWhenASnapshotHasNone()
        {
            var snapshot = Snapshot();
            snapshot.PhysicalDriveCounters = new List<DriveCounters> { new DriveCounters { DriveName = "0 C:", DiskReadsSec = 7 } };
            snapshot.LogicalDriveCounters = new List<DriveCounters> { new DriveCounters { DriveName = "C:", PcFreeSpace = 40 } };
            // The second snapshot sets no drive counters, and the values from the first must stay.
            var server = Server(s => { }, snapshot, Snapshot());

            Assert.Equal(7, server.PhysicalDriveCounters.Single(d => d.DriveName == "0 C:").DiskReadsSec);
            Assert.Equal(40, server.LogicalDriveCounters.Single().PcFreeSpace);
        }
    }
}
