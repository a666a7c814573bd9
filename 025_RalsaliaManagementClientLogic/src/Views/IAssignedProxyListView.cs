/*
 * Extends the assigned list view with proxy events for pause, local cache rebuild, configure and
 * viewing peers, and adds a factory for the configuration window.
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

     public interface IAssignedProxyListView : IAssignedListView {
        event Action<IList<ContainerInfo>,bool> PauseProxyAction;
        event Action<IList<ContainerInfo>> RebuildLocalCacheAction;
        event Action<ContainerInfo> ConfigureAction;
        event Action<ContainerInfo> ViewPeersAction;

        /// <summary>
        /// Builds the window from one container, an array of subnet strings and a list of drive
        /// details, and gives the presenter only the IBrConfigWindow interface back.
        /// </summary>
        IBrConfigWindow CreateBrConfigWindow(ContainerInfo container, String[] subnetList, List<DriveInformation> drives);
    }
}
