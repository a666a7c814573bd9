/*
 * Filters base images on the text "description" column with the inherited operators, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_DESCRIPTION)]
    public class BaseImageDescriptionQueryFilter : StringQueryFilter
    {
        public BaseImageDescriptionQueryFilter()
            : base("description", ElementProperties.BASE_IMAGE_DESCRIPTION)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
