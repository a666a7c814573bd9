/*
 * Numeric transaction filter tagged TRANSACTION_MAJOR_VERSION that compares the "majorVersion"
 * property and pages through a TransactionPageGetter, adding no criterion logic beyond its base
 * class.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_MAJOR_VERSION)]
    public class TransactionMajorVersionQueryFilter : NumericQueryFilter
    {
        public TransactionMajorVersionQueryFilter()
            : base("majorVersion", ElementProperties.TRANSACTION_MAJOR_VERSION)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
