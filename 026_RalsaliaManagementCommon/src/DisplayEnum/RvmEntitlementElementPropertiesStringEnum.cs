/*
 * Builds display labels for entitlement element properties, keyed by int-cast ElementProperties
 * values. Several labels name properties of related records (the restriction, the source VM, the
 * upload policy and the base image). Those labels are composed by joining two ManagementStrings
 * results with a space.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class RvmEntitlementElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public RvmEntitlementElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.RVM_ENTITLEMENT_ID, ManagementStrings.Id());
            Add((int) ElementProperties.RVM_ENTITLEMENT_GUID, ManagementStrings.Guid());
            Add((int) ElementProperties.RVM_ENTITLEMENT_NAME, ManagementStrings.Entitlement());
            Add((int) ElementProperties.RVM_ENTITLEMENT_DOWNLOAD_URL, ManagementStrings.EntitlementUrl());
            // For example, if Restriction() returned "Restriction" and Id() returned "ID", this
            // label would read "Restriction ID".
            Add((int) ElementProperties.RVM_ENTITLEMENT_RESTRICTION_ID, ManagementStrings.Restriction() + " " + ManagementStrings.Id());
            Add((int) ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_ID, ManagementStrings.SourceVm() + " " + ManagementStrings.Id());
            Add((int)ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_NAME, ManagementStrings.SourceVmName());
            Add((int) ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_DESCRIPTION, ManagementStrings.SourceVmDescription());
            Add((int) ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_URL, ManagementStrings.SourceVmUrl());
            // The restriction's expiration date is shown with the PolicyExpirationDate text, not
            // the ExpirationDate text that the restriction and instance tables use.
            Add((int) ElementProperties.RVM_ENTITLEMENT_RESTRICTION_EXPIRATION_DATE, ManagementStrings.PolicyExpirationDate());
            Add((int) ElementProperties.RVM_ENTITLEMENT_RESTRICTION_NAME, ManagementStrings.RestrictionName());
            Add((int) ElementProperties.RVM_ENTITLEMENT_UPLOAD_POLICY_ID, ManagementStrings.CvdPolicy() + " " + ManagementStrings.Id());
            Add((int) ElementProperties.RVM_ENTITLEMENT_BASE_IMAGE_ID, ManagementStrings.BaseLayer() + " " + ManagementStrings.Id());
        }
    }
}
