/*
 * Loads a stored performance history for one monitored database instance, either from the local
 * log store through LogManager or from the remote service proxy, and turns it into the state a
 * history view binds to. GetHistoryFromLocal and GetHistoryFromService reset the typed history
 * fields and fetch one history object for the instance type. They keep that object in its typed
 * field and in HistoryData, then call FinaliseLogDaysLoading. That step works out the displayed
 * time range, the duration, wait totals, file size changes, deadlock and blocking counts and a
 * condensed blocking timeline, and for SQL Server and Azure SQL data it builds flat
 * community-average series on the same timestamps as the samples. Other calls fetch execution
 * plans, MySQL plan trees and per-drive file IO on demand into public lists, and Dispose releases
 * the LogManager created in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Azure;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.Sql;
using NLog;
using File = priteZaCommon.DTO.Sql.File;
using SqlHistory = priteZaCommon.DTO.Sql.SqlServerHistory;

namespace quateRo.ViewModel
{
    public partial class ServerHistoryVM : INotifyPropertyChanged, IDisposable
    {
        #region Properties

        /// <summary>
        /// Holds the result for both SQL Server and Azure SQL loads; the drive summary, file size,
        /// wait, blocking-count and community-average steps all read from it.
        /// </summary>
        public SqlHistory SqlHistoryData;
        public AzureDbHistory AzureHistoryData;
        /// <summary>
        /// Filled by MySQL and MariaDB loads; FinaliseLogDaysLoading reads its DeadlockList count
        /// when HistoryData is not SQL history.
        /// </summary>
        public MySqlHistory MySqlHistoryData;
        /// <summary>
        /// Filled by Postgres loads; no deadlock list is read from it, so the deadlock count for
        /// this type is zero.
        /// </summary>
        public PgHistory PgHistoryData;
        /// <summary>
        /// Base-typed reference to whichever typed history was loaded last; FinaliseLogDaysLoading
        /// reads the members shared by every type through it, such as ListAllConnections,
        /// MetricsMasterList, the loaded start and end times and the query lists.
        /// </summary>
        public HistoryDataBase HistoryData;
        /// <summary>
        /// Each community list pairs the timestamps of one loaded sample series with a single
        /// constant value from App.CommunitySqlMetrics, or a fixed number for the Azure lists, so
        /// it draws a flat line over exactly those times. FinaliseLogDaysLoading clears and refills
        /// them only when SQL history is loaded, so after a MySQL, MariaDB or Postgres load they
        /// still hold the previous SQL load's points.
        /// </summary>
        public LinkedList<KeyValuePair<DateTime, double>> CommunitySessionsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityRequestsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBlockingList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBlockedList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityTransSecList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCpuMsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCpuPcSqlList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCpuPcTotalList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityDiskReadsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityDiskWritesList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferLookupsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferWritesList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferReadAheadList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBatchesList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCompilationsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityReCompilationsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityTempDbSizeList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityTempDbUsedList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityNetworkSentList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityNetworkReceivedList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityIndexScansList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityIndexSeeksList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityIndexLookupsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityIndexUpdatesList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferRatioList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityPlanRatioList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityPhysicalMbUsedList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBackupList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBulkInsertList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferMbUsedList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferIoReadsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityBufferIoWritesList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityServerLatencyMsList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityCpuPcList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityDataIoPcList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityLogWritePcList { get; set; } = new();
        public LinkedList<KeyValuePair<DateTime, double>> CommunityMemoryPcList { get; set; } = new();

        public DoubleCollection CommunityDashArray { get; set; } 
        
        public SessionSelectionEnum PgSessionSelectionEnum { get; set; }

        public bool IsBusy { get; set; }
        
        /// <summary>
        /// Setting this also writes the value to App.ShowCommunityAverages and saves the volatile
        /// settings; unlike the other setters it has no unchanged-value check, so every assignment
        /// saves and raises PropertyChanged.
        /// </summary>
        public bool DisplayCommunityAverages
        {
            get => displayCommunityAverages;
            set
            {
                App.ShowCommunityAverages = value;
                App.SaveVolatileProperties();
                displayCommunityAverages = value;
                OnPropertyChanged(nameof(DisplayCommunityAverages));
            }
        }

        /// <summary>
        /// Set true at the start of each GetHistory load and cleared by FinaliseLogDaysLoading, by
        /// both loaders after their catch, and by a failed service file IO fetch.
        /// </summary>
        public bool DisplayBusyIndicator
        {
            get => displayBusyIndicator;
            set
            {
                if (displayBusyIndicator == value)
                    return;
                displayBusyIndicator = value;
                OnPropertyChanged(nameof(DisplayBusyIndicator));
            }
        }

        /// <summary>
        /// Starts as plain "Deadlocks" and becomes "Deadlocks (n)" once FinaliseLogDaysLoading has
        /// counted the loaded deadlocks.
        /// </summary>
        public string DeadLockTabHeader
        {
            get => _deadLockTabHeader;
            set
            {
                if (_deadLockTabHeader == value)
                    return;
                _deadLockTabHeader = value;
                OnPropertyChanged(nameof(DeadLockTabHeader));
            }
        }

        public string AlertDetails
        {
            get => alertDetails;
            set
            {
                if (alertDetails == value)
                    return;
                alertDetails = value;
                OnPropertyChanged(nameof(AlertDetails));
            }
        }

        /// <summary>
        /// Starts as "No Data Selected"; the loaders compare the requested instance name against it
        /// to decide whether the cached execution plans belong to another instance.
        /// </summary>
        public string ServerName
        {
            get => serverName;
            set
            {
                if (serverName == value)
                    return;
                serverName = value;
                OnPropertyChanged(nameof(ServerName));
            }
        }

        public string ServerVersion
        {
            get => serverVersion;
            set
            {
                if (serverVersion == value)
                    return;
                serverVersion = value;
                OnPropertyChanged(nameof(ServerVersion));
            }
        }

        /// <summary>
        /// Built only by SetTimeRange, with an alert prefix when AlertTime was set for the load.
        /// </summary>
        public string TimeRange
        {
            get => timeRange;
            set
            {
                if (timeRange == value)
                    return;
                timeRange = value;
                OnPropertyChanged(nameof(TimeRange));
            }
        }

        /// <summary>
        /// Fixed help texts, assigned once in the constructor.
        /// </summary>
        public string TtLogFree { get; set; }
        public string TtLogUsed { get; set; }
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
        /// Help Uris, assigned once by SetUris during construction.
        /// </summary>
        public Uri UrlSessions { get; set; }
        public Uri UrlDiskIo { get; set; }
        public ObservableCollection<HourlyAlertCount> HourlyAlertCountList { get; set; } = new();

        /// <summary>
        /// Replaced as a whole by each file IO snapshot fetch rather than appended to.
        /// </summary>
        public List<File> ListFileIo = new();
        /// <summary>
        /// Rebuilt by ProcessReturnedDriveData with one summary per logged drive, after SQL Server
        /// loads only.
        /// </summary>
        public List<DriveSummary> ListDriveSummary = new();
        /// <summary>
        /// Execution plans fetched per sample time. The plan fetchers append without checking for
        /// an existing time, so fetching one time twice gives two entries; the loaders replace the
        /// list with an empty one when they target a different instance name.
        /// </summary>
        public List<KeyValuePair<DateTime, List<SessionExePlan>>> FetchedExePlansByTime = new();
        public List<string> ExePlanList = new();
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
        public double AvgLineOpacity { get; set; } = 0.8;
        public double AvgLineThickness { get; set; } = 2.5;
        /// <summary>
        /// Alert time passed to the last load; SetTimeRange prefixes the range with it, and
        /// FinaliseLogDaysLoading sets it back to null once the range is built.
        /// </summary>
        public DateTime? AlertTime;
        /// <summary>
        /// Condensed blocking timeline from FinaliseLogDaysLoading; each entry is keyed by the time
        /// a blocking state began.
        /// </summary>
        public List<KeyValuePair<DateTime, string>> BlockingSummaryList;
        /// <summary>
        /// Loaded end time minus loaded start time of the current history.
        /// </summary>
        public TimeSpan Duration;
        /// <summary>
        /// TotalWaitsMs and AvgWaitMs hold the sum of TotalWaits over the SQL waits list and its
        /// integer mean per entry; both keep their previous values when the loaded history has no
        /// waits.
        /// </summary>
        public long TotalWaitsMs;
        public long AvgWaitMs;
        public int BlockingQueries;
        public string BlockingSqlTabHeader;
        public List<string> SqlStatementMasterList;
        public Dictionary<string, List<KeyValuePair<DateTime, double>>> Waits;
        public priteZaCommon.LogManager LogManager;
        protected Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private bool displayBusyIndicator;
        private string timeRange;
        private string serverName;
        private string serverVersion;
        private string _deadLockTabHeader;
        /// <summary>
        /// Deadlock count shown in DeadLockTabHeader.
        /// </summary>
        private int _masterDeadlockCount;
        private bool displayCommunityAverages;
        private string alertDetails;
        /// <summary>
        /// Dispatcher of the thread that constructed the view model; Dispatcher.CurrentDispatcher
        /// creates one for that thread if it has none.
        /// </summary>
        private Dispatcher uiDispatcher;

        #endregion

        /// <summary>
        /// Creates the LogManager from the application's log folder, a template database and the
        /// log size and plan-threshold settings, and connects its exception event to the
        /// application handler. It then sets the initial headers and help texts and assigns the
        /// help Uris.
        /// </summary>
        public ServerHistoryVM()
        {
            Debug.WriteLine("in SqlServerHistoryVM CurrentThread.ManagedThreadId" +
                            Thread.CurrentThread.ManagedThreadId);
            ServerName = "No Data Selected";
            DisplayBusyIndicator = false;

            LogManager = new priteZaCommon.LogManager(App.LogFolder,
                priteZaCommon.Helper.GetTemplateFilePath("logtemplate.db"),
                Properties.Settings.Default.TotalLogsMaxSizeMb,
                Properties.Settings.Default.IndividualLogMaxSizeMb,
                Properties.Settings.Default.LogExePlanThresholdSeconds,
                App.AITelemetry);

            // Paired with the unsubscribe in Dispose.
            LogManager.ExceptionEmitted += App.HandleExceptionsEmitted;

            uiDispatcher = Dispatcher.CurrentDispatcher;
            DeadLockTabHeader = "Deadlocks";
            BlockingSqlTabHeader = "Blocking Sql";
            TtLogFree = "Free space in the databases transaction log(s)\n\nClick for MSDN";
            TtLogUsed = "Used space in the databases transaction log(s)\n\nClick for MSDN";
            TtFree = "Memory used by pages on all free lists\n\nClick for MSDN";
            TtDatabase = "Used by databases\n\nClick for MSDN";
            TtStolen = "Used for miscellaneous server purposes\n (including procedure cache)\n\nClick for MSDN";
            TtReserved = "Used to store temporary rows for sort and hash joins\n\nClick for MSDN";
            TtDiskReads = "Read operations performed by the instance on the underlying storage";
            TtDiskWrites = "Write operations performed by the instance on the underlying storage";
            TtBufferLookups = "Requests to find a page in the buffer pool\n\nClick for MSDN";
            TtBufferLazyWrites =
                "Buffers written by system process that flushes out dirty, aged buffers\n\nClick for MSDN";
            TtBufferReadAheadPages = "Pages read in anticipation of use\n\nClick for MSDN";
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
            TtBufferCacheRatio =
                "Percentage of pages found in the buffer cache without having to read from disk\n\nClick for MSDN";
            TtPlanCacheRatio = "Ratio between cache hits and lookups.\n\nClick for MSDN";
            TtBulkCopy = "Throughput from bulk copy operations\n\nClick for MSDN";
            TtBackupRestore = "Throughput from backup and restore operations\n\nClick for MSDN";
            TtShrink = "Throughput from shrink operations\n\nClick for MSDN";

            SetUris();
        }

        /// <summary>
        /// Removes the handler added in the constructor before disposing the LogManager, so the
        /// disposed instance is no longer connected to the application handler.
        /// </summary>
        public void Dispose()
        {
            LogManager.ExceptionEmitted -= App.HandleExceptionsEmitted;
            LogManager.Dispose();
        }

        /// <summary>
        /// Assigns the help Uri properties; several of them share the same target.
        /// </summary>
        private void SetUris()
        {
            UrlDiskIo = new Uri("http://technet.microsoft.com/en-us/library/cc966412.aspx");
            UrlSessions = new Uri("http://msdn.microsoft.com/en-us/library/ms176013.aspx");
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
            UrlReserved = new Uri(
                "http://blogs.msdn.com/b/sqlqueryprocessing/archive/2010/02/16/understanding-sql-server-memory-grant.aspx");
            UrlBufferManager = new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlComps = new Uri("http://msdn.microsoft.com/en-us/library/ms190911.aspx");
            UrlIndexActivity = new Uri("http://msdn.microsoft.com/en-us/library/ms188755.aspx");
            UrlNetworkIo = new Uri(
                "http://social.msdn.microsoft.com/Forums/en-US/sqldatabaseengine/thread/15f07605-1c85-4b7f-9706-1d8af1b9b967");
            UrlBufferCacheRatio = new Uri("http://msdn.microsoft.com/en-us/library/ms189628.aspx");
            UrlPlanCacheRatio = new Uri("http://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlBulkCopy = new Uri("http://msdn.microsoft.com/en-us/library/ms130809.aspx");
            UrlBackupRestore = new Uri("http://msdn.microsoft.com/en-us/library/ms187048.aspx");
            UrlShrink = new Uri("http://msdn.microsoft.com/en-us/library/ms189035.aspx");
        }

        /// <summary>
        /// Loads history from the local log store, passing requiredDates, startTime, endTime and
        /// alertTime unchanged to LogManager.GetSqlHistory. Any exception is logged and swallowed,
        /// so the caller always sees a completed task, possibly with the typed history fields still
        /// null. The busy indicator is cleared either way.
        /// </summary>
        public async Task GetHistoryFromLocal(string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime = null, DateTime? endTime = null, DateTime? alertTime = null)
        {
            // Awaiting the DispatcherOperation waits until the queued action has run on the
            // application dispatcher, so the indicator is raised before the fetch begins.
            await Application.Current.Dispatcher.BeginInvoke(
                new Action(async () => { DisplayBusyIndicator = true; }));

            await Task.Delay(10);
            Debug.WriteLine("Start GetHistoryFromLocal...");
            try
            {
                // Reloading the same instance keeps the plans already fetched; only a change of
                // instance name empties the cache.
                if (instanceName != ServerName)
                    FetchedExePlansByTime = new List<KeyValuePair<DateTime, List<SessionExePlan>>>();

                ServerName = instanceName;
                // Stored before the fetch so SetTimeRange, reached through FinaliseLogDaysLoading,
                // can prefix the range with the alert time.
                AlertTime = alertTime;
                // Every type's data is reset, so FinaliseLogDaysLoading skips its SQL-only steps for
                // MySQL and Postgres data and a report reads only this load's history.
                SqlHistoryData = null;
                MySqlHistoryData = null;
                PgHistoryData = null;

                // SQL Server is tested in its own if, ahead of the else-if chain; none of the
                // chain's conditions match SQL Server, so each instance type still triggers
                // exactly one fetch.
                if (instanceType == InstanceType.SqlServer)
                {
                    var data = await LogManager.GetSqlHistory(instanceName, instanceType, requiredDates, startTime,
                        endTime,
                        alertTime);

                    // The cast requires LogManager to return the history class that matches the
                    // instance type; any other type throws InvalidCastException, which the catch
                    // below logs.
                    SqlHistoryData = (SqlHistory)data;
                    HistoryData = SqlHistoryData;
                    // Drive summaries are built only here; Azure SQL loads leave ListDriveSummary
                    // holding whatever an earlier SQL Server load put there.
                    ProcessReturnedDriveData();
                }

                if (instanceType == InstanceType.AzureSql)
                {
                    var data = await LogManager.GetSqlHistory(instanceName, instanceType, requiredDates, startTime,
                        endTime,
                        alertTime);
                    // Azure SQL data goes into the same SqlHistoryData field as SQL Server data,
                    // which is how the SQL-only finalisation steps also run for Azure.
                    SqlHistoryData = (SqlHistory)data;
                    HistoryData = SqlHistoryData;
                }
                else if (instanceType == InstanceType.MySql || instanceType == InstanceType.MariaDb)
                {
                    var data = await LogManager.GetSqlHistory(instanceName, instanceType, requiredDates, startTime,
                        endTime,
                        alertTime);
                    // MySQL and MariaDB share the MySqlHistory shape.
                    MySqlHistoryData = (MySqlHistory)data;
                    HistoryData = MySqlHistoryData;
                }
                else if (instanceType == InstanceType.Postgres)
                {
                    var data = await LogManager.GetSqlHistory(instanceName, instanceType, requiredDates, startTime,
                        endTime,
                        alertTime);
                    PgHistoryData = (PgHistory)data;
                    HistoryData = PgHistoryData;
                }

                // Alerts come from the local alerts store, for the range the loaded samples cover.
                if (SqlHistoryData != null && App.AlertsDb != null)
                    SqlHistoryData.AlertsList = await App.AlertsDb.GetAlertsHistory(priteZaCommon.LogManager.StripTypeSuffix(instanceName, instanceType),
                        instanceType, SqlHistoryData.LoadedStartTime, SqlHistoryData.LoadedEndTime);

                // Debug trace only; for non-MySQL loads the null-conditionals make the count print
                // as empty.
                Debug.WriteLine(
                    "gethistoryfromlocal. ListAllConnections.cnt: " +
                    MySqlHistoryData?.ListAllConnections?.Count);
                // Runs after the fetch and alert lookup have succeeded, to work out the range,
                // counters and summaries from HistoryData.
                FinaliseLogDaysLoading();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            DisplayBusyIndicator = false;
        }

        /// <summary>
        /// Maps an instance name to a type through the view model that Helper.GetVmFromInstanceName
        /// finds. The result is AzureSql only for a DesktopAzureDbVM; it is SqlServer for a
        /// SqlServerVMDt, for any other view model type, and when no view model is found.
        /// </summary>
        private InstanceType GetInstanceTypeFromServerName(string serverName)
        {
            var vm = Helper.GetVmFromInstanceName(serverName);
            var type = InstanceType.SqlServer;

            if (vm != null)
            {
                if (vm is DesktopAzureDbVM)
                    type = InstanceType.AzureSql;

                if (vm is SqlServerVMDt)
                    type = InstanceType.SqlServer;
            }
            else
            {
                Debug.WriteLine("Cant get instance type so returning");
            }

            return type;
        }


        /// <summary>
        /// Fills session.QueryPlanTree at most once: a null session, or one that already holds a
        /// tree, returns at once. When not connected to the service, the plan comes from LogManager
        /// and only its QueryPlanTree is copied onto the caller's session. When connected, the tree
        /// of a newly constructed MySqlSession is copied instead. A failure is logged and leaves
        /// the session unchanged.
        /// </summary>
        public async Task GetMySqlSessionExecutionPlan(string serverName, MySqlSession session)
        {
            try
            {
                if (session == null) return;
                if (session.QueryPlanTree != null) return;

                var s = new MySqlSession();
                if (!App.IsConnectedToPriteZaService)
                {
                    var data = await LogManager.GetMySqlSessionExecutionPlan(serverName, session);
                    s = data;
                }
                session.QueryPlanTree = s.QueryPlanTree;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Follows the same flow as GetHistoryFromLocal, except that the history comes from the
        /// remote service proxy. The busy flag is set directly on the calling thread rather than
        /// through the dispatcher, and no local alerts lookup is made. The proxy timeout is raised
        /// to ten minutes for the request.
        /// </summary>
        public async Task GetHistoryFromService(string instanceName, InstanceType instanceType,
            List<int> requiredDates,
            DateTime? startTime = null, DateTime? endTime = null, DateTime? alertTime = null)
        {
            DisplayBusyIndicator = true;
            if (instanceName != ServerName)
                FetchedExePlansByTime = new List<KeyValuePair<DateTime, List<SessionExePlan>>>();

            ServerName = instanceName;
            AlertTime = alertTime;
            SqlHistoryData = null;
            MySqlHistoryData = null;
            PgHistoryData = null;
            try
            {
                App.PriteZaServerProxy.SetProxyTimeout(TimeSpan.FromMinutes(10));

                if (instanceType == InstanceType.SqlServer)
                {
                    var data = await App.PriteZaServerProxy.Service.RequestHistoryData(instanceName, instanceType,
                        requiredDates,
                        startTime, endTime, alertTime);

                    SqlHistoryData = (SqlHistory)data;
                    HistoryData = SqlHistoryData;
                    ProcessReturnedDriveData();
                }

                if (instanceType == InstanceType.AzureSql)
                {
                    var data = await App.PriteZaServerProxy.Service.RequestHistoryData(instanceName, instanceType,
                        requiredDates,
                        startTime, endTime, alertTime);
                    SqlHistoryData = (SqlHistory)data;
                    HistoryData = SqlHistoryData;
                }
                else if (instanceType == InstanceType.MySql || instanceType == InstanceType.MariaDb)
                {
                    var data = await App.PriteZaServerProxy.Service.RequestHistoryData(instanceName, instanceType,
                        requiredDates,
                        startTime, endTime, alertTime);
                    MySqlHistoryData = (MySqlHistory)data;
                    HistoryData = MySqlHistoryData;
                }
                else if (instanceType == InstanceType.Postgres)
                {
                    var data = await App.PriteZaServerProxy.Service.RequestHistoryData(instanceName, instanceType,
                        requiredDates,
                        startTime, endTime, alertTime);
                    PgHistoryData = (PgHistory)data;
                    HistoryData = PgHistoryData;
                }


                FinaliseLogDaysLoading();
            }
            catch (Exception e)
            {
                // Failures are logged and also passed to App.EnqueueException; no exception
                // reaches the caller.
                var s = "Error getting sql history from service: " + e;
                _logger.Error(e);

                App.EnqueueException(e, "Error getting sql history from serice");
            }

            // Set back after the catch, so the one-minute timeout returns whether the request
            // succeeded or failed.
            App.PriteZaServerProxy.SetProxyTimeout(TimeSpan.FromMinutes(1));
            DisplayBusyIndicator = false;
        }

        /// <summary>
        /// Rebuilds ListDriveSummary from SqlHistoryData.LoggedDrives, one summary per drive key,
        /// leaving out samples keyed at DateTime.MinValue before totals, averages, maxima and
        /// minima are taken. It needs SqlHistoryData to be set; both callers run it right after
        /// assigning a SQL Server history.
        /// </summary>
        private void ProcessReturnedDriveData()
        {
            try
            {
                // Cleared first, so a history with no logged drives ends with an empty list rather
                // than the previous instance's drives.
                ListDriveSummary.Clear();
                if (SqlHistoryData.LoggedDrives == null)
                    return;

                foreach (var item in SqlHistoryData.LoggedDrives)
                {
                    // Sum gives zero for a drive with no dated samples, but Average, Max and Min
                    // throw on an empty sequence of non-nullable values. The catch then logs the
                    // error, and the list keeps only the drives summarised before that one.
                    var itemsWithData = item.Value.Where(x => x.Key > DateTime.MinValue);
                    var res = new DriveSummary()
                    {
                        DriveName = item.Key,
                        TotalReads = itemsWithData.Sum(x => x.Value.DiskReadsSec),
                        TotalWrites = itemsWithData.Sum(x => x.Value.DiskWritesSec),
                        AvgPcDiskTime = itemsWithData.Average(x => x.Value.PcDiskTime),
                        AvgPcDiskIdle = itemsWithData.Average(x => x.Value.PcIdleTime),
                        AvgDiskQueueLength = itemsWithData.Average(x => x.Value.CurrentDiskQueueLength),
                        MaxDiskQueueLength = itemsWithData.Max(x => x.Value.CurrentDiskQueueLength),
                        AvgReadDiskTimeMs = itemsWithData.Average(x => x.Value.AvgDiskSecRead),
                        AvgWriteDiskTimeMs = itemsWithData.Average(x => x.Value.AvgDiskSecWrite),
                        MaxReadDiskTimeMs = itemsWithData.Max(x => x.Value.AvgDiskSecRead),
                        MaxWriteDiskTimeMs = itemsWithData.Max(x => x.Value.AvgDiskSecWrite),
                        MinFreeMb = itemsWithData.Min(x => x.Value.FreeMegabytes)
                    };

                    ListDriveSummary.Add(res);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Appends the plans logged locally for one sample time, keyed by that time. There is no
        /// catch, so a failing fetch reaches the caller and nothing is appended.
        /// </summary>
        public async Task GetExePlansFromLocal(string instanceName, DateTime sampleTime)
        {
            FetchedExePlansByTime.Add(new KeyValuePair<DateTime, List<SessionExePlan>>(sampleTime,
                await LogManager.GetExePlansForSampleTime(instanceName, sampleTime)));
        }

        public async Task GetExePlansFromService(string instanceName, DateTime sampleTime)
        {
            try
            {
                // The service request and the append run in a thread-pool task; on failure the
                // error is logged and nothing is appended.
                await Task.Run(async () =>
                {
                    FetchedExePlansByTime.Add(new KeyValuePair<DateTime, List<SessionExePlan>>(sampleTime,
                        await App.PriteZaServerProxy.Service.RequestExePlansByTimeAsync(instanceName, sampleTime)));
                });
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Makes no history request itself. It records the instance name and alert time, leaves the
        /// proxy timeout at one minute, and reruns FinaliseLogDaysLoading over the HistoryData
        /// already held. A non-null alertTime therefore shows up again as the alert prefix of
        /// TimeRange.
        /// </summary>
        public async Task GetPlanFromService(string instanceName,
            List<int> requiredDates, DateTime? startTime = null, DateTime? endTime = null, DateTime? alertTime = null)
        {
            ServerName = instanceName;
            AlertTime = alertTime;
            try
            {
                var channel = App.PriteZaServerProxy.Service as IClientChannel;
                App.PriteZaServerProxy.SetProxyTimeout(TimeSpan.FromMinutes(4));
                App.PriteZaServerProxy.SetProxyTimeout(TimeSpan.FromMinutes(1));
                FinaliseLogDaysLoading();
            }
            catch (Exception e)
            {
                var s = "Error getting sql history from serice: " + e;
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Builds TimeRange as "(start - end)", each time written as abbreviated month, two-digit
        /// day and 24-hour hour and minute in the invariant culture, so month names do not follow
        /// the user's locale. When AlertTime has a value, the text becomes "Alert @ &lt;alert&gt;
        /// Showing (start - end)" with two spaces before Showing, and PropertyChanged fires once
        /// for each assignment.
        /// </summary>
        public void SetTimeRange(DateTime start, DateTime end)
        {
            TimeRange = "(" + start.ToString("MMM dd HH:mm", DateTimeFormatInfo.InvariantInfo) + " - " +
                        end.ToString("MMM dd HH:mm", DateTimeFormatInfo.InvariantInfo) + ")";

            if (AlertTime.HasValue)
            {
                var a = AlertTime.Value;
                TimeRange = "Alert @ " + a.ToString("MMM dd HH:mm", DateTimeFormatInfo.InvariantInfo) +
                            "  Showing " + TimeRange;
            }
        }


        /// <summary>
        /// Works out every display value from HistoryData after a load, so it needs HistoryData to
        /// be set. Order matters: the range is built while AlertTime still holds the load's alert,
        /// and AlertTime is cleared only afterwards. The steps that read SqlHistoryData run only
        /// when it is non-null, which after the loaders means SQL Server or Azure SQL data. An
        /// exception is logged and skips every later step, so the fields set after that point keep
        /// the previous load's values.
        /// </summary>
        private void FinaliseLogDaysLoading()
        {
            try
            {
                // ListAllConnections is treated as time-ordered: its first and last keys become
                // the range.
                if (HistoryData.ListAllConnections.Count > 0)
                {
                    var start = HistoryData.ListAllConnections[0].Key;
                    var end = HistoryData.ListAllConnections[HistoryData.ListAllConnections.Count - 1].Key;
                    SetTimeRange(start, end);
                }
                else
                {
                    // Without connection samples, the longest metrics series sets the range. For
                    // example, series of 3, 7 and 7 points give maxPoints 7, and the first and
                    // last keys of the first 7-point series are used. If every series is empty,
                    // maxPoints stays 0, the first empty series matches, and First() throws, which
                    // the catch logs.
                    if (HistoryData.MetricsMasterList?.Count > 0)
                    {
                        var maxPoints = 0;
                        foreach (var item in HistoryData.MetricsMasterList)
                        {
                            if (item.Count > maxPoints)
                                maxPoints = item.Count;
                        }

                        foreach (var item in HistoryData.MetricsMasterList)
                        {
                            if (item.Count == maxPoints)
                            {
                                SetTimeRange(item.First().Key, item.Last().Key);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Used when there are no samples to read times from.
                        SetTimeRange(HistoryData.LoadedStartTime, HistoryData.LoadedEndTime);
                    }
                }

                // Always taken from the loaded times, even when the displayed range came from
                // sample keys.
                Duration = HistoryData.LoadedEndTime.Subtract(HistoryData.LoadedStartTime);

                // The null-conditional makes this test false for non-SQL data. Integer division
                // applies: waits totalling 1000 over 3 entries give AvgWaitMs 333.
                if (SqlHistoryData?.WaitsList.Count > 0)
                {
                    TotalWaitsMs = SqlHistoryData.WaitsList.Sum(x => x.TotalWaits);
                    AvgWaitMs = TotalWaitsMs / SqlHistoryData.WaitsList.Count;
                }

                if (SqlHistoryData != null)
                {
                    // For example, four blocking query records give the header "Blocking SQL (4)".
                    BlockingQueries = SqlHistoryData.BlockingQueriesList.Count;
                    BlockingSqlTabHeader = string.Format("Blocking SQL ({0})", BlockingQueries);
                    SetFileSizesData();
                    // Every community series is cleared before it is refilled, so repeated loads
                    // do not stack points; the Azure-only series are cleared here as well and
                    // refilled further down.
                    CommunitySessionsList.Clear();
                    CommunityRequestsList.Clear();
                    CommunityBlockingList.Clear();
                    CommunityBlockedList.Clear();
                    CommunityTransSecList.Clear();
                    CommunityCpuMsList.Clear();
                    CommunityCpuPcSqlList.Clear();
                    CommunityCpuPcTotalList.Clear();
                    CommunityDiskReadsList.Clear();
                    CommunityDiskWritesList.Clear();
                    CommunityBufferLookupsList.Clear();
                    CommunityBufferWritesList.Clear();
                    CommunityBufferReadAheadList.Clear();
                    CommunityBatchesList.Clear();
                    CommunityCompilationsList.Clear();
                    CommunityReCompilationsList.Clear();
                    CommunityBufferRatioList.Clear();
                    CommunityPlanRatioList.Clear();
                    CommunityPhysicalMbUsedList.Clear();
                    CommunityNetworkReceivedList.Clear();
                    CommunityNetworkSentList.Clear();
                    CommunityIndexScansList.Clear();
                    CommunityIndexSeeksList.Clear();
                    CommunityIndexLookupsList.Clear();
                    CommunityIndexUpdatesList.Clear();
                    CommunityBufferIoReadsList.Clear();
                    CommunityBufferIoWritesList.Clear();
                    CommunityTempDbSizeList.Clear();
                    CommunityTempDbUsedList.Clear();
                    CommunityBackupList.Clear();
                    CommunityBulkInsertList.Clear();
                    CommunityBufferMbUsedList.Clear();
                    CommunityServerLatencyMsList.Clear();
                    CommunityCpuPcList.Clear();
                    CommunityDataIoPcList.Clear();
                    CommunityLogWritePcList.Clear();
                    CommunityMemoryPcList.Clear();


                    // Each community series takes its timestamps from the sample list it is drawn
                    // against, so the flat line spans the same times; the session, request,
                    // blocking and blocked averages follow the connection samples.
                    foreach (var item in HistoryData.ListAllConnections)
                    {
                        CommunitySessionsList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgAllSessions));
                        CommunityRequestsList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgActiveSessions));
                        CommunityBlockingList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgBlockingSessions));
                        CommunityBlockedList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgBlockedSessions));
                    }

                    SqlHistoryData.ListTransactionsSec.ForEach(x =>
                        CommunityTransSecList.AddLast(
                            new KeyValuePair<DateTime, double>(x.Key, App.CommunitySqlMetrics.AvgTransSec)));
                    SqlHistoryData.ListCpu.ForEach(x =>
                        CommunityCpuMsList.AddLast(
                            new KeyValuePair<DateTime, double>(x.Key, App.CommunitySqlMetrics.AvgCpuMs)));
                    foreach (var item in SqlHistoryData.ListSqlCpuPc)
                    {
                        CommunityCpuPcSqlList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgCpuPcSql));
                        // The value is AvgCpuPcSql plus AvgCpuPcTotal, not AvgCpuPcTotal alone.
                        CommunityCpuPcTotalList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgCpuPcSql + App.CommunitySqlMetrics.AvgCpuPcTotal));
                    }

                    foreach (var item in SqlHistoryData.ListReads)
                    {
                        CommunityDiskReadsList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgDiskReads));
                        CommunityDiskWritesList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgDiskWrites));
                    }

                    foreach (var item in SqlHistoryData.ListBufferPageLookupsSec)
                    {
                        CommunityBufferLookupsList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBufferLookups));
                        CommunityBufferWritesList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBufferWrites));
                        CommunityBufferReadAheadList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgBufferReadAhead));
                    }

                    foreach (var item in SqlHistoryData.ListBatchRequests)
                    {
                        CommunityBatchesList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBatches));
                        CommunityCompilationsList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgCompilations));
                        CommunityReCompilationsList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgReCompilations));
                    }

                    foreach (var item in SqlHistoryData.ListTempDbLogFreeMb)
                    {
                        // The size value is the free average plus the used average; for example,
                        // 300 free and 200 used put the size line at 500.
                        CommunityTempDbSizeList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgTempDbFree + App.CommunitySqlMetrics.AvgTempDbUsed));
                        CommunityTempDbUsedList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgTempDbUsed));
                    }

                    // Both network series take their times from the packets-received samples.
                    foreach (var item in SqlHistoryData.ListPacketsReceived)
                    {
                        CommunityNetworkSentList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgNetworkSent));
                        CommunityNetworkReceivedList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgNetworkReceived));
                    }

                    // All four index series follow the index lookup sample times.
                    foreach (var item in SqlHistoryData.ListIndexLookups)
                    {
                        CommunityIndexScansList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgIndexScans));
                        CommunityIndexSeeksList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgIndexSeeks));
                        CommunityIndexLookupsList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgIndexLookups));
                        CommunityIndexUpdatesList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgIndexUpdates));
                    }

                    foreach (var item in SqlHistoryData.ListBufferCacheHitRatio)
                    {
                        CommunityBufferRatioList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBufferRatio));
                        CommunityPlanRatioList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgPlanRatio));
                    }

                    foreach (var item in SqlHistoryData.ListPhysicalMemoryInUseMb)
                    {
                        CommunityPhysicalMbUsedList.AddLast(new KeyValuePair<DateTime, double>(item.Key,
                            App.CommunitySqlMetrics.AvgPhysicalMbUsed));
                    }

                    foreach (var item in SqlHistoryData.ListBackupRestoreThroughputSec)
                    {
                        CommunityBackupList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBackup));
                        CommunityBulkInsertList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBulkInsert));
                    }

                    // The buffer MB used and buffer IO series follow the buffer free page sample
                    // times.
                    foreach (var item in SqlHistoryData.ListBufferFreePages)
                    {
                        CommunityBufferMbUsedList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBufferMbUsed));
                        CommunityBufferIoReadsList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBufferIoReads));
                        CommunityBufferIoWritesList.AddLast(
                            new KeyValuePair<DateTime, double>(item.Key, App.CommunitySqlMetrics.AvgBufferIoWrites));
                    }
                }

                // SQL history gives its deadlock graph count and MySQL or MariaDB history gives
                // its deadlock list count; Postgres data matches neither cast and gives 0.
                _masterDeadlockCount = (HistoryData as SqlHistory)?.DeadlocksGraphList.Count ?? (HistoryData as MySqlHistory)?.DeadlockList.Count ?? 0;
                DeadLockTabHeader = string.Format("Deadlocks ({0})", _masterDeadlockCount);
                // Cleared only after SetTimeRange has used it above; later SetTimeRange calls show
                // no alert prefix unless AlertTime is set again.
                AlertTime = null;

                // Condenses blocking into state changes. Each time that has an active query yields
                // an event text: the comma-joined "Session X blocked by Y" pairs recorded as
                // blocking at that time, or "No Blocking". A new entry is added only when the text
                // differs from the previous one, and the previous entry is then rewritten with "
                // until <time>".
                BlockingSummaryList = new List<KeyValuePair<DateTime, string>>();
                var lastEvent = "";
                var noBlockingString = "No Blocking";

                var bqOrdered = HistoryData.ActiveQueriesList.OrderBy(x => x.Time);
                // Distinct runs on the query records before projecting to times, so one time can
                // appear once per active query record; a repeated time rebuilds the same text as
                // lastEvent and adds nothing.
                var currentMinuteList = bqOrdered.Distinct().Select(x => x.Time);


                foreach (var currentMinute in currentMinuteList)
                {
                    var evt = "";
                    var currentMinute1 = currentMinute;
                    var recordsAtMinute = HistoryData.BlockingQueriesList.Where(x => x.Time == currentMinute1);
                    var activeQueriesAtMinute = HistoryData.ActiveQueriesList.Where(x => x.Time == currentMinute1);

                    if (recordsAtMinute.Any())
                    {
                        foreach (var item in recordsAtMinute)
                        {
                            if (!string.IsNullOrEmpty(evt))
                                evt += ", ";

                            evt += ("Session " + item.Spid + " blocked by " + item.Blocked);
                        }
                    }
                    else
                    {
                        evt = noBlockingString;
                    }

                    // Trace: t1 has no blocking, t2 has session 55 blocked by 60, t3 has the same,
                    // t4 has none. t1 adds (t1, No Blocking). t2 rewrites that to (t1, No Blocking
                    // until t2) and adds (t2, Session 55 blocked by 60). t3 matches and is
                    // skipped. t4 rewrites the second entry to end with until t4 and adds (t4, No
                    // Blocking), so the last entry never gets an until suffix.
                    if (evt != lastEvent)
                    {
                        if (BlockingSummaryList.Any())
                        {
                            var newstring = lastEvent + " until " + currentMinute;

                            var newkvp = new KeyValuePair<DateTime, string>(BlockingSummaryList.Last().Key, newstring);
                            var lastLast = BlockingSummaryList.Last();
                            // KeyValuePair is immutable, so the last entry is removed and replaced
                            // rather than edited.
                            BlockingSummaryList.Remove(lastLast);
                            BlockingSummaryList.Add(newkvp);
                        }

                        var kvp = new KeyValuePair<DateTime, string>(currentMinute, evt);
                        BlockingSummaryList.Add(kvp);
                        lastEvent = evt;
                    }
                }

                // The first entry reads exactly "No Blocking" only when no change followed it, so
                // it was never rewritten; a range with no blocking at all therefore ends with an
                // empty list.
                if (BlockingSummaryList.Count > 0)
                {
                    if (BlockingSummaryList[0].Value == noBlockingString)
                        BlockingSummaryList.RemoveAt(0);
                }

                // For Azure SQL data, these five series get fixed values at each Azure sample time
                // rather than values from App.CommunitySqlMetrics.
                if (HistoryData.InstanceType == InstanceType.AzureSql)
                {
                    var sqlH = HistoryData as SqlHistory;

                    foreach (var item in sqlH.ListAzureDbServerLatencyMs)
                    {
                        CommunityServerLatencyMsList.AddLast(new KeyValuePair<DateTime, double>(item.Key, 70));
                    }

                    foreach (var item in sqlH.ListAzureDbAvgCpuPc)
                    {
                        CommunityCpuPcList.AddLast(new KeyValuePair<DateTime, double>(item.Key, 30));
                        CommunityDataIoPcList.AddLast(new KeyValuePair<DateTime, double>(item.Key, 10));
                        CommunityLogWritePcList.AddLast(new KeyValuePair<DateTime, double>(item.Key, 20));
                        CommunityMemoryPcList.AddLast(new KeyValuePair<DateTime, double>(item.Key, 75));
                    }
                }


                // Cleared here too, so the indicator is off after a successful finalisation,
                // whichever method called it.
                DisplayBusyIndicator = false;
                Debug.WriteLine("finished loadingLogDb days; counters list size: " + HistoryData.ListAllConnections.Count);
                GC.Collect();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// For each logged file with at least one size sample, sets MaxSizeMb and MinSizeMb to the
        /// largest and smallest FileSize and ChangeMb to their difference; files without samples
        /// keep their earlier values. For example, sizes 100, 250 and 180 give max 250, min 100 and
        /// change 150. An exception is logged, and the files after it are left unprocessed.
        /// </summary>
        private void SetFileSizesData()
        {
            try
            {
                foreach (var item in SqlHistoryData.LoggedFilesList)
                {
                    if (item.ListFileSize.Count > 0)
                    {
                        item.MaxSizeMb =
                            item.ListFileSize.Aggregate((l, r) => l.Value.FileSize > r.Value.FileSize ? l : r).Value
                                .FileSize;
                        item.MinSizeMb =
                            item.ListFileSize.Aggregate((l, r) => l.Value.FileSize < r.Value.FileSize ? l : r).Value
                                .FileSize;
                        item.ChangeMb = item.MaxSizeMb - item.MinSizeMb;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Replaces ListFileIo with the local snapshot for one drive at one sample time; with no
        /// catch, errors reach the caller and the previous list stays.
        /// </summary>
        public async Task GetDrivesFileIoSnapthotFromLocal(string instanceName, DateTime sampleTime,
            string drive)
        {
            ListFileIo =
                await LogManager.GetDrivesFileIoSnapthot(instanceName, sampleTime, drive);
            Debug.Write("");
        }

        /// <summary>
        /// Records the instance name and assigns ListFileIo inside a thread-pool task; on failure
        /// it logs the error, clears the busy indicator and leaves ListFileIo as it was.
        /// </summary>
        public async Task GetDrivesFileIoSnapthotFromService(string instanceName, DateTime sampleTime,
            string drive)
        {
            ServerName = instanceName;
            try
            {
                await Task.Run(async () =>
                {
                    return ListFileIo =
                        await App.PriteZaServerProxy.Service.RequestDrivesFileIoSnapshot(instanceName, sampleTime,
                            drive);
                });
            }
            catch (Exception e)
            {
                var s = "Error getting file io at time from serice: " + e;
                _logger.Error(e, s);
                Debug.WriteLine(s);
                DisplayBusyIndicator = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on the calling thread; the setters above call it only after
        /// storing the new value.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
