/*
 * Copies the traffic total each allocation's rate limiter reports for incoming and outgoing data
 * into that direction's demand, so demands follow observed use.
 */
using Ralsalia.Net.Throttling;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public class FairConnectedClientsAllocationLogic : FairShareAllocationLogicBase
    {
        public FairConnectedClientsAllocationLogic(ICommonStorageOperations commonStorageOperations, int serverId)
            : base(commonStorageOperations, serverId)
        {
        }

        public override void UpdateAllocationDemands(BandwidthAllocation allocation)
        {
            // A direction is skipped when its allocation, the limiter or that limiter side is
            // null, leaving its earlier demand unchanged.
            if (allocation.IncomingAllocation != null && allocation.RateLimiter != null && allocation.RateLimiter.In != null)
            {
                // The explicit cast throws InvalidCastException if the limiter side does not
                // implement IConnectionObserver.
                allocation.IncomingAllocation.CurrentLogicDemand = (long)((IConnectionObserver)allocation.RateLimiter.In).ReportTotalObserved();
            }
            if (allocation.OutgoingAllocation != null && allocation.RateLimiter != null && allocation.RateLimiter.Out != null)
            {
                allocation.OutgoingAllocation.CurrentLogicDemand = (long)((IConnectionObserver)allocation.RateLimiter.Out).ReportTotalObserved();
            }
        }
    }
}
