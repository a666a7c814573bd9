using Ralsalia.Common;
using Ralsalia.Common.Web;

namespace Web.Management.Core.Search
{
    /// <summary>
    /// What a grid posts to ask for one page: page number and size, sort column and direction
    /// ("ASC" or not), the filter tree, the quick search and the status filter, and the item the
    /// grid belongs to.
    /// </summary>
    public class GridParams
    {
        public int Page { get; set; }
        public int Limit { get; set; }
        public ElementProperties Sort { get; set; }
        public string Dir { get; set; }
        public FilterData FilterData { get; set; }
        public IQuickSearchQuery QuickSearchQuery { get; set; }
        public RecordStatus[] StatusFilter { get; set; }
        public int ItemId { get; set; }
    }
}
