/*
 * Feeds Azure database models with service snapshots from AzureTests.Snapshot, then checks the
 * lists that the dashboard, sessions and summary pages bind to. Each test drives the model first
 * and then lets the view model or page copy from it, so every asserted value traces back to the
 * fixed snapshot contents.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using priteZaCommon;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm.Azure;
using Xunit;

namespace quateRo.Tests
{
    /// <summary>The lists the Azure database pages show, filled from service snapshots.</summary>
    public class AzurePagesTests
    {
        /// <summary>
        /// The database name is the server name, a slash and "sales", the same name Snapshot gives
        /// its responses; AzureTests shows that a snapshot naming another server is ignored.
        /// </summary>
        private static AzureDbVM NewDbVm(out quateRo.Model.Azure.AzureDb db)
        {
            var server = new quateRo.Model.Azure.AzureServer { Name = "srv1.database.windows.net" };
            db = new quateRo.Model.Azure.AzureDb(server.Name + "/sales", server);
            return new AzureDbVM(db, null, null, null, null, null, false);
        }

        [Fact]
        public void DashboardChartsTakeOnePointPerSample()
        {
            var vm = NewDbVm(out var db);
            db.OnRefreshServiceData(AzureTests.Snapshot(db.ServerName, 120));
            db.OnRefreshServiceData(AzureTests.Snapshot(db.ServerName, 80));
            // raised again with no new sample, as a newly bound dashboard does
            db.RefreshDataFromParent();

            var times = db.ListCpu.Select(x => x.Key).ToList();
            // Reflection finds every public property of this type, so a chart series added later
            // is checked too; NotEmpty stops Assert.All from passing on an empty set.
            var lists = typeof(AzureDbVM).GetProperties().Where(p => p.PropertyType == typeof(ObservableCollection<IgSeriesDataPoint>))
                .Select(p => (ObservableCollection<IgSeriesDataPoint>)p.GetValue(vm)).ToList();
            Assert.NotEmpty(lists);
            Assert.All(lists, l => Assert.Equal(times, l.Select(p => p.X)));
            Assert.Equal(times, vm.ChartDataConnections.Select(x => x.Time));
            var last = vm.ChartDataConnections.Last();
            // From the snapshot: three basic requests give 3 sessions. Sessions 51 and 52 carry a
            // request id, so there are 2 requests, and 52 waits on 51, which gives one blocked and
            // one blocking.
            Assert.Equal(new double[] { 3, 2, 1, 1 }, new[] { last.Sessions, last.Requests, last.Blocked, last.Blocking });
            Assert.Equal(3, vm.DeadlocksPoints.Last().Y);
            Assert.Equal(1.5, vm.ServerLatencyMsPoints.Last().Y);
            vm.Dispose();
        }

        [Fact]
        public void SessionsPageCopiesEachRefreshedList()
        {
            var vm = NewDbVm(out var db);
            var activity = new AzureDbActivityVM(vm);
            db.OnRefreshServiceData(AzureTests.Snapshot(db.ServerName, 10));
            activity.RefreshData();

            Assert.Equal(3, activity.SessionRequests.Count);
            Assert.Equal(2, activity.Requests.Count);
            Assert.Equal(52, activity.BlockedRequests.Single().SessionId);
            Assert.Equal(51, activity.BlockingRequests.Single().SessionId);
            Assert.Equal(53, activity.SessionsNoRequests.Single().SessionId);

            // the blocked session ends
            var next = AzureTests.Snapshot(db.ServerName, 10);
            // Index 1 is session 52, the one blocked by 51; once it is gone 51 blocks nobody, so
            // both blocking lists empty out.
            next.BasicRequests.RemoveAt(1);
            db.OnRefreshServiceData(next);
            activity.RefreshData();
            Assert.Equal(2, activity.SessionRequests.Count);
            Assert.Empty(activity.BlockedRequests);
            Assert.Empty(activity.BlockingRequests);
            vm.Dispose();
        }

        [Fact]
        public void DatabaseSummaryRowsFollowTheServersDatabases()
        {
            var server = new quateRo.Model.Azure.AzureServer { Name = "srv1.database.windows.net" };
            var sales = new quateRo.Model.Azure.AzureDb(server.Name + "/sales", server) { PropStateDesc = "ONLINE", AllSessionsCount = 2 };
            server.ChildAzureDbs.Add(sales);
            var summary = new quateRo.ViewModel.Azure.AzureDbSummaryVM { AzureServer = server, DbMetaDataList = new List<AzureDbMetaData>() };

            summary.UpdateCollections();
            sales.AllSessionsCount = 5;
            // Called twice with the session count changed in between; the Single assertion shows
            // the summary keeps one row per database and that row shows the newer count.
            summary.UpdateCollections();

            var row = summary.DbMetaDataList.Single();
            Assert.Equal(("sales", "ONLINE", 5), (row.Name, row.State, row.Sessions));
        }
    }
}
