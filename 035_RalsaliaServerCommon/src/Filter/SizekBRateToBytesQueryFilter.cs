using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    ///     This query filter supports kByte/s filtering
    ///     It omits the least amount of kByte/s.
    ///     This action requested because the search for the exact value can be too restrictive:
    ///     Value = 15.3 kByte/s            Search = 15.3 kByte/s
    ///     but in the memory it may be: 15.1 kByte/s
    ///     This can be problematic also in different units.
    /// </summary>
    public abstract class SizekBRateToBytesQueryFilter : SizeToBytesQueryFilter
    {
        protected SizekBRateToBytesQueryFilter(string columnName, ElementProperties elementProperty) : base(columnName, elementProperty)
        {}

        protected override long GetSize()
        {
            // 1024 bytes per kB. For example, 15.3 kByte/s becomes a band from about 15155 to
            // 16179 bytes per second.
            return 1024;
        }
    }
}
