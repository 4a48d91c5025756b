/*
 * Samples a Linux host's CPU, memory and per-file-system disk figures by running one shell command
 * over SSH and parsing its text. Refresh and TestLogin run the blocking SSH call on the thread
 * pool. Parse splits the output at a "====" line and keeps each call's CPU and disk counters for
 * the next call, turning their changes into percentages and rates. The first sample therefore
 * gives memory and space figures but no CPU or I/O rates. A failed sample is logged and recorded
 * instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using NLog;
using Renci.SshNet;
using priteZaCommon.Model;

namespace priteZaCommon.Model.HostOs.Linux
{
    /// <summary>
    /// CPU, memory and disk figures of the Linux host a database runs on, read over SSH from
    /// /proc and df with the OS login saved for the server. Rates come from the change since the
    /// previous sample.
    /// </summary>
    [DataContract]
    public class HostOsMetrics
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private string _host;
        private string _osUsername;
        private string _osPassword;
        /// <summary>
        /// The aggregate cpu counters of the last sample, in /proc/stat order.
        /// </summary>
        private long[] _previousCpu;
        /// <summary>
        /// The per-device /proc/diskstats counters of the last sample, keyed by device name, 11
        /// values each.
        /// </summary>
        private Dictionary<string, long[]> _previousDisks;
        private DateTime _previousDiskTime;
        /// <summary>
        /// Counts the samples that had a positive interval; it is the n in the running averages.
        /// </summary>
        private int _diskSamples;

        public HostOsMetrics()
        {
        }

        public HostOsMetrics(string host, string osUsername, string osPassword)
        {
            _host = host;
            _osUsername = osUsername;
            _osPassword = osPassword;
        }

        [DataMember] public double CpuPc { get; set; }
        [DataMember] public double UsedMemoryMb { get; set; }
        [DataMember] public double FreeMemoryMb { get; set; }
        [DataMember] public double TotalMemoryMb { get; set; }
        [DataMember] public bool CanLogin { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
        [DataMember] public bool HasGotMetrics { get; set; }
        [DataMember] public List<DiskFileSystem> DiskFileSystems { get; set; } = new List<DiskFileSystem>();

        /// <summary>
        /// A password is not required: RunCommand sends an empty one when it is null.
        /// </summary>
        public bool HasCredentials => !string.IsNullOrEmpty(_host) && !string.IsNullOrEmpty(_osUsername);

        /// <summary>
        /// Tries the login; on success it becomes the one used from then on. The text says
        /// "Login successful" or why it failed.
        /// </summary>
        public async Task<string> TestLogin(string osUsername, string osPassword)
        {
            try
            {
                // Uses the stored host with the new login. The new credentials are kept only if
                // the command succeeds, so a failed attempt leaves the old ones in place.
                await Task.Run(() => RunCommand(_host, osUsername, osPassword, "uname -a"));
                _osUsername = osUsername;
                _osPassword = osPassword;
                CanLogin = true;
                return "Login successful";
            }
            catch (Exception e)
            {
                CanLogin = false;
                return "Login failed: " + e.Message;
            }
        }

        /// <summary>Takes one sample; a failure is kept in ErrorMessage and clears CanLogin.</summary>
        public async Task Refresh()
        {
            if (!HasCredentials) return;
            try
            {
                // One command covers all sources, so a sample costs a single SSH connection; the
                // echoed "====" marks where the df output starts.
                var output = await Task.Run(() => RunCommand(_host, _osUsername, _osPassword,
                    "cat /proc/stat /proc/meminfo /proc/diskstats; echo ====; df -kP -x tmpfs -x devtmpfs"));
                Parse(output, DateTime.Now);
                CanLogin = true;
                ErrorMessage = null;
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Host OS metrics of {_host}");
                CanLogin = false;
                ErrorMessage = e.Message;
            }
        }

        private static string RunCommand(string host, string user, string password, string command)
        {
            // Each call opens and closes its own connection, with a 10-second connect timeout.
            using (var client = new SshClient(host, user, password ?? ""))
            {
                client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(10);
                client.Connect();
                var cmd = client.RunCommand(command);
                client.Disconnect();
                // Only the command's standard output text is returned.
                return cmd.Result;
            }
        }

        /// <summary>
        /// Reads the output of /proc/stat, /proc/meminfo and /proc/diskstats, a "====" line, then
        /// df -kP.
        /// </summary>
        public void Parse(string output, DateTime now)
        {
            // parts[0] holds the /proc text and parts[1] the df text.
            var parts = output.Split(new[] { "====" }, StringSplitOptions.None);
            var lines = parts[0].Split('\n');
            var meminfo = new Dictionary<string, double>();
            var disks = new Dictionary<string, long[]>();
            foreach (var line in lines)
            {
                var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0) continue;
                // Only the aggregate "cpu" line matches; per-core lines such as "cpu0" fall
                // through.
                if (f[0] == "cpu")
                {
                    var cpu = f.Skip(1).Select(long.Parse).ToArray();
                    if (_previousCpu != null)
                    {
                        // idle and iowait are the 4th and 5th counters.
                        var total = cpu.Sum() - _previousCpu.Sum();
                        var idle = cpu[3] + cpu[4] - _previousCpu[3] - _previousCpu[4];
                        // Example: counters that grew by 1,000 ticks in all, of which idle and
                        // iowait grew by 750, give (1000 − 750) / 1000 = 25.0%.
                        CpuPc = total > 0 ? Math.Round(100.0 * (total - idle) / total, 1) : 0;
                    }

                    // Stored even on the first sample, which only sets the baseline.
                    _previousCpu = cpu;
                }
                else if (f[0].EndsWith(":") && f.Length >= 2)
                {
                    // meminfo lines read "Name: value kB", so the stored value is in kB.
                    meminfo[f[0].TrimEnd(':')] = double.Parse(f[1], CultureInfo.InvariantCulture);
                }
                else if (f.Length >= 14 && int.TryParse(f[0], out _) && int.TryParse(f[1], out _))
                {
                    // A diskstats line starts with numeric major and minor numbers followed by the
                    // device name; the next 11 counters are kept.
                    disks[f[2]] = f.Skip(3).Take(11).Select(long.Parse).ToArray();
                }
            }

            if (meminfo.TryGetValue("MemTotal", out var totalKb))
            {
                TotalMemoryMb = totalKb / 1024;
                // MemAvailable is used as free memory where the kernel reports it, since it
                // includes reclaimable cache; otherwise MemFree is used. Both are kB, so dividing
                // by 1024 gives MB.
                FreeMemoryMb = (meminfo.TryGetValue("MemAvailable", out var availKb) ? availKb : meminfo["MemFree"]) / 1024;
                UsedMemoryMb = TotalMemoryMb - FreeMemoryMb;
            }

            // Zero on the first sample, which skips every disk rate below.
            var seconds = _previousDisks == null ? 0 : (now - _previousDiskTime).TotalSeconds;
            if (seconds > 0) _diskSamples++;
            // The df text begins with the newline left after "====" and then df's header line,
            // hence the two skipped lines. Each remaining line reads: file system, 1K-blocks,
            // used, available, use%, mount point.
            foreach (var line in parts.Length > 1 ? parts[1].Split('\n').Skip(2) : Enumerable.Empty<string>())
            {
                var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 6) continue;
                // File systems are matched by name, so a known one keeps its running averages
                // across samples.
                var dfs = DiskFileSystems.FirstOrDefault(x => x.Name == f[0]);
                if (dfs == null)
                {
                    dfs = new DiskFileSystem { Name = f[0] };
                    DiskFileSystems.Add(dfs);
                }

                dfs.MountedOn = f[5];
                // df -k reports 1 KiB blocks, so dividing by 1024 gives MiB.
                dfs.UsedMb = double.Parse(f[2], CultureInfo.InvariantCulture) / 1024;
                dfs.AvailableMb = double.Parse(f[3], CultureInfo.InvariantCulture) / 1024;
                dfs.UsedPc = double.Parse(f[4].TrimEnd('%'), CultureInfo.InvariantCulture);

                // df names a device "/dev/sda1" where diskstats says "sda1", so the prefix is
                // dropped. A name with no diskstats entry keeps its earlier rates.
                var device = f[0].StartsWith("/dev/") ? f[0].Substring(5) : f[0];
                if (seconds > 0 && disks.TryGetValue(device, out var d) && _previousDisks.TryGetValue(device, out var p))
                {
                    // reads, reads merged, sectors read, ms reading, writes, writes merged,
                    // sectors written, ms writing, in progress, ms doing I/O, weighted ms.
                    double reads = d[0] - p[0], writes = d[4] - p[4];
                    dfs.ReadsSec = reads / seconds;
                    dfs.WritesSec = writes / seconds;
                    // Sectors are 512 bytes: 2,048 sectors read in 1 second give 1 MB/s.
                    dfs.ReadsSecMb = (d[2] - p[2]) * 512.0 / 1048576 / seconds;
                    dfs.WritesSecMb = (d[6] - p[6]) * 512.0 / 1048576 / seconds;
                    // Await is the milliseconds spent per request: 200 ms over 50 reads gives 4
                    // ms.
                    dfs.ReadAwait = reads > 0 ? (d[3] - p[3]) / reads : 0;
                    dfs.WriteAwait = writes > 0 ? (d[7] - p[7]) / writes : 0;
                    // Busy milliseconds as a percentage of the interval: 500 ms busy in 1 second
                    // give 500 / (1 × 10) = 50%, capped at 100.
                    dfs.PcUtil = Math.Min(100, (d[9] - p[9]) / (seconds * 10));
                    // Weighted milliseconds divided by elapsed milliseconds give the mean number
                    // of requests in flight.
                    dfs.AvgQueueLength = (d[10] - p[10]) / (seconds * 1000);
                    // An incremental mean with n = _diskSamples. Samples of 2 and then 4 MB/s give
                    // 2 after the first (n = 1), then 2 + (4 − 2) / 2 = 3.
                    dfs.AvgReadsSecMb += (dfs.ReadsSecMb - dfs.AvgReadsSecMb) / _diskSamples;
                    dfs.AvgWritesSecMb += (dfs.WritesSecMb - dfs.AvgWritesSecMb) / _diskSamples;
                }
            }

            // File systems missing from this df output are dropped, and all of them are dropped
            // when the output has no "====" part.
            DiskFileSystems.RemoveAll(x => parts.Length < 2 || !parts[1].Split('\n').Any(l => l.StartsWith(x.Name + " ")));
            // Stored after the loop so that this sample becomes the baseline for the next one.
            _previousDisks = disks;
            _previousDiskTime = now;
            HasGotMetrics = true;
        }
    }
}
