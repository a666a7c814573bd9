/*
 * Filters collections on the text "filter" column with the inherited operators, and sets a
 * CollectionPageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.COLLECTION_FILTER)]
    public class CollectionFilterQueryFilter : StringQueryFilter
    {
        public CollectionFilterQueryFilter()
            : base("filter", ElementProperties.COLLECTION_FILTER)
        {
            PageGetter = new CollectionPageGetter(this);
        }
    }
}
