using Ralsalia.Common;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric filter on cvdsCount. The value must match the column's mapped type.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_CVDS_COUNT)]
    public class BaseImageCvdsCountQueryFilter : NumericQueryFilter
    {
        public BaseImageCvdsCountQueryFilter()
            : base("cvdsCount", ElementProperties.IOS_BI_CVDS_COUNT)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
