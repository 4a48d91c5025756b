/*
 * Backs a database's transaction-log tree node. It mirrors the log file's properties, keeps time
 * series of log-file and drive write activity, and can fetch recent log records. The constructor
 * finds related sibling nodes, builds the log query and subscribes to the database's DataRefreshed
 * event. Each refresh while the node is selected finds the database's LOG file among the server's
 * files and copies its properties. It then appends samples and works out the log's share of its
 * drive's writes. RefreshLogContents fetches log records through the remote service or, locally,
 * runs the query and maps each row into a TranLogEntry.
 */
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using static priteZaCommon.Helper;
using static priteZaCommon.SqlDataAccess;

namespace quateRo.ViewModel.Sql
{
    public class TranLogVM : TreeViewItemVM
    {
        /// <summary>
        /// The last FilesVM among the parent database node's children, or null if there is none. It
        /// is looked up only in the constructor.
        /// </summary>
        private FilesVM RelatedFilesVM;
        /// <summary>
        /// The last SqlServerIOVM among the server node's children. In service mode, drive
        /// statistics are gathered only once this has been found.
        /// </summary>
        private SqlServerIOVM RelatedSqlServerIOVM;
        public Queue<KeyValuePair<DateTime, float>> ListReads;
        public Queue<KeyValuePair<DateTime, float>> ListWrites;
        public Queue<KeyValuePair<DateTime, float>> ListReadStalls;
        public SqlDb SqlDb { get; set; }
        public SqlDbVM ParentSqlDbVM;

        /// <summary>
        /// The drive series are created on the first refresh while the node is selected, so they
        /// are null until then.
        /// </summary>
        private LinkedList<KeyValuePair<DateTime, double>> _listDriveWriteOpsSec;
        private LinkedList<KeyValuePair<DateTime, double>> _listDriveWriteAvgWriteLatency;
        /// <summary>
        /// The file series are created in the constructor.
        /// </summary>
        private LinkedList<KeyValuePair<DateTime, double>> _listFileWriteOpsSec;
        private LinkedList<KeyValuePair<DateTime, double>> _listWriteStalls;

        /// <summary>
        /// The perfmon drive entry matched in local mode; never set in service mode.
        /// </summary>
        public LogicalDriveCounterInfo LogDrive;

        public LinkedList<KeyValuePair<DateTime, double>> ListDriveWriteOpsSec
        {
            get => _listDriveWriteOpsSec;
            set
            {
                if (_listDriveWriteOpsSec == value) return;
                _listDriveWriteOpsSec = value;

            }
        }

        public LinkedList<KeyValuePair<DateTime, double>> ListDriveWriteAvgWriteLatency
        {
            get => _listDriveWriteAvgWriteLatency;
            set
            {
                if (_listDriveWriteAvgWriteLatency == value) return;
                _listDriveWriteAvgWriteLatency = value;

            }
        }

        public LinkedList<KeyValuePair<DateTime, double>> ListFileWriteOpsSec
        {
            get => _listFileWriteOpsSec;
            set
            {
                if (_listFileWriteOpsSec == value) return;
                _listFileWriteOpsSec = value;

            }
        }

        public LinkedList<KeyValuePair<DateTime, double>> ListWriteStalls
        {
            get => _listWriteStalls;
            set
            {
                if (_listWriteStalls == value) return;
                _listWriteStalls = value;

            }
        }

        private string _controlTitle;

        public string ControlTitle => _controlTitle;

        private string _queryTopTranLogEntries;

        /// <summary>
        /// RefreshLogContents either replaces this with the service result or clears and refills it
        /// from TranLog.
        /// </summary>
        public List<TranLogEntry> ListTranLogEntries;
        public bool HasLogContentsRefreshed;
        /// <summary>
        /// Raw result of the local log query. Its column names come from the aliases in the query
        /// built by PopulateSqlQueries.
        /// </summary>
        public DataTable TranLog;
        public File CurrentLogFile;
        private string _filePath;

        public string FilePath
        {
            get => _filePath;
            set
            {
                if (_filePath == value) return;
                _filePath = value;
                OnPropertyChanged("FilePath");
            }
        }

        private string _state;

        public string State
        {
            get => _state;
            set
            {
                if (_state == value) return;
                _state = value;
                OnPropertyChanged("State");
            }
        }

        private string _size;

        public string Size
        {
            get => _size;
            set
            {
                if (_size == value) return;
                _size = value;
                OnPropertyChanged("Size");
            }
        }

        private string _pcUsed;

        public string PcUsed
        {
            get => _pcUsed;
            set
            {
                if (_pcUsed == value) return;
                _pcUsed = value;
                OnPropertyChanged("PcUsed");
            }
        }

