/*
 * A view model for one logical drive in a tree view, exposing I/O rates, latency, queue length,
 * busy-time percentages and free space for charts, tooltips and a used/free ring. It has two data
 * paths chosen by App.IsConnectedToPriteZaService. When connected, UpdateCollectionsFomService
 * copies the matching entry from the server model's LogicalDriveCounters into the scalar
 * properties and appends one timestamped point to each history list this object owns. When not
 * connected, the list getters hand out the lists kept by a LogicalDriveCounterInfo, and that
 * object's DataRefreshed event drives UpdateCollections on the UI dispatcher. Dispose detaches
 * that event handler and drops the references.
 */
using System;
using System.Collections.Generic;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using System.Windows.Threading;
using priteZaCommon.DTO;

namespace quateRo.ViewModel.Sql
{
    public class SqlServerLogicalDriveVM : TreeViewItemVM
    {
        /// <summary>
        /// Tooltip text backing fields; each holds two lines, one for reads and one for writes,
        /// rebuilt on every update.
        /// </summary>
        private string _ttIOSec;
        private string _ttBytesSec;
        private string _ttPcDiskTime;
        private string _ttAvgBytesIO;
        private string _ttavgIoMs;
        /// <summary>
        /// Used for the name only when DriveCounterInfo is null, as in the constructor that takes a
        /// DrivesVM and a name.
        /// </summary>
        private string driveName;
        private double avgDiskSecRead;
        private double avgDiskSecWrite;
        private double avgDiskBytesRead;
        private double avgDiskBytesWrite;
        private double avgDiskQueueLength;
        private float diskTransfersSec;
        private float diskReadsSec;
        private float diskWritesSec;
        private float diskBytesReadSec;
        private float diskBytesWriteSec;
        private float currentDiskQueueLength;
        private float pcDiskTime;
        private float pcDiskReadTime;
        private float pcDiskWriteTime;
        private double pcFreeSpace;
        private float freeMegabytes;
        /// <summary>
        /// History series of (time, value) points that this object owns. They are only returned by
        /// the getters while connected to the service; otherwise the getters bypass them.
        /// </summary>
        private List<KeyValuePair<DateTime, double>> _listDiskTransfersSec;
        private List<KeyValuePair<DateTime, double>> _listDiskReadsSec;
        private List<KeyValuePair<DateTime, double>> _listDiskWritesSec;
        private List<KeyValuePair<DateTime, double>> _listDiskBytesReadSec;
        private List<KeyValuePair<DateTime, double>> _listDiskBytesWriteSec;
        private List<KeyValuePair<DateTime, double>> _listAvgDiskBytesRead;
        private List<KeyValuePair<DateTime, double>> _listAvgDiskBytesWrite;
        private List<KeyValuePair<DateTime, double>> _listAvgDiskSecRead;
        private List<KeyValuePair<DateTime, double>> _listAvgDiskSecWrite;
        private List<KeyValuePair<DateTime, double>> _listCurrentDiskQueueLength;
        private List<KeyValuePair<DateTime, double>> _listPcDiskTime;
        private List<KeyValuePair<DateTime, double>> _listPcDiskReadTime;
        private List<KeyValuePair<DateTime, double>> _listPcDiskWriteTime;
        private List<KeyValuePair<DateTime, double>> _listPcIdleTime;
        /// <summary>
        /// Two entries, index 0 for used space and index 1 for free space, as built by
        /// CreateDriveRingList.
        /// </summary>
        private List<DriveUsePc> _spaceUsedRing;
        private float pcDiskIdleTime;
        /// <summary>
        /// Only the DrivesVM constructor sets this. UpdateCollectionsFomService reads server
        /// counters through it, so it returns at once when this is null.
        /// </summary>
        private DrivesVM _drivesVM;

