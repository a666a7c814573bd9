/*
 * Declares a filter that picks, from the current map of subnet limits to rate limiters, the rules
 * that apply to one connected client.
 */
using System.Collections.Generic;

using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server.BandwidthLimitation.RuleTypes
{
    public interface IBandwidthAllocationRuleFilter
    {
        IEnumerable<SubnetBandwidthLimit> FilterApplicableRulesForClient(
            IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> limiters, IServerConnector client);
    }
}
