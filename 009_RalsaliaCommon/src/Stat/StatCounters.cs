/*
 * Declares the counter names and the contracts that move runtime counter values. Subscribers
 * register for one counter at a time with an ICounterPublisher and receive new values through
 * UpdateCounter. IClusteredStat is a separate path: it takes values by integer index and hands
 * them back together as a long array. The publisher and subscriber types are generic over the
 * counter key, and CounterNames is the key enum declared here.
 */
namespace Ralsalia.Common.Stat
{
    #region Interfaces
    /// <summary>
    /// Values arrive one at a time through Update with an integer index and come back all together
    /// from GetCachedStat as a long array.
    /// </summary>
    public interface IClusteredStat
    {
        void Update(int index, long value);

        void Stop();

        long[] GetCachedStat();
    }

    /// <summary>
    /// TCounterNames is the key type, so these contracts are not tied to CounterNames and can be
    /// used with any key type.
    /// </summary>
    public interface ICounterSubscriber<TCounterNames>
    {
        void UpdateCounter(TCounterNames counter, long value);
    }

    public interface ICounterPublisher<TCounterNames>
    {
        /// <summary>
        /// A subscription covers a single counter; a subscriber that wants several counters must
        /// call this once for each of them.
        /// </summary>
        void Subscribe(TCounterNames counter, ICounterSubscriber<TCounterNames> subscriber);

        void Unsubscribe(TCounterNames counter, ICounterSubscriber<TCounterNames> subscriber);

        /// <summary>
        /// Drops every subscription on every counter in one call, whereas Unsubscribe removes just
        /// one counter and subscriber pair.
        /// </summary>
        void UnsubscribeAll();
    }

