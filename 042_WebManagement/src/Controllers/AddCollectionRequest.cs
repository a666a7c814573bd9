using Web.Management.Core.Search;

namespace Web.Management.Controllers
{
    /// <summary>
    /// A new collection: static with the CVD ids in ItemIds, or dynamic with the Filter that picks
    /// its CVDs.
    /// </summary>
    public class AddCollectionRequest
    {
        public string Name { get; set; }
        public string Desc { get; set; }
        public long[] ItemIds { get; set; }
        public FilterData Filter { get; set; }
    }
}
