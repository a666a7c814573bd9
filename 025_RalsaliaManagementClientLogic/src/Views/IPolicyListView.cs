using System;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Communication between the main logic of the Policys page and the View.
    /// </summary>
    public interface IPolicyListView : ISimplePolicyListView, ITreeNodeListView<PolicyInfo>
    {
        /// <summary>
        /// Occurs when the add policy button or menu item is clicked.
        /// </summary>
        event Action AddPolicyAction;

        /// <summary>
        /// Occurs when the delete button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<PolicyInfo>> RemoveAction;

        /// <summary>
        /// Occurs when the edit Info toggle button or menu item is clicked.
        /// </summary>
        event Action<PolicyInfo> EditInfoAction;

        /// <summary>
        /// Occurs when the upgrade toggle button or menu item is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<PolicyInfo>, bool> UpgradeAction;

        /// <summary>
        /// Shows delete confirm dialog.
        /// </summary>
        /// <param name="action">Can be a null object or Base Image object</param>
        /// <returns>True if the action approved, False otherwise.</returns>
        bool ShowConfirmDeleteMessage(object action);

        /// <summary>
        /// Asks the user to approve an upgrade and returns True if approved. It takes no arguments,
        /// unlike ShowConfirmDeleteMessage.
        /// </summary>
        bool ShowConfirmUpgradeMessage();
    }
}
