/*
 * Declares the bandwidth allocation contracts. A provider hands out allocation logic. That logic
 * updates the demands of one allocation and recalculates current allocations inside a
 * caller-supplied NHibernate session. A manager keeps and refreshes a map from subnet limits to
 * link rate limiters, and a creator builds those limiters.
 */
using System.Collections.Generic;

using NHibernate;

using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public interface IAllocationLogicProvider
    {
        IBandwidthAllocationLogic GetAllocationLogic();
    }

    public interface IBandwidthAllocationLogic
    {
        void UpdateAllocationDemands(BandwidthAllocation allocation);
        void RecalculateCurrentAllocations(ISession session);
    }

    public interface IBandwidthAllocationManager
    {
        void UpdateUsageAndDemands(IList<SubnetBandwidthLimit> limits);
        void UpdateRateLimiters(System.Action onChange);
        IDictionary<SubnetBandwidthLimit, ILinkRateLimiter> Limiters { get; }
    }

    public interface ILinkRateLimiterCreator
    {
        ILinkRateLimiter CreateLinkRateLimiter(Ralsalia.Common.Time.IScheduler scheduler, string name, int pacingResetTime);
    }
}
