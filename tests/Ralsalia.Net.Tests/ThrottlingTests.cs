using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;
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

        [Fact]
        public void APeriodicProbeReportsTheOutgoingTrafficSinceTheLastReadToTheRateLogic()
        {
            var scheduler = new ManualScheduler();
            var rateLogic = new RecordingRateLogic();
            var channel = new InstantProbeChannel { RateLimiter = new DefaultNetEnvironment().LinkRateLimiter };
            var shaper = new NetShaper(rateLogic, scheduler, new InlineThreads());
            shaper.Start(channel);

            channel.RateLimiter.Out.Pace(100000, () => { });
            scheduler.LastTimer.Fire();

            Assert.True(rateLogic.LastTransfer > 0, "reported " + rateLogic.LastTransfer);
        }

        private sealed class RecordingRateLogic : IAdaptiveRateLogic
        {
            public double LastTransfer = double.NaN;

            public double CurrentBaseRtt { get { return 10; } }

            public double CurrentBaseBandwidth { get { return 1000000; } }

            public void ReportBase(double rtt, double bandwidth)
            {
            }

            public void ReportState(double probeRtt, double avgTransfer)
            {
                LastTransfer = avgTransfer;
            }

            public bool IsLan()
            {
                return false;
            }

            public double GetRate()
            {
                return 1000000;
            }

            public void Reset()
            {
            }
        }

        private sealed class InlineThreads : IThreadSevices
        {
            public void QueueWorkItem(Action callback)
            {
                callback();
            }

            public void QueueWorkItem<T>(Action<T> callback, T param)
            {
                callback(param);
            }
        }

        private sealed class InstantProbeChannel : IRemoteChannel
        {
            public ILinkRateLimiter RateLimiter { get; set; }

            public void Probe(ProbeOptions options, OnProbeComplete callback)
            {
                callback(10, 1000000);
            }

            public void ReloadConfig(IConfigEnvironmentProvider configProvider)
            {
            }
        }
    }
}
