using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.DTO.Sql;
using DTO = priteZaCommon.DTO;

namespace quateRo.Model.Ssas
{
    public partial class SsasServerCounters : INotifyPropertyChanged
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public List<PhysicalDriveCounterInfo> PhysicalDrives;
        public List<LogicalDriveCounterInfo> LogicalDrives;
        public long NetworkBytesSentSec;
        public long NetworkBytesReceivedSec;

        bool serverCountersConnected;
        bool ssasCountersConnected;
        string networkServerPath;
        readonly string perfmonInstanceName;
        string[] physicalDriveInstances;
        string[] logicalDriveInstances;
        string[] coreInstances;
        string[] nics;

        readonly string catCache;
        readonly string catConnection;
        readonly string catLocks;
        readonly string catMDX;
        readonly string catMemory;
        readonly string catProcAggregations;
        readonly string catProcIndexes;
        readonly string catProcessing;
        readonly string catStorageEngineQuery;
        readonly string catThreads;

        readonly SsasServer _ssasServer;

        public event EventHandler CountersConnected;

        public List<CpuCoreCounterInfo> Cores { get; set; }
        public string ServerName { get; set; }
        public event EventHandler DataRefreshed;

        public bool BindableObjectsCreated { get; set; }

        public bool ServerCountersConnected
        {
            get => serverCountersConnected;
            set
            {
                if (serverCountersConnected == value) return;
                serverCountersConnected = value;
                onPropertyChanged("ServerCountersConnected");
            }
        }

        public bool SsasCountersConnected
        {
            get => ssasCountersConnected;
            set
            {
                if (ssasCountersConnected == value) return;
                ssasCountersConnected = value;
                onPropertyChanged("SsasCountersConnected");
            }
        }

        int connectTimeoutSeconds = 10;

        public PerformanceCounterCategory ProcessCat { get; set; }

        public SsasServerCounters(string pmonInstanceName, SsasServer ssasServer)
        {
            _ssasServer = ssasServer;
            Debug.WriteLine("creating SsasServerCounters obj for pmonInstanceName of: " + pmonInstanceName);
            logger = NLog.LogManager.GetCurrentClassLogger();

            this.perfmonInstanceName = pmonInstanceName.ToUpper();
            this.BindableObjectsCreated = false;

            this.catCache = this.perfmonInstanceName + @":Cache";
            this.catConnection = this.perfmonInstanceName + @":Connection";
            this.catLocks = this.perfmonInstanceName + @":Locks";
            this.catMDX = this.perfmonInstanceName + @":MDX";
            this.catMemory = this.perfmonInstanceName + @":Memory";
            this.catProcAggregations = this.perfmonInstanceName + @":Proc Aggregations";
            this.catProcIndexes = this.perfmonInstanceName + @":Proc Indexes";
            this.catProcessing = this.perfmonInstanceName + @":Processing";
            this.catStorageEngineQuery = this.perfmonInstanceName + @":Storage Engine Query";
            this.catThreads = this.perfmonInstanceName + @":Threads";
        }

