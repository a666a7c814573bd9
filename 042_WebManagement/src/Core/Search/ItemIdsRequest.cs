/*
 * Request body holding the long ids of the items to act on.
 */
namespace Web.Management.Core.Search
{
    public class ItemIdsRequest
    {
        public long[] ItemIds { get; set; }
    }
}
