using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Linq;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// A session request in its shortest form (ids, blocker, database, status), sent when full
    /// session details are not wanted.
    /// </summary>
    [DataContract]
    public class BasicRequest
    {
        [DataMember] public int SId { get; set; }
        [DataMember] public int RId { get; set; }
        [DataMember] public string BlId { get; set; }
        [DataMember] public string Db { get; set; }
        [DataMember] public string St { get; set; }
    }

    /// <summary>
    /// One operating system process on the monitored host.
    /// </summary>
    [DataContract]
    public class ServerProcess
    {
        [DataMember] public int ProcessId { get; set; }
        [DataMember] public string ProcessName { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public float CpuPc { get; set; }
        [DataMember] public long PhysicalMemorySize { get; set; }
        [DataMember] public long VirtualMemorySize { get; set; }
    }

    /// <summary>
    /// The background service's settings, edited by the settings pages and saved as a whole.
    /// </summary>
    [DataContract]
    public class ServiceOptions
    {
        [DataMember] public string AdminPw { get; set; }
        [DataMember] public string ReaderPw { get; set; }
        [DataMember] public bool RequireExplicitGroupMembership { get; set; }
        [DataMember] public string LogFolder { get; set; }
        [DataMember] public int LogExePlanThresholdSeconds { get; set; }
        [DataMember] public int TotalLogsMaxSizeMb { get; set; }
        [DataMember] public string EmailFrom { get; set; }
        [DataMember] public string SmtpServer { get; set; }
        [DataMember] public string SmtpPort { get; set; }
        [DataMember] public string SmtpUser { get; set; }
        [DataMember] public string SmtpPassword { get; set; }
        [DataMember] public string SmtpTo { get; set; }
        [DataMember] public string SmtpCc { get; set; }
        [DataMember] public bool EnableSsl { get; set; }
        [DataMember] public string SendGridKey { get; set; }
        [DataMember] public bool GroupAlertsEmail { get; set; }
        [DataMember] public string SlackChannel { get; set; }
        [DataMember] public string SlackUserName { get; set; }
        [DataMember] public string SlackUrl { get; set; }
        [DataMember] public bool SlackIncludeMinor { get; set; }
        [DataMember] public bool SlackSendSummary { get; set; }
        [DataMember] public string TeamsMajorAlertWebHookUrl { get; set; }
        [DataMember] public string TeamsMinorAlertWebHookUrl { get; set; }
        [DataMember] public string PagerDutyIntegrationKey { get; set; }
        [DataMember] public string JiraServerUrl { get; set; }
        [DataMember] public string JiraProject { get; set; }
        [DataMember] public string JiraUser { get; set; }
        [DataMember] public string JiraKey { get; set; }
        [DataMember] public string JiraIssueType { get; set; }
        [DataMember] public bool JiraAutoComplete { get; set; }
        [DataMember] public string WebProxyUrl { get; set; }
        [DataMember] public string WebProxyUserName { get; set; }
        [DataMember] public string WebProxyPassword { get; set; }
        [DataMember] public string AWSKey { get; set; }
        [DataMember] public string AWSSecretHash { get; set; }
        [DataMember] public string AWSRegion { get; set; }
        [DataMember] public string AzureTenantId { get; set; }
        [DataMember] public string AzureClientId { get; set; }
        [DataMember] public string AzureClientSecretHash { get; set; }
        [DataMember] public string AzureRegion { get; set; }
    }

    [DataContract]
    public class ServerGroup
    {
        [DataMember] public int? id { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string description { get; set; }
    }

    /// <summary>
    /// The membership of one instance in a server group.
    /// </summary>
    [DataContract]
    public class ServerGroupInstance
    {
        [DataMember] public int groupid { get; set; }
        [DataMember] public string groupname { get; set; }
        [DataMember] public string instancename { get; set; }
    }

    [DataContract]
    public class ServerGroupUser
    {
        [DataMember] public int servergroupid { get; set; }
        [DataMember] public string username { get; set; }
    }

    /// <summary>
    /// A monitored instance as stored by the service; type is the InstanceType name.
    /// </summary>
    [DataContract]
    public class ServerInstance
    {
        [DataMember] public int id { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string type { get; set; }
    }

    /// <summary>
    /// The servers file. It crosses the service as text, since XElement is not a data contract.
    /// </summary>
    [DataContract]
    public class ServersMeta
    {
        [DataMember]
        private string ServersXml { get; set; }

        public XElement ServersXMLFile
        {
            get => string.IsNullOrEmpty(ServersXml) ? null : XElement.Parse(ServersXml);
            set => ServersXml = value?.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// The result of a service call: whether it succeeded, the failure's message, and the data.
    /// </summary>
    [DataContract]
    public class ServiceResponse<T>
    {
        [DataMember] public bool Succeeded { get; set; }
        [DataMember] public string StatusMessage { get; set; }
        [DataMember] public T Data { get; set; }
    }

    /// <summary>
    /// The tables of one database, with their schemas and partitions.
    /// </summary>
    [DataContract]
    public class TablesResponse
    {
        [DataMember] public List<Table> TableList { get; set; }
        [DataMember] public List<TableSchema> TableSchemas { get; set; }
        [DataMember] public List<Partition> TablesPartitionList { get; set; }
    }

    /// <summary>
    /// One SQL Server error log file: its archive number (0 is the current log) and its date.
    /// </summary>
    [DataContract]
    public class ErrorLogFile
    {
        [DataMember] public string Archive { get; set; }
        [DataMember] public string Date { get; set; }
    }

    [DataContract]
    public class ErrorLogRequest
    {
        [DataMember] public string ServerName { get; set; }
        [DataMember] public string SearchString { get; set; }
        [DataMember] public int ArchiveNumber { get; set; }
        [DataMember] public bool SuppressDlls { get; set; }
    }

    [DataContract]
    public class ErrorLogResponse
    {
        [DataMember] public List<ErrorLogEntry> Errors { get; set; } = new List<ErrorLogEntry>();
        [DataMember] public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Base of the logged history of one instance over the loaded time range.
    /// </summary>
    [DataContract]
    public class HistoryDataBase
    {
        [DataMember] public InstanceType InstanceType { get; set; }
        [DataMember] public DateTime LoadedStartTime { get; set; }
        [DataMember] public DateTime LoadedEndTime { get; set; }
        [DataMember] public List<KeyValuePair<DateTime, double>> ListAllConnections { get; set; } = new List<KeyValuePair<DateTime, double>>();

        /// <summary>
        /// Every metric series of the history, used to find the range the data covers.
        /// </summary>
        [DataMember] public List<List<KeyValuePair<DateTime, double>>> MetricsMasterList { get; set; } = new List<List<KeyValuePair<DateTime, double>>>();

        /// <summary>
        /// The sessions seen running at each logged minute, and those of them that were blocked.
        /// (Their contract names differ from the member names, so the MySQL and PostgreSQL histories
        /// can declare their own lists of these names.)
        /// </summary>
        [DataMember(Name = "ActiveQueries")] public List<BlockingQuery> ActiveQueriesList { get; set; } = new List<BlockingQuery>();
        [DataMember(Name = "BlockingQueries")] public List<BlockingQuery> BlockingQueriesList { get; set; } = new List<BlockingQuery>();
    }

    /// <summary>
    /// The background service's licence: a demo licence ends at DemoExpiryDt, a full one at
    /// LicenseExpiryDt (DateTime.MinValue when it does not expire).
    /// </summary>
    [DataContract]
    public class PriteZaServerStatus
    {
        [DataMember] public bool IsDemoLicense { get; set; }
        [DataMember] public DateTime DemoExpiryDt { get; set; }
        [DataMember] public DateTime LicenseExpiryDt { get; set; }
    }

    /// <summary>
    /// Whether the service holds a licence for one monitored server.
    /// </summary>
    [DataContract]
    public class ServerLicenseState
    {
        [DataMember] public string ServerName { get; set; }
        [DataMember] public InstanceType InstanceType { get; set; }
        [DataMember] public bool IsLicensed { get; set; }
    }
}

namespace priteZaCommon
{
    /// <summary>
    /// A database and whether it is included in monitoring.
    /// </summary>
    public class DbIgnore
    {
        public string Name { get; set; }
        public bool IsIncluded { get; set; }
    }
}
