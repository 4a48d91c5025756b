/*
 * Feeds SqlServerDt the service snapshots that Snapshot builds and checks the server, session,
 * wait, file and database values it derives from them. Apply subscribes to DataRefreshed, calls
 * OnRefreshServiceData and blocks until the event fires, so assertions run only after a snapshot
 * has been applied. A snapshot for another server name is checked straight after the call, without
 * Apply. In each test the second snapshot is compared with the first over five seconds to give
 * per-second changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using quateRo.Model.Sql;
using Xunit;
using File = priteZaCommon.DTO.Sql.File;

namespace quateRo.Tests
{
    /// <summary>
    /// The first commit's SqlServerDt in service mode: it takes the service's snapshots of its own
    /// server (instance dashboard, sessions, waits, files, databases) and ignores the others.
    /// </summary>
    public class SqlServerDtTests
    {
        /// <summary>
        /// Snapshot sets each of these keys to an empty string and fills only four, so the rest
        /// reach the server blank.
        /// </summary>
        private static readonly string[] PropertyKeys =
        {
            "MachineName", "InstanceName", "ProductVersion", "ProductName", "ProductYear", "ProductDescription", "ProductLevel",
            "EngineEdition", "Edition", "ProductEdition", "IsClustered", "IsIntegratedSecurityOnly", "LicenseType", "NumLicenses",
            "IsFullTextInstalled", "Collation", "CollationId", "ComparisonStyle", "BuildClrVersion", "SqlCharSet", "SqlCharSetName",
            "SqlSortOrderId", "SqlSortOrderName", "PhysicalCpus", "HyperthreadRatio", "LogicalCpus", "ServerPhysicalMb",
            "ServerMaxWorkers", "DefaultTraceRunning", "MaxServerMb", "MinServerMb", "TraceCount", "TraceFlagInfo", "IsHadrEnabled",
            "HadrManagerStatus", "IsAgentRunning", "HasSsrs", "HostOsPlatform", "HostOsDistribution", "HostOsRelease", "SqlServerStartTime"
        };

        /// <summary>
        /// Only pageIoWait and reads vary between calls; the file's read stall is always twice its
        /// reads.
        /// </summary>
        internal static SqlServerStatusResponse Snapshot(string name, long pageIoWait, long reads)
        {
            var props = PropertyKeys.ToDictionary(k => k, k => "");
            props["MachineName"] = "DBHOST";
            props["ProductVersion"] = "16.0.4135.4";
            props["ProductYear"] = "2022";
            props["MaxServerMb"] = "8192";
            return new SqlServerStatusResponse
            {
                Name = name,
                DisplayName = "Prod",
                IsConnected = true,
                RefreshInterval = 5,
                HasViewServerState = true,
                ServerProperties = props,
                SessionRequests = new List<SessionRequest>
                {
                    new SessionRequest { SessionId = 51, RequestId = 1, DbName = "sales", Status = "running", Program = "app", BlockingSpid = "0" },
                    new SessionRequest { SessionId = 52, RequestId = 1, DbName = "sales", Status = "suspended", Program = "app", BlockingSpid = "51" }
                },
                Waits = new List<WaitTotal>
                {
                    new WaitTotal("PAGEIOLATCH_SH", 60, pageIoWait, 100, 50, 10, 0),
                    new WaitTotal("LCK_M_X", 40, 2000, 20, 300, 4, 0)
                },
                FileIo = new List<File>
                {
                    new File { Id = 1, DbId = 5, Name = "sales", DatabaseName = "sales", PhysicalName = @"D:\data\sales.mdf", NumOfReads = reads, IoReadStallMs = reads * 2 }
                },
                DbProperties = new List<DbPropertiesRow> { new DbPropertiesRow { name = "sales", state_desc = "ONLINE", recovery_model_desc = "FULL" } }
            };
        }

        internal static void Apply(SqlServerDt server, SqlServerStatusResponse response)
        {
            // The event is disposed only after the handler is removed, so no subscription still
            // refers to it.
            using (var refreshed = new ManualResetEventSlim())
            {
                EventHandler handler = (s, e) => refreshed.Set();
                server.DataRefreshed += handler;
                server.OnRefreshServiceData(response);
                // Fails after 20 seconds instead of hanging if DataRefreshed never fires.
                Assert.True(refreshed.Wait(TimeSpan.FromSeconds(20)), "the snapshot was not applied");
                server.DataRefreshed -= handler;
            }
        }

        [Fact]
        public void ServiceSnapshotFillsItsOwnServerOnly()
        {
            var server = new SqlServerDt("DBHOST\\PROD", 5, "", "");

            // The name does not match, so nothing is stored: no response and no machine name.
            server.OnRefreshServiceData(Snapshot("OTHER", 4000, 100));
            Assert.Null(server.ServerResponse);
            Assert.Null(server.MachineName);

            var first = Snapshot("DBHOST\\PROD", 4000, 100);
            // A background session has no program name.
            first.SessionRequests[1].Program = null;
            Apply(server, first);
            Assert.Equal("DBHOST", server.MachineName);
            // The property strings "2022" and "8192" come out as numbers.
            Assert.Equal(2022, server.ProductYear);
            Assert.Equal(8192, server.MaxServerMb);
            // 52 waits on 51.
            Assert.Equal(new[] { 51, 52 }, server.SessionRequests.Select(x => x.SessionId).OrderBy(x => x));
            Assert.Equal(52, server.BlockedRequests.Single().SessionId);
            Assert.Equal(51, server.BlockingRequests.Single().SessionId);
            Assert.Equal(2, server.ListTotalWaits.Count);
            // A single snapshot has no earlier total to subtract from, so there are no current
            // waits yet.
            Assert.Empty(server.ListCurrentWaits);
            var sales = server.ChildSqlDbs.Single();
            Assert.Equal("sales", sales.Name);
            Assert.Equal("FULL", sales.RecoveryModel);
            // Both sessions are in sales, and one of them is blocked.
            Assert.Equal(2, sales.AllProcessesCount);
            Assert.Equal(1, sales.BlockedProcessesCount);

            // The second snapshot gives the change since the first: waits and file reads per second.
            Apply(server, Snapshot("DBHOST\\PROD", 4500, 600));
            var current = server.ListCurrentWaits.Single();
            Assert.Equal("PAGEIOLATCH_SH", current.WaitType);
            // 4500 − 4000 = 500; LCK_M_X stays at 2000 in both snapshots, so only the page IO wait
            // is listed.
            Assert.Equal(500, current.WaitTime);
            // Reads rise from 100 to 600, which is 500 in five seconds, or 100 per second.
            Assert.Equal(100f, server.Files.Single().NumOfReadsChange);
        }

        [Fact]
        public void QuickFileIoRatesCountFromTheFileFirstReading()
        {
            var server = new SqlServerDt("DBHOST\\PROD", 5, "", "");
            SqlServerStatusResponse QuickSnapshot(long reads, long writes, long readStallMs, long writeStallMs)
            {
                var snapshot = Snapshot("DBHOST\\PROD", 4000, 0);
                // With FileIo null, the file comes from BasicFileIo instead.
                snapshot.FileIo = null;
                snapshot.BasicFileIo = new List<BasicFileIo> { new BasicFileIo { Id = 1, DbId = 5, Reads = reads, Writes = writes, RSM = readStallMs, WSM = writeStallMs } };
                return snapshot;
            }

            Apply(server, QuickSnapshot(100, 1000, 200, 3000));
            Apply(server, QuickSnapshot(600, 1500, 1200, 3500));

            // Five seconds apart: 500 more of each operation and 1000 and 500 ms more stall.
            var file = server.Files.Single();
            Assert.Equal(100f, file.NumOfReadsChange);
            Assert.Equal(100f, file.NumOfWritesChange);
            // Read stall goes from 200 to 1200, so 1000 / 5 = 200; write stall goes from 3000 to
            // 3500, so 500 / 5 = 100.
            Assert.Equal(200f, file.IoReadStallMsChange);
            Assert.Equal(100f, file.IoWriteStallMsChange);
        }
    }
}
