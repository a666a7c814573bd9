/*
 * Selects which limited subnet rules apply to a connecting client by its IPv4 endpoint. The
 * "bandwidthLimitInclusiveSubnets" setting, true by default, is read on each call. When it is
 * true, a rule applies if its subnet mask includes the client endpoint; otherwise the rule's mask
 * must be in the same subnet as the client's own derived mask.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server.BandwidthLimitation.RuleTypes
{
    internal class BandwidthAllocationSubnetRuleFilter : IBandwidthAllocationRuleFilter
    {
        #region IBandwidthAllocationRuleFilter Members

        public IEnumerable<SubnetBandwidthLimit> FilterApplicableRulesForClient(
            IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> limiters,
            IServerConnector client)
        {
            var useInclusiveSubnets = ConfigEnvironment.GetConfigBool("bandwidthLimitInclusiveSubnets", true);
            IEnumerable<SubnetBandwidthLimit> result = new List<SubnetBandwidthLimit>();
            var clientV4SubnetMask = NetUtils.CreateSubnetMaskV4(client.Connection.ClientEndPoint);
            // No IPv4 subnet mask can be derived for this endpoint, so the empty list is returned
            // and no rule applies.
            if (clientV4SubnetMask != null)
            {
                result =
                    limiters.Keys.Where(
                        subnet =>
                        useInclusiveSubnets
                            ? NetUtils.IsIncludedInSubnet(subnet.SubnetMaskV4, client.Connection.ClientEndPoint)
                            : NetUtils.IsInSameSubnet(subnet.SubnetMaskV4, clientV4SubnetMask));
            }

            return result;
        }

        #endregion
    }
}
