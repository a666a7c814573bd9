using System;
using System.Collections.Generic;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the servers page. StartStopAction carries the selected servers and a flag
    /// choosing start or stop. Configure works on one node and remove works on the selection.
    /// ShowConfirmActionMessage and ShowActionErrorMessage take the action as an object.
    /// </summary>
    public interface IServerListView : ITreeNodeListView<ServerNode>
    {
        /// <summary>
        /// Occurs when the configure button or menu item is clicked.
        /// </summary>
        event Action<ServerNode> ConfigureAction;

        /// <summary>
        /// Occurs when the start/stop button or menu item is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<ServerNode>, bool> StartStopAction;

        /// <summary>
        /// Occurs when the remove button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<ServerNode>> RemoveAction;

        /// <summary>
        /// Creates configure server window.
        /// </summary>
        /// <returns>An implementation of <see cref="IConfigureServerWindow"/>.</returns>
        IConfigureServerWindow CreateConfigureServerWindow(ServerNode node);

        /// <summary>
        /// Shows confirm action message, non case sensitive.
        /// </summary>
        /// <param name="action">The action name.</param>
        /// <returns>True if the action was approved, False otherwise.</returns>
        bool ShowConfirmActionMessage(object action);

        /// <summary>
        /// Shows action error message, non case sensitive.
        /// </summary>
        /// <param name="action">The action name.</param>
        void ShowActionErrorMessage(object action);       
    }
}
