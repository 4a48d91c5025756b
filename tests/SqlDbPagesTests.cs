/*
 * Exercises the database pages' series and summary rows by filling a SqlServer's collections by
 * hand and refreshing a SqlDb. One helper sets a single performance counter and another stamps
 * each refresh with a chosen time. Each test then runs passes at fixed minutes and compares the
 * series' keys and values. The summary test creates child databases from permission rows and
 * refreshes them, then has SqlDbSummaryVM build its rows with and without system databases.
 */
using System;
using System.Linq;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm.Sql;
using Xunit;

namespace quateRo.Tests
{
    /// <summary>
    /// What the database pages show, through the SqlDb model and the summary view model: the
    /// dashboard's and transaction log's timed series and the databases summary's rows.
    /// </summary>
    public class SqlDbPagesTests
    {
        /// <summary>
        /// A fixed base time; each pass adds whole minutes, so the point keys are predictable.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 3, 1, 10, 0, 0);

        // An hour between refreshes keeps two points per series (CollectionDataPoints).
        private static SqlServer Server() => new SqlServer("DBHOST", 3600, "", "");

        private static void Counter(SqlServer server, string name, long value)
        {
            // Removing before adding keeps one row per counter name, so a later call replaces the
            // value the next pass reads.
            server.DatabasePerfCountersList.RemoveAll(c => c.Cntr == name);
            // The instance name ties the counter to the sales database.
            server.DatabasePerfCountersList.Add(new PCntr { Obj = "SQLServer:Databases", Cntr = name, Inst = "sales", Val = value.ToString(), Type = 65792 });
        }

        private static void Pass(SqlServer server, SqlDb db, int minute)
        {
            // The refresh time is set before RefreshData, which stamps the new points with it.
            server.LastTimeRefreshed = T0.AddMinutes(minute);
            db.RefreshData();
        }

        [Fact]
        public void DashboardSeriesKeepTheTimedPointsOfTheLastRefreshes()
        {
            var server = Server();
            var db = new SqlDb(server, "sales");
            server.SessionRequests.Add(new SessionRequest { SessionId = 51, RequestId = 1, DbName = "sales", Command = "SELECT", BlockingSpid = "0" });
            // Per the assertion below, 30, 20 and 10 come out as data, index and unused, 40 as
            // unallocated, and 100 as the maximum storage size.
            server.DbStorage.Rows.Add("sales", 100d, 40d, 60d, 30d, 20d, 10d);
            Pass(server, db, 0);
            server.SessionRequests.Add(new SessionRequest { SessionId = 52, DbName = "sales", BlockingSpid = "51" });
            server.BlockingRequests.Add(new SessionRequest { SessionId = 51 });
            Pass(server, db, 1);
            server.SessionRequests.Clear();
            Pass(server, db, 2);

            // The first pass is dropped; each point carries its refresh's time.
            Assert.Equal(new[] { T0.AddMinutes(1), T0.AddMinutes(2) }, db.AllConnsPoints.Select(p => p.Key));
            // At minute 1 both sessions are open, with one active, 52 blocked and 51 blocking; at
            // minute 2 the sessions are cleared, so each count falls to 0.
            Assert.Equal(new[] { 2d, 0d }, db.AllConnsPoints.Select(p => p.Value));
            Assert.Equal(new[] { 1d, 0d }, db.ActiveConnsPoints.Select(p => p.Value));
            Assert.Equal(new[] { 1d, 0d }, db.BlockedConnsPoints.Select(p => p.Value));
            Assert.Equal(new[] { 1d, 0d }, db.BlockingConnsPoints.Select(p => p.Value));
            // The maximum is the highest connection count seen, 2 at minute 1.
            Assert.Equal(2, db.MaximumConnections);
            var storage = db.StoragePoints.Last();
            Assert.Equal(T0.AddMinutes(2), storage.Key);
            Assert.Equal(new[] { 30d, 20d, 10d, 40d }, new[] { storage.Data, storage.Index, storage.Unused, storage.Unallocated });
            Assert.Equal(100, db.MaximumStorageSize);
        }

        [Fact]
        public void TransactionLogSeriesFollowTheLogCounters()
        {
            var server = Server();
            var db = new SqlDb(server, "sales");
            // 4096 KB and 1024 KB show as 4 MB and 1 MB.
            Counter(server, "Log File(s) Size (KB)", 4096);
            Counter(server, "Log File(s) Used Size (KB)", 1024);
            Counter(server, "Log Flushes/sec", 10);
            Counter(server, "Log Bytes Flushed/sec", 8000);
            Counter(server, "Log Flush Waits/sec", 3);
            Pass(server, db, 0);
            Counter(server, "Log Flushes/sec", 4);
            Counter(server, "Log Flush Waits/sec", 0);
            Pass(server, db, 1);

            Assert.Equal(new[] { 4d, 4d }, db.LogSizeMbPoints.Select(p => p.Value));
            Assert.Equal(new[] { 1d, 1d }, db.LogUsedMbPoints.Select(p => p.Value));
            Assert.Equal(new[] { 10d, 4d }, db.LogFlushesPoints.Select(p => p.Value));
            // Waits falling from 3 to 0 show that each point takes its pass's counter value as it
            // stands.
            Assert.Equal(new[] { 3d, 0d }, db.LogFlushWaitsPoints.Select(p => p.Value));
            // Bytes per flush is bytes flushed over flushes: 8000 / 10 = 800, then 8000 / 4 =
            // 2000.
            Assert.Equal(new[] { 800d, 2000d }, db.AvgLogBytesPerFlushPoints.Select(p => p.Value));
            // The maximum line runs at the highest average across the average's times.
            Assert.Equal(db.AvgLogBytesPerFlushPoints.Select(p => p.Key), db.MaxLogBytesPerFlushPoints.Select(p => p.Key));
            Assert.All(db.MaxLogBytesPerFlushPoints, p => Assert.Equal(2000d, p.Value));
            Assert.Equal(4, db.MaximumLogFileSizeMb);
        }

        [Fact]
        public void SummaryRowsFollowTheDatabasesAndHideSystemOnes()
        {
            var server = Server();
            server.DbPerms.Rows.Add("sales", "CONNECT");
            server.DbPerms.Rows.Add("tempdb", "CONNECT");
            // Child databases are created from the permission rows, one per name: here sales and
            // tempdb.
            server.SyncChildDbMembersFromPerms();
            server.DbStorage.Rows.Add("sales", 100d, 40d, 60d, 30d, 20d, 10d);
            Counter(server, "Log File(s) Size (KB)", 2048);
            // The summary reads values that only a refresh fills in, such as the log size from the
            // counter.
            server.ChildSqlDbs.ForEach(d => d.RefreshData());
            var summary = new SqlDbSummaryVM { SqlServer = server };

            summary.UpdateCollections();
            Assert.Equal(new[] { "sales", "tempdb" }, summary.DbMetaDataList.Select(m => m.Name).OrderBy(n => n));
            var sales = summary.DbMetaDataList.Single(m => m.Name == "sales");
            Assert.Equal(100, sales.SizeMb);
            // 2048 KB of log file shows as 2 MB.
            Assert.Equal(2, sales.LogMb);

            summary.ShowSysDbs = false;
            summary.UpdateCollections();
            // Hiding system databases drops tempdb, and the remaining row is the same object, not
            // a rebuilt one.
            Assert.Same(sales, summary.DbMetaDataList.Single());
        }
    }
}
