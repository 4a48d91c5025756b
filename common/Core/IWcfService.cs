/*
 * Declares the operations a client can call on the service, grouped by regions: session and
 * options, monitored servers, collection flags, per-engine reads for SQL Server, Azure SQL, MySQL
 * and PostgreSQL, health checks, history, alerts, server groups, indexes, Query Store and extended
 * events. The GetDeadlocks operation is declared in the Deadlocks part of this partial interface,
 * and the ServiceContract attribute here covers both parts. Methods returning Task use WCF's
 * task-based asynchronous pattern, while the synchronous ones block the caller until the reply
 * arrives. Every argument and result is serialized, so each side works on its own copy and never
 * on the other side's object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Azure;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using priteZaCommon.Model.MySql.Dapper;
using priteZaCommon.Model.MySql.Dapper.SysViews;
using priteZaCommon.Model.Pg;
using priteZaCommon.Model.Sql;
using PgServerModel = priteZaCommon.Model.Pg.PgServer.PgServer;
using PgRoleDto = priteZaCommon.Model.Pg.PgServer.PgRoleDto;
using PgLogSettings = priteZaCommon.Model.Pg.PgServer.PgLogSettings;
using MySqlServerModel = priteZaCommon.Model.MySql.MySqlServer.MySqlServer;
using SqlFile = priteZaCommon.DTO.Sql.File;
using SqlBuffer = priteZaCommon.DTO.Sql.Buffer;
using Trigger = priteZaCommon.DTO.Trigger;

namespace priteZaCommon
{
    /// <summary>
    /// The background service's contract (net.tcp, duplex): the service pushes status snapshots to
    /// the subscribed client through <see cref="IServerRefreshCallBack"/>. Server and database
    /// arguments are the monitored instance's name as the service knows it.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServerRefreshCallBack))]
    public partial interface IWcfService
    {
        #region Session, service and licence

        /// <summary>
        /// Registers this client for callbacks. Returns "" when accepted, otherwise why not.
        /// </summary>
        [OperationContract]
        Task<string> Subscribe(string role, string encodedPassword, bool isService, string clientVersion, List<string> winPrincipals);

        /// <summary>
        /// Ends the registration that Subscribe made. It returns void but is not marked IsOneWay,
        /// so the client still waits for the service's reply or fault.
        /// </summary>
        [OperationContract]
        void Unsubscribe();

        [OperationContract]
        Task<string> RequestServiceAccount();

        /// <summary>
        /// This and the next three operations take no arguments. They describe the service itself
        /// rather than any monitored instance.
        /// </summary>
        [OperationContract]
        Task<string> RequestServerAssemblyVersion();

        [OperationContract]
        Task<PriteZaServerStatus> RequestpriteZaServerStatus();

        [OperationContract]
        Task<string> RequestServerLicensee();

        [OperationContract]
        Task<List<ServerLicenseState>> RequestServerLicenseStates();

        /// <summary>
        /// Options travel as one ServiceOptions object in both directions. A client edits what this
        /// returns and sends the whole object back through SaveServiceOptions, because the contract
        /// has no per-field setter.
        /// </summary>
        [OperationContract]
        Task<ServiceOptions> RequestServiceOptions();

        /// <summary>
        /// Returns nothing, so a save the service rejects can only reach the client as a fault.
        /// </summary>
        [OperationContract]
        void SaveServiceOptions(ServiceOptions options);

        /// <summary>
        /// Sends a test mail with the given settings; returns "" on success, otherwise the error.
        /// </summary>
        [OperationContract]
        string RequestTestEmail(ServiceOptions options);

        /// <summary>
        /// The cloud credentials are passed as plain arguments rather than inside ServiceOptions.
        /// The answer is only a bool, so unlike RequestTestEmail no error text comes back.
        /// </summary>
        [OperationContract]
        Task<bool> TestAzureConnectionAsync(string clientId, string clientSecret, string tenantId);

        [OperationContract]
        Task<bool> TestAWSConnectionAsync(string accessKey, string secretKey, string region);

        /// <summary>
        /// The log kind is free text, and the contract does not restrict which values are accepted.
        /// </summary>
        [OperationContract]
        Task<string> RequestServiceLog(string logType);

        [OperationContract]
        Task<string> RequestConnectivityLog(string instanceName);

        #endregion

        #region Monitored servers

        /// <summary>
        /// RequestServers and SaveServers move the monitored server list as a single ServersMeta
        /// object. There is no operation to add or remove one server on its own.
        /// </summary>
        [OperationContract]
        Task<ServersMeta> RequestServers();

        [OperationContract]
        void SaveServers(ServersMeta serversMeta);

        /// <summary>
        /// Tests a login to a new server; returns "" when it connects, otherwise the error.
        /// </summary>
        [OperationContract]
        Task<string> RequestConnectSqlServer(string server, string userName, string password);

        /// <summary>
        /// Same argument list and string result as RequestConnectSqlServer, here for an Azure
        /// server. The next two operations do the same for PostgreSQL and MySQL.
        /// </summary>
        [OperationContract]
        Task<string> RequestConnectAzureServer(string server, string userName, string password);

        [OperationContract]
        Task<string> RequestConnectPgServer(string server, string userName, string password);

        [OperationContract]
        Task<string> RequestConnectMySqlServer(string server, string userName, string password);

        /// <summary>
        /// Start, stop and disconnect each pass the InstanceType along with the name, because a
        /// name alone does not say which engine it belongs to.
        /// </summary>
        [OperationContract]
        void RequestStartServer(string serverName, InstanceType instanceType);

        [OperationContract]
        void RequestStopServer(string serverName, InstanceType instanceType);

        [OperationContract]
        void RequestDisconnectServer(string serverName, InstanceType instanceType);

        /// <summary>
        /// The latest status of every SQL Server; with principals, only those the readers may see.
        /// </summary>
        [OperationContract]
        Task<List<SqlServerStatusResponse>> RequestAllCurrentSqlServerStatuses(List<string> winPrincipals);

        /// <summary>
        /// Unlike the SQL Server version, these three status calls take no Windows principals, so
        /// no per-reader filtering can be requested through them.
        /// </summary>
        [OperationContract]
        Task<List<AzureServerStatusResponse>> RequestAllCurrentAzureServerStatuses();

        [OperationContract]
        Task<List<PgServerStatusResponse>> RequestAllCurrentPgServerStatuses();

        [OperationContract]
        Task<List<MySqlServerStatusResponse>> RequestAllCurrentMySqlServerStatuses();

        #endregion

        #region What the service collects (flags)

        /// <summary>
        /// Collection flags return nothing, so the new setting is never echoed back to the caller.
        /// </summary>
        [OperationContract]
        void SetFlagUserInterest(string serverName, InstanceType instanceType);

        /// <summary>
        /// Full query text can be switched in two ways: here by instance name and type, and in
        /// SetServerFullTextRequest by server name only.
        /// </summary>
        [OperationContract]
        void SetFlagIncludeQueryFullQueryText(string instanceName, bool include, InstanceType instanceType);

        [OperationContract]
        void SetServerFullTextRequest(string serverName, bool include);

        [OperationContract]
        void SetServerWaitRequest(string instanceName, bool include, InstanceType instanceType);

        /// <summary>
        /// This is the only collection flag keyed by database as well as server.
        /// </summary>
        [OperationContract]
        void SetFlagIncludeDatabaseMetrics(string serverName, string dbName, bool include);

        [OperationContract]
        void SetFlagIncludeDriveCounters(string serverName, bool include);

        [OperationContract]
        void SetFlagIncludeCpuData(string serverName, bool include);

        #endregion

        #region SQL Server

        /// <summary>
        /// The result maps property names to yes/no values. Keys are plain strings, so callers must
        /// match them by exact text.
        /// </summary>
        [OperationContract]
        Dictionary<string, bool> RefreshProperties(string serverName);

        [OperationContract]
        bool TestWmiConnection(string serverName);

        /// <summary>
        /// Returns the Sql File type, picked by the SqlFile alias because several imported
        /// namespaces are in scope.
        /// </summary>
        [OperationContract]
        Task<List<SqlFile>> RequestFiles(string serverName);

        [OperationContract]
        List<ServerProcess> RequestCpuProcesses(string serverName);

        [OperationContract]
        Task<List<SqlDbMetaData>> RequestSqlDbSummaries(string serverName);

        [OperationContract]
        Task<List<DbPermRow>> RequestRefreshDbPerms(string serverName);

        [OperationContract]
        Task<List<SqlRolePerm>> RequestSqlLoginPerms(string serverName);

        /// <summary>
        /// GetRefreshedSessions returns a List, while RefreshSqlSessions returns an
        /// AsyncObservableCollection. Either way the client receives a newly deserialized instance
        /// on every call. Helper.SyncRequestsListToCollection can copy such a list into a
        /// collection that is already displayed.
        /// </summary>
        [OperationContract]
        Task<List<SessionRequest>> GetRefreshedSessions(string serverName);

        [OperationContract]
        Task<AsyncObservableCollection<SessionRequest>> RefreshSqlSessions(string serverName);

        /// <summary>
        /// spid is a string here, but an int in GetLiveSessionStats and in KillSession's list, so
        /// callers must convert between the two forms.
        /// </summary>
        [OperationContract]
        Task<SessionDetail> GetSessionDetail(string serverName, string spid, string planHandle);

        [OperationContract]
        Task<List<LiveQueryNode>> GetLiveSessionStats(string serverName, int spid, int requestId);

        /// <summary>
        /// The execution plan XML; the instance is a SQL Server name or an Azure database's full name.
        /// </summary>
        [OperationContract]
        Task<string> GetExePlan(string instanceName, string planHandle);

        /// <summary>
        /// Takes only a server name, not the instance name GetExePlan accepts. Azure databases use
        /// GetAzureDbExePlanOperatorsAsync instead.
        /// </summary>
        [OperationContract]
        List<SqlExecutionPlanOperation> RequestExePlanOperations(string serverName, string planHandle);

        /// <summary>
        /// The kind is "slow", "recent", "expensivecpu" or "expensivereads"; an empty database means
        /// the whole server.
        /// </summary>
        [OperationContract]
        Task<List<SqlQuery>> RequestSqlQueries(string serverName, string dbName, string queryKind);

        /// <summary>
        /// Kills the sessions; returns "" on success, otherwise the error.
        /// </summary>
        [OperationContract]
        Task<string> KillSession(string serverName, string dbName, List<int> spids);

        /// <summary>
        /// Returns nothing, so no result set of the query can come back. Compare
        /// RequestExecuteAzDbScalarQuery, which returns its value as a string.
        /// </summary>
        [OperationContract]
        void RequestExecuteSqlServerQuery(string serverName, string query, int timeoutSeconds);

        [OperationContract]
        List<WaitTotal> GetTotalWaits(string serverName);

        /// <summary>
        /// A synchronous read with no timeout argument, unlike the async GetDeadlocks in the
        /// Deadlocks part, which takes a command timeout.
        /// </summary>
        [OperationContract]
        List<Deadlock> RequestExistingRingbufferDeadlocks(string serverName);

        [OperationContract]
        List<MemoryCache> RequestMemoryCaches(string serverName);

        [OperationContract]
        List<MemoryClerk> RequestMemoryClerks(string serverName);

        [OperationContract]
        List<BufferDescriptor> RequestBuffers(string serverName);

        /// <summary>
        /// Cancelling the buffers read is a separate call keyed by the same server name that
        /// RequestBuffers received.
        /// </summary>
        [OperationContract]
        void CancelBuffersWorker(string serverName);

        [OperationContract]
        List<SqlBuffer> RequestDbBuffers(string serverName, string dbName);

        /// <summary>
        /// Locks and the transaction log are read per database. A server-wide read is not offered
        /// here.
        /// </summary>
        [OperationContract]
        List<SqlLock> RequestSqlLocks(string serverName, string dbName);

        [OperationContract]
        List<TranLogEntry> RequestDbTranLog(string serverName, string dbName);

        /// <summary>
        /// Wraps the tables in ServiceResponse, whereas GetAzureDbTables returns a bare
        /// TablesResponse.
        /// </summary>
        [OperationContract]
        Task<ServiceResponse<TablesResponse>> RequestTables(string serverName, string dbName);

        /// <summary>
        /// This is the first of five default trace reads (schema, security, growths, errors, full
        /// text). All five share the same server and database arguments and the same result type.
        /// </summary>
        [OperationContract]
        Task<List<DefaultTraceEvent>> RequestDbDefaultTraceSchema(string serverName, string dbName);

        [OperationContract]
        Task<List<DefaultTraceEvent>> RequestDbDefaultTraceSecurity(string serverName, string dbName);

        [OperationContract]
        Task<List<DefaultTraceEvent>> RequestDbDefaultTraceGrowths(string serverName, string dbName);

        [OperationContract]
        Task<List<DefaultTraceEvent>> RequestDbDefaultTraceErrors(string serverName, string dbName);

        [OperationContract]
        Task<List<DefaultTraceEvent>> RequestDbDefaultTraceFullText(string serverName, string dbName);

        [OperationContract]
        List<ErrorLogFile> RequestErrorLogs(string serverName);

        /// <summary>
        /// Unlike RequestErrorLogs, its arguments arrive packed in a single ErrorLogRequest object.
        /// </summary>
        [OperationContract]
        ErrorLogResponse RequestErrorLog(ErrorLogRequest request);

        [OperationContract]
        Task<List<ActiveAgentJob>> RequestAgentActiveJobs(string serverName);

        [OperationContract]
        Task<List<AgentJobExecution>> RequestAgentJobExecutionHistory(string serverName);

        /// <summary>
        /// Schedules come back as AgentJobExecution items, the same type the execution history
        /// uses.
        /// </summary>
        [OperationContract]
        Task<List<AgentJobExecution>> RequestAgentJobSchedules(string serverName);

        /// <summary>
        /// The job is serialized to the service and a separate object comes back. The caller must
        /// use the returned job, because its own argument is not updated.
        /// </summary>
        [OperationContract]
        Task<AgentJobExecution> PopulateAgentJobSteps(string serverName, AgentJobExecution job);

        [OperationContract]
        List<SsrsExecution> RequestSsrsExecutions(string serverName);

        [OperationContract]
        List<SsrsSubscription> RequestSsrsSubscriptions(string serverName);

        [OperationContract]
        List<SsrsExecution> RequestSsrsActives(string serverName);

        /// <summary>
        /// The checks arrive as one string, with no structured type.
        /// </summary>
        [OperationContract]
        Task<string> GetBpaChecks(string serverName);

        #endregion

        #region Health checks

        /// <summary>
        /// This operation and RefreshHealthChecks take identical arguments and return the same list
        /// type. A List&lt;HealthCheck&gt; result fits HealthCheckBaseVM.ListRawHealthChecks, which
        /// SyncHcListToCollection then merges into the displayed collection by Name.
        /// </summary>
        [OperationContract]
        Task<List<HealthCheck>> RequestSqlServerHealthChecks(string serverName, bool includeBlitzDbObjects);

        [OperationContract]
        Task<List<HealthCheck>> RefreshHealthChecks(string serverName, bool includeBlitzDbObjects);

        /// <summary>
        /// The database variants add a database name and a DbHealthcheckMode. The server variants
        /// for MySQL and PostgreSQL need only a server name.
        /// </summary>
        [OperationContract]
        Task<List<HealthCheck>> RequestSqlDbHealthChecks(string serverName, string dbName, DbHealthcheckMode mode);

        [OperationContract]
        Task<List<HealthCheck>> RequestAzureDbHealthChecks(string serverName, string dbName, DbHealthcheckMode mode);

        [OperationContract]
        Task<List<HealthCheck>> RequestMySqlServerHealthChecks(string serverName);

        [OperationContract]
        Task<List<HealthCheck>> RequestPgServerHealthChecks(string serverName);

        /// <summary>
        /// Custom checks are kept in two sets, one for servers and one for databases. Each set has
        /// its own get, write and delete operation.
        /// </summary>
        [OperationContract]
        Task<List<HealthCheck>> GetCustomHealthChecks();

        [OperationContract]
        Task<List<HealthCheck>> GetCustomDbHealthChecks();

        /// <summary>
        /// Returns a HealthCheck rather than changing the one sent, because arguments cross the
        /// wire as copies.
        /// </summary>
        [OperationContract]
        Task<HealthCheck> TestCustomHealthCheck(string serverName, HealthCheck healthCheck);

        [OperationContract]
        void WriteCustomHealthCheck(HealthCheck healthCheck);

        [OperationContract]
        void WriteCustomDbHealthCheck(HealthCheck healthCheck);

        /// <summary>
        /// Custom checks are deleted by name alone, so the name acts as their key.
        /// SyncHcListToCollection likewise matches checks by Name.
        /// </summary>
        [OperationContract]
        void DeleteCustomHealthCheck(string name);

        [OperationContract]
        void DeleteCustomDbHealthCheck(string name);

        #endregion

        #region History

        /// <summary>
        /// The dictionary is keyed by string. A ConcurrentDictionary is returned, but like every
        /// result the client gets its own deserialized instance.
        /// </summary>
        [OperationContract]
        ConcurrentDictionary<string, List<HistoryInstanceDate>> RequestHistoryAvailable();

        /// <summary>
        /// The logged history of an instance for the given days (yyyyMMdd), optionally cut to a time
        /// range; the result's type matches the instance type.
        /// </summary>
        [OperationContract]
        [ServiceKnownType(typeof(SqlServerHistory))]
        [ServiceKnownType(typeof(AzureDbHistory))]
        [ServiceKnownType(typeof(MySqlHistory))]
        [ServiceKnownType(typeof(PgHistory))]
        Task<HistoryDataBase> RequestHistoryData(string instanceName, InstanceType instanceType, List<int> requiredDates,
            DateTime? startTime, DateTime? endTime, DateTime? alertTime);

        /// <summary>
        /// Plans are selected by one sample time, not by a range.
        /// </summary>
        [OperationContract]
        Task<List<SessionExePlan>> RequestExePlansByTimeAsync(string instanceName, DateTime sampleTime);

        /// <summary>
        /// Narrows the file I/O snapshot at that sample time to the given drive string.
        /// </summary>
        [OperationContract]
        Task<List<SqlFile>> RequestDrivesFileIoSnapshot(string instanceName, DateTime sampleTime, string drive);

        #endregion

        #region Alerts

        /// <summary>
        /// Both ends of the range are nullable, so either bound can be left open.
        /// </summary>
        [OperationContract]
        Task<List<Alert>> RequestAlertsHistory(string instanceName, DateTime? startTime, DateTime? endTime, InstanceType instanceType);

        /// <summary>
        /// Enterprise alerts take no instance, so this and ClearAllEnterpriseAlerts act across
        /// instances.
        /// </summary>
        [OperationContract]
        Task<List<Alert>> RequestEnterpriseAlertsHistory();

        [OperationContract]
        void SaveUpdatedAlerts(string instanceName, InstanceType instanceType, List<Alert> alerts);

        [OperationContract]
        void ClearAllAlerts(string instanceName, InstanceType instanceType);

        [OperationContract]
        void ClearAllEnterpriseAlerts();

        /// <summary>
        /// ObservableCollection is written with its full namespace because
        /// System.Collections.ObjectModel is not imported in this file. Trigger resolves through
        /// the alias to DTO.Trigger.
        /// </summary>
        [OperationContract]
        Task<System.Collections.ObjectModel.ObservableCollection<Trigger>> RequestTriggers(string instanceName, InstanceType instanceType);

        [OperationContract]
        void SaveTrigger(string instanceName, InstanceType instanceType, Trigger trigger);

        /// <summary>
        /// A trigger is deleted by name within one instance and type. SaveTrigger, by contrast,
        /// takes the whole object.
        /// </summary>
        [OperationContract]
        void DeleteTrigger(string instanceName, InstanceType instanceType, string triggerName);

        /// <summary>
        /// Copying runs three ways: from one instance to another, from a given list of triggers, or
        /// from one source to many targets. Each call is limited to a single InstanceType.
        /// </summary>
        [OperationContract]
        Task CopyConfigFromServer(string sourceInstanceName, string targetInstanceName, InstanceType instanceType);

        [OperationContract]
        Task CopyConfigFromTriggers(List<Trigger> triggers, string targetInstanceName, InstanceType instanceType);

        [OperationContract]
        Task CopyConfigToServers(string sourceInstanceName, List<string> targetServerNames, InstanceType instanceType);

        [OperationContract]
        Task<List<Recipient>> GetRecipients();

        /// <summary>
        /// Recipients are added and updated as whole objects but deleted by email string.
        /// </summary>
        [OperationContract]
        void AddRecipient(Recipient recipient);

        [OperationContract]
        void UpdateRecipient(Recipient recipient);

        [OperationContract]
        void DeleteRecipient(string email);

        [OperationContract]
        Task<List<RecipientGroup>> GetRecipientGroups();

        /// <summary>
        /// Adding a group returns an int, while groups are deleted by name and members by two int
        /// ids. Callers therefore need both the names and the ids.
        /// </summary>
        [OperationContract]
        Task<int> AddRecipientGroupAsync(RecipientGroup group);

        [OperationContract]
        void UpdateRecipientGroup(RecipientGroup group);

        [OperationContract]
        void DeleteRecipientGroup(string name);

        /// <summary>
        /// A member is added by passing both objects, but removed by passing their ids.
        /// </summary>
        [OperationContract]
        void AddRecipientGroupMember(RecipientGroup group, Recipient recipient);

        [OperationContract]
        void DeleteRecipientGroupMember(int groupId, int recipientId);

        #endregion

        #region Server groups

        [OperationContract]
        Task<List<ServerInstance>> GetServerInstances();

        /// <summary>
        /// The principals are passed so the result can depend on the caller. GetServerGroupUsers
        /// takes none.
        /// </summary>
        [OperationContract]
        Task<List<ServerGroup>> GetServerGroups(List<string> winPrincipals);

        /// <summary>
        /// A single call both inserts and updates. The int it returns is the only value that comes
        /// back.
        /// </summary>
        [OperationContract]
        Task<int> UpsertServerGroup(ServerGroup group);

        [OperationContract]
        Task DeleteServerGroup(ServerGroup group);

        [OperationContract]
        Task<string> GetServerGroupName(string serverName);

        [OperationContract]
        Task<List<ServerGroupInstance>> GetServerGroupsInstances();

        [OperationContract]
        Task<int> AddServerGroupInstance(ServerGroupInstance groupInstance);

        [OperationContract]
        Task DeleteServerGroupInstance(ServerGroupInstance groupInstance);

        [OperationContract]
        Task<List<ServerGroupUser>> GetServerGroupUsers();

        /// <summary>
        /// Returns the created ServerGroupUser. DeleteServerGroupUser later expects that object
        /// back.
        /// </summary>
        [OperationContract]
        Task<ServerGroupUser> AddServerGroupUser(ServerGroup group, string userName);

        [OperationContract]
        Task DeleteServerGroupUser(ServerGroupUser groupUser);

        #endregion

        #region Indexes

        [OperationContract]
        void CancelIndexManagerQueries();

        /// <summary>
        /// Cancellation is keyed by server, database and type, while CancelIndexManagerQueries
        /// takes no arguments at all.
        /// </summary>
        [OperationContract]
        void CancelIndexWorker(string serverName, string dbName, InstanceType instanceType);

        [OperationContract]
        Task<List<FragmentIndex>> GetIndexSchemas();

        /// <summary>
        /// RequestStopAnal takes the same jobId string that AnalIndex received, so the caller has
        /// to keep hold of it.
        /// </summary>
        [OperationContract]
        Task<FragmentIndex> AnalIndex(FragmentIndex index, string jobId);

        [OperationContract]
        Task<FragmentIndex> DefragmentIndex(FragmentIndex index, DefragActionType defragType);

        /// <summary>
        /// The manual run is driven by an IndexJobState argument, but StopManualDefragIndex stops
        /// it by jobId string.
        /// </summary>
        [OperationContract]
        Task<FragmentIndex> ManualDefragIndex(FragmentIndex index, IndexJobState state);

        [OperationContract]
        void StopManualDefragIndex(string jobId);

        [OperationContract]
        void RequestStopAnal(string jobId);

        [OperationContract]
        List<IndexJob> LoadIndexJobs();

        /// <summary>
        /// Returns a separate IndexJob holding the history. The job passed in is a serialized copy
        /// and is not filled in place.
        /// </summary>
        [OperationContract]
        IndexJob LoadJobHistory(IndexJob job);

        /// <summary>
        /// Reads one log file's text, selected by job id and file name.
        /// </summary>
        [OperationContract]
        string GetIndexJobExecutionLogContent(string jobId, string fileName);

        [OperationContract]
        void DeleteJob(IndexJob job);

        [OperationContract]
        void RunJob(IndexJob job);

        [OperationContract]
        void CancelJob(IndexJob job);

        [OperationContract]
        void SaveJob(IndexJob job);

        /// <summary>
        /// These index reads are shared across engines through the InstanceType argument. The SQL
        /// Server summary calls below take only a server name.
        /// </summary>
        [OperationContract]
        Task<List<IndexUsageStat>> GetIndexCurrentUsageAsync(string serverName, string dbName, InstanceType instanceType);

        [OperationContract]
        Task<List<IndexUsageStat>> GetIndexTotalUsageAsync(string serverName, string dbName, InstanceType instanceType);

        [OperationContract]
        Task<List<FragmentIndex>> GetIndexPartitionsListAsync(string serverName, string dbName, InstanceType instanceType);

        [OperationContract]
        Task<List<IndexMissing>> GetIndexMissingAsync(string serverName, string dbName, InstanceType instanceType);

        [OperationContract]
        Task<List<IndexUnused>> GetIndexUnusedAsync(string serverName, string dbName, InstanceType instanceType);

        /// <summary>
        /// Counts per database, keyed by database name string.
        /// </summary>
        [OperationContract]
        Task<Dictionary<string, int>> GetSqlServerMissingIndexDbCounts(string serverName);

        [OperationContract]
        Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(string serverName);

        [OperationContract]
        Task<List<IndexMissing>> GetSqlServerTopMissingIndexSummary(string serverName);

        [OperationContract]
        Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(string serverName);

        /// <summary>
        /// Returns nothing, so whatever it gathers does not come back through this call.
        /// </summary>
        [OperationContract]
        void GetSqlServerIndexes(string serverName);

        [OperationContract]
        Task GetSqlDbSchema(string serverName, string dbName, InstanceType instanceType);

        [OperationContract]
        Task GetMySqlDbSchema(string serverName, string dbName);

        #endregion

        #region Query Store

        /// <summary>
        /// From here to the end of the extended events region, each operation declares MyException
        /// as a fault contract. A failure can then reach the client as
        /// FaultException&lt;MyException&gt; carrying that detail.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task<List<QueryStoreQuery>> QsRefreshTopResources(string serverName, string dbName, DateTime startTime, DateTime endTime);

        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task<List<QueryStoreQueryPlanBucket>> QsRefreshQueryPlanBuckets(string serverName, string dbName, long queryId, DateTime startTime, DateTime endTime);

        /// <summary>
        /// planId is nullable, so the call can be made with only a query id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task<string> QsGetExePlan(string serverName, string dbName, long queryId, long? planId);

        /// <summary>
        /// Plan history is selected by plan hash string instead of by the numeric ids the other
        /// Query Store calls use.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task<QueryStorePlanHistory> QsGetPlanHistory(string serverName, string dbName, string planHash, DateTime startTime, DateTime endTime);

        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task<QueryStoreProperties> QsGetQueryStoreProperties(string serverName, string dbName);

        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task<List<QueryStoreQuery>> QsRefreshServerTopResources(string serverName, DateTime startTime, DateTime endTime);

        /// <summary>
        /// Server-wide Query Store work has two cancel calls, this one and QsCancelServerQueries,
        /// and both are keyed by server name only.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MyException))]
        void QsCancelRefreshServerTopResources(string serverName);

        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task<List<QueryStoreProperties>> QsGetServerQueryStoreProperties(string serverName);

        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task<List<QueryStoreHealthCheck>> QsGetSpBlitz(string serverName, string dbName, DateTime startTime, DateTime endTime);

        [OperationContract]
        [FaultContract(typeof(MyException))]
        void QsCancelServerQueries(string serverName);

        #endregion

        #region Extended events

        [OperationContract]
        [FaultContract(typeof(MyException))]
        List<ExEventsSessionEvent> GetSessionEvents(string serverName, string sessionName);

        [OperationContract]
        [FaultContract(typeof(MyException))]
        string SaveSessionEvent(string serverName, ExEventsSessionEvent sessionEvent);

        /// <summary>
        /// The duration is given as a long count of microseconds.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MyException))]
        void SaveExEventSessionDuration(string serverName, string sessionName, long microseconds);

        /// <summary>
        /// The names of the server's extended event sessions.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MyException))]
        List<string> SyncServerExEventSessions(string serverName);

        /// <summary>
        /// Connect returns a Task, but DisConnectExEventSession is synchronous. Both name the
        /// session on the server.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(MyException))]
        Task ConnectExEventSession(string serverName, string sessionName);

        [OperationContract]
        [FaultContract(typeof(MyException))]
        void DisConnectExEventSession(string serverName, string sessionName);

        #endregion

        #region Azure SQL

        /// <summary>
        /// Lists database names, which the other Azure calls then take as dbName.
        /// </summary>
        [OperationContract]
        Task<List<string>> GetAzureDbs(string serverName);

        /// <summary>
        /// Query text is asked for per call here, rather than through
        /// SetFlagIncludeQueryFullQueryText.
        /// </summary>
        [OperationContract]
        Task<List<SessionRequest>> GetRefreshedAzureDbSessionsAsync(string serverName, string dbName, bool includeQueryText);

        /// <summary>
        /// As in GetSessionDetail, spid is a string while the live stats call takes an int.
        /// </summary>
        [OperationContract]
        Task<SessionDetail> GetAzureSessionDetailAsync(string serverName, string dbName, string spid, string planHandle);

        [OperationContract]
        Task<List<LiveQueryNode>> GetAzureLiveSessionStatsAsync(string serverName, string dbName, int spid, int requestId);

        [OperationContract]
        Task<string> GetAzureDbExePlanAsync(string serverName, string dbName, string planHandle);

        [OperationContract]
        Task<List<SqlExecutionPlanOperation>> GetAzureDbExePlanOperatorsAsync(string serverName, string dbName, string planHandle);

        [OperationContract]
        Task<List<SqlQuery>> GetAzureDbSlowQueriesAsync(string serverName, string dbName);

        [OperationContract]
        Task<List<SqlQuery>> GetAzureDbRecentQueriesAsync(string serverName, string dbName);

        [OperationContract]
        Task<List<SqlQuery>> GetAzureDbExpensiveCpuAsync(string serverName, string dbName);

        [OperationContract]
        Task<List<SqlQuery>> GetAzureDbExpensiveReadsAsync(string serverName, string dbName);

        [OperationContract]
        Task<List<SqlLock>> GetAzureDbLocksAsync(string serverName, string dbName);

        [OperationContract]
        Task<List<Deadlock>> GetAzureDbDeadLocks(string serverName, string dbName);

        [OperationContract]
        Task<TablesResponse> GetAzureDbTables(string serverName, string dbName);

        [OperationContract]
        Task<Dictionary<string, bool>> GetAzureDbPerms(string serverName, string dbName);

        /// <summary>
        /// Synchronous, and the history length is set by the number of days.
        /// </summary>
        [OperationContract]
        List<AzurePoolResourceStat> GetPoolResourceHistory(string serverName, string poolName, int days);

        /// <summary>
        /// The scalar result comes back as a string, whatever its SQL type.
        /// </summary>
        [OperationContract]
        Task<string> RequestExecuteAzDbScalarQuery(string serverName, string dbName, string query, int timeoutSeconds);

        #endregion

        #region MySQL / MariaDB

        /// <summary>
        /// Sends a MySqlSession and receives a separate one back filled with detail. The argument
        /// itself is not updated.
        /// </summary>
        [OperationContract]
        Task<MySqlSession> GetMySqlSessionDetail(string serverName, MySqlSession session);

        [OperationContract]
        Task<string> GetMySqlInnoDbStatus(string serverName);

        /// <summary>
        /// These system-view reads return types from the Dapper.SysViews model namespace, whose
        /// lower-case names are used as they stand.
        /// </summary>
        [OperationContract]
        Task<List<io_global_by_file_by_latency>> GetMySqlIoGlobalByFileByLatencies(string serverName);

        [OperationContract]
        Task<List<io_global_by_wait_by_latency>> GetMySqlIoGlobalByWaitByLatencies(string serverName);

        [OperationContract]
        Task<List<latest_file_io>> GetMySqlLatestFileIos(string serverName);

        [OperationContract]
        Task<List<memory_by_user_by_current_bytes>> GetMySqlServerMemByUserByCurrentBytes(string serverName);

        [OperationContract]
        Task<List<memory_by_host_by_current_bytes>> GetMySqlServerMemByHostByCurrentBytes(string serverName);

        [OperationContract]
        Task<List<memory_global_by_current_bytes>> GetMySqlServerMemGlobalByCurrentBytes(string serverName);

        [OperationContract]
        Task<List<MySqlStatementAnalysis>> GetMySqlServerStatementAnalysis(string serverName);

        [OperationContract]
        Task<List<MySqlIndex>> GetMySqlUnusedIndexes(string serverName);

        /// <summary>
        /// The permissions map is keyed by MySqlServer.MySqlPermissionType rather than by string.
        /// </summary>
        [OperationContract]
        Task<Dictionary<MySqlServerModel.MySqlPermissionType, bool>> GetMySqlServerPerms(string serverName);

        /// <summary>
        /// Tests a login to the host OS (password as base64 of its UTF-8 bytes); returns the outcome text.
        /// </summary>
        [OperationContract]
        Task<string> TestMySqlOSLogin(string serverName, string osUserName, string encodedPassword);

        #endregion

        #region PostgreSQL

        /// <summary>
        /// Unlike the MySQL detail call, the PostgreSQL detail is requested by query text, not by a
        /// session object.
        /// </summary>
        [OperationContract]
        Task<PgSessionDetail> GetPgSessionDetail(string serverName, string query);

        [OperationContract]
        Task<PgLogSettings> GetPgLogSettings(string serverName);

        /// <summary>
        /// maxEntries caps the number of log entries requested.
        /// </summary>
        [OperationContract]
        Task<List<PgServerModel.LogEntry>> GetPgLogEntries(string serverName, int maxEntries);

        [OperationContract]
        Task<List<PgDeadlock>> GetPgDeadlocks(string serverName);

        [OperationContract]
        Task<List<PgStatStatement>> GetPgServerStatementAnalysis(string serverName);

        [OperationContract]
        Task<List<PgSettings>> GetPgServerSettings(string serverName);

        [OperationContract]
        Task<PgRoleDto> GetPgServerPerms(string serverName);

        /// <summary>
        /// Same argument shape as TestMySqlOSLogin, here for a PostgreSQL host.
        /// </summary>
        [OperationContract]
        Task<string> TestPgOSLogin(string serverName, string osUserName, string encodedPassword);

        #endregion
    }
}
