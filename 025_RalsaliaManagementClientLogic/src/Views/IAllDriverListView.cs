/*
 * Adds a delete event and an add-to-folder event to the base driver list view, with a yes-or-no
 * delete prompt for the given drivers, and declares the import and properties actions.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports

    using System;
    using System.Collections.Generic;

    using global::Management.ClientCommon.Views;

    using Ralsalia.Common;
    using Ralsalia.Management.Common;
  #endregion

    public enum AllDriverListViewActions {
        Import, Properties
    }

    public interface IAllDriverListView : IBaseDriverListView {
        event Action<IList<DriverInfo>> DeleteDriversAction;
        event Action AddToFolderAction;

        bool ShowConfirmDeleteMessage(IList<DriverInfo> driverInfos);
    }
}
