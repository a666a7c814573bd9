/*
 * Extends the base CVD list view with one event that carries a single CVD to unarchive.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports

    using System;

    using Ralsalia.Management.Common;
  #endregion

    public interface IArchiveCVDListView : ICVDListViewBase {
        event Action<ManagementCvdInfo> UnArchiveAction;
    }
}
