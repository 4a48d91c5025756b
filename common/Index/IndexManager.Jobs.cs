/*
 * Keeps saved index jobs, decides when they are due and runs them against SQL Server databases.
 * Jobs live in _jobs by id and their due times in _nextRuns. RunDueJobs hands each due job to
 * RunJob, which registers a cancel source in _runCancelSources so that only one run per job exists
 * and CancelJob can reach it. A run goes through RunJobAsync, then RunJobOnDatabase for each
 * selected database: read partitions and usage, drop ignored indexes, and for each remaining index
 * check the time limit, wait out server load, analyse and defragment. At the end the run's entry
 * is prepended to history.xml and job.xml is rewritten, with every file access under _fileLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using File = System.IO.File;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;

namespace priteZaCommon.Sql
{
    /// <summary>
    /// Index jobs: each job has a folder in JobsFolder named after its id, holding job.xml (the
    /// job), history.xml (its runs) and logs\ (one text log per run). A timer starts enabled
    /// jobs when their schedule comes due.
    /// </summary>
    public partial class IndexManager
    {
        /// <summary>
        /// Names inside each job's folder; jobs already saved are found only under these names.
        /// </summary>
        private const string JobFileName = "job.xml";
        private const string HistoryFileName = "history.xml";
        private const string LogsFolderName = "logs";
        private static readonly TimeSpan ScheduleCheckInterval = TimeSpan.FromSeconds(30);

        private readonly Timer _scheduleTimer;
        /// <summary>
        /// Every known job by id; this is the instance that runs update and that events report on.
        /// </summary>
        private readonly ConcurrentDictionary<string, IndexJob> _jobs = new ConcurrentDictionary<string, IndexJob>();
        /// <summary>
        /// Next due time per enabled job id. A disabled or deleted job has no entry, so RunDueJobs
        /// skips it.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _nextRuns = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Serializes every read and write of job, history and log files between runs on worker
        /// threads and calls from the caller's side; it is held only around single file operations.
        /// </summary>
        private readonly object _fileLock = new object();

        private string JobFolder(string jobId) => Path.Combine(JobsFolder, jobId);

        /// <summary>Reads every job file in JobsFolder; a file that cannot be read is logged and skipped.</summary>
        public List<IndexJob> LoadIndexJobs()
        {
            var result = new List<IndexJob>();
            // Creates the folder when it does not exist yet, so GetDirectories has something to
            // list.
            Directory.CreateDirectory(JobsFolder);
            foreach (var folder in Directory.GetDirectories(JobsFolder))
            {
                var file = Path.Combine(folder, JobFileName);
                if (!File.Exists(file)) continue;
                try
                {
                    IndexJob job;
                    // The lock keeps this read from meeting WriteXml's delete and move of the same
                    // file.
                    lock (_fileLock) job = ReadXml<IndexJob>(file);
                    // A running job keeps its in-memory instance, whose Status and IsRunning the
                    // run keeps updating; replacing it would detach the run from what the caller
                    // sees.
                    if (_jobs.TryGetValue(job.Id, out var known) && known.IsRunning)
                    {
                        job = known;
                    }
                    else
                    {
                        // A run that was under way when the program stopped did not finish.
                        if (job.Status == IndexJobStatus.Running || job.Status == IndexJobStatus.Cancelling)
                            job.Status = IndexJobStatus.Stopped;
                        // History is loaded here so the list shows run counts.
                        job.HistoricExecutions = ReadHistory(job.Id);
                        job.HistoricExecutionsCount = job.HistoricExecutions.Count;
                        _jobs[job.Id] = job;
                        // The due time is taken from now, so a run missed while the program was
                        // down is not made up late but moved to the next occurrence.
                        Schedule(job, DateTime.Now);
                    }

                    result.Add(job);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Reading index job file {0}", file);
                }
            }

            return result.OrderBy(j => j.Name).ToList();
        }

        /// <summary>Writes the job's file (not its history) and reschedules it.</summary>
        public void SaveJob(IndexJob job)
        {
            // The file is written first, so a write failure throws before the in-memory job and
            // its schedule change.
            WriteJobFile(job);
            _jobs[job.Id] = job;
            Schedule(job, DateTime.Now);
        }

        private void WriteJobFile(IndexJob job)
        {
            var folder = JobFolder(job.Id);
            Directory.CreateDirectory(folder);
            // CopyWithoutHistory nulls the history list, so history.xml stays the only place runs
            // are stored.
            lock (_fileLock) WriteXml(Path.Combine(folder, JobFileName), job.CopyWithoutHistory());
        }

        public void DeleteJob(IndexJob job)
        {
            // Cancels before removing the id, because CancelJob ignores ids not in _jobs. A run
            // that is still ending then finds the id gone and does not write history.xml or
            // job.xml back into the deleted folder.
            CancelJob(job);
            _jobs.TryRemove(job.Id, out _);
            _nextRuns.TryRemove(job.Id, out _);
            var folder = JobFolder(job.Id);
            lock (_fileLock)
            {
                // Recursive delete removes job.xml, history.xml and every log.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        /// <summary>Fills the job's HistoricExecutions (newest first) from its history file.</summary>
        public IndexJob LoadJobHistory(IndexJob job)
        {
            if (job == null) return null;
            // Reads history.xml afresh; a missing or unreadable file gives an empty list rather
            // than an error.
            job.HistoricExecutions = ReadHistory(job.Id);
            job.HistoricExecutionsCount = job.HistoricExecutions.Count;
            OnLoadedJobHistory?.Invoke(this, new IndexJobArgs { Job = job });
            return job;
        }

        /// <summary>The text of one run's log; null when there is no such log.</summary>
        public string GetJobExecutionLogContent(string jobId, string fileName)
        {
            // Path.GetFileName drops any folder part of the given name, so only a file directly in
            // the job's logs folder is looked up; a null or empty name gives null.
            var name = Path.GetFileName(fileName ?? "");
            if (string.IsNullOrEmpty(name)) return null;
            var path = Path.Combine(JobFolder(jobId), LogsFolderName, name);
            lock (_fileLock)
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
        }

        /// <summary>Asks a running job to stop after the index it is working on.</summary>
        public void CancelJob(IndexJob job)
        {
            // Returns without effect when the job is unknown or has no cancel source, that is,
            // when it is not running. RunJob adds the source when a run starts and removes it when
            // the run ends.
            if (job?.Id == null || !_jobs.ContainsKey(job.Id) || !_runCancelSources.TryGetValue(job.Id, out var cts)) return;
            // Cancelling is provisional; RunJobAsync sets the final status when the run actually
            // ends.
            job.Status = IndexJobStatus.Cancelling;
            OnJobStatusChange?.Invoke(this, new IndexJobArgs { Job = job });
            // The run notices at the token check before its next index or during a pause delay.
            cts.Cancel();
        }

        /// <summary>The next time the job is due; null when it is disabled or unknown.</summary>
        public DateTime? GetNextRun(string jobId)
        {
            return _nextRuns.TryGetValue(jobId, out var next) ? next : (DateTime?)null;
        }

        private void Schedule(IndexJob job, DateTime now)
        {
            // Example: a daily job at 02:00 saved at 14:00 gets 02:00 tomorrow.
            if (job.Enabled)
                _nextRuns[job.Id] = job.GetNextRunTime(now);
            else
                _nextRuns.TryRemove(job.Id, out _);
        }

        /// <summary>
        /// Starts every enabled job whose next run is at or before <paramref name="now"/> and that
        /// is not running, and moves its next run on. The task ends when those runs end. The
        /// schedule timer calls this every 30 seconds.
        /// </summary>
        public Task RunDueJobs(DateTime now)
        {
            var runs = new List<Task>();
            foreach (var job in _jobs.Values)
            {
                // A job is due when its stored time is at or before now; for example, next 02:00
                // and a check at 02:00:20 starts it.
                if (!job.Enabled || !_nextRuns.TryGetValue(job.Id, out var next) || next > now) continue;
                // A job that is already running is skipped with its due time left as is, so it
                // starts on the first check after that run ends.
                if (_runCancelSources.ContainsKey(job.Id)) continue;
                // The next time is advanced before the run starts, so the following check does not
                // start the same occurrence again.
                _nextRuns[job.Id] = job.GetNextRunTime(now);
                // Each run goes on a worker thread because RunJob blocks until the job ends.
                runs.Add(Task.Run(() => RunJob(job)));
            }

            return Task.WhenAll(runs);
        }

        /// <summary>
        /// Runs the job now and returns when it ends: every selected database's indexes that the
        /// ignore rules leave are analysed, and those above the reorganize threshold are
        /// reorganized or rebuilt, pausing or stopping when the server is busier than the job's
        /// limits. The run's log and history entry are written to the job's folder.
        /// </summary>
        public void RunJob(IndexJob job)
        {
            var cts = new CancellationTokenSource();
            // TryAdd is what keeps one job to one run: a second call finds the id and returns
            // without running or logging.
            if (!_runCancelSources.TryAdd(job.Id, cts)) return;
            // Registers the instance being run so that CancelJob and LoadIndexJobs see this one.
            _jobs[job.Id] = job;
            try
            {
                // Blocks the calling thread until every database is done.
                RunJobAsync(job, cts.Token).GetAwaiter().GetResult();
            }
            finally
            {
                // Removed in finally, so an exception still frees the job for its next run.
                _runCancelSources.TryRemove(job.Id, out _);
                cts.Dispose();
            }
        }

        private async Task RunJobAsync(IndexJob job, CancellationToken token)
        {
            var start = DateTime.Now;
            // The log name comes from the start time to the second, so two runs starting in the
            // same second would share one log file.
            var execution = new IndexJobExecution { StartTime = start, Status = IndexJobStatus.Running, FileName = start.ToString("yyyyMMdd-HHmmss") + ".log" };
            var logsFolder = Path.Combine(JobFolder(job.Id), LogsFolderName);
            Directory.CreateDirectory(logsFolder);
            var logPath = Path.Combine(logsFolder, execution.FileName);
            // Appends one timestamped line per call, opening the file each time. Under _fileLock,
            // GetJobExecutionLogContent never reads a half-written line.
            void Log(string line)
            {
                try
                {
                    lock (_fileLock) File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
                }
                catch (IOException ex)
                {
                    // The job was deleted while it ran.
                    logger.Warn(ex, "Writing the log of index job {0}", job.Name);
                }
            }

            job.IsRunning = true;
            job.Status = IndexJobStatus.Running;
            OnJobStatusChange?.Invoke(this, new IndexJobArgs { Job = job });
            _telemetry?.TrackEvent("IndexJobRun");
            Log("Job '" + job.Name + "' started.");

            // Stays Complete unless a database returns a stop reason, the token is cancelled or an
            // exception escapes.
            IndexJobStatus endStatus = IndexJobStatus.Complete;
            try
            {
                foreach (var pair in job.GetSelectedDatabaseList())
                {
                    // Databases run one after another in SelectedDatabases order; a stop reason
                    // from one ends the whole job, not only that database.
                    var stop = await RunJobOnDatabase(job, pair.Key, pair.Value, start, execution, Log, token);
                    if (stop != null)
                    {
                        Log(stop);
                        endStatus = IndexJobStatus.Stopped;
                        break;
                    }
                }
            }
            catch (Exception ex) when (token.IsCancellationRequested)
            {
                logger.Info(ex, "Index job {0} cancelled", job.Name);
                endStatus = IndexJobStatus.Cancelled;
                Log("Cancelled.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Index job {0}", job.Name);
                endStatus = IndexJobStatus.Stopped;
                Log("Stopped by an error: " + ex.Message);
            }

            // Covers a cancel that came after the last index, where nothing threw.
            if (token.IsCancellationRequested && endStatus == IndexJobStatus.Complete) endStatus = IndexJobStatus.Cancelled;
            execution.EndTime = DateTime.Now;
            execution.Status = endStatus;
            Log(string.Format("Job ended ({0}): {1} indexes analysed, {2} defragmented.", endStatus, execution.IndexesAnalyzed, execution.IndexesDefragmented));

            // Read again from disk rather than taken from job.HistoricExecutions, which may never
            // have been loaded; inserting at 0 keeps the list newest first.
            var history = ReadHistory(job.Id);
            history.Insert(0, execution);
            // Neither file is written for a job deleted during the run; WriteJobFile would
            // otherwise recreate its folder.
            if (_jobs.ContainsKey(job.Id))
                lock (_fileLock) WriteXml(Path.Combine(JobFolder(job.Id), HistoryFileName), history);

            job.LastRunTime = start;
            job.Status = endStatus;
            job.HistoricExecutions = history;
            job.HistoricExecutionsCount = history.Count;
            job.IsRunning = false;
            if (_jobs.ContainsKey(job.Id)) WriteJobFile(job);
            OnJobStatusChange?.Invoke(this, new IndexJobArgs { Job = job });
        }

        /// <summary>Processes one database; returns why the job must stop, or null to go on.</summary>
        private async Task<string> RunJobOnDatabase(IndexJob job, string server, string db, DateTime start, IndexJobExecution execution, Action<string> log, CancellationToken token)
        {
            var connString = GetDbConnectionString(server, db);
            // A null connection string skips this database only; the job goes on with the next
            // one.
            if (connString == null)
            {
                log("Server " + server + " is not monitored here; database " + db + " skipped.");
                return null;
            }

            log("Database " + server + "." + db + ": reading indexes.");
            // Azure is chosen only when the name is among the Azure servers and matches no SQL
            // Server by display name or name; a name in both lists counts as SQL Server.
            var isAzure = _azureServers.Any(a => a.Name == server) && !_sqlServers.Any(s => s.DisplayName == server || s.Name == server);
            var partitions = await IndexQueries.ReadPartitions(connString, token);
            var usage = new Dictionary<string, IndexUsageStat>();
            // A later usage row with the same Key replaces the earlier one; rows are looked up
            // below by a schema.table.index string.
            foreach (var u in await IndexQueries.ReadUsage(connString, token)) usage[u.Key] = u;

            var candidates = new List<FragmentIndex>();
            foreach (var row in partitions)
            {
                var index = row.ToFragmentIndex(server, db, isAzure);
                // An index with no usage row leaves stat null, which IgnoreReason treats as having
                // no user operations.
                usage.TryGetValue(index.Schema + "." + index.TableName + "." + index.IndexName, out var stat);
                var reason = IgnoreReason(job, index, stat, DateTime.Now);
                if (reason == null) candidates.Add(index);
                else log("Ignored " + index.QuotedTable + "." + index.IndexName + ": " + reason + ".");
            }

            log(string.Format("{0} index partitions, {1} to check.", partitions.Count, candidates.Count));

            // Largest partitions first, so a time limit or a stop falls on the smaller ones.
            foreach (var index in candidates.OrderByDescending(i => i.SizeMb))
            {
                token.ThrowIfCancellationRequested();
                if (OverTime(job, start, DateTime.Now))
                    return "Stopped: the job ran longer than " + job.MaxDurationMinutes + " minutes.";

                // Load is checked before each index, not once per database, so a busy spell
                // partway through a database pauses or stops the job.
                var stop = await WaitForQuietServer(job, connString, db, start, log, token);
                if (stop != null) return stop;

                var analysed = await IndexQueries.AnalyseIndex(connString, index, token);
                // A null analysis skips the index without counting it.
                if (analysed == null) continue;
                execution.IndexesAnalyzed++;
                // Only fragmentation above ReorganizeThreshold is acted on; with a threshold of
                // 10, exactly 10% is left alone.
                if (analysed.AvgFragPc <= job.ReorganizeThreshold) continue;

                analysed.IsPartitioned = index.IsPartitioned;
                bool rebuild = ChooseRebuild(analysed, job);
                var sw = Stopwatch.StartNew();
                await IndexQueries.ExecuteDefrag(connString, IndexQueries.DefragStatement(analysed, rebuild, job.SortInTempDb, job.OnlineRebuild), token);
                execution.IndexesDefragmented++;
                var line = string.Format("{0} {1}.{2} partition {3} at {4}% in {5:N0} secs", rebuild ? "Rebuilt" : "Reorganized",
                    index.QuotedTable, index.IndexName, index.PartitionNum, analysed.AvgFragPc, sw.Elapsed.TotalSeconds);
                // The second analysis only adds the new percentage to the log line and is not
                // counted in IndexesAnalyzed.
                if (job.RunPostDefragAnalysis)
                {
                    var after = await IndexQueries.AnalyseIndex(connString, index, token);
                    if (after != null) line += ", now " + after.AvgFragPc + "%";
                }

                log(line + ".");
            }

            return null;
        }

        internal static bool OverTime(IndexJob job, DateTime start, DateTime now)
        {
            // With 0 there is no limit. For example, 60 minutes and a start at 22:00 stop the job
            // at the first check after 23:00.
            return job.MaxDurationMinutes > 0 && now - start > TimeSpan.FromMinutes(job.MaxDurationMinutes);
        }

        /// <summary>Why the job leaves the index alone, or null when it processes it. A limit of 0 is no limit.</summary>
        internal static string IgnoreReason(IndexJob job, FragmentIndex index, IndexUsageStat usage, DateTime now)
        {
            // Checks run in this order, and the first match is the reason logged.
            if (index.IsDisabled) return "disabled";
            if (job.IgnoreMinMb > 0 && index.SizeMb < job.IgnoreMinMb) return "smaller than " + job.IgnoreMinMb + " MB";
            if (job.IgnoreMaxMb > 0 && index.SizeMb > job.IgnoreMaxMb) return "larger than " + job.IgnoreMaxMb + " MB";
            // Adds seeks, scans, lookups and updates; a missing usage row counts as zero
            // operations.
            if (job.IgnoreNoUserOperations && (usage == null || usage.UserSeeks + usage.UserScans + usage.UserLookups + usage.UserUpdates == 0))
                return "no user operations since the server started";
            // For example, with 30 minutes and now 10:00, a last update at 09:45 ignores the
            // index, while one at 09:15 does not.
            if (job.IgnoreModifyOpWithinMins > 0 && usage?.LastUserUpdate != null && usage.LastUserUpdate > now.AddMinutes(-job.IgnoreModifyOpWithinMins))
                return "modified within the last " + job.IgnoreModifyOpWithinMins + " minutes";
            return null;
        }

        /// <summary>The first of the job's server limits that the load is over, or null. A limit of 0 is no limit.</summary>
        internal static string ExceededLimit(IndexJob job, ServerLoad load)
        {
            // Only the first exceeded limit in this order is reported; a value equal to the limit
            // is not over it.
            if (job.StopActiveRequests > 0 && load.ActiveRequests > job.StopActiveRequests)
                return load.ActiveRequests + " active requests (limit " + job.StopActiveRequests + ")";
            if (job.StopActiveTransactions > 0 && load.ActiveTransactions > job.StopActiveTransactions)
                return load.ActiveTransactions + " open transactions (limit " + job.StopActiveTransactions + ")";
            if (job.StopConnectedSessions > 0 && load.ConnectedSessions > job.StopConnectedSessions)
                return load.ConnectedSessions + " sessions (limit " + job.StopConnectedSessions + ")";
            if (job.StopTranLogFillPc > 0 && load.TranLogFillPc > job.StopTranLogFillPc)
                return "transaction log " + load.TranLogFillPc + "% full (limit " + job.StopTranLogFillPc + "%)";
            if (job.StopInstanceCpuOverPc > 0 && load.InstanceCpuPc > job.StopInstanceCpuOverPc)
                return "SQL Server CPU " + load.InstanceCpuPc + "% (limit " + job.StopInstanceCpuOverPc + "%)";
            if (job.StopServerCpuOverPc > 0 && load.ServerCpuPc > job.StopServerCpuOverPc)
                return "server CPU " + load.ServerCpuPc + "% (limit " + job.StopServerCpuOverPc + "%)";
            return null;
        }

        /// <summary>
        /// Waits while the server is over one of the job's limits, a pause at a time; the job stops
        /// when it has no pause period or runs out of time.
        /// </summary>
        private async Task<string> WaitForQuietServer(IndexJob job, string connString, string db, DateTime start, Action<string> log, CancellationToken token)
        {
            while (true)
            {
                var load = await ReadServerLoad(job, connString, db, token);
                var reason = ExceededLimit(job, load);
                if (reason == null) return null;
                // Without a pause period, the first exceeded limit stops the job at once.
                if (job.PausePeriodMinutes <= 0) return "Stopped: " + reason + ".";
                log("Paused for " + job.PausePeriodMinutes + " minutes: " + reason + ".");
                // The delay takes the token, so a cancel during a pause ends it at once, and
                // RunJobAsync records Cancelled.
                await Task.Delay(TimeSpan.FromMinutes(job.PausePeriodMinutes), token);
                // Time is checked only after a pause, so a job can run past MaxDurationMinutes by
                // up to one pause period.
                if (OverTime(job, start, DateTime.Now))
                    return "Stopped: the job ran longer than " + job.MaxDurationMinutes + " minutes.";
            }
        }

        private const string LoadSql = @"
SELECT (SELECT COUNT(*) FROM sys.dm_exec_requests r
        WHERE r.session_id <> @@SPID AND r.session_id > 50 AND r.status IN ('running', 'runnable', 'suspended')) AS ActiveRequests,
       (SELECT COUNT(*) FROM sys.dm_tran_session_transactions) AS ActiveTransactions,
       (SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE is_user_process = 1) AS ConnectedSessions,
       (SELECT TOP (1) CAST(cntr_value AS int) FROM sys.dm_os_performance_counters
        WHERE counter_name LIKE 'Percent Log Used%' AND instance_name = @db) AS TranLogFillPc;";

        private const string CpuSql = @"
SELECT TOP (@minutes)
       x.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS InstanceCpuPc,
       100 - x.record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS ServerCpuPc
FROM (SELECT CONVERT(xml, record) AS record, [timestamp] FROM sys.dm_os_ring_buffers
      WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE N'%<SystemHealth>%') x
ORDER BY x.[timestamp] DESC;";

        private async Task<ServerLoad> ReadServerLoad(IndexJob job, string connString, string db, CancellationToken token)
        {
            var load = (await IndexQueries.Query<ServerLoad>(connString, LoadSql, new { db }, token, 60)).First();
            // The ring buffer is read only when a CPU limit is set; otherwise the CPU values stay
            // null and never trip a limit.
            if (job.StopInstanceCpuOverPc > 0 || job.StopServerCpuOverPc > 0)
            {
                try
                {
                    // The ring buffer holds one sample a minute, newest first.
                    int instanceMinutes = Math.Max(1, job.StopInstanceCpuOverMinutes);
                    int serverMinutes = Math.Max(1, job.StopServerCpuOverMinutes);
                    // One query fetches enough samples for the longer window. For example, 5
                    // instance minutes and 10 server minutes read 10 samples, then average the
                    // newest 5 for the instance and all 10 for the server.
                    var samples = await IndexQueries.Query<ServerLoad>(connString, CpuSql, new { minutes = Math.Max(instanceMinutes, serverMinutes) }, token, 60);
                    if (samples.Count > 0)
                    {
                        // Missing values count as 0, and the average is truncated to an int: 71,
                        // 72 and 74 give 72.
                        load.InstanceCpuPc = (int)samples.Take(instanceMinutes).Average(s => s.InstanceCpuPc ?? 0);
                        load.ServerCpuPc = (int)samples.Take(serverMinutes).Average(s => s.ServerCpuPc ?? 0);
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    logger.Warn(ex, "CPU history is not readable on {0}", db);
                }
            }

            return load;
        }

        private List<IndexJobExecution> ReadHistory(string jobId)
        {
            var file = Path.Combine(JobFolder(jobId), HistoryFileName);
            lock (_fileLock)
            {
                // A corrupt file is logged and read as an empty list too; the next run then
                // overwrites it with only that run.
                if (!File.Exists(file)) return new List<IndexJobExecution>();
                try
                {
                    // Sorted newest first, whatever order the file holds.
                    return ReadXml<List<IndexJobExecution>>(file).OrderByDescending(e => e.StartTime).ToList();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Reading index job history {0}", file);
                    return new List<IndexJobExecution>();
                }
            }
        }

        private static T ReadXml<T>(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>Writes to a temporary file first, so a crash never leaves half a file.</summary>
        private static void WriteXml<T>(string file, T value)
        {
            var temp = file + ".tmp";
            using (var writer = XmlWriter.Create(temp, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(typeof(T)).WriteObject(writer, value);
            }

            // File.Move does not overwrite here, so the old file is deleted first; a crash between
            // the two steps leaves only the .tmp file.
            if (File.Exists(file)) File.Delete(file);
            File.Move(temp, file);
        }
    }

    /// <summary>How busy a server is, for an index job's pause and stop limits.</summary>
    internal class ServerLoad
    {
        public int ActiveRequests { get; set; }
        public int ActiveTransactions { get; set; }
        public int ConnectedSessions { get; set; }
        /// <summary>
        /// Nullable because the log counter and the CPU samples can be absent; in ExceededLimit a
        /// null never compares greater than a limit.
        /// </summary>
        public int? TranLogFillPc { get; set; }
        public int? InstanceCpuPc { get; set; }
        public int? ServerCpuPc { get; set; }
    }
}
