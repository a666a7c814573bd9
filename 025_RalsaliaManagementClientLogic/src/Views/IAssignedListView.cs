/*
 * Extends IDeviceListView with events that a presenter subscribes to in order to act on assigned
 * containers. Five of them hand over the selected ContainerInfo list. ProxyAction sends a bool
 * along with that list, and GoToProxyAction passes one container.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports

    using System;
    using System.Collections.Generic;

    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Filter;
    using global::Management.ClientCommon.Views;
    using Ralsalia.Management.Common;
    using global::Management.ClientCommon;
    using Ralsalia.Management.ClientLogic.Presentation;
    using global::Management.ClientCommon.Windows;
  #endregion

     public interface IAssignedListView : IDeviceListView {
        event Action<IList<ContainerInfo>> SuspendAction;
        event Action<IList<ContainerInfo>> ResumeAction;
        event Action<IList<ContainerInfo>> WakeupAction;
        event Action<IList<ContainerInfo>> RestartAction;
        event Action<IList<ContainerInfo>> ShowPotentialBrsAction;
        event Action<IList<ContainerInfo>, bool> ProxyAction;
        event Action<ContainerInfo> GoToProxyAction;
    }
}
