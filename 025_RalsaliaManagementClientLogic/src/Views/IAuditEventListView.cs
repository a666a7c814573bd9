/*
 * Declares the two audit event list actions and a view that shows a confirmation for either one,
 * returning a bool to the caller.
 */
namespace Ralsalia.Management.ClientLogic.Views {
  #region Namespace Imports


    using global::Management.ClientCommon.Views;

    using Ralsalia.Common;
    using Ralsalia.Management.Common;
  #endregion

     public enum AuditEventListViewActions {
        Delete, DeleteAll
    }

    public interface IAuditEventListView : ITreeNodeListView<AuditEventInfo> {
         bool ShowConfirmActionMessage(AuditEventListViewActions action);
    }
}
