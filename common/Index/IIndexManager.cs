/*
 * Declares the index operations the program calls without knowing whether they run in-process or
 * in the background service. These cover analysing and defragmenting single indexes, managing
 * saved index jobs, index usage and missing or unused index queries, and schema reads. Several
 * results are pushed through the events rather than returned, so a caller subscribes before
 * starting the matching operation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Interfaces
{
    /// <summary>
    /// Index analysis, defragmentation and scheduled index jobs. The program holds one: the local
    /// IndexManager in direct mode, or a proxy that forwards to the background service.
    /// </summary>
    public interface IIndexManager
    {
        event EventHandler<FragmentIndexArgs> OnAnalyzedIndexIndex;
        event EventHandler<TotalIndexesArgs> OnTotalIndexesCountUpdated;
        event EventHandler<FragmentIndexArgs> OnIndexProcessingStatusChange;
        /// <summary>
        /// Raised by IndexManager when a job starts running, when it is asked to cancel, and when
        /// its run ends; the job carries its new Status each time.
        /// </summary>
        event EventHandler<IndexJobArgs> OnJobStatusChange;
        /// <summary>
        /// Raised by LoadJobHistory after it has filled the job's HistoricExecutions from its
        /// history file.
        /// </summary>
        event EventHandler<IndexJobArgs> OnLoadedJobHistory;
        event EventHandler<GotDbSchemaArgs> OnGotDbSchema;
        event EventHandler<GotPgDbSchemaArgs> OnGotPgDbSchema;

        /// <summary>Folder holding one sub-folder per job (its file, history and logs).</summary>
        string JobsFolder { get; set; }

        void CancelQueries();
        void SetSqlServerList(List<SqlServer> servers);
        void SetAzureServerList(List<AzureServer> azlist);

        Task<FragmentIndex> AnalSqlServerIndex(FragmentIndex index, string jobId);
        Task<FragmentIndex> DefragmentSqlServerIndex(FragmentIndex index, DefragActionType defragType);
        Task<FragmentIndex> ManualDefragSqlServerIndex(FragmentIndex index, IndexJobState state);
        void StopManualDefragIndex(string jobId);
        void RequestStopAnal(string jobId);

        /// <summary>
        /// IndexManager returns these ordered by Name. A job that is running at the time comes back
        /// as the same in-memory object, not as a fresh read of its file.
        /// </summary>
        List<IndexJob> LoadIndexJobs();
        IndexJob LoadJobHistory(IndexJob job);
        string GetJobExecutionLogContent(string jobId, string fileName);
        void DeleteJob(IndexJob job);
        /// <summary>
        /// In IndexManager this blocks until the run ends. It returns at once, without running,
        /// when a run of the same job id is already under way.
        /// </summary>
        void RunJob(IndexJob job);
        /// <summary>
        /// Does nothing for a job that has no run under way; otherwise the Status becomes
        /// Cancelling and the run ends later.
        /// </summary>
        void CancelJob(IndexJob job);
        /// <summary>
        /// Writes only the job's own file; its run history is kept separately and left untouched.
        /// </summary>
        void SaveJob(IndexJob job);

        Task<List<IndexUsageStat>> GetSqlServerIndexCurrentUsageAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer);
        Task<List<IndexUsageStat>> GetSqlServerIndexTotalUsageAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer);
        Task<List<FragmentIndex>> GetSqlServerIndexPartitionsListAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer);
        Task<List<IndexMissing>> GetSqlServerIndexMissingAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer);
        Task<List<IndexUnused>> GetSqlServerIndexUnusedAsync(string server, string db, SqlIndexes indexes, InstanceType logInstanceType = InstanceType.SqlServer);
        Task<List<IndexMissing>> GetSqlServerTopMissingIndexes(SqlServer sqlServer);
        Task<Dictionary<string, int>> GetSqlServerUnusedIndexDbCounts(SqlServer sqlServer);

        /// <summary>Reads a database's indexes; they arrive through OnGotDbSchema.</summary>
        Task GetSqlServerDbSchema(string connString, string dbName, string serverName, InstanceType instanceType);
        Task GetMySqlDbSchema(string connString, string dbName, string serverName);
        Task GetPgDbSchema(string connString, string dbName, string serverName);
    }
}
