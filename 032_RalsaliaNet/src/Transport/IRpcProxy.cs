/*
 * Holds a settable transport channel, exposes a link rate limiter, and invokes send-complete
 * actions by token.
 */
using Ralsalia.Net.Throttling;

namespace Ralsalia.Net.Transport
{
    public interface IRpcProxy
    {
        IChannel TransportChannel { get; set; }

        ILinkRateLimiter RateLimiter { get; }

        void InvokeExternalSendCompleteAction(Token token);
    }
}
