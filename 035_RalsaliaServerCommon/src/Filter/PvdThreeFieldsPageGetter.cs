namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages desktops (CVDs) by a value held in several columns in the order of the filter it serves.
    /// </summary>
    public class PvdThreeFieldsPageGetter : QueryPageGetter
    {
        public PvdThreeFieldsPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
