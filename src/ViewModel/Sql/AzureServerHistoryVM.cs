/*
 * Gathers a database server's performance history and turns it into chart series and detail lists
 * for a WPF view that binds to this object. It reads from one of three sources: the server's
 * `sys.event_log` over a live SQL connection, per-day local log database files, or a `LogManager`
 * that returns a ready-made `AzureDbHistory`. Each load first clears or replaces the shared lists
 * and then refills them. The file loader keeps at most one timestamp per time bucket. Each load
 * ends by running `SetBindableDataSeries` through the dispatcher captured in the constructor, and
 * `DisplayBusyIndicator` tracks progress for the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using priteZaCommon;
using priteZaCommon.DTO.Azure;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;
// ReSharper disable InconsistentNaming
// ReSharper disable RedundantThisQualifier
// ReSharper disable ExplicitCallerInfoArgument
// ReSharper disable PropertyCanBeMadeInitOnly.Global

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// Only `DeadLockTabHeader`, `DisplayBusyIndicator`, `ServerName`, `ServerVersion` and
    /// `TimeRange` raise `PropertyChanged`; every other public field and auto-property changes
    /// silently, so a binding to them only sees the value present when it first read it.
    /// </summary>
    public class AzureServerHistoryVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Maps counter type id to counter name for the log file being read. `LoadLogDbDay`
        /// rebuilds it for each file, and `GetCounterTypeName` reads it.
        /// </summary>
        Dictionary<int, string> _counterTypes;

        /// <summary>
        /// Set by `GetHistoryFromLocal` and cleared again by `FinaliseLogDaysLoading` once it has
        /// been written into `TimeRange`.
        /// </summary>
        public DateTime? AlertTime;
        /// <summary>
        /// Result of the last `GetHistoryFromLocal` call; `FinaliseLogDaysLoading` reads its loaded
        /// start and end times.
        /// </summary>
        public AzureDbHistory HistoryData;
        /// <summary>
        /// Span between the first and last loaded sample, set by whichever load path ran last.
        /// </summary>
        public TimeSpan Duration;
        /// <summary>
        /// Sum of `TotalWaits` over `WaitsList` after a file load.
        /// </summary>
        public long TotalWaitsMs;
        /// <summary>
        /// Integer average (`TotalWaitsMs` / `WaitsList.Count`), so any fraction is dropped; it
        /// keeps its old value when no waits were loaded.
        /// </summary>
        public long AvgWaitMs;
        /// <summary>
        /// Copied from `BlockingQueriesList.Count` at the end of `LoadLogDb`.
        /// </summary>
        public int BlockingQueries;

        /// <summary>
        /// Plain field: `LoadLogDb` rewrites it with the blocking count, but no change notification
        /// is raised.
        /// </summary>
        public string BlockingSqlTabHeader;
        /// <summary>
        /// Raises `PropertyChanged` only when the new text differs, so assigning the same header
        /// twice notifies once.
        /// </summary>
        public string DeadLockTabHeader {
            get {
                return _deadLockTabHeader;
            }
            set {
                if (_deadLockTabHeader == value) { return; }
                _deadLockTabHeader = value;
                OnPropertyChanged(nameof(DeadLockTabHeader));
            }
        }
        /// <summary>
        /// Set true in the constructor; nothing in this class sets it back, and it raises no
        /// notification.
        /// </summary>
        public bool IsBusy { get; set; }
        /// <summary>
        /// Used only by `LoadAzureServerHistory`; it must be set before that call, because
        /// `SqlConnection` opens it there.
        /// </summary>
        public string ConnectionString;
        /// <summary>
        /// Created in the constructor from application settings; `GetHistoryFromLocal` depends on
        /// it.
        /// </summary>
        public LogManager LogManager;

        /// <summary>
        /// Maps wait type id to wait name for the current log file, rebuilt per file and read
        /// through `GetWaitTypeName`.
        /// </summary>
        private Dictionary<int, string> _waitTypes;
        bool displayBusyIndicator = false;
        private string timeRange;
        private string serverName;
        private string serverVersion;
        private string _deadLockTabHeader;
        /// <summary>
        /// Log files found by the last `LoadLogDb` call; only those whose `IsoDate` is requested
        /// are read.
        /// </summary>
        List<LogDbFileSql> _logs;

        /// <summary>
        /// One point per throttling event row, valued by its summed event count, then padded or
        /// filled by the helper.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ThrottlingCountList;

        public List<Throttling> ThrottlingDetailsList;

        public List<Wait> WaitsList;

        /// <summary>
        /// One entry per deadlock row, holding its time and the event's `additional_data` text
        /// (empty when the column was null).
        /// </summary>
        public List<Deadlock> DeadlocksGraphList;

        public List<KeyValuePair<DateTime, double>> DeadlocksCountList;

        public List<BlockingQuery> BlockingQueriesList;

        public List<KeyValuePair<DateTime, double>> BlockingQueriesCountList;

        public List<LoggedFile> LoggedFilesList;

        public List<KeyValuePair<DateTime, double>> ListDeadlocks;
        public List<KeyValuePair<DateTime, double>> ListAzureStorageMb;
        public List<KeyValuePair<DateTime, double>> ListAzureUsageSecs;
        public List<KeyValuePair<DateTime, double>> ListAzureEgress;
        public List<KeyValuePair<DateTime, double>> ListAzureIngress;
        /// <summary>
        /// `ListWaitMs` comes straight from the "WaitMs" counter, while `ListTotalWaitTime` holds
        /// one point per timestamp summed from individual waits in `LoadLogDbDay`.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ListWaitMs;
        public List<KeyValuePair<DateTime, double>> ListTotalWaitTime;

        /// <summary>
        /// Filled from the matching named counters in `LoadLogDbDay` and sorted by time in
        /// `SortLists`.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ListAllConnections;
        public List<KeyValuePair<DateTime, double>> ListActiveConnections;
        public List<KeyValuePair<DateTime, double>> ListBlockedConnections;
        public List<KeyValuePair<DateTime, double>> ListBlockingConnections;

        /// <summary>
        /// Filled from the "IndexScans", "IndexSeeks", "IndexUpdates" and "IndexLookups" counters.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ListIndexScans;
        public List<KeyValuePair<DateTime, double>> ListIndexSeeks;
        public List<KeyValuePair<DateTime, double>> ListIndexUpdates;
        public List<KeyValuePair<DateTime, double>> ListIndexLookups;

        public List<KeyValuePair<DateTime, double>> ListCpu;
        public List<KeyValuePair<DateTime, double>> ListReads;
        public List<KeyValuePair<DateTime, double>> ListWrites;
        public List<KeyValuePair<DateTime, double>> ListPacketsSent;
        public List<KeyValuePair<DateTime, double>> ListPacketsReceived;
        public List<KeyValuePair<DateTime, double>> ListPacketErrors;
        public List<KeyValuePair<DateTime, double>> ListBufferCacheHitRatio;
        public List<KeyValuePair<DateTime, double>> ListBufferFreePages;
        public List<KeyValuePair<DateTime, double>> ListBufferTotalPages;
        public List<KeyValuePair<DateTime, double>> ListBufferDatabasePages;
        public List<KeyValuePair<DateTime, double>> ListBufferStolenPages;
        public List<KeyValuePair<DateTime, double>> ListBufferReservedPages;
        public List<KeyValuePair<DateTime, double>> ListBufferTargetPages;
        public List<KeyValuePair<DateTime, double>> ListBufferPageLookupsSec;
        public List<KeyValuePair<DateTime, double>> ListBufferLazyWritesSec;
        public List<KeyValuePair<DateTime, double>> ListBufferReadaheadPagesSec;
        public List<KeyValuePair<DateTime, double>> ListErrorsSec;
        public List<KeyValuePair<DateTime, double>> ListPlanCacheHitRatio;
        public List<KeyValuePair<DateTime, double>> ListSqlCompilations;
        public List<KeyValuePair<DateTime, double>> ListSqlReCompilations;
        public List<KeyValuePair<DateTime, double>> ListBatchRequests;
        public List<KeyValuePair<DateTime, double>> ListBulkCopyThroughputSec;
        public List<KeyValuePair<DateTime, double>> ListBackupRestoreThroughputSec;
        public List<KeyValuePair<DateTime, double>> ListShrinkDataMovementBytesSec;
        public List<KeyValuePair<DateTime, double>> ListDeadLocksSec;

        public List<KeyValuePair<DateTime, double>> ListServerPhysicalMb;
        public List<KeyValuePair<DateTime, double>> ListInstanceTotalMb;
        public List<KeyValuePair<DateTime, double>> ListInstanceTargetMb;
        public List<KeyValuePair<DateTime, double>> ListConnectionMb;
        public List<KeyValuePair<DateTime, double>> ListGrantedWorkspaceMb;
        public List<KeyValuePair<DateTime, double>> ListLockMemoryMb;
        public List<KeyValuePair<DateTime, double>> ListOptimizerMemoryMb;
        public List<KeyValuePair<DateTime, double>> ListSQLCacheMemoryMb;
        public List<KeyValuePair<DateTime, double>> ListPlanCacheMb;
        public List<KeyValuePair<DateTime, double>> ListCursorsMb;
        public List<KeyValuePair<DateTime, double>> ListSqlCpuPc;
        public List<KeyValuePair<DateTime, double>> ListNonSqlCpuPc;

        public Dictionary<string, List<KeyValuePair<DateTime, double>>> Waits;



        /// <summary>
        /// Raises `PropertyChanged` only on a real change; it is true from construction until a
        /// load method finishes.
        /// </summary>
        public bool DisplayBusyIndicator
        {
            get { return displayBusyIndicator; }
            set
            {
                if (displayBusyIndicator == value)
                    return;

                displayBusyIndicator = value;
                OnPropertyChanged("DisplayBusyIndicator");
            }
        }
        /// <summary>
        /// Dispatcher of the thread that built this object; loads run `SetBindableDataSeries`
        /// through it so that step runs on that thread.
        /// </summary>
        private Dispatcher uiDispatcher;

        /// <summary>
        /// Change-checked and notifying, unlike `LoadLogDb`, which writes the backing field
        /// directly and so raises no event.
        /// </summary>
        public string ServerName
        {
            get { return serverName; }
            set
            {
                if (serverName == value)
                    return;

                serverName = value;
                OnPropertyChanged("ServerName");
            }
        }

        public string ServerVersion
        {
            get { return serverVersion; }
            set
            {
                if (serverVersion == value)
                    return;

                serverVersion = value;
                OnPropertyChanged("ServerVersion");
            }
        }

        /// <summary>
        /// Built by the load methods as a bracketed "start - end" text, with an alert prefix on the
        /// local-history path.
        /// </summary>
        public string TimeRange
        {
            get { return timeRange; }
            set
            {
                if (timeRange == value)
                    return;

                timeRange = value;
                OnPropertyChanged("TimeRange");
            }
        }

        /// <summary>
        /// Tooltip texts, each assigned once in the constructor.
        /// </summary>
        public string TtDiskReads { get; set; }

        public string TtDiskWrites { get; set; }

        public string TtFree { get; set; }

        public string TtDatabase { get; set; }

        public string TtStolen { get; set; }

        public string TtReserved { get; set; }

        public string TtBufferLookups { get; set; }

        public string TtBufferLazyWrites { get; set; }

        public string TtBufferReadAheadPages { get; set; }

        public string TtCompBatches { get; set; }

        public string TtComps { get; set; }

        public string TtRecomps { get; set; }

        public string TtScans { get; set; }

        public string TtSeeks { get; set; }

        public string TtLookups { get; set; }

        public string TtUpdates { get; set; }

        public string TtNetworkReceived { get; set; }

        public string TtNetworkSent { get; set; }

        public string TtNetworkError { get; set; }

        public string TtBufferCacheRatio { get; set; }

        public string TtPlanCacheRatio { get; set; }

        public string TtBulkCopy { get; set; }

        public string TtBackupRestore { get; set; }

        public string TtShrink { get; set; }

        /// <summary>
        /// Documentation links for the view, each assigned once in `SetUris`; several properties
        /// share the same address.
        /// </summary>
        public Uri Url_ProductLevel { get; set; }

        public Uri Url_EngineEdition { get; set; }

        public Uri Url_ProductEdition { get; set; }

        public Uri Url_InstanceName { get; set; }

        public Uri Url_IsClustered { get; set; }

        public Uri Url_IsIntegratedSecurityOnly { get; set; }

        public Uri Url_LicenseType { get; set; }

        public Uri Url_NumLicenses { get; set; }

        public Uri Url_IsFullTextInstalled { get; set; }

        public Uri Url_Collation { get; set; }

        public Uri Url_ComparisonStyle { get; set; }

        public Uri Url_BuildClrVersion { get; set; }

        public Uri Url_SqlCharSetName { get; set; }

        public Uri Url_SqlSortOrderName { get; set; }

        public Uri Url_DataFilesSizeMb { get; set; }

        public Uri Url_LogFilesSizeMb { get; set; }

        public Uri Url_TraceCount { get; set; }

        public Uri Url_TraceFlagCount { get; set; }

        public Uri Url_BufferCacheMb { get; set; }

        public Uri Url_BufferTargetMb { get; set; }

        public Uri Url_BufferPageLifeExpectancy { get; set; }

        public Uri Url_PlanCacheMb { get; set; }

        public Uri Url_PlanCacheObjects { get; set; }

        public Uri Url_PlanCacheObjectsInUse { get; set; }

        public Uri UrlFree { get; set; }

        public Uri UrlDatabase { get; set; }

        public Uri UrlStolen { get; set; }

        public Uri UrlReserved { get; set; }

        public Uri UrlBufferManager { get; set; }

        public Uri UrlComps { get; set; }

        public Uri UrlIndexActivity { get; set; }

        public Uri UrlNetworkIo { get; set; }

        public Uri UrlBufferCacheRatio { get; set; }

        public Uri UrlPlanCacheRatio { get; set; }

        public Uri UrlBulkCopy { get; set; }

        public Uri UrlBackupRestore { get; set; }

        public Uri UrlShrink { get; set; }

        /// <summary>
        /// `DateTime.MinValue` means no sample has been accepted yet; `LoadLogDbDay` tests for it
        /// to record the first sample time.
        /// </summary>
        public DateTime StartTime = DateTime.MinValue;
        public DateTime EndTime = DateTime.MinValue;


        /// <summary>
        /// Must be constructed on the UI thread: the dispatcher captured here is the one every
        /// later `Invoke` uses.
        /// </summary>
        public AzureServerHistoryVM()
        {
            Debug.WriteLine("ne AzureServerHistoryVM CurrentThread.ManagedThreadId" + Thread.CurrentThread.ManagedThreadId);
            // Placeholder server name shown until a load supplies a real one.
            ServerName = "No Log Selected - Please Open a Log";
            uiDispatcher = Dispatcher.CurrentDispatcher;

            // The view starts in the busy state; each load path sets it back to false when it
            // ends.
            DisplayBusyIndicator = true;
            IsBusy = true;

            // Allocates the lists before any load runs, so loads can clear and add to them without
            // null checks.
            InstantiateLists();

            DeadLockTabHeader = "Deadlocks";
            BlockingSqlTabHeader = "Blocking Sql";
            // Log folder, template database and size and threshold limits all come from app
            // settings; exceptions the manager reports go to the app-wide handler.
            LogManager = new LogManager(App.LogFolder, priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"),
                                        Properties.Settings.Default.TotalLogsMaxSizeMb, Properties.Settings.Default.IndividualLogMaxSizeMb,
                                        Properties.Settings.Default.LogExePlanThresholdSeconds, App.AITelemetry);
            LogManager.ExceptionEmitted += App.HandleExceptionsEmitted;

            // Texts that end with a click prompt pair with the link properties filled in by
            // `SetUris`.
            TtFree = "Memory used by pages on all free lists\n\nClick for MSDN";
            TtDatabase = "Used by databases\n\nClick for MSDN";
            TtStolen = "Used for miscellaneous server purposes\n (including procedure cache)\n\nClick for MSDN";
            TtReserved = "Used to store temporary rows for sort and hash joins\n\nClick for MSDN";
            TtDiskReads = "Read operations performed by the instance on the underlying storage";
            TtDiskWrites = "Write operations performed by the instance on the underlying storage";
            TtBufferLookups = "Requests to find a page in the buffer pool\n\nClick for MSDN";
            TtBufferLazyWrites = "Buffers written by system process that flushes out dirty, aged buffers\n\nClick for MSDN";
            TtBufferReadAheadPages =  "Pages read in anticipation of use\n\nClick for MSDN";
            TtCompBatches = "Number of SQL batch requests\n\nClick for MSDN";
            TtComps = "Compilations\n\nClick for MSDN";
            TtRecomps = "ReCompilations\n\nClick for MSDN";
            TtScans = "User index scans\n\nClick for MSDN";
            TtSeeks = "User index seeks\n\nClick for MSDN";
            TtLookups = "User index lookups\n\nClick for MSDN";
            TtUpdates = "User index updates\n\nClick for MSDN";
            TtNetworkReceived = "Packets received\n\nClick for MSDN";
            TtNetworkSent = "Packets sent\n\nClick for MSDN";
            TtNetworkError = "Packet errors\n\nClick for MSDN";
            TtBufferCacheRatio = "Percentage of pages found in the buffer cache without having to read from disk\n\nClick for MSDN";
            TtPlanCacheRatio = "Ratio between cache hits and lookups.\n\nClick for MSDN";
            TtBulkCopy = "Throughput from bulk copy operations\n\nClick for MSDN";
            TtBackupRestore = "Throughput from backup and restore operations\n\nClick for MSDN";
            TtShrink = "Throughput from shrink operations\n\nClick for MSDN";
            SetUris();
        }
        
        /// <summary>
        /// Gives every list field an empty instance; `Waits` is not created here and stays null.
        /// </summary>
        private void InstantiateLists()
        {
            ThrottlingCountList = new List<KeyValuePair<DateTime, double>>();
            ThrottlingDetailsList = new List<Throttling>();
            WaitsList = new List<Wait>();
            DeadlocksGraphList = new List<Deadlock>();
            DeadlocksCountList = new List<KeyValuePair<DateTime, double>>();
            BlockingQueriesList = new List<BlockingQuery>();
            BlockingQueriesCountList = new List<KeyValuePair<DateTime, double>>();
            ListAzureStorageMb = new List<KeyValuePair<DateTime, double>>();
            ListAzureUsageSecs = new List<KeyValuePair<DateTime, double>>();
            ListAzureEgress = new List<KeyValuePair<DateTime, double>>();
            ListAzureIngress = new List<KeyValuePair<DateTime, double>>();
            ListWaitMs = new List<KeyValuePair<DateTime, double>>();
            ListDeadlocks = new List<KeyValuePair<DateTime, double>>();
            ListTotalWaitTime = new List<KeyValuePair<DateTime, double>>();
            ListAllConnections = new List<KeyValuePair<DateTime, double>>();
            ListActiveConnections = new List<KeyValuePair<DateTime, double>>();
            ListBlockingConnections = new List<KeyValuePair<DateTime, double>>();
            ListBlockedConnections = new List<KeyValuePair<DateTime, double>>();
            ListIndexScans = new List<KeyValuePair<DateTime, double>>();
            ListIndexSeeks = new List<KeyValuePair<DateTime, double>>();
            ListIndexUpdates = new List<KeyValuePair<DateTime, double>>();
            ListIndexLookups = new List<KeyValuePair<DateTime, double>>();
            ListCpu = new List<KeyValuePair<DateTime, double>>();
            ListReads = new List<KeyValuePair<DateTime, double>>();
            ListWrites = new List<KeyValuePair<DateTime, double>>();
            ListPacketsSent = new List<KeyValuePair<DateTime, double>>();
            ListPacketsReceived = new List<KeyValuePair<DateTime, double>>();
            ListPacketErrors = new List<KeyValuePair<DateTime, double>>();
            ListBufferCacheHitRatio = new List<KeyValuePair<DateTime, double>>();
            ListPlanCacheHitRatio = new List<KeyValuePair<DateTime, double>>();
            ListBufferFreePages = new List<KeyValuePair<DateTime, double>>();
            ListBufferTotalPages = new List<KeyValuePair<DateTime, double>>();
            ListBufferDatabasePages = new List<KeyValuePair<DateTime, double>>();
            ListBufferStolenPages = new List<KeyValuePair<DateTime, double>>();
            ListBufferReservedPages = new List<KeyValuePair<DateTime, double>>();
            ListBufferTargetPages = new List<KeyValuePair<DateTime, double>>();
            ListBufferPageLookupsSec = new List<KeyValuePair<DateTime, double>>();
            ListBufferLazyWritesSec = new List<KeyValuePair<DateTime, double>>();
            ListBufferReadaheadPagesSec = new List<KeyValuePair<DateTime, double>>();
            ListErrorsSec = new List<KeyValuePair<DateTime, double>>();
            ListSqlCompilations = new List<KeyValuePair<DateTime, double>>();
            ListSqlReCompilations = new List<KeyValuePair<DateTime, double>>();
            ListBatchRequests = new List<KeyValuePair<DateTime, double>>();
            ListBulkCopyThroughputSec = new List<KeyValuePair<DateTime, double>>();
            ListBackupRestoreThroughputSec = new List<KeyValuePair<DateTime, double>>();
            ListShrinkDataMovementBytesSec = new List<KeyValuePair<DateTime, double>>();
            ListDeadLocksSec = new List<KeyValuePair<DateTime, double>>();
            ListServerPhysicalMb = new List<KeyValuePair<DateTime, double>>(); ;
            ListInstanceTotalMb = new List<KeyValuePair<DateTime, double>>();
            ListInstanceTargetMb = new List<KeyValuePair<DateTime, double>>();
            ListConnectionMb = new List<KeyValuePair<DateTime, double>>();
            ListGrantedWorkspaceMb = new List<KeyValuePair<DateTime, double>>();
            ListLockMemoryMb = new List<KeyValuePair<DateTime, double>>();
            ListOptimizerMemoryMb = new List<KeyValuePair<DateTime, double>>();
            ListSQLCacheMemoryMb = new List<KeyValuePair<DateTime, double>>();
            ListPlanCacheMb = new List<KeyValuePair<DateTime, double>>();
            ListCursorsMb = new List<KeyValuePair<DateTime, double>>();
            ListSqlCpuPc = new List<KeyValuePair<DateTime, double>>();
            ListNonSqlCpuPc = new List<KeyValuePair<DateTime, double>>();
        }

        /// <summary>
        /// Fills the link properties with fixed addresses; `UriFormatException` would surface from
        /// the constructor if any address were malformed.
        /// </summary>
        private void SetUris()
        {
            Url_ProductLevel = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_EngineEdition = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_ProductEdition = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_InstanceName = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_IsClustered = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_IsIntegratedSecurityOnly = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_LicenseType = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_NumLicenses = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_IsFullTextInstalled = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_Collation = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_ComparisonStyle = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_BuildClrVersion = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_SqlCharSetName = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_SqlSortOrderName = new Uri("http://msdn.microsoft.com/en-us/library/ms174396.aspx");
            Url_DataFilesSizeMb = new Uri("http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            Url_LogFilesSizeMb = new Uri("http://msdn.microsoft.com/en-us/library/ms179316.aspx");
            Url_TraceCount = new Uri("http://msdn.microsoft.com/en-us/library/ms187933.aspx");
            Url_TraceFlagCount = new Uri("http://msdn.microsoft.com/en-us/library/ms188396.aspx");
            Url_BufferCacheMb = new Uri("http://msdn.microsoft.com/en-us/library/aa337525.aspx");
            Url_BufferTargetMb = new Uri("http://msdn.microsoft.com/en-us/library/aa337525.aspx");
            Url_BufferPageLifeExpectancy = new Uri("http://msdn.microsoft.com/en-us/library/ms189628.aspx");
            Url_PlanCacheMb = new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            Url_PlanCacheObjects = new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            Url_PlanCacheObjectsInUse = new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlFree = new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlDatabase = new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlStolen = new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlReserved = new Uri("http://blogs.msdn.com/b/sqlqueryprocessing/archive/2010/02/16/understanding-sql-server-memory-grant.aspx");
            UrlBufferManager = new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlComps = new Uri("http://msdn.microsoft.com/en-us/library/ms190911.aspx");
            UrlIndexActivity = new Uri("http://msdn.microsoft.com/en-us/library/ms188755.aspx");
            UrlNetworkIo = new Uri("http://social.msdn.microsoft.com/Forums/en-US/sqldatabaseengine/thread/15f07605-1c85-4b7f-9706-1d8af1b9b967");
            UrlBufferCacheRatio = new Uri("http://msdn.microsoft.com/en-us/library/ms189628.aspx");
            UrlPlanCacheRatio = new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlBulkCopy = new Uri("http://msdn.microsoft.com/en-us/library/ms130809.aspx");
            UrlBackupRestore = new Uri("http://msdn.microsoft.com/en-us/library/ms187048.aspx");
            UrlShrink = new Uri("http://msdn.microsoft.com/en-us/library/ms189035.aspx");
        }

        /// <summary>
        /// The final step of every load, run on the UI thread through `uiDispatcher`; it currently
        /// only writes debug output.
        /// </summary>
        public void SetBindableDataSeries()
        {
            Debug.WriteLine("starting log SetBindableDataSeries.....");

            System.Diagnostics.Debug.WriteLine("finished log SetBindableDataSeries");
        }

        /// <summary>
        /// Reads deadlock and throttling events from the live server's `sys.event_log` for the span
        /// covered by `requiredDates`. The dates are taken as ascending `yyyyMMdd` ints, and the
        /// list must be non-empty, because `First()` runs outside the try block.
        /// </summary>
        public void LoadAzureServerHistory(List<int> requiredDates)
        {
            int start = requiredDates.First();
            int end = requiredDates.Last();

            // Appending "000000" and "235959" turns each `yyyyMMdd` int into a 14-digit
            // `yyyyMMddHHmmss` number, so the range runs from midnight of the first date to the
            // last second of the last date.
            DateTime startDate = priteZaCommon.Helper.GetDateTimeFromIsoLong(Int64.Parse(start + "000000"));
            DateTime endDate = priteZaCommon.Helper.GetDateTimeFromIsoLong(Int64.Parse(end + "235959"));


            // `TOP 2000` with descending order keeps only the newest 2000 deadlock rows in the
            // range; `ISNULL` makes the graph text an empty string rather than null.
            string sql = @"SELECT TOP 2000 database_name, start_time, ISNULL(additional_data, '') additional_data
                        FROM sys.event_log
                        where event_type = 'deadlock'
                        AND start_time >= @start AND start_time <= @end
                        ORDER BY start_time DESC";

            try
            {
                // Both queries share this one connection; any failure inside jumps to the catch
                // and skips the remaining work for both lists.
                using (var conn = new SqlConnection(ConnectionString))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        // Parameters are typed from the `DateTime` values, so no date text is
                        // built into the SQL.
                        cmd.Parameters.AddWithValue("@start", startDate);
                        cmd.Parameters.AddWithValue("@end", endDate);
                        cmd.CommandText = sql;

                        DataTable dt = new DataTable();
                        // `DataTable.Load` buffers the whole result so the reader is finished
                        // before the next command uses the connection.
                        dt.Load(cmd.ExecuteReader());
                        // Lists are cleared only after the query succeeded, so a failed query
                        // leaves the previous data in place.
                        DeadlocksGraphList.Clear();
                        DeadlocksCountList.Clear();
                        if (dt.Rows.Count > 0)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                // Each deadlock adds a point of value 1 at its start time, so the
                                // chart shows one mark per event.
                                KeyValuePair<DateTime, double> item = new KeyValuePair<DateTime, double>(row.Field<DateTime>("start_time"), 1);
                                DeadlocksCountList.Add(item);

                                Deadlock deadlock = new Deadlock();
                                deadlock.Time = row.Field<DateTime>("start_time");
                                deadlock.Graph = row.Field<string>("additional_data");
                                DeadlocksGraphList.Add(deadlock);
                            }

                            // Rows exist: the helper receives the list, the range and 40 to fill
                            // in the gaps.
                            Helper.PadListWithZeroes(DeadlocksCountList, startDate, endDate, 40);
                        }
                        else
                        {
                            // No rows: the helper fills the empty list across the range instead.
                            Helper.StuffEmptyList(DeadlocksCountList, startDate, endDate);
                        }


                        // throttling
                        sql = @" SELECT TOP 2000 database_name, start_time, description, SUM(event_count) event_count
                    FROM sys.event_log
                    where event_type like 'throttl%' 
                    AND start_time >= @start AND start_time <= @end 
                    GROUP BY database_name, start_time, description
                    ORDER BY start_time DESC ";

                        // Second command on the same open connection, taking the same parameter
                        // values.
                        SqlCommand cmd2 = conn.CreateCommand();
                        cmd2.Parameters.AddWithValue("@start", startDate);
                        cmd2.Parameters.AddWithValue("@end", endDate);
                        cmd2.CommandText = sql;

                        DataTable dt2 = new DataTable();
                        dt2.Load(cmd2.ExecuteReader());
                        ThrottlingDetailsList.Clear();
                        ThrottlingCountList.Clear();
                        if (dt2.Rows.Count > 0)
                        {
                            foreach (DataRow row in dt2.Rows)
                            {
                                // The summed event count for each (database, time, description)
                                // group becomes the point's value.
                                KeyValuePair<DateTime, double> item = new KeyValuePair<DateTime, double>(row.Field<DateTime>("start_time"), row.Field<int>("event_count"));
                                ThrottlingCountList.Add(item);

                                Throttling throttling = new Throttling();
                                throttling.Time = row.Field<DateTime>("start_time");
                                throttling.Database = row.Field<string>("database_name");
                                throttling.Description = row.Field<string>("description");
                                throttling.EventCount = row.Field<int>("event_count");
                                ThrottlingDetailsList.Add(throttling);
                            }

                            Helper.PadListWithZeroes(ThrottlingCountList, startDate, endDate, 40);
                        }
                        else
                        {
                            Helper.StuffEmptyList(ThrottlingCountList, startDate, endDate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is queued to the app-level handler; execution continues to the
                // dispatcher call below.
                App.EnqueueException(ex, "Loading azure log from live server");
            }

            // Runs whether or not the queries succeeded, so the view refreshes with whatever the
            // lists hold.
            uiDispatcher.Invoke(SetBindableDataSeries);
        }

        /// <summary>
        /// Loads every local log file whose date is in `requiredDates`, one file after another,
        /// then derives totals and sorts the series.
        /// </summary>
        public void LoadLogDb(string instanceName, List<int> requiredDates)
        {
            // Sets the backing field directly, so no `ServerName` change notification is raised
            // here.
            serverName = instanceName;
            DisplayBusyIndicator = true;
            Debug.WriteLine("loadLogDb for: " + instanceName);

            // The count of requested dates becomes the bucket width in minutes per file: asking
            // for 3 days keeps at most one sample timestamp per 3-minute slot.
            var numDates = requiredDates.Count;

            TimeRange = string.Empty;
            // Reset so the first accepted sample of this load sets `StartTime` afresh.
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MinValue;

            
            // Only the lists that `LoadLogDbDay` and the waits code fill are cleared here.
            Helper.ClearList(ThrottlingCountList);
            Helper.ClearList(ThrottlingDetailsList);
            Helper.ClearList(WaitsList);
            Helper.ClearList(DeadlocksGraphList);
            Helper.ClearList(DeadlocksCountList);
            Helper.ClearList(BlockingQueriesCountList);
            Helper.ClearList(ListAzureStorageMb);
            Helper.ClearList(ListAzureUsageSecs);
            Helper.ClearList(ListAzureEgress);
            Helper.ClearList(ListAzureIngress);
            Helper.ClearList(ListWaitMs);
            Helper.ClearList(ListDeadlocks);
            Helper.ClearList(ListTotalWaitTime);
            Helper.ClearList(ListAllConnections);
            Helper.ClearList(ListActiveConnections);
            Helper.ClearList(ListBlockingConnections);
            Helper.ClearList(ListBlockedConnections);
            Helper.ClearList(ListIndexScans);
            Helper.ClearList(ListIndexSeeks);
            Helper.ClearList(ListIndexUpdates);
            Helper.ClearList(ListIndexLookups);

            try
            {

                // Lists the local log files; each one found is checked against the requested
                // dates.
                _logs = priteZaCommon.Helper.GetLogFilesList();

                foreach (var log in _logs)
                {
                    if (requiredDates.Contains(log.IsoDate))
                    {
                        Debug.WriteLine("Found a file with required data! " + log.FileName);
                        // Blocks until each day's load finishes, so files are read in order and
                        // never write to the shared lists at once; an exception from the day is
                        // rethrown here and caught below.
                        Task.Run(() => LoadLogDbDay(log, log.IsoDate, numDates)).GetAwaiter().GetResult();
                    }
                }

                // Uses the current culture's default date format, unlike the invariant "MMM dd
                // HH:mm" format in `FinaliseLogDaysLoading`.
                TimeRange = @"(" + StartTime.ToString() + " - " + EndTime.ToString() + ")";
                // With no accepted samples, both ends are `DateTime.MinValue` and the duration is
                // zero.
                Duration = EndTime.Subtract(StartTime);

                TotalWaitsMs = WaitsList.Sum(x => x.TotalWaits);

                if (WaitsList.Count > 0)
                {
                    // Guarded so an empty wait list never divides by zero.
                    AvgWaitMs = TotalWaitsMs / WaitsList.Count;
                }

                BlockingQueries = BlockingQueriesList.Count;
                BlockingSqlTabHeader = $@"Blocking Sql ({BlockingQueries})";

                // Sorting comes after all days are in, because files may be read out of date
                // order.
                SortLists();
                // `Invoke` is synchronous: this thread waits until the UI thread has run
                // `SetBindableDataSeries`.
                uiDispatcher.Invoke(SetBindableDataSeries);
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "Error loading log");
                Debug.WriteLine(ex.Message);
            }

            // Reached even after an exception, so the busy indicator always clears.
            DisplayBusyIndicator = false;
            Debug.WriteLine("finished loadingLogDb");
        }

        /// <summary>
        /// Each line swaps the field for a new sorted list, so code that kept an earlier list
        /// reference will not see the sorted data.
        /// </summary>
        private void SortLists()
        {
            ListAzureStorageMb = ListAzureStorageMb.OrderBy(x => x.Key).ToList();
            ListAzureUsageSecs = ListAzureUsageSecs.OrderBy(x => x.Key).ToList();
            ListAzureEgress = ListAzureEgress.OrderBy(x => x.Key).ToList();
            ListAzureIngress = ListAzureIngress.OrderBy(x => x.Key).ToList();
            ListWaitMs = ListWaitMs.OrderBy(x => x.Key).ToList();
            ListAllConnections = ListAllConnections.OrderBy(x => x.Key).ToList();
            ListActiveConnections = ListActiveConnections.OrderBy(x => x.Key).ToList();
            ListBlockedConnections = ListBlockedConnections.OrderBy(x => x.Key).ToList();
            ListBlockingConnections = ListBlockingConnections.OrderBy(x => x.Key).ToList();
            ListIndexScans = ListIndexScans.OrderBy(x => x.Key).ToList();
            ListIndexSeeks = ListIndexSeeks.OrderBy(x => x.Key).ToList();
            ListIndexUpdates = ListIndexUpdates.OrderBy(x => x.Key).ToList();
            ListIndexLookups = ListIndexLookups.OrderBy(x => x.Key).ToList();
            BlockingQueriesList = BlockingQueriesList.OrderBy(x => x.Time).ToList();
            BlockingQueriesCountList = BlockingQueriesCountList.OrderBy(x => x.Key).ToList();
            DeadlocksGraphList = DeadlocksGraphList.OrderBy(x => x.Time).ToList();
            DeadlocksCountList = DeadlocksCountList.OrderBy(x => x.Key).ToList();
            ThrottlingDetailsList = ThrottlingDetailsList.OrderBy(x => x.Time).ToList();
            ThrottlingCountList = ThrottlingCountList.OrderBy(x => x.Key).ToList();
            ListTotalWaitTime = ListTotalWaitTime.OrderBy(x => x.Key).ToList();
            WaitsList = WaitsList.OrderBy(x => x.Time).ToList();
        }

        /// <summary>
        /// Splits one day into back-to-back slots of `bucketSizeInMins`, starting at midnight. The
        /// width must be positive: zero never advances `dt` and the loop never ends.
        /// </summary>
        private List<DailyTimeBucket> GetDailyMinuteBuckets(int date, int bucketSizeInMins)
        {
            var list = new List<DailyTimeBucket>();
            var dt = priteZaCommon.Helper.GetDateTimeFromIsoLong(Int64.Parse(date.ToString() + "000000"));
            var day = dt.DayOfYear;

            // Stops once a slot start passes into the next day. With a width of 7, the starts run
            // from 00:00 to 23:55 (206 slots), and the last slot ends just after midnight.
            while (dt.DayOfYear == day)
            {
                var bucket = new DailyTimeBucket();
                bucket.StartTime = dt;
                dt = dt.AddMinutes(bucketSizeInMins);
                bucket.EndTime = dt;
                list.Add(bucket);
            }

            return list;
        }

        /// <summary>
        /// Accepts a sample only if it falls in a slot whose representative time is unset or equal
        /// to this sample's time. Each slot therefore keeps the first timestamp it sees, along with
        /// every other row logged at that exact timestamp.
        /// </summary>
        private bool IsLogEntryWanted(IEnumerable<DailyTimeBucket> buckets, long counterTime)
        {
            var time = GetDateTime(counterTime);

            foreach (var bucket in buckets)
            {
                if (time >= bucket.StartTime && time < bucket.EndTime)
                {
                    // Example with 2-minute slots: 10:00:30 claims the 10:00 slot and is accepted;
                    // another counter at 10:00:30 is also accepted; 10:01:15 is rejected.
                    if (bucket.RepresentedByTime == time || bucket.RepresentedByTime == DateTime.MinValue)
                    {
                        bucket.RepresentedByTime = time;
                        return true;
                    }
                }
            }
            
            // Times outside every slot, such as those from another day, are rejected as well.
            return false;
        }

        /// <summary>
        /// Reads one log file: first the counters, sorted into their series by name, then the
        /// waits, grouped by timestamp into `WaitsList` and `ListTotalWaitTime`. It also moves
        /// `StartTime` and `EndTime`.
        /// </summary>
        private async Task LoadLogDbDay(LogDbFileSql log, int date, int bucketSizeInMins)
        {
            // Buckets record which timestamps the counter pass accepted.
            var buckets = GetDailyMinuteBuckets(date, bucketSizeInMins);

            /* create list of counter types */
            Debug.WriteLine("counters...");
            var counterTypes = await log.GetCounterTypes();
            // The id-to-name map is rebuilt per file; a counter id missing from it throws from
            // `GetCounterTypeName`.
            _counterTypes = counterTypes.ToDictionary(k => k.Id, v => v.name);

            var counters = await log.GetDailyCounters(1);

            Debug.WriteLine("GOT counters");
            foreach(var counter in counters)
            {
                long counterTime = counter.logtime;

                // Thinning happens before any parsing, so rejected rows cost only the bucket
                // check.
                if (IsLogEntryWanted(buckets, counterTime))
                {
                    // Set only once per `LoadLogDb` call, so `StartTime` keeps the first accepted
                    // sample across all files read.
                    if (StartTime == DateTime.MinValue)
                    {
                        StartTime = GetDateTime(counterTime);
                    }
                    // Overwritten on every accepted sample, so it ends at the last one read, which
                    // is only the latest if rows come in time order.
                    EndTime = GetDateTime(counterTime);
                    
                    var counterText = GetCounterTypeName(counter.counterid);

                    switch (counterText)
                    {
                        case "AllConnections":
                            // `Double.Parse` uses the current culture, and a count that is not a
                            // number throws and aborts the whole load.
                            ListAllConnections.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "IndexScans":
                            ListIndexScans.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "IndexSeeks":
                            ListIndexSeeks.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "IndexUpdates":
                            ListIndexUpdates.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "IndexLookups":
                            ListIndexLookups.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "AzureIngress":
                            ListAzureIngress.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "ActiveConnections":
                            ListActiveConnections.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "BlockedConnections":
                            ListBlockedConnections.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "BlockingConnections":
                            ListBlockingConnections.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "AzureEgress":
                            ListAzureEgress.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "AzureStorageMb":
                            ListAzureStorageMb.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "AzureUsageSecs":
                            ListAzureUsageSecs.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        case "WaitMs":
                            ListWaitMs.Add(new KeyValuePair<DateTime, double>(GetDateTime(counterTime), Double.Parse(counter.count)));
                            break;
                        // Counter names without a series here are accepted by the bucket check but
                        // then dropped.
                        default:
                            break;
                    }
                }

            }

            // Fresh buckets for the wait pass. Buckets from the counter pass would accept only
            // timestamps already picked for counters.
            buckets = GetDailyMinuteBuckets(date, bucketSizeInMins);

            long prevTime = 0;
            BlockingQueriesList = new List<BlockingQuery>();

            buckets = GetDailyMinuteBuckets(date, bucketSizeInMins);

            /* For waits, we need first need a list of wait types to match the wait type id to the wait type name */
            var waitTypes = await log.GetWaitTypes();
            // Rebuilt per file; an unknown wait type id throws from `GetWaitTypeName`.
            _waitTypes = waitTypes.ToDictionary(k => k.Id, v => v.name);
            
            var waits = await log.GetDailyWaits(1);
            /* We need to go through the wait list and total up the waits based on different time values */
            prevTime = 0;
            long totalWaits = 0;
            // Per-timestamp buffer of (wait name, wait time) pairs; `AddWaitGroup` reads it, and
            // it is cleared when the timestamp changes.
            List<KeyValuePair<String, long>> subList = new List<KeyValuePair<string, long>>();
            foreach(var wait in waits)
            {
                long logTime = wait.logtime;
                if (IsLogEntryWanted(buckets, logTime))
                {
                    // Groups are split on a change of `logtime`, so rows sharing a timestamp must
                    // come consecutively or one time yields several groups.
                    if (prevTime != logTime)
                    {
                        
                        // The `prevTime` value of 0 means no group is open yet, so nothing is
                        // flushed before the first one.
                        if (prevTime > 0)
                        {
                            AddWaitGroup();
                        }
                       
                        prevTime = logTime;
                        totalWaits = 0;
                        subList.Clear();
                    }

                    // The running total and the buffer belong to the group at `prevTime` until the
                    // next timestamp flushes them.
                    totalWaits += wait.waittime;
                    subList.Add(new KeyValuePair<string, long>(GetWaitTypeName(wait.typeid), wait.waittime));
                    
                }
            }
            // The last group has no later timestamp to close it.
            if (prevTime > 0)
            {
                AddWaitGroup();
            }
            Debug.WriteLine("wait list size: " + WaitsList.Count);

            // Adds the waits logged at prevTime as one Wait and one chart point.
            void AddWaitGroup()
            {
                // Sorts by wait time, largest first, so the details text leads with the biggest
                // waits.
                subList.Sort(
                   (firstPair, nextPair) =>
                   {
                       return nextPair.Value.CompareTo(firstPair.Value);
                   }
               );
                // Example: waits A=30 and B=50 at one time give total 80 and details "B: 50   A:
                // 30   ".
                var actualWaits = "";

                foreach (var item in subList)
                {
                    actualWaits += item.Key + ": " + item.Value + "   ";
                }

                // The local function reads the enclosing `prevTime`, `totalWaits` and `subList`,
                // so it must run before they are reset for the next group.
                Wait itm = new Wait 
                { 
                    Details = actualWaits,
                    TotalWaits = totalWaits,
                    Time = priteZaCommon.Helper.GetDateTimeFromIsoLong(prevTime)
                };
                WaitsList.Add(itm);

                // Chart point at the group's time valued by its summed wait time.
                ListTotalWaitTime.Add(new KeyValuePair<DateTime, double>(priteZaCommon.Helper.GetDateTimeFromIsoLong(prevTime), Convert.ToDouble(totalWaits)));
            }
        }

        /// <summary>
        /// Expects exactly the 14-digit `yyyyMMddHHmmss` form; any other length makes `ParseExact`
        /// throw `FormatException`.
        /// </summary>
        private DateTime GetDateTime(long num)
        {
            return DateTime.ParseExact(num.ToString(), "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Dictionary indexer: an id missing from the current file's types throws
        /// `KeyNotFoundException`.
        /// </summary>
        private string GetCounterTypeName(int id)
        {
            return _counterTypes[id];
        }

        private string GetWaitTypeName(int id)
        {
            return _waitTypes[id];
        }


        /// <summary>
        /// Local-history path: `LogManager` builds the whole `AzureDbHistory`, and this method only
        /// publishes it and formats the time range.
        /// </summary>
        public void GetHistoryFromLocal(string instanceName, List<int> requiredDates, DateTime? startTime = null, DateTime? endTime = null, DateTime? alertTime = null)
        {
            ServerName = instanceName;
            AlertTime = alertTime;

            // The optional start, end and alert times pass through unchanged to `LogManager`.
            HistoryData = LogManager.GetAzureDatabaseHistory(instanceName, requiredDates, startTime, endTime, alertTime);

            // The view refreshes once with the raw data, then again inside
            // `FinaliseLogDaysLoading` after the range text is set.
            uiDispatcher.Invoke(SetBindableDataSeries);

            FinaliseLogDaysLoading();
        }

        /// <summary>
        /// Formats the loaded range, adds an alert prefix when one was given, sets `Duration`,
        /// refreshes the view and then clears the alert and busy states.
        /// </summary>
        private void FinaliseLogDaysLoading()
        {
            Debug.WriteLine("FinaliseLogDaysLoading...");
            try
            {
                // Invariant "MMM dd HH:mm" keeps month names in English whatever the user's
                // culture.
                TimeRange = "(" + HistoryData.LoadedStartTime.ToString("MMM dd HH:mm", DateTimeFormatInfo.InvariantInfo) + " - " + HistoryData.LoadedEndTime.ToString("MMM dd HH:mm", DateTimeFormatInfo.InvariantInfo) + ")";

                if (AlertTime.HasValue)
                {
                    DateTime alertTime = AlertTime.Value;
                    // Produces "Alert @ <time>  Showing (<start> - <end>)".
                    TimeRange = "Alert @ " + alertTime.ToString("MMM dd HH:mm", DateTimeFormatInfo.InvariantInfo) + "  Showing " + TimeRange;
                }

                Duration = HistoryData.LoadedEndTime.Subtract(HistoryData.LoadedStartTime);

                uiDispatcher.Invoke(SetBindableDataSeries);

                // Cleared so a later load without an alert time shows no alert prefix.
                AlertTime = null;
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "Error finalising loading log days");
                Debug.WriteLine(ex.Message);
            }

            // Runs after the catch too, so the busy indicator clears even when finalising fails.
            DisplayBusyIndicator = false;
            System.Diagnostics.Debug.WriteLine("finished loadingLogDb days; counters list size: " + HistoryData.ListAllConnections.Count);

            
            // Forces a full garbage collection once loading is done.
            GC.Collect();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event synchronously on the calling thread, and only if a handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
