using System;
using Ralsalia.Net.Throttling;
using Xunit;

namespace Ralsalia.Net.Tests
{
    public class ThrottlingTests
    {
        [Fact]
        public void BytesBeyondTheAllowedRateWaitUntilTheirTimeHasCome()
        {
            var scheduler = new ManualScheduler();
            var limiter = new RateLimiter(scheduler, new SimpleBandwidthSensor(scheduler), "test") { MaxAllowedThroughput = 10240 };
            bool released = false;

            // The first request opens the window; the second makes 20480 bytes, due 2 s after it opened.
            Assert.Equal(AsyncPaceStatus.Completed, limiter.Pace(10240, () => { }));
            Assert.Equal(AsyncPaceStatus.Pending, limiter.Pace(10240, () => released = true));
            Assert.Equal(TimeSpan.FromMilliseconds(2000), scheduler.LastTimer.DueTime);
            Assert.False(released);

            scheduler.UtcNow += TimeSpan.FromSeconds(2);
            scheduler.LastTimer.Fire();
            Assert.True(released);
        }

        [Fact]
        public void WithoutALimitEveryRequestPassesAtOnce()
        {
            var scheduler = new ManualScheduler();
            var limiter = new RateLimiter(scheduler, new SimpleBandwidthSensor(scheduler), "test");

            Assert.Equal(AsyncPaceStatus.Completed, limiter.Pace(1 << 30, () => { }));
            Assert.Equal(AsyncPaceStatus.Completed, limiter.Pace(1 << 30, () => { }));
        }
    }
}