    /// <summary>
    /// No member has an explicit value, so each one equals its position counted from 0.
    /// TransportUncompressedBytesSent is 0, TransportCompressedBytesSent is 1, and the last,
    /// ExplorerManifestLruCacheSize, is 123. Inserting or removing a member in the middle shifts
    /// every later number. That matters wherever these values are stored or sent as integers rather
    /// than as names.
    /// </summary>
    public enum CounterNames
    {
        TransportUncompressedBytesSent,
        TransportCompressedBytesSent,
        TransportUncompressedBytesReceived,
        TransportCompressedBytesReceived,
        TotalBytesToReceive,
        TotalBytesToReceiveAfterDedup,
        TotalBytesReceivedFromPeers,
        TotalBytesToSend,
        TotalBytesToSendAfterDedup,
        MetaDataCacheMisses,
        MetaDataCacheHits,
        MetaDataSetOnDataCreate,
        ChuckStoreCacheHits,
        ChuckStoreCacheMisses,
        ChunkStoreNegativeTableHits,
        ChunkStoreNegativeTableMisses,
        ChunkStoreCacheReads,
        ChunkStoreCacheWrites,
        ChunkStoreCacheGroupOverflow,
        ChunkStoreCacheGroupEviction,
        ChunkStoreCacheGroupSize,
        ChunkStoreCacheMemoryFootprint,
        FileHandleCacheHits,
        FileHandleCacheMisses,
        FileHandleCacheTotalAccess,
        ChunkDiffTotalFiles,
        ChunkDiffTotalBlocks,
        ChunkDiffMissBlocks,
        FileSystemOpenTime,
        FileSystemReadTime,
        FileSystemWriteTime,
        FileSystemCloseTime,
        FileSystemMoveTime,
        FileSystemDeleteTime,
        FileSystemSetmetaTime,
        FileSystemLockTime,
        FileConstructorMemorySize,
        DedupFileSystemNewFilePointers,
        DedupFileSystemNewSisFiles,
        DedupFileSystemRefCountChanges,
        DedupFileSystemVirtualPointers,
        NumDayZeroUploads,
        NumBiDownloads,
        NumActiveUploads,
        NumActiveDownloads,
        BackpressureUsedMemory,
        BackpressureEntriesInQueue,
        BackpressurePendingEnqueueOps,
        BackpressureNotPendingAnymoreEnqueueOps,
        BackpressureEnqueues,
        BackpressureDequeues,
        BackpressureHeavyEntriesInQueue,
        TotalNumberOfSockets,
        DatabaseBusySessions,
        DatabaseWaitsForSession,
        DatabaseTransactions,
        SisTransactionEnqueues,
        SisTransactionDequeues,
        FlatteningQueueLength,
        FlatteningIops,
        NativeObjects,
        PinnedObjects,
        Win32Handles,
        FindFileHandles,
        OverlappedObjects,
        OverlappedHeldRoots,
        MemoryCounterUsedBytes,
        MemoryCounterAllocationCount,
        MemoryCounterDeniedAllocationCount,
        MemoryCounterTotalAllocationRequests,
        ThrottledReasonMemory,
        ThrottledReasonWaitingToFlatten,
        ThrottledReasonWaitingForPrevRequestCleanup,
        ThrottledReasonUploadThresholdExceeded,
        ThrottledReasonDownloadThresholdExceeded,
        FilePortalCacheSize,
        MetaDataInMemoryCacheSize,
        DataInMemoryCacheSize,
        NonResponsiveServerDisconnects,
        BaseImageMachineInventory,
        DedupPhaseOfflineDevices,
        QueriesCached,
        BaseImageCvdObject,
        /// <summary>
        /// This block is a grid of 30 members. The three phases (Open, Data, Close) times NonHeavy
        /// and Heavy give six entries, repeated in the same order for Duration, TimeInQueue,
        /// TimeInQueueBase, InQueue and Running. Keeping that six-entry order for any added measure
        /// keeps the grid regular.
        /// </summary>
        ExecutionTaskOpenNonHeavyDuration,
        ExecutionTaskOpenHeavyDuration,
        ExecutionTaskDataNonHeavyDuration,
        ExecutionTaskDataHeavyDuration,
        ExecutionTaskCloseNonHeavyDuration,
        ExecutionTaskCloseHeavyDuration,
        ExecutionTaskOpenNonHeavyTimeInQueue,
        ExecutionTaskOpenHeavyTimeInQueue,
        ExecutionTaskDataNonHeavyTimeInQueue,
        ExecutionTaskDataHeavyTimeInQueue,
        ExecutionTaskCloseNonHeavyTimeInQueue,
        ExecutionTaskCloseHeavyTimeInQueue,
        ExecutionTaskOpenNonHeavyTimeInQueueBase,
        ExecutionTaskOpenHeavyTimeInQueueBase,
        ExecutionTaskDataNonHeavyTimeInQueueBase,
        ExecutionTaskDataHeavyTimeInQueueBase,
        ExecutionTaskCloseNonHeavyTimeInQueueBase,
        ExecutionTaskCloseHeavyTimeInQueueBase,
        ExecutionTaskOpenNonHeavyInQueue,
        ExecutionTaskOpenHeavyInQueue,
        ExecutionTaskDataNonHeavyInQueue,
        ExecutionTaskDataHeavyInQueue,
        ExecutionTaskCloseNonHeavyInQueue,
        ExecutionTaskCloseHeavyInQueue,
        ExecutionTaskOpenNonHeavyRunning,
        ExecutionTaskOpenHeavyRunning,
        ExecutionTaskDataNonHeavyRunning,
        ExecutionTaskDataHeavyRunning,
        ExecutionTaskCloseNonHeavyRunning,
        ExecutionTaskCloseHeavyRunning,
        NumberOfFallThroughsOnExist,
        LruMissOnFetch,
        BloomMissOnFetch,
        ArchiveAboutToRun,
        ArchiveItemsClaimedOk,
        LruShortDisconnectInfoCacheHitCount,
        SisIncrementRefCountOperations,
        SisDecrementRefCountOperations,
        ThrottlingCounterUploadSent,
        ThrottlingCounterDownloadSent,
        ExplorerManifestLruCacheSize
    }
    #endregion
}
