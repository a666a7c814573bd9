/*
 * Filters base images on the numeric "cvdsCount" column with the inherited comparison operators,
 * and sets a BaseImagePageGetter built around this filter.
 */
using Ralsalia.Common;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_CVD_NUMBER)]
    public class BaseImageCvdsCountQueryFilter : NumericQueryFilter
    {
        public BaseImageCvdsCountQueryFilter()
            : base("cvdsCount", ElementProperties.BASE_IMAGE_CVD_NUMBER)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
