using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.QueryProviders
{
    /// <summary>
    /// Pages alarms in the order of the filter it serves.
    /// </summary>
    public class AlarmPageGetter : QueryPageGetter
    {
        public AlarmPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
