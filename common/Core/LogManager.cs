using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;
using Microsoft.ApplicationInsights;
using Microsoft.Data.Sqlite;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Azure;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon
{
    /// <summary>
    /// The history log: one SQLite database per day (yyyyMMdd.db) in the log folder, holding counter
    /// and wait samples per logged instance (see LogDbFileSql for the reading side). A new day's file
    /// is a copy of the template when there is one. A day's file stops growing at the individual
    /// limit, and the oldest days are deleted while all logs together exceed the total limit.
    /// </summary>
    public partial class LogManager : IDisposable
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string Schema =
            "create table if not exists instances (id integer primary key, name text not null, type integer not null);" +
            "create table if not exists countertypes (id integer primary key, name text not null unique);" +
            "create table if not exists waittypes (id integer primary key, name text not null unique);" +
            "create table if not exists counters (instanceid integer not null, logtime integer not null, counterid integer not null, count real);" +
            "create table if not exists waits (instanceid integer not null, logtime integer not null, typeid integer not null, waittime integer);" +
            "create table if not exists exeplans (instanceid integer not null, logtime integer not null, spid text, plan text);" +
            "create table if not exists fileio (instanceid integer not null, logtime integer not null, dbid integer, fileid integer, name text, " +
            "databasename text, physicalname text, typedesc text, sizemb real, numofreads integer, numofwrites integer, ioreadstallms integer, iowritestallms integer);" +
            "create table if not exists mysqlplans (instanceid integer not null, logtime integer not null, connid integer not null, plantree text, planjson text);";

        private readonly string _logFolder;
        private readonly string _logTemplateFilePath;
        private readonly int _totalLogsMaxSizeMb;
        private readonly int _individualLogMaxSizeMb;
        private readonly TelemetryClient _aiTelemetry;
        private readonly object _writeLock = new object();

        public event ExceptionEmittedEventHandler ExceptionEmitted;

        public LogManager(string logFolder, string logTemplateFilePath, int totalLogsMaxSizeMb, int individualLogMaxSizeMb,
            int logExePlanThresholdSeconds, TelemetryClient aITelemetry)
        {
            _logFolder = logFolder;
            _logTemplateFilePath = logTemplateFilePath;
            _totalLogsMaxSizeMb = totalLogsMaxSizeMb;
            _individualLogMaxSizeMb = individualLogMaxSizeMb;
            _aiTelemetry = aITelemetry;
            Helper.LogFolder = logFolder;
        }

        /// <summary>
        /// The daily logs found by the last PopulateAvailableLogs.
        /// </summary>
        public List<LogDbFileSql> LogDbs { get; private set; } = new List<LogDbFileSql>();

        /// <summary>
        /// The instances logged in those days: a SQL Server by its name, any other kind as
        /// "name (Type)".
        /// </summary>
        public List<string> InstanceNames { get; private set; } = new List<string>();

        public void PopulateAvailableLogs()
        {
            LogDbs = Helper.GetLogFilesList();
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var log in LogDbs)
            {
                try
                {
                    using (var conn = Open(log.FileName, SqliteOpenMode.ReadOnly))
                    {
                        foreach (var instance in conn.Query<LoggedInstance>("select id, name, type from instances"))
                        {
                            names.Add(DisplayName(instance.name, (InstanceType)instance.type));
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnExceptionEmitted(ex);
                }
            }
            InstanceNames = names.ToList();
        }

        /// <summary>
        /// Logs the database's current counters and waits under its instance name.
        /// </summary>
        public void WriteAzureDatabaseLogDb(AzureDb db)
        {
            var counters = new Dictionary<string, double>
            {
                { "AllConnections", db.AllSessionsCount },
                { "ActiveConnections", db.Requests.Count },
                { "BlockedConnections", db.BlockedRequests.Count },
                { "BlockingConnections", db.BlockingRequests.Count },
                { "IndexScans", db.IndexScans },
                { "IndexSeeks", db.IndexSeeks },
                { "IndexUpdates", db.IndexUpdates },
                { "IndexLookups", db.IndexLookups },
                { "WaitMs", db.WaitMs },
                { "AzureStorageMb", db.AzureStorageMb }
            };
            List<KeyValuePair<string, long>> waits;
            lock (db.ListTotalWaits)
            {
                waits = db.ListTotalWaits.Select(w => new KeyValuePair<string, long>(w.WaitType, (long)w.WaitTime)).ToList();
            }
            WriteSample(db.InstanceName, InstanceType.AzureSql, DateTime.Now, counters, waits);
        }

        public AzureDbHistory GetAzureDatabaseHistory(string instanceName, List<int> requiredDates, DateTime? startTime, DateTime? endTime,
            DateTime? alertTime)
        {
            var history = new AzureDbHistory();
            Fill(history, instanceName, InstanceType.AzureSql, requiredDates, startTime, endTime);
            return history;
        }

        /// <summary>
        /// The logged counters of an instance on the given days (yyyyMMdd), cut to the time range when
        /// one is given. Each counter "X" fills the history's series "ListX" when it has one; every
        /// series is also listed in MetricsMasterList.
        /// </summary>
        public Task<HistoryDataBase> GetSqlHistory(string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime, DateTime? endTime, DateTime? alertTime)
        {
            return Task.Run(() =>
            {
                HistoryDataBase history;
                switch (instanceType)
                {
                    case InstanceType.MySql:
                    case InstanceType.MariaDb:
                        history = new MySqlHistory();
                        break;
                    case InstanceType.Postgres:
                        history = new PgHistory();
                        break;
                    case InstanceType.AzureSql:
                        history = new AzureDbHistory();
                        break;
                    default:
                        history = new SqlServerHistory();
                        break;
                }
                Fill(history, instanceName, instanceType, requiredDates, startTime, endTime);
                return history;
            });
        }

        private void Fill(HistoryDataBase history, string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime, DateTime? endTime)
        {
            history.InstanceType = instanceType;
            InitialiseLists(history);
            var name = StripTypeSuffix(instanceName, instanceType);
            var series = new Dictionary<string, List<KeyValuePair<DateTime, double>>>();
            var from = startTime ?? DateTime.MinValue;
            var to = endTime ?? DateTime.MaxValue;

            foreach (var log in Helper.GetLogFilesList().Where(l => requiredDates == null || requiredDates.Contains(l.IsoDate)))
            {
                try
                {
                    using (var conn = Open(log.FileName, SqliteOpenMode.ReadOnly))
                    {
                        var id = conn.ExecuteScalar<long?>("select id from instances where name = @name and type = @type",
                            new { name, type = (int)instanceType });
                        if (id == null) continue;
                        var rows = conn.Query<LoggedRow>(
                            "select c.logtime, t.name, c.count from counters c join countertypes t on t.id = c.counterid " +
                            "where c.instanceid = @id order by c.logtime", new { id });
                        foreach (var row in rows)
                        {
                            var time = Helper.GetDateTimeFromIsoLong(row.logtime);
                            if (time < from || time > to) continue;
                            if (!series.TryGetValue(row.name, out var list))
                            {
                                series[row.name] = list = new List<KeyValuePair<DateTime, double>>();
                            }
                            list.Add(new KeyValuePair<DateTime, double>(time, row.count));
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnExceptionEmitted(ex);
                }
            }

            foreach (var pair in series)
            {
                FindSeries(history, "List" + pair.Key)?.Invoke(pair.Value);
                if (pair.Key == "AllConnections")
                {
                    history.ListAllConnections = pair.Value;
                }
                history.MetricsMasterList.Add(pair.Value);
            }

            var times = series.Values.SelectMany(s => s).Select(p => p.Key).ToList();
            history.LoadedStartTime = times.Count > 0 ? times.Min() : startTime ?? DateTime.MinValue;
            history.LoadedEndTime = times.Count > 0 ? times.Max() : endTime ?? DateTime.MinValue;
        }

        /// <summary>
        /// Gives every list field or property of the history that is still null an empty list, so
        /// readers can count and enumerate series that were not logged.
        /// </summary>
        private static void InitialiseLists(HistoryDataBase history)
        {
            foreach (var field in history.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                         .Where(f => IsList(f.FieldType) && f.GetValue(history) == null))
            {
                field.SetValue(history, Activator.CreateInstance(field.FieldType));
            }
            foreach (var property in history.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.CanRead && p.CanWrite && IsList(p.PropertyType) && p.GetValue(history) == null))
            {
                property.SetValue(history, Activator.CreateInstance(property.PropertyType));
            }
        }

        private static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        /// <summary>
        /// The setter of the history's series with this name, or null when it has none.
        /// </summary>
        private static Action<object> FindSeries(HistoryDataBase history, string memberName)
        {
            var seriesType = typeof(List<KeyValuePair<DateTime, double>>);
            var field = history.GetType().GetField(memberName, BindingFlags.Public | BindingFlags.Instance);
            if (field != null && field.FieldType == seriesType)
            {
                return v => field.SetValue(history, v);
            }
            var property = history.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite && property.PropertyType == seriesType)
            {
                return v => property.SetValue(history, v);
            }
            return null;
        }

        private void WriteSample(string instanceName, InstanceType instanceType, DateTime time, IDictionary<string, double> counters,
            IEnumerable<KeyValuePair<string, long>> waits)
        {
            lock (_writeLock)
            {
                try
                {
                    var file = Path.Combine(_logFolder, time.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".db");
                    if (System.IO.File.Exists(file) && new FileInfo(file).Length / 1024 / 1024 >= _individualLogMaxSizeMb)
                    {
                        return;
                    }
                    if (!System.IO.File.Exists(file))
                    {
                        Directory.CreateDirectory(_logFolder);
                        if (!string.IsNullOrEmpty(_logTemplateFilePath) && System.IO.File.Exists(_logTemplateFilePath))
                        {
                            System.IO.File.Copy(_logTemplateFilePath, file);
                        }
                    }

                    var logTime = long.Parse(time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    using (var conn = Open(file, SqliteOpenMode.ReadWriteCreate))
                    using (var tran = conn.BeginTransaction())
                    {
                        conn.Execute(Schema, transaction: tran);
                        var id = conn.ExecuteScalar<long?>("select id from instances where name = @name and type = @type",
                                     new { name = instanceName, type = (int)instanceType }, tran)
                                 ?? conn.ExecuteScalar<long>("insert into instances (name, type) values (@name, @type); select last_insert_rowid();",
                                     new { name = instanceName, type = (int)instanceType }, tran);
                        foreach (var counter in counters)
                        {
                            conn.Execute("insert or ignore into countertypes (name) values (@name);" +
                                         "insert into counters (instanceid, logtime, counterid, count) " +
                                         "select @id, @logTime, id, @count from countertypes where name = @name",
                                new { id, logTime, name = counter.Key, count = counter.Value }, tran);
                        }
                        foreach (var wait in waits)
                        {
                            conn.Execute("insert or ignore into waittypes (name) values (@name);" +
                                         "insert into waits (instanceid, logtime, typeid, waittime) " +
                                         "select @id, @logTime, id, @waitTime from waittypes where name = @name",
                                new { id, logTime, name = wait.Key, waitTime = wait.Value }, tran);
                        }
                        tran.Commit();
                    }
                    DeleteOldestLogsOverTotalLimit(file);
                }
                catch (Exception ex)
                {
                    OnExceptionEmitted(ex);
                }
            }
        }

        private void DeleteOldestLogsOverTotalLimit(string currentFile)
        {
            while (Directory.GetFiles(_logFolder, "*.db").Sum(f => new FileInfo(f).Length) / 1024 / 1024 > _totalLogsMaxSizeMb)
            {
                var oldest = Helper.GetOldestLogDbName(_logFolder);
                if (oldest == null || string.Equals(Path.GetFullPath(oldest), Path.GetFullPath(currentFile), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                logger.Info($"Deleting the oldest history log {oldest}: the logs are over {_totalLogsMaxSizeMb} Mb");
                System.IO.File.Delete(oldest);
            }
        }

        private static SqliteConnection Open(string file, SqliteOpenMode mode)
        {
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode }.ToString());
            conn.Open();
            return conn;
        }

        private static string DisplayName(string name, InstanceType type)
        {
            return type == InstanceType.SqlServer ? name : $"{name} ({type})";
        }

        private static string StripTypeSuffix(string instanceName, InstanceType type)
        {
            var suffix = $" ({type})";
            return instanceName.EndsWith(suffix) ? instanceName.Substring(0, instanceName.Length - suffix.Length) : instanceName;
        }

        protected void OnExceptionEmitted(Exception exception)
        {
            logger.Error(exception);
            _aiTelemetry?.TrackException(exception);
            ExceptionEmitted?.Invoke(this, exception);
        }

        public void Dispose()
        {
            ExceptionEmitted = null;
        }

        private class LoggedInstance
        {
            public long id { get; set; }
            public string name { get; set; }
            public long type { get; set; }
        }

        private class LoggedRow
        {
            public long logtime { get; set; }
            public string name { get; set; }
            public double count { get; set; }
        }
    }
}
