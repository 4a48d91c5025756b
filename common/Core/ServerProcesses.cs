/*
 * Reads per-core and per-process processor and memory figures from a remote host's WMI performance
 * classes, then publishes them as totals and as the server model's process list. Refresh does
 * nothing until SetIncludeCpuData(true) has been called. Each refresh opens a new scope and runs
 * two queries. The properties and the model's list are replaced only after both queries succeed,
 * so a failure keeps the earlier figures and goes to ExceptionEmitted instead. TestWmiConnection
 * builds its scope the same way, to check that the host can be reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using priteZaCommon.DTO;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Model
{
    /// <summary>
    /// The processes and processor cores of a SQL Server's host, read through WMI (direct mode). Each
    /// refresh also replaces the server model's process list, which the processes grid shows.
    /// </summary>
    public class ServerProcesses
    {
        private readonly string _machineName;
        private readonly SqlServer _server;
        private bool _includeCpuData;

        public event ExceptionEmittedEventHandler ExceptionEmitted;

        public ServerProcesses(string machineName, SqlServer server)
        {
            _machineName = machineName;
            _server = server;
        }

        public int ProcessCount { get; private set; }
        public float CpuTotalPc { get; private set; }
        public long PhysicalMbTotal { get; private set; }
        public List<CpuCoreData> CpuCoresCollection { get; private set; } = new List<CpuCoreData>();

        /// <summary>
        /// Switches the WMI reads of Refresh on or off (they are costly, so they run only while the
        /// processes are shown).
        /// </summary>
        public void SetIncludeCpuData(bool include)
        {
            _includeCpuData = include;
        }

        public bool TestWmiConnection()
        {
            try
            {
                // Any failure to connect, whether from the timeout, access or name resolution, is
                // caught below and reported as false.
                CreateScope().Connect();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Refresh()
        {
            // When reads are off, nothing is touched, so the properties and the model's list keep
            // their last values.
            if (!_includeCpuData) return;
            try
            {
                var scope = CreateScope();
                var cores = Query(scope, "SELECT Name, PercentProcessorTime, PercentUserTime, PercentPrivilegedTime FROM Win32_PerfFormattedData_PerfOS_Processor")
                    .Where(o => (string)o["Name"] != "_Total")
                    .Select(o => new CpuCoreData
                    {
                        Id = (string)o["Name"],
                        PcProcessorTime = Convert.ToDouble(o["PercentProcessorTime"]),
                        PcUserTime = Convert.ToDouble(o["PercentUserTime"]),
                        PcPrivilegedTime = Convert.ToDouble(o["PercentPrivilegedTime"])
                    }).ToList();
                // Math.Max keeps the divisor at 1 or more when the processor query gives no
                // per-core rows. For example, with 4 cores a process reporting 200 gets a CpuPc of
                // 50.
                var coreCount = Math.Max(1, cores.Count);

                // The per-process figure is a share of one core; it is divided by the core count to
                // give a share of the whole host.
                var processes = Query(scope, "SELECT IDProcess, Name, PercentProcessorTime, WorkingSet, VirtualBytes FROM Win32_PerfFormattedData_PerfProc_Process")
                    .Where(o => (string)o["Name"] != "_Total" && (string)o["Name"] != "Idle")
                    .Select(o => new ServerProcess
                    {
                        ProcessId = Convert.ToInt32(o["IDProcess"]),
                        ProcessName = (string)o["Name"],
                        Description = (string)o["Name"],
                        CpuPc = Convert.ToSingle(o["PercentProcessorTime"]) / coreCount,
                        PhysicalMemorySize = Convert.ToInt64(o["WorkingSet"]) / 1024 / 1024,
                        VirtualMemorySize = Convert.ToInt64(o["VirtualBytes"]) / 1024 / 1024
                    }).ToList();

                // Both queries have already been read into lists here, so an exception in either
                // leaves every published value as it was.
                CpuCoresCollection = cores;
                ProcessCount = processes.Count;
                // The total is the sum of the per-core-adjusted shares and leaves out Idle and
                // _Total. This makes it the busy share of the whole host.
                CpuTotalPc = processes.Sum(p => p.CpuPc);
                // Each process's megabytes are truncated by integer division before summing. For
                // example, 1,572,864 bytes counts as 1.
                PhysicalMbTotal = processes.Sum(p => p.PhysicalMemorySize);
                _server.ListServerProcesses = processes;
            }
            catch (Exception ex)
            {
                // This covers failures in connecting, querying or converting a field. If no
                // handler is attached, the exception is dropped.
                ExceptionEmitted?.Invoke(this, ex);
            }
        }

        private ManagementScope CreateScope()
        {
            // The timeout follows the server model's query timeout, or 30 seconds when there is no
            // server model.
            var options = new ConnectionOptions { Timeout = TimeSpan.FromSeconds(_server?.QueryTimeoutSeconds ?? 30) };
            return new ManagementScope($@"\\{_machineName}\root\cimv2", options);
        }

        private static IEnumerable<ManagementBaseObject> Query(ManagementScope scope, string wql)
        {
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                // All results are copied into a list before the searcher is disposed, so the
                // caller's filtering runs on objects that no longer need it.
                return searcher.Get().Cast<ManagementBaseObject>().ToList();
            }
        }
    }
}
