/*
 * Numeric transaction filter tagged TRANSACTION_MINOR_VERSION that compares the "minorVersion"
 * property and pages through a TransactionPageGetter, adding no criterion logic beyond its base
 * class.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_MINOR_VERSION)]
    public class TransactionMinorVersionQueryFilter : NumericQueryFilter
    {
        public TransactionMinorVersionQueryFilter()
            : base("minorVersion", ElementProperties.TRANSACTION_MINOR_VERSION)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
