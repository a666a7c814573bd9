using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Compares the policy major version on its own, as a number, apart from the minor version.
    /// </summary>
    [QueryFilterType(ElementProperties.TransactionPolicyMajorVersion)]
    public class TransactionMajorVersionQueryFilter : NumericQueryFilter
    {
        public TransactionMajorVersionQueryFilter()
            : base("majorVersion", ElementProperties.TransactionPolicyMajorVersion)
        {
            PageGetter = new TransactionPageGetter(this);
        }
    }
}
