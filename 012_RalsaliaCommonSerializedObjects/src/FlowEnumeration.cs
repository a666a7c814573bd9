/*
 * Names the flows with implicit values, from SetDriverLibrary at 0 to ProvisioningWithAppLayers at
 * 13; inserting a member earlier shifts the numbers of those after it.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum FlowEnumeration
    {
        SetDriverLibrary,
        LayersAssignment,
        LayersAssignmentToDevice,
        LayersAssignmentToEntitlement,
        DomainInfoForEntitlement,
        OsMigration,
        StartAppLayerCapture,
        Rebase,
        BaseLayerEnforcement,
        Provisioning,
        Restore,
        RestoreUserData,
        ForceUpload,
        ProvisioningWithAppLayers
    }
}
