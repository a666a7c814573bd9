using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Server side: the control socket of an accepted channel is throttled by the channel's link
    /// limiter, the same way as its data socket.
    /// </summary>
    public class ServerThrottledControlSocketWrapper : IThrottledControlSocketWrapper
    {
        public ISocket CreateThrottledSocket(ISocket socket, IProtocolFactory protocolFactory, ILinkRateLimiter rateLimiter)
        {
            return protocolFactory.CreateThrottledSocket(socket, rateLimiter);
        }
    }
}
