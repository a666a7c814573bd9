/*
 * Declares the filters for RVM source VM records: id uses the numeric base, and guid, name,
 * description, url, image, eula and biosId use the string base. Each class is tagged with the
 * property its constructor passes on and pages through a new RvmSourceVmPageGetter wrapping the
 * filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_ID)]
    public class RvmSourceVmIdQueryFilter : NumericQueryFilter
    {
        public RvmSourceVmIdQueryFilter() : base("id", ElementProperties.RVM_SOURCE_VM_ID) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_GUID)]
    public class RvmSourceVmGuidQueryFilter : StringQueryFilter
    {
        public RvmSourceVmGuidQueryFilter() : base("guid", ElementProperties.RVM_SOURCE_VM_GUID) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_NAME)]
    public class RvmSourceVmNameQueryFilter : StringQueryFilter
    {
        public RvmSourceVmNameQueryFilter() : base("name", ElementProperties.RVM_SOURCE_VM_NAME) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_DESCRIPTION)]
    public class RvmSourceVmDescriptionQueryFilter : StringQueryFilter
    {
        public RvmSourceVmDescriptionQueryFilter() : base("description", ElementProperties.RVM_SOURCE_VM_DESCRIPTION) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_URL)]
    public class RvmSourceVmUrlQueryFilter : StringQueryFilter
    {
        public RvmSourceVmUrlQueryFilter() : base("url", ElementProperties.RVM_SOURCE_VM_URL) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    /// <summary>
    /// image is matched here as a string field of the source VM. The separate RvmSourceVmImage
    /// filters work on the image records' own id, encoding, data and type through a different page
    /// getter.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_IMAGE)]
    public class RvmSourceVmImageQueryFilter : StringQueryFilter
    {
        public RvmSourceVmImageQueryFilter() : base("image", ElementProperties.RVM_SOURCE_VM_IMAGE) { PageGetter = new RvmSourceVmPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_EULA)]
    public class RvmSourceVmEulaQueryFilter : StringQueryFilter
    {
        public RvmSourceVmEulaQueryFilter() : base("eula", ElementProperties.RVM_SOURCE_VM_EULA) { PageGetter = new RvmSourceVmPageGetter(this); }
    }
    /// <summary>
    /// biosId is a string filter, unlike id, so it is compared as text.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_BIOS_ID)]
    public class RvmSourceVmBiosIdQueryFilter : StringQueryFilter
    {
        public RvmSourceVmBiosIdQueryFilter(): base("biosId", ElementProperties.RVM_SOURCE_VM_BIOS_ID) { PageGetter = new RvmSourceVmPageGetter(this); }
    }
}
