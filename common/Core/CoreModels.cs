using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// The query lists a queries view refreshes.
    /// </summary>
    public enum SqlQueriesRefreshType
    {
        Slow,
        Recent,
        ExpensiveCpu,
        ExpensiveReads
    }

    /// <summary>
    /// A point of a chart series: its time (X) and value (Y).
    /// </summary>
    public class IgSeriesDataPoint
    {
        public DateTime X { get; set; }
        public double Y { get; set; }
    }
}

namespace priteZaCommon.DTO
{
    /// <summary>
    /// The performance counters of one disk of a monitored host.
    /// </summary>
    [DataContract]
    public class DriveCounters
    {
        [DataMember] public string DriveName { get; set; }
        [DataMember] public float DiskTransfersSec { get; set; }
        [DataMember] public float DiskReadsSec { get; set; }
        [DataMember] public float DiskWritesSec { get; set; }
        [DataMember] public float DiskBytesReadSec { get; set; }
        [DataMember] public float DiskBytesWriteSec { get; set; }
        [DataMember] public float AvgDiskBytesRead { get; set; }
        [DataMember] public float AvgDiskBytesWrite { get; set; }
        [DataMember] public float AvgDiskQueueLength { get; set; }
        [DataMember] public float DiskSqlInstanceReadsSec { get; set; }
        [DataMember] public float DiskSqlInstanceWritesSec { get; set; }
        [DataMember] public double AvgDiskSecRead { get; set; }
        [DataMember] public double AvgDiskSecWrite { get; set; }
        [DataMember] public float CurrentDiskQueueLength { get; set; }
        [DataMember] public float PcDiskTime { get; set; }
        [DataMember] public float PcDiskReadTime { get; set; }
        [DataMember] public float PcDiskWriteTime { get; set; }
        [DataMember] public float PcIdleTime { get; set; }
        [DataMember] public float FreeMegabytes { get; set; }
        [DataMember] public float PcFreeSpace { get; set; }
    }

    /// <summary>
    /// A model that reads the deadlocks of a server or database.
    /// </summary>
    public interface IDeadlocks
    {
        List<Deadlock> ExistingDeadlocks { get; }
        Task<List<Deadlock>> GetDeadLocksFromSql(int commandTimeoutSeconds);
    }

    /// <summary>
    /// An observable collection that also reports a change when a property of one of its items
    /// changes (as a Reset), so views refresh on edits inside items.
    /// </summary>
    public class ItemsChangeObservableCollection<T> : ObservableCollection<T>
    {
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems.OfType<INotifyPropertyChanged>()) item.PropertyChanged += Item_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems.OfType<INotifyPropertyChanged>()) item.PropertyChanged -= Item_PropertyChanged;
            }
            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            foreach (var item in Items.OfType<INotifyPropertyChanged>()) item.PropertyChanged -= Item_PropertyChanged;
            base.ClearItems();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}

namespace priteZaCommon.DTO.Sql
{
    /// <summary>
    /// A slice of a day; RepresentedByTime is the one sample time kept for the slice.
    /// </summary>
    public class DailyTimeBucket
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime RepresentedByTime { get; set; }
    }

    /// <summary>
    /// Which database health checks to run: all of them, or only the transaction log ones.
    /// </summary>
    public enum DbHealthcheckMode
    {
        All,
        Log
    }
}

namespace priteZaCommon.Model
{
    /// <summary>
    /// The load of one processor core, in percent.
    /// </summary>
    public class CpuCoreData
    {
        public string Id { get; set; }
        public double PcProcessorTime { get; set; }
        public double PcUserTime { get; set; }
        public double PcPrivilegedTime { get; set; }
    }

    /// <summary>
    /// One mounted file system of a monitored host with its current I/O rates.
    /// </summary>
    [DataContract]
    public class DiskFileSystem
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string MountedOn { get; set; }
        [DataMember] public double UsedMb { get; set; }
        [DataMember] public double AvailableMb { get; set; }
        [DataMember] public double UsedPc { get; set; }
        [DataMember] public double ReadsSec { get; set; }
        [DataMember] public double WritesSec { get; set; }
        [DataMember] public double ReadsSecMb { get; set; }
        [DataMember] public double WritesSecMb { get; set; }
        [DataMember] public double AvgReadsSecMb { get; set; }
        [DataMember] public double AvgWritesSecMb { get; set; }
        [DataMember] public double ReadAwait { get; set; }
        [DataMember] public double WriteAwait { get; set; }
        [DataMember] public double PcUtil { get; set; }
        [DataMember] public double AvgQueueLength { get; set; }
    }

    /// <summary>
    /// The charted history of one file system's I/O rates: fixed-length series, each seeded with
    /// zeros over the window that ends at the creation time.
    /// </summary>
    public class DiskFileSystemUIMetrics
    {
        public DiskFileSystemUIMetrics(DiskFileSystem diskFileSystem, int dataPoints, DateTime dt, int refreshIntervalSecs)
        {
            DiskFileSystem = diskFileSystem;
            foreach (var list in new[] { ListReadsSecMb, ListWritesSecMb, ListAvgReadsSecMb, ListAvgWritesSecMb, ListWritesSec,
                         ListReadsSec, ListAvgQueueLength, ListPcUtil, ListReadAwait, ListWriteAwait })
            {
                Helper.InitListRetro(list, dataPoints, dt, refreshIntervalSecs, 0d);
            }
        }

        public DiskFileSystem DiskFileSystem { get; }
        public List<KeyValuePair<DateTime, double>> ListReadsSecMb { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListWritesSecMb { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListAvgReadsSecMb { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListAvgWritesSecMb { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListWritesSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListReadsSec { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListAvgQueueLength { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListPcUtil { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListReadAwait { get; } = new List<KeyValuePair<DateTime, double>>();
        public List<KeyValuePair<DateTime, double>> ListWriteAwait { get; } = new List<KeyValuePair<DateTime, double>>();
    }

    /// <summary>
    /// The average of the last hour of samples (720 samples at the 5 second refresh); Avg changes
    /// only when Calculate is called.
    /// </summary>
    public class RollingAverage
    {
        private const int WindowSize = 720;
        private readonly Queue<double> _samples = new Queue<double>();

        public double Avg { get; private set; }

        public void Add(double value)
        {
            lock (_samples)
            {
                _samples.Enqueue(value);
                while (_samples.Count > WindowSize)
                {
                    _samples.Dequeue();
                }
            }
        }

        public void Calculate()
        {
            lock (_samples)
            {
                Avg = _samples.Count == 0 ? 0 : _samples.Average();
            }
        }
    }
}

namespace priteZaCommon.Model.Abstract
{
    /// <summary>
    /// Base of the database models (SQL Server and Azure SQL).
    /// </summary>
    public abstract class AbstractDb
    {
        public abstract string Name { get; set; }
        public abstract string ServerName { get; }
    }
}
