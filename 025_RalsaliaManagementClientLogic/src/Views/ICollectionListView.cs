using System;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the page that lists collections. Its bulk actions carry the selected
    /// CollectionInfo list, so handlers should expect any number of items, including one or none.
    /// EditAction and the program file actions take a single collection. RemoveAction carries no
    /// argument, so the page logic has to read the selection from the view itself and ask
    /// ShowConfirmDeleteMessage before it acts.
    /// </summary>
    public interface ICollectionListView : ITreeNodeListView<CollectionInfo>
    {
        /// <summary>
        /// Initialize action.
        /// </summary>
        event Action Initialize;

        /// <summary>
        /// Add collection action.
        /// </summary>
        event Action AddCollectionAction;

        /// <summary>
        /// Remove action.
        /// </summary>
        event Action RemoveAction;

        /// <summary>
        /// Edit collection action.
        /// </summary>
        event Action<CollectionInfo> EditAction;

        /// <summary>
        /// Collection program files diff action.
        /// </summary>
        event Action<CollectionInfo> ProgramFileDiffAction;

        /// <summary>
        /// Collection program files inventory action.
        /// </summary>
        event Action<CollectionInfo> ProgramFileInventoryAction;

        /// <summary>
        /// Assign base image to collection
        /// </summary>
        event Action<System.Collections.Generic.IList<CollectionInfo>> AssignBIToCollectionAction;

        /// <summary>
        /// Assign layer to assign to collection
        /// </summary>
        event Action<System.Collections.Generic.IList<CollectionInfo>> AssignLayerToCollectionAction;

        /// <summary>
        /// Enforce base image to collection
        /// </summary>
        event Action<System.Collections.Generic.IList<CollectionInfo>> EnforceBIToCollectionAction;

        /// <summary>
        /// Set driver library to collection
        /// </summary>
        event Action<System.Collections.Generic.IList<CollectionInfo>> SetDriverLibraryToCollection;

        /// <summary>
        /// Assign policy to collection
        /// </summary>
        event Action<System.Collections.Generic.IList<CollectionInfo>> AssignPolicyToCollectionAction;
        
        /// <summary>
        /// Creates an add collection window.
        /// </summary>
        /// <returns><see cref="IAddCollectionWindow"/> object.</returns>
        IAddCollectionWindow CreateAddCollectionWindow();

        /// <summary>
        /// Override RebuildTree for collection
        /// </summary>
        void RebuildCollectionTree(System.Collections.Generic.IList<CollectionInfo> collections);

        /// <summary>
        /// Show confirm delete message
        /// </summary>
        /// <returns></returns>
        bool ShowConfirmDeleteMessage();

        /// <summary>
        /// Creates an Edit collection window.
        /// </summary>
        /// <returns><see cref="IAddCollectionWindow"/> object.</returns>
        IAddCollectionWindow CreateEditCollectionWindow(CollectionInfo collection);
        
        /// <summary>
        /// Confirm, enforce Base image operation
        /// </summary>
        /// <returns></returns>
        bool ShowConfirmEnforceBICollectionMessage();

        /// <summary>
        /// No devices message
        /// </summary>
        void ShowEmptyCollectionMessage();

        /// <summary>
        /// Occurs when allow network operations then user wants to change it.
        /// True for allow, False for dissalow.
        /// </summary>
        event Action<System.Collections.Generic.IList<CollectionInfo>, bool> AllowNetOperationsAction;

        /// <summary>
        /// Occurs when a wakeup action is select.
        /// </summary>
        event Action<System.Collections.Generic.IList<CollectionInfo>> WakeupAction;

        /// <summary>
        /// Occurs when a restart action is selected
        /// </summary>
        event Action<System.Collections.Generic.IList<CollectionInfo>> RestartAction;
    }
}
