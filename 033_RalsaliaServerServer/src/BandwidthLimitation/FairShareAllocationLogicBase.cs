/*
 * Base for fair share allocation logics. Recalculation is delegated to the storage layer's fair
 * share routine for this server, in the caller's session. Subclasses supply only how one rule's
 * demand is updated.
 */
using NHibernate;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public abstract class FairShareAllocationLogicBase : IBandwidthAllocationLogic
    {
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly int serverId;

        protected FairShareAllocationLogicBase(ICommonStorageOperations commonStorageOperations, int serverId)
        {
            this.commonStorageOperations = commonStorageOperations;
            this.serverId = serverId;
        }

        public void RecalculateCurrentAllocations(ISession session)
        {
            commonStorageOperations.RunFairShareAlgorithm(session, serverId);
        }

        public abstract void UpdateAllocationDemands(BandwidthAllocation allocation);
    }
}
