using System;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the groups under one role. Each view instance is bound to a single role
    /// through RoleId and RoleName. RemoveRoleAction passes the view itself, so the handler reads
    /// the role from it. ShowConfirmDeleteGroup takes a flag marking the last delete request for
    /// the role, so the dialog can word it differently.
    /// </summary>
    public interface IGroupListView : ITreeNodeListView<GroupInfo>
    {
        /// <summary>
        /// Gets the role id this object responsible for.
        /// </summary>
        RoleId RoleId { get; }

        /// <summary>
        /// Gets the role name this object responsible for.
        /// </summary>
        string RoleName { get; }

        /// <summary>
        /// Occurs when the add group button or menu item is clicked.
        /// </summary>
        event Action AddGroupAction;

        /// <summary>
        /// Occurs when the remove button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<GroupInfo>> RemoveGroupAction;

        /// <summary>
        /// Occurs when the remove role button is clicked.
        /// </summary>
        event Action<IGroupListView> RemoveRoleAction;

        /// <summary>
        /// Creates add group wizard.
        /// </summary>
        /// <returns>The add group wizard.</returns>
        IAddGroupWindow CreateAddGroupWizard();

        /// <summary>
        /// Shows the confirm delete group message.
        /// </summary>
        /// <param name="last">Is the last role delete request.</param>
        /// <returns>True if the action confirmed, False otherwise.</returns>
        bool ShowConfirmDeleteGroup(bool last);

        /// <summary>
        /// Shows the confirm delete role message.
        /// </summary>
        /// <param name="roleName">Role name.</param>
        /// <returns>True if the action confirmed, False otherwise.</returns>
        bool ShowConfirmDeleteRole(string roleName);
    }
}
