/*
 * Filters base images on the text "name" column with the inherited operators, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_NAME)]
    public class BaseImageNameQueryFilter : StringQueryFilter
    {
        public BaseImageNameQueryFilter()
            : base("name", ElementProperties.BASE_IMAGE_NAME)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