        private string _maxSize;

        public string MaxSize
        {
            get => _maxSize;
            set
            {
                if (_maxSize == value) return;
                _maxSize = value;
                OnPropertyChanged("MaxSize");
            }
        }

        private string _growth;

        public string Growth
        {
            get => _growth;
            set
            {
                if (_growth == value) return;
                _growth = value;
                OnPropertyChanged("Growth");
            }
        }


        private string _avgReadStalls;

        public string AvgReadStalls
        {
            get => _avgReadStalls;
            set
            {
                if (_avgReadStalls == value) return;
                _avgReadStalls = value;
                OnPropertyChanged("AvgReadStalls");
            }
        }

        private string _avgWriteStalls;

        public string AvgWriteStalls
        {
            get => _avgWriteStalls;
            set
            {
                if (_avgWriteStalls == value) return;
                _avgWriteStalls = value;
                OnPropertyChanged("AvgWriteStalls");
            }
        }


        private string _pcWritesFileOfDrive;

        public string PcWritesFileOfDrive
        {
            get => _pcWritesFileOfDrive;
            set
            {
                if (_pcWritesFileOfDrive == value) return;
                _pcWritesFileOfDrive = value;
                OnPropertyChanged("PcWritesFileOfDrive");
            }
        }

        /// <summary>
        /// Number of LOG files on the same drive apart from this database's own, set on each
        /// refresh.
        /// </summary>
        int _otherLogsOnDrive = 0;
        public int OtherLogsOnDrive
        {
            get => _otherLogsOnDrive;
            set
            {
                if (_otherLogsOnDrive == value) return;
                _otherLogsOnDrive = value;
                OnPropertyChanged("OtherLogsOnDrive");
            }
        }
        float _fileReadsSec = 0;
        float _fileWritesSec = 0;
        /// <summary>
        /// Drive of the current log file. It keeps its last value when the file reports none, and
        /// is matched against drive counters with or without a trailing colon.
        /// </summary>
        private string _drive = "";
        /// <summary>
        /// RelatedFilesVM is searched for only here, so a FilesVM added to the parent later is not
        /// picked up. The IO node lookup, in contrast, is retried during service-mode refreshes.
        /// </summary>
        public TranLogVM(SqlDb sqlDb, SqlDbVM sqlDbVM) : base(null, true,
            "Images\\report.png", "Images\\Greyed\\report_grey.png", App.IsLiteModeEnabled)
        {
            SqlDb = sqlDb;
            ParentSqlDbVM = sqlDbVM;

            foreach (var item in ParentSqlDbVM.Children)
            {
                if (item is FilesVM)
                    RelatedFilesVM = (FilesVM)item;
            }
            SetRelatedSqlServerIOVM();
            _controlTitle = sqlDb.Name + " > Transaction Log";

            TranLog = new DataTable();
            ListTranLogEntries = new List<TranLogEntry>();
            HasLogContentsRefreshed = false;

            PopulateSqlQueries();

            // set data objects:
            ListFileWriteOpsSec = new LinkedList<KeyValuePair<DateTime, double>>();
            // Both file series are set up the same way as the drive series later, from the server
            // model's data-point count and refresh interval.
            InitCollectionRetro(ListFileWriteOpsSec, ParentSqlDbVM.ParentSqlServerVM.ServerModel.CollectionDataPoints, DateTime.Now, ParentSqlDbVM.ParentSqlServerVM.ServerModel.RefreshIntervalSecs, 0);
            ListWriteStalls = new LinkedList<KeyValuePair<DateTime, double>>();
            InitCollectionRetro(ListWriteStalls, ParentSqlDbVM.ParentSqlServerVM.ServerModel.CollectionDataPoints, DateTime.Now, ParentSqlDbVM.ParentSqlServerVM.ServerModel.RefreshIntervalSecs, 0);


            // bind to refresh event
            SqlDb.DataRefreshed += SqlDbDataRefreshed;
        }

        /// <summary>
        /// Only unsubscribes from the database; nothing else is released.
        /// </summary>
        public override void Dispose()
        {
            SqlDb.DataRefreshed -= SqlDbDataRefreshed;
        }

