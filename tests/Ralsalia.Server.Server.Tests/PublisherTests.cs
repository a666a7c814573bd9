using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Moq;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.Net;
using Xunit;

// The server code under test keeps process-wide state (config environment, listeners), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralsalia.Server.Server.Tests
{
    public class PublisherTests : IDisposable
    {
        private readonly StandaloneConfigEnvironmentProvider config = new StandaloneConfigEnvironmentProvider();
        private readonly INetEnvironment net = new DefaultNetEnvironment();
        private readonly ServerTcpPublisher publisher = new ServerTcpPublisher(new Mock<IEventLogger>().Object);
        private readonly int port;

        public PublisherTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ConfigEnvironment.SetProvider(config);
            config.SetConfigString(ConfigParameter.ServerBindAddress, "127.0.0.1");
            config.SetConfigString(ConfigParameter.ServerBindPort, port.ToString());
        }

        public void Dispose()
        {
            publisher.Shutdown();
            ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
        }

        [Fact]
        public void AnAgentReachesThePublishedServerAndGetsItsAnswer()
        {
            var server = new Mock<ILocalServer>();
            server.Setup(s => s.Authenticate(It.IsAny<IServerConnector>(), It.IsAny<long>(), It.IsAny<ContainerCharacteristics>(), It.IsAny<AgentInformation>()))
                  .Callback<IServerConnector, long, ContainerCharacteristics, AgentInformation>(
                      (context, requestId, c, a) => context.Callback.OnAuthenticateComplete(requestId, ServerError.RetryAuthenticate, null));
            Assert.True(publisher.Republish(server.Object, net));
            Assert.True(publisher.IsPublished);

            var answered = new ManualResetEvent(false);
            ServerError status = null;
            var agent = new Mock<IRemoteAgent>();
            agent.Setup(a => a.OnAuthenticateComplete(5, It.IsAny<ServerError>(), It.IsAny<AuthenticationInfo>()))
                 .Callback<long, ServerError, AuthenticationInfo>((id, s, info) => { status = s; answered.Set(); });
            new TransportConnector("127.0.0.1", port, net).Connect(agent.Object, null,
                (remote, local, external) => remote.Authenticate(5, new ContainerCharacteristics(), new AgentInformation()),
                null, (sender, args) => { });

            Assert.True(answered.WaitOne(TimeSpan.FromSeconds(30)), "the server never answered");
            Assert.Equal(ServerError.RetryAuthenticate, status);

            publisher.Unpublish();
            Assert.False(publisher.IsPublished);
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }
    }
}
