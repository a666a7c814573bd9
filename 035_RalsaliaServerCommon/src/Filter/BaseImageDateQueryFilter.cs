/*
 * Filters base images on the "captureDate" column with the inherited operators, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_DATE)]
    public class BaseImageDateQueryFilter : DateTimeQueryFilter
    {
        public BaseImageDateQueryFilter()
            : base("captureDate", ElementProperties.BASE_IMAGE_DATE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
