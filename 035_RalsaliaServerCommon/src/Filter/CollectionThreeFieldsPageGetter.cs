namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages collections by kind and count in the order of the filter it serves.
    /// </summary>
    public class CollectionThreeFieldsPageGetter : QueryPageGetter
    {
        public CollectionThreeFieldsPageGetter(IQueryFilter filter) : base(filter)
        {
        }
    }
}
