using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text filter on osLicenseType. Substring operators use escaped LIKE.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_OS_LIC_TYPE)]
    public class BaseImageOsLicTypeQueryFilter : StringQueryFilter
    {
        public BaseImageOsLicTypeQueryFilter()
            : base("osLicenseType", ElementProperties.IOS_BI_OS_LIC_TYPE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
