/*
 * Holds the totals for one wait type and derives resource time and per-task averages from them.
 * The constructor stores the measured values and then calls CalcTotals. CalcTotals computes
 * ResourceWaitTime and the three averages. Every property except WaitType raises PropertyChanged
 * only when its value actually changes, so recomputing identical figures sends no notifications.
 */
using System.ComponentModel;

namespace quateRo.Model.Ssas
{
    public class WaitTotal : INotifyPropertyChanged
    {
        /// <summary>
        /// Nothing in this class sets it. It changes only when other code assigns it.
        /// </summary>
        private bool _hasChanged;

        private float _pcOfAllWaitTypes;
        private long _waitTime;
        private long _resourceWaitTime;
        private long _signalWaitTime;
        private long _waitingTasksCount;
        private long _avgWaitTime;
        private long _avgResourceWaitTime;
        private long _avgSignalWaitTime;
        private long _maxWaitTime;

        public bool HasChanged { get => _hasChanged;
            set {
                if (_hasChanged == value)
                    return;
                _hasChanged = value;
                OnPropertyChanged(nameof(HasChanged));
            }
        }

        /// <summary>
        /// A plain auto-property: changing it raises no notification, unlike every other property
        /// here.
        /// </summary>
        public string WaitType { get;
            set; }

        public float PcOfAllWaitTypes
        {
            get => _pcOfAllWaitTypes;
            set
            {
                if (_pcOfAllWaitTypes == value)
                    return;
                _pcOfAllWaitTypes = value;
                OnPropertyChanged(nameof(PcOfAllWaitTypes));
            }
        }

        public long WaitTime
        {
            get => _waitTime;
            set
            {
                if (_waitTime == value)
                    return;
                _waitTime = value;
                OnPropertyChanged(nameof(WaitTime));
            }
        }

        public long ResourceWaitTime
        {
            get => _resourceWaitTime;
            set
            {
                if (_resourceWaitTime == value)
                    return;
                _resourceWaitTime = value;
                OnPropertyChanged(nameof(ResourceWaitTime));
            }
        }

        public long SignalWaitTime
        {
            get => _signalWaitTime;
            set
            {
                if (_signalWaitTime == value)
                    return;
                _signalWaitTime = value;
                OnPropertyChanged(nameof(SignalWaitTime));
            }
        }

        public long WaitingTasksCount
        {
            get => _waitingTasksCount;
            set
            {
                if (_waitingTasksCount == value)
                    return;
                _waitingTasksCount = value;
                OnPropertyChanged(nameof(WaitingTasksCount));
            }
        }

        public long AvgWaitTime
        {
            get => _avgWaitTime;
            set
            {
                if (_avgWaitTime == value)
                    return;
                _avgWaitTime = value;
                OnPropertyChanged(nameof(AvgWaitTime));
            }
        }

        public long AvgResourceWaitTime
        {
            get => _avgResourceWaitTime;
            set
            {
                if (_avgResourceWaitTime == value)
                    return;
                _avgResourceWaitTime = value;
                OnPropertyChanged(nameof(AvgResourceWaitTime));
            }
        }

        public long AvgSignalWaitTime
        {
            get => _avgSignalWaitTime;
            set
            {
                if (_avgSignalWaitTime == value)
                    return;
                _avgSignalWaitTime = value;
                OnPropertyChanged(nameof(AvgSignalWaitTime));
            }
        }

        public long MaxWaitTime
        {
            get => _maxWaitTime;
            set
            {
                if (_maxWaitTime == value)
                    return;
                _maxWaitTime = value;
                OnPropertyChanged(nameof(MaxWaitTime));
            }
        }


        /// <summary>
        /// Resource time and the averages are not parameters; they are derived by CalcTotals from
        /// the values passed in.
        /// </summary>
        public WaitTotal(string waitType, float pcOfAllWaitTypes, long waitTime, long signalWaitTime, long maxWaitTime,
            long waitingTasksCount)
        {
            WaitType = waitType;
            PcOfAllWaitTypes = pcOfAllWaitTypes;
            WaitTime = waitTime;
            SignalWaitTime = signalWaitTime;
            MaxWaitTime = maxWaitTime;
            WaitingTasksCount = waitingTasksCount;
            CalcTotals();
        }

        /// <summary>
        /// The setters do not recompute, so call this again after changing WaitTime, SignalWaitTime
        /// or WaitingTasksCount. Example: wait 1000, signal 250 and 3 tasks give resource 750,
        /// average wait 333, average resource 250 and average signal 83. The averages are whole
        /// numbers because long division truncates.
        /// </summary>
        public void CalcTotals()
        {
            ResourceWaitTime = WaitTime - SignalWaitTime;
            // With no tasks, all three averages are set to 0 instead of dividing by zero.
            if (WaitingTasksCount == 0)
            {
                AvgWaitTime = 0;
                AvgResourceWaitTime = 0;
                AvgSignalWaitTime = 0;
            }
            else
            {
                AvgWaitTime = WaitTime / WaitingTasksCount;
                AvgResourceWaitTime = ResourceWaitTime / WaitingTasksCount;
                AvgSignalWaitTime = SignalWaitTime / WaitingTasksCount;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler first means a subscriber removed between the null check and the
            // call cannot cause a null reference.
            var eh = PropertyChanged;
            eh?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
