using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for entitlements. Several Id columns are composed as "&lt;entity&gt; Id" to
    /// tell the referenced object apart.
    /// </summary>
    public class RvmEntitlementElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmEntitlementElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.Entitlement_ID, ManagementStrings.Id());
            Add((int) ElementProperties.Entitlement_GUID, ManagementStrings.Guid());
            Add((int) ElementProperties.Entitlement_Entitlement, ManagementStrings.Entitlement());
            Add((int) ElementProperties.Entitlement_EntitlementUrl, ManagementStrings.EntitlementUrl());
            Add((int) ElementProperties.Entitlement_RestrictionID, ManagementStrings.Restriction() + " " + ManagementStrings.Id());
            Add((int) ElementProperties.Entitlement_SourceVmID, ManagementStrings.SourceVm() + " " + ManagementStrings.Id());
            Add((int)ElementProperties.Entitlement_SourceVmName, ManagementStrings.SourceVmName());
            Add((int) ElementProperties.Entitlement_SourceVmDescription, ManagementStrings.SourceVmDescription());
            Add((int) ElementProperties.Entitlement_SourceVmURL, ManagementStrings.SourceVmUrl());
            Add((int) ElementProperties.Entitlement_PolicyExpirationDate, ManagementStrings.PolicyExpirationDate());
            Add((int) ElementProperties.Entitlement_RestrictionName, ManagementStrings.RestrictionName());
            Add((int) ElementProperties.Entitlement_CvdPolicyId, ManagementStrings.CvdPolicy() + " " + ManagementStrings.Id());
            Add((int) ElementProperties.Entitlement_BaseLayerId, ManagementStrings.BaseLayer() + " " + ManagementStrings.Id());
        }
    }
}
