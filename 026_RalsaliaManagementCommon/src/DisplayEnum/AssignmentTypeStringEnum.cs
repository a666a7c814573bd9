/*
 * Builds the lookup that turns an integer assignment kind into localized display text. Each key is
 * one AssignmentType flag, or a bitwise OR of several flags, cast to int. Combined kinds, such as
 * a migration that assigns a base layer, therefore get their own entry. Most combined labels join
 * a prefix string and the plain label with a single space. All entries are added in the
 * constructor through the inherited Add, so every new instance starts with the same set.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum {
    [Serializable]
    public class AssignmentTypeStringEnum: DisplayEnum<int> {
        public AssignmentTypeStringEnum() {
            Add((int)AssignmentType.AssignBaseLayer, ManagementStrings.AssignBaseLayer());
            Add((int)AssignmentType.RemoveBaseLayer, ManagementStrings.RemoveBaseLayer());
            // The key is the OR of two flags, and the label is the Migration text, a space, then
            // the AssignBaseLayer text.
            Add((int)(AssignmentType.AssignBaseLayer | AssignmentType.Migration), ManagementStrings.Migration() + " " + ManagementStrings.AssignBaseLayer());
            Add((int)(AssignmentType.AssignBaseLayer | AssignmentType.DeviceProvisioning), ManagementStrings.DeviceProvisioning() + " " + ManagementStrings.AssignBaseLayer());
            // Download-only entries use one dedicated string rather than a joined prefix and
            // label.
            Add((int)(AssignmentType.AssignBaseLayer | AssignmentType.DownloadOnly), ManagementStrings.BaseLayerDownloadOnly());
            Add((int)(AssignmentType.DownloadOnly | AssignmentType.RemoveBaseLayer), ManagementStrings.BaseLayerRemoveDownloadOnly());
            Add((int)(AssignmentType.AssignBaseLayer | AssignmentType.DownloadOnly | AssignmentType.Migration), ManagementStrings.Migration() + " " + ManagementStrings.BaseLayerDownloadOnly());

            // The plain app-layer key takes its label from UpdateAppLayers, while the combined
            // app-layer keys below use AssignAppLayers.
            Add((int)AssignmentType.AssignAppLayer, ManagementStrings.UpdateAppLayers());
            Add((int)AssignmentType.RemoveAppLayer, ManagementStrings.RemoveAppLayer());
            Add((int)(AssignmentType.AssignAppLayer | AssignmentType.Migration), ManagementStrings.Migration() + " " + ManagementStrings.AssignAppLayers());
            Add((int)(AssignmentType.AssignAppLayer | AssignmentType.DeviceProvisioning), ManagementStrings.DeviceProvisioning() + " " + ManagementStrings.AssignAppLayers());
            Add((int)(AssignmentType.AssignAppLayer | AssignmentType.DownloadOnly), ManagementStrings.AppLayerDownloadOnly());
            Add((int)(AssignmentType.DownloadOnly | AssignmentType.RemoveAppLayer), ManagementStrings.AppLayerRemoveDownloadOnly());
            Add((int)(AssignmentType.AssignAppLayer | AssignmentType.Migration | AssignmentType.DownloadOnly), ManagementStrings.Migration() + " " + ManagementStrings.AppLayerDownloadOnly());            

            // OR is order-free, so these three-flag keys equal the same flags written in any
            // order; this constructor adds no label for any combination not listed.
            Add((int)(AssignmentType.DeviceProvisioning | AssignmentType.DownloadOnly | AssignmentType.AssignBaseLayer), ManagementStrings.DeviceProvisioning() + " " + ManagementStrings.BaseLayerDownloadOnly());
            Add((int)(AssignmentType.DeviceProvisioning | AssignmentType.DownloadOnly |  AssignmentType.AssignAppLayer), ManagementStrings.DeviceProvisioning() + " " + ManagementStrings.AppLayerDownloadOnly());
        }
    }
}
