/*
 * Filters base images on the numeric "compliance" column with the inherited comparison operators,
 * and sets a BaseImagePageGetter built around this filter.
 */
using Ralsalia.Common;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_COMPLIANCE)]
    public class BaseImageComplianceQueryFilter : NumericQueryFilter
    {
        public BaseImageComplianceQueryFilter()
            : base("compliance", ElementProperties.BASE_IMAGE_COMPLIANCE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
