using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Boolean filter on invisible. The value is compared as given.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_INVISIBLE)]
    public class BaseImageInvisibleQueryFilter : BoolQueryFilter
    {
        public BaseImageInvisibleQueryFilter()
            : base("invisible", ElementProperties.IOS_BI_INVISIBLE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
