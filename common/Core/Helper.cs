using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// Shared helpers for dates, history series, files and names.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// The program's name as one word, for names created on monitored servers.
        /// </summary>
        public const string AppTitleSingleWord = "quateRo";

        private const string IsoFormat = "yyyyMMddHHmmss";

        /// <summary>
        /// The folder of the history log files, set by the log manager.
        /// </summary>
        internal static string LogFolder;

        /// <summary>
        /// The process's working set in whole megabytes.
        /// </summary>
        public static string GetCurrentMb()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return (process.WorkingSet64 / 1024 / 1024).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Converts a yyyyMMddHHmmss number, e.g. 20240131235959, to a DateTime.
        /// </summary>
        public static DateTime GetDateTimeFromIsoLong(long isoDate)
        {
            return GetDateTimeFromIsoString(isoDate.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Converts a yyyyMMddHHmmss string, e.g. "20240131235959", to a DateTime.
        /// </summary>
        public static DateTime GetDateTimeFromIsoString(string isoDate)
        {
            return DateTime.ParseExact(isoDate, IsoFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The exception's type, message and stack, followed by those of each inner exception.
        /// </summary>
        public static string GetFormattedExceptionString(Exception exception)
        {
            var sb = new StringBuilder();
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.AppendLine("--- Inner exception ---");
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The type of a logged instance from its name: a name ending in " (Type)" carries its type
        /// ("Pg" is Postgres); a plain name is a SQL Server.
        /// </summary>
        public static InstanceType GetInstanceTypeFromInstanceName(string instanceName)
        {
            var name = instanceName?.Trim() ?? "";
            var open = name.LastIndexOf(" (", StringComparison.Ordinal);
            if (open >= 0 && name.EndsWith(")"))
            {
                var suffix = name.Substring(open + 2, name.Length - open - 3);
                if (suffix == "Pg") return InstanceType.Postgres;
                if (Enum.TryParse(suffix, false, out InstanceType type) && !int.TryParse(suffix, out _))
                {
                    return type;
                }
            }
            return InstanceType.SqlServer;
        }

        /// <summary>
        /// The daily history logs in the log folder, one per yyyyMMdd.db file.
        /// </summary>
        public static List<LogDbFileSql> GetLogFilesList()
        {
            var list = new List<LogDbFileSql>();
            if (string.IsNullOrEmpty(LogFolder) || !Directory.Exists(LogFolder)) return list;
            foreach (var file in Directory.GetFiles(LogFolder, "*.db").OrderBy(f => f))
            {
                if (int.TryParse(Path.GetFileNameWithoutExtension(file), out var isoDate))
                {
                    list.Add(new LogDbFileSql { FileName = file, IsoDate = isoDate });
                }
            }
            return list;
        }

        /// <summary>
        /// The full path of the oldest daily log (*.db) in the folder, or null when there is none.
        /// </summary>
        public static string GetOldestLogDbName(string logFolder)
        {
            if (string.IsNullOrEmpty(logFolder) || !Directory.Exists(logFolder)) return null;
            return Directory.GetFiles(logFolder, "*.db")
                .OrderBy(f => Path.GetFileNameWithoutExtension(f), StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// The duration of a timed operation, for telemetry.
        /// </summary>
        public static Dictionary<string, double> GetMetricsDic(Stopwatch sw)
        {
            return new Dictionary<string, double> { { "DurationSecs", sw.Elapsed.TotalSeconds } };
        }

        /// <summary>
        /// The path of a template file shipped in the Templates folder beside the program.
        /// </summary>
        public static string GetTemplateFilePath(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", fileName);
        }

        /// <summary>
        /// A server name usable as a file name: "HOST\INSTANCE" becomes "HOST_INSTANCE".
        /// </summary>
        public static string MapServerNameToFileName(string serverName)
        {
            var name = serverName ?? "";
            foreach (var c in "\\/:*?\"<>|")
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        /// <summary>
        /// A server's connectivity log, ConnectivityLogs\{logName}.log under the app data folder;
        /// logName is the server's file name (MapServerNameToFileName) or an Azure database's
        /// fully qualified name.
        /// </summary>
        public static string ConnectivityLogFile(string localAppDataFolder, string logName)
        {
            return Path.Combine(localAppDataFolder, "ConnectivityLogs", logName + ".log");
        }

        /// <summary>Adds a timed line to a server's connectivity log; a failed write is only traced.</summary>
        public static void WriteConnectivityLog(string localAppDataFolder, string logName, string message)
        {
            if (string.IsNullOrEmpty(localAppDataFolder))
                return;
            try
            {
                var file = ConnectivityLogFile(localAppDataFolder, logName);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                System.IO.File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Connectivity log of " + logName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The SHA-256 hash of the text (UTF-8) as lower-case hex; the service compares these hashes
        /// and never receives the password itself.
        /// </summary>
        public static string StringEncode(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Refills the target from the source list, holding the source's lock when asked (the source
        /// is refilled by the refresh thread).
        /// </summary>
        public static void SyncRequestsListToCollection(IList<SessionRequest> source, IList<SessionRequest> target, bool lockSource)
        {
            if (source == null || target == null) return;
            if (lockSource)
            {
                lock (source)
                {
                    CopyRequests(source, target);
                }
            }
            else
            {
                CopyRequests(source, target);
            }
        }

        private static void CopyRequests(IList<SessionRequest> source, IList<SessionRequest> target)
        {
            target.Clear();
            foreach (var request in source)
            {
                target.Add(request);
            }
        }

        /// <summary>
        /// The value of an attribute of a server's entry in the servers file, or the default when the
        /// attribute is missing.
        /// </summary>
        public static string TryReadServerAttribute(XElement server, string attributeName, string defaultValue)
        {
            return server?.Attribute(attributeName)?.Value ?? defaultValue;
        }

        /// <summary>
        /// Appends a point to a fixed-length series and drops its oldest point.
        /// </summary>
        public static void AddValueToList<T>(List<KeyValuePair<DateTime, T>> list, T yValue, DateTime time)
        {
            lock (list)
            {
                if (list.Count > 0)
                {
                    list.RemoveAt(0);
                }
                list.Add(new KeyValuePair<DateTime, T>(time, yValue));
            }
        }

        /// <summary>
        /// Appends dataPoints values of initValue, one interval apart and ending one interval before dt.
        /// </summary>
        public static void InitListRetro<T>(List<KeyValuePair<DateTime, T>> list, int dataPoints, DateTime dt, int refreshInterval, T initValue)
        {
            DateTime t = dt.AddSeconds(-dataPoints * refreshInterval);
            for (int i = 0; i < dataPoints; i++)
            {
                list.Add(new KeyValuePair<DateTime, T>(t, initValue));
                t = t.AddSeconds(refreshInterval);
            }
        }

        /// <summary>
        /// Rebuilds a series as dataPoints values of initValue, one interval apart and ending one
        /// interval before dt.
        /// </summary>
        public static void InitCollectionRetro(LinkedList<KeyValuePair<DateTime, double>> coll, int dataPoints, DateTime dt, int refreshInterval, double initValue)
        {
            DateTime t = dt.AddSeconds(-dataPoints * refreshInterval);
            lock (coll)
            {
                coll.Clear();
                for (int i = 0; i < dataPoints; i++)
                {
                    coll.AddLast(new KeyValuePair<DateTime, double>(t, initValue));
                    t = t.AddSeconds(refreshInterval);
                }
            }
        }

        /// <summary>
        /// Appends a point to a fixed-length series, dropping the oldest. A series that is empty or
        /// whose oldest point is stale is first rebuilt as 20 zero points.
        /// </summary>
        public static void AddValueToCollection(LinkedList<KeyValuePair<DateTime, double>> coll, double yValue, DateTime time, int refreshIntervalSecs = 5)
        {
            lock (coll)
            {
                var min = time.AddSeconds(-refreshIntervalSecs * coll.Count * 5);
                if (coll.Count == 0 || coll.First.Value.Key < min)
                {
                    InitCollectionRetro(coll, 20, time, refreshIntervalSecs, 0);
                }
                coll.RemoveFirst();
                coll.AddLast(new KeyValuePair<DateTime, double>(time, yValue));
            }
        }
    }
}
