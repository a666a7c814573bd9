/*
 * Builds a rule's limiter pair: separate incoming and outgoing rate limiters, each with its own
 * bandwidth sensor on the shared scheduler. The rule name is suffixed with " incoming" or "
 * outgoing", and both use the given pacing reset time.
 */
using Ralsalia.Common.Time;
using Ralsalia.Net.Throttling;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public class LinkRateLimiterCreator : ILinkRateLimiterCreator
    {
        #region ILinkRateLimiterCreator Members

        public ILinkRateLimiter CreateLinkRateLimiter(IScheduler scheduler, string name, int pacingResetTime)
        {
            IRateLimiter incomingLimiter = new RateLimiter(scheduler, new SimpleBandwidthSensor(scheduler),
                name + " incoming");
            incomingLimiter.PacingResetTime = pacingResetTime;
            IRateLimiter outgoingLimiter = new RateLimiter(scheduler, new SimpleBandwidthSensor(scheduler),
                name + " outgoing");
            outgoingLimiter.PacingResetTime = pacingResetTime;
            return new LinkRateLimiter(incomingLimiter, outgoingLimiter);
        }

        #endregion
    }
}
