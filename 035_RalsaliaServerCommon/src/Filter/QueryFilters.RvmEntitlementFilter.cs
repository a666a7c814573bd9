/*
 * Declares the filters for RVM entitlement records. Plain field names such as id, guid, name, url,
 * restrictionId, sourceVmId, uploadPolicyId and baseImageId name the entitlement's own fields.
 * Dotted names reach into the related source VM (sourceVm.name, sourceVm.description,
 * sourceVm.url) or the restriction (restriction.expirationDate, restriction.name). The base type
 * decides the value kind: numeric for ids, string for text, DateTime for the expiration date. Each
 * constructor sets PageGetter to a new RvmEntitlementPageGetter wrapping the filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_ID)]
    public class RvmEntitlementIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementIdQueryFilter() : base("id", ElementProperties.RVM_ENTITLEMENT_ID) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_GUID)]
    public class RvmEntitlementGuidQueryFilter : StringQueryFilter
    {
        public RvmEntitlementGuidQueryFilter() : base("guid", ElementProperties.RVM_ENTITLEMENT_GUID) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_NAME)]
    public class RvmEntitlementNameQueryFilter : StringQueryFilter
    {
        public RvmEntitlementNameQueryFilter() : base("name", ElementProperties.RVM_ENTITLEMENT_NAME) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    /// <summary>
    /// Field and enum names differ here: the download URL is stored under url, and
    /// RvmEntitlementSourceVmUrlQueryFilter below filters a different url, the one on the source
    /// VM.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_DOWNLOAD_URL)]
    public class RvmEntitlementDownloadUrlQueryFilter : StringQueryFilter
    {
        public RvmEntitlementDownloadUrlQueryFilter() : base("url", ElementProperties.RVM_ENTITLEMENT_DOWNLOAD_URL) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    /// <summary>
    /// restrictionId and sourceVmId compare the numeric ids held on the entitlement, while the
    /// restriction and sourceVm path filters below compare fields of the related records.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_ID)]
    public class RvmEntitlementRestrictionIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementRestrictionIdQueryFilter() : base("restrictionId", ElementProperties.RVM_ENTITLEMENT_RESTRICTION_ID) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_ID)]
    public class RvmEntitlementSourceVmIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementSourceVmIdQueryFilter() : base("sourceVmId", ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_ID) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_UPLOAD_POLICY_ID)]
    public class RvmEntitlementUploadPolicyIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementUploadPolicyIdQueryFilter() : base("uploadPolicyId", ElementProperties.RVM_ENTITLEMENT_UPLOAD_POLICY_ID) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_BASE_IMAGE_ID)]
    public class RvmEntitlementBaseImageIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementBaseImageIdQueryFilter() : base("baseImageId", ElementProperties.RVM_ENTITLEMENT_BASE_IMAGE_ID) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    /// <summary>
    /// Resolving the sourceVm path is left to the base filter and RvmEntitlementPageGetter; this
    /// class adds no alias or join.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_NAME)]
    public class RvmEntitlementSourceVmNameQueryFilter : StringQueryFilter
    {
        public RvmEntitlementSourceVmNameQueryFilter() : base("sourceVm.name", ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_NAME) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_DESCRIPTION)]
    public class RvmEntitlementSourceVmDescriptionQueryFilter : StringQueryFilter
    {
        public RvmEntitlementSourceVmDescriptionQueryFilter() : base("sourceVm.description", ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_DESCRIPTION) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_URL)]
    public class RvmEntitlementSourceVmUrlQueryFilter : StringQueryFilter
    {
        public RvmEntitlementSourceVmUrlQueryFilter() : base("sourceVm.url", ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_URL) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    /// <summary>
    /// Uses the DateTime base, so values are compared as dates against the restriction's
    /// expirationDate.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_EXPIRATION_DATE)]
    public class RvmEntitlementRestrictionExperationDateQueryFilter : DateTimeQueryFilter
    {
        public RvmEntitlementRestrictionExperationDateQueryFilter(): base("restriction.expirationDate", ElementProperties.RVM_ENTITLEMENT_RESTRICTION_EXPIRATION_DATE) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    /// <summary>
    /// Matches the related restriction's name, not the entitlement's own name, which
    /// RvmEntitlementNameQueryFilter covers.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_NAME)]
    public class RvmEntitlementRestrictionNameQueryFilter : StringQueryFilter
    {
        public RvmEntitlementRestrictionNameQueryFilter(): base("restriction.name", ElementProperties.RVM_ENTITLEMENT_RESTRICTION_NAME) { PageGetter = new RvmEntitlementPageGetter(this); }
    }
}
