using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// osVersion is handled by the numeric base, so it is compared by value rather than by text.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_MACHINE_OS)]
    public class BaseImageMachineOsNameQueryFilter : NumericQueryFilter
    {
        public BaseImageMachineOsNameQueryFilter()
            : base("osVersion", ElementProperties.IOS_BI_MACHINE_OS)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
