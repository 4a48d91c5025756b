/*
 * Decides, for one instance, when alerts start and stop. Built-in triggers are table entries whose
 * typed rules read the refreshed model and, for SQL Server, an error log table; custom triggers
 * run their own query on the model's connection. TestAlert measures one trigger for one priority
 * and records the last value and detail; AddAlert and StopAlerts then move alerts through the
 * current, history and uncleared lists, queue each new or stopped alert for storage and raise
 * AlertRaised or AlertStopped. Changes to the three alert lists happen under the lock on
 * CurrentDisplayedAlerts, the storage queue has its own lock, and the two last-value dictionaries
 * share the lock on _lastValues.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using NLog;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg.PgServer;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;

namespace priteZaCommon
{
    /// <summary>
    /// The alerts of one instance: measures each trigger against the latest refresh of the model,
    /// keeps the current alerts, their history and the changes still to be stored.
    /// </summary>
    public class AlertEngine
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public const string Major = "Major";
        public const string Minor = "Minor";
        public const string ErrorLogErrors = "Error Log Errors";

        private readonly AlerterVM _alerter;
        /// <summary>
        /// Keyed by trigger name and written only by Remember. A name used by built-in triggers of
        /// several instance types has one slot here, which is enough because one engine serves one
        /// instance.
        /// </summary>
        private readonly Dictionary<string, double> _lastValues = new Dictionary<string, double>();
        private readonly Dictionary<string, string> _lastDetails = new Dictionary<string, string>();

        public event ExceptionEmittedEventHandler ExceptionEmitted;

        /// <summary>
        /// Raised for each alert that is new, after it went into the current list.
        /// </summary>
        public event EventHandler<Alert> AlertRaised;

        /// <summary>
        /// Raised for each alert that ended, as it left the current list.
        /// </summary>
        public event EventHandler<Alert> AlertStopped;

        /// <summary>
        /// AddAlert puts each new alert into all three lists, but StopAlerts removes alerts only
        /// from the current list. A stopped alert stays in ListAlertHistory and UnclearedAlerts.
        /// </summary>
        public List<Alert> CurrentDisplayedAlerts { get; } = new List<Alert>();
        public List<Alert> ListAlertHistory { get; set; } = new List<Alert>();
        public List<Alert> UnclearedAlerts { get; } = new List<Alert>();

        /// <summary>
        /// New and changed alerts not yet written to the local alerts file; lock it to change it.
        /// </summary>
        public List<Alert> AlertsToUpdateInDb { get; } = new List<Alert>();

        /// <summary>
        /// The databases that database-level checks leave out.
        /// </summary>
        public List<DbIgnore> DbIgnoreList { get; set; } = new List<DbIgnore>();

        /// <summary>
        /// Names of the triggers whose alerts the user chose to ignore.
        /// </summary>
        public List<string> IgnoredAlertNames { get; } = new List<string>();

        /// <summary>
        /// The alerter's InstanceType chooses the database driver for custom queries, and the
        /// alerter is set on every alert this engine raises or receives.
        /// </summary>
        public AlertEngine(AlerterVM alerter)
        {
            _alerter = alerter;
        }

        /// <summary>
        /// A built-in trigger: the instance types it is made for, its rule over the model (and, for
        /// SQL Server, the error log of the last minute) and its default thresholds. A rule gives
        /// null when the model is of another type or has not measured the value; Detail gives a
        /// line for the alert (e.g. "Session: 55", which the alert views open).
        /// </summary>
        public class BuiltInTrigger
        {
            public InstanceType[] Types { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public Func<object, DataTable, double?> Rule { get; set; }
            public Func<object, string> Detail { get; set; }
            /// <summary>
            /// Major is required and Minor may be null; a null Minor threshold never fires, because
            /// IsOverThreshold returns false on a null threshold. Under turns the comparison into
            /// "below the threshold".
            /// </summary>
            public double Major { get; set; }
            public double? Minor { get; set; }
            public bool Under { get; set; }
            public bool Enabled { get; set; } = true;
        }

        public const string PresetProduction = "PRESET-Production";
        public const string PresetDevelopment = "PRESET-Development";

        /// <summary>
        /// Shared one-element type arrays for the table entries. MySqlTypes puts MySQL and MariaDB
        /// instances on the same rules.
        /// </summary>
        private static readonly InstanceType[] SqlServerType = { InstanceType.SqlServer };
        private static readonly InstanceType[] AzureType = { InstanceType.AzureSql };
        private static readonly InstanceType[] PgType = { InstanceType.Postgres };
        private static readonly InstanceType[] MySqlTypes = { InstanceType.MySql, InstanceType.MariaDb };

        /// <summary>
        /// Wraps a rule typed on one model class into the untyped Rule. A model of any other class
        /// gives null, so entries of different instance types can share a name, and Measure skips
        /// the ones that don't apply. These rules ignore the error log table.
        /// </summary>
        private static BuiltInTrigger B<T>(InstanceType[] types, string name, string description, Func<T, double?> rule,
            double major, double? minor, bool under = false, bool enabled = true, Func<T, string> detail = null)
        {
            return new BuiltInTrigger
            {
                Types = types, Name = name, Description = description, Major = major, Minor = minor, Under = under, Enabled = enabled,
                Rule = (m, e) => m is T t ? rule(t) : null,
                Detail = m => m is T t && detail != null ? detail(t) : null
            };
        }

        /// <summary>
        /// Counts the rows whose third column is a string that matches. A missing table, or one
        /// with fewer than three columns, gives null (not measured), not 0. For example, two rows
        /// starting "Error:" give 2: over the Minor threshold of 1 but not the Major threshold of
        /// 5, so only a Minor alert fires.
        /// </summary>
        private static BuiltInTrigger ErrorLog(string name, string description, Func<string, bool> match, double major, double? minor)
        {
            return new BuiltInTrigger
            {
                Types = SqlServerType, Name = name, Description = description, Major = major, Minor = minor,
                Rule = (m, e) => e == null || e.Columns.Count < 3 ? (double?)null : e.Rows.Cast<DataRow>().Count(r => r[2] is string s && match(s))
            };
        }

        /// <summary>
        /// Copies the collection while holding a lock on the collection itself, so a refresh that
        /// locks the same object can't change it during the LINQ that follows. A null collection
        /// becomes an empty list, so counts come out as 0.
        /// </summary>
        private static List<T> Snapshot<T>(ICollection<T> list)
        {
            if (list == null)
            {
                return new List<T>();
            }
            lock (list)
            {
                return list.ToList();
            }
        }

        /// <summary>
        /// Treats 0 as not measured. Without it, an under-threshold check such as a hit ratio or
        /// page life expectancy would fire on a model that hasn't read the counter yet.
        /// </summary>
        private static double? NonZero(double value) => value == 0 ? (double?)null : value;

        /// <summary>
        /// LINQ Max and Min throw on an empty sequence of double. These helpers return null
        /// instead, so an instance with no drives or no files of a type raises no alert.
        /// </summary>
        private static double? Max<T>(IEnumerable<T> items, Func<T, double> value)
        {
            var list = items.ToList();
            return list.Count == 0 ? (double?)null : list.Max(value);
        }

        private static double? Min<T>(IEnumerable<T> items, Func<T, double> value)
        {
            var list = items.ToList();
            return list.Count == 0 ? (double?)null : list.Min(value);
        }

        /// <summary>
        /// Leaves out sessions with an id of 50 or below and puts the longest-running request
        /// first. The value and the detail both use this list, so they describe the same request.
        /// </summary>
        private static List<SessionRequest> UserRequests(ICollection<SessionRequest> requests) =>
            Snapshot(requests).Where(x => x.SessionId > 50).OrderByDescending(x => x.TotalElapsedTime).ToList();

        /// <summary>
        /// Divides the elapsed time by 1000 to get seconds: 650000 becomes 650, which is over the
        /// Major threshold of 600. No user requests gives 0, not null, so the trigger always has a
        /// value and any current alert can end.
        /// </summary>
        private static double LongestSecs(ICollection<SessionRequest> requests) =>
            UserRequests(requests).Select(x => x.TotalElapsedTime / 1000.0).DefaultIfEmpty(0).First();

        /// <summary>
        /// The first line, "Session: N", is the part the alert views open.
        /// </summary>
        private static string LongestDetail(ICollection<SessionRequest> requests) =>
            UserRequests(requests).Select(x => $"Session: {x.SessionId}\nRunning {x.TotalElapsedTime / 1000} s: {x.Query}").FirstOrDefault();

        /// <summary>
        /// Only the first blocked session goes into the detail, even when the count is higher.
        /// </summary>
        private static string BlockedDetail(ICollection<SessionRequest> blocked) =>
            Snapshot(blocked).Select(x => $"Session: {x.SessionId}\nIs Blocked By Session {x.BlockingSpid}").FirstOrDefault();

        /// <summary>
        /// The slowest file of the given type ("LOG" or "ROWS"). Null when the instance has no file
        /// of that type.
        /// </summary>
        private static double? FileWriteMs(SqlServer s, string type, Func<File, double> value) =>
            Max(Snapshot(s.Files).Where(x => x.TypeDesc == type), value);

        /// <summary>
        /// Counts the events whose name is any of the given names. A null event list gives null (no
        /// alert), while an empty list gives 0.
        /// </summary>
        private static double? TraceEvents(SqlServer s, params string[] names) =>
            s.DefaultTraceEvents?.Count(x => names.Contains(x.EventName));

        /// <summary>
        /// One line per matching event. A null event list joins an empty array, so the detail is an
        /// empty string.
        /// </summary>
        private static string TraceDetail(SqlServer s, params string[] names) =>
            string.Join("\n", s.DefaultTraceEvents?.Where(x => names.Contains(x.EventName))
                .Select(x => $"{x.StartTime:g} {x.EventName} {x.DatabaseName} {x.FileName}") ?? new string[0]);

        /// <summary>
        /// Only sessions in state "active" count. With none, DefaultIfEmpty makes the result 0
        /// rather than an exception from Max.
        /// </summary>
        private static double? PgLongest(PgServer p) =>
            p.Sessions.ActiveSessions.Where(x => x.state == "active").Select(x => x.elapsed).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Only sessions whose command is "Query" count, and time is cast to double. With none, the
        /// result is 0.
        /// </summary>
        private static double? MySqlLongest(MySqlServer m) =>
            m.Sessions.ActiveSessions.Where(x => x.command == "Query").Select(x => (double)x.time).DefaultIfEmpty(0).Max();

        /// <summary>
        /// The built-in triggers of each instance type, as the views name them. Triggers that
        /// test a "Query" run time compare seconds; write times are milliseconds per write.
        /// </summary>
        public static readonly IReadOnlyList<BuiltInTrigger> BuiltInTriggers = new List<BuiltInTrigger>
        {
            B<SqlServer>(SqlServerType, "Instance Cpu %", "CPU used by SQL Server", s => s.RingBufferCurrentSqlCpuPc, 90, 75),
            B<SqlServer>(SqlServerType, "Non Instance Cpu %", "CPU used on the server by everything but SQL Server", s => s.RingBufferCurrentNonSqlCpuPc, 50, 25),
            B<SqlServer>(SqlServerType, "User Connections", "Number of user connections", s => s.UserConnections, 2000, 1000),
            B<SqlServer>(SqlServerType, "Maximum Connections", "User connections as % of the most SQL Server allows (32,767)", s => s.UserConnections * 100 / 32767, 90, 75),
            ErrorLog(ErrorLogErrors, "Errors written to the error log in the last minute", s => s.StartsWith("Error:", StringComparison.OrdinalIgnoreCase), 5, 1),
            ErrorLog("IO Error", "I/O errors (823, 824, 825) written to the error log in the last minute", s => System.Text.RegularExpressions.Regex.IsMatch(s, @"^Error: 82[345]\b"), 0, null),
            ErrorLog("Insufficient System Memory", "Insufficient system memory errors written to the error log in the last minute", s => s.IndexOf("insufficient system memory", StringComparison.OrdinalIgnoreCase) >= 0, 0, null),
            B<SqlServer>(SqlServerType, "Long Running Queries", "Seconds the longest running user request has run", s => LongestSecs(s.Requests), 600, 300, detail: s => LongestDetail(s.Requests)),
            B<SqlServer>(SqlServerType, "Blocking Processes", "Number of blocked sessions", s => Snapshot(s.BlockedRequests).Count, 5, 0, detail: s => BlockedDetail(s.BlockedRequests)),
            B<SqlServer>(SqlServerType, AlertTriggers.FreeDiskSpace, "Least free space % of the server's drives (Windows counters)", s => Min(Snapshot(s.LogicalDriveCounters), x => x.PcFreeSpace), 5, 10, under: true,
                detail: s => Snapshot(s.LogicalDriveCounters).OrderBy(x => x.PcFreeSpace).Select(x => $"Drive {x.DriveName}: {x.PcFreeSpace:0.#}% free").FirstOrDefault()),
            B<SqlServer>(SqlServerType, AlertTriggers.DiskQueueLength, "Longest current disk queue of the server's drives (Windows counters)", s => Max(Snapshot(s.LogicalDriveCounters), x => x.CurrentDiskQueueLength), 10, 5),
            B<SqlServer>(SqlServerType, "Log Write Time", "Slowest log file write in the last sample (ms per write)", s => FileWriteMs(s, "LOG", x => x.IoWriteStallCurrent), 50, 20),
            B<SqlServer>(SqlServerType, "Average Log Write Time", "Slowest log file average write since start (ms per write)", s => FileWriteMs(s, "LOG", x => x.AvgWriteStallMs), 20, 10),
            B<SqlServer>(SqlServerType, "Data File Write Time", "Slowest data file write in the last sample (ms per write)", s => FileWriteMs(s, "ROWS", x => x.IoWriteStallCurrent), 100, 50),
            B<SqlServer>(SqlServerType, "Average Data File Write Time", "Slowest data file average write since start (ms per write)", s => FileWriteMs(s, "ROWS", x => x.AvgWriteStallMs), 50, 25),
            B<SqlServer>(SqlServerType, "Buffer Hit Ratio", "Buffer cache hit ratio %", s => NonZero(s.BufferCacheHitRatio), 90, 95, under: true),
            B<SqlServer>(SqlServerType, "Plan Hit Ratio", "Plan cache hit ratio %", s => NonZero(s.PlanCacheHitRatio), 70, 80, under: true),
            B<SqlServer>(SqlServerType, "Instance Memory", "Total server memory as % of target server memory (over 100: the instance is giving memory back)",
                s => s.InstanceTargetKB > 0 ? s.InstanceTotalKB * 100 / s.InstanceTargetKB : (double?)null, 110, 100),
            B<SqlServer>(SqlServerType, "Page Life Expectancy", "Seconds a page stays in the buffer pool", s => NonZero(s.BufferPageLifeExpectancy), 100, 300, under: true),
            B<SqlServer>(SqlServerType, "OS Memory State", "1 while the operating system reports available physical memory is low",
                s => s.SystemMemoryStateDesc == null ? (double?)null : s.SystemMemoryStateDesc.IndexOf("is low", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0, 0, null),
            B<SqlServer>(SqlServerType, "Always On Failed To Start", "1 while the Always On availability groups manager failed to start",
                s => s.IsHadrEnabled == "1" ? (s.HadrManagerStatus == "2" ? 1 : 0) : (double?)null, 0, null),
            B<SqlServer>(SqlServerType, AlertTriggers.FailedJobs, "Agent jobs that failed since the last check", s => s.FailedJobs?.Count, 0, null, enabled: false,
                detail: s => string.Join("\n", s.FailedJobs ?? new List<string>())),
            B<SqlServer>(SqlServerType, AlertTriggers.SortWarnings, "Sort warnings in the default trace since the last check", s => TraceEvents(s, "Sort Warnings"), 0, null, enabled: false,
                detail: s => TraceDetail(s, "Sort Warnings")),
            B<SqlServer>(SqlServerType, AlertTriggers.FileAutoGrowths, "Data and log file auto growths in the default trace since the last check",
                s => TraceEvents(s, "Data File Auto Grow", "Log File Auto Grow"), 0, null, enabled: false, detail: s => TraceDetail(s, "Data File Auto Grow", "Log File Auto Grow")),
            B<SqlServer>(SqlServerType, AlertTriggers.DatabaseMirroringStateChange, "Database mirroring state changes in the default trace since the last check",
                s => TraceEvents(s, "Database Mirroring State Change"), 0, null, enabled: false, detail: s => TraceDetail(s, "Database Mirroring State Change")),

            B<AzureDb>(AzureType, "Cpu %", "Average CPU of the database", a => a.DbAvgCpuPc, 90, 75),
            B<AzureDb>(AzureType, "Data IO %", "Average data IO of the database", a => a.DbAvgDataIoPc, 90, 75),
            B<AzureDb>(AzureType, "Write Log %", "Average log write of the database", a => a.DbAvgLogIoPc, 90, 75),
            B<AzureDb>(AzureType, "Memory %", "Average memory of the database", a => a.DbAvgMemoryPc, 95, 85),
            B<AzureDb>(AzureType, "Maximum Connections", "Sessions as % of the most the database allows", a => a.DbMaxSessionsPc, 90, 75),
            B<AzureDb>(AzureType, "Buffer Hit Ratio", "Buffer cache hit ratio %", a => NonZero(a.BufferHitRatio), 90, 95, under: true),
            B<AzureDb>(AzureType, "Plan Hit Ratio", "Plan cache hit ratio %", a => NonZero(a.PlanHitRatio), 70, 80, under: true),
            B<AzureDb>(AzureType, "Long Running Queries", "Seconds the longest running user request has run", a => LongestSecs(a.Requests), 600, 300, detail: a => LongestDetail(a.Requests)),
            B<AzureDb>(AzureType, "Blocking Processes", "Number of blocked sessions", a => Snapshot(a.BlockedRequests).Count, 5, 0, detail: a => BlockedDetail(a.BlockedRequests)),

            B<PgServer>(PgType, "Instance Cpu %", "CPU used on the server", p => p.HostOsMetrics?.CpuPc, 90, 75),
            B<PgServer>(PgType, "Maximum Connections", "Client connections as % of max_connections",
                p => double.TryParse(p.Properties?.MaxConnections, out var max) && max > 0 ? p.Sessions.SessionsMasterList.Count * 100 / max : (double?)null, 90, 75),
            B<PgServer>(PgType, "Long Running Queries", "Seconds the longest running query has run", PgLongest, 600, 300,
                detail: p => p.Sessions.ActiveSessions.Where(x => x.state == "active").OrderByDescending(x => x.elapsed).Select(x => $"Session: {x.pid}\n{x.query}").FirstOrDefault()),
            B<PgServer>(PgType, "Blocking Processes", "Number of blocked sessions", p => p.Sessions.BlockedSessions.Count, 5, 0,
                detail: p => p.Sessions.BlockedSessions.Select(x => $"Session: {x.pid}\nIs Blocked By Session {x.blocking_pid}").FirstOrDefault()),

            B<MySqlServer>(MySqlTypes, "Instance Cpu %", "CPU used on the server", m => m.HostOsMetrics?.CpuPc, 90, 75),
            B<MySqlServer>(MySqlTypes, "Long Running Queries", "Seconds the longest running query has run", MySqlLongest, 600, 300,
                detail: m => m.Sessions.ActiveSessions.Where(x => x.command == "Query").OrderByDescending(x => x.time).Select(x => $"Session: {x.conn_id}\n{x.SqlText}").FirstOrDefault()),
            B<MySqlServer>(MySqlTypes, "Blocking Processes", "Number of blocked sessions", m => m.Sessions.BlockedSessions.Count, 5, 0,
                detail: m => m.Sessions.BlockedSessions.Select(x => $"Session: {x.conn_id}\nIs Blocked By Session {x.blocking_connid}").FirstOrDefault()),
        };

        /// <summary>
        /// Builds one server Trigger for each built-in entry that lists the type, in table order;
        /// for Postgres that gives four. Frequency 60 is the re-occurring interval, in minutes,
        /// that AddAlert uses to suppress repeats. Entries made with enabled false (failed jobs,
        /// sort warnings, auto growths, mirroring changes) start disabled.
        /// </summary>
        public static List<Trigger> CreateDefaultTriggers(InstanceType instanceType)
        {
            return BuiltInTriggers.Where(x => x.Types.Contains(instanceType)).Select(x => new Trigger
            {
                Name = x.Name,
                Description = x.Description,
                Category = TriggerCategory.Server,
                Enabled = x.Enabled,
                Frequency = 60,
                ThresholdUsed = true,
                MajorThreshold = x.Major,
                MinorThreshold = x.Minor,
                LessThanMoreThan = x.Under ? "under" : "over"
            }).ToList();
        }

        /// <summary>
        /// The triggers of a preset that the copy dialogs offer as a source: Production enables
        /// every built-in trigger of the type, Development keeps the defaults but raises Major
        /// alerts only. Null for any other name.
        /// </summary>
        public static List<Trigger> CreatePresetTriggers(string name, InstanceType instanceType)
        {
            if (name != PresetProduction && name != PresetDevelopment)
            {
                return null;
            }
            var triggers = CreateDefaultTriggers(instanceType);
            foreach (var trigger in triggers)
            {
                // Production turns on even the entries that are disabled by default.
                if (name == PresetProduction)
                {
                    trigger.Enabled = true;
                }
                else
                {
                    // Development clears MinorThreshold; IsOverThreshold then returns false for
                    // Minor, so only Major alerts fire.
                    trigger.MinorThreshold = null;
                }
            }
            return triggers;
        }

        /// <summary>
        /// The value a trigger measured at its last test, if it could be measured.
        /// </summary>
        public double? GetLastValue(string triggerName)
        {
            // Shares the lock that Remember holds. A trigger whose last measurement was null has
            // no entry here, so the result is null.
            lock (_lastValues)
            {
                return _lastValues.TryGetValue(triggerName, out var v) ? v : (double?)null;
            }
        }

        /// <summary>
        /// The detail line of a built-in trigger's last test, if its rule gives one.
        /// </summary>
        public string GetLastDetail(string triggerName)
        {
            // Locks _lastValues, not _lastDetails, because Remember writes both dictionaries under
            // that one lock.
            lock (_lastValues)
            {
                return _lastDetails.TryGetValue(triggerName, out var d) ? d : null;
            }
        }

        /// <summary>
        /// True when the trigger's measurement is over (or, for "under", below) the threshold of
        /// the priority. Custom Boolean and ResultSet triggers fire as Major when their query
        /// returns true or any row.
        /// </summary>
        public async Task<bool> TestAlert(Trigger trigger, string priority, IAlertingModel model, DataTable errorLog = null)
        {
            double? value;
            bool isCustom = trigger.Category == TriggerCategory.Custom;
            // Boolean and ResultSet custom triggers run their query only when tested for Major.
            // Tested for Minor they return false without querying, so they never raise Minor
            // alerts.
            if (isCustom && trigger.CustomQueryType != CustomAlertQueryType.Numeric)
            {
                if (priority != Major)
                {
                    return false;
                }
                value = await RunCustomQuery(trigger, model);
                Remember(trigger.Name, value);
                // A null value compares false with the lifted > operator. A ResultSet query that
                // returns 3 rows gives 3, which fires.
                return value > 0;
            }

            string detail = null;
            // A built-in name goes to Measure. A Numeric custom trigger runs its query again on
            // every call, once for each priority it is tested for.
            value = isCustom ? await RunCustomQuery(trigger, model) : Measure(trigger.Name, model, errorLog, out detail);
            Remember(trigger.Name, value, detail);
            // Any priority other than Minor uses the Major threshold.
            var threshold = priority == Minor ? trigger.MinorThreshold : trigger.MajorThreshold;
            return IsOverThreshold(trigger, value, threshold);
        }

        /// <summary>
        /// Both comparisons are strict, and a null value or threshold never fires. Instance Cpu %
        /// at exactly 90 with thresholds 90 and 75 fires Minor only. Free Disk Space ("under",
        /// Major 5, Minor 10) at 7 fires Minor only, and at exactly 10 fires neither.
        /// </summary>
        public static bool IsOverThreshold(Trigger trigger, double? value, double? threshold)
        {
            if (value == null || threshold == null)
            {
                return false;
            }
            return trigger.LessThanMoreThan == "under" ? value < threshold : value > threshold;
        }

        /// <summary>
        /// The detail is always overwritten, even with null. A null value removes the entry, so
        /// GetLastValue shows no value rather than a stale one.
        /// </summary>
        private void Remember(string name, double? value, string detail = null)
        {
            lock (_lastValues)
            {
                _lastDetails[name] = detail;
                if (value == null)
                {
                    _lastValues.Remove(name);
                }
                else
                {
                    _lastValues[name] = value.Value;
                }
            }
        }

        /// <summary>
        /// The built-in rule of that name that applies to the model; for a custom name, null.
        /// </summary>
        private static double? Measure(string triggerName, IAlertingModel model, DataTable errorLog, out string detail)
        {
            detail = null;
            // Several entries share a name across instance types, such as "Long Running Queries"
            // for SQL Server, Azure SQL, Postgres and MySQL. Entries of the wrong type return null
            // and the loop moves on. The first non-null value wins, and only that entry's Detail
            // is taken. A custom name matches nothing and gives null.
            foreach (var builtIn in BuiltInTriggers.Where(x => x.Name == triggerName))
            {
                var value = builtIn.Rule(model, errorLog);
                if (value != null)
                {
                    detail = builtIn.Detail?.Invoke(model);
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs a custom trigger's query on the model's connection: Boolean gives 1 or 0, Numeric the
        /// first value, ResultSet the number of rows.
        /// </summary>
        private async Task<double?> RunCustomQuery(Trigger trigger, IAlertingModel model)
        {
            // Looks up a public property named ConnectionString on the model's runtime type by
            // reflection. If there is no such property, or its value isn't a string, the result is
            // null and no query runs.
            var connectionString = model?.GetType().GetProperty("ConnectionString")?.GetValue(model) as string;
            if (string.IsNullOrEmpty(connectionString) || string.IsNullOrWhiteSpace(trigger.SqlQuery))
            {
                return null;
            }

            // The driver comes from the engine's alerter type, not from the model. The using
            // blocks dispose the connection and the command; exceptions from opening the
            // connection or running the query reach the caller of TestAlert.
            using (var connection = CreateConnection(_alerter.InstanceType, connectionString))
            {
                await connection.OpenAsync();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = trigger.SqlQuery;
                    // When the trigger sets no timeout, the query gets 5 seconds.
                    command.CommandTimeout = trigger.QueryTimeoutSecs ?? 5;
                    if (trigger.CustomQueryType == CustomAlertQueryType.ResultSet)
                    {
                        // Reads every row to count them, so a large result set is read in full.
                        int rows = 0;
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                rows++;
                            }
                        }
                        return rows;
                    }

                    var result = await command.ExecuteScalarAsync();
                    if (result == null || result == DBNull.Value)
                    {
                        // An empty result is false (0) for a Boolean trigger but not measured
                        // (null) for a Numeric one, which then raises no alert.
                        return trigger.CustomQueryType == CustomAlertQueryType.Boolean ? 0 : (double?)null;
                    }
                    if (result is bool b)
                    {
                        return b ? 1 : 0;
                    }
                    // bool.TryParse accepts "true" and "false" in any case. Other strings parse as
                    // invariant-culture numbers, so "12.5" becomes 12.5. A string that parses as
                    // neither gives null.
                    if (result is string s)
                    {
                        if (bool.TryParse(s, out var sb))
                        {
                            return sb ? 1 : 0;
                        }
                        return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
                    }
                    // Boolean triggers collapse any nonzero number to 1, so a scalar of 7 gives 1.
                    var number = Convert.ToDouble(result, CultureInfo.InvariantCulture);
                    return trigger.CustomQueryType == CustomAlertQueryType.Boolean ? (number != 0 ? 1 : 0) : number;
                }
            }
        }

        /// <summary>
        /// Every other type, including SQL Server and Azure SQL, uses the SQL Server driver.
        /// </summary>
        private static DbConnection CreateConnection(InstanceType instanceType, string connectionString)
        {
            switch (instanceType)
            {
                case InstanceType.Postgres:
                    return new NpgsqlConnection(connectionString);
                case InstanceType.MySql:
                case InstanceType.MariaDb:
                    return new MySqlConnection(connectionString);
                default:
                    return new SqlConnection(connectionString);
            }
        }

        /// <summary>
        /// Raises an alert, unless one for the same trigger, instance and priority is current (it
        /// then takes the new value), the trigger is ignored, or the last alert of that trigger and
        /// priority started within the trigger's re-occurring interval (Frequency minutes).
        /// </summary>
        public void AddAlert(Trigger trigger, string instance, InstanceType instanceType, string description, string value,
            string priority, string threshold, string uniqueId, string jiraId, string jiraUrl)
        {
            Alert raised;
            // Read once, so the suppression check and the new alert's start time use the same
            // moment.
            var now = DateTime.Now;
            lock (CurrentDisplayedAlerts)
            {
                // A current alert with the same trigger name, instance and priority is updated in
                // place. Its setters notify bound views, but it is not queued for storage and no
                // event is raised.
                var current = CurrentDisplayedAlerts.FirstOrDefault(x => x.Name == trigger.Name && x.Instance == instance && x.Priority == priority);
                if (current != null)
                {
                    current.Description = description;
                    current.DetectedValue = value;
                    return;
                }
                // This check comes after the current-alert check, so an ignored trigger's alert
                // that is already current still takes new values.
                if (IgnoredAlertNames.Contains(trigger.Name))
                {
                    return;
                }
                // History includes stopped alerts, so a trigger that stops and fires again within
                // its interval is not raised anew.
                var last = ListAlertHistory.Where(x => x.Name == trigger.Name && x.Instance == instance && x.Priority == priority)
                    .OrderByDescending(x => x.StartedTime).FirstOrDefault();
                // With a Frequency of 60 and the last alert started at 10:00, a new one at 10:30
                // is suppressed, while one at 11:00 is raised. A Frequency of 0 or less never
                // suppresses.
                if (last != null && trigger.Frequency > 0 && now < last.StartedTime.AddMinutes(trigger.Frequency))
                {
                    return;
                }

                // A trigger is current at one priority only.
                StopAlerts(trigger.Name, instance, x => x.Priority != priority);

                // An empty uniqueId gets a new GUID. The alert starts Open and goes into the
                // current, history and uncleared lists together.
                raised = new Alert
                {
                    Name = trigger.Name,
                    Trigger = trigger,
                    Instance = instance,
                    InstanceType = instanceType,
                    Description = description,
                    DetectedValue = value,
                    Priority = priority,
                    Threshold = threshold,
                    UniqueId = string.IsNullOrEmpty(uniqueId) ? Guid.NewGuid().ToString() : uniqueId,
                    JiraId = jiraId,
                    JiraUrl = jiraUrl,
                    StartedTime = now,
                    Status = AlertStatus.Open,
                    Alerter = _alerter
                };
                CurrentDisplayedAlerts.Add(raised);
                ListAlertHistory.Add(raised);
                UnclearedAlerts.Add(raised);
            }
            // Queueing and AlertRaised run after the lock is released. An exception from a handler
            // is logged and passed on through ExceptionEmitted instead of reaching AddAlert's
            // caller.
            QueueForDb(raised);
            try
            {
                AlertRaised?.Invoke(this, raised);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ExceptionEmitted?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Ends the trigger's current alerts on the instance: they leave the current list and wait,
        /// uncleared, for the user.
        /// </summary>
        public void StopAlerts(string triggerName, string instance)
        {
            // Takes the lock that the private overload needs its caller to hold.
            lock (CurrentDisplayedAlerts)
            {
                StopAlerts(triggerName, instance, x => true);
            }
        }

        /// <summary>
        /// The caller must hold the lock on CurrentDisplayedAlerts. ToList copies the matches, so
        /// removing from the list inside the loop is allowed. AlertStopped runs while that lock is
        /// held. Stopped alerts become UnCleared, keep their place in history and the uncleared
        /// list, and are queued for storage.
        /// </summary>
        private void StopAlerts(string triggerName, string instance, Func<Alert, bool> match)
        {
            foreach (var alert in CurrentDisplayedAlerts.Where(x => x.Name == triggerName && x.Instance == instance && match(x)).ToList())
            {
                CurrentDisplayedAlerts.Remove(alert);
                alert.StoppedTime = DateTime.Now;
                alert.Status = AlertStatus.UnCleared;
                QueueForDb(alert);
                AlertStopped?.Invoke(this, alert);
            }
        }

        /// <summary>
        /// The service sends the current alerts with each refresh; they replace the local list.
        /// </summary>
        public void InjectCurrentDisplayedAlerts(List<Alert> alerts)
        {
            // The list is cleared even when the new one is null. Alerter is set again because it
            // has no DataMember and so arrives empty. These alerts are not added to history or
            // queued, and raise no events.
            lock (CurrentDisplayedAlerts)
            {
                CurrentDisplayedAlerts.Clear();
                if (alerts == null)
                {
                    return;
                }
                foreach (var alert in alerts)
                {
                    alert.Alerter = _alerter;
                    CurrentDisplayedAlerts.Add(alert);
                }
            }
        }

        public void QueueForDb(Alert alert)
        {
            lock (AlertsToUpdateInDb)
            {
                // Alert doesn't override Equals, so Contains compares references: an alert is
                // queued once until the list is drained, and changes made after queueing travel
                // with that same object.
                if (!AlertsToUpdateInDb.Contains(alert))
                {
                    AlertsToUpdateInDb.Add(alert);
                }
            }
        }
    }

    /// <summary>
    /// An instance's triggers, with the named ones the server view models read.
    /// </summary>
    public class AlertTriggers
    {
        /// <summary>
        /// These names match the built-in trigger names, so the Trig properties below find the
        /// default triggers.
        /// </summary>
        public const string FailedJobs = "Failed Job";
        public const string SortWarnings = "Sort Warnings";
        public const string FileAutoGrowths = "File Auto Growths";
        public const string DatabaseMirroringStateChange = "Database Mirroring State Change";
        public const string FreeDiskSpace = "Free Disk Space";
        public const string DiskQueueLength = "Disk Queue Length";

        public ObservableCollection<Trigger> ListTriggers { get; set; } = new AsyncObservableCollection<Trigger>();

        /// <summary>
        /// Each property searches the list on every read, so a replaced list or a renamed trigger
        /// shows at once. The result is null when the trigger is absent.
        /// </summary>
        public Trigger TrigFailedJobs => Find(FailedJobs);
        public Trigger TrigSortWarnings => Find(SortWarnings);
        public Trigger TrigFileAutoGrowths => Find(FileAutoGrowths);
        public Trigger TrigDatabaseMirroringStateChange => Find(DatabaseMirroringStateChange);
        public Trigger TrigFreeDiskSpace => Find(FreeDiskSpace);
        public Trigger TrigDiskQueueLength => Find(DiskQueueLength);

        private Trigger Find(string name)
        {
            // A null ListTriggers gives null rather than an exception.
            return ListTriggers?.FirstOrDefault(x => x.Name == name);
        }
    }
}
