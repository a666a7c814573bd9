using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.QueryProviders
{
    /// <summary>
    /// Pages gateway servers in the order of the filter it serves.
    /// </summary>
    public class GatewayServerStatPageGetter : QueryPageGetter
    {
        public GatewayServerStatPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
