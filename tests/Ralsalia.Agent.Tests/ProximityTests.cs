using System;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    [Collection("ConfigEnvironment")]
    public class ProximityTests : IDisposable
    {
        private readonly StandaloneConfigEnvironmentProvider config = new StandaloneConfigEnvironmentProvider();
        private readonly Clock clock = new Clock();
        private readonly EchoPeer peer = new EchoPeer();

        public ProximityTests()
        {
            ConfigEnvironment.SetProvider(config);
        }

        public void Dispose()
        {
            ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
        }

        [Fact]
        public void AnEchoBackWithinTheLimitPassesAtOnce()
        {
            var tester = new ProximityTester(peer, clock);
            tester.StartTest();
            clock.UtcNow += TimeSpan.FromMilliseconds(9);

            Assert.True(tester.HandleEchoResponse());
            Assert.True(tester.Success);
            Assert.Equal(1, peer.Requests);
        }

        [Fact]
        public void ASlowPeerIsPingedAgainUntilTheRetriesRunOutAndThenFails()
        {
            config.SetConfigString("branchPeersProximityRetries", "2");
            var tester = new ProximityTester(peer, clock);
            tester.StartTest();

            clock.UtcNow += TimeSpan.FromMilliseconds(10);
            Assert.False(tester.HandleEchoResponse());
            clock.UtcNow += TimeSpan.FromMilliseconds(10);
            Assert.True(tester.HandleEchoResponse());

            Assert.False(tester.Success);
            Assert.Equal(2, peer.Requests);
        }

        private sealed class Clock : ITimeService
        {
            public DateTime UtcNow { get; set; } = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            public DateTime Now
            {
                get { return UtcNow.ToLocalTime(); }
            }
        }

        private sealed class EchoPeer : IRemotePeer
        {
            public int Requests { get; private set; }

            public void Echo(bool request)
            {
                Assert.True(request);
                Requests++;
            }

            public void RequestImage(long deviceId, ImageInfo imageInfo, Signature[] signatures, bool initiateRetries)
            {
            }

            public void OpenStream(int streamId, Signature signature)
            {
            }

            public void XmitStreamBlock(int streamId, byte[] block, bool isLast)
            {
            }

            public void XmitComplete(ServerError status)
            {
            }
        }
    }
}
