namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages events by description text and parameters in the order of the filter it serves.
    /// </summary>
    public class EventLongDescriptionPageGetter : QueryPageGetter
    {
        public EventLongDescriptionPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
