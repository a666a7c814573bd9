using System;
using System.Collections.Generic;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the gateway server page. Configure works on one node and remove works on
    /// the selection. Unlike the other error dialogs here, ShowErrorMessage takes the action as a
    /// string together with the text to show. CreateGatewayWindow takes no node, unlike
    /// CreateConfigureGatewayServerWindow.
    /// </summary>
    public interface IGatewayServerListView : ITreeNodeListView<GatewayServerNode>
    {
        /// <summary>
        /// Occurs when the configure button or menu item is clicked.
        /// </summary>
        event Action<GatewayServerNode> ConfigureAction;

        /// <summary>
        /// Occurs when the remove button is clicked.
        /// </summary>
        event Action<IList<GatewayServerNode>> RemoveAction;

        /// <summary>
        /// Creates configure gateway server window.
        /// </summary>
        /// <returns>An implementation of <see cref="IConfigureGatewayServerWindow"/>.</returns>
        IConfigureGatewayServerWindow CreateConfigureGatewayServerWindow(GatewayServerNode node);

        /// <summary>
        /// Creates gateway window.
        /// </summary>
        /// <returns>An implementation of <see cref="IGatewayWindow"/>.</returns>
        IGatewayWindow CreateGatewayWindow();

        /// <summary>
        /// Shows confirm action message, non case sensitive.
        /// </summary>
        /// <param name="action">The action name.</param>
        /// <returns>True if the action was approved, False otherwise.</returns>
        bool ShowConfirmActionMessage(object action);

        /// <summary>
        /// Shows error message window
        /// </summary>
        /// <param name="action"> The action type</param>
        /// <param name="message"> the message to show</param>
        void ShowErrorMessage(string action, string message);
    }
}
