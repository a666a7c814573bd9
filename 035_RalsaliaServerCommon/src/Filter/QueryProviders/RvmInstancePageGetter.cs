using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.QueryProviders
{
    /// <summary>
    /// Pages virtual machine instances in the order of the filter it serves.
    /// </summary>
    public class RvmInstancePageGetter : QueryPageGetter
    {
        public RvmInstancePageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
