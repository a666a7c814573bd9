using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.QueryProviders
{
    /// <summary>
    /// Pages drivers in the order of the filter it serves.
    /// </summary>
    public class DriverPageGetter : QueryPageGetter
    {
        public DriverPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
