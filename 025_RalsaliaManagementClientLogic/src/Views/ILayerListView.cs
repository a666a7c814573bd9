using System;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{

    /// <summary>
    /// View contract for the base layer page, typed on BaseImageInfo. UpgradeAction carries a flag
    /// next to the base image. ProgramFileDiffAction takes several images, while the edit, show,
    /// assignment and reference device image actions take one. After a bulk action,
    /// ShowActionErrorMessage reports only the images that failed.
    /// </summary>
    public interface ILayerListView : ISimpleBIListView, ITreeNodeListView<BaseImageInfo>
    {
        /// <summary>
        /// Occurs when the remove button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<BaseImageInfo>> RemoveAction;

        /// <summary>
        /// Occurs when the edit toggle button or menu item is clicked.
        /// </summary>
        event Action<BaseImageInfo> EditBiInfoAction;

        /// <summary>
        /// Occurs when show properties button is clicked.
        /// </summary>
        event Action<BaseImageInfo> ShowBiInfoAction;

        /// <summary>
        /// Occurs when the upgrade toggle button or menu item is clicked.
        /// </summary>
        event Action<BaseImageInfo, bool> UpgradeAction;

        /// <summary>
        /// Occurs when route to the PFD view.
        /// </summary>
        event Action<System.Collections.Generic.IList<BaseImageInfo>> ProgramFileDiffAction;

        /// <summary>
        /// Occurs when need to navigate to BI assignment view.
        /// </summary>
        event Action<BaseImageInfo> GoToBIAssignments;

        /// <summary>
        /// Occurs when the Create reference CVD from BI button or menu item is clicked.
        /// </summary>
        event Action<BaseImageInfo> CreateReferenceCvdFromBI;

        /// <summary>
        /// Creates an edit base image window.
        /// </summary>
        /// <param name="bi">The base image to edit.</param>
        /// <returns><see cref="IEditBiWindow"/> object.</returns>
        IEditBiWindow CreateEditBiWindow(BaseImageInfo bi);

        /// <summary>
        /// Shows confirm delete message.
        /// </summary>
        /// <returns>True if the action is confirmed, False otherwise.</returns>
        bool ShowConfirmDeleteMessage();        

        /// <summary>
        /// Show error message, append list of base images that failed perform 'action'
        /// </summary>
        /// <param name="action"> Action preformed</param>
        /// <param name="failed">List of failed base images</param>
        void ShowActionErrorMessage(object action, System.Collections.Generic.IList<BaseImageInfo> failed);
    }
}
