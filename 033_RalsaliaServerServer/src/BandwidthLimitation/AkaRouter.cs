using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.BandwidthLimitation.RuleTypes;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    /// <summary>
    /// Routes every connected client's traffic through the limiters of the bandwidth rules whose
    /// subnets hold it: the allocation manager keeps one limiter per rule, and a client's own
    /// incoming and outgoing limiters are chained to those of its rules, again whenever the rules
    /// or their shares change and when the client connects.
    /// </summary>
    public class AkaRouter : IBandwidthManager
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AkaRouter));

        private readonly IBandwidthAllocationManager allocationManager;
        private readonly IConnectedClientsTracker connectedClientsTracker;
        private readonly ITimeService timeService;
        private readonly IBandwidthAllocationRuleFilter ruleFilter = new BandwidthAllocationSubnetRuleFilter();

        public AkaRouter(IBandwidthAllocationManager allocationManager, IConnectedClientsTracker connectedClientsTracker, ITimeService timeService)
        {
            this.allocationManager = allocationManager;
            this.connectedClientsTracker = connectedClientsTracker;
            this.timeService = timeService;
        }

        public void ApplyLimitations(IList<SubnetBandwidthLimit> rules)
        {
            allocationManager.UpdateUsageAndDemands(rules);
            allocationManager.UpdateRateLimiters(RouteConnectedClients);
        }

        public void ApplyLimitationsOnNewlyConnectedClient(ContainerId deviceId)
        {
            IServerConnector client = connectedClientsTracker.GetConnectedClient(deviceId);
            if (client != null)
            {
                Route(client);
            }
        }

        private void RouteConnectedClients()
        {
            IList<IServerConnector> clients = connectedClientsTracker.DoReadOnlyOperationOnConnectedClients(
                connected => connected.Select(pair => pair.Value).ToList());
            logger.VerboseFormat("Routing {0} clients through the bandwidth rules at {1}", clients.Count, timeService.UtcNow);
            foreach (IServerConnector client in clients)
            {
                Route(client);
            }
        }

        private void Route(IServerConnector client)
        {
            if (client.Connection == null || client.Connection.RateLimiter == null || client.Connection.ClientEndPoint == null)
            {
                return;
            }
            IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> limiters = allocationManager.Limiters;
            List<ILinkRateLimiter> applicable = ruleFilter.FilterApplicableRulesForClient(limiters, client).Select(rule => limiters[rule]).ToList();
            Chain(client.Connection.RateLimiter.In, applicable.Select(limiter => limiter.In));
            Chain(client.Connection.RateLimiter.Out, applicable.Select(limiter => limiter.Out));
        }

        private static void Chain(IRateLimiter clientLimiter, IEnumerable<IRateLimiter> ruleLimiters)
        {
            var multiLimiter = clientLimiter as IMultiLimiter;
            if (multiLimiter != null)
            {
                multiLimiter.SetRateLimiters(ruleLimiters.ToList());
            }
        }
    }
}
