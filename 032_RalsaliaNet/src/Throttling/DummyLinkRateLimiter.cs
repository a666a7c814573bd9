using System;

namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// A link limiter that never throttles: every pace completes at once, and only the bytes are
    /// counted by each direction's bandwidth sensor.
    /// </summary>
    public class DummyLinkRateLimiter : ILinkRateLimiter
    {
        public DummyLinkRateLimiter()
        {
            In = new UnlimitedRateLimiter();
            Out = new UnlimitedRateLimiter();
        }

        public IRateLimiter In { get; private set; }

        public IRateLimiter Out { get; private set; }

        public void Dispose()
        {
        }

        private sealed class UnlimitedRateLimiter : IRateLimiter
        {
            private readonly IBandwidthSensor sensor = new SimpleBandwidthSensor(new Ralsalia.Common.Time.RealTimeService());
            private int observed;

            public UnlimitedRateLimiter()
            {
                MaxAllowedThroughput = double.PositiveInfinity;
            }

            public IBandwidthSensor BandwidthSensor { get { return sensor; } }

            public double MinAllowedThroughput { get; set; }

            public double MaxAllowedThroughput { get; set; }

            public int PacingResetTime { get; set; }

            public int MinSleepTime { get; set; }

            public int MaxSleepTime { get; set; }

            public int MinBytesToPace { get; set; }

            public AsyncPaceStatus Pace(long bytes, Action onPaceCompleted)
            {
                sensor.Sample(bytes);
                return AsyncPaceStatus.Completed;
            }

            public void AddObserved()
            {
                ++observed;
            }

            public void RemoveObserved()
            {
                --observed;
            }

            public int ReportTotalObserved()
            {
                return observed;
            }

            public void Dispose()
            {
            }
        }
    }
}
