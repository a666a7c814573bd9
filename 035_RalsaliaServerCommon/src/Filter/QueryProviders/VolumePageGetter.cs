using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.QueryProviders
{
    /// <summary>
    /// Pages volumes in the order of the filter it serves.
    /// </summary>
    public class VolumePageGetter : QueryPageGetter
    {
        public VolumePageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
