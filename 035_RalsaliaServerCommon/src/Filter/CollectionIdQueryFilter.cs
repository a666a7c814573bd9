/*
 * Filters collections on the numeric "id" column with the inherited comparisons, and sets a
 * CollectionPageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.COLLECTION_ID)]
    public class CollectionIdQueryFilter : NumericQueryFilter
    {
        public CollectionIdQueryFilter()
            : base("id", ElementProperties.COLLECTION_ID)
        {
            PageGetter = new CollectionPageGetter(this);
        }
    }
}
