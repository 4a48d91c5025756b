using System;
using System.Diagnostics;

namespace priteZaCommon.Model.Sql
{
    public static class Utils
    {
        public static double SecondsElapsedSinceProgramStart()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return (DateTime.Now - process.StartTime).TotalSeconds;
            }
        }
    }
}

namespace priteZaCommon.Models
{
    /// <summary>
    /// Page life expectancy guidance, in seconds, for a given amount of server memory.
    /// </summary>
    public class PerformanceAdvisor
    {
        /// <summary>
        /// The minimum: 300 seconds for each 4 GB of memory, and never below 300.
        /// </summary>
        public int ThreePlePerGbRamGuidance(double ramGb)
        {
            return (int)Math.Max(300, ramGb / 4 * 300);
        }

        /// <summary>
        /// What a server with enough memory normally shows: 300 seconds for each GB, and never below 300.
        /// </summary>
        public int ThreePlePerGbRamGuidanceNormal(double ramGb)
        {
            return (int)Math.Max(300, ramGb * 300);
        }
    }
}
