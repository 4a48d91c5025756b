/*
 * Shows the locks currently held in one database as a tree node. The constructor builds the lock
 * query in local mode and creates an empty table and list. In service mode Refresh asks the
 * service for the lock list. Locally, when the parent server has view-server-state permission,
 * Refresh runs the query, loads LocksDt, maps each row by column position into SqlLock, and writes
 * a subtitle stamped with the sample time. IsRefreshing stops overlapping refreshes and raises
 * change notifications for the view.
 */
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using System;
using System.Data;
using System.Threading.Tasks;

namespace quateRo.ViewModel.Sql
{
    public class SqlDbLocksVM : TreeViewItemVM
    {
        /// <summary>
        /// Each Refresh replaces this list with a new one instead of clearing it, so a reference
        /// taken earlier keeps the previous sample.
        /// </summary>
        public System.Collections.Generic.List<SqlLock> ListLocks;
        private string _controlTitle;
        private string _queryLocks;
        private string _subTitleLabel;
        /// <summary>
        /// Set for the length of a Refresh so that a second call returns at once instead of running
        /// alongside it.
        /// </summary>
        private bool _isRefreshing =false;

        public string SubTitleLabel
        {
            get => _subTitleLabel;
            set
            {
                if (_subTitleLabel == value)
                {
                    return;
                }
                _subTitleLabel = value;
                OnPropertyChanged(nameof(SubTitleLabel));
            }
        }
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                if (_isRefreshing == value)
                {
                    return;
                }
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }
        /// <summary>
        /// This is fixed at construction as the database name followed by " &gt; Locks".
        /// </summary>
        public string ControlTitle => _controlTitle;

        public DataTable LocksDt { get; set; }
        public SqlDb SqlDbModel;
        /// <summary>
        /// This is set only on the local path, once the query result has loaded.
        /// </summary>
        public bool HasRefreshed = false;

        /// <summary>
        /// The base receives the lock icon, its greyed variant and the lite-mode flag.
        /// </summary>
        public SqlDbLocksVM(SqlDb sqlDb) : base(null, true, @"Images\lock.png", @"Images\Greyed\lock_grey.png", App.IsLiteModeEnabled)
        {
            SqlDbModel = sqlDb;
            _controlTitle = sqlDb.Name + " > Locks";
            SubTitleLabel = "";

            // SqlDbModel must be assigned first, because the query text embeds the database name.
            PopulateSqlQueries();

            LocksDt = new DataTable();
            ListLocks = new System.Collections.Generic.List<SqlLock>();
        }

