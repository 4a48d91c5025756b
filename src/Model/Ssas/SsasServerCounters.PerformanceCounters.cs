/*
 * Holds one public auto-property for each performance counter that SsasServerCounters reads, plus
 * a private list for a group of counters of any size. The properties hold no logic, so whatever
 * code assigns them decides which are live. Reading one that was never assigned throws a
 * NullReferenceException, so readers must check for null first.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace quateRo.Model.Ssas
{
    /// <summary>
    /// The performance counters that ConnectCounters connects: the instance's own categories
    /// (cache, connection, locks, MDX, memory, processing, storage engine, threads) and the
    /// machine's processor, cache, disk and network counters. Each stays null until connected.
    /// </summary>
    public partial class SsasServerCounters
    {
        /// <summary>
        /// This field has no initializer, so it stays null until something assigns it. Code that
        /// loops over it must handle both null and an empty list.
        /// </summary>
        List<PerformanceCounter> nicCounters;

        /// <summary>
        /// Assigning a new counter only swaps the reference. The setter does not dispose the
        /// previous PerformanceCounter, which is IDisposable, so the code replacing it must release
        /// it.
        /// </summary>
        public PerformanceCounter CacheCurrentKbCounter { get; set; }
        public PerformanceCounter CacheDirectHitRatioCounter { get; set; }
        /// <summary>
        /// If the assigned counter is a rate type, NextValue computes its result from two
        /// successive samples. Its first call therefore returns 0, and only later calls give a real
        /// rate.
        /// </summary>
        public PerformanceCounter CacheDirectHitsSecCounter { get; set; }
        public PerformanceCounter CacheEvictionsSecCounter { get; set; }
        public PerformanceCounter CacheInsertsSecCounter { get; set; }
        public PerformanceCounter CacheKbAddedSecCounter { get; set; }
        public PerformanceCounter CacheLookupsSecCounter { get; set; }
        public PerformanceCounter CacheMissesSecCounter { get; set; }
        public PerformanceCounter ConnectionCurrentConnectionsCounter { get; set; }
        public PerformanceCounter ConnectionCurrentSessionsCounter { get; set; }
        /// <summary>
        /// The category, counter and instance that each property reads come from the
        /// PerformanceCounter object assigned to it, not from the property's name.
        /// </summary>
        public PerformanceCounter CpuPcCounter { get; set; }
        public PerformanceCounter CpuUserPcCounter { get; set; }
        public PerformanceCounter FileSystemCacheCopyReadsSecCounter { get; set; }
        public PerformanceCounter FileSystemCacheFastReadsSecCounter { get; set; }
        public PerformanceCounter LocksCurrentCounter { get; set; }
        public PerformanceCounter LocksCurrentLatchWaitsCounter { get; set; }
        public PerformanceCounter LocksCurrentLockWaitsCounter { get; set; }
        public PerformanceCounter LocksTotalDeadlocksCounter { get; set; }
        public PerformanceCounter LogicalDiskReadsSecCounter { get; set; }
        public PerformanceCounter LogicalDiskWritesSecCounter { get; set; }
        public PerformanceCounter MdxTotalCellsCalculatedCounter { get; set; }
        public PerformanceCounter MdxTotalRecomputesCounter { get; set; }
        public PerformanceCounter MdxTotalSonarSubcubesCounter { get; set; }
        public PerformanceCounter MemoryAggCacheKbCounter { get; set; }
        public PerformanceCounter MemoryFileStoreKbCounter { get; set; }
        public PerformanceCounter MemoryFileStoreKbReadsSecCounter { get; set; }
        public PerformanceCounter MemoryFileStoreKbWritesSecCounter { get; set; }
        public PerformanceCounter MemoryQuotaKbCounter { get; set; }
        public PerformanceCounter MemoryUsedKbCounter { get; set; }
        public PerformanceCounter MemoryVertipaqMemMappedKbCounter { get; set; }
        public PerformanceCounter MemoryVertipaqNonPagedKbCounter { get; set; }
        public PerformanceCounter MemoryVertipaqPagedKbCounter { get; set; }
        public PerformanceCounter ProcAggregationsMemBytesCounter { get; set; }
        public PerformanceCounter ProcAggregationsRowsCreatedSecCounter { get; set; }
        public PerformanceCounter ProcAggregationsRowsMergedSecCounter { get; set; }
        public PerformanceCounter ProcIndexesMolapRowsSecCounter { get; set; }
        public PerformanceCounter ProcIndexesPartitionsBeingProcessedCounter { get; set; }
        public PerformanceCounter ProcessingRowsConvertedSecCounter { get; set; }
        public PerformanceCounter ProcessingRowsReadSecCounter { get; set; }
        public PerformanceCounter ProcessingRowsWrittenSecCounter { get; set; }
        public PerformanceCounter StorageEngineAggHitsSecCounter { get; set; }
        public PerformanceCounter StorageEngineAggLookupsSecCounter { get; set; }
        public PerformanceCounter StorageEngineAvgQueryTimeMsCounter { get; set; }
        public PerformanceCounter StorageEngineBytesSentToClientSecCounter { get; set; }
        public PerformanceCounter StorageEngineQueriesFromCacheDirectSecCounter { get; set; }
        public PerformanceCounter StorageEngineQueriesFromCacheFilteredSecCounter { get; set; }
        public PerformanceCounter StorageEngineQueriesFromFileSecCounter { get; set; }
        public PerformanceCounter ThreadsProcessingPoolBusyIoThreadsCounter { get; set; }
        public PerformanceCounter ThreadsProcessingPoolBusyNonIoThreadsCounter { get; set; }
        public PerformanceCounter ThreadsProcessingPoolBusyThreadsCounter { get; set; }
        public PerformanceCounter ThreadsQueryPoolBusyThreadsCounter { get; set; }
        /// <summary>
        /// With public setters, any caller can overwrite or null out a counter at any time. Code
        /// that samples these on another thread should copy the reference to a local variable
        /// before testing and using it.
        /// </summary>
        public PerformanceCounter UserConnectionsCounter { get; set; }
    }
}
