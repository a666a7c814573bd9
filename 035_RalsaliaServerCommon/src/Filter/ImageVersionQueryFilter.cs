/*
 * Compares image versions as ordered (major, minor) pairs across two columns. It takes an
 * ImageVersion value and returns a criterion for Eq, Neq, Gt or Lt, and null for other operators.
 * Derived filters name the id, major and minor columns.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    public class ImageVersionQueryFilter : ThreeFieldsQueryFilter
    {
        protected ImageVersionQueryFilter(string idFieldName, string majorVersionFieldName,
                                          string minorVersionFieldName, ElementProperties elementProperty)
            : base(idFieldName, majorVersionFieldName, minorVersionFieldName, "", elementProperty)
        {
        }

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // This method does not check the operator against the supported set; a value that is
            // not an ImageVersion throws on the cast.
            var imageVersion = (ImageVersion) value;
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Eq:
                	return Restrictions.And(Restrictions.Eq(majorFieldName, imageVersion.Major),
                                         Restrictions.Eq(minorFieldName, imageVersion.Minor));
                case QueryFilterOperator.Codes.Neq:
                    // True when either part differs, the negation of Eq.
                    return Restrictions.Or(Restrictions.Not(Restrictions.Eq(majorFieldName, imageVersion.Major)),
                        Restrictions.Not(Restrictions.Eq(minorFieldName, imageVersion.Minor)));
                case QueryFilterOperator.Codes.Gt:
                    // For 2.5, Gt matches 3.0 and 2.6 but not 2.5 or 2.4; Lt mirrors it, so 2.4
                    // and 1.9 match.
                    return Restrictions.Or(Restrictions.Gt(majorFieldName, imageVersion.Major),
                        Restrictions.And(Restrictions.Eq(majorFieldName, imageVersion.Major), Restrictions.Gt(minorFieldName, imageVersion.Minor)));
                case QueryFilterOperator.Codes.Lt:
                    return Restrictions.Or(Restrictions.Lt(majorFieldName, imageVersion.Major),
                        Restrictions.And(Restrictions.Eq(majorFieldName, imageVersion.Major), Restrictions.Lt(minorFieldName, imageVersion.Minor)));
                default:
                    return null;
            }
        }
    }
}
