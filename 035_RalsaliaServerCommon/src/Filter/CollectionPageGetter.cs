namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages collections in the order of the filter it serves.
    /// </summary>
    public class CollectionPageGetter : QueryPageGetter
    {
        public CollectionPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
