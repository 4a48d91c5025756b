/*
 * Static UI helpers for a WPF database-monitoring client. They work on the server tree
 * view-models, grid selections, chart time series, the servers XML configuration, query-plan
 * files, telemetry properties and password encryption. Chart series are fixed-length windows of
 * time/value pairs: the Init*Retro methods pre-fill them with evenly spaced points, and the
 * AddValueTo* methods then roll them forward one point at a time. Writes to the servers XML change
 * the in-memory App.ServersXMLFile first and then save it either to the service or to the local
 * file, depending on App.IsConnectedToPriteZaService. ProtectPw and UnprotectPw are a pair that
 * share the entropy field and the current-user scope.
 */
using Infragistics.Controls.Editors;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Menus;
using Infragistics.Controls.Schedules;
using Infragistics.Documents.Parsing;
using Microsoft.Win32;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using SQL_Formatter;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Visiblox.Charts;
using Task = System.Threading.Tasks.Task;
using File = System.IO.File;

namespace quateRo
{
    public static partial class Helper
    {

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Passed unchanged to both ProtectPw and UnprotectPw. Data protected with one entropy
        /// value can only be unprotected with the same value, so changing it makes every stored
        /// password unreadable.
        /// </summary>
        private static byte[] _aditionalEntropy = { 0, 0, 0, 0, 0 };
        /// <summary>
        /// Serialises the find-and-update step in WriteServersFileAttribute so that two callers
        /// cannot change and save the shared servers XML at the same moment.
        /// </summary>
        private static readonly object _confFileLock = new object();

        public static void UpdateHourlyAlertCountBuckets(List<Alert> sourceList, ObservableCollection<HourlyAlertCount> targetCollection, int hours)
        {
            // The collection is rebuilt as hourly zero buckets before counting, so each call
            // replaces earlier counts instead of adding to them. An empty or null source leaves
            // only the zero buckets.
            GenerateAlertHistoryBuckets(targetCollection, 96);
            if (sourceList == null || sourceList.Count == 0)
            {

                return;
            }

            foreach (var alert in sourceList)
            {
                // A bucket matches on day-of-year and hour only, so the year is not compared. An
                // alert older than the buckets finds no match and is not counted.
                var match = targetCollection.FirstOrDefault(x =>
                        x.Hour.DayOfYear == alert.StartedTime.DayOfYear
                        && x.Hour.Hour == alert.StartedTime.Hour);

                if (match != null)
                {
                    // Any priority other than "MAJOR" (compared without regard to case) is counted
                    // as minor, including unknown values.
                    if (alert.Priority.ToUpper() == "MAJOR")
                    {
                        match.MajorAlerts++;
                    }
                    else
                    {
                        match.MinorAlerts++;
                    }
                }
            }

        }

        public static void GenerateAlertHistoryBuckets(ObservableCollection<HourlyAlertCount> collection, int hours)
        {
            // Buckets are added newest first. Each one is the current time truncated to the hour
            // and then moved back i hours, so at 14:37 the first three are 14:00, 13:00 and 12:00.
            collection.Clear();
            Random rnd = new Random();
            for (int i = 0; i < hours; i++)
            {
                var d = DateTime.Now.AddHours(i * -1);
                var hour = new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0);
                var item = new HourlyAlertCount()
                {
                    Hour = hour,
                    MajorAlerts = 0,
                    MinorAlerts = 0
                };
                collection.Add(item);
            }
        }

        /// <summary>
        /// Finds a tree view-model by its display key, "Name (type)". Servers are checked in
        /// master-list order and the first match is returned, or null if none matches. An Azure
        /// server is never returned itself: only its database children are compared, using each
        /// database's instance name.
        /// </summary>
        public static object GetVmFromInstanceName(string serverName)
        {
            foreach (TreeViewItemVM tvi in App.Mw.EnvVm.ServerVmsMasterList)
            {
                // SQL Server nodes are recognised by their exact runtime type name, so a subclass
                // of SqlServerVMDt would not match here.
                if (tvi.GetType().Name == "SqlServerVMDt")
                {
                    var vm = (SqlServerVMDt)tvi;
                    if ($"{vm.Name} ({InstanceType.SqlServer})" == serverName)
                    {
                        return vm;
                    }
                }
                if (tvi is DesktopAzureServerVM az)
                {
                    foreach (var c in az.Children)
                    {
                        if (c is DesktopAzureDbVM azDb)
                        {
                            if ($"{azDb.AzureDb.InstanceName} ({InstanceType.AzureSql})" == serverName)
                            {
                                return azDb;
                            }
                        }
                    }

                }
                if (tvi is PgServerVmDt pstuff)
                {
                    if ($"{pstuff.Name} ({InstanceType.Postgres})" == serverName)
                    {
                        return pstuff;
                    }
                }
                if (tvi is MySqlServerVmDt msql)
                {
                    // Unlike the other branches, the type part of the key comes from the
                    // view-model's own InstanceType rather than from a fixed enum member.
                    if ($"{msql.Name} ({msql.InstanceType})" == serverName)
                    {
                        return msql;
                    }
                }

            }
            return null;
        }
        /// <summary>
        /// A row counts as selected if the row itself is selected or if any of its cells is. The
        /// Contains checks stop a row from being added twice, and grid order is kept. Every row's
        /// Data must be a SessionRequest, or the cast throws.
        /// </summary>
        public static List<int> GetActiveSpidsFromGrid(XamGrid grid)
        {
            List<SessionRequest> rowsWithSelectedCells = new List<SessionRequest>();
            foreach (Row row in grid.Rows)
            {
                foreach (var c in row.Cells)
                {
                    if (c.IsSelected && !rowsWithSelectedCells.Contains((SessionRequest)row.Data))
                    {
                        rowsWithSelectedCells.Add((SessionRequest)row.Data);
                    }
                }
                if (row.IsSelected && !rowsWithSelectedCells.Contains((SessionRequest)row.Data))
                {
                    rowsWithSelectedCells.Add((SessionRequest)row.Data);
                }
            }
            List<int> ret = new List<int>();
            // With no selection, an empty list is returned rather than null, so callers can loop
            // over the result without a null check.
            if (rowsWithSelectedCells.Count == 0)
            {
                return ret;
            }
            foreach (SessionRequest sess in rowsWithSelectedCells)
            {
                ret.Add(sess.SessionId);
            }
            return ret;
        }

