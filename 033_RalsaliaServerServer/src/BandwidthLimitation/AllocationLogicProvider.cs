/*
 * Picks the bandwidth allocation algorithm named by the "bandwidthLimitAllocationAlgorithm"
 * setting and keeps one instance of it between calls. The setting is read again on every call. A
 * new logic object is built only on the first call or when the setting's text differs from the
 * last one used; otherwise the cached instance is returned. Both algorithms get this server's
 * storage operations and server id.
 */
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public class AllocationLogicProvider : IAllocationLogicProvider
    {
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly int serverId;
        /// <summary>
        /// Holds the setting text exactly as read, not lowercased. It is compared with the next
        /// reading to decide whether to rebuild.
        /// </summary>
        private string lastUsedLogic;
        private IBandwidthAllocationLogic logic;

        public AllocationLogicProvider(ICommonStorageOperations commonStorageOperations, int serverId)
        {
            this.commonStorageOperations = commonStorageOperations;
            this.serverId = serverId;
        }

        #region IAllocationLogicProvider Members

        public IBandwidthAllocationLogic GetAllocationLogic()
        {
            string allocationRule = ConfigEnvironment.GetConfigString("bandwidthLimitAllocationAlgorithm",
                "ConnectedClientFairShareAlgorithm");
            // The comparison is case-sensitive while the switch ignores case. So a setting that
            // changes only in letter case still builds a fresh instance of the same algorithm.
            if (logic == null || !allocationRule.Equals(lastUsedLogic))
            {
                switch (allocationRule.ToLowerInvariant())
                {
                    case "connectedclientfairsharealgorithm":
                        logic = new FairConnectedClientsAllocationLogic(commonStorageOperations, serverId);
                        break;
                    case "serverfairsharealgorithm":
                        logic = new FairServerAllocationLogic(commonStorageOperations, serverId);
                        break;
                    // An unrecognised or empty name falls back to the connected-client fair share
                    // logic, the same as the default setting.
                    default:
                        logic = new FairConnectedClientsAllocationLogic(commonStorageOperations, serverId);
                        break;
                }
                lastUsedLogic = allocationRule;
            }
            return logic;
        }

        #endregion
    }
}
