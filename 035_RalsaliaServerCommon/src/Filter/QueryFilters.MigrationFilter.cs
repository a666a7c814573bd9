/*
 * Filters CVD rows by the status of their assignments. Only the Eq operator is accepted; any other
 * throws an ApplicationException naming the operator's display string. For Eq it returns a
 * subquery criterion on the base class's ID_FIELD_NAME against the pvdId values of matching
 * Assignment rows.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;


namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_ASSIGNMENT_STATUS)]
    public class CvdAssignmentStatusQueryFilter : QueryColumnFilterBase
    {
        public CvdAssignmentStatusQueryFilter()
            : base("status", ElementProperties.CVD_ASSIGNMENT_STATUS)
        {
        }
        
        /// <summary>
        /// value is unboxed with (int), so it must be a boxed int: a long or string throws
        /// InvalidCastException and null throws NullReferenceException, before any query runs.
        /// </summary>
        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            if (op.EnumValue != QueryFilterOperator.Codes.Eq)
            {
                throw new ApplicationException(string.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }

            // calculate criterion : id in ( select pvdId from assignment where status=value and (( type & 21/22) ) and not obsolete )

            DetachedCriteria innerCriteria = DetachedCriteria
                .For<Assignment>().Add(Restrictions.Eq("status", (int)value))
                .Add(Restrictions.Or(Database.nHibernateExtensions.BitwiseIntFlags.IsSet("type", 21), Database.nHibernateExtensions.BitwiseIntFlags.IsSet("type", 22)))
                .Add(Restrictions.Eq("obsolete", false)).SetProjection(Projections.Property("pvdId"));

            return Subqueries.PropertyIn(ID_FIELD_NAME, innerCriteria);
        }
    }
}