        /// <summary>
        /// Follows the same selection rules as GetActiveSpidsFromGrid, but for MySQL session rows.
        /// The connection id is cast to int, so an id larger than int.MaxValue would not fit.
        /// </summary>
        public static List<int> GetActiveMysqlSpidsFromGrid(XamGrid grid)
        {
            List<MySqlSession> rowsWithSelectedCells = new List<MySqlSession>();
            foreach (Row row in grid.Rows)
            {
                foreach (var c in row.Cells)
                {
                    if (c.IsSelected && !rowsWithSelectedCells.Contains((MySqlSession)row.Data))
                    {
                        rowsWithSelectedCells.Add((MySqlSession)row.Data);
                    }
                }
                if (row.IsSelected && !rowsWithSelectedCells.Contains((MySqlSession)row.Data))
                {
                    rowsWithSelectedCells.Add((MySqlSession)row.Data);
                }
            }
            List<int> ret = new List<int>();
            if (rowsWithSelectedCells.Count == 0)
            {
                return ret;
            }
            foreach (MySqlSession sess in rowsWithSelectedCells)
            {
                ret.Add((int)sess.conn_id);
            }
            return ret;
        }

        /// <summary>
        /// Attaches a continuation that runs only when the task faults. Flatten unwraps nested
        /// AggregateExceptions, so each underlying exception is logged separately. Successful or
        /// cancelled tasks produce no log entry.
        /// </summary>
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(t =>
            {
                var aggException = t.Exception.Flatten();
                foreach (var exception in aggException.InnerExceptions)
                {
                    logger.Error(exception);
                }
            },
            TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Null input gives an empty string. If the formatter throws, the original text is returned
        /// unchanged and the error is logged, so the caller always gets something to show.
        /// </summary>
        public static string FormatQuery(string sql)
        {
            if (sql == null)
            {
                return "";
            }
            string q;
            try
            {
                Formatter formatter = new Formatter();
                // The options string keeps commas at line ends, puts joins on leading lines and
                // keeps comments in the formatted SQL.
                q = formatter.Format(sql, "LeadingCommas=False;LeadingJoins=True;RemoveComments=False");
                formatter = null;
            }
            catch (Exception fe)
            {
                q = sql;
                logger.Error(fe);

            }
            return q;
        }
        // https://stackoverflow.com/questions/2861286/how-do-i-completely-disable-script-errors-in-webbrowser
        public static void HideScriptErrors(WebBrowser wb, bool Hide)
        {
            // Reads the private COM browser field of the WPF WebBrowser through reflection and
            // sets its Silent property. The method returns quietly when the field or its value is
            // null, so a call that cannot find the object has no effect.
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return;
            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null) return;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser,
                new object[] { Hide });
        }

        public static string WriteHtmlFile(string fileName, string content)
        {
            var path = App.LocalAppDataFolder + "/QueryPlan/" + fileName + ".html".Replace('\\', '/');
            try
            {

                File.WriteAllText(path, content);
            }
            catch (Exception exc)
            {
                Debug.WriteLine(exc);
            }
            return @"file:///" + path;
        }

        /// <summary>
        /// Extension that returns the attribute's text, or defaultValue (null unless one is given)
        /// when the element has no attribute of that name.
        /// </summary>
        public static string TryGetAttributeValue(this XElement parentEl, string attributeName, string defaultValue = null)
        {
            var attr = parentEl.Attribute(attributeName);
            if (attr != null)
            {
                return attr.Value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Creates the QueryPlan css, lib and src folders and copies the plan-rendering templates
        /// into them, overwriting existing copies. One try block covers every step, so the first
        /// failure is logged and the remaining files are not copied.
        /// </summary>
        public static void CopyTemplateGraphicalPlanFiles()
        {
            try
            {
                var destDir_css = App.LocalAppDataFolder + "/QueryPlan/css/";
                Directory.CreateDirectory(destDir_css);
                var destDir_lib = App.LocalAppDataFolder + "/QueryPlan/lib/";
                Directory.CreateDirectory(destDir_lib);
                var destDir_src = App.LocalAppDataFolder + "/QueryPlan/src/";
                Directory.CreateDirectory(destDir_src);

                string sourceFile = priteZaCommon.Helper.GetTemplateFilePath(@"queryplan\css\qp.css");
                File.Copy(sourceFile, destDir_css + "/qp.css", true);

                sourceFile = priteZaCommon.Helper.GetTemplateFilePath(@"queryplan\css\qp_icons.png");
                File.Copy(sourceFile, destDir_css + "/qp_icons.png", true);

                sourceFile = priteZaCommon.Helper.GetTemplateFilePath(@"queryplan\lib\qp.js");
                File.Copy(sourceFile, destDir_lib + "/qp.js", true);

                sourceFile = priteZaCommon.Helper.GetTemplateFilePath(@"queryplan\src\qp.xslt");
                File.Copy(sourceFile, destDir_src + "/qp.xslt", true);

            }
            catch (Exception exc)
            {
                logger.Error(exc);
            }
        }


        public static void LaunchExternalPlanFile(string content, string filename)
        {
            // Feature use is recorded before the content check, so an empty plan is still counted
            // as a use.
            App.AddFeatureUse("LaunchLiveSessPlanInMgmtStd", null);
            if (string.IsNullOrEmpty(content))
            {
                Debug.WriteLine("No xml plan available to write out for SSMS!");
                return;
            }
            try
            {
                string filepath = App.LocalAppDataFolder + "\\" + filename + ".sqlplan";
                // Parsing first means that malformed XML fails here and is reported through
                // EnqueueException instead of being written to disk.
                XDocument xdoc = XDocument.Parse(content);

                xdoc.Save(filepath);
                xdoc = null;
                // The saved path is passed to Process.Start so that the program registered for the
                // .sqlplan extension opens it.
                Process.Start(filepath);
            }
            catch (Exception e)
            {

                App.EnqueueException(e, "launch .sqlplan");
            }
        }

        public static void ShowQueryText(XamSyntaxEditor editor, string sql, bool isReadOnly = true)
        {
            try
            {
                // A new document replaces any earlier one, and the T-SQL language is set before
                // the text is appended so that the text is parsed with that language. Syntax
                // errors are shown only for editable documents, so read-only views show none.
                editor.Document = new Infragistics.Documents.TextDocument();
                editor.Document.Language = new TSqlLanguage();
                editor.Document.Append(sql);
                editor.Document.IsReadOnly = isReadOnly;
                editor.ErrorDisplayMode = SyntaxErrorDisplayMode.EditableDocumentsOnly;

            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("query text render " + e);
            }
        }

        /// <summary>
        /// Builds the standard property set sent with telemetry. ConnectionMode is "Server" when
        /// connected to the service and "Direct" otherwise, and Build is the entry assembly's
        /// version number.
        /// </summary>
        public static Dictionary<string, string> GetDefaultAIProperties()
        {
            var props = new Dictionary<string, string>();
            props.Add("ConnectionMode", App.IsConnectedToPriteZaService ? "Server" : "Direct");
            props.Add("Licensee", App.Licensee);
            props.Add("Build", Assembly.GetEntryAssembly().GetName().Version.ToString());
            props.Add("InstallationId", quateRo.Properties.Settings.Default.InstallationId);
            return props;
        }

        public static Dictionary<string, double> GetDefaultAIMetrics()
        {
            var metrics = new Dictionary<string, double>();
            // double.Parse reads the text returned by GetCurrentMb; if that text is not a number
            // in the current culture's format, this throws to the caller.
            metrics.Add("MemoryMb", double.Parse(priteZaCommon.Helper.GetCurrentMb()));

            return metrics;
        }

        public static void ViewExportFileFolder()
        {
            // CreateDirectory does nothing when the folder already exists; calling it first means
            // Process.Start always has a folder to open.
            System.IO.Directory.CreateDirectory(quateRo.Properties.Settings.Default.ExcelOutputFolder);
            Process.Start(quateRo.Properties.Settings.Default.ExcelOutputFolder);
        }


        public static bool HasEnterpriseFeatures(App.EngineVersionEnum version)
        {
            // Demo and Enterprise editions get the features. A service connection unlocks them
            // whatever edition is passed.
            if (version == App.EngineVersionEnum.Demo
                || version == App.EngineVersionEnum.Enterprise
                || App.IsConnectedToPriteZaService)
            {
                return true;
            }
            return false;
        }
        #region get child from a vm

        /// <summary>
        /// Returns the first direct child whose runtime type name (the short name, without
        /// namespace) equals vmType exactly, or null. Any exception goes to the console and also
        /// gives null. The three methods below use the same logic for other parent types.
        /// </summary>
        public static object GetAzureDbChildVm(DesktopAzureDbVM sqlVm, string vmType)
        {
            try
            {
                foreach (TreeViewItemVM c in sqlVm.Children)
                {
                    if (c.GetType().Name == vmType)
                    {
                        return c;
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message + "\n" + exc.TargetSite);
            }
            return null;

        }

        public static object GetSqlDbChildVm(SqlDbVM sqlVm, string vmType)
        {
            try
            {
                foreach (TreeViewItemVM c in sqlVm.Children)
                {
                    if (c.GetType().Name == vmType)
                    {
                        return c;
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message + "\n" + exc.TargetSite);
            }
            return null;
        }

        public static object GetSqlServerChildVm(SqlServerVMDt sqlVm, string vmType)
        {
            try
            {
                foreach (TreeViewItemVM c in sqlVm.Children)
                {
                    if (c.GetType().Name == vmType)
                    {
                        return c;
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message + "\n" + exc.TargetSite);
            }
            return null;
        }

        public static object GetChildVm(TreeViewItemVM vm, string vmType)
        {
            try
            {
                foreach (TreeViewItemVM c in vm.Children)
                {
                    if (c.GetType().Name == vmType)
                    {
                        return c;
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message + "\n" + exc.TargetSite);
            }
            return null;
        }

        /// <summary>
        /// Searches two levels: SqlDbSummaryVM children of the server, then SqlDbVM children of
        /// each. Names are compared case-sensitively. The loop does not stop at a match, so if
        /// several databases share the name, the last one found is returned; with no match the
        /// result is null.
        /// </summary>
        public static SqlDbVM GetSqlDbVmFromSqlServerVm(SqlServerVMDt sqlServerVm, string db)
        {
            SqlDbVM ret = null;
            foreach (TreeViewItemVM tvi in sqlServerVm.Children)
            {
                if (tvi.GetType().Name == "SqlDbSummaryVM")
                {
                    SqlDbSummaryVM sdsvm = (SqlDbSummaryVM)tvi;
                    foreach (TreeViewItemVM sdsvm2 in sdsvm.Children)
                    {
                        if (sdsvm2.GetType().Name == "SqlDbVM")
                        {
                            SqlDbVM finalVm = (SqlDbVM)sdsvm2;
                            if (finalVm.SqlDb.Name == db)
                            {
                                ret = finalVm;
                            }
                        }
                    }
                }
            }
            return ret;
        }

        #endregion get child from a vm

        public static string GetOSFriendlyName()
        {
            string result = string.Empty;
            // The WMI query is read only as far as the first Win32_OperatingSystem result. An
            // empty string is returned if there are none.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            foreach (var managementObject in searcher.Get())
            {
                result = managementObject["Caption"].ToString();
                break;
            }
            return result;
        }

        public static void DeleteOldLogFileIfNecessary()
        {
            try
            {
                // Only *.db files directly in the log folder are counted. Subfolders are not
                // searched.
                string[] logFiles = Directory.GetFiles(App.LogFolder, "*.db");
                long size = 0;

                foreach (string file in logFiles)
                {
                    FileInfo finfo = new FileInfo(file);
                    size += finfo.Length;
                }

                // Integer division truncates, so 1023.9 MB counts as 1023. At most one file, the
                // oldest, is deleted per call, so a folder well over the limit shrinks over
                // several calls.
                if ((size / 1024 / 1024) > Properties.Settings.Default.TotalLogsMaxSizeMb)
                {
                    var file = priteZaCommon.Helper.GetOldestLogDbName(App.LogFolder);
                    if (file != null)
                    {
                        logger.Info($"Deleting oldest log ({file}) as combined logs larger than max logs size option ({Properties.Settings.Default.TotalLogsMaxSizeMb.ToString()})");
                        File.Delete(file);
                    }

                }
            }
            catch (Exception exc)
            {
                logger.Error(priteZaCommon.Helper.GetFormattedExceptionString(exc));
                App.EnqueueException(exc, "Cleaning up old logs");
            }
        }

        /// <summary>
        /// Rebuilds the list as a zero baseline plus the original positive points, sorted by time.
        /// For example, min 10:00, max 11:00 and 12 points give a step of 5 minutes and zeros at
        /// 10:00 through 10:55. Zero or negative input values are dropped.
        /// </summary>
        public static void PadListWithZeroes(List<KeyValuePair<DateTime, double>> list, DateTime min, DateTime max, int dataPoints)
        {
            List<KeyValuePair<DateTime, double>> fullist = new List<KeyValuePair<DateTime, double>>();
            var diff = max - min;
            var diffMins = diff.TotalMinutes;
            var amount = diffMins / dataPoints;
            DateTime cur = min;
            while (cur < max)
            {
                fullist.Add(new KeyValuePair<DateTime, double>(cur, 0));
                cur = cur.AddMinutes(amount);
            }
            foreach (var item in list)
            {
                if (item.Value > 0)
                {
                    fullist.Add(item);
                }
            }

            // OrderBy is a stable sort, so when a real point shares a timestamp with a zero, the
            // zero, which was added first, comes before it.
            var fullist2 = fullist.OrderBy(x => x.Key).ToList();
            var newCol = new AsyncObservableCollection<KeyValuePair<DateTime, double>>();
            // The caller's list instance is cleared and refilled rather than replaced, so anything
            // holding a reference to it sees the padded data.
            list.Clear();
            foreach (var xx in fullist2)
            {
                list.Add(xx);
            }

        }
        public static void PadListWithZeroes(AsyncObservableCollection<KeyValuePair<DateTime, double>> list, int historicMinutes, DateTime startTime)
        {
            AsyncObservableCollection<KeyValuePair<DateTime, double>> fullist = new AsyncObservableCollection<KeyValuePair<DateTime, double>>();
            // The baseline is always 60 one-minute zeros, running from startTime minus 60 minutes
            // to startTime minus 1 minute.
            Helper.InitCollectionRetro(fullist, 60, startTime, 60, 0);

            foreach (var item in list)
            {
                if (item.Value > 0)
                {
                    fullist.Add(item);
                }
            }

            var fullist2 = fullist.OrderBy(x => x.Key).ToList();
            var newCol = new AsyncObservableCollection<KeyValuePair<DateTime, double>>();
            // Cleared item by item and refilled in place, so the same collection object stays
            // bound to its chart.
            ClearCollection(list);
            foreach (var xx in fullist2)
            {
                list.Add(xx);
            }


        }

        /// <summary>
        /// Only an empty list is changed. It gets zero points at min and max, so a chart still has
        /// a time range to draw.
        /// </summary>
        public static void StuffEmptyList(List<KeyValuePair<DateTime, double>> list, DateTime min, DateTime max)
        {
            if (list.Count == 0)
            {
                var newPoint = new KeyValuePair<DateTime, double>(min, 0);
                list.Add(newPoint);
                newPoint = new KeyValuePair<DateTime, double>(max, 0);
                list.Add(newPoint);
            }
        }

        /// <summary>
        /// For an empty collection, adds zero points at one hour ago and now, giving a one-hour
        /// range.
        /// </summary>
        public static void StuffEmptyList(AsyncObservableCollection<KeyValuePair<DateTime, double>> list)
        {
            if (list.Count == 0)
            {
                var newPoint = new KeyValuePair<DateTime, double>(DateTime.Now.AddHours(-1), 0);
                list.Add(newPoint);
                newPoint = new KeyValuePair<DateTime, double>(DateTime.Now, 0);
                list.Add(newPoint);
            }
        }

        /// <summary>
        /// Removes items from the end towards the front while holding a lock on the collection. The
        /// lock only keeps out code that locks the same object.
        /// </summary>
        public static void ClearCollection(AsyncObservableCollection<KeyValuePair<DateTime, double>> list)
        {
            lock (list)
            {
                for (int i = list.Count; i > 0; i--)
                {
                    list.RemoveAt(i - 1);
                }
            }
        }
        public static void ClearList<T>(List<T> list)
        {
            lock (list)
            {
                for (int i = list.Count; i > 0; i--)
                {
                    list.RemoveAt(i - 1);
                }
            }
        }

        /// <summary>
        /// Copies each key/value pair into a chart data point with the time as X and the value as
        /// Y.
        /// </summary>
        public static DataSeries<DateTime, double> ListToSeries(List<KeyValuePair<DateTime, double>> data)
        {
            return new DataSeries<DateTime, double>(data.Select(pt => new DataPoint<DateTime, double>(pt.Key, pt.Value)));
        }

        public static void AddWinStartup()
        {
            try
            {

                // Writes a per-user Run entry, so the program starts at that user's login. The
                // value is the executable path followed by the startminimized argument. Any
                // failure is logged and reported rather than thrown.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                string executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                key.SetValue("miniDBA", executablePath + " startminimized");
            }
            catch (Exception e)
            {
                logger.Error(priteZaCommon.Helper.GetFormattedExceptionString(e));
                App.EnqueueException(e, "AddWinStartup");
            }
        }

        public static void RemoveWinStartup()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                // The value is deleted only if it exists, so calling this when the entry was never
                // added does nothing.
                if (key.GetValue("miniDBA") != null)
                {
                    key.DeleteValue("miniDBA");

                }

            }
            catch (Exception e)
            {
                logger.Error(e);
                App.EnqueueException(e, "remove win startup");
            }
        }

        /// <summary>
        /// The running maximum starts at 0, so an empty or all-negative sequence gives 0. The input
        /// is copied to a list first, so it is read only once.
        /// </summary>
        public static double GetLargest(IEnumerable<KeyValuePair<DateTime, float>> list)
        {
            double largest = 0;

            List<KeyValuePair<DateTime, float>> tempData = list.ToList();
            foreach (var item in tempData)
            {
                if (item.Value > largest)
                    largest = item.Value;
            }
            return largest;
        }

        public static double GetLargest(IEnumerable<KeyValuePair<DateTime, long>> list)
        {
            double largest = 0;

            List<KeyValuePair<DateTime, long>> tempData = list.ToList();
            foreach (var item in tempData)
            {
                if (item.Value > largest)
                    largest = item.Value;
            }
            return largest;
        }

        /// <summary>
        /// Same as the float and long overloads, but a null sequence also returns 0 instead of
        /// throwing.
        /// </summary>
        public static double GetLargest(IEnumerable<KeyValuePair<DateTime, double>> list)

        {
            double largest = 0;
            if (list == null)
            {
                return largest;
            }
            List<KeyValuePair<DateTime, double>> tempData = list.ToList();
            foreach (var item in tempData)
            {
                if (item.Value > largest)
                    largest = item.Value;
            }
            return largest;
        }

        /// <summary>
        /// Returns the chosen path, or null if the dialog is cancelled.
        /// </summary>
        public static string GetLogFile()
        {
            string filename = null;
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.FileName = "Document"; // Default file name
            dlg.DefaultExt = ".mdblog"; // Default file extension
            dlg.Filter = "logs (.mdblog)|*.mdblog"; // Filter files by extension
            dlg.InitialDirectory = App.LocalAppDataFolder + "\\logs\\";
            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                filename = dlg.FileName;
            }
            return filename;
        }




        /// <summary>
        /// Returns the attribute of the server whose Name matches, or null when the XML is not
        /// loaded or nothing matches. Servers are visited in Name order and the search continues
        /// after a match, so with duplicate names the last one wins. A matched server without the
        /// attribute throws inside the try, which is logged and skipped.
        /// </summary>
        public static string ReadServersFileAttribute(string serverName, string attributeName)
        {
            string foundValue = null;
            if (App.ServersXMLFile != null)
            {
                var servers = from server in App.ServersXMLFile.Descendants("Server")
                              orderby
                             (string)server.Attribute("Name").Value
                              select server;
                foreach (var server in servers)
                {
                    try
                    {
                        if (server.Attribute("Name").Value == serverName)
                        {

                            foundValue = server.Attribute(attributeName).Value;

                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Reading conf.xml failed while reading a node - check the format of the xml.");
                        App.EnqueueException(e, "ReadServersFileAttribute");
                    }
                }
            }

            return foundValue;
        }



        /// <summary>
        /// Changes one attribute on the server identified by both Name and Type. SetAttributeValue
        /// adds the attribute if it is missing. Nothing happens if no server matches.
        /// </summary>
        public static void WriteServersFileAttribute(string serverName, string serverType, string attributeName, string value, bool saveService = true)
        {
            try
            {
                lock (_confFileLock)
                {
                    var theNode =

                        App.ServersXMLFile.Descendants("Server")
                                       .Where(xml2 => xml2.Attribute("Name").Value == serverName)
                                       .Where(xml2 => xml2.Attribute("Type").Value == serverType)
                                       .FirstOrDefault();

                    if (theNode != null)
                    {
                        theNode.SetAttributeValue(attributeName, value);

                        // When connected, the whole XML is pushed to the service, unless
                        // saveService is false, in which case the change stays in memory only.
                        // Otherwise it is saved to the path stored under "ServersFile" in the
                        // application properties.
                        if (App.IsConnectedToPriteZaService)
                        {
                            if (saveService)
                            {
                                App.Mw.SaveServersXmlToService();
                            }
                        }
                        else
                        {

                            App.ServersXMLFile.Save((string)Application.Current.Properties["ServersFile"]);
                        }
                    }


                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error setting interval in Servers.xml");
                App.EnqueueException(e, "Error setting interval in Servers.xml");
            }

        }

        /// <summary>
        /// The instance name is split into server and database names, and the server is looked up
        /// with type "azure". The attribute is then set on the matching Database element and saved
        /// in the same way as WriteServersFileAttribute.
        /// </summary>
        public static void SaveAzureDbAttribute(string instanceName, string attributeName, string value, bool saveService = true)
        {
            try
            {
                var ser = priteZaCommon.Helpers.TVIHelper.GetAzServerNameFromInstance(instanceName);
                var dbName = priteZaCommon.Helpers.TVIHelper.GetAzDbNameFromInstance(instanceName);
                var xml = App.ServersXMLFile;
                var theSer =
                        App.ServersXMLFile.Descendants("Server")
                                       .Where(xml2 => xml2.Attribute("Name").Value == ser)
                                       .Where(xml2 => xml2.Attribute("Type").Value == "azure")
                                       .FirstOrDefault();

                if (theSer != null)
                {
                    var dbsXml = theSer.Element("Databases");
                    // A server with no Databases element gets one containing a single entry for
                    // this database, filled with default refresh, maintenance-window and snooze
                    // values, so the lookup below can find it.
                    if (dbsXml == null)
                    {
                        var dbsNew = new XElement("Databases",
                            new XElement("Database",
                            new XAttribute("Name", dbName),
                            new XAttribute("RefreshInterval", 5),
                            new XAttribute("StoppedByUser", "False"),
                            new XAttribute("MaintWindowDailyStartTime", "23:00"),
                            new XAttribute("MaintWindowDailyDurationHours", "0"),
                            new XAttribute("MaintWindowWeeklyDay", "Sunday"),
                            new XAttribute("MaintWindowWeeklyStartTime", "16:00"),
                            new XAttribute("MaintWindowWeeklyDurationHours", "0"),
                            new XAttribute("AlertsSnoozeTime", "00010101000000")));
                        theSer.Add(dbsNew);

                    }
                    // Read again because dbsXml is still null after the element is created above.
                    dbsXml = theSer.Element("Databases");
                    var theDb = dbsXml.Descendants("Database")
                                       .Where(xml2 => xml2.Attribute("Name").Value == dbName)
                                       .FirstOrDefault();
                    if (theDb == null)
                    {
                        Console.WriteLine("HOW?");
                    }
                    // If the Databases element already exists but has no entry for this database,
                    // nothing is written or saved.
                    if (theDb != null)
                    {
                        Console.WriteLine(theDb.Name);
                        theDb.SetAttributeValue(attributeName, value);

                        if (App.IsConnectedToPriteZaService)
                        {
                            if (saveService)
                            {
                                App.Mw.SaveServersXmlToService();
                            }
                        }
                        else
                        {

                            App.ServersXMLFile.Save((string)Application.Current.Properties["ServersFile"]);
                        }
                    }

                }

            }
            catch (Exception e)
            {
                logger.Error(e, "Error setting interval in Servers.xml ");
                App.EnqueueException(e, "Error setting interval in Servers.xml");
            }
        }

        /// <summary>
        /// Binds the chart series to the collection, with X taken from each pair's Key and Y from
        /// its Value. The collection is locked before the series, so other code that takes both
        /// locks should use the same order.
        /// </summary>
        public static void SetBindableDataSeriesBindings<T>(BindableDataSeries bds, IEnumerable<KeyValuePair<DateTime, T>> col)
        {
            lock (col)
            {
                lock (bds)
                {
                    try
                    {
                        bds.ItemsSource = col;
                        bds.XValueBinding = new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath("Key") };
                        bds.YValueBinding = new System.Windows.Data.Binding { Path = new System.Windows.PropertyPath("Value") };

                    }
                    catch (Exception e)
                    {
                        logger.Error(priteZaCommon.Helper.GetFormattedExceptionString(e));
                        App.EnqueueException(e, "SetBindableDataSeriesBindings");
                    }
                }
            }
        }

        public static void UnSetBindableDataSeriesBindings(BindableDataSeries bds)
        {
            lock (bds)
            {
                try
                {
                    bds.ItemsSource = null;
                    bds.XValueBinding = null;
                    bds.YValueBinding = null;
                }
                catch (Exception e)
                {
                    logger.Error(priteZaCommon.Helper.GetFormattedExceptionString(e));
                    App.EnqueueException(e, "UnSetBindableDataSeriesBindings");
                }
            }
        }

        /// <summary>
        /// Turns a cumulative counter into a rate per second and stores the new reading in counter.
        /// While counter is 0, as on the first call, the result is 0. For example, counter 100, new
        /// "160" and sampleSeconds 5 give (160 - 100) / 5 = 12. A drop such as 160 to 50 gives 0
        /// when onlyPositiveReturns is true. Text that is not a number throws from double.Parse.
        /// </summary>
        public static double CalculateDiff(ref double counter, string newValue, int sampleSeconds = 1, bool onlyPositiveReturns = true)
        {
            double diff = 0;
            if (newValue == "" || newValue == null)
            {
                newValue = "0";
            }

            if (counter > 0)
            {
                diff = double.Parse(newValue) - counter;
            }
            counter = double.Parse(newValue);

            if (onlyPositiveReturns && diff < 0) { return 0; }

            return diff / sampleSeconds;
        }

        public static void AddValueToCollection(LinkedList<KeyValuePair<DateTime, double>> aoc, double yValue, DateTime time, int refreshIntervalSecs = 5)
        {
            try
            {
                // Staleness limit: for example, a 5-second interval and 20 points give 5 × 20 × 5
                // = 500 seconds before time. If the oldest point is older than that, or the list
                // is empty, the window is rebuilt as 20 zero points ending 5 seconds before time.
                var min = time.AddSeconds(refreshIntervalSecs * aoc.Count * -1 * 5);
                if (aoc.Count == 0 || aoc.First.Value.Key < min)
                {
                    Helper.InitCollectionRetro(aoc, 20, time, refreshIntervalSecs, 0);
                }
                // Removing the oldest point before appending keeps the window length constant, so
                // the chart always shows the same number of points.
                aoc.RemoveFirst();
                aoc.AddLast(new KeyValuePair<DateTime, double>(time, yValue));
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);

            }
        }

        /// <summary>
        /// Rolling-window update: drops the first item and appends the new one under a lock on the
        /// collection. The collection must already have items, such as from InitCollection, because
        /// RemoveAt(0) throws on an empty collection.
        /// </summary>
        public static void AddValueToCollection<T>(Collection<KeyValuePair<DateTime, T>> aoc, T yValue, DateTime time)
        {
            lock (aoc)
            {
                aoc.RemoveAt(0);
                aoc.Add(new KeyValuePair<DateTime, T>(time, yValue));
            }
        }

        /// <summary>
        /// Same rolling update for a List. An empty list throws in the same way.
        /// </summary>
        public static void AddValueToList<T>(List<KeyValuePair<DateTime, T>> aoc, T yValue, DateTime time)
        {
            lock (aoc)
            {
                aoc.RemoveAt(0);
                aoc.Add(new KeyValuePair<DateTime, T>(time, yValue));
            }
        }

        public static void AddValueToList(List<KeyValuePair<DateTime, int?>> aoc, int? yValue, DateTime time)
        {
            lock (aoc)
            {
                aoc.RemoveAt(0);
                aoc.Add(new KeyValuePair<DateTime, int?>(time, yValue));
            }
        }

        /// <summary>
        /// Appends dataPoints copies of one value, all with the same timestamp dt, without clearing
        /// first.
        /// </summary>
        public static void InitCollection<T>(Collection<KeyValuePair<DateTime, T>> coll, int dataPoints, DateTime dt, T initValue)
        {
            for (int i = 0; i < dataPoints; i++)
                coll.Add(new KeyValuePair<DateTime, T>(dt, initValue));
        }

        /// <summary>
        /// Replaces the contents with evenly spaced points ending one interval before dt. For
        /// example, 20 points at 5 seconds run from dt minus 100 s to dt minus 5 s.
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
        /// Generic version for Collection. It also clears first, but it takes no lock.
        /// </summary>
        public static void InitCollectionRetro<T>(Collection<KeyValuePair<DateTime, T>> coll, int dataPoints, DateTime dt, int refreshInterval, T initValue)
        {
            DateTime t = dt.AddSeconds(-dataPoints * refreshInterval);
            coll.Clear();
            for (int i = 0; i < dataPoints; i++)
            {
                coll.Add(new KeyValuePair<DateTime, T>(t, initValue));
                t = t.AddSeconds(refreshInterval);
            }
        }

        /// <summary>
        /// Uses the same spacing as InitCollectionRetro but does not clear, so the new points are
        /// added after any existing items.
        /// </summary>
        public static void InitListRetro<T>(List<KeyValuePair<DateTime, T>> coll, int dataPoints, DateTime dt, int refreshInterval, T initValue = default)
        {
            DateTime t = dt.AddSeconds(-dataPoints * refreshInterval);
            for (int i = 0; i < dataPoints; i++)
            {
                coll.Add(new KeyValuePair<DateTime, T>(t, initValue));
                t = t.AddSeconds(refreshInterval);
            }
        }

        /// <summary>
        /// Builds a text block for one table: a $table("name", "id") header, then one $pk, $fk or
        /// $column("name"): type line per column, inside braces. A column that is both a primary
        /// key and a foreign key is written as pk.
        /// </summary>
        public static string GetPlantTable(TableSchema t)
        {
            var  newStr = $"\n$table(\"{t.Name}\", \"{t.Id}\") ";

            newStr += $"{{ \n";
            foreach (var col in t.Columns)
            {
                var type = "column";
                if (col.IsPk)
                {
                    type = "pk";
                }
                // A column counts as a foreign key when the table's foreign-key list has an entry
                // whose FK_Column and FK_Table equal this column's name and table.
                if (t.ForeignKeys.FirstOrDefault(x => x.FK_Column == col.Column_Name && x.FK_Table == col.Table_Name) != null)
                {
                    if (type != "pk")
                    {
                        type = "fk";
                    }
                }
                newStr +=
                $"${type}(\"{col.Column_Name}\"): {col.Full_Data_Type} \n";
            }
            newStr += $"}} ";

            return newStr;
        }


        public static string ProtectPw(string password)
        {
            try
            {
                //Encrypt the data using DataProtectionScope.CurrentUser. The result can be decrypted
                //only by the same current user.
                UnicodeEncoding ByteConverter = new UnicodeEncoding();
                // The password is encoded as UTF-16 bytes. UnprotectPw must decode with the same
                // encoding, or the text it returns will be wrong.
                byte[] secret = ByteConverter.GetBytes(password);
                // The encrypted bytes are Base64-encoded so they can be stored as text, such as in
                // an XML attribute. Only a CryptographicException is caught, so a null password
                // throws to the caller.
                string encoded = Convert.ToBase64String(ProtectedData.Protect(secret, _aditionalEntropy, DataProtectionScope.CurrentUser));
                return encoded;
            }
            catch (CryptographicException e)
            {
                logger.Error(priteZaCommon.Helper.GetFormattedExceptionString(e));
                App.EnqueueException(e, "ProtectPw");
                return null;
            }
        }

        public static string UnprotectPw(string encryptedPassword)
        {
            try
            {
                UnicodeEncoding ByteConverter = new UnicodeEncoding();
                // Expects the Base64 text produced by ProtectPw. Invalid Base64 throws a
                // FormatException, which is not caught here.
                byte[] encodedBytes = Convert.FromBase64String(encryptedPassword);
                //Decrypt the data using DataProtectionScope.CurrentUser.
                string result = ByteConverter.GetString(ProtectedData.Unprotect(encodedBytes, _aditionalEntropy, DataProtectionScope.CurrentUser));
                return result;
            }
            catch (CryptographicException e)
            {
                logger.Error(e);
                App.EnqueueException(e, "UnprotectPw");
                // Decryption fails with a CryptographicException when the data was protected under
                // a different Windows user or with different entropy. That failure is logged,
                // reported and returned as null.
                return null;
            }
        }
    }
}
