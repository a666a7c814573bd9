using Ralsalia.Common;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric filter on pendingCvdsCount. The value must match the column's mapped type.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_PENDING_CVDS_COUNT)]
    public class BaseImagePendingCvdsCountQueryFilter : NumericQueryFilter
    {
        public BaseImagePendingCvdsCountQueryFilter()
            : base("pendingCvdsCount", ElementProperties.IOS_BI_PENDING_CVDS_COUNT)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
