/*
 * Accumulates byte counts per counter and forwards a counter's running sum to updateMethod only
 * when enough bytes or enough time have built up since its last flush. The first value ever seen
 * for a counter is flushed at once. Cache reads and resets happen under a lock on the cache, while
 * updateMethod is invoked outside it with the sum captured under the lock and the caller's time.
 */
namespace Ralsalia.Server.Server.Database
{
    using System;
    using System.Collections.Generic;

    using Ralsalia.Common.DataStructures;
    using Ralsalia.Common.Stat;

    public class StatisticsBuffer : IStatisticsBuffer
    {
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes.
        /// </summary>
        private const int DefaultSizeGranularity = 50 * 1024 * 1024;
        private const int DefaultTimeGranularity = 60000; // 1min
        private readonly Action<CounterNames, long, DateTime> updateMethod;
        private readonly IDictionary<CounterNames, StatisticsInfo> counterCache;
        private int sizeGranularity = DefaultSizeGranularity;
        private int timeGranularity = DefaultTimeGranularity;

        public StatisticsBuffer(Action<CounterNames, long, DateTime> updateMethod)
        {
            this.updateMethod = updateMethod;
            this.counterCache = new SyncDictionary<CounterNames, StatisticsInfo>();
        }

        /// <summary>
        /// Write-only, with no locking; a new value applies to the next flush check.
        /// </summary>
        public int SizeGranularity
        {
            set { this.sizeGranularity = value; }
        }

        public int TimeGranularity
        {
            set { this.timeGranularity = value; }
        }

        public void UpdateCounter(CounterNames counter, long byteCount, DateTime time)
        {
            var flush = true;
            long sum;
            lock (counterCache)
            {
                StatisticsInfo cachedInfo;
                // True means the entry was just created, so this call flushes whatever was added.
                var firstValueInCache = this.GetCachedInfo(counter, out cachedInfo);
                cachedInfo.ByteCountSum += byteCount;

                // no need to check flush conditions if this is the first value in the cache - the cache will be flushed anyway
                if (!firstValueInCache)
                {
                    // Example with the defaults: 10 MB summed and 30 s elapsed gives no flush, but
                    // the same sum at 61 s flushes, and so does 52,428,800 bytes or more at any
                    // time.
                    flush = this.CheckForFlush(cachedInfo);
                }

                // The sum is copied before Reset, so the flushed value survives the reset.
                sum = cachedInfo.ByteCountSum;

                if (flush)
                {
                    cachedInfo.Reset();
                }
            }

            if (flush)
            {
                // Calling outside the lock keeps a slow updateMethod from holding up other
                // counters, but flushes from concurrent calls can reach it in any order.
                this.updateMethod.Invoke(counter, sum, time);
            }
        }

        private bool CheckForFlush(StatisticsInfo cachedInfo)
        {
            if (cachedInfo.ByteCountSum < this.sizeGranularity)
            {
                // Elapsed time is measured with DateTime.Now, not the time argument passed to
                // UpdateCounter.
                var elapsedSinceLastFlush = (DateTime.Now - cachedInfo.LastFlushTime).TotalMilliseconds;
                if (elapsedSinceLastFlush < this.timeGranularity)
                {
                    return false;
                }
            }

            return true;
        }

        private bool GetCachedInfo(CounterNames counter, out StatisticsInfo cachedInfo)
        {
            var dictionaryContainsCounter = this.counterCache.TryGetValue(counter, out cachedInfo);
            if (dictionaryContainsCounter)
            {
                return false;
            }

            cachedInfo = new StatisticsInfo();
            this.counterCache[counter] = cachedInfo;
            return true;
        }
    }
}