        public void ConnectCounters(int productYear)
        {
            networkServerPath = this.ServerName;

            if (!networkServerPath.Contains(@",")) //isnt azure
            {
                #region direct perfmon
                try
                {
                    BackgroundWorker bw = new BackgroundWorker();
                    bw.WorkerSupportsCancellation = true;
                    bw.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
                    bw.RunWorkerAsync(this.UserConnectionsCounter);

                    var waitedSeconds = 0;
                    while (bw.IsBusy)
                    {
                        Thread.Sleep(1000);
                        waitedSeconds++;

                        if (waitedSeconds == this.connectTimeoutSeconds && bw.IsBusy)
                        {
                            bw.CancelAsync();
                            throw new Exception("Timed out connecting");
                        }
                    }

                    this.CpuUserPcCounter = this.ConnectCounter("Processor", "% User Time", "_Total");

                    if (productYear >= 2012)
                    {
                        this.ThreadsProcessingPoolBusyIoThreadsCounter = this.ConnectCounter(this.catThreads, "Processing pool busy I/O job threads");
                        this.ThreadsProcessingPoolBusyNonIoThreadsCounter = this.ConnectCounter(this.catThreads, "Processing pool busy non I/O threads");
                    }
                    else
                    {
                        this.ThreadsProcessingPoolBusyThreadsCounter = this.ConnectCounter(this.catThreads, "Processing pool busy threads");
                    }

                    if (productYear > 2008)
                    {
                        this.MemoryVertipaqMemMappedKbCounter = this.ConnectCounter(this.catMemory, "VertiPaq Memory-Mapped KB");
                        this.MemoryVertipaqNonPagedKbCounter = this.ConnectCounter(this.catMemory, "VertiPaq Nonpaged KB");
                        this.MemoryVertipaqPagedKbCounter = this.ConnectCounter(this.catMemory, "VertiPaq Paged KB");
                    }
                    if (productYear > 2005)
                    {
                        this.StorageEngineAggHitsSecCounter = this.ConnectCounter(this.catStorageEngineQuery, "Aggregation hits/sec");
                        this.StorageEngineAggLookupsSecCounter = this.ConnectCounter(this.catStorageEngineQuery, "Aggregation lookups/sec");
                    }

                    this.CpuUserPcCounter = this.ConnectCounter("Processor", "% User Time", "_Total");
                    this.ConnectionCurrentConnectionsCounter = this.ConnectCounter(this.catConnection, "Current Connections");
                    this.ConnectionCurrentSessionsCounter = this.ConnectCounter(this.catConnection, "Current user sessions");
                    this.CacheCurrentKbCounter = this.ConnectCounter(this.catCache, "Current KB");
                    this.CacheDirectHitRatioCounter = this.ConnectCounter(this.catCache, "Direct hit ratio");
                    this.CacheDirectHitsSecCounter = this.ConnectCounter(this.catCache, "Direct Hits/sec");
                    this.CacheEvictionsSecCounter = this.ConnectCounter(this.catCache, "Evictions/sec");
                    this.CacheInsertsSecCounter = this.ConnectCounter(this.catCache, "Inserts/sec");
                    this.CacheKbAddedSecCounter = this.ConnectCounter(this.catCache, "KB Added/sec");
                    this.CacheLookupsSecCounter = this.ConnectCounter(this.catCache, "Lookups/sec");
                    this.CacheMissesSecCounter = this.ConnectCounter(this.catCache, "Misses/sec");
                    this.LocksCurrentLockWaitsCounter = this.ConnectCounter(this.catLocks, "Current lock waits");
                    this.LocksCurrentLatchWaitsCounter = this.ConnectCounter(this.catLocks, "Current latch waits");
                    this.LocksCurrentCounter = this.ConnectCounter(this.catLocks, "Current locks");
                    this.LocksTotalDeadlocksCounter = this.ConnectCounter(this.catLocks, "Total deadlocks detected");
                    this.MdxTotalCellsCalculatedCounter = this.ConnectCounter(this.catMDX, "Total cells calculated");
                    this.MdxTotalRecomputesCounter = this.ConnectCounter(this.catMDX, "Total recomputes");
                    this.MdxTotalSonarSubcubesCounter = this.ConnectCounter(this.catMDX, "Total Sonar subcubes");
                    this.MemoryAggCacheKbCounter = this.ConnectCounter(this.catMemory, "AggCacheKB");
                    this.MemoryFileStoreKbCounter = this.ConnectCounter(this.catMemory, "Filestore KB");
                    this.MemoryFileStoreKbReadsSecCounter = this.ConnectCounter(this.catMemory, "Filestore KB Reads/sec");
                    this.MemoryFileStoreKbWritesSecCounter = this.ConnectCounter(this.catMemory, "Filestore KB Write/sec");
                    this.MemoryUsedKbCounter = this.ConnectCounter(this.catMemory, "Memory Usage KB");
                    this.MemoryQuotaKbCounter = this.ConnectCounter(this.catMemory, "Quota KB");
                    this.ProcAggregationsMemBytesCounter = this.ConnectCounter(this.catProcAggregations, "Memory size bytes");
                    this.ProcAggregationsRowsCreatedSecCounter = this.ConnectCounter(this.catProcAggregations, "Rows created/sec");
                    this.ProcAggregationsRowsMergedSecCounter = this.ConnectCounter(this.catProcAggregations, "Rows merged/sec");
                    this.ProcIndexesPartitionsBeingProcessedCounter = this.ConnectCounter(this.catProcIndexes, "Current Partitions");
                    this.ProcIndexesMolapRowsSecCounter = this.ConnectCounter(this.catProcIndexes, "Rows/sec");
                    this.ProcessingRowsConvertedSecCounter = this.ConnectCounter(this.catProcessing, "Rows converted/sec");
                    this.ProcessingRowsReadSecCounter = this.ConnectCounter(this.catProcessing, "Rows read/sec");
                    this.ProcessingRowsWrittenSecCounter = this.ConnectCounter(this.catProcessing, "Rows written/sec");
                    this.StorageEngineAvgQueryTimeMsCounter = this.ConnectCounter(this.catStorageEngineQuery, "Avg time/query");
                    this.StorageEngineBytesSentToClientSecCounter = this.ConnectCounter(this.catStorageEngineQuery, "Bytes sent/sec");
                    this.StorageEngineQueriesFromCacheDirectSecCounter = this.ConnectCounter(this.catStorageEngineQuery, "Queries from cache direct/sec");
                    this.StorageEngineQueriesFromCacheFilteredSecCounter = this.ConnectCounter(this.catStorageEngineQuery, "Queries from cache filtered/sec");
                    this.StorageEngineQueriesFromFileSecCounter = this.ConnectCounter(this.catStorageEngineQuery, "Queries from file/sec");
                    this.ThreadsQueryPoolBusyThreadsCounter = this.ConnectCounter(this.catThreads, "Query pool busy threads");

                    Debug.WriteLine("ssas perfmon counters connected *DIRECTLY* on " + networkServerPath);
                    this.SsasCountersConnected = true;
                }
                catch (Exception e1)
                {
                    Debug.WriteLine("Couldnt connect *DIRECTLY* to ssas perfmon counters on " + networkServerPath + ". " + e1.Message);
                    logger.Info("Couldnt connect *DIRECTLY* to ssas perfmon counters on " + networkServerPath + ". " + e1.Message);
                }
                #endregion
#if DEBUG
#region retrieve perfmon counters for IO subsystem. 
                #region get network server path
                try
                {
                    if (networkServerPath.ToUpper() == "LOCAL" || networkServerPath == ".") networkServerPath = Environment.MachineName;
                    #region connect to perfmon categories
                    PerformanceCounterCategory cat = new PerformanceCounterCategory("PhysicalDisk", networkServerPath);
                    PerformanceCounterCategory cat1 = new PerformanceCounterCategory("LogicalDisk", networkServerPath);
                    PerformanceCounterCategory cat2 = new PerformanceCounterCategory("Processor", networkServerPath);
                    PerformanceCounterCategory net = new PerformanceCounterCategory("Network Interface", networkServerPath);
                    this.ProcessCat = new PerformanceCounterCategory("Process", networkServerPath);
                    #endregion
                    #region connect to perfmon process counters
                    this.CpuPcCounter = this.ConnectCounter("Processor", "% Processor Time", "_Total");
                    this.FileSystemCacheCopyReadsSecCounter = this.ConnectCounter("Cache", "Copy Reads/sec", "");
                    this.FileSystemCacheFastReadsSecCounter = this.ConnectCounter("Cache", "Fast Reads/sec", "");
                    this.LogicalDiskWritesSecCounter = this.ConnectCounter("LogicalDisk", "Disk Writes/sec", "_Total");
                    this.LogicalDiskReadsSecCounter = this.ConnectCounter("LogicalDisk", "Disk Reads/sec", "_Total");
                    #endregion
                    #region set up drive, process info objects
                    this.physicalDriveInstances = cat.GetInstanceNames();
                    this.logicalDriveInstances = cat1.GetInstanceNames();
                    this.coreInstances = cat2.GetInstanceNames();
                    this.nics = net.GetInstanceNames();
                    this.nicCounters = new List<PerformanceCounter>();
                    #endregion
                    #region create performance counters for each network interface card
                    foreach (string nic in nics)
                    {
                        PerformanceCounter bytesReceivedCounter = new PerformanceCounter("Network Interface", @"Bytes Received/sec", nic);
                        PerformanceCounter bytesSentCounter = new PerformanceCounter("Network Interface", @"Bytes Sent/sec", nic);
                        bytesReceivedCounter.MachineName = networkServerPath;
                        bytesSentCounter.MachineName = networkServerPath;
                        nicCounters.Add(bytesReceivedCounter);
                        nicCounters.Add(bytesSentCounter);
                    }
                    #endregion
                    Debug.WriteLine("Non ssas perfmon counters connected on " + networkServerPath);
                    this.ServerCountersConnected = true;
                }
                catch (Exception e1)
                {
                    Debug.WriteLine("Couldnt connect to non ssas perfmon counters on " + networkServerPath + ". " + e1.Message);
                    logger.Info("Couldnt connect to non ssas perfmon counters on " + networkServerPath + ". " + e1.Message);
                }
                #endregion
#endregion
#endif
            }
            OnCountersConnected(new EventArgs());  //raise event even if disconnected
        }