        /// <summary>
        /// An unselected node skips all work, so the series only grow while the node is selected.
        /// </summary>
        private void SqlDbDataRefreshed(object sender, System.EventArgs e)
        {
            if (!this.IsSelected) return;

            if (this.ListDriveWriteOpsSec == null)
            {
                ListDriveWriteOpsSec = new LinkedList<KeyValuePair<DateTime, double>>();
                InitCollectionRetro(ListDriveWriteOpsSec, ParentSqlDbVM.ParentSqlServerVM.ServerModel.CollectionDataPoints, DateTime.Now, ParentSqlDbVM.ParentSqlServerVM.ServerModel.RefreshIntervalSecs, 0);
                ListDriveWriteAvgWriteLatency = new LinkedList<KeyValuePair<DateTime, double>>();
                InitCollectionRetro(ListDriveWriteAvgWriteLatency, ParentSqlDbVM.ParentSqlServerVM.ServerModel.CollectionDataPoints, DateTime.Now, ParentSqlDbVM.ParentSqlServerVM.ServerModel.RefreshIntervalSecs, 0);
            }
            try
            {
                // set log file properties
                foreach (File file in this.SqlDb.ParentSqlServer.Files)
                {
                    if (file.DatabaseName == this.SqlDb.Name && file.TypeDesc == "LOG")
                    {
                        CurrentLogFile = file;
                        if (!String.IsNullOrEmpty(file.PhysicalName))
                            FilePath = file.PhysicalName;
                        if (!String.IsNullOrEmpty(file.Growth))
                            Growth = file.Growth;
                        if (!String.IsNullOrEmpty(file.MaxSize))
                            MaxSize = file.MaxSize;
                        if (!String.IsNullOrEmpty(file.StateDesc))
                            State = file.StateDesc;
                        if (file.SizeMb > 0)
                            Size = file.SizeMb.ToString() + "Mb";
                        AvgReadStalls = file.AvgReadStallMs.ToString();
                        AvgWriteStalls = file.AvgWriteStallMs.ToString();
                        if (!String.IsNullOrEmpty(file.Drive))
                            _drive = file.Drive;
                        // The write rate, read rate and read series are taken only when the file
                        // has a physical name; otherwise the previous values stay.
                        if (!String.IsNullOrEmpty(file.PhysicalName))
                            _fileWritesSec = file.NumOfWritesChange;
                        if (!String.IsNullOrEmpty(file.PhysicalName))
                            _fileReadsSec = file.NumOfReadsChange;
                        if (!String.IsNullOrEmpty(file.PhysicalName))
                            ListReads = this.CurrentLogFile.ListReads;

                        // Appends one sample per refresh to each file series, from the log file's
                        // write change and current write stall.
                        AddValueToCollection(ListFileWriteOpsSec, (double)CurrentLogFile.NumOfWritesChange, DateTime.Now, 5);
                        AddValueToCollection(ListWriteStalls, (double)CurrentLogFile.IoWriteStallCurrent, DateTime.Now, 5);

                        break;
                    }
                }

                // Set from the database model even when no LOG file was found.
                PcUsed = SqlDb.PercentLogUsed.ToString() + "%";

                // set other log file vars
                int countOfLogFilesOnDrive = 0;
                foreach (File file in SqlDb.ParentSqlServer.Files)
                {
                    if (file.Drive == _drive && file.TypeDesc == "LOG")
                    {
                        countOfLogFilesOnDrive++;
                    }
                }
                OtherLogsOnDrive = countOfLogFilesOnDrive - 1;

                // get prev drive stats
                if (App.IsConnectedToPriteZaService)
                {
                    if (RelatedSqlServerIOVM == null)
                        SetRelatedSqlServerIOVM();
                    if (RelatedSqlServerIOVM != null)
                    {
                        List<DriveCounters> values = ParentSqlDbVM.ParentSqlServerVM.ServerModel.LogicalDriveCounters;
                        if (values != null)
                        {
                            foreach (DriveCounters dc in values)
                            {
                                if (dc.DriveName == _drive || dc.DriveName == _drive + ":")
                                {
                                    AddValueToCollection(ListDriveWriteOpsSec, dc.DiskWritesSec, DateTime.Now, 5);
                                    AddValueToCollection(ListDriveWriteAvgWriteLatency, dc.AvgDiskSecWrite, DateTime.Now, 5);

                                    // set server vars
                                    Debug.WriteLine("drive writes: " + dc.DiskWritesSec.ToString() + ", DiskBytesWriteSec: " + dc.DiskBytesWriteSec);
                                    if (dc.DiskWritesSec > 0 && this._fileWritesSec > 0)
                                    {
                                        // The log file's writes as a percentage of all writes on
                                        // its drive, with no decimals. For example, 30 file writes
                                        // against 200 drive writes give "15%". A zero on either
                                        // side gives "0%" and avoids dividing by zero.
                                        var pc = 100 * _fileWritesSec / dc.DiskWritesSec;
                                        PcWritesFileOfDrive = pc.ToString("N0") + "%";
                                    }
                                    else
                                    {
                                        PcWritesFileOfDrive = "0%";
                                    }
                                    
                                }
                            }
                        }
                    }
                }
                else // local instance
                {
                    var values = ParentSqlDbVM.ParentSqlServerVM.ServerModel.PerfmonCounters.LogicalDrives;
                    if (values != null)
                    {
                        foreach (var info in values)
                        {
                            if (info.Name == _drive || info.Name == _drive + ":")
                            {
                                LogDrive = info;
                                AddValueToCollection(ListDriveWriteOpsSec, info.DiskWritesSec, DateTime.Now, 5);
                                AddValueToCollection(ListDriveWriteAvgWriteLatency, info.AvgDiskSecWrite, DateTime.Now, 5);

                                // set server vars
                                Debug.WriteLine("drive writes: " + info.DiskWritesSec.ToString() + ", DiskBytesWriteSec: " + info.DiskBytesWriteSec);
                                if (info.DiskWritesSec > 0 && this._fileWritesSec > 0)
                                {
                                    var pc = 100 * _fileWritesSec / info.DiskWritesSec;
                                    PcWritesFileOfDrive = pc.ToString("N0") + "%";
                                }
                                else
                                {
                                    PcWritesFileOfDrive = "0%";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Keeps the last match when several exist, and leaves the field unchanged when none is
        /// found.
        /// </summary>
        private void SetRelatedSqlServerIOVM()
        {
            foreach (var item in ParentSqlDbVM.ParentSqlServerVM.Children)
            {
                if (item is SqlServerIOVM)
                    RelatedSqlServerIOVM = (SqlServerIOVM)item;
            }
        }

        public string Name => SqlDb.Name;

        /// <summary>
        /// Runs synchronously, and in both modes records the elapsed time under "DbTranLog".
        /// </summary>
        public void RefreshLogContents()
        {
            var start = DateTime.Now;

            if (App.IsConnectedToPriteZaService)
            {
                // The request runs with a ten-minute timeout, restored to one minute in finally
                // even on failure. On error the exception goes to App.EnqueueException and the
                // log. ListTranLogEntries keeps its old contents, yet HasLogContentsRefreshed is
                // still set.
                App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 10, 0));
                try
                {
                    _logger.Info("Calling RequestDbTranLog...");
                    ListTranLogEntries = App.PriteZaServerProxy.Service.RequestDbTranLog(SqlDb.ParentSqlServer.Name, SqlDb.Name);
                    _logger.Info("Complete RequestDbTranLog");
                }
                catch (Exception ex)
                {
                    string message = "RequestDbTranLog error: \n" + ex.Message;
                    App.EnqueueException(ex, message);
                    _logger.Error(ex);
                }
                finally
                {
                    App.PriteZaServerProxy.SetProxyTimeout(new TimeSpan(0, 1, 0));
                }

            }
            else
            {
                // Clearing first stops rows from piling up across calls. This branch has no
                // exception handling, so query errors reach the caller. Each value is converted
                // with ToString, so database nulls become empty strings.
                TranLog.Clear();
                TranLog.Load(GetDataReader(_queryTopTranLogEntries,SqlDb.ConnectionString));

                ListTranLogEntries.Clear();
                foreach (DataRow row in TranLog.Rows)
                {
                    var teTmp = new TranLogEntry();
                    teTmp.begin_time = row["begin_time"].ToString();
                    teTmp.transaction_name = row["transaction_name"].ToString();
                    teTmp.spid = row["spid"].ToString();
                    teTmp.current_lsn = row["current_lsn"].ToString();
                    teTmp.previous_lsn = row["previous_lsn"].ToString();
                    ListTranLogEntries.Add(teTmp);
                }
            }
            HasLogContentsRefreshed = true;
            App.AddOperationTime("DbTranLog", start);
        }

        public void SqlDbDataRefreshed()
        {
        }

        private void PopulateSqlQueries()
        {

            #region "query - logspace"
            // Reads up to 3000 log records that have a begin time, newest first, via fn_dblog in
            // the database named by Name. Any closing bracket in the name is doubled so it stays
            // inside the [..] identifier. The aliases must match the column names read in
            // RefreshLogContents.
            _queryTopTranLogEntries = string.Format(
               @" USE [{0}]               
                SELECT top 3000
	                  [begin time] begin_time
	                , [transaction name] transaction_name
	                , SPID spid
	                , [Current LSN] current_lsn
	                , [Previous LSN] previous_lsn
	                --, *
                FROM ::fn_dblog(NULL, NULL) l
                WHERE l.[begin time] is not null
                ORDER BY l.[begin time] DESC", Name?.Replace("]", "]]"));
            #endregion

        }
    }
}
