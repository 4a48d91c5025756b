/*
 * Samples Windows performance counters of the monitored host and keeps short rolling time series
 * of them. SqlServerCounters.ConnectCounters enumerates the host's LogicalDisk, PhysicalDisk and
 * Processor instances and builds one reader object per instance. SqlServerCounters.ReadCounters
 * must then be called once per pass: it asks each reader to sample and, when the instance's
 * Availability Replica category was found, takes a raw snapshot of that whole category. Each disk
 * reader caches its PerformanceCounter objects by counter name, writes the fresh values to its
 * properties, appends them with one shared timestamp to capped lists and raises DataRefreshed.
 * ReplicaPerformance holds one replica's rates and series in serializable form, starting
 * pre-filled with zeros.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using NLog;
using priteZaCommon.DTO;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Windows performance counters of one disk of the monitored host (category LogicalDisk or
    /// PhysicalDisk). ReadCounters samples every counter, appends the values to the time series
    /// and raises DataRefreshed.
    /// </summary>
    public abstract class DriveCounterInfo : DriveCounters, IDisposable
    {
        /// <summary>
        /// Counter objects keyed by counter name, created on first use by Next and kept across
        /// passes. Rate and average counters derive a value from two successive samples, so the
        /// first NextValue of a new PerformanceCounter returns 0. Reusing the cached object is what
        /// lets later passes return real values.
        /// </summary>
        private readonly Dictionary<string, PerformanceCounter> _counters = new Dictionary<string, PerformanceCounter>();
        private readonly string _category;

        /// <summary>
        /// Raised at the end of ReadCounters, after every property and list holds the new sample,
        /// on the thread that called ReadCounters.
        /// </summary>
        public event EventHandler DataRefreshed;

        protected DriveCounterInfo(string category, string instance, string machineName)
        {
            _category = category;
            Name = instance;
            DriveName = instance;
            // A null or empty machine name becomes ".", which PerformanceCounter takes as the
            // local computer.
            MachineName = string.IsNullOrEmpty(machineName) ? "." : machineName;
        }

        public string Name { get; set; }
        public string MachineName { get; set; }
        /// <summary>
        /// Cap on the length of each series. At one sample per pass, 720 keeps the last 720 passes.
        /// </summary>
        public int DataPoints { get; set; } = 720;

        public double AvgDiskBytesRead { get; set; }
        public double AvgDiskBytesWrite { get; set; }

        public List<KeyValuePair<DateTime, double>> ListDiskTransfersSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListDiskReadsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListDiskWritesSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListDiskBytesReadSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListDiskBytesWriteSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListAvgDiskBytesRead { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListAvgDiskBytesWrite { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListAvgDiskSecRead { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListAvgDiskSecWrite { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListCurrentDiskQueueLength { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListPcDiskTime { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListPcDiskReadTime { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListPcDiskWriteTime { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListPcIdleTime { get; } = new List<KeyValuePair<DateTime, double>>();

        /// <summary>
        /// Returns the next value of the named counter for this category and instance, creating and
        /// caching the PerformanceCounter on first use.
        /// </summary>
        protected float Next(string counter)
        {
            if (!_counters.TryGetValue(counter, out var c))
                _counters[counter] = c = new PerformanceCounter(_category, counter, Name, MachineName);
            return c.NextValue();
        }

        /// <summary>
        /// Reads all fourteen counters into the properties first and only then appends them, so
        /// every series gets the same timestamp for one pass. If any Next throws, the properties
        /// read so far are already updated, but no list grows and DataRefreshed is not raised.
        /// </summary>
        public virtual void ReadCounters()
        {
            DiskTransfersSec = Next("Disk Transfers/sec");
            DiskReadsSec = Next("Disk Reads/sec");
            DiskWritesSec = Next("Disk Writes/sec");
            DiskBytesReadSec = Next("Disk Read Bytes/sec");
            DiskBytesWriteSec = Next("Disk Write Bytes/sec");
            AvgDiskBytesRead = Next("Avg. Disk Bytes/Read");
            AvgDiskBytesWrite = Next("Avg. Disk Bytes/Write");
            // The counter reports seconds, and multiplying by 1000 stores milliseconds, so 0.004 s
            // becomes 4.
            AvgDiskSecRead = Next("Avg. Disk sec/Read") * 1000;
            AvgDiskSecWrite = Next("Avg. Disk sec/Write") * 1000;
            CurrentDiskQueueLength = Next("Current Disk Queue Length");
            PcDiskTime = Next("% Disk Time");
            PcDiskReadTime = Next("% Disk Read Time");
            PcDiskWriteTime = Next("% Disk Write Time");
            PcIdleTime = Next("% Idle Time");

            // Local time, taken once per pass and shared by all fourteen appends.
            var now = DateTime.Now;
            Add(ListDiskTransfersSec, now, DiskTransfersSec);
            Add(ListDiskReadsSec, now, DiskReadsSec);
            Add(ListDiskWritesSec, now, DiskWritesSec);
            Add(ListDiskBytesReadSec, now, DiskBytesReadSec);
            Add(ListDiskBytesWriteSec, now, DiskBytesWriteSec);
            Add(ListAvgDiskBytesRead, now, AvgDiskBytesRead);
            Add(ListAvgDiskBytesWrite, now, AvgDiskBytesWrite);
            Add(ListAvgDiskSecRead, now, AvgDiskSecRead);
            Add(ListAvgDiskSecWrite, now, AvgDiskSecWrite);
            Add(ListCurrentDiskQueueLength, now, CurrentDiskQueueLength);
            Add(ListPcDiskTime, now, PcDiskTime);
            Add(ListPcDiskReadTime, now, PcDiskReadTime);
            Add(ListPcDiskWriteTime, now, PcDiskWriteTime);
            Add(ListPcIdleTime, now, PcIdleTime);
            DataRefreshed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Appends one sample and removes the oldest when the list is then one longer than
        /// DataPoints, which keeps a full series at DataPoints items. Only one item goes per call:
        /// with DataPoints 720, the 721st sample evicts the first. With DataPoints 0, each new
        /// sample is removed right away.
        /// </summary>
        private void Add(List<KeyValuePair<DateTime, double>> list, DateTime time, double value)
        {
            list.Add(new KeyValuePair<DateTime, double>(time, value));
            if (list.Count > DataPoints)
                list.RemoveAt(0);
        }

        /// <summary>
        /// Disposes every cached counter and empties the cache. A later ReadCounters would create
        /// new counters, whose first rate values are 0 again.
        /// </summary>
        public void Dispose()
        {
            foreach (var c in _counters.Values)
                c.Dispose();
            _counters.Clear();
        }
    }

    /// <summary>A volume's counters (LogicalDisk), including its free space.</summary>
    public class LogicalDriveCounterInfo : DriveCounterInfo
    {
        public LogicalDriveCounterInfo(string instance, string machineName) : base("LogicalDisk", instance, machineName)
        {
        }

        /// <summary>
        /// Reads the two free-space counters before calling base.ReadCounters, so they are already
        /// set when the base raises DataRefreshed. They are kept only in properties and have no
        /// time series.
        /// </summary>
        public override void ReadCounters()
        {
            PcFreeSpace = Next("% Free Space");
            FreeMegabytes = Next("Free Megabytes");
            base.ReadCounters();
        }
    }

    /// <summary>A physical disk's counters (PhysicalDisk).</summary>
    public class PhysicalDriveCounterInfo : DriveCounterInfo
    {
        public PhysicalDriveCounterInfo(string instance, string machineName) : base("PhysicalDisk", instance, machineName)
        {
        }
    }

    /// <summary>
    /// The monitored host's Windows counters: its disks and cores, and the raw Availability
    /// Replica counters of the SQL Server instance.
    /// </summary>
    public class SqlServerCounters
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SqlServerCounters(string machineName, string perfmonInstanceName)
        {
            MachineName = string.IsNullOrEmpty(machineName) ? "." : machineName;
            PerfmonInstanceName = perfmonInstanceName;
        }

        public string MachineName { get; }
        public string PerfmonInstanceName { get; }
        /// <summary>
        /// Set only by ConnectCounters. ReadCounters does nothing while it is false, which also
        /// keeps it away from the drive and core lists before they exist.
        /// </summary>
        public bool ServerCountersConnected { get; private set; }
        public bool SqlCountersConnected { get; private set; }
        public List<LogicalDriveCounterInfo> LogicalDrives { get; private set; }
        public List<PhysicalDriveCounterInfo> PhysicalDrives { get; private set; }
        public List<CpuCoreCounterInfo> Cores { get; private set; }
        /// <summary>
        /// The last raw snapshot of the Availability Replica category: one InstanceDataCollection
        /// per counter name, each holding the sample of every replica instance. It stays null until
        /// a pass reads it and is replaced whole on each pass.
        /// </summary>
        public InstanceDataCollection[] AvailabilityReplicaDataCollectionArray { get; private set; }

        /// <summary>
        /// Finds the host's disk and processor instances and the instance's counter categories.
        /// Availability Replica counters exist from SQL Server 2012.
        /// </summary>
        public void ConnectCounters(int productYear)
        {
            // Each call builds new readers for every instance name the category reports and
            // replaces the previous lists. The new readers start with empty caches and series, so
            // their first rate values are 0.
            LogicalDrives = new PerformanceCounterCategory("LogicalDisk", MachineName).GetInstanceNames()
                .Select(i => new LogicalDriveCounterInfo(i, MachineName)).ToList();
            PhysicalDrives = new PerformanceCounterCategory("PhysicalDisk", MachineName).GetInstanceNames()
                .Select(i => new PhysicalDriveCounterInfo(i, MachineName)).ToList();
            Cores = new PerformanceCounterCategory("Processor", MachineName).GetInstanceNames()
                .Select(i => new CpuCoreCounterInfo(i, MachineName)).ToList();
            // Reached only when all three enumerations succeed. An exception from any of them
            // leaves the flag as it was and passes to the caller.
            ServerCountersConnected = true;
            // productYear is checked first, so for versions before 2012 the category is never
            // looked up. Example: PerfmonInstanceName "SQLServer" gives the category name
            // "SQLServer:Availability Replica".
            SqlCountersConnected = productYear >= 2012
                                   && PerformanceCounterCategory.Exists(PerfmonInstanceName + ":Availability Replica", MachineName);
        }

        /// <summary>Samples every disk and core and re-reads the Availability Replica category.</summary>
        public void ReadCounters()
        {
            if (!ServerCountersConnected)
                return;
            // Each reader runs through Try, so a failing disk or core is logged and the loop moves
            // on to the next one.
            foreach (var d in LogicalDrives)
                Try(d.ReadCounters, d.Name);
            foreach (var d in PhysicalDrives)
                Try(d.ReadCounters, d.Name);
            foreach (var c in Cores)
                Try(c.ReadCounters, c.Id);
            if (SqlCountersConnected)
            {
                // ReadCategory returns raw samples rather than computed rates, which is why
                // ReplicaPerformance keeps previous raw values. This read is not wrapped in Try,
                // so its exception reaches the caller after the disks and cores were already
                // sampled.
                var data = new PerformanceCounterCategory(PerfmonInstanceName + ":Availability Replica", MachineName).ReadCategory();
                AvailabilityReplicaDataCollectionArray = data.Values.Cast<InstanceDataCollection>().ToArray();
            }
        }

        private static void Try(Action read, string name)
        {
            try
            {
                read();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Reading counters of " + name);
            }
        }
    }

    /// <summary>
    /// Traffic of one availability replica (Availability Replica counters). The *Counter fields
    /// keep the previous raw values between passes; the rates are per second.
    /// </summary>
    [DataContract]
    public class ReplicaPerformance
    {
        /// <summary>
        /// Previous raw values, one per rate property below. They carry no DataMember, so
        /// DataContract serialization leaves them out and only the rates and series travel.
        /// </summary>
        public double BytesSentToReplicaSecCounter;
        public double BytesReceivedFromReplicaSecCounter;
        public double BytesSentToTransportSecCounter;
        public double SendsToReplicaSecCounter;
        public double SendsToTransportSecCounter;
        public double ResentMessagesSecCounter;
        public double ReceivesFromReplicaSecCounter;
        public double FlowControlSecCounter;
        public double FlowControlTimeMsSecCounter;

        /// <summary>
        /// Leaves the names null, the lists empty and DataPoints 0, so Add appends without ever
        /// trimming.
        /// </summary>
        public ReplicaPerformance()
        {
        }

        /// <summary>A perfmon instance "group:replica" is split into Group and InstanceName.</summary>
        public ReplicaPerformance(string perfmonInstanceName, int dataPoints, int intervalSecs)
        {
            OriginalInstanceName = perfmonInstanceName;
            // Splits at the first colon. Example: "AG1:NODE2" gives Group "AG1" and InstanceName
            // "NODE2". A name with no colon gives Group null and the whole name as InstanceName,
            // and a null name throws.
            var colon = perfmonInstanceName.IndexOf(':');
            Group = colon >= 0 ? perfmonInstanceName.Substring(0, colon) : null;
            InstanceName = colon >= 0 ? perfmonInstanceName.Substring(colon + 1) : perfmonInstanceName;
            DataPoints = dataPoints;
            var now = DateTime.Now;
            // Prefills each series with dataPoints zero samples spaced intervalSecs apart, oldest
            // first, ending one interval before now. Example: dataPoints 3 and intervalSecs 5 give
            // the times now-15 s, now-10 s and now-5 s. A dataPoints of 0 or less adds nothing.
            foreach (var list in AllLists())
            {
                for (var i = dataPoints; i > 0; i--)
                    list.Add(new KeyValuePair<DateTime, double>(now.AddSeconds(-i * intervalSecs), 0));
            }
        }

        [DataMember] public string OriginalInstanceName { get; set; }
        [DataMember] public string Group { get; set; }
        [DataMember] public string InstanceName { get; set; }
        [DataMember] public int DataPoints { get; set; }
        [DataMember] public double BytesSentToReplicaSec { get; set; }
        [DataMember] public double BytesReceivedFromReplicaSec { get; set; }
        [DataMember] public double BytesSentToTransportSec { get; set; }
        [DataMember] public double SendsToReplicaSec { get; set; }
        [DataMember] public double SendsToTransportSec { get; set; }
        [DataMember] public double ResentMessagesSec { get; set; }
        [DataMember] public double ReceivesFromReplicaSec { get; set; }
        [DataMember] public double FlowControlSec { get; set; }
        [DataMember] public double FlowControlTimeMsSec { get; set; }

        /// <summary>
        /// Only five of the nine rates have a series. DataContractSerializer builds objects without
        /// running constructors or initializers, so after deserialization these lists are null
        /// unless the data carried them.
        /// </summary>
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBytesSentToReplicaSec { get; set; } = new List<KeyValuePair<DateTime, double>>();
        [DataMember] public List<KeyValuePair<DateTime, double>> ListBytesReceivedFromReplicaSec { get; set; } = new List<KeyValuePair<DateTime, double>>();
        [DataMember] public List<KeyValuePair<DateTime, double>> ListSendsToReplicaSec { get; set; } = new List<KeyValuePair<DateTime, double>>();
        [DataMember] public List<KeyValuePair<DateTime, double>> ListReceivesFromReplicaSec { get; set; } = new List<KeyValuePair<DateTime, double>>();
        [DataMember] public List<KeyValuePair<DateTime, double>> ListFlowControlTimeMsSec { get; set; } = new List<KeyValuePair<DateTime, double>>();

        /// <summary>
        /// Reads the five list properties at call time, so a list assigned through a setter is the
        /// one that gets filled.
        /// </summary>
        private IEnumerable<List<KeyValuePair<DateTime, double>>> AllLists()
        {
            return new[] { ListBytesSentToReplicaSec, ListBytesReceivedFromReplicaSec, ListSendsToReplicaSec, ListReceivesFromReplicaSec, ListFlowControlTimeMsSec };
        }

        /// <summary>Appends the current rates to the time series, dropping the oldest beyond DataPoints.</summary>
        public void AddValuesToLists()
        {
            // One timestamp for all five appends keeps the series aligned by index.
            var now = DateTime.Now;
            Add(ListBytesSentToReplicaSec, now, BytesSentToReplicaSec);
            Add(ListBytesReceivedFromReplicaSec, now, BytesReceivedFromReplicaSec);
            Add(ListSendsToReplicaSec, now, SendsToReplicaSec);
            Add(ListReceivesFromReplicaSec, now, ReceivesFromReplicaSec);
            Add(ListFlowControlTimeMsSec, now, FlowControlTimeMsSec);
        }

        /// <summary>
        /// Unlike the disk readers' Add, this one trims in a loop until the list fits, so a lowered
        /// DataPoints shortens the series on the next append. A DataPoints of 0 or less disables
        /// trimming.
        /// </summary>
        private void Add(List<KeyValuePair<DateTime, double>> list, DateTime time, double value)
        {
            list.Add(new KeyValuePair<DateTime, double>(time, value));
            while (DataPoints > 0 && list.Count > DataPoints)
                list.RemoveAt(0);
        }
    }
}
