/*
 * Drives the program-file diff wizard for a set of collections. The collections are resolved into
 * the CVD list that the base presenter uses to filter app layers, and the collection ids are sent
 * to the CVD diff call when the report is built. Passing true for layer assignment keeps the
 * base-layer radio choice enabled.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Wizards;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class CollectionProgramFileDiffWizardPresenter : ProgramFileDiffWizardPresenter
    {
        private readonly IList<CollectionId> collectionIds;

        public CollectionProgramFileDiffWizardPresenter(String serverIp, IManagementSnapin managementSnapin, IProgramFileDiffWizard wizard, IFileServices fileServices, IList<CollectionId> collectionIds)
            : base(serverIp, managementSnapin, wizard, fileServices, true)
        {
            this.collectionIds = collectionIds;
        }

        protected override IList<PvdId> GetCvdsActionInvokedOn()
        {
            var collectionHelper = ClientEnvironment.CreateCollectionHelper(this.api);
            // The empty first list means no CVDs are named directly, so the combined result comes
            // from the collections alone.
            return collectionHelper.GetCombinedCvds(new List<PvdId>(), this.collectionIds);
        }

        protected override GenerateProgramDiffReportAction GenerateReportAction
        {
            get
            {
                // The CVD list is empty here and the collections carry the scope, the reverse of
                // what the CVD presenter passes.
                return (biId, addedAppLayerIds, removedAppLayerIds) =>
                    api.ProgramFileCVDDiff(biId, addedAppLayerIds, removedAppLayerIds, new List<PvdId>(), this.collectionIds,
                                           false, false);
            }
        }
    }
}
