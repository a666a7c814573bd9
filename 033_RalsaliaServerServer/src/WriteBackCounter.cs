/*
 * Collects per-container byte and file counts from completed transfer blocks in a shared cache.
 * Each increment updates the cache under its lock. Once the time granularity in milliseconds has
 * passed since LastFlushTime, the cache is snapshotted and cleared, the batch is queued through
 * ServerEnvironment to the constructor's callback, and each entry's agent gets its totals.
 * ContainerFinalizeCount does this for a single container. ServerEnvironment must be set before
 * any flush or finalize that finds data.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common.DataStructures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    public class WriteBackCounter : IWriteBackCounter
    {
        private int sizeGranularity = DefaultSizeGranularity;
        private int fileGranularity = DefaultFileGranularity;
        private int timeGranularity = DefaultTimeGranularity;
        private const int DefaultSizeGranularity = 5242880;
        private const int DefaultFileGranularity = 100;
        /// <summary>
        /// Default time between flushes in milliseconds, so at least 20 seconds.
        /// </summary>
        private const int DefaultTimeGranularity = 20000;

        /// <summary>
        /// Receives each batch, always through ServerEnvironment.QueueWorkItem rather than by a
        /// direct call.
        /// </summary>
        private readonly Action<IDictionary<ContainerId, CounterInfo>> containerIncrementDoneCount;
        /// <summary>
        /// Holds pending totals per container; lookups combined with inserts or updates are done
        /// under a lock on this object.
        /// </summary>
        private readonly IDictionary<ContainerId, CounterInfo> counterCache;

        public int SizeGranularity
        {
            get { return sizeGranularity; }
            set { sizeGranularity = value; }
        }

        public int TimeGranularity
        {
            get { return timeGranularity; }
            set { timeGranularity = value; }
        }

        public int FileGranularity
        {
            get { return fileGranularity; }
            set { fileGranularity = value; }
        }

        public DateTime LastFlushTime { get; set; }

        public WriteBackCounter(
            Action<IDictionary<ContainerId, CounterInfo>> containerIncrementDoneCount, 
            DateTime createTime)
        {
            LastFlushTime = createTime;
            this.containerIncrementDoneCount = containerIncrementDoneCount;
            counterCache = new SyncDictionary<ContainerId, CounterInfo>();
        }

        public IServerEnvironment ServerEnvironment { get; set; }

        private IDictionary<ContainerId, CounterInfo> SwapCounterCache()
        {
            var result = new Dictionary<ContainerId, CounterInfo>();
            // Copying and clearing happen under the same lock. An increment therefore lands either
            // in this batch or in a fresh entry created after the clear, never in both.
            lock (counterCache)
            {
                foreach (var values in counterCache)
                {
                    var tmpResult =
                        new CounterInfo(values.Value.IsUpload) { ByteCountSum = values.Value.ByteCountSum, FileCountSum = values.Value.FileCountSum, Agent = values.Value.Agent };
                    result[values.Key] = tmpResult;
                }
                counterCache.Clear();
                return result;
            }
        }

        public void ContainerIncrementDoneCount(
            ContainerId containerId, 
            bool isUpload, 
            long byteCount, 
            bool isLastBlock, 
            DateTime now,
            IRemoteAgent agent)
        {
            CounterInfo cachedInfo;
            lock (counterCache)
            {
                // Example: a 65536-byte last block adds 65536 to ByteCountSum and 1 to
                // FileCountSum; earlier blocks of the same file add bytes only.
                GetCachedInfo(containerId, isUpload, out cachedInfo);
                cachedInfo.ByteCountSum += byteCount;
                cachedInfo.FileCountSum += isLastBlock ? 1 : 0;
                // The latest agent replaces any earlier one. The overload without an agent stores
                // null, so that container's next flush sends no progress to a client.
                cachedInfo.Agent = agent;
            }
            if (CheckForFlush(now))
            {
                FlushCounters(now);
            }
        }

        public void ContainerIncrementDoneCount(
            ContainerId containerId,
            bool isUpload,
            long byteCount,
            bool isLastBlock,
            DateTime now)
        {
            ContainerIncrementDoneCount(containerId, isUpload, byteCount, isLastBlock, now, null);
        }

        private void FlushCounters(DateTime now)
        {
            IDictionary<ContainerId, CounterInfo> dbUpdate = SwapCounterCache();

            // Update Container
            ServerEnvironment.QueueWorkItem(() => containerIncrementDoneCount(dbUpdate));

            // send countersToClient:
            foreach (var value in dbUpdate)
            {
                // Client progress is sent on the calling thread right away, without waiting for
                // the queued database update.
                value.Value.SendCountersToClient();
            }

            // Only a full flush resets the timer; ContainerFinalizeCount leaves it alone.
            LastFlushTime = now;
        }

        public void ContainerFinalizeCount(ContainerId containerId, bool isUpload, DateTime now)
        {
            CounterInfo cachedInfo;
            var copy = new Dictionary<ContainerId, CounterInfo>();

            lock (counterCache)
            {
                if (counterCache.TryGetValue(containerId, out cachedInfo))
                {
                    CounterInfo tmpResult = new CounterInfo(cachedInfo.IsUpload) { ByteCountSum = cachedInfo.ByteCountSum, FileCountSum = cachedInfo.FileCountSum, Agent = cachedInfo.Agent };
                    copy[containerId] = tmpResult;

                    counterCache.Remove(containerId);
                }
            }

            // When the container had no entry, nothing is queued and no progress is sent.
            if (copy.ContainsKey(containerId))
            {
                // Update Container
                ServerEnvironment.QueueWorkItem(() => containerIncrementDoneCount(copy));
                copy[containerId].SendCountersToClient();
            }
        }

        private bool CheckForFlush(DateTime now)
        {
            // Example: 19999 ms after LastFlushTime gives no flush, while 20000 ms flushes. A now
            // earlier than LastFlushTime is negative and never flushes.
            if ((now - LastFlushTime).TotalMilliseconds < timeGranularity)
            {
                return false;
            }

            return true;
        }

        private void GetCachedInfo(ContainerId containerId, bool isUpload, out CounterInfo cachedInfo)
        {
            // isUpload only matters when an entry is created; an existing entry keeps its first
            // direction.
            if (counterCache.TryGetValue(containerId, out cachedInfo))
            {
                return;
            }

            cachedInfo = new CounterInfo(isUpload);
            counterCache[containerId] = cachedInfo;
        }
    }

    /// <summary>
    /// Running totals for one container, plus the agent last given for it.
    /// </summary>
    public class CounterInfo
    {
        private readonly bool isUpload;

        public CounterInfo(bool isUpload)
        {
            this.isUpload = isUpload;
            ByteCountSum = 0;
        }

        public bool IsUpload
        {
            get { return isUpload; }
        }

        public IRemoteAgent Agent { get; set; }

        public long ByteCountSum { get; set; }

        public int FileCountSum { get; set; }

        public void SendCountersToClient()
        {
            // With no agent nothing goes to a client, though the totals still reach the batch
            // callback.
            if (Agent != null)
            {
                Agent.OnProgressUpdate(ByteCountSum, FileCountSum);
            }
        }
    }
}
