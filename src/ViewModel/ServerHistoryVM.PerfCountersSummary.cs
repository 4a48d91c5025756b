using System;
using System.Collections.Generic;
using System.Linq;
using priteZaCommon.Models;

namespace quateRo.ViewModel
{
    public partial class ServerHistoryVM
    {
        /// <summary>
        /// The loaded SQL Server history's CPU and cache counters by name, for the tuning checks.
        /// The PLE ratio is page life expectancy as a percentage of the 300 second guidance floor.
        /// Each series is empty until a SQL Server history is loaded.
        /// </summary>
        public Dictionary<string, List<KeyValuePair<DateTime, double>>> PerfCountersSummaryList
        {
            get
            {
                var h = SqlHistoryData;
                double pleGuidance = new PerformanceAdvisor().ThreePlePerGbRamGuidance(0);
                return new Dictionary<string, List<KeyValuePair<DateTime, double>>>
                {
                    ["Other Processes CPU %"] = h?.ListNonSqlCpuPc ?? new List<KeyValuePair<DateTime, double>>(),
                    ["SQL CPU %"] = h?.ListSqlCpuPc ?? new List<KeyValuePair<DateTime, double>>(),
                    ["Page Life Expectancy Ratio"] = h?.ListBufferPageLifeExpectancy?
                        .Select(x => new KeyValuePair<DateTime, double>(x.Key, x.Value / pleGuidance * 100)).ToList()
                        ?? new List<KeyValuePair<DateTime, double>>(),
                    ["Cache Buffer Hit Ratio"] = h?.ListBufferCacheHitRatio ?? new List<KeyValuePair<DateTime, double>>()
                };
            }
        }
    }
}
