using System;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    ///     This query filter supports size filtering
    ///     It omits the least amount of mega-byte\byte\kilo-byte.
    ///     This action requested because the search for the exact value can be too restrictive:
    ///     Value = 15.3mb            Search = 15.3mb
    ///     but in the memory it may be: 15.1mb
    ///     This can be problematic also in different units.
    /// </summary>
    public abstract class SizeToBytesQueryFilter : QueryColumnFilterBase
    {
        /// <summary>
        /// In the upper class we need all the sizes in B(bytes), so in order to omit the least amount of mb/kb/byte,
        /// this class converts the value we get from the page(mb\kb) to B.
        /// </summary>
        protected SizeToBytesQueryFilter(string columnName, ElementProperties elementProperty) : base(columnName, elementProperty)
        {
        }

        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            if (!SupportedActions.Contains(op))
            {
                throw new ApplicationException(string.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }
            // The value must be a boxed float in the page unit. A double or null throws on the
            // unbox.
            var sizeInMbGb = (float)value;
            // Margins are in the page unit. From 1.5 up, the band is ±0.5. From 1 to below 1.5,
            // the lower margin shrinks to 0.005. Below 1, both margins are 0.005.
            double lowerMargin = 0.5;
            double heigherMargin = lowerMargin;
            if (sizeInMbGb < 1.5 && sizeInMbGb >= 1)
                lowerMargin = 0.005;
            if (sizeInMbGb < 1)
                heigherMargin = lowerMargin = 0.005;
            // Example with 1048576 bytes per unit: 15.3 gives a band from 14.8 MB to 15.8 MB, in
            // bytes. With 1.2, the band is 1.195 to 1.7.
            long order = GetSize();
            long lowerLimit = Convert.ToInt64((sizeInMbGb - lowerMargin) * order);
            // Convert.ToInt64 rounds to the nearest whole number rather than truncating.
            long heigherLimit = Convert.ToInt64((sizeInMbGb + heigherMargin) * order);

            switch (op.EnumValue)
            {
                // Equal is the half-open band [lower, higher). The other operators use the band
                // edges, so Less excludes the whole band and LessOrEqual includes it.
                case QueryFilterOperator.Codes.Eq:
                    return Restrictions.And(Restrictions.Ge(fieldname, lowerLimit), Restrictions.Lt(fieldname, heigherLimit));
                case QueryFilterOperator.Codes.Neq:
                    return Restrictions.Or(Restrictions.Ge(fieldname, heigherLimit), Restrictions.Lt(fieldname, lowerLimit));
                case QueryFilterOperator.Codes.Lt:
                    return Restrictions.Lt(fieldname, lowerLimit);
                case QueryFilterOperator.Codes.Le:
                    return Restrictions.Lt(fieldname, heigherLimit);
                case QueryFilterOperator.Codes.Gt:
                    return Restrictions.Ge(fieldname, heigherLimit);
                case QueryFilterOperator.Codes.Ge:
                    return Restrictions.Ge(fieldname, lowerLimit);
                default:
                    return null;
            }
        }

        protected abstract long GetSize();

    }
}
