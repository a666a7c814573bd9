/*
 * Filters base images on the text "machineName" column with the inherited operators, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_MACHINE_NAME)]
    public class BaseImageMachineNameQueryFilter : StringQueryFilter
    {
        public BaseImageMachineNameQueryFilter()
            : base("machineName", ElementProperties.BASE_IMAGE_MACHINE_NAME)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
