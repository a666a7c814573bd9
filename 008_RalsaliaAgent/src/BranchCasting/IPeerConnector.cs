/*
 * Declares an asynchronous connection to a host that later yields a peer channel for a proxy
 * context.
 */
using System.Net.Sockets;

namespace Ralsalia.Agent.BranchCasting
{
    public interface IPeerConnector
    {
        string Host { get; }
        void ConnectAsync(PeerCacheAgent peerCacheAgent);
        IRemotePeerChannel EndConnect(long proxyContextId);
    }
}
