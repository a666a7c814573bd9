using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text filter on the collection description. Substring operators use escaped LIKE.
    /// </summary>
    [QueryFilterType(ElementProperties.IE_MANAGEMENT_COLLECTION_DESCRIPTION)]
    public class CollectionDescriptionQueryFilter : StringQueryFilter
    {
        public CollectionDescriptionQueryFilter()
            : base("description", ElementProperties.IE_MANAGEMENT_COLLECTION_DESCRIPTION)
        {
            PageGetter = new CollectionPageGetter(this);
        }
    }
}
