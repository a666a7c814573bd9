using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.QueryProviders
{
    /// <summary>
    /// Pages driver profiles in the order of the filter it serves.
    /// </summary>
    public class ProfilePageGetter : QueryPageGetter
    {
        public ProfilePageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
