using System;
using System.Collections.Generic;
using System.Net;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.Throttling;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    /// <summary>
    /// The agent as the desktop service drives it, in its real environment over a disk folder,
    /// connected through a connector that hands it a server channel at once; the test answers for
    /// the server.
    /// </summary>
    [Collection("ConfigEnvironment")]
    public class AgentConnectionTests : IDisposable
    {
        /// <summary>
        /// The desktop's agent environment with the network connector alone standing in.
        /// </summary>
        private class LoopbackAgentEnvironment : RealAgentEnvironment
        {
            private readonly IConnector connector;

            public LoopbackAgentEnvironment(DiskFileSystem disk, IConnector connector)
                : base(disk, null, null, new AgentNetEnvironment(disk), null, new Stub<IEventReporter>().Object, disk.Full(""))
            {
                this.connector = connector;
            }

            public override IConnector CreateNetworkConnector(string host)
            {
                return connector;
            }
        }

        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly Stub<IRemoteServerChannel> server = new Stub<IRemoteServerChannel>();
        private readonly Agent agent;
        private StateType? stateWhileConnecting;

        public AgentConnectionTests()
        {
            server.Answer("get_RateLimiter", args => new DummyLinkRateLimiter());
            var connector = new Stub<IConnector>().Answer("Connect", args =>
            {
                stateWhileConnecting = StateOf(agent);
                ((OnAgentConnection)args[2])(server.Object, new IPEndPoint(IPAddress.Loopback, 4000), false);
                return null;
            });
            agent = new Agent(new Stub<IPersistentConfigEnvironmentProvider>().Object, new LoopbackAgentEnvironment(disk, connector.Object));
        }

        public void Dispose()
        {
            disk.Dispose();
        }

        [Fact]
        public void AuthenticationConnectsThroughTheAuthenticatingStateAndADisconnectFailsWhatIsPending()
        {
            Assert.Equal(StateType.Disconnected, StateOf(agent));
            var results = new List<ServerError>();
            agent.Authenticate(new ContainerCharacteristics(), (status, info) => results.Add(status), "server");
            Assert.Equal(StateType.Authenticating, stateWhileConnecting);

            long requestId = (long)server.CallsTo("Authenticate")[0][0];
            agent.OnAuthenticateComplete(requestId, ServerError.Success, new AuthenticationInfo(new ServerInfo(), new ContainerId { Id = 12 }, 0));
            Assert.Equal(StateType.Connected, StateOf(agent));
            Assert.True(agent.Connected);
            Assert.Equal(12, agent.ActiveDeviceId);

            agent.Authenticate(new ContainerCharacteristics(), (status, info) => results.Add(status), "server");
            agent.GetCvd((status, cvd) => results.Add(status), new LocalState());
            bool notified = false;
            agent.NetworkDisconnect += (sender, args) => notified = true;
            agent.Disconnect();

            Assert.Equal(new[] { ServerError.Success, ServerError.AlreadyAuthenticated, ServerError.NetworkError }, results);
            Assert.Equal(StateType.Disconnected, StateOf(agent));
            Assert.True(notified);
        }

        [Fact]
        public void AVersionMismatchWithoutAnUpgradeChannelStillAnswersTheAuthentication()
        {
            var connector = new Stub<IConnector>().Answer("Connect", args =>
            {
                ((OnUpgradeAgentConnection)args[3])(null, ServerError.SoftwareVersionNeedUpgrade, false);
                return null;
            });
            using (var otherDisk = new DiskFileSystem())
            {
                var mismatched = new Agent(new Stub<IPersistentConfigEnvironmentProvider>().Object, new LoopbackAgentEnvironment(otherDisk, connector.Object));
                var results = new List<ServerError>();

                mismatched.Authenticate(new ContainerCharacteristics(), (status, info) => results.Add(status), "server");

                Assert.Equal(new[] { ServerError.SoftwareVersionNeedUpgrade }, results);
                Assert.Equal(StateType.Disconnected, StateOf(mismatched));
            }
        }

        [Fact]
        public void AWakeupFromTheServerTellsItsSubscribersWhatWokeThem()
        {
            agent.Authenticate(new ContainerCharacteristics(), (status, info) => { }, "server");
            string description = null;
            agent.WakeupCall += (sender, args) => description = args.Description;

            agent.Wakeup();

            Assert.Equal("wakeup event", description);
        }

        [Fact]
        public void AManifestRequestWithoutAConnectionClosesItsStreamAndFailsOnce()
        {
            var stream = new Stub<IFileStream>();
            var results = new List<ServerError>();

            agent.StateGetProfileManifest("C:\\", stream.Object, status => results.Add(status));

            Assert.Equal(new[] { ServerError.NetworkError }, results);
            Assert.Single(stream.CallsTo("Close"));
        }

        private static StateType StateOf(Agent agent)
        {
            foreach (StateType type in Enum.GetValues(typeof(StateType)))
            {
                if (ReferenceEquals(agent.GetAgentState(type), agent.State))
                {
                    return type;
                }
            }
            throw new InvalidOperationException();
        }
    }
}
