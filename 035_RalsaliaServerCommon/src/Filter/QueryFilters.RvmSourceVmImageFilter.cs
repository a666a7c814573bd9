using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// These filters work on source VM image records, paged by RvmSourceVmImagePageGetter. "id" is
    /// the image record's own key.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementSourceVmImageId)]
    public class RvmSourceVmImageIdQueryFilter : NumericQueryFilter
    {
        public RvmSourceVmImageIdQueryFilter() : base("id", ElementProperties.ElementSourceVmImageId) { PageGetter = new RvmSourceVmImagePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmImageBinaryEncoding)]
    public class RvmSourceVmImageBinaryEncodingQueryFilter : StringQueryFilter
    {
        public RvmSourceVmImageBinaryEncodingQueryFilter() : base("binaryEncoding", ElementProperties.ElementSourceVmImageBinaryEncoding) { PageGetter = new RvmSourceVmImagePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmImageImageData)]
    public class RvmSourceVmImageImageDataQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// imageData and binaryEncoding are separate fields. A condition on imageData compares the
        /// stored value as it is, apart from whatever binaryEncoding holds.
        /// </summary>
        public RvmSourceVmImageImageDataQueryFilter() : base("imageData", ElementProperties.ElementSourceVmImageImageData) { PageGetter = new RvmSourceVmImagePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementSourceVmImageType)]
    public class RvmSourceVmImageTypeQueryFilter : StringQueryFilter
    {
        public RvmSourceVmImageTypeQueryFilter() : base("type", ElementProperties.ElementSourceVmImageType) { PageGetter = new RvmSourceVmImagePageGetter(this); }
    }
}
