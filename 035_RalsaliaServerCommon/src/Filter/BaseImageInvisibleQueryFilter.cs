/*
 * Filters base images on the boolean "invisible" column with inherited matching, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_INVISIBLE)]
    public class BaseImageInvisibleQueryFilter : BoolQueryFilter
    {
        public BaseImageInvisibleQueryFilter()
            : base("invisible", ElementProperties.BASE_IMAGE_INVISIBLE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
