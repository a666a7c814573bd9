/*
 * Measures throughput by counting the bytes passed to Sample and dividing by the seconds since the
 * previous GetAverageThroughput call, which then clears the count and restarts the window. Idle
 * time is ignored and no peak is tracked.
 */
using System;
using System.Runtime.CompilerServices;
using Ralsalia.Common.Time;

namespace Ralsalia.Net.Throttling
{
    public class SimpleBandwidthSensor : IBandwidthSensor
    {
        private readonly ITimeService timeService;

        private DateTime lastTimeStamp;
        private long totalBytes;

        public SimpleBandwidthSensor(ITimeService timeService)
        {
            this.timeService = timeService;
            lastTimeStamp = timeService.UtcNow;
        }

        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void Sample(long bytes)
        {
            totalBytes += bytes;
        }

        public void SampleIdle(long idleMs)
        {
            // do nothing
        }

        /// <summary>
        /// Each call consumes the window: 10000 bytes over 2 s returns 5000 and resets, so callers
        /// sharing one sensor split the samples between them. A near-zero interval gets 0.00001 s
        /// added.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public double GetAverageThroughput()
        {
            DateTime now = timeService.UtcNow;
            double dt = (now - lastTimeStamp).TotalSeconds;
            dt += Math.Abs(dt) < 0.00001 ? 0.00001 : 0; // avoid division by zero
            double res = totalBytes / dt;
            totalBytes = 0;
            lastTimeStamp = now;
            return res;
        }

        public double GetPeakThroughput()
        {
            // NaN here shows as [UNKNOWN] in NetShaper's link-state logs.
            return Double.NaN;
        }
    }
}
