/*
 * Feeds the desktop Azure server and database models with service status responses and checks what
 * they keep. Snapshot builds one fixed database response that varies only by server name and
 * current wait time, and AzurePagesTests reuses it. Tests pass two snapshots to see running totals
 * and samples grow, or a mismatched one to see it dropped. Further tests cover server responses
 * applied on a worker, syncing child database models to a list of names, and the elastic pool's
 * filter by database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Azure;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Azure;
using Xunit;

namespace quateRo.Tests
{
    public class AzureTests
    {
        /// <summary>
        /// Snapshot sets every key here to "1.5", so any counter a test does not override reads as
        /// 1.5; the server latency assertion relies on this.
        /// </summary>
        private static readonly string[] CounterKeys =
        {
            "ServerLatencyMs", "TotalReads", "TotalWrites", "BatchRequestsSec", "BufferPageLookupsSec", "BufferLazyWritesSec",
            "BufferReadaheadPagesSec", "SQLCompilationsSec", "SQLReCompilationsSec", "BulkCopyThroughputSec",
            "BackupRestoreThroughputSec", "BufferPagePhysicalReadsSec", "BufferPagesPhysicalWritesSec", "WriteTransactionsSec",
            "BufferFreePages", "BufferTotalPages", "BufferTargetPages", "BufferDatabasePages", "BufferStolenPages",
            "BufferReservedPages", "PlanCachePages", "PlanCacheObjectsInUse", "DataFilesSizeKb", "LogFilesSizeKb",
            "LogFilesUsedSizeKb", "PercentLogUsed", "ActiveTransactions", "TransactionsSec", "LogCacheReadsSec",
            "BulkCopyRowsSec", "LogFlushesSec", "LogBytesFlushedSec", "LogFlushWaitsSec", "LogFlushWaitTime",
            "LogTruncations", "LogGrowths", "LogShrinks", "ConnectionMemoryKB", "GrantedWorkspaceMemoryKB", "LockMemoryKB",
            "MaximumWorkspaceMemoryKB", "OptimizerMemoryKB", "SQLCacheMemoryKB", "InstanceTargetKB", "InstanceTotalKB",
            "Transactions", "TotalCpuMs", "TotalPacketsSent", "TotalPacketsReceived", "TotalPacketErrors",
            "FreeListStallsSec", "MemoryGrantsPending", "MemoryGrantsOutstanding", "SystemMemoryStateDesc", "SystemMemoryStateDescShort", "DbAvgCpuPc", "DbAvgDataIoPc",
            "DbAvgLogIoPc", "DbAvgMemoryPc", "DbMaxSessionsPc", "DbMaxRequestsPc", "BufferHitRatio", "PlanHitRatio",
            "PageLifeExpectancy", "WaitMs", "IndexSeeks", "IndexScans", "IndexUpdates", "IndexLookups", "TempDbUsedMb",
            "TempDbSizeMb", "TempDbLogFilesUsedMb", "TempDbLogFilesSizeMb", "CurrentDeadlockCount"
        };

        private static quateRo.Model.Azure.AzureDb NewDb(out quateRo.Model.Azure.AzureServer server)
        {
            server = new quateRo.Model.Azure.AzureServer { Name = "srv1.database.windows.net" };
            return new quateRo.Model.Azure.AzureDb(server.Name + "/sales", server);
        }

        /// <summary>
        /// waitTime is the only input that changes between calls: it becomes this sample's change
        /// for the one wait type, while the total stays at 900. Session 53 has no request id, which
        /// makes it a session without a request, and 52 names 51 as its blocker.
        /// </summary>
        internal static AzureDbStatusResponse Snapshot(string serverName, long waitTime)
        {
            var response = new AzureDbStatusResponse
            {
                Name = serverName + "/sales",
                ServerName = serverName,
                DbName = "sales",
                DisplayName = "Sales",
                IsConnected = true,
                ServiceTier = "GeneralPurpose",
                ElasticPoolName = "pool1",
                HasKillDatabaseConnection = true,
                HasViewServerPerformanceState = true,
                Waits = new List<WaitTotal> { new WaitTotal { WaitType = "PAGEIOLATCH_SH", WaitTime = 900 } },
                CurrentWaits = new List<WaitChange> { new WaitChange { WaitType = "PAGEIOLATCH_SH", WaitTime = waitTime } },
                BasicRequests = new List<BasicRequest>
                {
                    new BasicRequest { SId = 51, RId = 0, Db = "sales", St = "running" },
                    new BasicRequest { SId = 52, RId = 0, Db = "sales", St = "suspended", BlId = "51" },
                    new BasicRequest { SId = 53, Db = "sales", St = "sleeping" }
                }
            };
            foreach (var key in CounterKeys)
            {
                response.PointInTimeCountersDictionary[key] = "1.5";
            }
            // Overwritten after the loop so that this counter alone reads 12.5 and the mapping
            // test can tell it apart from the 1.5 default.
            response.PointInTimeCountersDictionary["BufferPagesPhysicalWritesSec"] = "12.5";
            // An integer string; the bad-counter test replaces it with "3.0".
            response.PointInTimeCountersDictionary["CurrentDeadlockCount"] = "3";
            return response;
        }

        [Fact]
        public void ServiceSnapshotFillsTheDesktopAzureDb()
        {
            var db = NewDb(out var server);
            int refreshed = 0;
            db.DataRefreshed += (s, e) => refreshed++;

            // The two snapshots differ only in their current wait: 120, then 80.
            db.OnRefreshServiceData(Snapshot(server.Name, 120));
            var last = Snapshot(server.Name, 80);
            db.OnRefreshServiceData(last);

            Assert.Equal(2, refreshed);
            Assert.True(db.IsConnected && server.IsConnected && server.HasViewServerPerformanceState);
            Assert.Equal("pool1", db.ElasticPoolName);
            // invariant culture, and the differently spelled key of the physical writes counter
            Assert.Equal(12.5, db.BufferPagePhysicalWritesSec);
            Assert.Equal(1.5, server.ServerLatencyMs);
            Assert.Equal(3, db.CurrentDeadlockCount);
            // Same reference, not a copy: the model holds the last response's totals list itself.
            Assert.Same(last.Waits, db.ListTotalWaits);
            // running totals per wait type grow across snapshots
            Assert.Equal(200, db.ListAccumulatingWaits.Single(x => x.WaitType == "PAGEIOLATCH_SH").WaitTime);
            // sessions rebuilt from the basic requests, then split into requests, blocked and blocking
            Assert.Equal(3, db.AllSessionsCount);
            Assert.Equal(new[] { 51, 52 }, db.Requests.Select(x => x.SessionId).OrderBy(x => x));
            Assert.Equal(52, db.BlockedRequests.Single().SessionId);
            Assert.Equal(51, db.BlockingRequests.Single().SessionId);
            // One CPU point for each accepted snapshot.
            Assert.Equal(2, db.ListCpu.Count);
        }

        [Fact]
        public void SnapshotOfAnotherServerIsIgnored()
        {
            var db = NewDb(out var server);
            int refreshed = 0;
            db.DataRefreshed += (s, e) => refreshed++;

            // The server name differs from the model's own, so nothing is applied: no event, no
            // connection and no sessions.
            db.OnRefreshServiceData(Snapshot("other.database.windows.net", 10));

            Assert.Equal(0, refreshed);
            Assert.False(db.IsConnected);
            Assert.Empty(db.SessionRequests);
        }

        [Fact]
        public void BadCounterStillRaisesDataRefreshedButAddsNoSample()
        {
            var db = NewDb(out var server);
            var response = Snapshot(server.Name, 10);
            response.PointInTimeCountersDictionary["CurrentDeadlockCount"] = "3.0";
            bool flagSeenByHandler = false;
            // The handler records the flag while DataRefreshed is being raised. The assertions
            // then show the flag is set during the event and cleared afterwards, even though this
            // sample adds no CPU point.
            db.DataRefreshed += (s, e) => flagSeenByHandler = db.UpdatingFromServerSuspendReUpdating;

            db.OnRefreshServiceData(response);

            Assert.True(flagSeenByHandler);
            Assert.False(db.UpdatingFromServerSuspendReUpdating);
            Assert.Empty(db.ListCpu);
        }

        [Fact]
        public void ServerSnapshotIsAppliedOnTheWorker()
        {
            var server = new quateRo.Model.Azure.AzureServer("srv1.database.windows.net", "user", "pw", 5);
            var refreshed = new System.Threading.ManualResetEventSlim();
            server.DataRefreshed += (s, e) => refreshed.Set();

            // Only the matching response further down sets ServerResponse; this one names another
            // server.
            server.OnRefreshServiceData(new AzureServerStatusResponse { Name = "other" });
            Assert.Null(server.ServerResponse);

            var response = new AzureServerStatusResponse { Name = server.Name, ChildDbNames = new List<string> { "sales" } };
            server.OnRefreshServiceData(response);

            // The matching response is applied on a worker, so the test waits up to ten seconds
            // for DataRefreshed before it reads the results.
            Assert.True(refreshed.Wait(TimeSpan.FromSeconds(10)));
            Assert.Same(response, server.ServerResponse);
            Assert.True(server.IsConnected);
        }

        [Fact]
        public void ServiceDbNamesAddAndDropDatabaseModels()
        {
            var server = new quateRo.Model.Azure.AzureServer { Name = "srv1.database.windows.net" };

            // The first sync creates name-only models for sales and hr.
            server.SyncDbNames(new List<string> { "sales", "hr" });
            // as the database node does: its own model takes the place of the name-only one
            var sales = new quateRo.Model.Azure.AzureDb(server.Name + "/sales", server);
            server.ChildAzureDbs.Add(sales);
            // This sync keeps sales, drops hr and adds stock. Of the two sales entries, only the
            // one added just above survives, as the Same assertion checks.
            server.SyncDbNames(new List<string> { "sales", "stock" });

            Assert.Equal(new[] { "sales", "stock" }, server.ChildAzureDbs.Select(x => x.Name).OrderBy(x => x));
            Assert.Same(sales, server.ChildAzureDbs.Single(x => x.Name == "sales"));
            // A model created by the sync gets the server name, a slash and the database name as
            // its instance name.
            Assert.Equal(server.Name + "/stock", server.ChildAzureDbs.Single(x => x.Name == "stock").InstanceName);
        }

        [Fact]
        public void ElasticPoolShowsThePoolOrOneDatabase()
        {
            var pool = new AzureElasticPoolVM(null, "pool1");
            var t = new DateTime(2026, 1, 1, 10, 0, 0);
            // Rows without a DbName belong to the pool itself. The sales row shares its hour with
            // the second pool row, and the list is given out of time order.
            pool.HourlyPoolResourceStats = new List<AzurePoolResourceStat>
            {
                new AzurePoolResourceStat { Time = t.AddHours(1), AvgCpuPc = 20 },
                new AzurePoolResourceStat { Time = t, AvgCpuPc = 10 },
                new AzurePoolResourceStat { Time = t, DbName = "sales", AvgCpuPc = 5 }
            };

            pool.SetSelectedDb(pool.AllDatabasesComboText);
            // The pool rows come back sorted by time, 10 then 20, and the sales row is left out.
            Assert.Equal(new double[] { 10, 20 }, pool.HourlyMaxAvgResourceStats.Select(x => x.AvgCpuPc));

            pool.SetSelectedDb("sales");
            // Selecting a database keeps only its own rows, here the single value 5.
            Assert.Equal(5, pool.HourlyMaxAvgResourceStats.Single().AvgCpuPc);
        }
    }
}
