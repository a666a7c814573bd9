using System;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the profiles page. Properties and edit act on one profile, and remove acts
    /// on the selection. ShowConfirmActionMessage takes the action as an object and returns True if
    /// the user approved it.
    /// </summary>
    public interface IProfileListView : ITreeNodeListView<ProfileInfo>
    {
        /// <summary>
        /// Occurs when the Show Properties button or menu item is clicked.
        /// </summary>
        event Action<ProfileInfo> ShowProperties;

        /// <summary>
        /// Occurs when the profile edit button or menu item is clicked.
        /// </summary>
        event Action<ProfileInfo> EditProfile;

        /// <summary>
        /// Occurs when the add profile button or menu item is clicked.
        /// </summary>
        event Action AddProfile;

        /// <summary>
        /// Occurs when the remove button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<ProfileInfo>> RemoveProfiles;

        /// <summary>
        /// Shows confirm action message, non case sensitive.
        /// </summary>
        /// <param name="action">The action name.</param>
        /// <returns>True if the action was approved, False otherwise.</returns>
        bool ShowConfirmActionMessage(object action);
    }
}
