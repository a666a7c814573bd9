/*
 * Builds a protocol's parts: a codec, a message reader over a socket and that codec, a probe
 * handler, and throttled socket wrappers.
 */
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    public interface IProtocolFactory
    {
        IMessageReader CreateMessageReader(ISocket socket, IMessageCodec codec);
        IMessageCodec CreateMessageCodec();
        IProbeHandler CreateProbeHandler();

        ISocket CreateThrottledSocket(ISocket socket, ILinkRateLimiter rateLimiter);
    }
}
