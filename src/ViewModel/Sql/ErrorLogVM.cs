/*
 * Reads a SQL Server instance's error log for a tree-view node, getting the archive list and
 * archive contents either from the service proxy or straight from the server, while the per-minute
 * polling always queries the server directly. One BackgroundWorker is shared: without the service
 * it first looks up the log folder, and after that each GetPrevMinuteLogEntries call runs a read
 * of the previous minute. That read is guarded by a one-slot semaphore that the caller takes and
 * the worker releases. Polled rows become ErrorLogEntry items, and when trace flag 1222 is on,
 * each "deadlock-list" entry is joined with its related lines into a Deadlock on the server model.
 * CallXpReadErrorLog times every direct read, keeps its error text and updates the App-wide
 * counters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Sql
{
    public class ErrorLogVM : TreeViewItemVM
    {
        private string _errorLogAccessibleLabel;
        /// <summary>
        /// Shared by every direct read; after a call it holds that read's duration, which the
        /// polling read compares with App.LongestPrevMinuteErrorLogRead.
        /// </summary>
        private readonly Stopwatch _stopWatch = new Stopwatch();
        private string _controlTitle;
        private string _queryTopErrorLogEntries;

        /// <summary>
        /// Error text of the most recent direct read, empty after a success;
        /// GetErrorLogContentFromSql copies it into ErrorLogAccessibleLabel.
        /// </summary>
        private string _logReadError=string.Empty;
        private bool _suppressDllMessages;
        /// <summary>
        /// One slot guards CurrentMinuteErrorLogDt; it is public so code outside this class can
        /// hold it while reading the table.
        /// </summary>
        public readonly SemaphoreSlim CurrentMinuteErrorLogDtLock = new SemaphoreSlim(1, 1);
        public DataTable CurrentMinuteErrorLogDt;

        private bool _IsBusy;

        public bool HasRefreshed;
        public SqlServerVMDt SqlServerVm;
        public DataTable ErrorLog;
        /// <summary>
        /// Maps archive number to the date text shown for it; RefreshLogList clears and refills it.
        /// </summary>
        public Dictionary<int, string> ErrorLogs;
        private BackgroundWorker bgwReadErrorLog;
        /// <summary>
        /// Replaced by each content read, so it only ever holds the result of the latest
        /// RefreshData or GetErrorLogContentFromSql call.
        /// </summary>
        public ErrorLogResponse ErrorLogData = new ErrorLogResponse();
        private string _errorFileFolder;
        public bool ErrorLogAccessible { get; set; }

        public bool SuppressDllMessages
        {
            get
            {
                return _suppressDllMessages;
            }

            set
            {
                if (_suppressDllMessages == value)
                    return;

                _suppressDllMessages = value;
                OnPropertyChanged("SuppressDllMessages");
            }
        }

        public bool IsBusy
        {
            get { return _IsBusy; }
            set
            {
                if (_IsBusy == value)
                    return;

                _IsBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public SqlServer SqlServer { get; set; }

        public string ControlTitle
        {
            get { return _controlTitle; }
        }

        public string ErrorFileFolder
        {
            get { return _errorFileFolder; }
            set
            {
                if (_errorFileFolder == value)
                    return;

                _errorFileFolder = value;
                OnPropertyChanged("ErrorFileFolder");
            }
        }

        public string ErrorLogAccessibleLabel {
            get => _errorLogAccessibleLabel;
            set {
                if (_errorLogAccessibleLabel == value)
                    return;

                _errorLogAccessibleLabel = value;
                OnPropertyChanged("ErrorLogAccessibleLabel");
            }
        }

        /// <summary>
        /// Only the base is set up here; the server, tables, dictionary and worker stay null.
        /// </summary>
        public ErrorLogVM() : base(null, true, null, null, false) { }

        public ErrorLogVM(SqlServerVMDt sqlServerVm)
            : base(null, true, "Images\\report_exclamation.png", "Images\\Greyed\\report_exclamation.png", App.IsLiteModeEnabled)
        {
            SqlServerVm = sqlServerVm;
            SqlServer = sqlServerVm.ServerModel;

            // The title is taken once here and again in RefreshLogList, so a later change to
            // DisplayName shows only after a refresh.
            _controlTitle = SqlServer.DisplayName;

            ErrorLogs = new Dictionary<int, string>();
            ErrorLog = new DataTable();
            CurrentMinuteErrorLogDt = new DataTable();
            
            ErrorLog.Columns.Add("logdate", typeof(string));
            ErrorLog.Columns.Add("processinfo", typeof(string));
            ErrorLog.Columns.Add("text", typeof(string));

            // "?" stays until the folder lookup finds a row, and it stays for good when connected
            // to the service, since no lookup runs then.
            ErrorFileFolder = "?";

            ErrorLogAccessible = true;
            HasRefreshed = false;
            SuppressDllMessages = true;

            XpReadErrorLogAccessible = "";

            // The same worker is reused for both jobs: when not connected to the service it starts
            // the one-off log-folder lookup, which hands the worker over to bgwReadErrorLog_DoWork
            // once it runs; GetPrevMinuteLogEntries then starts that on each tick.
            bgwReadErrorLog = new BackgroundWorker {WorkerSupportsCancellation = true};
            if (!App.IsConnectedToPriteZaService)
            {
                bgwReadErrorLog.DoWork += bgwReadErrorLogForLogFolder_DoWork;
                bgwReadErrorLog.RunWorkerAsync();
            }
            else
            {
                bgwReadErrorLog.DoWork += bgwReadErrorLog_DoWork;
            }
        }

        public override void Dispose()
        {
            SqlServerVm = null;
            SqlServer = null;
            bgwReadErrorLog.Dispose();
            bgwReadErrorLog = null;
            base.Dispose();
        }

        /// <summary>
        /// Opens a fresh MARS-enabled connection per call and lets the helper fill dt and return an
        /// error text. reUseConnection does not change anything here.
        /// </summary>
        private void CallXpReadErrorLog(DataTable dt, string sql, bool reUseConnection = false)
        {
            using (var connection = new SqlConnection(SqlServer.ConnectionString + ";MultipleActiveResultSets=true;"))
            {
                _stopWatch.Reset();
                _stopWatch.Start();
                _logReadError = Helper.QueryXpReadErrorLog(dt, sql, SqlServer.ConnectionString, connection);
                _stopWatch.Stop();

                //log perfmonish info 
                if (_logReadError.ToUpper().Contains("FIND STORED")) _logReadError = "Missing permission XP_READERRORLOG";
                // Every direct read is counted here, including the folder lookup and full-archive
                // reads, not only the per-minute poll. An empty message counts as success, any
                // text containing "timeout" in any case counts as a timeout, and all else counts
                // as a failure, including the rewritten permission message.
                if (string.IsNullOrEmpty(_logReadError)) App.SuccessfulPrevMinErrorLogReads += 1;
                else if (_logReadError.ToUpper().Contains("TIMEOUT")) App.PrevMinErrorLogTimeouts += 1;
                else App.FailedPrevMinErrorLogReads += 1;
                // Logging is separate from counting, so a message can be counted as failed and
                // also logged at info or error level depending on the words it contains.
                if (_logReadError.ToUpper().Contains("EXECUTE")) _logger.Info(_logReadError);
                if (_logReadError.ToUpper().Contains("UNEXPECTED")) _logger.Error(_logReadError);

            }
        }

        ///<summary>
        /// Works with regular servers only(not in the cloud)
        ///</summary>
        private void bgwReadErrorLogForLogFolder_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker has already read its handlers for this run, so the swap is safe here.
            ((BackgroundWorker)sender).DoWork -= bgwReadErrorLogForLogFolder_DoWork;
            ((BackgroundWorker)sender).DoWork += bgwReadErrorLog_DoWork;

            // Archive 0 of log type 1 is filtered to the line that names the log file. Only the
            // first matching row is used.
            string sqlQueryToGetCurrentErrorLogFile =
                "EXEC xp_readerrorlog 0, 1, N'Logging SQL Server messages'";

            var dtCurrentLogFile = new DataTable();
            CallXpReadErrorLog(dtCurrentLogFile, sqlQueryToGetCurrentErrorLogFile);

            // With no rows the folder stays "?".
            if (dtCurrentLogFile.Rows.Count > 0)
            {
                string textString = dtCurrentLogFile.Rows[0].Field<string>(2);
                int position = textString.IndexOf("'");
                // Takes the text after the first quote and drops the last two characters. For
                // example, the text x 'ab'. has length 7 and its quote at index 2, so Substring(3,
                // 7-2-3) gives ab.
                ErrorFileFolder = textString.Substring(position + 1, textString.Length - position - 3);
                Debug.WriteLine("ErrorFileFolder: " + ErrorFileFolder);
            }
        }

        private void bgwReadErrorLog_DoWork(object sender, DoWorkEventArgs e)
        {
            // The window is the minute before the server's current time, sorted newest first. Rows
            // whose text starts with Using 'db are dropped. Lock waits are capped at 8 seconds,
            // against 2 minutes for the full-archive read.
            var query =
                $@" SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED  
                SET LOCK_TIMEOUT 8000
                
                declare @start datetime 
                set @start = dateadd(MINUTE, -1, getdate())
                print @start
                declare @end datetime
                set @end = getdate()

                DECLARE @a TABLE(logdate datetime, processinfo nvarchar(300), [text] nvarchar(4000))                
                INSERT @a EXEC xp_readerrorlog 0,  1, null, null, @start, @end, N'desc'
                
                SELECT ISNULL(logdate,GETDATE()), processinfo, [text] FROM @a
                WHERE [text] not like 'Using ''db%'
                ORDER BY logdate DESC
                ";  // N'DESC' ascending = 'asc'

            try
            {
                // GetPrevMinuteLogEntries took the lock for this read, so CurrentMinuteErrorLogDt is
                // filled and read only while it is held; the finally block releases it, including
                // on the early returns below.
                // XpReadErrorLogAccessible starts as "", so polling runs until that text mentions a
                // permission problem, after which it never retries.
                if (XpReadErrorLogAccessible.ToUpper().Contains("PERMISSION")) return; //--no access , no need to retry
                CurrentMinuteErrorLogDt.Clear();
                // Clearing first means the table only ever holds the latest minute; a failed read
                // leaves it empty.
                CallXpReadErrorLog(CurrentMinuteErrorLogDt, query, true);
                //set longest  time

                if (_stopWatch.Elapsed > App.LongestPrevMinuteErrorLogRead)
                {
                    App.LongestPrevMinuteErrorLogRead = _stopWatch.Elapsed;
                    // The row count is recorded only when this read sets a new duration record, so
                    // it is the count of the slowest read rather than the largest count seen.
                    if (CurrentMinuteErrorLogDt != null && CurrentMinuteErrorLogDt.Rows.Count > 0) App.MostRowsInPrevMinErrorLog = CurrentMinuteErrorLogDt.Rows.Count;
                }

                List<ErrorLogEntry> rows = new List<ErrorLogEntry>();
                foreach (var dataRow in CurrentMinuteErrorLogDt.Rows)
                {
                    var row = (DataRow) dataRow;
                    ErrorLogEntry el = new ErrorLogEntry
                    {
                        Logdate = row.Field<DateTime>(0),
                        ProcessInfo = row.Field<string>(1),
                        Text = row.Field<string>(2)
                    };

                    rows.Add(el);
                }

                //check if there are latest deadlock items
                if (SqlServer == null) return; 

                
                if (SqlServer.HasTraceFlag1222 && SqlServerVm.DeadlocksVm != null)
                {
                    //add deadlocks to the server model
                    var eventDls = from x in rows where x.Text == "deadlock-list" select x;
                    foreach (var eventdl in eventDls)
                    {
                        DateTime logdate = eventdl.Logdate;
                        string processInfo = eventdl.ProcessInfo;

                        // Each related line is added on a new line. For processinfo spid5s with
                        // lines a and b, the graph becomes "Spid: spid5s\n\na\nb".
                        string graphString = "Spid: " + processInfo + "\n";

                        var eventDl = Helper.GetErrorLogEventEntries(rows, logdate, processInfo);
                        foreach (var logitem in eventDl)
                        {
                            graphString += "\n" + logitem.Text;
                            Debug.WriteLine(logitem.Text);
                        }

                        var dl = new Deadlock {Time = logdate, Graph = graphString};
                        SqlServer.Deadlocks.AddExistingDeadlock(dl);

                    }
                }

            }
            catch (Exception x)
            {
                _logger.Error(x);
            }
            finally
            {
                CurrentMinuteErrorLogDtLock.Release();
            }

        }

        /// <summary>
        /// Each call starts at most one read, and only when the worker is idle and the lock is
        /// free; Wait(0) returns at once instead of blocking.
        /// </summary>
        public void GetPrevMinuteLogEntries()
        {
            // A still-running read (or a trigger test holding the table) is not queued behind; this
            // tick's read is skipped and cancellation is requested. A started read holds the lock
            // from here, so the triggers tested after this call wait for its rows.
            if (!bgwReadErrorLog.IsBusy && CurrentMinuteErrorLogDtLock.Wait(0))
                bgwReadErrorLog.RunWorkerAsync();
            else
            {
                Debug.WriteLine("GetPrevMinuteLogEntries bgw still BUSY after 1 min");
                _logger.Info("GetPrevMinuteLogEntries bgw still BUSY after 1 min");
                bgwReadErrorLog.CancelAsync();
            }
        }

        public void RefreshLogList()
        {
            _controlTitle = SqlServer.DisplayName;
            ErrorLogs.Clear();

                // Used only to report the elapsed time to App.AddOperationTime at the end.
                var start = DateTime.Now;

                IOrderedEnumerable<KeyValuePair<int, string>> sortedDict;

                if (App.IsConnectedToPriteZaService)
                {
                    var logFiles = App.PriteZaServerProxy.Service.RequestErrorLogs(SqlServer.Name);
                    foreach (var file in logFiles)
                    {
                        // The archive text is parsed as an int key, and Dictionary.Add throws if
                        // the same archive number comes twice.
                        ErrorLogs.Add(int.Parse(file.Archive), file.Date);
                    }
                }
                else
                {
                    //get all error log archives , added column 'size' to sp_enumerrorlogs in sql 2012 or greater  
                    string enumerrorlogs = "exec master.dbo.sp_enumerrorlogs";

                    using (SqlConnection conn = new SqlConnection(SqlServer.ConnectionString))
                    {
                        DataTable dt = new DataTable();
                        try
                        {
                            conn.Open();
                            var da = new SqlDataAdapter {SelectCommand = new SqlCommand(enumerrorlogs, conn)};
                            da.Fill(dt);
                            
                            foreach (DataRow row in dt.Rows)
                            {
                                // The first two columns are used as archive number and date,
                                // whatever other columns the server returns.
                                ErrorLogs.Add(int.Parse(row[0].ToString()), row[1].ToString());
                            }
                        }
                        catch (SqlException x)
                        {
                            Debug.WriteLine(x.Message);
                            // Rows added before the SqlException stay in the dictionary. Only
                            // SqlException is caught here, so a parse failure or a repeated key
                            // leaves the method.
                            ErrorLogs.Add(0, "sp_enumerrorlogs unreadable - default log only");
                        }
                        finally
                        {
                            conn.Close();
                        }
                    }
                }

                //sort listbox items
                sortedDict =
                    from entry in ErrorLogs orderby entry.Key ascending select entry;
                // The dictionary is rebuilt from the key-sorted sequence, so its entries were
                // inserted in ascending archive order.
                ErrorLogs = sortedDict.ToDictionary(keyItem => keyItem.Key, valueItem => valueItem.Value);

                App.AddOperationTime("ErrorLogList", start);
        }

        public ErrorLogResponse GetErrorLogContentFromSql(string searchString, int archiveNumber, bool suppressDllMessages)
        {
            ErrorLogData = new ErrorLogResponse();
            List<ErrorLogEntry> errors = new List<ErrorLogEntry>();
            // Doubling single quotes lets the search text sit inside the N'...' literal; for
            // example O'Neil becomes O''Neil. A null search string passes null, which
            // string.Format writes as an empty string, giving N''.
            var escapedSearchString = searchString?.Replace("'", "''");

            // read the entries of the last year
            var queryAddendumDateTime = @"declare @start datetime 
set @start = dateadd(YEAR, -1, getdate())
print @start
declare @end datetime
set @end = getdate()
";

                // The two queries differ only in the suppress filter, which drops rows whose text
                // starts with Using 'db. In both, the ORDER BY is commented out, so rows keep the
                // order the procedure returns.
                if (suppressDllMessages)
                {
                    _queryTopErrorLogEntries = queryAddendumDateTime + string.Format(@" SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED  
                SET LOCK_TIMEOUT 120000

                DECLARE @a TABLE(logdate datetime, processinfo nvarchar(300), [text] nvarchar(4000))                
                INSERT @a EXEC xp_readerrorlog {0},  1, N'{1}', null, @start, @end, null
                
                SELECT ISNULL(logdate,GETDATE()), processinfo, [text] FROM @a
                WHERE [text] not like 'Using ''db%'
                --ORDER BY logdate DESC", archiveNumber, escapedSearchString);
                }
                else
                {
                    _queryTopErrorLogEntries = queryAddendumDateTime + string.Format(@" SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED  
                SET LOCK_TIMEOUT 120000

                DECLARE @a TABLE(logdate datetime, processinfo nvarchar(300), text nvarchar(4000))                
                INSERT @a EXEC xp_readerrorlog {0},  1, N'{1}', null, @start, @end, null
                SELECT ISNULL(logdate,GETDATE()), processinfo, text FROM @a
                --ORDER BY logdate DESC", archiveNumber, escapedSearchString);
                }
            
            var topErrorLogEntries = new DataTable();
            
            CallXpReadErrorLog(topErrorLogEntries, _queryTopErrorLogEntries);
            // After a successful read this sets the label to empty text, clearing any earlier
            // error.
            ErrorLogAccessibleLabel = _logReadError;

            foreach (DataRow row in topErrorLogEntries.Rows)
            {
                try
                {
                    ErrorLogEntry el = new ErrorLogEntry();
                    // logdate cannot be null thanks to ISNULL. A row that still fails to convert
                    // is logged and skipped, so the other rows are kept.
                    el.Logdate = row.Field<DateTime>(0);
                    el.ProcessInfo = row[1].ToString();
                    el.Text = row[2].ToString();
                    errors.Add(el);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }
            ErrorLogData.Errors = errors;
            return ErrorLogData;
        } //eof get error list


        public void RefreshData(string searchString, int archiveNumber)
        {
            IsBusy = true;

            try
            {
                var start = DateTime.Now;
 
                // A new table with three string columns replaces the old one on each refresh,
                // while the entries themselves are stored in ErrorLogData.
                ErrorLog = new DataTable();
                ErrorLog.Columns.Add("logdate", typeof(string));
                ErrorLog.Columns.Add("processinfo", typeof(string));
                ErrorLog.Columns.Add("text", typeof(string));

                ErrorLogAccessible = true;
                ErrorLogAccessibleLabel = "";


                
                    if (App.IsConnectedToPriteZaService)
                    {

                        var logReq = new ErrorLogRequest();
                        logReq.ArchiveNumber = archiveNumber;
                        logReq.SearchString = searchString;
                        logReq.ServerName = SqlServer.Name;
                        logReq.SuppressDlls = SuppressDllMessages;

                        // The proxy timeout is raised to 20 minutes for this one request and then
                        // set back to 1 minute.
                        App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 20, 0));
                        ErrorLogData = App.PriteZaServerProxy.Service.RequestErrorLog(logReq);
                        App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
                        if (!string.IsNullOrEmpty(ErrorLogData.ErrorMessage))
                        {
                            ErrorLogAccessibleLabel = ErrorLogData.ErrorMessage;
                        }
                    }
                    else
                    {
                        // The return value is not needed; the method stores its result in
                        // ErrorLogData itself.
                        GetErrorLogContentFromSql(searchString, archiveNumber, SuppressDllMessages); 
                    }
                    // In the SQL path a failed read does not throw here, so HasRefreshed becomes
                    // true and the error shows through ErrorLogAccessibleLabel.
                    HasRefreshed = true;
                    App.AddOperationTime("ErrorLog", start);

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            // All exceptions are caught above, so the busy flag returns to false after a failed
            // refresh as well.
            IsBusy = false;
        }

        public string XpReadErrorLogAccessible { get; set; }

        /// <summary>
        /// Has no child items to load; with no await inside, the returned task is already complete.
        /// </summary>
        public override async Task CallLoadChildren()
        {
            //nothing here
        }
    }
}
