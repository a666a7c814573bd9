/*
 * Numeric transaction filter tagged TRANSACTION_SUBNET that compares the deep path
 * "pvd.container.SubnetInfos.subnetMaskV4", first adding an inner-join alias for "pvd" to the
 * criteria before the base builds its criterion.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.TRANSACTION_SUBNET)]
    public class TransactionSubnetQueryFilter : NumericQueryFilter
    {
        public TransactionSubnetQueryFilter()
            :
                base("pvd.container.SubnetInfos.subnetMaskV4", ElementProperties.TRANSACTION_SUBNET)
        {
            PageGetter = new TransactionPageGetter(this);
        }
        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // The alias must be in place before the base call resolves the "pvd" path; as an inner
            // join it drops transactions without a pvd, whatever the operator.
            criteria.CreateAlias("pvd", "pvd", JoinType.InnerJoin);
            return base.ApplyFilter(session, criteria, op, value);
        }
    }
}
