/*
 * Filters base images on the text "vendor" column with the inherited operators, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_MACHINE_VENDOR_NAME)]
    public class BaseImageMachineVendorNameQueryFilter : StringQueryFilter
    {
        public BaseImageMachineVendorNameQueryFilter()
            : base("vendor", ElementProperties.BASE_IMAGE_MACHINE_VENDOR_NAME)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
