/*
 * Data contracts for a PostgreSQL server: a snapshot after one refresh, and its history over
 * chosen days. The history also filters itself for display. Each Display method copies a subset of
 * ActiveQueriesList into DisplayedQueriesList, and each count property uses the same test as its
 * Display method, so a count equals the length of the list that method builds.
 * DisplayedQueriesList has no DataMember, so it is not carried with the history and is filled only
 * by a Display call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using priteZaCommon.Model;
using priteZaCommon.Model.HostOs.Linux;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Pg.PgServer;

namespace priteZaCommon.DTO.Pg
{
    /// <summary>The service's snapshot of one PostgreSQL server after a refresh.</summary>
    [DataContract]
    public class PgServerStatusResponse
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public bool IsConnected { get; set; }
        [DataMember] public int RefreshInterval { get; set; }
        [DataMember] public List<Alert> CurrentAlerts { get; set; }
        [DataMember] public PgServerProperties Properties { get; set; }
        [DataMember] public PgServerMetrics Metrics { get; set; }
        [DataMember] public List<PgStatActivity> PgStatActivityList { get; set; }
        [DataMember] public List<PgStatDatabase> PgStatDatabaseList { get; set; }
        [DataMember] public List<PgStatIo> PgStatIoList { get; set; }
        [DataMember] public PgRoleDto PgRoleDto { get; set; }
        [DataMember] public bool HasPgStatStatements { get; set; }
        [DataMember] public bool HasPgShowPlans { get; set; }
        [DataMember] public List<PgExtension> PgExtensions { get; set; }
        [DataMember] public List<PgStatReplication> PgStatReplicationList { get; set; }
        [DataMember] public PgBufferCacheSummary PgBufferCacheSummary { get; set; }
        [DataMember] public List<PgStatProgressVacuum> PgStatProgressVacuumList { get; set; }
        [DataMember] public List<PgWaitTypeByPid> PgWaitTypeByPidList { get; set; }
        [DataMember] public HostOsMetrics HostOsMetrics { get; set; }
        [DataMember] public List<LoggedSqlError> LoggedSqlErrors { get; set; }
    }

    /// <summary>What the history log holds for a PostgreSQL server over the chosen days.</summary>
    [DataContract]
    public class PgHistory : HistoryDataBase
    {
        /// <summary>Each logged statement once; the sessions' SqlIndex points into it.</summary>
        [DataMember] public List<string> SqlStatementMasterList { get; set; } = new List<string>();
        [DataMember] public List<PgStatActivity> ActiveQueriesList { get; set; } = new List<PgStatActivity>();
        [DataMember] public List<PgStatActivity> BlockingQueriesList { get; set; } = new List<PgStatActivity>();

        /// <summary>The sessions the history view shows, after the last Display* filter.</summary>
        public List<PgStatActivity> DisplayedQueriesList { get; private set; } = new List<PgStatActivity>();

        /// <summary>
        /// Counts every active-query row, the same rows DisplayAllSessions shows.
        /// </summary>
        public int AllSessionsCount => ActiveQueriesList.Count;
        /// <summary>
        /// A session counts as blocking when its blockedspids text is neither null nor empty; rows
        /// with blockedspids "12" and "" give a count of 1.
        /// </summary>
        public int BlockingSessionsCount => ActiveQueriesList.Count(x => !string.IsNullOrEmpty(x.blockedspids));
        /// <summary>
        /// A blocking_pid of zero stands for no blocker. A row can be both blocked and blocking,
        /// and then it counts in both totals.
        /// </summary>
        public int BlockedSessionsCount => ActiveQueriesList.Count(x => x.blocking_pid != 0);

        public void DisplayAllSessions()
        {
            // ToList copies, so later changes to ActiveQueriesList do not show here until the next
            // Display call.
            DisplayedQueriesList = ActiveQueriesList.ToList();
        }

        public void DisplayBlockingSessions()
        {
            // Same test as BlockingSessionsCount, so the list length matches that count.
            DisplayedQueriesList = ActiveQueriesList.Where(x => !string.IsNullOrEmpty(x.blockedspids)).ToList();
        }

        public void DisplayBlockedSessions()
        {
            // Same test as BlockedSessionsCount, so the list length matches that count.
            DisplayedQueriesList = ActiveQueriesList.Where(x => x.blocking_pid != 0).ToList();
        }
    }
}
