/*
 * Sets the demand of every present direction to the constant 1, ignoring traffic, so all
 * allocations report equal demand.
 */
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public class FairServerAllocationLogic : FairShareAllocationLogicBase
    {
        public FairServerAllocationLogic(ICommonStorageOperations commonStorageOperations, int serverId)
            : base(commonStorageOperations, serverId)
        {
        }

        public override void UpdateAllocationDemands(BandwidthAllocation allocation)
        {
            // A null direction is left untouched, and only existing directions receive the fixed
            // value of 1.
            if (allocation.IncomingAllocation != null)
            {
                allocation.IncomingAllocation.CurrentLogicDemand = 1;
            }
            if (allocation.OutgoingAllocation != null)
            {
                allocation.OutgoingAllocation.CurrentLogicDemand = 1;
            }
        }
    }
}
