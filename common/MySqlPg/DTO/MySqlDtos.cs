/*
 * Data contracts that carry a MySQL or MariaDB server's state across serialization: one type holds
 * the snapshot after a refresh, the other the logged history over some days. Only members marked
 * DataMember travel. The history's lists start empty, so a reader can count or add to them without
 * a null check, while the snapshot's lists stay null until something sets them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using priteZaCommon.Model;
using priteZaCommon.Model.HostOs.Linux;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.MySqlServer;
using priteZaCommon.Model.Pg;

namespace priteZaCommon.DTO.MySql
{
    /// <summary>The service's snapshot of one MySQL/MariaDB server after a refresh.</summary>
    [DataContract]
    public class MySqlServerStatusResponse
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public bool IsConnected { get; set; }
        /// <summary>
        /// Holds the exception message when IsConnected is false; MySqlServer.RefreshData clears it
        /// to null after a successful sample.
        /// </summary>
        [DataMember] public string SqlConnectionErrorMessage { get; set; }
        [DataMember] public int RefreshInterval { get; set; }
        [DataMember] public List<Alert> CurrentAlerts { get; set; }
        [DataMember] public MySqlServerProperties Properties { get; set; }
        /// <summary>
        /// MySqlServer.GetPermissions builds a map like this with one entry per enum value, true
        /// where the login holds that global privilege.
        /// </summary>
        [DataMember] public Dictionary<MySqlServer.MySqlPermissionType, bool> PermissionsDic { get; set; }
        [DataMember] public MySqlSessions Sessions { get; set; }
        [DataMember] public List<InnoDbMetric> InnoDbMetricList { get; set; }
        [DataMember] public List<MySqlStatusVariable> StatusVariableList { get; set; }
        [DataMember] public List<MySqlSysDatabase> MySqlSysDatabaseList { get; set; }
        [DataMember] public MySqlServerMetrics Metrics { get; set; }
        [DataMember] public HostOsMetrics HostOsMetrics { get; set; }
        [DataMember] public List<LoggedSqlError> LoggedSqlErrors { get; set; }
    }

    /// <summary>What the history log holds for a MySQL/MariaDB server over the chosen days.</summary>
    [DataContract]
    public class MySqlHistory : HistoryDataBase
    {
        /// <summary>Each logged statement once; the sessions' SqlIndex points into it.</summary>
        [DataMember] public List<string> SqlStatementMasterList { get; set; } = new List<string>();
        [DataMember] public List<MySqlSession> ActiveQueriesList { get; set; } = new List<MySqlSession>();
        [DataMember] public List<MySqlSession> BlockingQueriesList { get; set; } = new List<MySqlSession>();
        /// <summary>
        /// MySqlServer.GetDeadlocks gives at most one entry per call, since it parses only the
        /// latest deadlock in the InnoDB status text.
        /// </summary>
        [DataMember] public List<MySqlDeadlock> DeadlockList { get; set; } = new List<MySqlDeadlock>();
    }
}
