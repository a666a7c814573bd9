using System.Collections.Generic;

namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// A rate limiter made from several others; the list given replaces the current set.
    /// </summary>
    public interface IMultiLimiter : IRateLimiter
    {
        /// <summary>
        /// Sets the rate limiters that should be used by this class
        /// </summary>
        /// <param name="limiters">The rate limiters to set</param>
        void SetRateLimiters(IList<IRateLimiter> limiters);
    }
}
