namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages layer groups in the order of the filter it serves.
    /// </summary>
    public class LayerGroupPageGetter : QueryPageGetter
    {
        public LayerGroupPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
