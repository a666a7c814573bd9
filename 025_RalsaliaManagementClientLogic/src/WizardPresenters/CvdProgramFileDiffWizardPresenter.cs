/*
 * Drives the program-file diff wizard for CVDs chosen directly. The given ids set the scope for
 * filtering app layers and are also the CVD argument of the diff report call, with an empty
 * collection list. Passing true for layer assignment keeps the base-layer radio choice enabled.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Wizards;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class CvdProgramFileDiffWizardPresenter : ProgramFileDiffWizardPresenter
    {
        private readonly IList<PvdId> cvdIds;

        public CvdProgramFileDiffWizardPresenter(String serverIp, IManagementSnapin managementSnapin, IProgramFileDiffWizard wizard, IFileServices fileServices, IList<PvdId> cvdIds)
            : base(serverIp, managementSnapin, wizard, fileServices, true)
        {
            this.cvdIds = cvdIds;
        }

        protected override IList<PvdId> GetCvdsActionInvokedOn()
        {
            // Returned as stored. The base compares each related layer's CVD count with this
            // list's Count.
            return this.cvdIds;
        }

        protected override GenerateProgramDiffReportAction GenerateReportAction
        {
            get
            {
                // Reuses GetCvdsActionInvokedOn, so the report and the app-layer filter work from
                // the same list.
                return (biId, addedAppLayerIds, removedAppLayerIds) =>
                    api.ProgramFileCVDDiff(biId, addedAppLayerIds, removedAppLayerIds, this.GetCvdsActionInvokedOn(),
                                           new List<CollectionId>(), false, false);
            }
        }
    }
}
