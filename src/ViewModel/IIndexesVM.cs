/*
 * Index view model contract covering defragmentation, fragmentation analysis and usage statistics.
 * Async refresh methods load total usage, unused and missing indexes, getter methods return the
 * loaded lists, and paired HasRefreshed and IsRefreshing flags expose progress per category.
 * Separate calls cancel defragmentation, stop the analysis or cancel a running query, and
 * IsHeavyServiceQueryingAllowed reports whether heavy querying may proceed.
 */
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quateRo.ViewModel
{
    public interface IIndexesVM
    {
        void CancelDefragmentation();

        /// <summary>
        /// Apply defragmenting actions - reorganize or rebuild.
        /// </summary>
        /// <param name="indexList">Indexes to be defragmented</param>
        /// <param name="defragType">Defragmentation type</param>
        /// <param name="postDefragAnal">Should we do analysis for fragmentation after defrag is done?</param>
        Task ProcessIndexes(List<FragmentIndex> indexList, DefragActionType defragType, bool postDefragAnal = true);


        void PopulateCurrentFragmentationList();
        void RequestStopAnal();

        Task AnalCurrentFragmentationList();
        Task RefreshTotalUsage();
        Task RefreshUnused();
        Task RefreshMissing();
        List<IndexPhysicalStat> GetListPhysicalUsageStats();
        List<FragmentIndex> GetListFragmentedIndexes();
        List<IndexUsageStat> GetListTotalUsageStats();
        /// <summary>
        /// Unlike the other getters, current usage comes back as an AsyncObservableCollection
        /// rather than a List.
        /// </summary>
        AsyncObservableCollection<IndexUsageStat> GetListCurrentUsageStats();
        List<IndexUnused> GetListUnused();
        List<IndexMissing> GetListMissing();
        bool IsHeavyServiceQueryingAllowed();

        bool RefreshCurrentUsageFlag { get; set; }
        bool HasRefreshedFragmentation { get; set; }
        bool HasRefreshedMissing { get; set; }
        bool HasRefreshedUnused { get; set; }
        bool IsRefreshingTotal { get; set; }
        bool IsRefreshingFragmentation { get; set; }
        bool IsRefreshingMissing { get; set; }
        bool IsRefreshingUnused { get; set; }

        void CancelQuery();
    }
}
