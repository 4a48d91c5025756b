/*
 * Reads monitoring data for one SQL Server with Dapper: Agent job history, running jobs and
 * schedules from msdb, Reporting Services executions and subscriptions from the ReportServer
 * database, and the file rows of one database. Each successful read replaces a whole list
 * property. Agent's instance methods catch errors and raise them through ExceptionEmitted, while
 * Ssrs and ReadActiveJobs let them reach the caller. GetJobHistory loads step rows before job rows
 * because linking a run to its steps reads the step list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using File = priteZaCommon.DTO.Sql.File;

namespace priteZaCommon.Model.Sql
{
    /// <summary>SQL Server Agent jobs of one server, read from msdb.</summary>
    public class Agent
    {
        private readonly SqlServer _sqlServer;

        /// <summary>
        /// GetJobHistory and GetJobSchedules raise caught exceptions here instead of throwing; with
        /// no subscriber the error is dropped, and a failed query leaves the lists unreplaced.
        /// </summary>
        public event ExceptionEmittedEventHandler ExceptionEmitted;

        public Agent(SqlServer sqlServer)
        {
            _sqlServer = sqlServer;
        }

        public List<AgentJobExecution> AgentJobExecutionList { get; set; } = new List<AgentJobExecution>();
        public List<AgentJobStepExecution> AgentJobStepExecutionList { get; set; } = new List<AgentJobStepExecution>();

        /// <summary>The next scheduled run of each enabled job (RunDate is the next run time).</summary>
        public List<AgentJobExecution> AgentJobScheduledExecutionList { get; set; } = new List<AgentJobExecution>();

        public bool HasHistoryRefreshed { get; private set; }

        // run_date is yyyymmdd and run_time/run_duration hhmmss, as integers.
        private const string HistorySql = @"
select cast(h.instance_id as nvarchar(20)) UniqueId, cast(h.job_id as nvarchar(36)) JobId, j.name JobName, h.step_id StepId,
 h.step_name StepName, s.subsystem SubSystem, s.command Command,
 case h.run_status when 0 then 'Failed' when 1 then 'Succeeded' when 2 then 'Retry' when 3 then 'Canceled' when 4 then 'InProgress' else 'Unknown' end RunStatus,
 msdb.dbo.agent_datetime(h.run_date, h.run_time) RunDate,
 h.run_duration / 10000 * 3600 + h.run_duration / 100 % 100 * 60 + h.run_duration % 100 Seconds,
 h.message Message, h.retries_attempted Retries,
 o1.name OpEmailed, o2.name OpNetSent, o3.name OpPaged
from msdb.dbo.sysjobhistory h join msdb.dbo.sysjobs j on j.job_id = h.job_id
left join msdb.dbo.sysjobsteps s on s.job_id = h.job_id and s.step_id = h.step_id
left join msdb.dbo.sysoperators o1 on o1.id = h.operator_id_emailed
left join msdb.dbo.sysoperators o2 on o2.id = h.operator_id_netsent
left join msdb.dbo.sysoperators o3 on o3.id = h.operator_id_paged
where h.run_date >= convert(int, convert(char(8), dateadd(day, -@days, getdate()), 112))
order by h.instance_id";

        /// <summary>
        /// A job counts as running when its row in the newest Agent session has a start time and no
        /// stop time. The step shown is last_executed_step_id + 1: no finished step gives step 1, a
        /// finished step 2 gives step 3.
        /// </summary>
        private const string ActiveSql = @"
select cast(j.job_id as nvarchar(36)) JobId, j.name JobName, a.start_execution_date StartTime,
 isnull(a.last_executed_step_id, 0) + 1 StepId, s.step_name StepName, s.subsystem SubSystem, s.command Command
from msdb.dbo.sysjobactivity a join msdb.dbo.sysjobs j on j.job_id = a.job_id
left join msdb.dbo.sysjobsteps s on s.job_id = a.job_id and s.step_id = isnull(a.last_executed_step_id, 0) + 1
where a.session_id = (select max(session_id) from msdb.dbo.syssessions)
 and a.start_execution_date is not null and a.stop_execution_date is null";

        /// <summary>
        /// next_run_date 0 means no next run, so those schedules are skipped; a job with several
        /// schedules yields one row per schedule.
        /// </summary>
        private const string ScheduleSql = @"
select cast(j.job_id as nvarchar(36)) JobId, j.name JobName, 0 StepId, 'Scheduled' RunStatus,
 msdb.dbo.agent_datetime(js.next_run_date, js.next_run_time) RunDate, 0 Seconds
from msdb.dbo.sysjobs j join msdb.dbo.sysjobschedules js on js.job_id = j.job_id
where j.enabled = 1 and js.next_run_date > 0
order by RunDate";

        /// <summary>Runs of the last 30 days: each job run (step 0) with its step rows.</summary>
        public async Task GetJobHistory()
        {
            try
            {
                using (var conn = new SqlConnection(_sqlServer.ConnectionString))
                {
                    await conn.OpenAsync();
                    // Columns before Retries map to the step object; Retries and the three
                    // operator names map to the job object, and the lambda pairs them.
                    var rows = (await conn.QueryAsync<AgentJobStepExecution, AgentJobExecution, AgentRow>(HistorySql,
                        (step, job) => new AgentRow { Step = step, Job = job }, new { days = 30 },
                        splitOn: "Retries", commandTimeout: _sqlServer.QueryTimeoutSeconds)).ToList();
                    // Step id 0 rows are msdb's job-level outcome rows; the rest are step runs.
                    // The step list is assigned first because PopulateJobSteps reads it.
                    AgentJobStepExecutionList = rows.Where(r => r.Step.StepId > 0).Select(r => r.Step).ToList();
                    AgentJobExecutionList = rows.Where(r => r.Step.StepId == 0).Select(r => ToJob(r)).ToList();
                    foreach (var job in AgentJobExecutionList)
                        PopulateJobSteps(job);
                }

                HasHistoryRefreshed = true;
            }
            catch (Exception ex)
            {
                ExceptionEmitted?.Invoke(this, ex);
            }
        }

        /// <summary>
        /// Job fields come from the step half of a step-0 row; the ?. and ?? 0 cover a job half
        /// that came back null.
        /// </summary>
        private static AgentJobExecution ToJob(AgentRow r)
        {
            var s = r.Step;
            return new AgentJobExecution
            {
                UniqueId = s.UniqueId, JobId = s.JobId, JobName = s.JobName, StepId = 0, RunStatus = s.RunStatus,
                RunDate = s.RunDate, Seconds = s.Seconds, Message = s.Message, Retries = r.Job?.Retries ?? 0,
                OpEmailed = r.Job?.OpEmailed, OpNetSent = r.Job?.OpNetSent, OpPaged = r.Job?.OpPaged
            };
        }

        private class AgentRow
        {
            public AgentJobStepExecution Step;
            public AgentJobExecution Job;
        }

        /// <summary>Gives a job run the step rows of that run: same job, starting within the run.</summary>
        public AgentJobExecution PopulateJobSteps(AgentJobExecution job)
        {
            // Both date bounds are inclusive; the job object is changed in place and also
            // returned.
            job.Steps = AgentJobStepExecutionList
                .Where(s => s.JobId == job.JobId && s.RunDate >= job.RunDate && s.RunDate <= job.RunEndDate)
                .OrderBy(s => s.StepId)
                .ToList();
            return job;
        }

        /// <summary>
        /// The steps a running job has finished so far: the history step rows of that job since its
        /// run started (history times are whole seconds).
        /// </summary>
        public List<AgentJobStepExecution> GetActiveJobSteps(ActiveAgentJob job)
        {
            // Step times are whole seconds while StartTime may carry a fraction: with a start of
            // 10:00:00.700, a step logged at 10:00:00 passes because it is later than
            // 09:59:59.700.
            return AgentJobStepExecutionList
                .Where(s => s.JobId == job.JobId && s.RunDate > job.StartTime.AddSeconds(-1))
                .OrderBy(s => s.StepId)
                .ToList();
        }

        public async Task GetJobSchedules()
        {
            try
            {
                using (var conn = new SqlConnection(_sqlServer.ConnectionString))
                {
                    await conn.OpenAsync();
                    AgentJobScheduledExecutionList = (await conn.QueryAsync<AgentJobExecution>(ScheduleSql,
                        commandTimeout: _sqlServer.QueryTimeoutSeconds)).ToList();
                }
            }
            catch (Exception ex)
            {
                ExceptionEmitted?.Invoke(this, ex);
            }
        }

        /// <summary>The jobs running now, at the step each is executing.</summary>
        public static async Task<List<ActiveAgentJob>> ReadActiveJobs(SqlConnection conn, int timeoutSeconds)
        {
            // No catch here, so query errors reach the caller, who supplies and owns the
            // connection.
            return (await conn.QueryAsync<ActiveAgentJob>(ActiveSql, commandTimeout: timeoutSeconds)).ToList();
        }

        /// <summary>
        /// Sets the average, shortest and longest duration over the given runs, and how the
        /// run's own duration compares with the average in percent.
        /// </summary>
        public void GetStepAverages(AgentJobExecutionBase execution, IEnumerable<AgentJobExecutionBase> runs)
        {
            var list = runs.ToList();
            if (list.Count == 0)
                return;
            var avg = list.Average(x => (double)x.Seconds);
            execution.AvgDuration = TimeSpan.FromSeconds(avg);
            execution.MinDuration = TimeSpan.FromSeconds(list.Min(x => x.Seconds));
            execution.MaxDuration = TimeSpan.FromSeconds(list.Max(x => x.Seconds));
            // Runs of 60, 120 and 180 seconds give an average of 120, so a 150-second execution
            // gets 125; an average of 0 yields 0 instead of an infinite percentage. With no runs
            // the method returns before changing anything.
            execution.PcOfAvg = avg > 0 ? execution.Seconds / avg * 100 : 0;
        }
    }
}

namespace priteZaCommon.DTO
{
    /// <summary>Reporting Services activity read from the report server database (ReportServer).</summary>
    public class Ssrs
    {
        private readonly Model.Sql.SqlServer _sqlServer;

        public Ssrs(Model.Sql.SqlServer sqlServer)
        {
            _sqlServer = sqlServer;
        }

        public List<SsrsExecution> SsrsExecutionList { get; set; } = new List<SsrsExecution>();
        public List<SsrsExecution> SsrsActivesList { get; set; } = new List<SsrsExecution>();
        public List<SsrsSubscription> SsrsSubscriptionList { get; set; } = new List<SsrsSubscription>();
        public bool HasRefreshedExecutions { get; private set; }

        /// <summary>
        /// Keeps the server's connection string but points InitialCatalog at ReportServer; the
        /// connection is returned open and the caller must dispose it.
        /// </summary>
        private SqlConnection Open()
        {
            var builder = new SqlConnectionStringBuilder(_sqlServer.ConnectionString) { InitialCatalog = "ReportServer" };
            var conn = new SqlConnection(builder.ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>The last day's executions and the reports running now.</summary>
        public void GetAllDatasets()
        {
            using (var conn = Open())
            {
                // Executions of the last 24 hours, newest first; RowCount is bracketed because
                // ROWCOUNT is a reserved word in T-SQL.
                SsrsExecutionList = conn.Query<SsrsExecution>(@"
select ItemPath, UserName, Format, Parameters, TimeStart, TimeEnd, TimeDataRetrieval, TimeProcessing, TimeRendering, Status, [RowCount]
from dbo.ExecutionLog3 where TimeStart >= dateadd(hour, -@hours, getdate()) order by TimeStart desc",
                    new { hours = 24 }, commandTimeout: _sqlServer.QueryTimeoutSeconds).ToList();
                SsrsActivesList = conn.Query<SsrsExecution>(@"
select r.RequestPath ItemPath, u.UserName, r.StartDate TimeStart, 'Running' Status
from dbo.RunningJobs r left join dbo.Users u on u.UserID = r.UserId",
                    commandTimeout: _sqlServer.QueryTimeoutSeconds).ToList();
            }

            // Subscriptions are read on a second connection; HasRefreshedExecutions turns true
            // only when both reads succeed.
            GetSubscriptions();
            HasRefreshedExecutions = true;
        }

        public void GetSubscriptions()
        {
            using (var conn = Open())
            {
                SsrsSubscriptionList = conn.Query<SsrsSubscription>(@"
select cast(s.SubscriptionID as nvarchar(36)) SubscriptionId, c.Path ReportPath, s.Description, u.UserName Owner, s.EventType,
 s.LastRunTime, s.LastStatus, s.MatchData, cast(s.Parameters as nvarchar(max)) Parameters
from dbo.Subscriptions s join dbo.Catalog c on c.ItemID = s.Report_OID left join dbo.Users u on u.UserID = s.OwnerID
order by c.Path", commandTimeout: _sqlServer.QueryTimeoutSeconds).ToList();
            }
        }
    }
}

namespace priteZaCommon.Model.Sql
{
    /// <summary>The files of one database; FileList starts with the database's files from the server's latest pass.</summary>
    public class Files
    {
        /// <summary>
        /// A null sqlDb or one without a parent server leaves FileList empty. Otherwise the
        /// matching files are copied once, under a lock on the server's own list, using
        /// case-sensitive name equality; later changes to that list do not reach FileList.
        /// </summary>
        public Files(SqlDb sqlDb)
        {
            SqlDb = sqlDb;
            var server = sqlDb?.ParentSqlServer;
            if (server != null)
            {
                lock (server.Files)
                    FileList.AddRange(server.Files.Where(f => f.DatabaseName == sqlDb.Name));
            }
        }

        public SqlDb SqlDb { get; }
        public List<File> FileList { get; } = new List<File>();
    }
}
