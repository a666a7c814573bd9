/*
 * Returns an ISocket that wraps the given socket with throttling, given a protocol factory and a
 * link rate limiter.
 */
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    public interface IThrottledControlSocketWrapper
    {
        ISocket CreateThrottledSocket(ISocket socket, IProtocolFactory protocolFactory,
            ILinkRateLimiter rateLimiter);
    }
}
