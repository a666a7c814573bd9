using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.PageGetter
{
    /// <summary>
    /// Pages domain groups in the order of the filter it serves.
    /// </summary>
    public class DomainGroupPageGetter : QueryPageGetter
    {
        public DomainGroupPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
