/*
 * Filters base images on the numeric "biid" column with the inherited comparison operators, and
 * sets a BaseImagePageGetter built around this filter.
 */
using Ralsalia.Common;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_ID)]
    public class BaseImageBiIdQueryFilter : NumericQueryFilter
    {
        public BaseImageBiIdQueryFilter()
            : base("biid", ElementProperties.BASE_IMAGE_ID)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
