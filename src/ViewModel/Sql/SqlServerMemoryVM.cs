/*
 * Shows a SQL Server instance's memory state as a tree-view item. It turns server counters into
 * chart tooltips and display strings, keeps flat rolling-average baseline series for the memory
 * charts, and loads buffer-pool, memory-clerk and memory-cache breakdowns. Each DataRefreshed
 * event from the server view model feeds the RollingAverage counters, rebuilds the average lists,
 * then posts UpdateCollections to the dispatcher captured at construction. Breakdowns come from
 * the priteZa service proxy when App.IsConnectedToPriteZaService is set, otherwise from queries
 * built by CreateSqlQueries. Caches and clerks load on a BackgroundWorker and are copied into
 * observable collections when it completes, while buffers load synchronously and can be cancelled
 * through the stored SqlCommand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Infragistics.Controls.Charts;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Vm;
using Microsoft.Data.SqlClient;
using quateRo.Model.Sql;
using NLog;
using Brushes = System.Windows.Media.Brushes;
using DataRowExtensions = System.Data.DataRowExtensions;
using Pen = System.Drawing.Pen;

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// The constructor subscribes to the server view model's DataRefreshed event, and Dispose
    /// removes that handler. Until then the publisher holds a delegate to this object, keeping it
    /// reachable and still receiving refresh calls.
    /// </summary>
    public class SqlServerMemoryVM : TreeViewItemVM
    {
        /// <summary>
        /// Row shape bound through Clerks, filled from the MemoryClerks columns type, name and
        /// pages_mb by the worker's completion handler.
        /// </summary>
        public struct clerk
        {
            public string name { get; set; }
            public string type { get; set; }
            public float pages_mb { get; set; }
        }

        /// <summary>
        /// Row shape bound through Caches. Its three numbers are parsed from text in the completion
        /// handler, so a row that fails to parse is logged and left out.
        /// </summary>
        public struct cache
        {
            public string name { get; set; }
            public float pages_mb { get; set; }
            public float pages_used_mb { get; set; }
            public float entries { get; set; }
        }

        #region public properties 

        /// <summary>
        /// The setter returns early on an unchanged value, so bindings get PropertyChanged only on
        /// a real change; every guarded property below follows the same pattern.
        /// </summary>
        public string HardFaultChartDisabledText
        {
            get { return _hardFaultChartDisabledText; }
            set
            {
                if (_hardFaultChartDisabledText == value)
                    return;
                _hardFaultChartDisabledText = value;
                this.OnPropertyChanged("HardFaultChartDisabledText");
            }
        }

        public System.Windows.Visibility HardFaultChartDisabledPermissionVisibility
        {
            get { return _hardFaultChartDisabledPermissionVisibility; }
            set
            {
                if (_hardFaultChartDisabledPermissionVisibility == value)
                    return;
                _hardFaultChartDisabledPermissionVisibility = value;
                this.OnPropertyChanged("HardFaultChartDisabledPermissionVisibility");
            }
        }

        private string _hardFaultChartDisabledText;
        private Visibility _hardFaultChartDisabledPermissionVisibility;

        /// <summary>
        /// Unlike the guarded properties, this setter raises PropertyChanged on every assignment.
        /// UpdateCollections sets it on each refresh to the OS available megabytes, or to N/A when
        /// perfmon server counters are not connected.
        /// </summary>
        public string OsAvaliableDisplay
        {
            get
            {
                return osAvaliableDisplay;

            }
            set
            {
                osAvaliableDisplay = value;
                OnPropertyChanged("OsAvaliableDisplay");

            }
        }

        private string osAvaliableDisplay;

        /// <summary>
        /// Mirrors App.ShowHourBaseline and is reassigned on every selected refresh in
        /// SqlServerDataRefreshed.
        /// </summary>
        public bool DisplayAverages
        {
            get
            {
                return displayAverages;

            }
            set
            {
                displayAverages = value;
                OnPropertyChanged("DisplayAverages");

            }
        }

        private bool displayAverages;

		/// <summary>
		/// Dash pattern for the average lines, set to { 4, 2 } in the constructor.
		/// </summary>
		public DoubleCollection AvgDashArray { get; set; }

		/// <summary>
		/// Initial styling for the average lines, 2.5 thick and 0.8 opaque; nothing in this class
		/// changes these values afterwards.
		/// </summary>
		public double AvgLineThickness { get; set; } = 2.5; 

        public double AvgLineOpacity { get; set; } = 0.8;

		/// <summary>
		/// One RollingAverage per baseline series, registered in the constructor. The same keys
		/// match service hourly baselines and are read when the lists are rebuilt, so a new key
		/// needs its own list and AddLast block.
		/// </summary>
		private Dictionary<string, RollingAverage> RACountersDic = new Dictionary<string, RollingAverage>();

		/// <summary>
		/// Each list holds one point per CPU sample timestamp, all with the same averaged value,
		/// which draws a flat baseline across the chart's time range. All eleven lists are cleared
		/// and refilled together in SqlServerDataRefreshed.
		/// </summary>
		public LinkedList<KeyValuePair<DateTime, double>> PlanCacheRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		/// <summary>
		/// The three stacked lists are cumulative tops: instance only, instance plus other
		/// processes, and that plus OS available memory.
		/// </summary>
		public LinkedList<KeyValuePair<DateTime, double>> StackedOsAvailableMbRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> StackedOtherMbRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> StackedInstanceMbRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> GrantsOutstandingRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> GrantsPendingRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> WorkspaceGrantedRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> BufferPagePhysicalReadsSecRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> BufferPagePhysicalWritesSecRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> OsPagesSecRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();
		public LinkedList<KeyValuePair<DateTime, double>> FreeListStallsRAList { get; set; } = new LinkedList<KeyValuePair<DateTime, double>>();

		/// <summary>
		/// Read-only to bindings; the backing field is set from the server display name in the
		/// constructor and again in UpdateCollections.
		/// </summary>
		public string ControlTitle
        {
            get { return _controlTitle; }
        }
        
        public SqlServerVMDt SqlServerVM { get; set; }


        #region Public Data

        /// <summary>
        /// Per-database buffer-pool usage from RefreshBuffers. It is cleared when a refresh starts,
        /// then replaced by the service list or appended to from the SQL result.
        /// </summary>
        public List<BufferDescriptor> BufferList;
        /// <summary>
        /// Set once a buffers refresh attempt ends, including an attempt that failed and was
        /// logged.
        /// </summary>
        public bool HasRefreshedBuffers;
        /// <summary>
        /// Set when the caches worker is started, not when it completes.
        /// </summary>
        public bool HasRefreshedClerks;

        /// <summary>
        /// Created with db_name, mb and c columns. RefreshBuffers replaces it with a new table
        /// loaded from the reader, and LoadBuffersTableFromSql clears and reloads whichever
        /// instance is current.
        /// </summary>
        public DataTable BuffersTable;

        /// <summary>
        /// Rebuilt from MemoryClerks by the worker completion handler, with the largest pages_mb
        /// first.
        /// </summary>
        public ObservableCollection<clerk> Clerks;

        public ObservableCollection<cache> Caches;

        /// <summary>
        /// Filled on the worker thread by bgwCachesOnDoWork and read on completion. Its column
        /// order type, name, pages_mb is relied on by index in the completion handler.
        /// </summary>
        public DataTable MemoryClerks;

        /// <summary>
        /// Columns are name, pages_mb, pages_used_mb and entries, which the completion handler
        /// reads as indexes 0 to 3.
        /// </summary>
        public DataTable MemoryCaches;

        /// <summary>
        /// Drives a busy indicator for the buffers view; LoadBuffersTableFromSql sets it to true
        /// before loading.
        /// </summary>
        public bool BuffersBusyIndicatorVisible
        {
            get { return _buffersBusyIndicatorVisible; }
            set
            {
                if (_buffersBusyIndicatorVisible == value)
                    return;
                _buffersBusyIndicatorVisible = value;
                OnPropertyChanged("BuffersBusyIndicatorVisible");
            }
        }

        public string ChartBuffersTooltip
        {
            get { return _chartBuffersTooltip; }
            set
            {
                if (_chartBuffersTooltip == value)
                    return;
                _chartBuffersTooltip = value;
                OnPropertyChanged("ChartBuffersTooltip");
            }
        }

        public string ChartInstanceTooltip
        {
            get { return _chartInstanceTooltip; }
            set
            {
                if (_chartInstanceTooltip == value)
                    return;
                _chartInstanceTooltip = value;
                OnPropertyChanged("ChartInstanceTooltip");
            }
        }

        public string ChartPlanCacheTooltip
        {
            get { return _chartPlanCacheTooltip; }
            set
            {
                if (_chartPlanCacheTooltip == value)
                    return;
                _chartPlanCacheTooltip = value;
                OnPropertyChanged("ChartPlanCacheTooltip");
            }
        }

        public string ChartWorkSpaceTooltip
        {
            get { return _chartWorkSpaceTooltip; }
            set
            {
                if (_chartWorkSpaceTooltip == value)
                    return;
                _chartWorkSpaceTooltip = value;
                OnPropertyChanged("ChartWorkSpaceTooltip");
            }
        }

        public string ChartServerMemoryTooltip
        {
            get { return _chartServerMemoryTooltip; }
            set
            {
                if (_chartServerMemoryTooltip == value)
                    return;
                _chartServerMemoryTooltip = value;
                OnPropertyChanged("ChartServerMemoryTooltip");
            }
        }

        public string ChartHardFaultsTooltip
        {
            get { return _chartHardFaultsTooltip; }
            set
            {
                if (_chartHardFaultsTooltip == value)
                    return;
                _chartHardFaultsTooltip = value;
                OnPropertyChanged("ChartHardFaultsTooltip");
            }
        }

        public string ChartPhysicalIoSecTooltip
        {
            get { return _chartPhysicalIoSecTooltip; }
            set
            {
                if (_chartPhysicalIoSecTooltip == value)
                    return;
                _chartPhysicalIoSecTooltip = value;
                OnPropertyChanged("ChartPhysicalIoSecTooltip");
            }
        }

        public string ChartPleTooltip
        {
            get { return _chartPleTooltip; }
            set
            {
                if (_chartPleTooltip == value)
                    return;
                _chartPleTooltip = value;
                OnPropertyChanged("ChartPleTooltip");
            }
        }

        public string ChartMemGrantsPendingTooltip
        {
            get { return _chartMemGrantsPendingTooltip; }
            set
            {
                if (_chartMemGrantsPendingTooltip == value)
                    return;
                _chartMemGrantsPendingTooltip = value;
                OnPropertyChanged("ChartMemGrantsPendingTooltip");
            }
        }

        public string ChartFreeListStallsTooltip
        {
            get { return _chartFreeListStallsTooltip; }
            set
            {
                if (_chartFreeListStallsTooltip == value)
                    return;
                _chartFreeListStallsTooltip = value;
                OnPropertyChanged("ChartFreeListStallsTooltip");
            }
        }

        /// <summary>
        /// Plan cache size in MB as formatted text, computed in UpdateCollections as PlanCachePages
        /// divided by 128.
        /// </summary>
        public string PlanCacheMb
        {
            get { return _planCacheMb; }
            set
            {
                if (_planCacheMb == value)
                    return;
                _planCacheMb = value;
                OnPropertyChanged("PlanCacheMb");
            }
        }

        //tooltips for stats
        public string TtServerPhysical { get; set; }

        public string TtInstanceUsed { get; set; }

        public string TtInstanceTarget { get; set; }

        public string TtFree { get; set; }

        public string TtDatabase { get; set; }

        public string TtStolen { get; set; }

        public string TtReserved { get; set; }

        public string TtConn { get; set; }

        public string TtLock { get; set; }

        public string TtOpto { get; set; }

        public string TtGw { get; set; }

        public string TtCursor { get; set; }

        public string TtSqlCache { get; set; }

        public string TtServerMbChartTooltip { get; set; }

        public string TtAvailableMemState { get; set; }

        public string TtServerPhysicalMb { get; set; }

        public string TtOsAvailableMb { get; set; }

        public string TtBufferCacheMb { get; set; }

        public string TtBufferTargetMb { get; set; }

        public string TtMaxServerMb { get; set; }

        public string TtMinServerMb { get; set; }

        public string TtBufferPageLifeExpectancy { get; set; }

        public string TtAvgBufferPageLifeExpectancy { get; set; }

        public string TtBufferCacheHitRatio { get; set; }

        public string TtPlanCacheMb { get; set; }

        public string TtPlanCacheHitRatio { get; set; }

        public string TtPlanCacheObjects { get; set; }

        public string TtPlanCacheObjectsInUse { get; set; }

        public string TtLockMemoryKb { get; set; }

        public string TtConnectionMemoryKb { get; set; }

        public string TtOptimizerMemoryKb { get; set; }

        public string TtGrantedWorkspaceMemoryKb { get; set; }

        public string TtSQLCacheMemoryKb { get; set; }

        public string TtCursorsKb { get; set; }

        public string TtMemGrantsOutstanding { get; set; }

        public string TtMemGrantsPending { get; set; }
        
        //urls for stats
        public Uri UrlServerPhysical { get; set; }

        public Uri UrlInstanceUsed { get; set; }

        public Uri UrlInstanceTarget { get; set; }

        public Uri UrlFree { get; set; }

        public Uri UrlDatabase { get; set; }

        public Uri UrlStolen { get; set; }

        public Uri UrlReserved { get; set; }

        public Uri UrlConn { get; set; }

        public Uri UrlLock { get; set; }

        public Uri UrlOpto { get; set; }

        public Uri UrlGw { get; set; }

        public Uri UrlCursor { get; set; }

        public Uri UrlSqlCache { get; set; }

        public Uri UrlAvailableMemState { get; set; }

        public Uri UrlServerPhysicalMb { get; set; }

        public Uri UrlOsAvailableMb { get; set; }

        public Uri UrlBufferCacheMb { get; set; }

        public Uri UrlBufferTargetMb { get; set; }

        public Uri UrlMaxServerMb { get; set; }

        public Uri UrlMinServerMb { get; set; }

        public Uri UrlBufferPageLifeExpectancy { get; set; }

        public Uri UrlBufferCacheHitRatio { get; set; }

        public Uri UrlPlanCacheMb { get; set; }

        public Uri UrlPlanCacheHitRatio { get; set; }

        public Uri UrlPlanCacheObjects { get; set; }

        public Uri UrlPlanCacheObjectsInUse { get; set; }

        public Uri UrlLockMemoryKb { get; set; }

        public Uri UrlConnectionMemoryKb { get; set; }

        public Uri UrlOptimizerMemoryKb { get; set; }

        public Uri UrlGrantedWorkspaceMemoryKb { get; set; }

        public Uri UrlSQLCacheMemoryKb { get; set; }

        public Uri UrlCursorsKb { get; set; }

        #endregion Public Data
        #endregion public properties

        #region private classdefined data

        private string _controlTitle;
        /// <summary>
        /// Dispatcher of the thread that ran the constructor. SqlServerDataRefreshed posts
        /// UpdateCollections to it, so bound properties change on whichever thread built this
        /// object.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private bool _buffersBusyIndicatorVisible;
        private string _chartInstanceTooltip;
        private string _chartBuffersTooltip;
        private string _chartPlanCacheTooltip;

        private string _planCacheMb;
        /// <summary>
        /// Buffer-pool query text set by CreateSqlQueries and run by RefreshBuffers and
        /// LoadBuffersTableFromSql.
        /// </summary>
        private string _sql;
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Version-dependent clerk and cache query texts, chosen by CreateSqlQueries before each
        /// direct load.
        /// </summary>
        private string _queryMemoryClerks;
        private string _queryMemoryCaches;
        
        /// <summary>
        /// Public and set by RefreshBuffers, so CancelBuffersQuery, called from another thread, can
        /// cancel the running command.
        /// </summary>
        public IDataReader BuffersDataReader;
        public SqlCommand BuffersCommand;
        private BackgroundWorker bgwBuffers;
        /// <summary>
        /// Runs bgwCachesOnDoWork off the calling thread; RefreshCachesClerks starts it only while
        /// it is idle.
        /// </summary>
        private BackgroundWorker bgwCaches;

        private string _chartWorkSpaceTooltip;
        private string _chartServerMemoryTooltip;
        private string _chartHardFaultsTooltip;
        private string _chartPhysicalIoSecTooltip;
        private string _chartPleTooltip;
        private string _chartMemGrantsPendingTooltip;
        private string _chartFreeListStallsTooltip;
        
        #endregion private data

        #region Constructors

        // ReSharper disable once UnusedMember.Global
        public SqlServerMemoryVM()
        {

        }

        /// <summary>
        /// Needs a non-null server view model with a ServerModel, since both are dereferenced at
        /// once. Builds empty tables in the column order the completion handler reads by index,
        /// assigns tooltip texts and help links, wires the caches worker and registers the rolling
        /// averages.
        /// </summary>
        public SqlServerMemoryVM(SqlServerVMDt sqlServerVM) : base((TreeViewItemVM)null, true, "Images\\mem_chip.png", "Images\\Greyed\\mem_chip_grey.png", App.IsLiteModeEnabled)
        {
            SqlServerVM = sqlServerVM;

            _controlTitle = SqlServerVM.ServerModel.DisplayName;

            _dispatcher = Dispatcher.CurrentDispatcher;
            // From here on each server refresh calls SqlServerDataRefreshed, until Dispose removes
            // the handler.
            SqlServerVM.DataRefreshed += SqlServerDataRefreshed;//catch event of server to update the data

            BufferList = new List<BufferDescriptor>();

            //prepare data tables
            BuffersTable = new DataTable();
            // This schema matches the buffer query's columns db_name, mb and c.
            BuffersTable.Columns.Add("db_name", typeof(string));
            BuffersTable.Columns.Add("mb", typeof(Single));
            BuffersTable.Columns.Add("c", typeof(int));

            // pages_used_mb and entries are declared as text columns; the completion handler
            // parses them back to float.
            MemoryCaches = new DataTable();
            MemoryCaches.Columns.Add("name", typeof(string));
            MemoryCaches.Columns.Add("pages_mb", typeof(double));
            MemoryCaches.Columns.Add("pages_used_mb", typeof(string));
            MemoryCaches.Columns.Add("entries", typeof(string));

            MemoryClerks = new DataTable();
            MemoryClerks.Columns.Add("type", typeof(string));
            MemoryClerks.Columns.Add("name", typeof(string));
            MemoryClerks.Columns.Add("pages_mb", typeof(double));

            Clerks = new ObservableCollection<clerk>();
            Caches = new ObservableCollection<cache>();

            //instance tooltips
            TtServerMbChartTooltip =
                    @"";

            TtAvailableMemState =
                "State of physical memory available to the OS.\n\nHigh, Low, Steady.\n\nHigh means a high amount of memory is available.\n\nRead from system DMV sys.dm_os_process_memory\n\nClick for MSDN";
            TtServerPhysicalMb =
                "Total memory installed on the server\n\nClick for MSDN";

            TtOsAvailableMb =
                "Free memory avalaible to the operating system\n\nClick for MSDN";

            TtBufferCacheMb =
                "Memory used by the buffer cache\n\nCached table and index data\n\nClick for MSDN";

            TtBufferTargetMb =
                "The memory SQL Server would ideally like to use\n\nClick for MSDN";

            TtMaxServerMb =
                "The maximum size of the buffer cache\n\nDefaults extremely high but should be manually set lower than total system memory to always give the OS memory\n\nClick for MSDN";

            TtMinServerMb =
                "Optional minimum buffer size setting\n\nClick for MSDN";

            TtBufferPageLifeExpectancy =
                "Amount of seconds a data page will reside in the buffer before being overitten by new data\n\nClick for MSDN";

            TtAvgBufferPageLifeExpectancy =
                "Average amount of seconds over the last hour,\n a data page will reside in the buffer before being overitten by new data\n\nClick for MSDN";

            TtBufferCacheHitRatio =
                "% of the time a data page is logically required and is found in the buffer cache as opposed to having to go to disk\n\nClick for MSDN";

            TtPlanCacheMb =
                "Memory used by t-sql execution plans\n\nClick for MSDN";

            TtPlanCacheHitRatio =
                "% of the time an execution plan if found in the cache as opposed to having to create a new one\n\nClick for MSDN";

            TtPlanCacheObjects =
                "Number of execution plan related objects in the cache\n\nClick for MSDN";

            TtPlanCacheObjectsInUse =
                "Number of execution plan related objects in the cache currently being used for execution\n\nClick for MSDN";

            TtLockMemoryKb =
                "Memory taken holding locks\n\nClick for MSDN";

            TtConnectionMemoryKb =
                "Memory taken by connection objects\n\nClick for MSDN";

            TtOptimizerMemoryKb =
                "Memory being used for query optimization\n\nClick for MSDN";

            TtGrantedWorkspaceMemoryKb =
                "Memory currently granted to executing processes, such as hash, sort, bulk copy, and index creation operations\n\nClick for MSDN";

            TtSQLCacheMemoryKb =
                "Dynamic memory the server is using for the dynamic SQL cache\n\nClick for MSDN";

            TtCursorsKb =
                "Memory taken in executing cursors\n\nClick for MSDN";
            //old
            TtServerPhysical =
                "Total memory installed on the server\n\nClick for MSDN";

            TtInstanceUsed =
                "Memory currently used by the instance\n\nClick for MSDN";

            TtInstanceTarget =
                "Memory Sql Server currently needs for the instance\n\nClick for MSDN";

            TtFree =
                "Memory used by pages on all free lists\n\nClick for MSDN";

            TtDatabase =
                "Used by databases\n\nClick for MSDN";

            TtStolen =
                "Used for miscellaneous server purposes\n (including procedure cache)\n\nClick for MSDN";

            TtReserved =
                "Used to store temporary rows for sort and hash joins\n\nClick for MSDN";

            TtConn =
                "Connection\nDynamic memory the server is using for maintaining connections\n\nClick for MSDN";

            TtLock =
                "Dynamic memory the server is using for locks\n\nClick for MSDN";

            TtOpto =
                "Optimization\nDynamic memory the server is using for query optimization\n\nClick for MSDN";

            TtGw =
                "Granted Workspace\nMemory granted to executing processes such as\nhash, sort, bulk copy, and index creation operations\n\nClick for MSDN";

            TtCursor =
                "Memory consumed by cursors\n\nClick for MSDN";

            TtSqlCache =
                "Dynamic memory the server is using for the dynamic SQL cache\n\nClick for MSDN";

            TtMemGrantsOutstanding =
                @"Total number of processes that have successfully acquired a workspace memory grant";
            

            TtMemGrantsPending =
                @"Total number of processes waiting for a workspace memory grant";


            // Fills the Url properties, pairing each Tt tooltip text with a help page.
            SetUris();

            bgwBuffers = new BackgroundWorker();

            bgwCaches = new BackgroundWorker();
            // DoWork only fills the DataTables. RunWorkerCompleted then copies them into the bound
            // collections and is raised on the synchronization context that called RunWorkerAsync.
            bgwCaches.DoWork += bgwCachesOnDoWork;
            bgwCaches.RunWorkerCompleted += bgwCaches_RunWorkerCompleted;

            AvgDashArray = new DoubleCollection() { 4, 2 };

            // Eleven counters, one per average list, named as in the service's hourly baselines
            // and in the lookups of SqlServerDataRefreshed; Dictionary.Add throws on a duplicate
            // key.
            RACountersDic.Add("PlanCache", new RollingAverage());
			RACountersDic.Add("StackedOsAvailableMb", new RollingAverage());
			RACountersDic.Add("StackedOtherMb", new RollingAverage());
			RACountersDic.Add("StackedInstanceMb", new RollingAverage());
			RACountersDic.Add("GrantsOutstanding", new RollingAverage());
			RACountersDic.Add("GrantsPending", new RollingAverage());
			RACountersDic.Add("WorkspaceGranted", new RollingAverage());
			RACountersDic.Add("BufferPagePhysicalReadsSec", new RollingAverage());
			RACountersDic.Add("BufferPagePhysicalWritesSec", new RollingAverage());
			RACountersDic.Add("OsPagesSec", new RollingAverage());
			RACountersDic.Add("FreeListStalls", new RollingAverage());
        }





        /// <summary>
        /// Removes the refresh handler first, so a later server refresh cannot touch the disposed
        /// tables, then disposes the three current tables.
        /// </summary>
        public override void Dispose()
        {
            SqlServerVM.DataRefreshed -= SqlServerDataRefreshed;
            BuffersTable.Dispose();
            MemoryCaches.Dispose();
            MemoryClerks.Dispose();
        }
        #endregion Constructors


        #region Private Methods

        /// <summary>
        /// Chooses query texts by the server's product year and runs before every direct SQL load,
        /// so a version learned after construction still applies. The buffer query is the same for
        /// every version; pages are 8 KB, so COUNT(*)/128.0 gives MB, and 12,800 pages give 100.00
        /// MB.
        /// </summary>
        private void CreateSqlQueries()
        {
            //compile our sql queries for this server version
            _sql = @" SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
                    SET LOCK_TIMEOUT 2000  

                    select case when database_id = 32767 then 'ResourceDb' else db_name(database_id) end as db_name
                        , convert(decimal(12,2),COUNT(*)/128.0) mb
                        , COUNT(*) as c
                    from sys.dm_os_buffer_descriptors
                    group by database_id
                     ";

            //top 50 chosen for super busy servers
            _queryMemoryClerks = @" 
                        SELECT TOP 50 [type], [name], convert(decimal(10,2),(SUM(single_pages_kb) + SUM(multi_pages_kb))/1024.0) AS pages_mb
                        FROM sys.dm_os_memory_clerks (nolock)
                        GROUP BY [type], [name]
                        HAVING SUM(single_pages_kb) > 0
                        ORDER BY pages_mb DESC
                        ; ";

            // isnull turns a NULL sum into 0, and dividing by 1024.0 converts KB to MB with two
            // decimals kept by the convert.
            _queryMemoryCaches = @" select name
                            , convert(decimal(10,2),isnull((sum(single_pages_kb)+sum(multi_pages_kb)) /1024.0, 0)) pages_mb 
                            , convert(decimal(10,2),isnull((sum(single_pages_in_use_kb)+sum(multi_pages_in_use_kb)) /1024.0, 0)) pages_used_mb 
                            , SUM(entries_count) entries
                        from sys.dm_os_memory_cache_counters (nolock)
                        GROUP BY name
                         ";


            // Year 2005, or any year not above 2008, keeps the single_pages_kb plus multi_pages_kb
            // forms. Only years after 2008 switch both queries to the combined page columns.
            if (SqlServerVM.ServerModel.ProductVersion != null)
            {
                if (SqlServerVM.ServerModel.ProductYear == 2005)
                {
                    _queryMemoryClerks = @" 
                        SELECT TOP 50 [type], [name], convert(decimal(10,2),(SUM(single_pages_kb) + SUM(multi_pages_kb))/1024.0) AS pages_mb
                        FROM sys.dm_os_memory_clerks (nolock)
                        GROUP BY [type], [name]
                        HAVING SUM(single_pages_kb) > 0
                        ORDER BY pages_mb DESC
                        ; ";

                    _queryMemoryCaches = @" select name
                            , convert(decimal(10,2),isnull((sum(single_pages_kb)+sum(multi_pages_kb)) /1024.0, 0)) pages_mb 
                            , convert(decimal(10,2),isnull((sum(single_pages_in_use_kb)+sum(multi_pages_in_use_kb)) /1024.0, 0)) pages_used_mb 
                            , SUM(entries_count) entries
                        from sys.dm_os_memory_cache_counters (nolock)
                        GROUP BY name
                         ";
                }
                else if (SqlServerVM.ServerModel.ProductYear > 2008)
                {
                    // Later versions expose a single pages_kb column, so a clerk's size is
                    // SUM(pages_kb)/1024.0; 2,560 KB gives 2.50 MB. HAVING drops clerks with no
                    // pages.
                    _queryMemoryClerks = @" SELECT TOP 50 [type], [name], convert(decimal(10,2),SUM(pages_kb)/1024.0) AS pages_mb
                            FROM sys.dm_os_memory_clerks (nolock)
                            GROUP BY [type], [name]
                            HAVING SUM(pages_kb) > 0
                            ORDER BY pages_mb DESC
                            ; ";

                    _queryMemoryCaches = @" select name
                            , convert(decimal(10,2),isnull(sum(pages_kb) /1024.0, 0)) pages_mb 
                            , convert(decimal(10,2),isnull(sum(pages_in_use_kb) /1024.0, 0)) pages_used_mb 
                            , SUM(entries_count) entries
                        from sys.dm_os_memory_cache_counters (nolock) 
                        GROUP BY name ";
                }
            }
            else
            {
                // With no product version only the clerk query changes, to one row of nine
                // constant columns; the buffer and cache queries keep their defaults.
                _queryMemoryClerks = @" select 'a','a','a','a','a','a','a','a','a'";
            }
        }

        #endregion Private

        #region public Methods


        /// <summary>
        /// Cancels a buffers load through the service by server name when connected, otherwise by
        /// cancelling the SqlCommand that RefreshBuffers stored. If no direct refresh has run, the
        /// command is null and nothing happens.
        /// </summary>
        public void CancelBuffersQuery()
        {
            if (App.IsConnectedToPriteZaService)
            {
                try
                {
                    App.PriteZaServerProxy.Service.CancelBuffersWorker(SqlServerVM.ServerModel.Name);
                }
                catch (Exception ex)
                {
                    // The prefix plus the exception text is queued for display instead of being
                    // thrown, and the cancel is not retried.
                    var exceptionMessage = "index proxy error: \n" + ex;
                    App.EnqueueException(ex, exceptionMessage);
                }
            }
            else
            {
                if (BuffersCommand != null)
                {
                    BuffersCommand.Cancel();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread and touches only the two DataTables, never the observable
        /// collections. Each table is cleared before it is filled, so a null service list leaves it
        /// empty. Each source is timed separately from a start stamp taken just before it.
        /// </summary>
        private void bgwCachesOnDoWork(object sender, DoWorkEventArgs e)
        {
            if (App.IsConnectedToPriteZaService)
            {
                DateTime st = DateTime.Now;
                List<MemoryCache> memoryCaches = App.PriteZaServerProxy.Service.RequestMemoryCaches(SqlServerVM.Name);
                MemoryCaches.Clear();

                if (memoryCaches != null)
                {
                    foreach (MemoryCache finding in memoryCaches)
                    {
                        // Values go in as name, pages_mb, pages_used_mb, entries, matching the
                        // schema built in the constructor.
                        MemoryCaches.Rows.Add(new object[]
                        {
                            finding.name,
                            finding.pages_mb,
                            finding.pages_used_mb,
                            finding.entries,

                        });
                    }
                }
                App.AddOperationTime("CachesFromService", st);

                st = DateTime.Now;
                List<MemoryClerk> memoryClerks = App.PriteZaServerProxy.Service.RequestMemoryClerks(SqlServerVM.Name);
                MemoryClerks.Clear();

                if (memoryClerks != null)
                {
                    foreach (MemoryClerk finding in memoryClerks)
                    {
                        // Values go in as type, name, pages_mb, matching the MemoryClerks schema.
                        MemoryClerks.Rows.Add(new object[]
                        {
                            finding.type,
                            finding.name,
                            finding.pages_mb,
                        });
                    }
                }
                App.AddOperationTime("ClerksFromService", st);
            }
            else
            {
                // Queries are rebuilt first because the product version may have become known
                // since the last run.
                CreateSqlQueries();
                DateTime st = DateTime.Now;
                LoadCachesTableFromSql();
                App.AddOperationTime("CachesTableFromSql", st);
                st = DateTime.Now;
                LoadClerksTableFromSql();
                App.AddOperationTime("ClerksTableFromSql", st);

            }
        }

        /// <summary>
        /// Sorts each table by pages_mb descending through a DataView copy and rebuilds the
        /// matching collection. A table with no rows leaves its collection untouched, so an empty
        /// result keeps showing the previous data. Each row has its own try, so one bad row is
        /// logged and skipped without stopping the rest.
        /// </summary>
        private void bgwCaches_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (MemoryClerks.Rows.Count > 0)
            {
                Clerks.Clear();
                var dataView = new DataView(MemoryClerks, "", "pages_mb desc", DataViewRowState.CurrentRows);
                var dataTableClerks = dataView.ToTable();
                foreach (DataRow finding in dataTableClerks.Rows)
                {
                    try
                    {
                        // Index 2 is pages_mb. An empty value skips the row, and a value TryParse
                        // rejects becomes 0 instead of throwing.
                        if (string.IsNullOrEmpty(finding[2].ToString()))
                            continue;
                        float pages_mb = 0;
                        Single.TryParse(finding[2].ToString(), out pages_mb);
                        Clerks.Add(new clerk()
                        { name = finding[1].ToString(), type = finding[0].ToString(), pages_mb = pages_mb });
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
            }
            if (MemoryCaches.Rows.Count > 0)
            {
                Caches.Clear();
                var dataView = new DataView(MemoryCaches, "", "pages_mb desc", DataViewRowState.CurrentRows);
                var dataTableClerks = dataView.ToTable();
                foreach (DataRow finding in dataTableClerks.Rows)
                {
                    try
                    {
                        // Index 1 is pages_mb. All numeric columns use float.Parse here, so an
                        // unparsable value throws into the catch and drops only that row.
                        if (string.IsNullOrEmpty(finding[1].ToString()))
                            continue;
                        cache thisCache = new cache()
                        {
                            name = finding[0].ToString(),
                            pages_mb = float.Parse(finding[1].ToString()),
                            pages_used_mb = float.Parse(finding[2].ToString()),
                            entries = float.Parse(finding[3].ToString()),

                        };
                        Caches.Add(thisCache);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
            }
            // Gives the table's own default view the same order, for bindings that read
            // MemoryCaches directly.
            MemoryCaches.DefaultView.Sort = "pages_mb desc";
            Debug.WriteLine("caches bgw complete");
        }

		/// <summary>
		/// Assigns one help page per stat; several stats share the same page.
		/// </summary>
		private void SetUris()
        {
            UrlServerPhysical = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlInstanceUsed = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlInstanceTarget = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlFree = new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlDatabase = new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlStolen = new Uri("http://msdn.microsoft.com/en-us/library/aa173929%28v=sql.80%29.aspx");
            UrlReserved =
                new Uri(
                    "http://blogs.msdn.com/b/sqlqueryprocessing/archive/2010/02/16/understanding-sql-server-memory-grant.aspx");
            UrlConn = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlLock = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlOpto = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlGw = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlCursor = new Uri("http://msdn.microsoft.com/en-us/library/ms190996.aspx");
            UrlSqlCache = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlAvailableMemState = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlServerPhysicalMb = new Uri("https://msdn.microsoft.com/en-us/library/bb510493.aspx");
            UrlOsAvailableMb = new Uri("https://msdn.microsoft.com/en-us/library/bb510493.aspx");
            UrlBufferCacheMb = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlBufferTargetMb = new Uri("http://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlMaxServerMb = new Uri("https://msdn.microsoft.com/en-us/library/ms181453.aspx");
            UrlMinServerMb = new Uri("https://msdn.microsoft.com/en-us/library/ms181453.aspx");
            UrlBufferPageLifeExpectancy = new Uri("https://msdn.microsoft.com/en-us/library/ms189628.aspx");
            UrlBufferCacheHitRatio = new Uri("https://msdn.microsoft.com/en-us/library/ms189628.aspx");
            UrlPlanCacheMb = new Uri("https://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlPlanCacheHitRatio = new Uri("https://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlPlanCacheObjects = new Uri("https://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlPlanCacheObjectsInUse = new Uri("https://msdn.microsoft.com/en-us/library/ms177441.aspx");
            UrlLockMemoryKb = new Uri("https://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlConnectionMemoryKb = new Uri("https://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlOptimizerMemoryKb = new Uri("https://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlGrantedWorkspaceMemoryKb = new Uri("https://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlSQLCacheMemoryKb = new Uri("https://msdn.microsoft.com/en-us/library/ms190924.aspx");
            UrlCursorsKb = new Uri("https://msdn.microsoft.com/en-us/library/ms190924.aspx");
        }

        /// <summary>
        /// Handles DataRefreshed and does nothing unless this item is selected. It feeds the
        /// rolling averages from service hourly baselines or from live counters, and rebuilds the
        /// average lists when they are due. It then posts UpdateCollections to the dispatcher at
        /// Background priority.
        /// </summary>
        private void SqlServerDataRefreshed(object sender, EventArgs e)
        {
            if (!IsSelected) return;
			// This is a direct cast, so a ServerModel of another type throws InvalidCastException
			// here.
			var thisServer = (SqlServerDt)SqlServerVM.ServerModel;

            if (App.ShowHourBaseline)
            {
                DisplayAverages = true;
			} else
            {
                DisplayAverages = false;
            }

			// Service baselines are used only when connected and the server response carries
			// CounterHourlyBaselines; otherwise live counter values feed the averages below.
			if (App.IsConnectedToPriteZaService && thisServer != null && thisServer.ServerResponse != null && thisServer.ServerResponse.CounterHourlyBaselines != null)
			{
				// While RefreshCounter is below 3, each matching baseline average is added 100
				// times, so every counter starts with 100 copies of the hourly value rather than
				// one sample. Later refreshes add a single value each.
				if (thisServer.RefreshCounter < 3)
				{

					var hourlyBaselines = thisServer.ServerResponse.CounterHourlyBaselines;
					foreach (var cb in hourlyBaselines)
					{
						// Baseline keys without a registered counter are skipped, because the
						// dictionary indexer would throw on them.
						if (RACountersDic.ContainsKey(cb.Key))
						{
							for (int i = 0; i < 100; i++)
							{
								RACountersDic[cb.Key].Add(cb.Value.Avg);
							}
						}
					}




				}
				else
				{
					var hourlyBaselines = thisServer.ServerResponse.CounterHourlyBaselines;
					foreach (var cb in hourlyBaselines)
					{
						if (RACountersDic.ContainsKey(cb.Key))
						{
							RACountersDic[cb.Key].Add(cb.Value.Avg);
						}
					}


				}
			}
			else if (thisServer.RefreshCounter > 2)
			{

				// Live values are fed only from the third refresh on, and ListPlanCacheMb and
				// ListOtherMemoryMb must each have a last entry. With the instance at 8,388,608 KB
				// (8,192 MB), other processes at 2,048 MB and OS available at 4,096 MB, the
				// stacked tops are 8,192, 10,240 and 14,336.
				RACountersDic["PlanCache"].Add(thisServer.ListPlanCacheMb.Last.Value.Value);
				RACountersDic["StackedOsAvailableMb"].Add(thisServer.OsAvailableMb + thisServer.InstanceTotalKB / 1024d + thisServer.ListOtherMemoryMb.Last.Value.Value);
				RACountersDic["StackedOtherMb"].Add(thisServer.InstanceTotalKB / 1024d + thisServer.ListOtherMemoryMb.Last.Value.Value);
				RACountersDic["StackedInstanceMb"].Add(thisServer.InstanceTotalKB / 1024d);
				RACountersDic["GrantsOutstanding"].Add(thisServer.MemoryGrantsOutstanding);
				RACountersDic["GrantsPending"].Add(thisServer.MemoryGrantsPending);
				// The KB value is divided by 1024d, keeping a fractional MB result.
				RACountersDic["WorkspaceGranted"].Add(thisServer.GrantedWorkspaceMemoryKB / 1024d);
				RACountersDic["BufferPagePhysicalReadsSec"].Add(thisServer.BufferPagePhysicalReadsSec);
				RACountersDic["BufferPagePhysicalWritesSec"].Add(thisServer.BufferPagePhysicalWritesSec);
				RACountersDic["OsPagesSec"].Add(thisServer.MemoryPagesSec);
				RACountersDic["FreeListStalls"].Add(thisServer.FreeListStallsSec);
			}

			// && binds tighter than ||, so the lists are rebuilt when the baseline is shown on a
			// selected item, or on exactly the third refresh whatever the toggle.
			if (App.ShowHourBaseline && IsSelected || thisServer.RefreshCounter == 3)
            {

                foreach (var rollingAverage in RACountersDic)
                {
                    // Calculate updates each counter's Avg, which the loop below reads.
                    rollingAverage.Value.Calculate();
                }


				// All eleven lists are cleared together so that the refilled series stay the same
				// length.
				PlanCacheRAList.Clear();
				StackedOsAvailableMbRAList.Clear();
				StackedOtherMbRAList.Clear();
				StackedInstanceMbRAList.Clear();
				GrantsOutstandingRAList.Clear();
				GrantsPendingRAList.Clear();
				WorkspaceGrantedRAList.Clear();
				BufferPagePhysicalReadsSecRAList.Clear();
				BufferPagePhysicalWritesSecRAList.Clear();
				OsPagesSecRAList.Clear();
				FreeListStallsRAList.Clear();


				// Adds one point per ListCpu timestamp, so the average lines share the CPU series'
				// time axis. Every point in a list carries the same Avg, so 60 CPU samples give 60
				// identical points per list.
				foreach (var cpu in thisServer.ListCpu)
				{
					PlanCacheRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["PlanCache"].Avg));

					StackedOsAvailableMbRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["StackedOsAvailableMb"].Avg));

					StackedOtherMbRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["StackedOtherMb"].Avg));

					StackedInstanceMbRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["StackedInstanceMb"].Avg));

					GrantsOutstandingRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["GrantsOutstanding"].Avg));

					GrantsPendingRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["GrantsPending"].Avg));

					WorkspaceGrantedRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["WorkspaceGranted"].Avg));

					BufferPagePhysicalReadsSecRAList.AddLast(new KeyValuePair<DateTime, double>(
							cpu.Key,
							RACountersDic["BufferPagePhysicalReadsSec"].Avg));

					BufferPagePhysicalWritesSecRAList.AddLast(new KeyValuePair<DateTime, double>(
							cpu.Key,
							RACountersDic["BufferPagePhysicalWritesSec"].Avg));

					OsPagesSecRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["OsPagesSec"].Avg));

					FreeListStallsRAList.AddLast(new KeyValuePair<DateTime, double>(
						cpu.Key,
						RACountersDic["FreeListStalls"].Avg));


				}
			}

			if (!IsSelected) return;
            // BeginInvoke returns at once. UpdateCollections runs later on the dispatcher's
            // thread, after higher-priority work.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
              {
                  UpdateCollections();

              }));
        }

        /// <summary>
        /// Recomputes display strings and chart tooltips from ServerModel, and does nothing when
        /// the server view model or its model is null. Guarded setters raise PropertyChanged only
        /// for text that actually changed.
        /// </summary>
        public void UpdateCollections()
        {
            if (SqlServerVM != null && (SqlServerVM.ServerModel != null))
            {
                _controlTitle = SqlServerVM.ServerModel.DisplayName;

                // The OS available figure is shown only when perfmon server counters are
                // connected.
                if (SqlServerVM.ServerModel.PerfmonServerCountersConnected)
                {
                    OsAvaliableDisplay = SqlServerVM.ServerModel.OsAvailableMb.ToString();
                }
                else
                {
                    OsAvaliableDisplay = "N/A";
                }

                //Instance tooltips
                string ttServerPhysical = SqlServerVM.ServerModel.ServerPhysicalMb.ToString("N2");
                // Counters in KB become MB by dividing by 1024.0 and are formatted N2, so
                // 3,145,728 KB shows as 3,072.00.
                string ttInstanceUsed = ((SqlServerVM.ServerModel.InstanceTotalKB) / 1024.0).ToString("N2");
                string ttInstanceTarget = ((SqlServerVM.ServerModel.InstanceTargetKB) / 1024.0).ToString("N2");
                string ttMaxServerMb = SqlServerVM.ServerModel.MaxServerMb.ToString("N2");
                // 2147483647 is int.MaxValue, the server's default unlimited setting, and is shown
                // as Unlimited.
                if (SqlServerVM.ServerModel.MaxServerMb == 2147483647)
                {
                    ttMaxServerMb = "Unlimited";
                }

                string ttConnectionMemoryKb = ((SqlServerVM.ServerModel.ConnectionMemoryKB) / 1024.0).ToString("N2");

                string ttGrantedWorkspaceMemoryKb = ((SqlServerVM.ServerModel.GrantedWorkspaceMemoryKB) / 1024.0).ToString("N2");

                string ttLockMemoryKb = ((SqlServerVM.ServerModel.LockMemoryKB) / 1024.0).ToString("N2");

                string ttOptimizerMemoryKb = ((SqlServerVM.ServerModel.OptimizerMemoryKB) / 1024.0).ToString("N2");

                string ttSqlCacheMemoryKb = ((SqlServerVM.ServerModel.SQLCacheMemoryKB) / 1024.0).ToString("N2");

                // Plan cache pages are 8 KB, so dividing by 128 gives MB; 25,600 pages show as
                // 200.00.
                PlanCacheMb = ((SqlServerVM.ServerModel.PlanCachePages) / 128.0).ToString("N2");

                string ttCursorsKb = ((SqlServerVM.ServerModel.CursorsKB) / 1024).ToString("N2");


                ChartInstanceTooltip = string.Format("Max:      {0}\nTarget:      {1}\nUsed:     {2}", ttMaxServerMb, ttInstanceTarget, ttInstanceUsed);

                // The buffers chart tooltip is taken ready-made from the server view model.
                ChartBuffersTooltip = SqlServerVM.BufferPagesChartTooltip;

                ChartPlanCacheTooltip = string.Format(@"Plan Cache Mb:    {0}", PlanCacheMb);

                // The format 0. rounds to a whole number with no decimal separator, so 12.6 shows
                // as 13.
                ChartHardFaultsTooltip =
                    string.Format(@"Hard Faults Sec:    {0}", SqlServerVM.ServerModel.MemoryPagesSec.ToString("0."));

                ChartPhysicalIoSecTooltip =
                    string.Format("Reads Sec:    {0}\nWrites Sec:    {1}", SqlServerVM.ServerModel.BufferPagePhysicalReadsSec.ToString("0."), SqlServerVM.ServerModel.BufferPagePhysicalWritesSec.ToString("0."));

                // Built in two parts, the current page life expectancy and the last-hour average,
                // each rounded to whole seconds.
                ChartPleTooltip = string.Format(@"Current Seconds:           {0}", SqlServerVM.ServerModel.BufferPageLifeExpectancy.ToString("0."));
                ChartPleTooltip += string.Format("\n\nLast Hour Avg Seconds: {0}", SqlServerVM.ServerModel.AvgPageLifeExpectancy.ToString("0."));

                ChartMemGrantsPendingTooltip = string.Format(@"Grants Pending:    {0}", SqlServerVM.ServerModel.MemoryGrantsPending.ToString("0."));

                ChartFreeListStallsTooltip = string.Format(@"Stalls Sec:    {0}", SqlServerVM.ServerModel.FreeListStallsSec.ToString("0."));

                // Placeholder {1}, the instance's in-use memory, is printed last. Other processes
                // are physical memory minus in-use plus OS available, so 32,768 − (20,000 + 4,000)
                // gives 8,768 MB.
                ChartServerMemoryTooltip = string.Format("Total Memory Mb:    {0}\n\nAvailable To OS:    {2}\n\nOther Processes:    {3}\n\nSQL Instance:    {1}",
                                SqlServerVM.ServerModel.ServerPhysicalMb.ToString("N0"),
                                SqlServerVM.ServerModel.PhysicalMemoryInUseMb.ToString("N0"),
                                SqlServerVM.ServerModel.OsAvailableMb.ToString("N0"),
                                        (SqlServerVM.ServerModel.ServerPhysicalMb - (SqlServerVM.ServerModel.PhysicalMemoryInUseMb + SqlServerVM.ServerModel.OsAvailableMb)).ToString("N0"));

                // Workspace values are KB converted to MB and formatted N0, so 10,240 KB shows as
                // 10.
                ChartWorkSpaceTooltip = string.Format("Max Workspace Mb:    {0}\n\nGranted Workspace Mb:    {1}", (SqlServerVM.ServerModel.MaximumWorkspaceMemoryKB / 1024.0).ToString("N0"), (SqlServerVM.ServerModel.GrantedWorkspaceMemoryKB / 1024.0).ToString("N0"));
            }

        }


        /// <summary>
        /// Loads per-database buffer-pool usage synchronously on the caller's thread. Results land
        /// in BufferList and, on the direct path, also in a new BuffersTable; the elapsed time is
        /// recorded either way.
        /// </summary>
        public void RefreshBuffers()
        {
            DateTime st = DateTime.Now;
            BufferList.Clear();
            CreateSqlQueries();

            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    // The service list replaces BufferList rather than being appended to it.
                    BufferList = App.PriteZaServerProxy.Service.RequestBuffers(SqlServerVM.ServerModel.Name);
                }
                else
                {
                    using (SqlConnection cn = new SqlConnection(SqlServerVM.ServerModel.ConnectionString))
                    {
                        try
                        {
                            cn.Open();

                            // CommandTimeout 1200 allows the scan up to 20 minutes, while the
                            // query's LOCK_TIMEOUT caps lock waits at 2 seconds. The command is
                            // kept so CancelBuffersQuery can stop it.
                            BuffersCommand = new SqlCommand(_sql, cn) { CommandTimeout = 1200 };
                            BuffersDataReader = BuffersCommand.ExecuteReader();
                            // A new table replaces the one built in the constructor and takes its
                            // schema from the reader.
                            BuffersTable = new DataTable();
                            BuffersTable.Load(BuffersDataReader);

                            foreach (DataRow dsdr in BuffersTable.Rows)
                            {
                                BufferDescriptor newDes = new BufferDescriptor();
                                newDes.db_name = DataRowExtensions.Field<string>(dsdr, "db_name");
                                // mb arrives as decimal(12,2) and is parsed into a float through
                                // its string form.
                                newDes.mb = float.Parse(dsdr[1].ToString());
                                newDes.c = DataRowExtensions.Field<int>(dsdr, "c");
                                BufferList.Add(newDes);
                            }

                        }
                        catch (SqlException sx)
                        {
                            // SQL errors are handed to ProcessSqlException and do not reach the
                            // outer catch; any other failure is logged and queued there.
                            priteZaCommon.SqlDataAccess.ProcessSqlException(sx, SqlServerVM.ServerModel.ConnectionString, _sql);
                        }
                        finally
                        {
                            if (cn.State == ConnectionState.Open)
                            {
                                cn.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                App.EnqueueException(ex, "servermem.buffers do work");

            }

            App.AddOperationTime("RefreshSqlBuffers", st);

            HasRefreshedBuffers = true;


        }

        /// <summary>
        /// A call while the worker is busy is dropped, not queued, so two runs never fill the
        /// tables at once.
        /// </summary>
        public void RefreshCachesClerks()
        {
            if (!bgwCaches.IsBusy)
            {
                Debug.WriteLine("starting bgwCaches");
                bgwCaches.RunWorkerAsync();
                HasRefreshedClerks = true;
            }
        }


        /// <summary>
        /// Sql Server buffers
        /// </summary>
        public DataTable LoadBuffersTableFromSql()
        {
            try
            {
                // Runs _sql, which CreateSqlQueries must have set. The table is cleared first, so
                // after a failure the returned table is empty. A set SqlDataAccess.ErrorMessage
                // goes to the main window log, and exceptions are only logged.
                string connString = SqlServerVM.ServerModel.ConnectionString;
                BuffersTable.Clear();
                BuffersBusyIndicatorVisible = true;

                //connect to db
                BuffersTable.Load(SqlDataAccess.GetDataReader(_sql, connString));
                if (!string.IsNullOrEmpty(SqlDataAccess.ErrorMessage))
                {
                    App.LogMainWindow("Error: " + SqlDataAccess.ErrorMessage);
                }


            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }


            return BuffersTable;
        }

        public DataTable LoadCachesTableFromSql()
        {
            try
            {
                // Called from the caches worker thread. DataTable.Load matches result columns to
                // the constructor schema by name, and a set ErrorMessage goes to the main window
                // log.
                string connString = SqlServerVM.ServerModel.ConnectionString;
                MemoryCaches.Clear();

                //connect to db
                MemoryCaches.Load(SqlDataAccess.GetDataReader(_queryMemoryCaches, connString));
                if (!string.IsNullOrEmpty(SqlDataAccess.ErrorMessage))
                {
                    App.LogMainWindow("Error: " + SqlDataAccess.ErrorMessage);
                }


            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }


            return MemoryCaches;
        }

        public DataTable LoadClerksTableFromSql()
        {
            try
            {
                // Clears and reloads MemoryClerks from _queryMemoryClerks on the worker thread; an
                // exception is logged and the table is returned as it stands.
                string connString = SqlServerVM.ServerModel.ConnectionString;
                MemoryClerks.Clear();

                //connect to db
                MemoryClerks.Load(SqlDataAccess.GetDataReader(_queryMemoryClerks, connString));


            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }


            return MemoryClerks;
        }

		#endregion Public

		public bool IsMaxMemSmallerThanServerMem()
		{
		    // True when max server memory is at most physical memory, equality included; the
		    // default 2147483647 against 65,536 MB gives false.
		    if (SqlServerVM.ServerModel.MaxServerMb <= SqlServerVM.ServerModel.ServerPhysicalMb)
		    {
		        return true;
		    }
		    else
		    {
		        return false;
		    }
		}
    }
}
