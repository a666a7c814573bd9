/*
 * Filters collections on the text "description" column with the inherited operators, and sets a
 * CollectionPageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.COLLECTION_DESCRIPTION)]
    public class CollectionDescriptionQueryFilter : StringQueryFilter
    {
        public CollectionDescriptionQueryFilter()
            : base("description", ElementProperties.COLLECTION_DESCRIPTION)
        {
            PageGetter = new CollectionPageGetter(this);
        }
    }
}
