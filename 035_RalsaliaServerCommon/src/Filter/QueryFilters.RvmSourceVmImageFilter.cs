/*
 * Declares the filters for RVM source VM image records: id through the numeric base, and
 * binaryEncoding, imageData and type through the string base. Each pages through a new
 * RvmSourceVmImagePageGetter wrapping the filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_IMAGE_ID)]
    public class RvmSourceVmImageIdQueryFilter : NumericQueryFilter
    {
        public RvmSourceVmImageIdQueryFilter() : base("id", ElementProperties.RVM_SOURCE_VM_IMAGE_ID) { PageGetter = new RvmSourceVmImagePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_IMAGE_BINARY_ENCODING)]
    public class RvmSourceVmImageBinaryEncodingQueryFilter : StringQueryFilter
    {
        public RvmSourceVmImageBinaryEncodingQueryFilter() : base("binaryEncoding", ElementProperties.RVM_SOURCE_VM_IMAGE_BINARY_ENCODING) { PageGetter = new RvmSourceVmImagePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_IMAGE_IMAGE_DATA)]
    public class RvmSourceVmImageImageDataQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// imageData goes through the same string base as the short fields, so a condition on it
        /// compares the whole stored value as text.
        /// </summary>
        public RvmSourceVmImageImageDataQueryFilter() : base("imageData", ElementProperties.RVM_SOURCE_VM_IMAGE_IMAGE_DATA) { PageGetter = new RvmSourceVmImagePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_SOURCE_VM_IMAGE_TYPE)]
    public class RvmSourceVmImageTypeQueryFilter : StringQueryFilter
    {
        public RvmSourceVmImageTypeQueryFilter() : base("type", ElementProperties.RVM_SOURCE_VM_IMAGE_TYPE) { PageGetter = new RvmSourceVmImagePageGetter(this); }
    }
}
