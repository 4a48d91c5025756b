using System;
using System.Collections.Generic;
using System.Xml.Linq;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Pg;
using Xunit;

namespace quateRo.Tests
{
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

            Assert.Equal("false", Helper.TryReadServerAttribute(server, "DetectDeadlockDetails", "true"));
            Assert.Equal("true", Helper.TryReadServerAttribute(server, "Missing", "true"));
        }

        [Theory]
        [InlineData("SRV1", InstanceType.SqlServer)]
        [InlineData("PG1 (Pg)", InstanceType.Postgres)]
        [InlineData("MY1 (MySql)", InstanceType.MySql)]
        [InlineData("srv.database.windows.net.db (AzureSql)", InstanceType.AzureSql)]
        public void LoggedInstanceNamesGiveTheirType(string name, InstanceType expected)
        {
            Assert.Equal(expected, Helper.GetInstanceTypeFromInstanceName(name));
        }

        [Fact]
        public void MaintenanceWindowCoversOnlyItsHours()
        {
            var now = DateTime.Now;
            string Start(int hoursAgo) => now.AddHours(-hoursAgo).ToString("HH:mm");

            Assert.True(new MaintenanceWindows { DailyStartTime = Start(1), DailyDurationHours = 2 }.IsCurrentTimeInWindow());
            Assert.False(new MaintenanceWindows { DailyStartTime = Start(3), DailyDurationHours = 2 }.IsCurrentTimeInWindow());
            Assert.False(new MaintenanceWindows { DailyStartTime = Start(1) }.IsCurrentTimeInWindow());
            Assert.True(new MaintenanceWindows { WeeklyDay = now.AddHours(-1).DayOfWeek.ToString(), WeeklyStartTime = Start(1), WeeklyDurationHours = 2 }.IsCurrentTimeInWindow());
        }
    }
}
