using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Boolean filter on laptop. The value is compared as given.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_LAPTOP)]
    public class BaseImageLaptopQueryFilter : BoolQueryFilter
    {
        public BaseImageLaptopQueryFilter()
            : base("laptop", ElementProperties.IOS_BI_LAPTOP)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
