using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric filter on layerType. The value is compared as given.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_LAYER_TYPE)]
    public class BaseImageLayerTypeQueryFilter : NumericQueryFilter
    {
        public BaseImageLayerTypeQueryFilter()
            : base("layerType", ElementProperties.IOS_BI_LAYER_TYPE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
