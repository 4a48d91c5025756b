/*
 * Holds the serializable rows and the tree-node view models below a SQL Server node. The Databases
 * summary merges the model's databases with the backup history into a bindable list that it
 * updates in place. The default-trace node finds the running trace file once, then queries it for
 * one category of event classes per Refresh call. The deadlocks node copies the server's known
 * deadlocks into its collection after each server pass, skipping those already shown. These view
 * models read from the SqlServer and SqlDb models and raise PropertyChanged after changing state.
 * SQL access uses Dapper on short-lived connections built from the parent server's connection
 * string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.DTO.Sql
{
    /// <summary>One database's summary row (size, log, activity, last backup).</summary>
    [DataContract]
    public class SqlDbMetaData
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public string RecoveryModel { get; set; }
        [DataMember] public int Connections { get; set; }
        /// <summary>
        /// Taken from the database's StorageSize.
        /// </summary>
        [DataMember] public double SizeMb { get; set; }
        [DataMember] public double LogMb { get; set; }
        [DataMember] public double LogUsedPc { get; set; }
        /// <summary>
        /// The database's file reads plus file writes.
        /// </summary>
        [DataMember] public double IOChange { get; set; }
        /// <summary>
        /// The sum of index seeks, scans, lookups and updates.
        /// </summary>
        [DataMember] public double IndexChange { get; set; }
        [DataMember] public double TransactionsSec { get; set; }
        /// <summary>
        /// The latest finish_date among the server's backup rows with this database's name. It is
        /// null when there is none.
        /// </summary>
        [DataMember] public DateTime? LastFullBackup { get; set; }
    }

    /// <summary>A row of the default trace (fn_trace_gettable).</summary>
    [DataContract]
    public class DefaultTraceEvent
    {
        /// <summary>
        /// The property names match the column aliases in ReadTrace's query, which is how Dapper
        /// maps each row.
        /// </summary>
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public string EventName { get; set; }
        [DataMember] public string DatabaseName { get; set; }
        [DataMember] public string ObjectName { get; set; }
        [DataMember] public string LoginName { get; set; }
        [DataMember] public string HostName { get; set; }
        [DataMember] public string ApplicationName { get; set; }
        [DataMember] public string TextData { get; set; }
        /// <summary>
        /// The query turns a null Duration into 0, so this never needs to be nullable.
        /// </summary>
        [DataMember] public long Duration { get; set; }
        [DataMember] public string FileName { get; set; }
    }
}

namespace priteZaCommon.Vm.Sql
{
    /// <summary>Tree node of one database; the view binds to its SqlDb's figures.</summary>
    public class SqlDbVM : TreeViewItemVM
    {
        /// <summary>
        /// With nothing set, UpdatePeriod is 0 and IsService is false.
        /// </summary>
        public SqlDbVM()
        {
        }

        /// <summary>
        /// Stores both references but does not subscribe to any SqlDb event.
        /// </summary>
        public SqlDbVM(SqlDb sqlDb, SqlServerVM parentSqlServerVM) : base(parentSqlServerVM, true)
        {
            SqlDb = sqlDb;
            ParentSqlServerVM = parentSqlServerVM;
        }

        public SqlDb SqlDb { get; set; }
        public SqlServerVM ParentSqlServerVM { get; set; }
        public SqlDbIndexesVM IndexesVM { get; set; }
        public bool CurrentlyDatabound { get; set; }
        public bool DisplayExecutionsLabels { get; set; }
        public bool DisplayExecutionsSql2005Text { get; set; }

        /// <summary>Seconds between refreshes of the data shown; 0 while the server is stopped.</summary>
        public int UpdatePeriod => ParentSqlServerVM == null || ParentSqlServerVM.IsStoppedByUser ? 0 : ParentSqlServerVM.RefreshIntervalSecs;

        /// <summary>True when the server's data comes from the service rather than from direct collection.</summary>
        public bool IsService => ParentSqlServerVM?.ServerModel != null && !ParentSqlServerVM.ServerModel.CollectsDirectly;

        /// <summary>SQL Server 2005 keeps no trigger statistics, so its executions are procedures only.</summary>
        public void SetLabels()
        {
            // A ProductYear of 0 (unknown, or no parent server) keeps the flag off. A year of 2005
            // turns it on and 2008 leaves it off.
            var year = SqlDb?.ParentSqlServer?.ProductYear ?? 0;
            DisplayExecutionsSql2005Text = year > 0 && year <= 2005;
            OnPropertyChanged(nameof(DisplayExecutionsSql2005Text));
            // DisplayExecutionsLabels is not changed here; only its change notification is raised.
            OnPropertyChanged(nameof(DisplayExecutionsLabels));
        }

        protected virtual void SqlDbDataRefreshed(object sender, EventArgs e)
        {
            // Nodes that are not selected skip the update, so only the database on screen is
            // rebound.
            if (IsSelected)
                UpdateCollections();
        }

        /// <summary>Raises change notification for the model the view binds to.</summary>
        public virtual void UpdateCollections()
        {
            OnPropertyChanged(nameof(SqlDb));
        }

        public override void Dispose()
        {
            // Removing a handler that was never added leaves the event unchanged.
            if (SqlDb != null)
                SqlDb.DataRefreshed -= SqlDbDataRefreshed;
            base.Dispose();
        }
    }

    /// <summary>The "Databases" node of a server: one summary row per database.</summary>
    public class SqlDbSummaryVM : TreeViewItemVM
    {
        private bool _showSysDbs = true;
        private string _showSysDbsText;

        public SqlDbSummaryVM()
        {
        }

        public SqlDbSummaryVM(SqlServerVM sqlServerVM) : base(sqlServerVM, true)
        {
            SqlServerVM = sqlServerVM;
            // The model is captured once. If the server node is given a new ServerModel later,
            // this property still holds the old one.
            SqlServer = sqlServerVM?.ServerModel;
        }

        public SqlServerVM SqlServerVM { get; set; }
        public SqlServer SqlServer { get; set; }
        public AsyncObservableCollection<SqlDbMetaData> DbMetaDataList { get; } = new AsyncObservableCollection<SqlDbMetaData>();

        public bool ShowSysDbs
        {
            get => _showSysDbs;
            set
            {
                // Changing this does not rebuild the list; the next UpdateCollections applies it.
                _showSysDbs = value;
                OnPropertyChanged(nameof(ShowSysDbs));
            }
        }

        public string ShowSysDbsText
        {
            get => _showSysDbsText;
            set
            {
                _showSysDbsText = value;
                OnPropertyChanged(nameof(ShowSysDbsText));
            }
        }

        /// <summary>
        /// Compared with lower-cased database names, so matching ignores case.
        /// </summary>
        private static readonly string[] SystemDbs = { "master", "model", "msdb", "tempdb" };

        /// <summary>Rebuilds DbMetaDataList from the server's databases (system ones only when ShowSysDbs).</summary>
        public virtual void UpdateCollections()
        {
            var server = SqlServer;
            if (server == null)
                return;
            List<SqlDb> dbs;
            // Copies the collection under lock, so the model can change its list while this method
            // works on the copy.
            lock (server.ChildSqlDbs)
                dbs = server.ChildSqlDbs.ToList();
            Dictionary<string, DateTime?> lastBackups;
            lock (server.Backups)
                lastBackups = server.Backups.Rows.Cast<DataRow>().GroupBy(r => r["name"] as string ?? "")
                    .ToDictionary(g => g.Key, g => g.Where(r => !r.IsNull("finish_date")).Select(r => (DateTime?)(DateTime)r["finish_date"]).Max());
            // Existing rows are matched by name and updated in place, so bound row objects keep
            // their identity. Databases not yet in the list are appended.
            foreach (var db in dbs.Where(d => ShowSysDbs || !SystemDbs.Contains(d.Name.ToLower())))
            {
                var meta = DbMetaDataList.FirstOrDefault(x => x.Name == db.Name);
                if (meta == null)
                {
                    meta = new SqlDbMetaData { Name = db.Name };
                    DbMetaDataList.Add(meta);
                }

                meta.State = db.PropStateDesc;
                meta.RecoveryModel = db.RecoveryModel;
                meta.Connections = db.AllProcessesCount;
                meta.SizeMb = db.StorageSize;
                // Log size in KB divided by 1024 gives MB.
                meta.LogMb = db.LogFilesSizeKb / 1024;
                meta.LogUsedPc = db.PercentLogUsed;
                meta.IOChange = db.FileReads + db.FileWrites;
                meta.IndexChange = db.IndexSeeks + db.IndexScans + db.IndexLookups + db.IndexUpdates;
                meta.TransactionsSec = db.TransactionsSec;
                // The lookup uses the dictionary's default comparer, so the backup row name must
                // match the database name exactly, including case.
                meta.LastFullBackup = lastBackups.TryGetValue(db.Name, out var b) ? b : null;
            }

            // Drops rows whose database is no longer on the server, and system rows while
            // ShowSysDbs is off. ToList copies the matches first because the list is changed
            // inside the loop.
            foreach (var gone in DbMetaDataList.Where(m => dbs.All(d => d.Name != m.Name)
                                                           || (!ShowSysDbs && SystemDbs.Contains(m.Name.ToLower()))).ToList())
                DbMetaDataList.Remove(gone);
            OnPropertyChanged(nameof(DbMetaDataList));
        }
    }

    /// <summary>
    /// Changes recorded by the default trace for one database: schema changes, security
    /// changes, file growths, errors and full-text events.
    /// </summary>
    public class DefaultTraceVM : TreeViewItemVM
    {
        protected string _controlTitle;
        private bool _displayMainBusyIndicator;
        private bool _queryRunningLabelVisible;
        private bool _retryButtonVisible;
        private bool _traceAccessibleLabelVisible;
        private string _traceFile;

        /// <summary>
        /// The title is null when no database is given.
        /// </summary>
        public DefaultTraceVM(SqlDb sqlDb) : base(null, true)
        {
            SqlDbModel = sqlDb;
            _controlTitle = sqlDb?.Name;
        }

        public SqlDb SqlDbModel { get; }
        public List<DefaultTraceEvent> ListSchema { get; set; } = new List<DefaultTraceEvent>();
        public List<DefaultTraceEvent> ListSecurity { get; set; } = new List<DefaultTraceEvent>();
        public List<DefaultTraceEvent> ListGrowths { get; set; } = new List<DefaultTraceEvent>();
        public List<DefaultTraceEvent> ListErrors { get; set; } = new List<DefaultTraceEvent>();
        public List<DefaultTraceEvent> ListFullText { get; set; } = new List<DefaultTraceEvent>();
        public bool HasRefreshedSchema { get; protected set; }
        public bool HasRefreshedSecurity { get; protected set; }
        public bool HasRefreshedGrowths { get; protected set; }
        public bool HasRefreshedErrors { get; protected set; }
        public bool HasRefreshedFullText { get; protected set; }

        public bool DisplayMainBusyIndicator
        {
            get => _displayMainBusyIndicator;
            set { _displayMainBusyIndicator = value; OnPropertyChanged(nameof(DisplayMainBusyIndicator)); }
        }

        public bool QueryRunningLabelVisible
        {
            get => _queryRunningLabelVisible;
            set { _queryRunningLabelVisible = value; OnPropertyChanged(nameof(QueryRunningLabelVisible)); }
        }

        public bool RetryButtonVisible
        {
            get => _retryButtonVisible;
            set { _retryButtonVisible = value; OnPropertyChanged(nameof(RetryButtonVisible)); }
        }

        public bool TraceAccessibleLabelVisible
        {
            get => _traceAccessibleLabelVisible;
            set { _traceAccessibleLabelVisible = value; OnPropertyChanged(nameof(TraceAccessibleLabelVisible)); }
        }

        /// <summary>Finds the running default trace's file; false when it is off or not readable.</summary>
        public async Task<bool> TryConnectToTrace()
        {
            // The finally block clears this flag whether the lookup succeeds or fails.
            QueryRunningLabelVisible = true;
            try
            {
                using (var conn = new SqlConnection(SqlDbModel.ParentSqlServer.ConnectionString))
                {
                    await conn.OpenAsync();
                    // Returns null when no default trace is both enabled and running. Any
                    // exception, such as a missing permission or an unreachable server, is logged
                    // and treated the same way.
                    _traceFile = await conn.ExecuteScalarAsync<string>(
                        "select path from sys.traces where is_default = 1 and status = 1",
                        commandTimeout: SqlDbModel.ParentSqlServer.QueryTimeoutSeconds);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "TryConnectToTrace");
                _traceFile = null;
            }
            finally
            {
                QueryRunningLabelVisible = false;
            }

            // Both indicators are the inverse of success: without a file, the not-accessible
            // notice and the retry button are shown.
            var ok = !string.IsNullOrEmpty(_traceFile);
            TraceAccessibleLabelVisible = !ok;
            RetryButtonVisible = !ok;
            return ok;
        }

        // Event classes: 46/47/164 object created/deleted/altered; 102-111 and 152-153 security
        // audits; 92-95 file auto grow/shrink; 22 error log, 55 hash warning, 69 sort warning, 79/80
        // missing statistics/join predicate; 155-157 full-text crawls.
        private static readonly int[] SchemaEvents = { 46, 47, 164 };
        private static readonly int[] SecurityEvents = { 102, 103, 104, 105, 106, 108, 109, 110, 111, 152, 153 };
        private static readonly int[] GrowthEvents = { 92, 93, 94, 95 };
        private static readonly int[] ErrorEvents = { 22, 55, 69, 79, 80 };
        private static readonly int[] FullTextEvents = { 155, 156, 157 };

        /// <summary>
        /// Looks up the trace file on first use and caches it in _traceFile, so later categories
        /// reuse it. If the lookup fails, an empty list is returned instead of an exception.
        /// </summary>
        private async Task<List<DefaultTraceEvent>> ReadTrace(int[] eventClasses)
        {
            if (string.IsNullOrEmpty(_traceFile) && !await TryConnectToTrace())
                return new List<DefaultTraceEvent>();
            // Rows with a null DatabaseName are kept, so server-wide events appear under every
            // database, newest first. Dapper expands the events array into the IN list.
            const string sql = @"
select t.StartTime, e.name EventName, t.DatabaseName, t.ObjectName, t.LoginName, t.HostName, t.ApplicationName,
 cast(t.TextData as nvarchar(max)) TextData, isnull(t.Duration, 0) Duration, t.FileName
from sys.fn_trace_gettable(@file, default) t join sys.trace_events e on e.trace_event_id = t.EventClass
where t.EventClass in @events and (t.DatabaseName = @db or t.DatabaseName is null)
order by t.StartTime desc";
            using (var conn = new SqlConnection(SqlDbModel.ParentSqlServer.ConnectionString))
            {
                await conn.OpenAsync();
                // The timeout is the server's query timeout but at least 60 seconds: 30 becomes 60
                // and 120 stays 120.
                return (await conn.QueryAsync<DefaultTraceEvent>(sql, new { file = _traceFile, events = eventClasses, db = SqlDbModel.Name },
                    commandTimeout: Math.Max(SqlDbModel.ParentSqlServer.QueryTimeoutSeconds, 60))).ToList();
            }
        }

        /// <summary>
        /// Each Refresh method replaces its list as a whole and sets its flag, even when the result
        /// is empty because the trace could not be read.
        /// </summary>
        public virtual async Task RefreshSchema()
        {
            ListSchema = await ReadTrace(SchemaEvents);
            HasRefreshedSchema = true;
            OnPropertyChanged(nameof(ListSchema));
        }

        public virtual async Task RefreshSecurity()
        {
            ListSecurity = await ReadTrace(SecurityEvents);
            HasRefreshedSecurity = true;
            OnPropertyChanged(nameof(ListSecurity));
        }

        public virtual async Task RefreshGrowths()
        {
            ListGrowths = await ReadTrace(GrowthEvents);
            HasRefreshedGrowths = true;
            OnPropertyChanged(nameof(ListGrowths));
        }

        public virtual async Task RefreshErrors()
        {
            ListErrors = await ReadTrace(ErrorEvents);
            HasRefreshedErrors = true;
            OnPropertyChanged(nameof(ListErrors));
        }

        public virtual async Task RefreshFullText()
        {
            ListFullText = await ReadTrace(FullTextEvents);
            HasRefreshedFullText = true;
            OnPropertyChanged(nameof(ListFullText));
        }
    }

    /// <summary>The deadlocks node of a server: keeps DeadLocksCollection in step with the server's known deadlocks.</summary>
    public abstract class SqlServerDeadlocksVMBase : TreeViewItemVM, IDeadlocksVM
    {
        /// <summary>
        /// Read only by SqlServerDataRefreshed, which returns at once while this is null.
        /// </summary>
        protected Deadlocks _deadlocks;
        protected BackgroundWorker bgwExistingDeadlocks;
        private bool _isBusy;
        private Deadlock _selectedDeadlock;

        protected SqlServerDeadlocksVMBase(SqlServer sqlServer, string enabledIconPath, string disabledIconPath, bool isLiteMode)
            : base(null, true, enabledIconPath, disabledIconPath, isLiteMode)
        {
            SqlServer = sqlServer;
        }

        public SqlServer SqlServer { get; set; }
        public string ServerName => SqlServer?.DisplayName;
        /// <summary>
        /// While this is null, AddNewDeadlocksFromList returns without doing anything.
        /// </summary>
        public AsyncObservableCollection<Deadlock> DeadLocksCollection { get; set; }
        public List<Deadlock> DeadLocksList { get; set; }
        public bool HasRefreshed { get; set; }

        public bool IsBusy
        {
            get => _isBusy;
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }

        public Deadlock SelectedDeadlock
        {
            get => _selectedDeadlock;
            set { _selectedDeadlock = value; OnPropertyChanged(nameof(SelectedDeadlock)); }
        }

        public abstract Task<List<Deadlock>> RefreshDeadlocks(int commandTimeoutSeconds);

        /// <summary>Adds the deadlocks not already shown (same time and graph), newest first.</summary>
        public void AddNewDeadlocksFromList(List<Deadlock> list)
        {
            if (list == null || DeadLocksCollection == null)
                return;
            // Walks the incoming list oldest first and inserts each item at index 0, so the newest
            // ends on top. For example, existing [t1] with incoming t1, t2, t3 skips t1, then
            // gives [t2, t1] and finally [t3, t2, t1].
            foreach (var d in list.OrderBy(x => x.Time))
            {
                if (!DeadLocksCollection.Any(x => x.Time == d.Time && x.Graph == d.Graph))
                    DeadLocksCollection.Insert(0, d);
            }
        }

        /// <summary>After each server refresh, shows deadlocks the server learned of.</summary>
        public void SqlServerDataRefreshed(object sender, EventArgs e)
        {
            if (_deadlocks == null)
                return;
            List<Deadlock> known;
            // Copies the server's list under lock, so the server can go on changing it while the
            // collection is updated.
            lock (_deadlocks.ExistingDeadlocks)
                known = _deadlocks.ExistingDeadlocks.ToList();
            AddNewDeadlocksFromList(known);
        }

        public override void Dispose()
        {
            // Detaches from the server's pass event before disposing the base class, so a later
            // pass does not call into this node.
            if (SqlServer != null)
                SqlServer.DataRefreshed -= SqlServerDataRefreshed;
            base.Dispose();
        }
    }
}

namespace priteZaCommon.Vm
{
    /// <summary>What the instance dashboard binds to: the server node it shows.</summary>
    public class SqlServerDashboardVM
    {
        /// <summary>
        /// Each SqlServerVM constructor creates one of these, passing the node itself.
        /// </summary>
        public SqlServerDashboardVM(Sql.SqlServerVM parentSqlServerVM)
        {
            ParentSqlServerVM = parentSqlServerVM;
        }

        public Sql.SqlServerVM ParentSqlServerVM { get; }
    }
}
