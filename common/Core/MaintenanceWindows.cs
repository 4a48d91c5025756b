/*
 * Decides whether the local time falls inside a server's daily or weekly maintenance window.
 * IsCurrentTimeInWindow passes DateTime.Now to IsTimeInWindow, which parses each start with
 * TryGetStart and checks the window starting today along with the one starting a day or week
 * earlier. This way a window that runs past midnight still counts.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace priteZaCommon
{
    /// <summary>
    /// A server's daily and weekly maintenance windows: a start time ("HH:mm"), a length in hours and,
    /// for the weekly one, the day. A window with no start time or no length is off.
    /// </summary>
    [DataContract]
    public class MaintenanceWindows
    {
        [DataMember] public string DailyStartTime { get; set; }
        [DataMember] public int DailyDurationHours { get; set; }
        [DataMember] public string WeeklyDay { get; set; }
        [DataMember] public string WeeklyStartTime { get; set; }
        [DataMember] public int WeeklyDurationHours { get; set; }

        public bool IsCurrentTimeInWindow()
        {
            return IsTimeInWindow(DateTime.Now);
        }

        private bool IsTimeInWindow(DateTime now)
        {
            if (TryGetStart(DailyStartTime, out var dailyStart) && DailyDurationHours > 0)
            {
                // A window that began yesterday may still be running.
                for (int d = -1; d <= 0; d++)
                {
                    var start = now.Date.AddDays(d) + dailyStart;
                    if (now >= start && now < start.AddHours(DailyDurationHours)) return true;
                }
            }

            if (TryGetStart(WeeklyStartTime, out var weeklyStart) && WeeklyDurationHours > 0
                && Enum.TryParse(WeeklyDay, true, out DayOfWeek day))
            {
                // Days back to the latest WeeklyDay, e.g. now Wednesday (3), day Monday (1): (3 -
                // 1 + 7) % 7 = 2; adding 7 keeps the result non-negative.
                var daysSince = ((int)now.DayOfWeek - (int)day + 7) % 7;
                // w = 1 also checks the window that began one week earlier.
                for (int w = 0; w <= 1; w++)
                {
                    var start = now.Date.AddDays(-daysSince - 7 * w) + weeklyStart;
                    if (now >= start && now < start.AddHours(WeeklyDurationHours)) return true;
                }
            }

            return false;
        }

        private static bool TryGetStart(string time, out TimeSpan start)
        {
            start = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(time)) return false;
            // NoCurrentDateDefault puts a time-only string such as "22:30" on day 0001-01-01, so
            // TimeOfDay is exactly 22:30; an unparsable time leaves the window off.
            if (DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out var dt))
            {
                start = dt.TimeOfDay;
                return true;
            }
            return false;
        }
    }
}

namespace priteZaCommon.Model
{
    public interface IMaintenanceWindows
    {
        MaintenanceWindows MaintenanceWindows { get; set; }
    }
}
