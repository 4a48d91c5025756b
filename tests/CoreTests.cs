/*
 * Checks shared helpers one at a time: the WCF proxy's callback events, server attribute lookups
 * in config XML before and after a data contract round trip, instance types read from logged
 * names, maintenance window timing, writing and listing an Azure database log, and lazy child
 * loading in tree nodes. Each test builds its own inputs, and the log test writes into a fresh
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm;
using Xunit;

namespace quateRo.Tests
{
    /// <summary>
    /// Shares the LogFolder collection with HistoryTests, so xUnit does not run the two classes in
    /// parallel while both write logs through LogManager.
    /// </summary>
    [Collection("LogFolder")]
    public class CoreTests
    {
        [Fact]
        public void WcfProxyRaisesEventsForTheNamedServerAndDropsNulls()
        {
            // No endpoint is configured here, so the channel is not created; the callbacks still work.
            string error = null;
            var proxy = new WcfProxy<IWcfService>("localhost", ref error);
            var stopped = new List<string>();
            var refreshed = new List<ServerResponse>();
            var pgRefreshed = new List<PgServerStatusResponse>();
            proxy.SqlServerStopped += stopped.Add;
            proxy.SqlServerRefreshed += refreshed.Add;
            proxy.PgServerRefreshed += pgRefreshed.Add;

            // Each callback is called once with a value and once with null. Only the calls with a
            // value reach the handlers, and the null Postgres response raises nothing.
            proxy.OnSqlServerStopped("SRV1", DateTime.Now);
            proxy.OnSqlServerStopped(null, DateTime.Now);
            var response = new SqlServerStatusResponse { Name = "SRV1" };
            proxy.OnSqlServerRefreshed(response, DateTime.Now);
            proxy.OnSqlServerRefreshed(null, DateTime.Now);
            proxy.OnPgServerRefreshed(null, DateTime.Now);

            Assert.Equal(new[] { "SRV1" }, stopped);
            Assert.Same(response, Assert.Single(refreshed));
            Assert.Empty(pgRefreshed);
        }

        [Fact]
        public void TryReadServerAttributeFallsBackToTheDefault()
        {
            var server = new XElement("Server", new XAttribute("Name", "SRV1"), new XAttribute("DetectDeadlockDetails", "false"));

            // A present attribute wins even when its value is "false"; only a missing attribute
            // yields the default.
            Assert.Equal("false", priteZaCommon.Helper.TryReadServerAttribute(server, "DetectDeadlockDetails", "true"));
            Assert.Equal("true", priteZaCommon.Helper.TryReadServerAttribute(server, "Missing", "true"));
        }

        [Fact]
        public void ServersFileCrossesTheServiceAndGivesItsServersAttributes()
        {
            var meta = new ServersMeta { ServersXMLFile = XElement.Parse("<Servers><Server Type=\"SqlServer\" Name=\"SRV1\" AlertsSnoozeTime=\"30\" /></Servers>") };
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(ServersMeta));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, meta);
            stream.Position = 0;
            var servers = ((ServersMeta)serializer.ReadObject(stream)).ServersXMLFile;

            // The lookup matches both the Type and Name attributes; a server that is not listed
            // gives null.
            Assert.Equal("30", quateRo.Helper.GetConfServerAttribute(servers, "SqlServer", "SRV1", "AlertsSnoozeTime"));
            Assert.Null(quateRo.Helper.GetConfServerAttribute(servers, "SqlServer", "SRV2", "AlertsSnoozeTime"));
        }

        [Theory]
        [InlineData("SRV1", InstanceType.SqlServer)]
        [InlineData("PG1 (Pg)", InstanceType.Postgres)]
        [InlineData("MY1 (MySql)", InstanceType.MySql)]
        [InlineData("srv.database.windows.net.db (AzureSql)", InstanceType.AzureSql)]
        public void LoggedInstanceNamesGiveTheirType(string name, InstanceType expected)
        {
            // The suffix in parentheses picks the type; a name without one, such as "SRV1", is SQL
            // Server.
            Assert.Equal(expected, priteZaCommon.Helper.GetInstanceTypeFromInstanceName(name));
        }

        [Fact]
        public void MaintenanceWindowCoversOnlyItsHours()
        {
            var now = DateTime.Now;
            // Start(h) gives the clock time h hours ago, so each window is placed relative to now.
            string Start(int hoursAgo) => now.AddHours(-hoursAgo).ToString("HH:mm");

            // Started one hour ago for two hours: the window covers now. Started three hours ago
            // for two: it ended an hour ago. Without a duration, the window does not cover now.
            // The weekly case takes its day from the start an hour back, so the expectation also
            // holds just after midnight.
            Assert.True(new MaintenanceWindows { DailyStartTime = Start(1), DailyDurationHours = 2 }.IsCurrentTimeInWindow());
            Assert.False(new MaintenanceWindows { DailyStartTime = Start(3), DailyDurationHours = 2 }.IsCurrentTimeInWindow());
            Assert.False(new MaintenanceWindows { DailyStartTime = Start(1) }.IsCurrentTimeInWindow());
            Assert.True(new MaintenanceWindows { WeeklyDay = now.AddHours(-1).DayOfWeek.ToString(), WeeklyStartTime = Start(1), WeeklyDurationHours = 2 }.IsCurrentTimeInWindow());
        }

        [Fact]
        public void LoggedAzureDatabaseSamplesComeBackAsItsHistory()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var logs = new LogManager(folder, Path.Combine(folder, "none.db"), 100, 50, 10, null);
            Exception error = null;
            logs.ExceptionEmitted += (o, e) => error = e;
            var db = new AzureDb("srv1/sales", new AzureServer { Name = "srv1" }, true) { AllSessionsCount = 7 };

            logs.WriteAzureDatabaseLogDb(db);
            logs.PopulateAvailableLogs();
            var history = logs.GetAzureDatabaseHistory("srv1/sales", null, null, null, null);

            Assert.Null(error);
            Assert.Contains("srv1/sales (AzureSql)", logs.InstanceNames);
            // The log date is today as a yyyyMMdd integer, and 7 is the AllSessionsCount written
            // above, coming back as the connections series.
            Assert.Equal(int.Parse(DateTime.Now.ToString("yyyyMMdd")), logs.GetInstanceDates("srv1/sales (AzureSql)").Single().LogDate);
            Assert.Equal(7, history.ListAllConnections.Single().Value);
        }

        private class CountingNode : TreeViewItemVM
        {
            public int Loads;

            /// <summary>
            /// Built with these arguments, the node holds one placeholder child before any load, as
            /// the test's first assertion shows.
            /// </summary>
            public CountingNode() : base(null, true)
            {
            }

            public override System.Threading.Tasks.Task CallLoadChildren()
            {
                // Counts loads and adds one real child before the base load runs, so the test sees
                // how often loading happens and what replaces the placeholder.
                Loads++;
                Children.Add(new TreeViewItemVM());
                return base.CallLoadChildren();
            }
        }

        [Fact]
        public void LazyNodeLoadsItsChildrenOnceOnFirstExpand()
        {
            var node = new CountingNode();
            Assert.Single(node.Children);
            Assert.Equal(0, node.Loads);

            node.IsExpanded = true;
            node.IsExpanded = false;
            // Expanding, collapsing and expanding again must load only once. Afterwards the
            // placeholder is gone, and the single child is the one CountingNode added.
            node.IsExpanded = true;

            Assert.Equal(1, node.Loads);
            Assert.False(node.HasDummyChild);
            Assert.Single(node.Children);
        }
    }
}
