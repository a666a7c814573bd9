using Ralsalia.Common;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Filter fields that several kinds of objects share, numbered apart from the element
    /// properties of each kind.
    /// </summary>
    public enum CommonProperties
    {
        /// <summary>
        /// The object was removed (marked obsolete) and stays only for history.
        /// </summary>
        Removed = 90000
    }

    /// <summary>
    /// Device (container) filter fields, as the element properties that filter them.
    /// </summary>
    public enum DeviceProperties
    {
        PendingState = ElementProperties.CONTAINER_PENDING_STATE
    }

    /// <summary>
    /// Filters devices on whether they were removed.
    /// </summary>
    [QueryFilterType((ElementProperties) CommonProperties.Removed)]
    public class ContainerRemovedQueryFilter : BoolQueryFilter
    {
        public ContainerRemovedQueryFilter()
            : base("obsolete", (ElementProperties) CommonProperties.Removed)
        {
            PageGetter = new ContainerPageGetter(this);
        }
    }
}
