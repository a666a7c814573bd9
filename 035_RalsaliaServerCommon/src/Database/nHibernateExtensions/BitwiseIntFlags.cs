using System;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;

namespace Ralsalia.Server.Common.Database.nHibernateExtensions
{
    /// <summary>
    /// Criteria over int columns that hold flags.
    /// </summary>
    public static class BitwiseIntFlags
    {
        private static readonly ISQLFunction BitwiseAnd = new VarArgsSQLFunction("(", " & ", ")");

        /// <summary>
        /// The property has every bit of the flag set: (property &amp; flag) = flag.
        /// </summary>
        public static ICriterion IsSet(string propertyName, int flag)
        {
            IProjection masked = Projections.SqlFunction(BitwiseAnd, NHibernateUtil.Int32,
                                                         Projections.Property(propertyName), Projections.Constant(flag));
            return Restrictions.Eq(masked, flag);
        }

        public static ICriterion IsSet(string propertyName, Enum flag)
        {
            return IsSet(propertyName, Convert.ToInt32(flag));
        }
    }
}
