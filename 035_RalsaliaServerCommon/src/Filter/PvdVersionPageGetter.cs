namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages desktops (CVDs) by machine version in the order of the filter it serves.
    /// </summary>
    public class PvdVersionPageGetter : QueryPageGetter
    {
        public PvdVersionPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
