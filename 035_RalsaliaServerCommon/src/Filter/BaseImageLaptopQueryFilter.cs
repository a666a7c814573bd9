/*
 * Filters base images on the boolean "laptop" column with inherited matching, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_LAPTOP)]
    public class BaseImageLaptopQueryFilter : BoolQueryFilter
    {
        public BaseImageLaptopQueryFilter()
            : base("laptop", ElementProperties.BASE_IMAGE_LAPTOP)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
