namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages events in the order of the filter it serves.
    /// </summary>
    public class EventPageGetter : QueryPageGetter
    {
        public EventPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
