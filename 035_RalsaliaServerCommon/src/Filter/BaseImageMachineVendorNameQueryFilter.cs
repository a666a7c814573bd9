using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text filter on vendor. Substring operators use escaped LIKE.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_VENDOR)]
    public class BaseImageMachineVendorNameQueryFilter : StringQueryFilter
    {
        public BaseImageMachineVendorNameQueryFilter()
            : base("vendor", ElementProperties.IOS_BI_VENDOR)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
