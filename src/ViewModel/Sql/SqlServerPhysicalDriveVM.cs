/*
 * Exposes a single physical drive's I/O counters, their history and read/write tooltip text as
 * view-model properties, filled along one of two paths. Built from a PhysicalDriveCounterInfo, it
 * listens for that object's DataRefreshed event and, on the dispatcher captured at construction,
 * rebuilds five tooltip strings from it. Built from a SqlServerIOVM and a drive name, it starts
 * thirteen time series and is refreshed when a caller invokes UpdateCollectionsFomService. That
 * method finds the drive's DriveCounters in the server model, copies the values, derives bytes per
 * read and per write, and appends each value to its series under one shared timestamp. Dispose
 * detaches the event handler and drops both data sources.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using NLog;
namespace quateRo.ViewModel.Sql
{
    public class SqlServerPhysicalDriveVM : TreeViewItemVM
    {
        /// <summary>
        /// Used by DriveName only while DriveCounterInfo is null, as it is after the drive-name
        /// constructor.
        /// </summary>
        private string driveName;

        /// <summary>
        /// The two byte averages are not copied from the source; UpdateCollectionsFomService
        /// derives them from the per-second counters.
        /// </summary>
        private double avgDiskSecRead;
        private double avgDiskSecWrite;
        private double avgDiskBytesRead;
        private double avgDiskBytesWrite;

        private double avgDiskQueueLength;
        /// <summary>
        /// Per-second counters are floats because the DriveCounters fields they are copied from are
        /// assigned without a cast.
        /// </summary>
        private float diskTransfersSec;
        private float diskReadsSec;
        private float diskWritesSec;
        private float diskBytesReadSec;
        private float diskBytesWriteSec;
        private float currentDiskQueueLength;
        private float pcDiskTime;
        private float pcDiskReadTime;
        private float pcDiskWriteTime;

        /// <summary>
        /// One history series per counter, as (timestamp, value) pairs. Only the drive-name
        /// constructor creates these lists, so they stay null on the other two paths.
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

        /// <summary>
        /// The path to the server model's PhysicalDriveCounters, set only by the drive-name
        /// constructor. UpdateCollectionsFomService dereferences it, so that method needs this
        /// constructor and must run before Dispose.
        /// </summary>
        private SqlServerIOVM _sqlServerIOVM;

        #region Properties

        /// <summary>
        /// Backing stores for the five tooltip properties below, kept as private auto-properties.
        /// </summary>
        private string ttIOSec { get; set; }
        private string ttBytesSec { get; set; }
        private string ttPcDiskTime { get; set; }
        private string ttAvgBytesIo { get; set; }
        private string ttAvgIoMs { get; set; }

        /// <summary>
        /// The list setters never raise a change notification, and the == check compares
        /// references. Assigning the same instance does nothing, and appending points to a list
        /// does not notify a binding.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ListAvgDiskSecRead
        {
            get => _listAvgDiskSecRead;
            set
            {
                if (_listAvgDiskSecRead == value) return;

                _listAvgDiskSecRead = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListAvgDiskSecWrite
        {
            get => _listAvgDiskSecWrite;
            set
            {
                if (_listAvgDiskSecWrite == value) return;

                _listAvgDiskSecWrite = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListAvgDiskBytesRead
        {
            get => _listAvgDiskBytesRead;
            set
            {
                if (_listAvgDiskBytesRead == value) return;

                _listAvgDiskBytesRead = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListAvgDiskBytesWrite
        {
            get => _listAvgDiskBytesWrite;
            set
            {
                if (_listAvgDiskBytesWrite == value) return;

                _listAvgDiskBytesWrite = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListDiskTransfersSec
        {
            get => _listDiskTransfersSec;
            set
            {
                if (_listDiskTransfersSec == value) return;

                _listDiskTransfersSec = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListDiskReadsSec
        {
            get => _listDiskReadsSec;
            set
            {
                if (_listDiskReadsSec == value) return;

                _listDiskReadsSec = value;
            }
        }

        /// <summary>
        /// This setter has no equality check, but the result is the same, because it raises no
        /// notification either way.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ListDiskWritesSec
        {
            get => _listDiskWritesSec;
            set
            {
                _listDiskWritesSec = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListDiskBytesReadSec
        {
            get => _listDiskBytesReadSec;
            set
            {
                _listDiskBytesReadSec = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListDiskBytesWriteSec
        {
            get => _listDiskBytesWriteSec;
            set
            {
                _listDiskBytesWriteSec = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListCurrentDiskQueueLength
        {
            get => _listCurrentDiskQueueLength;
            set
            {
                if (_listCurrentDiskQueueLength == value) return;

                _listCurrentDiskQueueLength = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListPcDiskTime
        {
            get => _listPcDiskTime;
            set
            {
                if (_listPcDiskTime == value) return;

                _listPcDiskTime = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListPcDiskReadTime
        {
            get => _listPcDiskReadTime;
            set
            {
                _listPcDiskReadTime = value;
            }
        }

        public List<KeyValuePair<DateTime, double>> ListPcDiskWriteTime
        {
            get => _listPcDiskWriteTime;
            set
            {
                _listPcDiskWriteTime = value;
            }
        }

        /// <summary>
        /// Its Name takes precedence in DriveName, and it is the tooltip source for
        /// UpdateCollections when not null.
        /// </summary>
        public PhysicalDriveCounterInfo DriveCounterInfo { get; set; }

        /// <summary>
        /// Captured in the constructors from Dispatcher.CurrentDispatcher. Event callbacks are
        /// marshalled to it, so it belongs to whichever thread built the instance.
        /// </summary>
        public Dispatcher UIDispatcher { get; set; }

        /// <summary>
        /// Each tooltip setter raises PropertyChanged only when the text actually changes, so an
        /// identical refresh stays silent.
        /// </summary>
        public string TtIOSec
        {
            get => ttIOSec;
            set
            {
                if (ttIOSec == value) return;
                ttIOSec = value;
                OnPropertyChanged("TtIOSec");
            }
        }

        public string TtBytesSec
        {
            get => ttBytesSec;
            set
            {
                if (ttBytesSec == value) return;
                ttBytesSec = value;
                OnPropertyChanged("TtBytesSec");
            }
        }

        public string TtPcDiskTime
        {
            get => ttPcDiskTime;
            set
            {
                if (ttPcDiskTime == value) return;
                ttPcDiskTime = value;
                OnPropertyChanged("TtPcDiskTime");
            }
        }

        public string TtAvgBytesIo
        {
            get => ttAvgBytesIo;
            set
            {
                if (ttAvgBytesIo == value) return;
                ttAvgBytesIo = value;
                OnPropertyChanged("TtAvgBytesIo");
            }
        }

        public string TtAvgIoMs
        {
            get => ttAvgIoMs;
            set
            {
                if (ttAvgIoMs == value) return;
                ttAvgIoMs = value;
                OnPropertyChanged("TtAvgIoMs");
            }
        }


        /// <summary>
        /// The getter prefers DriveCounterInfo.Name, so setting DriveName while DriveCounterInfo is
        /// not null raises a notification but changes nothing that is read back.
        /// </summary>
        public string DriveName
        {
            get
            {
                if (DriveCounterInfo != null) return DriveCounterInfo.Name;
                return driveName;
            }
            set
            {
                driveName = value;
                OnPropertyChanged("DriveName");
            }
        }


        //AvgDiskSecRead & AvgDiskSecWrite
        public double AvgDiskSecRead
        {
            // Unlike the tooltip properties, these numeric setters raise PropertyChanged on every
            // assignment, even when the value is unchanged.
            get => avgDiskSecRead;
            set
            {
                avgDiskSecRead = value;
                OnPropertyChanged("AvgDiskSecRead");
            }
        }

        public double AvgDiskSecWrite
        {
            get => avgDiskSecWrite;
            set
            {
                avgDiskSecWrite = value;
                OnPropertyChanged("AvgDiskSecWrite");
            }
        }

        public double AvgDiskBytesRead
        {
            get => avgDiskBytesRead;
            set
            {
                avgDiskBytesRead = value;
                OnPropertyChanged("AvgDiskBytesRead");
            }
        }

        public double AvgDiskBytesWrite
        {
            get => avgDiskBytesWrite;
            set
            {
                avgDiskBytesWrite = value;
                OnPropertyChanged("AvgDiskBytesWrite");
            }
        }

        public float DiskTransfersSec
        {
            get => diskTransfersSec;
            set
            {
                diskTransfersSec = value;
                OnPropertyChanged("DiskTransfersSec");
            }
        }

        public float DiskReadsSec
        {
            get => diskReadsSec;
            set
            {
                diskReadsSec = value;
                OnPropertyChanged("DiskReadsSec");
            }
        }

        public float DiskWritesSec
        {
            get => diskWritesSec;
            set
            {
                diskWritesSec = value;
                OnPropertyChanged("DiskWritesSec");
            }
        }

        public float DiskBytesReadSec
        {
            get => diskBytesReadSec;
            set
            {
                diskBytesReadSec = value;
                OnPropertyChanged("DiskBytesReadSec");
            }
        }

        public float DiskBytesWriteSec
        {
            get => diskBytesWriteSec;
            set
            {
                diskBytesWriteSec = value;
                OnPropertyChanged("DiskBytesWriteSec");
            }
        }

        public double AvgDiskQueueLength
        {
            get => avgDiskQueueLength;
            set
            {
                avgDiskQueueLength = value;
                OnPropertyChanged("AvgDiskQueueLength");
            }
        }

        public float CurrentDiskQueueLength
        {
            get => currentDiskQueueLength;
            set
            {
                currentDiskQueueLength = value;
                OnPropertyChanged("CurrentDiskQueueLength");
            }
        }

        public float PcDiskTime
        {
            get => pcDiskTime;
            set
            {
                pcDiskTime = value;
                OnPropertyChanged("PcDiskTime");
            }
        }

        public float PcDiskReadTime
        {
            get => pcDiskReadTime;
            set
            {
                pcDiskReadTime = value;
                OnPropertyChanged("PcDiskReadTime");
            }
        }

        public float PcDiskWriteTime
        {
            get => pcDiskWriteTime;
            set
            {
                pcDiskWriteTime = value;
                OnPropertyChanged("PcDiskWriteTime");
            }
        }

        #endregion


        /// <summary>
        /// Supplies a counter info built from two empty strings, so DriveName reads that object's
        /// Name. UIDispatcher stays unset and no event is attached.
        /// </summary>
        public SqlServerPhysicalDriveVM()
            : base(null, true, null, null, false)
        {
            DriveCounterInfo = new PhysicalDriveCounterInfo("", "");
        }



        public SqlServerPhysicalDriveVM(PhysicalDriveCounterInfo driveCounterInfo)
            : base(null, true, null, null, false)
        {
            DriveCounterInfo = driveCounterInfo;
            UIDispatcher = Dispatcher.CurrentDispatcher;
            // Subscribing here ties this instance's lifetime to the counter info until Dispose
            // removes the handler.
            DriveCounterInfo.DataRefreshed += this.CounterDataRefreshed;
        }

        public SqlServerPhysicalDriveVM(SqlServerIOVM ioVm, string driveName)
            : base(null, true, null, null, false)
        {
            _sqlServerIOVM = ioVm;
            // DriveCounterInfo is still null at this point, so this value becomes what DriveName
            // returns and what UpdateCollectionsFomService matches against.
            DriveName = driveName;
            UIDispatcher = Dispatcher.CurrentDispatcher;

            // The lists are created before the InitListRetro calls, which receive them as
            // arguments.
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

            // All thirteen series get identical InitListRetro arguments and one shared timestamp,
            // so they start in step.
            var now = DateTime.Now;
            int totalPoints = 20;
            Helper.InitListRetro(ListDiskTransfersSec, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListDiskReadsSec, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListDiskWritesSec, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListDiskBytesReadSec, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListDiskBytesWriteSec, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListAvgDiskBytesRead, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListAvgDiskBytesWrite, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListAvgDiskSecRead, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListAvgDiskSecWrite, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListCurrentDiskQueueLength, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListPcDiskTime, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListPcDiskReadTime, totalPoints, now, 2, 0d);
            Helper.InitListRetro(ListPcDiskWriteTime, totalPoints, now, 2, 0d);
        }

        /// <summary>
        /// On the drive-name path DriveCounterInfo is null, and removing the handler throws
        /// NullReferenceException. The catch logs it and lets Dispose finish; _sqlServerIOVM is
        /// cleared before the try, so it is dropped in either case.
        /// </summary>
        public override void Dispose()
        {
            _sqlServerIOVM = null;
            try
            {
                DriveCounterInfo.DataRefreshed -= this.CounterDataRefreshed;
                DriveCounterInfo = null;

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// As an event handler it must match EventHandler, hence async void. It only queues work
        /// and awaits the DispatcherOperation, so the raising thread never touches bound
        /// properties.
        /// </summary>
        private async void CounterDataRefreshed(object sender, EventArgs e)
        {
            // Background priority lets pending input and render work run before the tooltips are
            // rebuilt.
            await UIDispatcher.BeginInvoke(DispatcherPriority.Background,
                      (Action)(() =>
                              {
                                  UpdateCollections();

                              }));
        }

        /// <summary>
        /// Has the EventHandler shape so it can be attached to an event or called directly; both
        /// arguments are ignored.
        /// </summary>
        public void UpdateCollectionsFomService(object sender, EventArgs e)
        {
            DriveCounters drivCnt = null;
            // There is no break, so if several entries share the drive name, the last match wins.
            foreach (DriveCounters cnt in _sqlServerIOVM.SqlServerVM.ServerModel.PhysicalDriveCounters)
            {
                if (cnt.DriveName == DriveName) drivCnt = cnt;
            }

            // When no entry matches, nothing is changed, and the series simply get no new point
            // for this refresh.
            if (drivCnt == null) return;

            // The counters are stored before the averages are computed, because the divisions
            // below read these properties back.
            DiskTransfersSec = drivCnt.DiskTransfersSec;
            DiskReadsSec = drivCnt.DiskReadsSec;
            DiskWritesSec = drivCnt.DiskWritesSec;
            DiskBytesReadSec = drivCnt.DiskBytesReadSec;
            DiskBytesWriteSec = drivCnt.DiskBytesWriteSec;

            // Reset first so that an idle drive reports 0 rather than a stale average. For
            // example, 8,192,000 bytes read per second over 200 reads per second gives 40,960
            // bytes per read.
            AvgDiskBytesRead = 0;
            // The > 0 guard skips the float division when there were no reads, which would
            // otherwise give NaN or infinity.
            if (DiskReadsSec > 0)
                AvgDiskBytesRead = DiskBytesReadSec / DiskReadsSec;

            AvgDiskBytesWrite = 0;
            if (DiskWritesSec > 0)
                AvgDiskBytesWrite = DiskBytesWriteSec / DiskWritesSec;

            AvgDiskSecRead = drivCnt.AvgDiskSecRead;
            AvgDiskSecWrite = drivCnt.AvgDiskSecWrite;
            CurrentDiskQueueLength = drivCnt.CurrentDiskQueueLength;
            PcDiskTime = drivCnt.PcDiskTime;
            PcDiskReadTime = drivCnt.PcDiskReadTime;
            PcDiskWriteTime = drivCnt.PcDiskWriteTime;

            // One timestamp is taken for the whole refresh so that every series gets a point at
            // exactly the same time.
            var now = DateTime.Now;
            Helper.AddValueToList(ListDiskTransfersSec, (double)DiskTransfersSec, now);
            Helper.AddValueToList(ListDiskReadsSec, (double)DiskReadsSec, now);
            Helper.AddValueToList(ListDiskWritesSec, (double)DiskWritesSec, now);
            Helper.AddValueToList(ListDiskBytesReadSec, (double)DiskBytesReadSec, now);

            Helper.AddValueToList(ListAvgDiskBytesRead, AvgDiskBytesRead, now);
            Helper.AddValueToList(ListAvgDiskBytesWrite, AvgDiskBytesWrite, now);
            Helper.AddValueToList(ListAvgDiskSecRead, AvgDiskSecRead, now);
            Helper.AddValueToList(ListAvgDiskSecWrite, AvgDiskSecWrite, now);

            Helper.AddValueToList(ListDiskBytesWriteSec, (double)DiskBytesWriteSec, now);
            Helper.AddValueToList(ListCurrentDiskQueueLength, (double)CurrentDiskQueueLength, now);
            Helper.AddValueToList(ListPcDiskTime, (double)PcDiskTime, now);
            Helper.AddValueToList(ListPcDiskReadTime, (double)PcDiskReadTime, now);
            Helper.AddValueToList(ListPcDiskWriteTime, (double)PcDiskWriteTime, now);

            // The n0 format rounds to whole numbers with the current culture's group separator.
            // For example, 1234.6 reads per second shows as 1,235 under en-US.
            TtIOSec = String.Format("Reads: {0:n0}\nWrites: {1:n0}", DiskReadsSec, DiskWritesSec);
            TtBytesSec = String.Format("Reads: {0:n0}\nWrites: {1:n0}", DiskBytesReadSec, DiskBytesWriteSec);
            TtPcDiskTime = String.Format("Reads: {0:n0}%\nWrites: {1:n0}%", PcDiskReadTime, PcDiskWriteTime);
            TtAvgBytesIo = String.Format("Reads: {0:n0}\nWrites: {1:n0}", AvgDiskBytesRead, AvgDiskBytesWrite);
            TtAvgIoMs = String.Format("Reads: {0:n0}\nWrites: {1:n0}", AvgDiskSecRead, AvgDiskSecWrite);
        }

        /// <summary>
        /// Runs on the UI dispatcher from CounterDataRefreshed. Only the five tooltip strings are
        /// rebuilt here; the numeric properties and history lists are not touched on this path.
        /// </summary>
        private void UpdateCollections()
        {
            // The check covers the drive-name path, where DriveCounterInfo is null, and the window
            // after Dispose has cleared it while a queued callback is still pending.
            if (DriveCounterInfo != null)
            {
                TtIOSec = String.Format("Reads: {0:n0}\nWrites: {1:n0}", DriveCounterInfo.DiskReadsSec, DriveCounterInfo.DiskWritesSec);
                TtBytesSec = String.Format("Reads: {0:n0}\nWrites: {1:n0}", DriveCounterInfo.DiskBytesReadSec, DriveCounterInfo.DiskBytesWriteSec);
                TtPcDiskTime = String.Format("Reads: {0:n0}%\nWrites: {1:n0}%", DriveCounterInfo.PcDiskReadTime, DriveCounterInfo.PcDiskWriteTime);
                TtAvgBytesIo = String.Format("Reads: {0:n0}\nWrites: {1:n0}", DriveCounterInfo.AvgDiskBytesRead, DriveCounterInfo.AvgDiskBytesWrite);
                TtAvgIoMs = String.Format("Reads: {0:n0}\nWrites: {1:n0}", DriveCounterInfo.AvgDiskSecRead, DriveCounterInfo.AvgDiskSecWrite);
            }
        }
    }
}
