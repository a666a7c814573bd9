/*
 * Filters base images on the text "osLicenseType" column with the inherited operators, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_OS_LIC_TYPE)]
    public class BaseImageOsLicTypeQueryFilter : StringQueryFilter
    {
        public BaseImageOsLicTypeQueryFilter()
            : base("osLicenseType", ElementProperties.BASE_IMAGE_OS_LIC_TYPE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
