/*
 * Allocation logic whose demand update and recalculation both do nothing.
 */
using NHibernate;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public class NullAllocationLogic : IBandwidthAllocationLogic
    {
        public void UpdateAllocationDemands(BandwidthAllocation allocation)
        {
        }

        public void RecalculateCurrentAllocations(ISession session)
        {
        }
    }
}
