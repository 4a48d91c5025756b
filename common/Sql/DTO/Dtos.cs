/*
 * Data contracts for SQL Server Agent job history, running jobs, report server executions and
 * subscriptions, transaction log rows, session plans and connection details. Only members marked
 * DataMember are serialized. The derived and statistics properties on the job types are computed
 * or set after an object arrives. The KnownType attributes on the base class let a serializer that
 * expects AgentJobExecutionBase accept either subclass in its place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using priteZaCommon.Model;

namespace priteZaCommon.DTO
{
    /// <summary>Fields shared by a job run and by one of its steps (msdb.dbo.sysjobhistory).</summary>
    [DataContract]
    [KnownType(typeof(AgentJobExecution))]
    [KnownType(typeof(AgentJobStepExecution))]
    public class AgentJobExecutionBase
    {
        [DataMember] public string UniqueId { get; set; }
        [DataMember] public string JobId { get; set; }
        [DataMember] public string JobName { get; set; }
        [DataMember] public int StepId { get; set; }
        [DataMember] public string RunStatus { get; set; }
        [DataMember] public DateTime RunDate { get; set; }
        [DataMember] public int Seconds { get; set; }
        [DataMember] public string Message { get; set; }

        /// <summary>
        /// The end time is derived, not read. For example, RunDate 10:00:00 with Seconds 125 gives
        /// 10:02:05. It is recomputed from the two DataMembers after deserialization.
        /// </summary>
        public DateTime RunEndDate => RunDate.AddSeconds(Seconds);
        /// <summary>
        /// Seconds 3725 becomes a TimeSpan of 01:02:05.
        /// </summary>
        public TimeSpan DurationTimeSpan => TimeSpan.FromSeconds(Seconds);

        /// <summary>Set by Agent.GetStepAverages from the runs being compared.</summary>
        public TimeSpan AvgDuration { get; set; }
        /// <summary>
        /// Like AvgDuration, these statistics and PcOfAvg are not DataMembers. They are not
        /// serialized and read as zero on a deserialized object until set again.
        /// </summary>
        public TimeSpan MinDuration { get; set; }
        public TimeSpan MaxDuration { get; set; }
        public double PcOfAvg { get; set; }
    }

    /// <summary>A run of a job (the step 0 row of sysjobhistory) with its steps.</summary>
    [DataContract]
    public class AgentJobExecution : AgentJobExecutionBase
    {
        [DataMember] public int Retries { get; set; }
        [DataMember] public string OpEmailed { get; set; }
        [DataMember] public string OpNetSent { get; set; }
        [DataMember] public string OpPaged { get; set; }
        /// <summary>
        /// Starts as an empty list only for objects built with new. DataContractSerializer skips
        /// constructors and initializers, so if a payload lacks Steps, the list stays null.
        /// </summary>
        [DataMember] public List<AgentJobStepExecution> Steps { get; set; } = new List<AgentJobStepExecution>();
    }

    /// <summary>
    /// One step's row within a job run. Its inherited StepId identifies the step, and the run's
    /// AgentJobExecution keeps these rows in Steps.
    /// </summary>
    [DataContract]
    public class AgentJobStepExecution : AgentJobExecutionBase
    {
        [DataMember] public string StepName { get; set; }
        [DataMember] public string SubSystem { get; set; }
        [DataMember] public string Command { get; set; }
    }

    /// <summary>A job that is running now, at the step it is executing.</summary>
    [DataContract]
    public class ActiveAgentJob
    {
        [DataMember] public string JobId { get; set; }
        [DataMember] public string JobName { get; set; }
        /// <summary>
        /// Unlike a history row, there are no Seconds or status, only the moment the run began.
        /// </summary>
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public int StepId { get; set; }
        [DataMember] public string StepName { get; set; }
        [DataMember] public string SubSystem { get; set; }
        [DataMember] public string Command { get; set; }
    }

    /// <summary>A report execution from the report server's ExecutionLog3 view.</summary>
    [DataContract]
    public class SsrsExecution
    {
        [DataMember] public string ItemPath { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public string Format { get; set; }
        [DataMember] public string Parameters { get; set; }
        [DataMember] public DateTime TimeStart { get; set; }
        /// <summary>
        /// Nullable, so a row without an end time maps to null instead of a default date.
        /// </summary>
        [DataMember] public DateTime? TimeEnd { get; set; }
        [DataMember] public int TimeDataRetrieval { get; set; }
        [DataMember] public int TimeProcessing { get; set; }
        [DataMember] public int TimeRendering { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public long RowCount { get; set; }
    }

    /// <summary>
    /// A report server subscription. LastRunTime is nullable, so a missing last run maps to null.
    /// </summary>
    [DataContract]
    public class SsrsSubscription
    {
        [DataMember] public string SubscriptionId { get; set; }
        [DataMember] public string ReportPath { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Owner { get; set; }
        [DataMember] public string EventType { get; set; }
        [DataMember] public DateTime? LastRunTime { get; set; }
        [DataMember] public string LastStatus { get; set; }
        [DataMember] public string MatchData { get; set; }
        [DataMember] public string Parameters { get; set; }
    }

    /// <summary>A row of fn_dblog for the transaction log view.</summary>
    [DataContract]
    public class TranLogEntry
    {
        /// <summary>
        /// Every member is a string, so LSNs, times and spids stay in the server's text form. They
        /// are not parsed or compared as numbers here.
        /// </summary>
        [DataMember] public string current_lsn { get; set; }
        [DataMember] public string previous_lsn { get; set; }
        [DataMember] public string operation { get; set; }
        [DataMember] public string transaction_name { get; set; }
        [DataMember] public string begin_time { get; set; }
        [DataMember] public string spid { get; set; }
    }

    /// <summary>A logged execution plan of one session.</summary>
    [DataContract]
    public class SessionExePlan
    {
        [DataMember] public string Spid { get; set; }
        [DataMember] public string ExePlan { get; set; }
    }

    /// <summary>Server, database and credentials of one connection.</summary>
    [DataContract]
    public class ConnectionInfo
    {
        [DataMember] public string Server { get; set; }
        [DataMember] public string Database { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public string Password { get; set; }
    }

    /// <summary>
    /// Carries fragmentation index rows for a database schema. Indexes has no initializer, so it is
    /// null until whoever raises the event sets it.
    /// </summary>
    public class GotDbSchemaArgs : EventArgs
    {
        public List<FragmentIndex> Indexes { get; set; }
    }
}
