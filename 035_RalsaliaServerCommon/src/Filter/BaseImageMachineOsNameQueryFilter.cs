/*
 * Filters base images on the numeric "osVersion" column with the inherited comparisons, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_MACHINE_OS_VERSION)]
    public class BaseImageMachineOsNameQueryFilter : NumericQueryFilter
    {
        public BaseImageMachineOsNameQueryFilter()
            : base("osVersion", ElementProperties.BASE_IMAGE_MACHINE_OS_VERSION)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
