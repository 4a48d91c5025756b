using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.Model.Azure;
using Xunit;

namespace quateRo.Tests
{
    public class AzureHistoryLogTests
    {
        /// <summary>
        /// The Azure server history reads a day's log as the program does: counter type ids into an
        /// int-keyed name table, then each counter of instance 1 by its id.
        /// </summary>
        [Fact]
        public async Task DayLogCountersResolveToTheirNamesById()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var logs = new LogManager(folder, Path.Combine(folder, "none.db"), 100, 50, 10, null);
            logs.WriteAzureDatabaseLogDb(new AzureDb("srv1/sales", new AzureServer { Name = "srv1" }, true) { AllSessionsCount = 7 });
            logs.PopulateAvailableLogs();
            var log = logs.LogDbs.Single();

            var names = (await log.GetCounterTypes()).ToDictionary(k => k.Id, v => v.name);
            var counters = await log.GetDailyCounters(1);

            var all = counters.Single(c => names[c.counterid] == "AllConnections");
            Assert.Equal(7, double.Parse(all.count));
            Assert.All(counters, c => Assert.True(names.ContainsKey(c.counterid)));
        }
    }
}
