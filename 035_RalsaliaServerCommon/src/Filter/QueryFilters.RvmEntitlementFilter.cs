using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Each class binds one console property, through QueryFilterTypeAttribute, to one field path
    /// of the entitlement. The page getter built with this filter pages entitlement results.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementEntitlementId)]
    public class RvmEntitlementIdQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// "id" is the entitlement's own key. The other ids in this file have no dot in their path,
        /// so they are fields stored on the entitlement and are filtered without a join.
        /// </summary>
        public RvmEntitlementIdQueryFilter() : base("id", ElementProperties.ElementEntitlementId) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementGuid)]
    public class RvmEntitlementGuidQueryFilter : StringQueryFilter
    {
        public RvmEntitlementGuidQueryFilter() : base("guid", ElementProperties.ElementEntitlementGuid) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementName)]
    public class RvmEntitlementNameQueryFilter : StringQueryFilter
    {
        public RvmEntitlementNameQueryFilter() : base("name", ElementProperties.ElementEntitlementName) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementDownloadUrl)]
    public class RvmEntitlementDownloadUrlQueryFilter : StringQueryFilter
    {
        public RvmEntitlementDownloadUrlQueryFilter() : base("url", ElementProperties.ElementEntitlementDownloadUrl) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementRestrictionId)]
    public class RvmEntitlementRestrictionIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementRestrictionIdQueryFilter() : base("restrictionId", ElementProperties.ElementEntitlementRestrictionId) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementSourceVmId)]
    public class RvmEntitlementSourceVmIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementSourceVmIdQueryFilter() : base("sourceVmId", ElementProperties.ElementEntitlementSourceVmId) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementUploadPolicyId)]
    public class RvmEntitlementUploadPolicyIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementUploadPolicyIdQueryFilter() : base("uploadPolicyId", ElementProperties.ElementEntitlementUploadPolicyId) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementBaseImageId)]
    public class RvmEntitlementBaseImageIdQueryFilter : NumericQueryFilter
    {
        public RvmEntitlementBaseImageIdQueryFilter() : base("baseImageId", ElementProperties.ElementEntitlementBaseImageId) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementSourceVmName)]
    public class RvmEntitlementSourceVmNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// A dotted path reaches the associated source VM through "sourceVm". That association must
        /// stay mapped under this name, or all three sourceVm filters stop resolving.
        /// </summary>
        public RvmEntitlementSourceVmNameQueryFilter() : base("sourceVm.name", ElementProperties.ElementEntitlementSourceVmName) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementSourceVmDescription)]
    public class RvmEntitlementSourceVmDescriptionQueryFilter : StringQueryFilter
    {
        public RvmEntitlementSourceVmDescriptionQueryFilter() : base("sourceVm.description", ElementProperties.ElementEntitlementSourceVmDescription) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementSourceVmUrl)]
    public class RvmEntitlementSourceVmUrlQueryFilter : StringQueryFilter
    {
        public RvmEntitlementSourceVmUrlQueryFilter() : base("sourceVm.url", ElementProperties.ElementEntitlementSourceVmUrl) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementRestrictionExperationDate)]
    public class RvmEntitlementRestrictionExperationDateQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// "restriction.expirationDate" goes through the restriction association in the same way as
        /// the "sourceVm." paths. Renaming that association breaks both restriction filters below.
        /// </summary>
        public RvmEntitlementRestrictionExperationDateQueryFilter(): base("restriction.expirationDate", ElementProperties.ElementEntitlementRestrictionExperationDate) { PageGetter = new RvmEntitlementPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementEntitlementRestrictionName)]
    public class RvmEntitlementRestrictionNameQueryFilter : DateTimeQueryFilter
    {
        public RvmEntitlementRestrictionNameQueryFilter(): base("restriction.name", ElementProperties.ElementEntitlementRestrictionName) { PageGetter = new RvmEntitlementPageGetter(this); }
    }
}
