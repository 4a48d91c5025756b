using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// Cumulative totals of one wait type (sys.dm_os_wait_stats) with the averages derived from
    /// them: resource wait is the wait time less the signal wait, and each average is per waiting task.
    /// </summary>
    [DataContract]
    public class WaitTotal : INotifyPropertyChanged
    {
        private long _waitTime;
        private double _avgWaitTime;
        private double _avgSignalWaitTime;
        private double _avgResourceWaitTime;
        private long _resourceWaitTime;

        public WaitTotal()
        {
        }

        public WaitTotal(string waitType, float pcOfAllWaitTypes, long waitTime, long signalWaitTime, long maxWaitTime,
            long waitingTasksCount, float pcOfMonitoredWaitTypes)
        {
            WaitType = waitType;
            PcOfAllWaitTypes = pcOfAllWaitTypes;
            _waitTime = waitTime;
            SignalWaitTime = signalWaitTime;
            MaxWaitTime = maxWaitTime;
            WaitingTasksCount = waitingTasksCount;
            PcOfMonitoredWaitTypes = pcOfMonitoredWaitTypes;
        }

        [DataMember] public string WaitType { get; set; }
        [DataMember] public float PcOfAllWaitTypes { get; set; }
        [DataMember] public float PcOfMonitoredWaitTypes { get; set; }
        [DataMember] public long SignalWaitTime { get; set; }
        [DataMember] public long MaxWaitTime { get; set; }
        [DataMember] public long WaitingTasksCount { get; set; }
        [DataMember] public bool HasChanged { get; set; }
        [DataMember] public double PcNormalness { get; set; }

        /// <summary>The wait's category (from the wait information lookup), null until looked up.</summary>
        [DataMember] public string Category { get; set; }

        [DataMember]
        public long WaitTime
        {
            get => _waitTime;
            set => Set(ref _waitTime, value);
        }

        [DataMember]
        public long ResourceWaitTime
        {
            get => _resourceWaitTime;
            set => Set(ref _resourceWaitTime, value);
        }

        [DataMember]
        public double AvgWaitTime
        {
            get => _avgWaitTime;
            set => Set(ref _avgWaitTime, value);
        }

        [DataMember]
        public double AvgSignalWaitTime
        {
            get => _avgSignalWaitTime;
            set => Set(ref _avgSignalWaitTime, value);
        }

        [DataMember]
        public double AvgResourceWaitTime
        {
            get => _avgResourceWaitTime;
            set => Set(ref _avgResourceWaitTime, value);
        }

        /// <summary>
        /// Resource wait = wait - signal wait; the averages divide by the waiting task count (a
        /// count of 0 gives averages of 0).
        /// </summary>
        public void CalcTotals()
        {
            ResourceWaitTime = WaitTime - SignalWaitTime;
            if (WaitingTasksCount > 0)
            {
                AvgWaitTime = (double)WaitTime / WaitingTasksCount;
                AvgSignalWaitTime = (double)SignalWaitTime / WaitingTasksCount;
                AvgResourceWaitTime = (double)ResourceWaitTime / WaitingTasksCount;
            }
            else
            {
                AvgWaitTime = 0;
                AvgSignalWaitTime = 0;
                AvgResourceWaitTime = 0;
            }
        }

        /// <summary>
        /// Takes every figure of another reading of the same wait type: all but WaitType,
        /// PcNormalness and Category.
        /// </summary>
        public void CopyFiguresFrom(WaitTotal other)
        {
            WaitTime = other.WaitTime;
            AvgResourceWaitTime = other.AvgResourceWaitTime;
            AvgSignalWaitTime = other.AvgSignalWaitTime;
            AvgWaitTime = other.AvgWaitTime;
            PcOfAllWaitTypes = other.PcOfAllWaitTypes;
            HasChanged = other.HasChanged;
            MaxWaitTime = other.MaxWaitTime;
            PcOfMonitoredWaitTypes = other.PcOfMonitoredWaitTypes;
            ResourceWaitTime = other.ResourceWaitTime;
            SignalWaitTime = other.SignalWaitTime;
            WaitingTasksCount = other.WaitingTasksCount;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The increase of one wait type's wait time over an interval.</summary>
    [DataContract]
    public class WaitChange
    {
        [DataMember] public string WaitType { get; set; }
        [DataMember] public long WaitTime { get; set; }
    }

    /// <summary>What a wait type means and how it behaves across monitored servers.</summary>
    [DataContract]
    public class WaitStatInfo : INotifyPropertyChanged
    {
        [DataMember] public string WaitType { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Category { get; set; }
        [DataMember] public double PcOfServers { get; set; }
        [DataMember] public double AvgPcOfMonitoredWaitTypes { get; set; }
        [DataMember] public double AvgWaitTime { get; set; }
        [DataMember] public double AvgSignalWaitTime { get; set; }
        [DataMember] public double AvgResourceWaitTime { get; set; }
        [DataMember] public double MaxWaitTime { get; set; }

        /// <summary>One server's own average and maximum wait of this type, beside the global figures.</summary>
        public double ThisAvgWaitTime { get; set; }
        public double ThisMaxWaitTime { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The waits logged at one time: their total and the per-type detail.</summary>
    [DataContract]
    public class Wait
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public long TotalWaits { get; set; }
        [DataMember] public string Details { get; set; }
    }

    /// <summary>A row of sys.dm_os_performance_counters; Val is the raw cntr_value.</summary>
    [DataContract]
    public class PCntr
    {
        [DataMember] public string Obj { get; set; }
        [DataMember] public string Cntr { get; set; }
        [DataMember] public string Inst { get; set; }
        [DataMember] public string Val { get; set; }
        [DataMember] public int Type { get; set; }
    }
}
