using System;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the driver library page. Folder actions and driver actions are separate.
    /// AddAction, RenameAction and RemoveAction work on folders, and RenameAction passes the new
    /// name as a string. AddDriversAction and RemoveDriversAction work on drivers. After any of
    /// these changes, RebuildTree takes the full folder list.
    /// </summary>
    public interface IDriverListView : IBaseDriverListView
    {
        /// <summary>
        /// Occurs when the add driver button or menu item is clicked.
        /// </summary>
        event Action AddAction;

        /// <summary>
        /// Occurs when the rename folder button or menu item is clicked.
        /// </summary>
        event Action<string> RenameAction;

        /// <summary>
        /// Occurs when the delete folder button or menu item is clicked.
        /// </summary>
        event Action RemoveAction;

        /// <summary>
        /// Occurs when the add driver button is clicked.
        /// </summary>
        event Action AddDriversAction;

        /// <summary>
        /// Occurs when the remove driver button is clicked.
        /// </summary>
        event Action<System.Collections.Generic.IList<DriverInfo>> RemoveDriversAction;

        /// <summary>
        /// Rebuilds tree after actions.
        /// </summary>
        void RebuildTree(System.Collections.Generic.IList<FolderInfo> folders);

        /// <summary>
        /// Shows the confirm delete message.
        /// </summary>
        bool ShowConfirmDeleteMessage();
    }
}
