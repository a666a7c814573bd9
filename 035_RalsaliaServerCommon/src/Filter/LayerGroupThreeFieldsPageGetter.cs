namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages layer groups by layer name and version in the order of the filter it serves.
    /// </summary>
    public class LayerGroupThreeFieldsPageGetter : QueryPageGetter
    {
        public LayerGroupThreeFieldsPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
