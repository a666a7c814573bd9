using System;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for storage volumes. ForceRemoveAction works on one volume, while remove,
    /// mount, unmount, block and unblock work on the selection. The second ShowConfirmActionMessage
    /// overload adds extra text and is the one used for mount. CreateVolumeWindow serves both add
    /// and edit.
    /// </summary>
    public interface IVolumeListView : ITreeNodeListView<VolumeWithCvdCount>
    {
        /// <summary>
        /// Occurs when the add button is clicked.
        /// </summary>
        event Action AddAction;

        /// <summary>
        /// Occurs when the edit toggle button or menu item is clicked.
        /// </summary>
        event Action<VolumeWithCvdCount> EditAction;

        /// <summary>
        /// Occurs when the remove button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<VolumeWithCvdCount>> RemoveAction;

        /// <summary>
        /// Occurs when the remove toggle button or menu item is clicked.
        /// </summary>
        event Action<VolumeWithCvdCount> ForceRemoveAction;

        /// <summary>
        /// Occurs when the unmount button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<VolumeWithCvdCount>> UnmountAction;

        /// <summary>
        /// Occurs when the mount button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<VolumeWithCvdCount>> MountAction;

        /// <summary>
        /// Occurs when the blocked button is clicked
        /// </summary>
        event Action<System.Collections.Generic.IList<VolumeWithCvdCount>> BlockAction;

        /// <summary>
        /// Occurs when the unblocked button is clicked
        /// </summary>
        event Action<System.Collections.Generic.IList<VolumeWithCvdCount>> UnblockAction;

        /// <summary>
        /// Creates volume window.
        /// </summary>
        /// <returns>An implementation of <see cref="IVolumeWindow"/>.</returns>
        IVolumeWindow CreateVolumeWindow(VolumeWithCvdCount volume);

        /// <summary>
        /// Shows confirm action message.
        /// </summary>
        /// <param name="action">Action type.</param>
        /// <param name="volumes">Volumes infos.</param>
        /// <returns></returns>
        bool ShowConfirmActionMessage(object action, System.Collections.Generic.IList<VolumeWithCvdCount> volumes);

        /// <summary>
        /// Shows confirm action message with additional message (Used for mount).
        /// </summary>
        /// <param name="action"> Action type</param>
        /// <param name="volumes">Volumes infos.</param>
        /// <param name="msg">Message</param>
        /// <returns></returns>
        bool ShowConfirmActionMessage(object action, System.Collections.Generic.IList<VolumeWithCvdCount> volumes, string msg);
    }
}
