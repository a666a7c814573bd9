using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.PageGetter
{
    /// <summary>
    /// Pages servers in the order of the filter it serves.
    /// </summary>
    public class ServerStatPageGetter : QueryPageGetter
    {
        public ServerStatPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
