using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric filter on the container's own id, paged by the container page getter.
    /// </summary>
    [QueryFilterType(ElementProperties.IE_MANAGEMENT_CONTAINER_ID)]
    public class ContainerIdQueryFilter : NumericQueryFilter
    {
        public ContainerIdQueryFilter()
            : base("id", ElementProperties.IE_MANAGEMENT_CONTAINER_ID)
        {
            PageGetter = new ContainerPageGetter(this);
        }
    }
}
