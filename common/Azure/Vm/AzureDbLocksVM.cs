/*
 * Backs the locks view of one Azure database. LocksSql is a shared SELECT with no WHERE clause;
 * GetLocks appends a filter for the current database and for sessions other than its own, and the
 * session detail query appends a filter for one session. After each attempt, successful or not,
 * UpdateSubTitle summarises the last list as counts of locks, distinct sessions and blocked
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Azure;

namespace priteZaCommon.Vm.Azure
{
    /// <summary>
    /// The locks view of an Azure database: the locks held or requested in it, with their session
    /// and transaction (sys.dm_tran_locks). The service-mode subclass overrides GetLocks.
    /// </summary>
    public class AzureDbLocksVM : TreeViewItemVM
    {
        /// <summary>
        /// Ids are cast to text, so a missing blocker comes through as NULL. Object names come from
        /// the partition for PAGE, KEY, RID and HOBT locks, or straight from the entity id for
        /// OBJECT locks. trans_duration is the number of seconds since the transaction began.
        /// </summary>
        internal const string LocksSql = @"
SELECT CAST(l.request_session_id AS varchar(10)) AS session_id, DB_NAME(l.resource_database_id) AS name,
       l.resource_type, l.resource_description, l.request_mode, l.request_type, l.request_status, l.request_owner_type,
       i.name AS [index], CAST(r.blocking_session_id AS varchar(10)) AS blocking_session_id,
       CONVERT(varchar(30), at.transaction_begin_time, 120) AS transaction_begin_time,
       CAST(DATEDIFF(SECOND, at.transaction_begin_time, GETDATE()) AS varchar(20)) AS trans_duration,
       COALESCE(OBJECT_SCHEMA_NAME(p.object_id) + '.' + OBJECT_NAME(p.object_id),
                CASE WHEN l.resource_type = 'OBJECT' THEN OBJECT_SCHEMA_NAME(l.resource_associated_entity_id) + '.' + OBJECT_NAME(l.resource_associated_entity_id) END) AS object_name,
       s.login_name, s.host_name AS host, s.program_name
FROM sys.dm_tran_locks l
LEFT JOIN sys.partitions p ON p.hobt_id = l.resource_associated_entity_id AND l.resource_type IN ('PAGE', 'KEY', 'RID', 'HOBT')
LEFT JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
LEFT JOIN sys.dm_exec_sessions s ON s.session_id = l.request_session_id
LEFT JOIN sys.dm_exec_requests r ON r.session_id = l.request_session_id
LEFT JOIN sys.dm_tran_session_transactions st ON st.session_id = l.request_session_id
LEFT JOIN sys.dm_tran_active_transactions at ON at.transaction_id = st.transaction_id";

        private string _subTitleLabel;

        public AzureDbLocksVM(AzureDbVM azureDbVm) : base(null, false)
        {
            ParentAzureDbVM = azureDbVm;
            AzureDb = azureDbVm?.AzureDb;
        }

        public AzureDbVM ParentAzureDbVM { get; }
        public AzureDb AzureDb { get; }
        public bool HasRefreshed { get; set; }
        public List<SqlLock> ListLocks { get; set; } = new List<SqlLock>();

        public string SubTitleLabel
        {
            get => _subTitleLabel;
            set
            {
                if (_subTitleLabel == value) return;
                _subTitleLabel = value;
                OnPropertyChanged(nameof(SubTitleLabel));
            }
        }

        public virtual async Task<List<SqlLock>> GetLocks()
        {
            try
            {
                using (var conn = new SqlConnection(AzureDb.ConnectionString))
                {
                    await conn.OpenAsync();
                    // @@SPID excludes the connection running this query, so its own locks are
                    // never listed.
                    ListLocks = (await conn.QueryAsync<SqlLock>(LocksSql + " WHERE l.resource_database_id = DB_ID() AND l.request_session_id <> @@SPID",
                        commandTimeout: AzureDb.QueryTimeoutSeconds)).ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            // On failure ListLocks keeps the previous result, and the subtitle is recomputed from
            // it.
            HasRefreshed = true;
            UpdateSubTitle();
            return ListLocks;
        }

        /// <summary>"N locks, M sessions, B blocked" (or nothing before the first refresh).</summary>
        public void UpdateSubTitle()
        {
            if (!HasRefreshed || ListLocks == null)
            {
                SubTitleLabel = "";
                return;
            }
            // For example, locks held by sessions 51, 51 and 52, where 52 is blocked by 51, give
            // "3 locks, 2 sessions, 1 blocked". A blocker that is empty or "0" does not count as
            // blocked.
            int sessions = ListLocks.Select(x => x.session_id).Distinct().Count();
            int blocked = ListLocks.Where(x => !string.IsNullOrEmpty(x.blocking_session_id) && x.blocking_session_id != "0")
                .Select(x => x.session_id).Distinct().Count();
            SubTitleLabel = ListLocks.Count + " locks, " + sessions + " sessions, " + blocked + " blocked";
        }
    }
}
