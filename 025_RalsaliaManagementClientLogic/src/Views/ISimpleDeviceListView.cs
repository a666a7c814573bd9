/*
 * Defines the smallest device list view: a container list that supplies a domain query keyed by
 * ContainerId.
 */
using Management.ClientCommon.Domain;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// IDeviceListView builds on this, adding tree-node behavior, confirmation dialogs and device
    /// actions.
    /// </summary>
    public interface ISimpleDeviceListView : IListView<ContainerInfo>
    {
        /// <summary>
        /// Gets container query.
        /// </summary>
        IDomainQuery<ContainerInfo, ContainerId> GetContainerQuery();
    }
}
