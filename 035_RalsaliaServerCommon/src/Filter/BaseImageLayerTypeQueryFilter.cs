/*
 * Filters base images on the numeric "layerType" column with inherited comparisons, and sets a
 * BaseImagePageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_LAYER_TYPE)]
    public class BaseImageLayerTypeQueryFilter : NumericQueryFilter
    {
        public BaseImageLayerTypeQueryFilter()
            : base("layerType", ElementProperties.BASE_IMAGE_LAYER_TYPE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
