using System;
using System.Collections.Generic;
using Moq;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.WakeOnLan;
using Ralsalia.Net.Client;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Server;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class WakeOnLanTests
    {
        [Fact]
        public void TheServerAndEachConnectedBranchReflectorBroadcastTheMagicPackets()
        {
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, IList<Container>>>())).Returns((Func<ISession, IList<Container>> query) => query(null));
            var operations = new Mock<ICommonStorageOperations>();
            operations.Setup(o => o.ListActiveBranchReflectors(null, false)).Returns(new List<Container>
            {
                new Container { ContainerId = new ContainerId(7) }, new Container { ContainerId = new ContainerId(8) }
            });
            var reflectorChannel = new Mock<IRemoteAgentChannel>();
            var reflector = new Mock<IServerConnector>();
            reflector.Setup(c => c.DeviceId).Returns(new ContainerId(7));
            reflector.Setup(c => c.Callback).Returns(reflectorChannel.Object);
            var clients = new ConnectedClientsTracker();
            IServerConnector previous;
            clients.SetIfDifferentFromPrevious(reflector.Object, out previous);
            var pitcher = new Mock<IWolPitcher>();

            new WolCoordinator(pitcher.Object, operations.Object, storage.Object).AskBranchReflectorsToBroadcastWakeOnLan(clients, "001122aabbcc");

            pitcher.Verify(p => p.WakeOnLan("001122aabbcc"));
            reflectorChannel.Verify(c => c.BroadcastWakeOnLan("001122aabbcc"), Times.Once());
        }
    }
}
