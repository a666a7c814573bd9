/*
 * Feeds statistic updates into a writable Windows performance counter and releases the counter
 * when disposed. Each update adds its delta to a running total kept in the instance. The new total
 * is then published as the counter's raw value, so the counter shows a cumulative sum rather than
 * the last delta.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;

namespace Ralsalia.Common.PerformanceCounters
{
    public class PerformanceCounterUpdater<TCounterNames> : ICounterSubscriber<TCounterNames>, IDisposable
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (PerformanceCounterUpdater<TCounterNames>));

        private readonly PerformanceCounter performanceCounter;
        private long total;

        public PerformanceCounterUpdater(PerformanceCounter performanceCounter)
        {
            this.performanceCounter = performanceCounter;
        }

        public void UpdateCounter(TCounterNames counter, long value)
        {
            // Example: deltas 3 then -1 publish 3, then 2; Interlocked.Add keeps the total exact
            // when updates arrive on several threads.
            performanceCounter.RawValue = Interlocked.Add(ref total, value);
        }

        public void Dispose()
        {
            // Close and Dispose are guarded separately, so a failure in one is logged as a warning
            // and the other still runs; only exceptions ExceptionUtils deems fatal escape.
            try
            {
                performanceCounter.Close();
            }
            catch (Exception e)
            {
                if(ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                
                logger.Warn("Failed to close a performance counter", e);
            }

            try
            {
                performanceCounter.Dispose();
            }
            catch (Exception e)
            {
                if(ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Warn("Failed to dispose a performance counter", e);
            }
        }
    }
}
