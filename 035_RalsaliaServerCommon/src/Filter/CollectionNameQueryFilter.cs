/*
 * Filters collections on the text "name" column with the inherited operators, and sets a
 * CollectionPageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.COLLECTION_NAME)]
    public class CollectionNameQueryFilter : StringQueryFilter
    {
        public CollectionNameQueryFilter()
            : base("name", ElementProperties.COLLECTION_NAME)
        {
            PageGetter = new CollectionPageGetter(this);
        }
    }
}
