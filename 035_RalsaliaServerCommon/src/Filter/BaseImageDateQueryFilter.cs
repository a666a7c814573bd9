using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Date filter on captureDate. The value is compared as given.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_CAPTURE_DATE)]
    public class BaseImageDateQueryFilter : DateTimeQueryFilter
    {
        public BaseImageDateQueryFilter()
            : base("captureDate", ElementProperties.IOS_BI_CAPTURE_DATE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
