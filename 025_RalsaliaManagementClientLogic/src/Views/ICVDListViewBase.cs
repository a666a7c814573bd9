/*
 * Base CVD list view that both the main and archive lists extend. It has events for removing,
 * showing properties, moving volumes and viewing history on ManagementCvdInfo rows.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports

    using System;
    using System.Collections.Generic;

    using global::Management.ClientCommon.Views;

    using Ralsalia.Management.Common;
  #endregion

    public interface ICVDListViewBase : ITreeNodeListView<ManagementCvdInfo>{
        event Action<IList<ManagementCvdInfo>> RemoveAction;
        event Action<ManagementCvdInfo> ShowPropertiesAction;
        event Action<IList<ManagementCvdInfo>> MoveVolumeAction;
        event Action<IList<ManagementCvdInfo>> ViewHistoryAction;
    }
}
