using System;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for rejected devices. It adds only a bulk remove to the device list contract.
    /// </summary>
    public interface IRejectedListView : IDeviceListView
    {
        /// <summary>
        /// Occurs when the remove button or menu item is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<ContainerInfo>> RemoveAction;    
    }
}
