using System;
using System.Collections.Generic;
using System.Net;
using Ralsalia.Agent.BranchCasting;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.Throttling;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    /// <summary>
    /// The agent as the desktop service drives it, connected through a connector that hands it a
    /// server channel at once; the test answers for the server.
    /// </summary>
    [Collection("ConfigEnvironment")]
    public class AgentConnectionTests : IDisposable
    {
        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly Stub<IAgentEnvironment> environment = new Stub<IAgentEnvironment>();
        private readonly Stub<IRemoteServerChannel> server = new Stub<IRemoteServerChannel>();
        private readonly Agent agent;
        private StateType? stateWhileConnecting;

        public AgentConnectionTests()
        {
            var connector = new Stub<IConnector>().Answer("Connect", args =>
            {
                stateWhileConnecting = StateOf(agent);
                ((OnAgentConnection)args[2])(server.Object, new IPEndPoint(IPAddress.Loopback, 4000), false);
                return null;
            });
            var net = new AgentNetEnvironment(disk);
            environment.Answer("get_NetEnvironment", args => net)
                       .Answer("get_PeerCacheAgentManager", args => new EmptyPeerCacheAgent())
                       .Answer("get_BranchReflector", args => new EmptyBranchReflector())
                       .Answer("get_PeerCacheUtils", args => new PeerCacheUtils())
                       .Answer("get_NetShaper", args => new Stub<INetShaper>().Object)
                       .Answer("get_EventReporter", args => new Stub<IEventReporter>().Object)
                       .Answer("CreateBranchReflectorSubtransactionKeeper", args => new Stub<IBranchReflectorSubtransactionKeeper>().Object)
                       .Answer("CreateNetworkConnector", args => connector.Object);
            agent = new Agent(new Stub<IPersistentConfigEnvironmentProvider>().Object, environment.Object);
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
