using Web.Management.Core.Search;

namespace Web.Management.Controllers
{
    /// <summary>
    /// A changed collection: its name and description, the CVD ids added to and removed from a
    /// static one, or the new filter of a dynamic one.
    /// </summary>
    public class EditCollectionRequest
    {
        public int CollectionId { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public long[] AddedItemIds { get; set; }
        public long[] RemovedItemIds { get; set; }
        public FilterData Filter { get; set; }
    }
}
