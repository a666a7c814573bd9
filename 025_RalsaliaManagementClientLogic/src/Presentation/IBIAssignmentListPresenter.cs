/*
 * Declares BIListViewActions with three values and the IBIAssignmentListPresenter contract, which
 * extends IPresenter with a Refresh call and a setter that narrows the list to one
 * AssignmentStatus at a time.
 */
namespace Ralsalia.Management.ClientLogic.Presentation
{
  #region Namespace Imports


    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Windows;

    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;
  #endregion

    public enum BIListViewActions {
        Add,
        Remove,
        Upgrade
    }

    public interface IBIAssignmentListPresenter : IPresenter {
        void SetStatusFilter(AssignmentStatus status);
        void Refresh();
    }
}
