/*
 * Creates one connector and one RPC proxy for each accepted connection and wires them through an
 * RpcChannelEventHandler. Incoming calls reach the connector, and its replies go out through the
 * proxy.
 */
using System.Security.Cryptography.X509Certificates;

using Ralsalia.Net;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.BranchCasting
{
    class PeerProxyFactory : IChannelEventHandlerFactory
    {
        private readonly BranchReflectorServer proxyServer;

        public PeerProxyFactory(BranchReflectorServer proxyServer)
        {
            this.proxyServer = proxyServer;
        }

        public IChannelEventHandler GetHandler()
        {
            // Every connector shares the one server passed in.
            var connector = new BranchReflectorConnector(proxyServer);
            var proxy = new RemotePeerProxy();

            var handler = new RpcChannelEventHandler<IRemotePeer, BranchReflectorConnector, IRemotePeerChannel, RemotePeerProxy>(connector, proxy);

            // the following is required to resolve the circular dependency
            connector.RemotePeer = proxy;
            return handler;
        }
    }
}
