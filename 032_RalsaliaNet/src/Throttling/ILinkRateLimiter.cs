using System;

namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Keeps separate limiters for each direction, so inbound and outbound can be throttled on
    /// their own.
    /// </summary>
    public interface ILinkRateLimiter : IDisposable
    {
        /// <summary>
        /// Gets the rate limiter that can be used to throttle inbound traffic
        /// </summary>
        IRateLimiter In { get; }
        
        /// <summary>
        /// Gets the rate limiter that can be used to throttle outbound traffic
        /// </summary>
        IRateLimiter Out { get; }
    }
}
