using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum {
    [Serializable]
    public class AssignmentTypeStringEnum: DisplayEnum<int> {
        /// <summary>
        /// AssignmentType values are combined as flags, so each combined kind is registered under
        /// its OR'd value. A combination not added here has no display text.
        /// </summary>
        public AssignmentTypeStringEnum() {
            Add((int)AssignmentType.UpdateBaseLayer, ManagementStrings.AssignBaseLayer());
            Add((int)AssignmentType.BaseLayerRemove, ManagementStrings.RemoveBaseLayer());
            // Migration and provisioning prefix the plain action text, e.g. the Migration text, a
            // space, then the assign-base-layer text.
            Add((int)(AssignmentType.UpdateBaseLayer | AssignmentType.Migration), ManagementStrings.Migration() + " " + ManagementStrings.AssignBaseLayer());
            Add((int)(AssignmentType.UpdateBaseLayer | AssignmentType.Provision), ManagementStrings.DeviceProvisioning() + " " + ManagementStrings.AssignBaseLayer());
            Add((int)(AssignmentType.UpdateBaseLayer | AssignmentType.DownloadOnly), ManagementStrings.BaseLayerDownloadOnly());
            Add((int)(AssignmentType.DownloadOnly | AssignmentType.BaseLayerRemove), ManagementStrings.BaseLayerRemoveDownloadOnly());
            Add((int)(AssignmentType.UpdateBaseLayer | AssignmentType.DownloadOnly | AssignmentType.Migration), ManagementStrings.Migration() + " " + ManagementStrings.BaseLayerDownloadOnly());

            Add((int)AssignmentType.UpdateAppLayers, ManagementStrings.UpdateAppLayers());
            Add((int)AssignmentType.AppLayerRemove, ManagementStrings.RemoveAppLayer());
            Add((int)(AssignmentType.UpdateAppLayers | AssignmentType.Migration), ManagementStrings.Migration() + " " + ManagementStrings.AssignAppLayers());
            Add((int)(AssignmentType.UpdateAppLayers | AssignmentType.Provision), ManagementStrings.DeviceProvisioning() + " " + ManagementStrings.AssignAppLayers());
            Add((int)(AssignmentType.UpdateAppLayers | AssignmentType.DownloadOnly), ManagementStrings.AppLayerDownloadOnly());
            Add((int)(AssignmentType.DownloadOnly | AssignmentType.AppLayerRemove), ManagementStrings.AppLayerRemoveDownloadOnly());
            Add((int)(AssignmentType.UpdateAppLayers | AssignmentType.Migration | AssignmentType.DownloadOnly), ManagementStrings.Migration() + " " + ManagementStrings.AppLayerDownloadOnly());            

            // Flag order in the OR does not matter: this key equals UpdateBaseLayer | Provision |
            // DownloadOnly. Every key must be unique.
            Add((int)(AssignmentType.Provision | AssignmentType.DownloadOnly | AssignmentType.UpdateBaseLayer), ManagementStrings.DeviceProvisioning() + " " + ManagementStrings.BaseLayerDownloadOnly());
            Add((int)(AssignmentType.Provision | AssignmentType.DownloadOnly |  AssignmentType.UpdateAppLayers), ManagementStrings.DeviceProvisioning() + " " + ManagementStrings.AppLayerDownloadOnly());
        }
    }
}
