using System;
using System.Collections.Generic;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.BandwidthLimitation;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class BandwidthTests
    {
        [Fact]
        public void OnlyTheClientsInARulesSubnetAreRoutedThroughItsLimiters()
        {
            var rule = new SubnetBandwidthLimit { Id = 1, SubnetMaskV4 = NetUtils.CreateSubnetMaskV4(new AddressItem { Address = "10.0.0.0", Subnet = "255.255.255.0" }) };
            var ruleIn = new Mock<IRateLimiter>();
            var ruleOut = new Mock<IRateLimiter>();
            var limiters = new Dictionary<SubnetBandwidthLimit, ILinkRateLimiter> { { rule, new LinkRateLimiter(ruleIn.Object, ruleOut.Object) } };
            var allocation = new Mock<IBandwidthAllocationManager>();
            allocation.Setup(a => a.Limiters).Returns(limiters);
            allocation.Setup(a => a.UpdateRateLimiters(It.IsAny<Action>())).Callback<Action>(onChange => onChange());
            var clients = new ConnectedClientsTracker();
            IServerConnector inside = Client(clients, 1, "10.0.0.5");
            IServerConnector outside = Client(clients, 2, "10.0.1.5");

            var router = new AkaRouter(allocation.Object, clients, new RealTimeService());
            router.ApplyLimitations(new List<SubnetBandwidthLimit> { rule });

            allocation.Verify(a => a.UpdateUsageAndDemands(It.Is<IList<SubnetBandwidthLimit>>(l => l.Contains(rule))));
            ruleIn.Verify(l => l.AddObserved(), Times.Once());
            ruleOut.Verify(l => l.AddObserved(), Times.Once());

            router.ApplyLimitationsOnNewlyConnectedClient(outside.DeviceId);
            ruleIn.Verify(l => l.AddObserved(), Times.Once());
            router.ApplyLimitationsOnNewlyConnectedClient(inside.DeviceId);
            ruleIn.Verify(l => l.RemoveObserved(), Times.Once());
            ruleIn.Verify(l => l.AddObserved(), Times.Exactly(2));
        }

        private static IServerConnector Client(ConnectedClientsTracker clients, long id, string address)
        {
            var link = new LinkRateLimiter(new ChainedRateLimiter(new Mock<IRateLimiter>().Object), new ChainedRateLimiter(new Mock<IRateLimiter>().Object));
            var context = new Mock<IServerConnector>();
            context.Setup(c => c.DeviceId).Returns(new ContainerId(id));
            context.Setup(c => c.Connection).Returns(new ConnectionInformation(new ContainerId(id), link,
                new AddressItem { Address = address, Subnet = "255.255.255.0" }, null, TimeZoneInfo.Utc));
            IServerConnector previous;
            clients.SetIfDifferentFromPrevious(context.Object, out previous);
            return context.Object;
        }
    }
}