        /// <summary>
        /// The elapsed time is recorded after the finally block, so failed refreshes are timed as
        /// well, but calls skipped as busy are not.
        /// </summary>
        public async Task Refresh()
        {
            if (IsRefreshing)
            {
                return;
            }
            IsRefreshing = true;
            var st = DateTime.Now;
            try
            {
                SubTitleLabel = "";
                // The list is reset before branching, so after an exception, or without
                // permission, it stays empty.
                ListLocks = new System.Collections.Generic.List<SqlLock>();
                if (App.IsConnectedToPriteZaService)
                {
                    // The service call runs on a thread-pool thread so the UI does not wait on it.
                    // The service looks the locks up by server name and database name.
                    var returnedLocks = await Task.Run(() => App.PriteZaServerProxy.Service.RequestSqlLocks(SqlDbModel.ParentSqlServer.Name, SqlDbModel.Name));

                    ListLocks = returnedLocks;
                    SubTitleLabel = $"{ListLocks.Count} locks on Database (sampled at {DateTime.Now})";
                }
                else
                {
                    // Without view-server-state permission nothing is queried: the subtitle stays
                    // empty, the list stays empty and HasRefreshed is unchanged.
                    if (SqlDbModel.ParentSqlServer.HasViewServerState)
                    {
                        LocksDt.Clear();
                        // The table is cleared first, so rows from the last sample do not pile up
                        // under the new ones.
                        LocksDt.Load(SqlDataAccess.GetDataReader(_queryLocks, SqlDbModel.ConnectionString));
                        HasRefreshed = true;

                        if (LocksDt.Rows.Count > 0)
                        {
                            foreach (DataRow dr in LocksDt.Rows)
                            {
                                // Columns are read by position, so they must follow the SELECT
                                // order in PopulateSqlQueries. For example, dr[9] is
                                // blocking_session_id and dr[11] is the duration in seconds.
                                // DBNull values become empty strings.
                                SqlLock sqlLock = new SqlLock
                                {
                                    session_id = dr[0].ToString(),
                                    login_name = dr[1].ToString(),
                                    resource_type = dr[2].ToString(),
                                    resource_description = dr[3].ToString(),
                                    request_mode = dr[4].ToString(),
                                    request_type = dr[5].ToString(),
                                    request_status = dr[6].ToString(),
                                    request_owner_type = dr[7].ToString(),
                                    name = dr[8].ToString(),
                                    blocking_session_id = dr[9].ToString(),
                                    transaction_begin_time = dr[10].ToString(),
                                    trans_duration = dr[11].ToString(),
                                    object_name = dr[12].ToString(),
                                    index = dr[13].ToString(),
                                    host = dr[14].ToString(),
                                    program_name = dr[15].ToString()
                                };
                                ListLocks.Add(sqlLock);
                            }

                            if (LocksDt.Rows.Count > 3000)
                            {
                                SubTitleLabel = $"Top 3000 of {LocksDt.Rows.Count} locks (sampled at {DateTime.Now})";
                            }
                            else
                            {
                                SubTitleLabel = $"{LocksDt.Rows.Count} locks on Database (sampled at {DateTime.Now})";
                            }
                        }
                        else
                        {
                            SubTitleLabel = $"No locks on Database (sampled at {DateTime.Now})";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            finally
            {
                IsRefreshing = false;
            }
            // This records the elapsed time since the start under "RefreshSqlLocks".
            App.AddOperationTime("RefreshSqlLocks", st);
        }

        /// <summary>
        /// In service mode _queryLocks is left null, because the service runs its own query.
        /// </summary>
        void PopulateSqlQueries()
        {
            if (App.IsConnectedToPriteZaService)
            {
                return;
            }
            
            // Closing brackets in the name are doubled, so a database named a]b becomes [a]]b].
            // USE makes DB_ID() below refer to this database. READ UNCOMMITTED reads the DMVs
            // without taking shared locks. LOCK_TIMEOUT 60000 waits at most 60 seconds for a lock.
            _queryLocks = $@" USE [{SqlDbModel.Name?.Replace("]", "]]")}]
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
            SET LOCK_TIMEOUT 60000 ";

            // The inner join to sessions keeps only locks with a live session. Waiting tasks
            // supply the blocking session. The active transaction supplies the begin time and the
            // duration in seconds. The object name comes straight from OBJECT locks, or through
            // partitions for PAGE, KEY, HOBT and RID locks, which also give the index name. The
            // query's own session and shared (S) locks are excluded.
            _queryLocks = _queryLocks + @"
                 SELECT TOP 3000 
                   es.session_id 
                  ,es.login_name  
                  ,tl.resource_type 
                  ,LEFT(tl.resource_description, 50) AS [resource_description]
                  ,tl.request_mode 
                  ,tl.request_type 
                  ,tl.request_status 
                  ,tl.request_owner_type 
                  ,tat.[name] 
                  ,wt.blocking_session_id 
                  ,tat.transaction_begin_time  
                  ,DATEDIFF(ss, tat.transaction_begin_time, GETDATE()) AS [trans_duration]
                  ,COALESCE(obj.name, parobj.name) AS object_name
                  ,paridx.name AS [index]
                  ,es.host_name AS [host] 
                  ,es.program_name 
            FROM sys.dm_tran_locks AS tl 
	            LEFT JOIN sys.dm_os_waiting_tasks as wt 
		            ON tl.lock_owner_address = wt.resource_address
                 INNER JOIN sys.dm_exec_sessions AS es 
                     ON tl.request_session_id = es.session_id 
                 LEFT JOIN sys.dm_tran_active_transactions AS tat 
                     ON tl.request_owner_id = tat.transaction_id 
                        AND tl.request_owner_type = 'TRANSACTION' 
                 LEFT JOIN sys.objects AS obj 
                     ON tl.resource_associated_entity_id = obj.object_id 
                        AND tl.resource_type = 'OBJECT' 
                 LEFT JOIN sys.partitions AS par 
                     ON tl.resource_associated_entity_id = par.hobt_id 
                        AND tl.resource_type IN ('PAGE', 'KEY', 'HOBT', 'RID') 
                 LEFT JOIN sys.objects AS parobj 
                     ON par.object_id = parobj.object_id 
                 LEFT JOIN sys.indexes AS paridx 
                     ON par.object_id = paridx.object_id 
                        AND par.index_id = paridx.index_id 
            WHERE tl.resource_database_id  = DB_ID() 
                  AND es.session_id <> @@spid 
                  AND tl.request_mode <> 'S' 
            ORDER BY object_name
                    ,tl.resource_type 
                    ,tl.request_mode 
                    ,tl.request_type 
                    ,tl.request_status 
                    ";
        }
    }
}
