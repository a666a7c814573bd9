namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// The public forms of jobs whose work the other pieces hold in private helpers: waking
    /// devices, upgrading and assigning policies, and reading machine inventories.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        public void WakeupContainers(IList<ContainerId> containerIds, bool resetUploadCounter) {
            WakeupContainers(containerIds, resetUploadCounter, ServerEventMajorCode.WAKEUP_FAILED);
        }

        public void WakeupCollection(IList<CollectionId> collectionIds, bool resetUploadCounter) {
            var containerIds = storage.RunQuery(s => collectionStorageOperations.GetCollectionCvds(s, collectionIds)
                .Where(c => c.Container != null).Select(c => c.Container.ContainerId).Distinct().ToList());
            WakeupContainers(containerIds, resetUploadCounter, ServerEventMajorCode.WAKEUP_FAILED);
        }

        public void UpgradePolicy(PolicyIdentifier policyIdentifier) {
            UpgradePolicy(policyIdentifier, false);
        }

        public void UpgradePolicyIncludeReference(PolicyIdentifier policyIdentifier) {
            UpgradePolicy(policyIdentifier, true);
        }

        public void AssignPolicyToReference(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier) {
            IList<string> failed = new List<string>();
            storage.RunUpdate(s => {
                var cvds = managementStorageOperations.GetCvdsWithContainers(s, pvdIds);
                validate.ValidateCvdsExists(pvdIds, cvds, ServerEventMajorCode.ASSIGN_POLICY_FAILED);
                failed = AssignPolicy(cvds, policyIdentifier, true);
            });
            ThrowOnFailCvds(failed, ServerEventMajorCode.ASSIGN_POLICY_FAILED);
        }

        public void AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier) {
            IList<string> failed = new List<string>();
            storage.RunUpdate(s => {
                var cvds = collectionStorageOperations.GetCollectionCvds(s, collectionId);
                cvds = validate.ValidateCvdsAreNotArchive(cvds, cvds.Count, ServerEventMajorCode.ASSIGN_POLICY_COLLECTION_FAILED);
                failed = AssignPolicy(cvds, policyIdentifier, false);
            });
            ThrowOnFailCvds(failed, ServerEventMajorCode.ASSIGN_POLICY_COLLECTION_FAILED);
        }

        public MachineInventory GetCvdMachineInventory(PvdId pvdId) {
            var cvd = storage.RunQuery(s => commonStorageOperations.GetCvd(s, pvdId));
            validate.ValidateCvdNotNull(pvdId, cvd, ServerEventMajorCode.GET_CVD_MACHINE_INVENTORY_FAILED);
            return GetCvdMachineInventory(cvd, ServerEventMajorCode.GET_CVD_MACHINE_INVENTORY_FAILED);
        }

        public MachineInventory GetBiMachineInventory(ImageIdentifier biId) {
            return GetBiMachineInventory(biId, ServerEventMajorCode.GET_BI_MACHINE_INVENTORY_FAILED);
        }
    }
}
