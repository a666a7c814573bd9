namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages desktops (CVDs) in the order of the filter it serves.
    /// </summary>
    public class PvdPageGetter : QueryPageGetter
    {
        public PvdPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
