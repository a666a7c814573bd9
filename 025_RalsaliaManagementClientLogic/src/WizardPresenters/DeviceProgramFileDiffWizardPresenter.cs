/*
 * Drives the program-file diff wizard for devices. The report goes through the device diff call
 * with the stored device ids, and no CVDs are supplied for app-layer filtering. Passing false for
 * layer assignment disables the base-layer radio panel.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Wizards;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class DeviceProgramFileDiffWizardPresenter : ProgramFileDiffWizardPresenter
    {
        private readonly IList<ContainerId> deviceIds;

        public DeviceProgramFileDiffWizardPresenter(String serverIp, IManagementSnapin managementSnapin, IProgramFileDiffWizard wizard, IFileServices fileServices, IList<ContainerId> deviceIds)
            : base(serverIp, managementSnapin, wizard, fileServices, false)
        {
            this.deviceIds = deviceIds;
        }

        protected override IList<PvdId> GetCvdsActionInvokedOn()
        {
            // With an empty list, the base's count check compares against zero, so every related
            // layer ends with a count of zero and none is removed from the available list.
            return new List<PvdId>();
        }

        protected override GenerateProgramDiffReportAction GenerateReportAction
        {
            get { return (biId, addedAppLayerIds, removedAppLayerIds) => api.ProgramFileDeviceDiff(biId, addedAppLayerIds, removedAppLayerIds, deviceIds); }
        }
    }
}