        public List<DriveUsePc> SpaceUsedRing
        {
            get
            {
                // The list is also null again after Dispose, so a later read rebuilds it instead
                // of failing.
                if (_spaceUsedRing == null)
                {
                    // is null on construction
                    CreateDriveRingList();
                }

                // Every read overwrites both slices with the current fractions, so the placeholder
                // values from CreateDriveRingList are never shown. A list assigned through the
                // setter must hold at least two items, or these indexers throw.
                _spaceUsedRing[0].Pc = PcUsedSpaceFraction;
                _spaceUsedRing[1].Pc = PcFreeSpaceFraction;
                return _spaceUsedRing;
            }
            set
            {
                _spaceUsedRing = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListAvgDiskSecRead
        {
            // The backing field and the counter info list are two separate lists, so flipping the
            // connection flag changes which series a chart sees without copying data. None of
            // these list setters raise a change notification. Reassigning a list does not refresh
            // a bound view by itself.
            get => App.IsConnectedToPriteZaService ? _listAvgDiskSecRead : DriveCounterInfo.ListAvgDiskSecRead;
            set
            {
                // A reference comparison, so assigning the same list instance again is a no-op.
                if (_listAvgDiskSecRead == value)
                    return;
                _listAvgDiskSecRead = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListAvgDiskSecWrite
        {
            get => App.IsConnectedToPriteZaService ? _listAvgDiskSecWrite : DriveCounterInfo.ListAvgDiskSecWrite;
            set
            {
                if (_listAvgDiskSecWrite == value)
                    return;
                _listAvgDiskSecWrite = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListAvgDiskBytesRead
        {
            get => App.IsConnectedToPriteZaService ? _listAvgDiskBytesRead : DriveCounterInfo.ListAvgDiskBytesRead;
            set
            {
                if (_listAvgDiskBytesRead == value)
                    return;
                _listAvgDiskBytesRead = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListAvgDiskBytesWrite
        {
            get => App.IsConnectedToPriteZaService ? _listAvgDiskBytesWrite : DriveCounterInfo.ListAvgDiskBytesWrite;
            set
            {
                if (_listAvgDiskBytesWrite == value)
                    return;
                _listAvgDiskBytesWrite = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListDiskTransfersSec
        {
            get => App.IsConnectedToPriteZaService ? _listDiskTransfersSec : DriveCounterInfo.ListDiskTransfersSec;
            set
            {
                if (_listDiskTransfersSec == value)
                    return;
                _listDiskTransfersSec = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListDiskReadsSec
        {
            get => App.IsConnectedToPriteZaService ? _listDiskReadsSec : DriveCounterInfo.ListDiskReadsSec;
            set
            {
                if (_listDiskReadsSec == value)
                    return;
                _listDiskReadsSec = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListDiskWritesSec
        {
            get => App.IsConnectedToPriteZaService ? _listDiskWritesSec : DriveCounterInfo.ListDiskWritesSec;
            // Unlike most of the list setters, this one stores the value without a same-reference
            // check. Since nothing is raised either way, the result is the same.
            set => _listDiskWritesSec = value;
        }

        public List<KeyValuePair<DateTime, double>> ListDiskBytesReadSec
        {
            get => App.IsConnectedToPriteZaService ? _listDiskBytesReadSec : DriveCounterInfo.ListDiskBytesReadSec;
            set => _listDiskBytesReadSec = value;
        }

        public List<KeyValuePair<DateTime, double>> ListDiskBytesWriteSec
        {
            get => App.IsConnectedToPriteZaService ? _listDiskBytesWriteSec : DriveCounterInfo.ListDiskBytesWriteSec;
            set => _listDiskBytesWriteSec = value;
        }

        public List<KeyValuePair<DateTime, double>> ListCurrentDiskQueueLength
        {
            get => App.IsConnectedToPriteZaService ? _listCurrentDiskQueueLength : DriveCounterInfo.ListCurrentDiskQueueLength;
            set
            {
                if (_listCurrentDiskQueueLength == value)
                    return;
                _listCurrentDiskQueueLength = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListPcDiskTime
        {
            get => App.IsConnectedToPriteZaService ? _listPcDiskTime : DriveCounterInfo.ListPcDiskTime;
            set
            {
                if (_listPcDiskTime == value)
                    return;
                _listPcDiskTime = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListPcDiskReadTime
        {
            get => App.IsConnectedToPriteZaService ? _listPcDiskReadTime : DriveCounterInfo.ListPcDiskReadTime;
            set => _listPcDiskReadTime = value;
        }

        public List<KeyValuePair<DateTime, double>> ListPcDiskWriteTime
        {
            get => App.IsConnectedToPriteZaService ? _listPcDiskWriteTime : DriveCounterInfo.ListPcDiskWriteTime;
            set => _listPcDiskWriteTime = value;
        }

        public List<KeyValuePair<DateTime, double>> ListPcIdleTime
        {
            get => App.IsConnectedToPriteZaService ? _listPcIdleTime : DriveCounterInfo.ListPcIdleTime;
            set => _listPcIdleTime = value;
        }

        /// <summary>
        /// When not null, it overrides DriveName and FreeMegabytes and supplies the list getters
        /// while offline. The offline constructor subscribes to its DataRefreshed event.
        /// </summary>
        public LogicalDriveCounterInfo DriveCounterInfo { get; set; }

        /// <summary>
        /// Captured in the constructors from the constructing thread. Offline refreshes are
        /// marshalled back to it, so the object should be built on the UI thread.
        /// </summary>
        public Dispatcher UIDispatcher { get; set; }

        public string TtIOSec
        {
            get
            {
                return _ttIOSec;
            }
            set
            {
                // String equality, so a rebuilt tooltip with the same text raises no
                // PropertyChanged event.
                if (_ttIOSec == value)
                {
                    return;
                }

                _ttIOSec = value;
                OnPropertyChanged(nameof(TtIOSec));
            }
        }

        public string TtBytesSec
        {
            get
            {
                return _ttBytesSec;
            }
            set
            {
                if (_ttBytesSec == value)
                {
                    return;
                }

                _ttBytesSec = value;
                OnPropertyChanged(nameof(TtBytesSec));
            }
        }

        public string TtPcDiskTime
        {
            get
            {
                return _ttPcDiskTime;
            }
            set
            {
                if (_ttPcDiskTime == value)
                {
                    return;
                }

                _ttPcDiskTime = value;
                OnPropertyChanged(nameof(TtPcDiskTime));
            }
        }

        public string TtAvgBytesIo
        {
            get
            {
                return _ttAvgBytesIO;
            }
            set
            {
                if (_ttAvgBytesIO == value)
                {
                    return;
                }

                _ttAvgBytesIO = value;
                OnPropertyChanged(nameof(TtAvgBytesIo));
            }
        }

        public string TtAvgIoMs
        {
            get
            {
                return _ttavgIoMs;
            }
            set
            {
                if (_ttavgIoMs == value)
                {
                    return;
                }

                _ttavgIoMs = value;
                OnPropertyChanged(nameof(TtAvgIoMs));
            }
        }

        public string DriveName
        {
            get
            {
                // The counter info's name takes precedence whenever it exists, so calling the
                // setter then has no visible effect on the getter, though it still raises a
                // notification.
                if (DriveCounterInfo != null) return DriveCounterInfo.Name;
                return driveName;
            }
            set
            {
                driveName = value;
                OnPropertyChanged("DriveName");
            }
        }

        public double AvgDiskSecRead
        {
            get
            {
                return avgDiskSecRead;
            }
            set
            {
                // These numeric setters raise PropertyChanged on every assignment, even when the
                // value is unchanged, so each update cycle refreshes every bound view.
                avgDiskSecRead = value;
                OnPropertyChanged("AvgDiskSecRead");
            }
        }

        public double AvgDiskSecWrite
        {
            get
            {
                return avgDiskSecWrite;
            }
            set
            {
                avgDiskSecWrite = value;
                OnPropertyChanged("AvgDiskSecWrite");
            }
        }

        public double AvgDiskBytesRead
        {
            get
            {
                return avgDiskBytesRead;
            }
            set
            {
                avgDiskBytesRead = value;
                OnPropertyChanged("AvgDiskBytesRead");
            }
        }

        public double AvgDiskBytesWrite
        {
            get
            {
                return avgDiskBytesWrite;
            }
            set
            {
                avgDiskBytesWrite = value;
                OnPropertyChanged("AvgDiskBytesWrite");
            }
        }

        public float DiskTransfersSec
        {
            get
            {
                return diskTransfersSec;
            }
            set
            {
                diskTransfersSec = value;
                OnPropertyChanged("DiskTransfersSec");
            }
        }

        public float DiskReadsSec
        {
            get
            {
                return diskReadsSec;
            }
            set
            {
                diskReadsSec = value;
                OnPropertyChanged("DiskReadsSec");
            }
        }

        public float DiskWritesSec
        {
            get
            {
                return diskWritesSec;
            }
            set
            {
                diskWritesSec = value;
                OnPropertyChanged("DiskWritesSec");
            }
        }

        public float DiskBytesReadSec
        {
            get
            {
                return diskBytesReadSec;
            }
            set
            {
                diskBytesReadSec = value;
                OnPropertyChanged("DiskBytesReadSec");
            }
        }

        public float DiskBytesWriteSec
        {
            get
            {
                return diskBytesWriteSec;
            }
            set
            {
                diskBytesWriteSec = value;
                OnPropertyChanged("DiskBytesWriteSec");
            }
        }

        public double AvgDiskQueueLength
        {
            get
            {
                return avgDiskQueueLength;
            }
            set
            {
                avgDiskQueueLength = value;
                OnPropertyChanged("AvgDiskQueueLength");
            }
        }

        public float CurrentDiskQueueLength
        {
            get
            {
                return currentDiskQueueLength;
            }
            set
            {
                currentDiskQueueLength = value;
                OnPropertyChanged("CurrentDiskQueueLength");
            }
        }

        public float PcDiskTime
        {
            get
            {
                return pcDiskTime;
            }
            set
            {
                pcDiskTime = value;
                OnPropertyChanged("PcDiskTime");
            }
        }

        public float PcDiskIdleTime
        {
            get
            {
                return pcDiskIdleTime;
            }
            set
            {
                pcDiskIdleTime = value;
                OnPropertyChanged("PcDiskIdleTime");
            }
        }

        public float PcDiskReadTime
        {
            get
            {
                return pcDiskReadTime;
            }
            set
            {
                pcDiskReadTime = value;
                OnPropertyChanged("PcDiskReadTime");
            }
        }

        public float PcDiskWriteTime
        {
            get
            {
                return pcDiskWriteTime;
            }
            set
            {
                pcDiskWriteTime = value;
                OnPropertyChanged("PcDiskWriteTime");
            }
        }

        /// <summary>
        /// A percentage from 0 to 100. Its setter also derives the used/free fractions and their
        /// text, which SpaceUsedRing reads.
        /// </summary>
        public double PcFreeSpace
        {
            get
            {
                return pcFreeSpace;
            }
            set
            {
                pcFreeSpace = value;
                // Worked example: 40 gives PcFreeSpaceFraction 0.4, FormattedPcFreeSpace "40",
                // PcUsedSpaceFraction 0.6 and FormattedPcUsedSpace "60%".
                PcFreeSpaceFraction = pcFreeSpace * 0.01;
                FormattedPcFreeSpace = PcFreeSpace.ToString("N0");
                PcUsedSpaceFraction = (100 - pcFreeSpace) * 0.01;
                FormattedPcUsedSpace = (100 - pcFreeSpace).ToString("N0") + "%";
                OnPropertyChanged("PcFreeSpace");
                OnPropertyChanged("PcFreeSpaceFraction");
                OnPropertyChanged("PcUsedSpaceFraction");
                OnPropertyChanged("FormattedPcUsedSpace");
                // TotalMegabytes is only recomputed in the FreeMegabytes setter. The notifications
                // raised here for it and TotalGb carry the value computed there with the previous
                // percentage. That is why callers set PcFreeSpace before FreeMegabytes.
                OnPropertyChanged("TotalMegabytes");
                OnPropertyChanged("FreeGb");
                OnPropertyChanged("TotalGb");
            }
        }

        public double PcFreeSpaceFraction { get; private set; }

        public string FormattedPcFreeSpace { get; private set; }

        public double PcUsedSpaceFraction { get; private set; }

        public string FormattedPcUsedSpace { get; private set; }

        /// <summary>
        /// The getter prefers the counter info's value when one exists, while the setter always
        /// writes the field and recomputes TotalMegabytes.
        /// </summary>
        public float FreeMegabytes
        {
            get
            {
                if (DriveCounterInfo != null)
                {
                    return DriveCounterInfo.FreeMegabytes;
                }

                return freeMegabytes;
            }
            set
            {
                freeMegabytes = value;
                // Scales free space back to the whole drive using the free percentage. For
                // example, 20000 MB free at 40% gives 20000 / 40 * 100 = 50000 MB. The division is
                // done in double, so a zero percentage yields infinity, or NaN when free space is
                // also zero, rather than an exception.
                TotalMegabytes = (freeMegabytes / pcFreeSpace) * 100;
                OnPropertyChanged("FreeMegabytes");
                OnPropertyChanged("FreeGb");
                OnPropertyChanged("TotalMegabytes");
                OnPropertyChanged("TotalGb");
            }
        }

        public double FreeGb
        {
            get
            {
                // Zero or negative free space reports 0. Otherwise the value is divided by 1000,
                // for example 20000 MB becomes 20 GB.
                if (FreeMegabytes > 0)
                {
                    return FreeMegabytes / 1000;
                }
                else
                {
                    return 0;
                }
            }
        }

        public double TotalMegabytes { get; private set; }

        public double TotalGb
        {
            get
            {
                // Uses the same divisor of 1000 as FreeGb, so 50000 MB shows as 50.
                return TotalMegabytes / 1000;
            }
        }

        /// <summary>
        /// Creates an empty counter info object without subscribing to its event or capturing a
        /// dispatcher. An instance built this way is never refreshed by DataRefreshed.
        /// </summary>
        public SqlServerLogicalDriveVM() : base(null, true)
        {
            DriveCounterInfo = new LogicalDriveCounterInfo("", "");
        }

        /// <summary>
        /// Offline constructor. It subscribes to DataRefreshed and fills the properties once
        /// through RefreshData, which only acts when not connected to the service.
        /// </summary>
        public SqlServerLogicalDriveVM(LogicalDriveCounterInfo driveCounterInfo) : base(null, true)
        {
            DriveCounterInfo = driveCounterInfo; // only for when not connected to miniDBA service
            UIDispatcher = Dispatcher.CurrentDispatcher;
            // The subscription lets the counter info hold a reference to this view model until
            // Dispose removes it.
            DriveCounterInfo.DataRefreshed += CounterDataRefreshed;
            // Built before RefreshData, so the ring exists when the PcFreeSpace notifications
            // raised during the first update lead a view to read SpaceUsedRing.
            CreateDriveRingList();
            // initialize collections.
            RefreshData();
        }

        /// <summary>
        /// Releases the server model link and ring list, then unhooks DataRefreshed so later
        /// refreshes no longer reach this instance. Exceptions during the unhook are logged through
        /// the inherited _logger rather than propagated.
        /// </summary>
        public override void Dispose()
        {
            _drivesVM = null;
            _spaceUsedRing?.Clear();
            _spaceUsedRing = null;
            try
            {
                if (DriveCounterInfo != null)
                {
                    DriveCounterInfo.DataRefreshed -= CounterDataRefreshed;
                    DriveCounterInfo = null;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        
        /// <summary>
        /// Service-mode constructor. The drive is identified by name, and values arrive later when
        /// UpdateCollectionsFomService is invoked. DriveCounterInfo stays null here, so DriveName
        /// returns the name passed in.
        /// </summary>
        public SqlServerLogicalDriveVM(DrivesVM ioVm, string driveName) : base(null, true)
        {
            _drivesVM = ioVm;
            DriveName = driveName;
            UIDispatcher = Dispatcher.CurrentDispatcher;
            CreateDriveRingList();

            // initialize collections.
            RefreshData();
            // Creates new lists for all fourteen series through the setters, which store them in
            // the backing fields that the getters return while connected.
            ListDiskTransfersSec = new List<KeyValuePair<DateTime, double>>();
            ListDiskReadsSec = new List<KeyValuePair<DateTime, double>>();
            ListDiskWritesSec = new List<KeyValuePair<DateTime, double>>();
            ListDiskBytesReadSec = new List<KeyValuePair<DateTime, double>>();
            ListDiskBytesWriteSec = new List<KeyValuePair<DateTime, double>>();
            ListAvgDiskBytesRead = new List<KeyValuePair<DateTime, double>>();
            ListAvgDiskBytesWrite = new List<KeyValuePair<DateTime, double>>();
            ListAvgDiskSecRead = new List<KeyValuePair<DateTime, double>>();
            ListAvgDiskSecWrite = new List<KeyValuePair<DateTime, double>>();
            ListCurrentDiskQueueLength = new List<KeyValuePair<DateTime, double>>();
            ListPcDiskTime = new List<KeyValuePair<DateTime, double>>();
            ListPcDiskReadTime = new List<KeyValuePair<DateTime, double>>();
            ListPcDiskWriteTime = new List<KeyValuePair<DateTime, double>>();
            ListPcIdleTime = new List<KeyValuePair<DateTime, double>>();
            // All fourteen series are seeded by Helper.InitListRetro with the same sample count of
            // 20 and the same timestamp dt. This keeps their points aligned in time with each
            // other.
            var dt = DateTime.Now;
            int nSamples = 20;
            Helper.InitListRetro(ListDiskTransfersSec, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListDiskReadsSec, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListDiskWritesSec, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListDiskBytesReadSec, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListDiskBytesWriteSec, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListAvgDiskBytesRead, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListAvgDiskBytesWrite, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListAvgDiskSecRead, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListAvgDiskSecWrite, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListCurrentDiskQueueLength, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListPcDiskTime, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListPcDiskReadTime, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListPcDiskWriteTime, nSamples, dt, 2, 0);
            Helper.InitListRetro(ListPcIdleTime, nSamples, dt, 2, 0);
        }

        /// <summary>
        /// The Pc values 5 and 2 are placeholders. The SpaceUsedRing getter replaces them with the
        /// real fractions before returning the list.
        /// </summary>
        private void CreateDriveRingList()
        {
            _spaceUsedRing = new List<DriveUsePc>();
            _spaceUsedRing.Add(new DriveUsePc { Name = "Used", Pc = 5 });
            _spaceUsedRing.Add(new DriveUsePc { Name = "Free", Pc = 2 });

        }

        /// <summary>
        /// Handler for the counter info's DataRefreshed event, which may be raised off the UI
        /// thread. BeginInvoke queues UpdateCollections at Background priority on the captured
        /// dispatcher, below input and rendering. Awaiting the operation resumes this async void
        /// method after the update has run.
        /// </summary>
        private async void CounterDataRefreshed(object sender, EventArgs e)
        {

            // Call on UI thread because of drive updates.
            await UIDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                UpdateCollections();
            }));
        }

        /// <summary>
        /// Pulls the latest server-side counters for this drive; the event-handler signature lets
        /// it be attached to an event. It does nothing when any link in the DrivesVM to server
        /// model chain is null, or when no entry matches DriveName.
        /// </summary>
        public void UpdateCollectionsFomService(object sender, EventArgs e)
        {
            if (_drivesVM?.SqlServerVM?.ServerModel?.LogicalDriveCounters == null)
            {
                return;
            }

           DriveCounters driveCounters = null;
            // The loop does not stop at the first match, so if several entries share the drive
            // name, the last one wins.
            foreach (DriveCounters counter in _drivesVM.SqlServerVM.ServerModel.LogicalDriveCounters)
            {
                if (counter.DriveName == DriveName)
                {
                    driveCounters = counter;
                }
            }

            if (driveCounters == null)
            {
                return;
            }

            // Each of these assignments raises its own PropertyChanged, so bound views update
            // property by property during this method.
            DiskTransfersSec = driveCounters.DiskTransfersSec;
            DiskReadsSec = driveCounters.DiskReadsSec;
            DiskWritesSec = driveCounters.DiskWritesSec;
            DiskBytesReadSec = driveCounters.DiskBytesReadSec;
            DiskBytesWriteSec = driveCounters.DiskBytesWriteSec;

            // recalc these
            AvgDiskBytesRead = 0;
            // Bytes per operation is bytes per second divided by operations per second. For
            // example, 4,096,000 bytes/s over 500 reads/s gives 8192 bytes per read. The guard
            // leaves 0 when there were no reads, avoiding a division by zero in float arithmetic.
            if (DiskReadsSec > 0)
            {
                AvgDiskBytesRead = DiskBytesReadSec / DiskReadsSec;
            }

            AvgDiskBytesWrite = 0;
            if (DiskWritesSec > 0)
            {
                AvgDiskBytesWrite = DiskBytesWriteSec / DiskWritesSec;
            }
            AvgDiskSecRead = driveCounters.AvgDiskSecRead;
            AvgDiskSecWrite = driveCounters.AvgDiskSecWrite;
            CurrentDiskQueueLength = driveCounters.CurrentDiskQueueLength;
            PcDiskTime = driveCounters.PcDiskTime;
            PcDiskIdleTime = driveCounters.PcIdleTime;
            PcDiskReadTime = driveCounters.PcDiskReadTime;
            PcDiskWriteTime = driveCounters.PcDiskWriteTime;
            // PcFreeSpace must precede FreeMegabytes, because the FreeMegabytes setter divides by
            // the stored percentage to compute TotalMegabytes.
            PcFreeSpace = driveCounters.PcFreeSpace;
            FreeMegabytes = driveCounters.FreeMegabytes;
           
            // One timestamp is shared by every series, so the points appended in this cycle line
            // up across all charts. The lists are passed through their getters, so while connected
            // they are the backing lists created in the DrivesVM constructor.
            var dt = DateTime.Now;
            Helper.AddValueToList(ListDiskTransfersSec, DiskTransfersSec, dt);
            Helper.AddValueToList(ListDiskReadsSec, DiskReadsSec, dt);
            Helper.AddValueToList(ListDiskWritesSec, DiskWritesSec, dt);
            Helper.AddValueToList(ListDiskBytesReadSec, DiskBytesReadSec, dt);
            Helper.AddValueToList(ListAvgDiskBytesRead, AvgDiskBytesRead, dt);
            Helper.AddValueToList(ListAvgDiskBytesWrite, AvgDiskBytesWrite, dt);
            Helper.AddValueToList(ListAvgDiskSecRead, AvgDiskSecRead, dt);
            Helper.AddValueToList(ListAvgDiskSecWrite, AvgDiskSecWrite, dt);
            Helper.AddValueToList(ListDiskBytesWriteSec, DiskBytesWriteSec, dt);
            Helper.AddValueToList(ListCurrentDiskQueueLength, CurrentDiskQueueLength, dt);
            Helper.AddValueToList(ListPcDiskTime, PcDiskTime, dt);
            Helper.AddValueToList(ListPcDiskReadTime, PcDiskReadTime, dt);
            Helper.AddValueToList(ListPcDiskWriteTime, PcDiskWriteTime, dt);
            Helper.AddValueToList(ListPcIdleTime, PcDiskIdleTime, dt);
            // The n0 format rounds to whole numbers with group separators, for example 1234.6
            // becomes "1,235" under an English culture. Fractional values below 0.5 therefore show
            // as 0 in these tooltips.
            TtIOSec = $"Reads: {DiskReadsSec:n0}\nWrites: {DiskWritesSec:n0}";

            TtBytesSec = $"Reads: {DiskBytesReadSec:n0}\nWrites: {DiskBytesWriteSec:n0}";
            TtPcDiskTime = $"Reads: {PcDiskReadTime:n0}%\nWrites: {PcDiskWriteTime:n0}%";
            TtAvgBytesIo = $"Reads: {AvgDiskBytesRead:n0}\nWrites: {AvgDiskBytesWrite:n0}";
            TtAvgIoMs = $"Reads: {AvgDiskSecRead:n0}\nWrites: {AvgDiskSecWrite:n0}";
        }

        /// <summary>
        /// Offline update path, run either directly by RefreshData or through the dispatcher from
        /// CounterDataRefreshed. It does nothing when DriveCounterInfo is null, as in the DrivesVM
        /// constructor.
        /// </summary>
        private void UpdateCollections()
        {
            if (DriveCounterInfo != null)
            {

                // Same ordering as the service path: the percentage first, so TotalMegabytes is
                // computed from the fresh value.
                PcFreeSpace = DriveCounterInfo.PcFreeSpace;
                FreeMegabytes = DriveCounterInfo.FreeMegabytes;
                // Only these scalar properties are copied here. Charts read their series directly
                // from DriveCounterInfo through the list getters, so no points are appended on
                // this path.
                DiskReadsSec = DriveCounterInfo.DiskReadsSec;
                DiskWritesSec = DriveCounterInfo.DiskWritesSec;
                // The tooltip text is formatted straight from the counter info rather than from
                // this object's properties, so values such as the byte rates appear here without
                // being copied into properties.
                TtIOSec = $"Reads: {DriveCounterInfo.DiskReadsSec:n0}\nWrites: {DriveCounterInfo.DiskWritesSec:n0}";
                TtBytesSec = $"Reads: {DriveCounterInfo.DiskBytesReadSec:n0}\nWrites: {DriveCounterInfo.DiskBytesWriteSec:n0}";
                TtPcDiskTime = $"Reads: {DriveCounterInfo.PcDiskReadTime:n0}%\nWrites: {DriveCounterInfo.PcDiskWriteTime:n0}%";
                TtAvgBytesIo = $"Reads: {DriveCounterInfo.AvgDiskBytesRead:n0}\nWrites: {DriveCounterInfo.AvgDiskBytesWrite:n0}";
                TtAvgIoMs = $"Reads: {DriveCounterInfo.AvgDiskSecRead:n0}\nWrites: {DriveCounterInfo.AvgDiskSecWrite:n0}";
            }
        }

        /// <summary>
        /// Only the offline path is driven from here. While connected, values arrive solely through
        /// UpdateCollectionsFomService.
        /// </summary>
        public void RefreshData()
        {
            if (App.IsConnectedToPriteZaService == false)
            {
                UpdateCollections();
            }
        }
    }
}
