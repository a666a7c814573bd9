using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    /// <summary>
    /// One bandwidth rule as this server sees it: the rule, its live limiter pair (null before the
    /// first one is built) and this server's allocation row per direction.
    /// </summary>
    public class BandwidthAllocation
    {
        public BandwidthAllocation(SubnetBandwidthLimit rule, ILinkRateLimiter rateLimiter)
        {
            Rule = rule;
            RateLimiter = rateLimiter;
        }

        public SubnetBandwidthLimit Rule { get; private set; }

        public ILinkRateLimiter RateLimiter { get; private set; }

        public SubnetBandwidthAllocation IncomingAllocation { get; set; }

        public SubnetBandwidthAllocation OutgoingAllocation { get; set; }
    }
}
