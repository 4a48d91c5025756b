/*
 * Contracts for view models: a tree node logged under a unique name, with expansion, selection and
 * an alerter; the four query lists of a server or database, each with a refreshed flag and an
 * async loader, plus plan lookup by handle; a manual refresh of sessions; and a deadlock list with
 * a selected deadlock.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// A tree node whose history is logged under <see cref="UniqueLoggingName"/>.
    /// </summary>
    public interface IHistoryLogger
    {
        string UniqueLoggingName { get; }
        InstanceType InstanceType { get; }
        bool IsExpanded { get; set; }
        bool IsSelected { get; set; }
        AlerterVM GetAlerterVm();
    }

    /// <summary>
    /// The query lists shown by the queries view, for a server or a database.
    /// </summary>
    public interface IDbQueriesVM
    {
        bool DisplayBusyIndicator { get; set; }
        bool HasRecentRefreshed { get; set; }
        bool HasSlowestRefreshed { get; set; }
        bool HasExpensiveCpuRefreshed { get; set; }
        bool HasExpensiveReadsRefreshed { get; set; }
        List<SqlQuery> ListSlowQueries { get; }
        List<SqlQuery> ListRecentQueries { get; }
        List<SqlQuery> ListCpuQueries { get; }
        List<SqlQuery> ListReadsQueries { get; }
        Task<string> GetExePlan(string planHandle);
        Task<List<SqlQuery>> GetSlowQueries();
        Task<List<SqlQuery>> GetRecentQueries();
        Task<List<SqlQuery>> GetExpensiveCpu();
        Task<List<SqlQuery>> GetExpensiveReads();
    }

    public interface IActivityVm
    {
        Task ManualRefreshSessions();
    }

    public interface IDeadlocksVM
    {
        string ServerName { get; }
        AsyncObservableCollection<Deadlock> DeadLocksCollection { get; }
        Deadlock SelectedDeadlock { get; set; }
        /// <summary>
        /// The fetched deadlocks come back as their own list, separate from DeadLocksCollection,
        /// and the command timeout is given in seconds.
        /// </summary>
        Task<List<Deadlock>> RefreshDeadlocks(int commandTimeoutSeconds);
    }
}
