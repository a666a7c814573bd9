namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages rows by a value held in several columns in the order of the filter it serves.
    /// </summary>
    public class ThreeFieldsPageGetter : QueryPageGetter
    {
        public ThreeFieldsPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