        protected virtual void OnCountersConnected(EventArgs e)
        {
            EventHandler handler = this.CountersConnected;
            if (handler != null) handler(this, e);

        }

        [DebuggerHidden]
        public PerformanceCounter ConnectCounter(string category, string counter, string instance = null)
        {
            try
            {
                if (this.networkServerPath.ToUpper() == "LOCAL" || this.networkServerPath == "." || this.networkServerPath.ToUpper() == "LOCALHOST") this.networkServerPath = Environment.MachineName;
                PerformanceCounter newCounter = new PerformanceCounter();

                newCounter.CategoryName = category;
                newCounter.CounterName = counter;
                newCounter.MachineName = this.networkServerPath;
                if (instance != null) newCounter.InstanceName = instance;
                newCounter.BeginInit();
                newCounter.EndInit();
                return newCounter;
            }
            catch (InvalidOperationException ivo)
            {
                Debug.WriteLine("Didnt find performance counter: " + category + ", " + counter + ", instance:" + instance
                    + ", networkServerPath:" + networkServerPath + ". " + ivo.Message);
                throw ivo;
            }
        }

        #region misc functions
        void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Debug.WriteLine("In PerformanceCounter connect bgworker thread..");
            PerformanceCounter userConnectionsCounter = (PerformanceCounter)e.Argument;
            userConnectionsCounter = this.ConnectCounter(this.catConnection, "Current connections");  //won't have instance name for this counter
            Debug.WriteLine("Exiting PerformanceCounter connect bgworker thread");
        }

        bool IsDriveUsedBySsas(string driveName)
        {
            var isDriveUsedBySsas = false;
            if (_ssasServer.DrivesDt != null)
            {
                foreach (DataRow r in _ssasServer.DrivesDt.Rows)
                {
                    if (driveName.Contains(r[0].ToString())) isDriveUsedBySsas = true;
                }
            }
            return isDriveUsedBySsas;
        }

        #endregion
        public void SetupBindableObjects()
        {
            try
            {
                #region sort controls
                Array.Sort<string>(this.physicalDriveInstances);
                Array.Sort<string>(this.logicalDriveInstances);
                Array.Sort<string>(this.coreInstances);
                #endregion

                this.PhysicalDrives = new List<PhysicalDriveCounterInfo>();
                this.LogicalDrives = new List<LogicalDriveCounterInfo>();
                this.Cores = new List<CpuCoreCounterInfo>();

                #region add counter objects
                for (int i = 0; i < this.physicalDriveInstances.Length; i++)
                {
                    if (IsDriveUsedBySsas(this.physicalDriveInstances[i]))
                        this.PhysicalDrives.Add(new PhysicalDriveCounterInfo(this.physicalDriveInstances[i], this.ServerName));
                }

                for (int i = 0; i < this.logicalDriveInstances.Length; i++)
                {
                    if (IsDriveUsedBySsas(this.logicalDriveInstances[i]))
                        this.LogicalDrives.Add(new LogicalDriveCounterInfo(this.logicalDriveInstances[i], this.ServerName));
                }

                Array.ForEach(this.coreInstances, x => this.Cores.Add(new CpuCoreCounterInfo(x, this.ServerName)));
                this.BindableObjectsCreated = true;
                #endregion
            }
            catch (Exception e)
            {
                Debug.WriteLine("Error adding IO controls on " + this.ServerName + ": " + e.Message);
            }

        }

        public void Refresh()
        {
            if (this.PhysicalDrives != null)
            {

                PhysicalDriveCounterInfo driveToRemove = null;
                var arr = new PhysicalDriveCounterInfo[this.PhysicalDrives.Count];
                this.PhysicalDrives.CopyTo(arr);
                foreach (PhysicalDriveCounterInfo drive in arr)
                {
                    try
                    {
                        drive.ReadCounters();
                    }
                    catch (Exception e)
                    {
                        driveToRemove = drive;
                        logger.Info("Removing drive; " + e.Message);
                    }
                }
                if (driveToRemove != null) this.PhysicalDrives.Remove(driveToRemove);
            }

            if (this.LogicalDrives != null)
            {
                LogicalDriveCounterInfo driveToRemove = null;
                var arr = new LogicalDriveCounterInfo[this.LogicalDrives.Count];
                this.LogicalDrives.CopyTo(arr);

                foreach (LogicalDriveCounterInfo drive in arr)
                {
                    try
                    {
                        drive.ReadCounters();
                    }
                    catch (Exception e)
                    {
                        driveToRemove = drive;
                        logger.Info("Removing drive; " + e.Message);
                    }
                }
                if (driveToRemove != null) this.LogicalDrives.Remove(driveToRemove);
            }

            if (this.Cores != null) this.Cores.ForEach(x => x.ReadCounters());
            if (this.nicCounters != null)
            {
                long bytesSent = 0;
                long bytesReceived = 0;
                foreach (PerformanceCounter counter in this.nicCounters)
                {
                    try
                    {
                        if (counter.CounterName == "Bytes Received/sec") bytesReceived += (int)Math.Ceiling(counter.NextValue());
                        else bytesSent += (int)Math.Ceiling(counter.NextValue());
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine("Error at nicCounters reading: " + e.Message);
                    }
                }
                this.NetworkBytesSentSec = bytesSent;
                this.NetworkBytesReceivedSec = bytesReceived;
            }
            OnDataRefreshed(new EventArgs());
        }

        protected virtual void OnDataRefreshed(EventArgs e)
        {
            var handler = this.DataRefreshed;
            if (handler != null) handler(this, e);
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        void onPropertyChanged(string fieldName)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
        }
        #endregion
    }
}
