using System;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Communication between the main logic of the Devices page and the View.
    /// </summary>
    public interface IDeviceListView : ISimpleDeviceListView, ITreeNodeListView<ContainerInfo>
    {
        /// <summary>
        /// Shows confirm action message, non case sensitive.
        /// </summary>
        /// <param name="action">The action name.</param>
        /// <returns>True if the action was approved, False otherwise.</returns>
        bool ShowConfirmActionMessage(object action);

        /// <summary>
        /// Shows confirm action message with specific caption.
        /// </summary>
        /// <param name="caption">The message caption.</param>
        /// <param name="message">The message itself.</param>
        /// <returns>True if the action was approved, False otherwise.</returns>
        bool ShowConfirmActionMessage(string caption, string message);

        /// <summary>
        /// Occurs when the properties toggle button or menu item is clicked.
        /// </summary>
        event Action<ContainerInfo> PropertiesAction;

        /// <summary>
        /// Occurs when the Go to CVD toggle button or menu item is clicked.
        /// </summary>
        event Action<ContainerInfo> GoToCvdAction;

        /// <summary>
        /// Occurs when the sys report button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<ContainerInfo>> SysReportAction;
    }
}
