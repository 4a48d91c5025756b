/*
 * Keeps CPU figures for one SQL Server tree node: process totals, per-scheduler worker and task
 * counts, three running totals over time, and per-core usage. The constructor subscribes to the
 * server view model's DataRefreshed event and builds a ServerProcesses object for the host
 * machine. On each refresh, and only while the node is selected, the handler refreshes the local
 * processes when no service connection exists, then queues UpdateCollections on the dispatcher
 * captured at construction. UpdateCollections reads from the service-fed server model or the local
 * Processes object and rebuilds the bound collections. Dispose removes both event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Sql
{
    public class SqlServerCpuVM : TreeViewItemVM
    {
        #region Constructors

        /// <summary>
        /// Leaves every field at its default, while UpdateCollections, SqlServerDataRefreshed and
        /// Dispose read SqlServerVM, Processes and the collections that the other constructor sets
        /// up.
        /// </summary>
        public SqlServerCpuVM()
        {
        }

        public SqlServerCpuVM(SqlServerVMDt sqlServerVM) : base(null, true, "Images\\chip.png", "Images\\Greyed\\chip_grey.png", App.IsLiteModeEnabled)
        {
            SqlServerVM = sqlServerVM;
            _controlTitle = SqlServerVM.ServerModel.DisplayName;
            // The dispatcher of the thread that creates the view model is stored, so the refresh
            // handler can run UpdateCollections on that thread whichever thread raises the event.
            _dispatcher = Dispatcher.CurrentDispatcher;
            // Dispose removes this subscription; while it stays, the server view model holds a
            // reference to this object and keeps calling the handler.
            SqlServerVM.DataRefreshed += SqlServerDataRefreshed;

            machineName = SqlServerVM.ServerModel.Name;
            // Strips an instance suffix at the last backslash, e.g. "HOST\INST" becomes "HOST" and
            // "A\B\C" becomes "A\B"; a name without a backslash is kept whole.
            if (machineName.Contains("\\"))
            {
                machineName = machineName.Substring(0, machineName.LastIndexOf("\\"));
            }

            // Must follow the machineName assignment above, because SetProcesses builds
            // ServerProcesses from that field.
            SetProcesses();
            DisplayProcessesConnecting = true;
            // Both collections must exist before the first UpdateCollections call, which clears
            // ocSchedulersDataSeries and orders ListCoresData.
            ocSchedulersDataSeries = new ObservableCollection<SchedulerData>();
            ListCoresData = new List<CpuCoreData>();
        }

        #endregion

        #region Properties

        public SqlServerVMDt SqlServerVM { get; set; }

        public Visibility CoreChartDisabledPermissionVisibility
        {
            get => _coreChartDisabledPermissionVisibility;

            set
            {
                if (_coreChartDisabledPermissionVisibility == value)
                {
                    return;
                }

                _coreChartDisabledPermissionVisibility = value;
                OnPropertyChanged("CoreChartDisabledPermissionVisibility");
            }
        }

        public string ControlTitle
        {
            get => _controlTitle;

            set
            {
                if (_controlTitle == value)
                {
                    return;
                }

                _controlTitle = value;
                OnPropertyChanged("ControlTitle");
            }
        }

        public string CoreChartDisabledText
        {
            get => _coreChartDisabledText;

            set
            {
                if (_coreChartDisabledText == value)
                {
                    return;
                }

                _coreChartDisabledText = value;
                OnPropertyChanged("CoreChartDisabledText");
            }
        }

        public float CpuTotalPc
        {
            get => _cpuTotalPc;

            set
            {
                if (_cpuTotalPc == value)
                {
                    return;
                }

                _cpuTotalPc = value;
                OnPropertyChanged("CpuTotalPc");
            }
        }

        public long PhysicalMbTotal
        {
            get => _physicalMbTotal;

            set
            {
                if (_physicalMbTotal == value)
                {
                    return;
                }

                _physicalMbTotal = value;
                OnPropertyChanged("PhysicalMbTotal");
            }
        }

        public int ProcessCount
        {
            get => _processCount;

            set
            {
                if (_processCount == value)
                {
                    return;
                }

                _processCount = value;
                OnPropertyChanged("ProcessCount");
            }
        }

        public bool DisplayProcessesConnecting
        {
            get => _displayProcessesConnecting;

            set
            {
                if (_displayProcessesConnecting == value)
                {
                    return;
                }

                _displayProcessesConnecting = value;
                OnPropertyChanged("DisplayProcessesConnecting");
            }
        }

        /// <summary>
        /// Unlike the other properties, this setter raises no change notification, and
        /// UpdateCollections never writes it.
        /// </summary>
        public List<ServerProcess> ListServerProcesses
        {
            get => _listServerProcesses;

            set
            {
                if (_listServerProcesses == value)
                {
                    return;
                }

                _listServerProcesses = value;
            }
        }

        #endregion

        #region Fields

        public bool BuffersBusyIndicatorVisible
        {
            get => _buffersBusyIndicatorVisible;

            set
            {
                if (_buffersBusyIndicatorVisible == value)
                {
                    return;
                }

                _buffersBusyIndicatorVisible = value;
                OnPropertyChanged("BuffersBusyIndicatorVisible");
            }
        }

        private string machineName;
        private bool _buffersBusyIndicatorVisible;
        /// <summary>
        /// Set to true by UpdateCollections the first time the Schedulers table has rows; nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool HasRefreshedExtraCpuMetrics;
        public bool ExecuteProcessesRefresh;
        private Visibility _coreChartDisabledPermissionVisibility;
        private string _controlTitle;
        private string _coreChartDisabledText;
        private float _cpuTotalPc;
        private long _physicalMbTotal;
        private int _processCount;
        private bool _displayProcessesConnecting = true;
        private List<ServerProcess> _listServerProcesses;

        private ServerProcesses _processes;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Time series of (timestamp, total) pairs. Each is created on the first UpdateCollections
        /// call and then grows by one point per update, so history persists across refreshes.
        /// </summary>
        public List<KeyValuePair<DateTime, double>> ListActiveWorkersTotal;
        public List<KeyValuePair<DateTime, double>> ListRunnableTasksTotal;
        public List<KeyValuePair<DateTime, double>> ListPendingIoTotal;
        #endregion

        #region Properties

        public ObservableCollection<SchedulerData> ocSchedulersDataSeries
        {
            get;
            set;
        }

        public List<CpuCoreData> ListCoresData { get; set; }

        public ServerProcesses Processes
        {
            get => _processes;
            set
            {
                if (_processes == value)
                {
                    return;
                }

                _processes = value;
                OnPropertyChanged("Processes");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Detaches from the server view model and from the current Processes instance's exception
        /// event.
        /// </summary>
        public override void Dispose()
        {
            SqlServerVM.DataRefreshed -= SqlServerDataRefreshed;
            if (Processes != null)
            {
                Processes.ExceptionEmitted -= App.HandleExceptionsEmitted;
            }
        }

        /// <summary>
        /// Replaces Processes through its setter, which raises a change notification, and routes
        /// that instance's emitted exceptions to the application-wide handler.
        /// </summary>
        public void SetProcesses()
        {
            Processes = new ServerProcesses(machineName, SqlServerVM.ServerModel);
            Processes.ExceptionEmitted += App.HandleExceptionsEmitted;
        }

        private void SetDummyData()
        {
            ocSchedulersDataSeries = new ObservableCollection<SchedulerData>();
            ocSchedulersDataSeries.Add(new SchedulerData { CpuId = 0, ActiveWorkers = 1, TotalWorkers = 1, RunnableTasks = 3 });
            ocSchedulersDataSeries.Add(new SchedulerData { CpuId = 1, ActiveWorkers = 4, TotalWorkers = 1, RunnableTasks = 1 });
            ocSchedulersDataSeries.Add(new SchedulerData { CpuId = 2, ActiveWorkers = 0, TotalWorkers = 3, RunnableTasks = 3 });
            ocSchedulersDataSeries.Add(new SchedulerData { CpuId = 3, ActiveWorkers = 2, TotalWorkers = 2, RunnableTasks = 5 });
            ocSchedulersDataSeries.Add(new SchedulerData { CpuId = 4, ActiveWorkers = 1, TotalWorkers = 2, RunnableTasks = 2 });
        }

        /// <summary>
        /// Returns at once when the node is not selected, so unselected nodes do no refresh work.
        /// Without a service connection, Processes.Refresh runs synchronously on the raising thread
        /// before the UI update is queued. The await finishes only after the queued
        /// UpdateCollections has run at Background priority.
        /// </summary>
        public async void SqlServerDataRefreshed(object sender, EventArgs e)
        {
            if (!IsSelected)
            {
                return;
            }

            if (!App.IsConnectedToPriteZaService)
            {
                Processes.Refresh();
            }

            System.Diagnostics.Debug.WriteLine("cpuvm sql refresh @ " + DateTime.Now.Millisecond);
            await _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => UpdateCollections()));
        }

        /// <summary>
        /// Pulls current values from the server model or the local Processes object into the bound
        /// properties and collections. Any exception is logged, and the steps after the failing one
        /// are skipped, so some values may stay from the previous update.
        /// </summary>
        public void UpdateCollections()
        {
            // Writes the backing field directly, so no ControlTitle change notification is raised
            // here.
            _controlTitle = SqlServerVM.ServerModel.DisplayName;
            try
            {
                // With a service connection, totals are computed from the server model's process
                // list; otherwise they come from the locally refreshed Processes object.
                if (App.IsConnectedToPriteZaService)
                {
                    ProcessCount = SqlServerVM.ServerModel.ListServerProcesses.Count;
                    CpuTotalPc = SqlServerVM.ServerModel.ListServerProcesses.Sum(x => x.CpuPc);
                    PhysicalMbTotal = SqlServerVM.ServerModel.ListServerProcesses.Sum(x => x.PhysicalMemorySize);
                }
                else
                {
                    ProcessCount = Processes.ProcessCount;
                    CpuTotalPc = Processes.CpuTotalPc;
                    PhysicalMbTotal = Processes.PhysicalMbTotal;
                }

                // Reached only if the totals above succeed; an earlier exception leaves the
                // connecting indicator showing.
                DisplayProcessesConnecting = false;

                //Schedulers
                ocSchedulersDataSeries.Clear();

                // Totals restart at zero on each call, so an update with no scheduler rows appends
                // zero points to the three series.
                double totRunnableTasks = 0;
                double totActiveWorkers = 0;
                double totPendicgIo = 0;
                if (SqlServerVM != null && SqlServerVM.ServerModel != null && SqlServerVM.ServerModel.Schedulers.Rows.Count > 0)
                {
                    HasRefreshedExtraCpuMetrics = true;
                    // The loop walks dw.Table.Rows, the view's underlying table, so rows come in
                    // table order rather than the view's sort.
                    var dw = new DataView(SqlServerVM.ServerModel.Schedulers, "cpu_id", "scheduler_id", DataViewRowState.None);
                    foreach (DataRow dr in dw.Table.Rows)
                    {
                        var sd = new SchedulerData();
                        // Columns are read by position: 0 scheduler id, 1 cpu id, 8 runnable
                        // tasks, 5 active workers, 4 the count used for inactive workers, 9
                        // pending IO. A cell that fails to parse leaves its field unset and adds
                        // nothing to its total.
                        if (double.TryParse(dr[0].ToString(), out var value))
                        {
                            sd.SchedulerId = value;
                        }
                        if (double.TryParse(dr[1].ToString(), out value))
                        {
                            sd.CpuId = value;
                        }
                        if (double.TryParse(dr[8].ToString(), out value))
                        {
                            sd.RunnableTasks = value;
                            totRunnableTasks += value;
                        }
                        if (double.TryParse(dr[5].ToString(), out value))
                        {
                            sd.ActiveWorkers = value;
                            totActiveWorkers += value;
                        }
                        if (double.TryParse(dr[4].ToString(), out value))
                        {
                            // Needs ActiveWorkers parsed first. For example, column 4 at 10 and 3
                            // active workers give 7 inactive.
                            sd.InActiveWorkers = value - sd.ActiveWorkers;
                        }
                        if (double.TryParse(dr[9].ToString(), out value))
                        {
                            sd.PendingIo = value;
                            totPendicgIo += value;
                        }

                        ocSchedulersDataSeries.Add(sd);
                    }
                }

                // One timestamp is shared by all three appended points so the series line up; the
                // first-time initialisation below reads the clock separately.
                var tnow = DateTime.Now;
                if (ListActiveWorkersTotal == null)
                {
                    ListActiveWorkersTotal = new List<KeyValuePair<DateTime, double>>();
                    Helper.InitListRetro(ListActiveWorkersTotal, SqlServerVM.ServerModel.CollectionDataPoints, DateTime.Now, SqlServerVM.ServerModel.RefreshIntervalSecs, 0d);
                }

                if (ListPendingIoTotal == null)
                {
                    ListPendingIoTotal = new List<KeyValuePair<DateTime, double>>();
                    Helper.InitListRetro(ListPendingIoTotal, SqlServerVM.ServerModel.CollectionDataPoints, DateTime.Now, SqlServerVM.ServerModel.RefreshIntervalSecs, 0d);
                }

                if (ListRunnableTasksTotal == null)
                {
                    ListRunnableTasksTotal = new List<KeyValuePair<DateTime, double>>();
                    Helper.InitListRetro(ListRunnableTasksTotal, SqlServerVM.ServerModel.CollectionDataPoints, DateTime.Now, SqlServerVM.ServerModel.RefreshIntervalSecs, 0d);
                }

                // Appends one point per series for this update.
                Helper.AddValueToList(ListActiveWorkersTotal, totActiveWorkers, tnow);
                Helper.AddValueToList(ListPendingIoTotal, totPendicgIo, tnow);
                Helper.AddValueToList(ListRunnableTasksTotal, totRunnableTasks, tnow);

                //Cores
                if (App.IsConnectedToPriteZaService && SqlServerVM.ServerModel.CpuCores != null)
                {
                    // Rebuilt only with a service connection. Any id that contains "total" in any
                    // case, such as "_Total", is left out, so only individual cores remain.
                    ListCoresData = new List<CpuCoreData>();
                    foreach (var row in SqlServerVM.ServerModel.CpuCores)
                    {
                        if (!row.Id.ToUpper().Contains("TOTAL"))
                        {
                            var cpuCoreData = new CpuCoreData();
                            cpuCoreData.Id = row.Id;
                            cpuCoreData.PcUserTime = row.PcUserTime;
                            cpuCoreData.PcPrivilegedTime = row.PcPrivilegedTime;
                            cpuCoreData.PcProcessorTime = row.PcProcessorTime;
                            ListCoresData.Add(cpuCoreData);
                        }
                    }
                }

                // When perfmon counters are connected and report cores, this replaces any list
                // built above with a copy of Processes.CpuCoresCollection. If neither branch
                // applies, the previous list is kept.
                if (SqlServerVM.ServerModel.PerfmonCounters != null &&
                    SqlServerVM.ServerModel.PerfmonCounters.ServerCountersConnected &&
                    SqlServerVM.ServerModel.PerfmonCounters.Cores != null)
                {
                    ListCoresData = new List<CpuCoreData>();
                    foreach (var countersData in Processes.CpuCoresCollection)
                    {
                        ListCoresData.Add(countersData);
                    }
                }

                // Orders by the string id using the default comparer, so "10" sorts before "2".
                // Assigning a new list raises no change notification because ListCoresData is an
                // auto-property.
                ListCoresData = ListCoresData.OrderBy(x => x.Id).ToList();

            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is not rethrown, so the awaiting
                // refresh handler completes normally.
                _logger.Error(ex.Message);
            }
        }

        #endregion
    }
}
