using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.PageGetter
{
    /// <summary>
    /// Pages base image rules in the order of the filter it serves.
    /// </summary>
    public class BiRulesDetailsPageGetter : QueryPageGetter
    {
        public BiRulesDetailsPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
