/*
 * Filters containers on a two-column status. The value is a ContainerServiceStatusInfo whose State
 * is matched against the major field and VerifyingDownload against the minor field. Eq needs both
 * to match, and Neq matches rows where either differs.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    public class ContainerStatusQueryFilter : ThreeFieldsQueryFilter
    {
        /// <summary>
        /// Protected, so only derived filters supply the column names; the mini field is set to an
        /// empty string.
        /// </summary>
        protected ContainerStatusQueryFilter(string idFieldName, string statusFieldName, string verifyingFieldName,
                                          ElementProperties elementProperty)
            : base(idFieldName, statusFieldName, verifyingFieldName, "", elementProperty)
        {
        }

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // No operator check runs on this path; a value of another type throws on the cast, and
            // operators other than Eq and Neq return null.
            var containerStatusInfo = (ContainerServiceStatusInfo)value;
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Eq:
                    return Restrictions.And(Restrictions.Eq(majorFieldName, containerStatusInfo.State),
                                         Restrictions.Eq(minorFieldName, containerStatusInfo.VerifyingDownload));
                case QueryFilterOperator.Codes.Neq:
                    return Restrictions.Not(Restrictions.And(Restrictions.Eq(majorFieldName, containerStatusInfo.State),
                                         Restrictions.Eq(minorFieldName, containerStatusInfo.VerifyingDownload)));
                default:
                    return null;
            }
        }
    }
}
