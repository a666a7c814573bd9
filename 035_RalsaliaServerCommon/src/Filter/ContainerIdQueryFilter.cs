/*
 * Filters containers on the numeric "id" column with the inherited comparisons, and sets a
 * ContainerPageGetter around this filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CONTAINER_ID)]
    public class ContainerIdQueryFilter : NumericQueryFilter
    {
        public ContainerIdQueryFilter()
            : base("id", ElementProperties.CONTAINER_ID)
        {
            PageGetter = new ContainerPageGetter(this);
        }
    }
}
