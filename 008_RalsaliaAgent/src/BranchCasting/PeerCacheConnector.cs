/*
 * Opens an RPC connection to a peer cache host over TCP. Host must be set first. ConnectAsync
 * resolves it, builds the socket, proxy, channel handler and connector, and starts connecting;
 * EndConnect then returns the peer channel or null. EndConnect reads fields that ConnectAsync
 * writes, so calling it first fails on a null connector.
 */
using System.IO;
using System.Net;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Net;
using Ralsalia.Net.Throttling;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.BranchCasting {
    public class PeerCacheConnector : IPeerConnector {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PeerCacheConnector));

        private readonly INetEnvironment netEnvironment;

        private string host;
        private int port;
        private ISocket socket;
        private RpcChannelEventHandler<IRemotePeer, PeerCacheAgent, IRemotePeerChannel, RemotePeerProxy> handler;
        private Connector connector;
        private RemotePeerProxy remoteProxy;

        public PeerCacheConnector(INetEnvironment netEnvironment) {
            this.netEnvironment = netEnvironment;
        }

        public string Host {
            get {
                return $"{host}:{port}";
            }
            set {
                // NetUtils.GetPort receives 8001 as the default port; the getter rebuilds
                // "host:port" from the parsed parts.
                host = NetUtils.GetHost(value);
                port = NetUtils.GetPort(value, 8001);
            }
        }

        public void ConnectAsync(PeerCacheAgent peerCacheAgent) {
            IPEndPoint serverAddress = NetUtils.ResolveHost(host, port);

            if (serverAddress == null) {
                // An unresolvable host fails synchronously with IOException, before any socket is
                // created.
                throw new IOException("Unable to resolve host: " + host);
            }
            logger.DebugFormat("Connecting to {0}:{1}...", serverAddress.Address, serverAddress.Port);
            socket = new TcpSocketWrapper(serverAddress, host);

            remoteProxy = new RemotePeerProxy();
            handler = new RpcChannelEventHandler<IRemotePeer, PeerCacheAgent, IRemotePeerChannel, RemotePeerProxy>(
                        peerCacheAgent,
                        remoteProxy
                        );

            connector = new Connector(null,
                socket,
                serverAddress,
                null,
                netEnvironment.CreateProtocolNegotiator(),
                new DefaultProtocolFactory(),
                handler,
                null,
                new DummyLinkRateLimiter(),
                netEnvironment.RandomGenerator);
            connector.Connect();
        }

        public IRemotePeerChannel EndConnect(long proxyContextId) {
            if (connector.IsConnected) {
                // Tags the transport channel with the caller's context id before the channel is
                // handed out.
                remoteProxy.TransportChannel.SetStatContext(proxyContextId);
                return handler.CallbackProxy;
            } else {
                // On failure the socket is disposed and null is returned; the connector and
                // handler fields keep their values.
                socket.Dispose();
            }

            return null;
        }
    }
}
