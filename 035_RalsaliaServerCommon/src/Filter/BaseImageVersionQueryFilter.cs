/*
 * Filters base images by version, comparing "majorVersion" then "minorVersion" as an ordered pair,
 * with "biid" as id field and a version page getter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_VERSION)]
    public class BaseImageVersionQueryFilter : ImageVersionQueryFilter
    {
        public BaseImageVersionQueryFilter()
            : base("biid", "majorVersion", "minorVersion", ElementProperties.BASE_IMAGE_VERSION)
        {
            PageGetter = new BaseImageVersionPageGetter(this);
        }
    }
}
