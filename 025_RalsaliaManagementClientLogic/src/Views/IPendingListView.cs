using System;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for devices waiting for approval. It extends the device list contract. Reject,
    /// assign, provisioning, restore and force upload pass the view itself, so handlers read the
    /// current selection from it. The hardware, disaster recovery and capture actions take one
    /// container. AssignNewCvdAction also carries a flag.
    /// </summary>
    public interface IPendingListView : IDeviceListView
    {
        /// <summary>
        /// Occurs when the reject button or menu item is clicked.
        /// </summary>
        event Action<IPendingListView> RejectAction;

        /// <summary>
        /// Occurs when the approve button or menu item is clicked.
        /// </summary>
        event Action<IPendingListView, bool> AssignNewCvdAction;

        /// <summary>
        /// Occurs when the Device Provisioning button or menu item is clicked.
        /// </summary>
        event Action<IPendingListView> DeviceProvisioningAction;

         /// <summary>
        /// Occurs when the restore button or menu item is clicked.
        /// </summary>
        event Action<IPendingListView> RestoreAction;

        /// <summary>
        /// Occurs when the force upload button or menu item is clicked.
        /// </summary>
        event Action<IPendingListView> ForceUploadAction;

        /// <summary>
        /// Occurs when the hardware replacement button or menu item is clicked.
        /// </summary>
        event Action<ContainerInfo> OnHardwareRefreshAction;

        /// <summary>
        /// Occurs when the disaster recovery button or menu item is clicked.
        /// </summary>
        event Action<ContainerInfo> OnDisasterRecoveryAction;

        /// <summary>
        /// Occurs when the capture refresh button or menu item is clicked.
        /// </summary>
        event Action<ContainerInfo> OnCaptureAction;

        /// <summary>
        /// Occurs when the PFD button or menu item is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<ContainerInfo>> ProgramFileDiffAction;
    }
}
