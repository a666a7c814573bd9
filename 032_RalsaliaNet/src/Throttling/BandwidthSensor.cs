using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ralsalia.Common.Time;

namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Counts sampled bytes in one-second buckets over the last WindowSeconds seconds. The average
    /// is the window's bytes over the time it covers, so idle seconds lower it; the peak is the
    /// busiest second seen so far. Unlike SimpleBandwidthSensor, reading does not reset anything.
    /// </summary>
    public class BandwidthSensor : IBandwidthSensor
    {
        private const int WindowSeconds = 10;

        private readonly ITimeService timeService;
        private readonly Queue<KeyValuePair<long, long>> buckets = new Queue<KeyValuePair<long, long>>();
        private readonly long startSecond;
        private long currentSecond;
        private long currentBytes;
        private long windowBytes;
        private double peak;

        public BandwidthSensor(ITimeService timeService)
        {
            this.timeService = timeService;
            startSecond = CurrentSecond();
            currentSecond = startSecond;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Sample(long bytes)
        {
            Advance(CurrentSecond());
            currentBytes += bytes;
            windowBytes += bytes;
            peak = Math.Max(peak, currentBytes);
        }

        /// <summary>
        /// Idle time needs no bookkeeping: seconds with no sample are empty buckets of the window.
        /// </summary>
        public void SampleIdle(long idleMs)
        {
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public double GetAverageThroughput()
        {
            long now = CurrentSecond();
            Advance(now);
            long windowStart = Math.Max(startSecond, now - WindowSeconds + 1);
            return windowBytes / (double)(now - windowStart + 1);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public double GetPeakThroughput()
        {
            return peak;
        }

        private long CurrentSecond()
        {
            return timeService.UtcNow.Ticks / TimeSpan.TicksPerSecond;
        }

        private void Advance(long now)
        {
            if (now != currentSecond)
            {
                buckets.Enqueue(new KeyValuePair<long, long>(currentSecond, currentBytes));
                currentSecond = now;
                currentBytes = 0;
            }
            while (buckets.Count > 0 && buckets.Peek().Key <= now - WindowSeconds)
            {
                windowBytes -= buckets.Dequeue().Value;
            }
        }
    }
}
