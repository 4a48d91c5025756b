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
using priteZaCommon.Model;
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
        public const string ErrorLogMetric = "errorlog";

        private readonly AlerterVM _alerter;
        private readonly Dictionary<string, double> _lastValues = new Dictionary<string, double>();

        public event ExceptionEmittedEventHandler ExceptionEmitted;

        /// <summary>
        /// Raised for each alert that is new, after it went into the current list.
        /// </summary>
        public event EventHandler<Alert> AlertRaised;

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

        public AlertEngine(AlerterVM alerter)
        {
            _alerter = alerter;
        }

        /// <summary>
        /// The built-in triggers of each instance type, with the model property each one reads
        /// ("errorlog" counts the error-log lines of the last minute that report an error).
        /// </summary>
        public static readonly IReadOnlyList<(InstanceType[] Types, string Name, string Description, string Metric, double Major, double Minor)> BuiltInTriggers =
            new List<(InstanceType[], string, string, string, double, double)>
            {
                (new[] { InstanceType.SqlServer }, "Instance Cpu %", "CPU used by SQL Server", "RingBufferCurrentSqlCpuPc", 90, 75),
                (new[] { InstanceType.SqlServer }, "User Connections", "Number of user connections", "UserConnections", 2000, 1000),
                (new[] { InstanceType.SqlServer }, "Error Log Errors", "Errors written to the error log in the last minute", ErrorLogMetric, 5, 1),
                (new[] { InstanceType.AzureSql }, "Db Cpu %", "Average CPU of the database", "DbAvgCpuPc", 90, 75),
                (new[] { InstanceType.AzureSql }, "Db Data IO %", "Average data IO of the database", "DbAvgDataIoPc", 90, 75),
                (new[] { InstanceType.AzureSql }, "Db Log IO %", "Average log IO of the database", "DbAvgLogIoPc", 90, 75),
                (new[] { InstanceType.AzureSql }, "Db Memory %", "Average memory of the database", "DbAvgMemoryPc", 95, 85),
                (new[] { InstanceType.Postgres, InstanceType.MySql, InstanceType.MariaDb }, "Instance Cpu %", "CPU used on the server", "HostOsMetrics.CpuPc", 90, 75),
            };

        /// <summary>
        /// The event triggers of SQL Server that the server view model reads to decide which extra
        /// queries to run (failed jobs, the default trace). They are off until the user enables them.
        /// </summary>
        public static readonly string[] SqlServerEventTriggers =
            { AlertTriggers.FailedJobs, AlertTriggers.SortWarnings, AlertTriggers.FileAutoGrowths, AlertTriggers.DatabaseMirroringStateChange };

        public static List<Trigger> CreateDefaultTriggers(InstanceType instanceType)
        {
            var list = BuiltInTriggers.Where(x => x.Types.Contains(instanceType)).Select(x => new Trigger
            {
                Name = x.Name,
                Description = x.Description,
                Category = TriggerCategory.Server,
                Enabled = true,
                Frequency = 60,
                ThresholdUsed = true,
                MajorThreshold = x.Major,
                MinorThreshold = x.Minor,
                LessThanMoreThan = "over"
            }).ToList();
            if (instanceType == InstanceType.SqlServer)
            {
                list.AddRange(SqlServerEventTriggers.Select(x => new Trigger { Name = x, Description = x, Category = TriggerCategory.Server, Frequency = 60 }));
            }
            return list;
        }

        /// <summary>
        /// The value a trigger measured at its last test, if it could be measured.
        /// </summary>
        public double? GetLastValue(string triggerName)
        {
            lock (_lastValues)
            {
                return _lastValues.TryGetValue(triggerName, out var v) ? v : (double?)null;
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
            if (isCustom && trigger.CustomQueryType != CustomAlertQueryType.Numeric)
            {
                if (priority != Major)
                {
                    return false;
                }
                value = await RunCustomQuery(trigger, model);
                Remember(trigger.Name, value);
                return value > 0;
            }

            value = isCustom ? await RunCustomQuery(trigger, model) : Measure(trigger.Name, model, errorLog);
            Remember(trigger.Name, value);
            var threshold = priority == Minor ? trigger.MinorThreshold : trigger.MajorThreshold;
            return IsOverThreshold(trigger, value, threshold);
        }

        public static bool IsOverThreshold(Trigger trigger, double? value, double? threshold)
        {
            if (value == null || threshold == null)
            {
                return false;
            }
            return trigger.LessThanMoreThan == "under" ? value < threshold : value > threshold;
        }

        private void Remember(string name, double? value)
        {
            lock (_lastValues)
            {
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

        private static double? Measure(string triggerName, IAlertingModel model, DataTable errorLog)
        {
            var builtIn = BuiltInTriggers.FirstOrDefault(x => x.Name == triggerName && x.Metric != null);
            if (builtIn.Name == null)
            {
                return null;
            }
            if (builtIn.Metric == ErrorLogMetric)
            {
                if (errorLog == null || errorLog.Columns.Count < 3)
                {
                    return null;
                }
                return errorLog.Rows.Cast<DataRow>().Count(r => (r[2] as string)?.StartsWith("Error:", StringComparison.OrdinalIgnoreCase) == true);
            }

            object current = model;
            foreach (var part in builtIn.Metric.Split('.'))
            {
                var property = current?.GetType().GetProperty(part);
                if (property == null)
                {
                    return null;
                }
                current = property.GetValue(current);
            }
            return current == null ? (double?)null : Convert.ToDouble(current, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs a custom trigger's query on the model's connection: Boolean gives 1 or 0, Numeric the
        /// first value, ResultSet the number of rows.
        /// </summary>
        private async Task<double?> RunCustomQuery(Trigger trigger, IAlertingModel model)
        {
            var connectionString = model?.GetType().GetProperty("ConnectionString")?.GetValue(model) as string;
            if (string.IsNullOrEmpty(connectionString) || string.IsNullOrWhiteSpace(trigger.SqlQuery))
            {
                return null;
            }

            using (var connection = CreateConnection(_alerter.InstanceType, connectionString))
            {
                await connection.OpenAsync();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = trigger.SqlQuery;
                    command.CommandTimeout = trigger.QueryTimeoutSecs ?? 5;
                    if (trigger.CustomQueryType == CustomAlertQueryType.ResultSet)
                    {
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
                        return trigger.CustomQueryType == CustomAlertQueryType.Boolean ? 0 : (double?)null;
                    }
                    if (result is bool b)
                    {
                        return b ? 1 : 0;
                    }
                    if (result is string s)
                    {
                        if (bool.TryParse(s, out var sb))
                        {
                            return sb ? 1 : 0;
                        }
                        return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
                    }
                    var number = Convert.ToDouble(result, CultureInfo.InvariantCulture);
                    return trigger.CustomQueryType == CustomAlertQueryType.Boolean ? (number != 0 ? 1 : 0) : number;
                }
            }
        }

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
            var now = DateTime.Now;
            lock (CurrentDisplayedAlerts)
            {
                var current = CurrentDisplayedAlerts.FirstOrDefault(x => x.Name == trigger.Name && x.Instance == instance && x.Priority == priority);
                if (current != null)
                {
                    current.Description = description;
                    current.DetectedValue = value;
                    return;
                }
                if (IgnoredAlertNames.Contains(trigger.Name))
                {
                    return;
                }
                var last = ListAlertHistory.Where(x => x.Name == trigger.Name && x.Instance == instance && x.Priority == priority)
                    .OrderByDescending(x => x.StartedTime).FirstOrDefault();
                if (last != null && trigger.Frequency > 0 && now < last.StartedTime.AddMinutes(trigger.Frequency))
                {
                    return;
                }

                // A trigger is current at one priority only.
                StopAlerts(trigger.Name, instance, x => x.Priority != priority);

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
            lock (CurrentDisplayedAlerts)
            {
                StopAlerts(triggerName, instance, x => true);
            }
        }

        private void StopAlerts(string triggerName, string instance, Func<Alert, bool> match)
        {
            foreach (var alert in CurrentDisplayedAlerts.Where(x => x.Name == triggerName && x.Instance == instance && match(x)).ToList())
            {
                CurrentDisplayedAlerts.Remove(alert);
                alert.StoppedTime = DateTime.Now;
                alert.Status = AlertStatus.UnCleared;
                QueueForDb(alert);
            }
        }

        /// <summary>
        /// The service sends the current alerts with each refresh; they replace the local list.
        /// </summary>
        public void InjectCurrentDisplayedAlerts(List<Alert> alerts)
        {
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
        public const string FailedJobs = "Failed Job";
        public const string SortWarnings = "Sort Warnings";
        public const string FileAutoGrowths = "File Auto Growths";
        public const string DatabaseMirroringStateChange = "Database Mirroring State Change";

        public ObservableCollection<Trigger> ListTriggers { get; set; } = new AsyncObservableCollection<Trigger>();

        public Trigger TrigFailedJobs => Find(FailedJobs);
        public Trigger TrigSortWarnings => Find(SortWarnings);
        public Trigger TrigFileAutoGrowths => Find(FileAutoGrowths);
        public Trigger TrigDatabaseMirroringStateChange => Find(DatabaseMirroringStateChange);

        private Trigger Find(string name)
        {
            return ListTriggers?.FirstOrDefault(x => x.Name == name);
        }
    }
}
