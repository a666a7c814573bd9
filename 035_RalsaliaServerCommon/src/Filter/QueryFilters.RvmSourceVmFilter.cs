using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// These filters query the source VM entity directly, so the paths carry no prefix. The
    /// entitlement filters reach the same name, description and url through "sourceVm.".
    /// </summary>
    [QueryFilterType(ElementProperties.ElementSourceVmId)]
    public class RvmSourceVmIdQueryFilter : NumericQueryFilter
    {
        public RvmSourceVmIdQueryFilter() : base("id", ElementProperties.ElementSourceVmId) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmGuid)]
    public class RvmSourceVmGuidQueryFilter : StringQueryFilter
    {
        public RvmSourceVmGuidQueryFilter() : base("guid", ElementProperties.ElementSourceVmGuid) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmName)]
    public class RvmSourceVmNameQueryFilter : StringQueryFilter
    {
        public RvmSourceVmNameQueryFilter() : base("name", ElementProperties.ElementSourceVmName) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmDescription)]
    public class RvmSourceVmDescriptionQueryFilter : StringQueryFilter
    {
        public RvmSourceVmDescriptionQueryFilter() : base("description", ElementProperties.ElementSourceVmDescription) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmUrl)]
    public class RvmSourceVmUrlQueryFilter : StringQueryFilter
    {
        public RvmSourceVmUrlQueryFilter() : base("url", ElementProperties.ElementSourceVmUrl) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmImage)]
    public class RvmSourceVmImageQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// "image" is matched as a string field of the source VM. Image records themselves are
        /// filtered by the classes using RvmSourceVmImagePageGetter.
        /// </summary>
        public RvmSourceVmImageQueryFilter() : base("image", ElementProperties.ElementSourceVmImage) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmEula)]
    public class RvmSourceVmEulaQueryFilter : StringQueryFilter
    {
        public RvmSourceVmEulaQueryFilter() : base("eula", ElementProperties.ElementSourceVmEula) { PageGetter = new RvmSourceVmPageGetter(this); }
    }
    [QueryFilterType(ElementProperties.ElementSourceVmBiosId)]
    public class RvmSourceVmBiosIdQueryFilter : StringQueryFilter
    {
        public RvmSourceVmBiosIdQueryFilter(): base("biosId", ElementProperties.ElementSourceVmBiosId) { PageGetter = new RvmSourceVmPageGetter(this); }
    }
}
