namespace Ralsalia.Management.ClientLogic.Presentation
{
  #region Namespace Imports


    using Management.ClientCommon;
    using Management.ClientCommon.Views;
    using Management.ClientCommon.Windows;

    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.ClientLogic.WindowPresenters;
    using Ralsalia.Management.Common;
  #endregion

    /// <summary>
    /// Actions offered by the image assignment list.
    /// </summary>
    public enum BIListViewActions {
        Add,
        Remove,
        Upgrade
    }

    /// <summary>
    /// Presenter for the assignment list. SetStatusFilter limits the list to one AssignmentStatus,
    /// and Refresh reloads it.
    /// </summary>
    public interface IBIAssignmentListPresenter : IPresenter {
        void SetStatusFilter(AssignmentStatus status);
        void Refresh();
    }
}
