using System;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the device images inside one collection. It is bound to a single
    /// collection, so its per-collection events carry only a CollectionId, while the list-page
    /// contract raises the same actions with a list of collections. Both contracts declare the same
    /// edit window, confirm and empty-collection members, so a change to one usually needs the same
    /// change in the other.
    /// </summary>
    public interface ICollectionCvdListView : ICVDListView, ITreeNodeListView<ManagementCvdInfo>
    {
        /// <summary>
        /// Edit collection action.
        /// </summary>
        event Action EditAction;

        /// <summary>
        /// Collection id
        /// </summary>
        CollectionId CollectionId { get; }

        /// <summary>
        /// Creates an Edit collection window.
        /// </summary>
        /// <returns><see cref="IAddCollectionWindow"/> object.</returns>
        IAddCollectionWindow CreateEditCollectionWindow(CollectionInfo collection);

        /// <summary>
        /// Rename view
        /// </summary>
        void RenameView(string collectionName);

        /// <summary>
        /// Occurs when allow network operations then user wants to change it.
        /// True for allow, False for dissalow.
        /// </summary>
        event Action<CollectionId, bool> AllowNetOperationsAction;

        /// <summary>
        /// Wakeup collection action
        /// </summary>
        event Action<CollectionId> WakeupCollectionAction;

        /// <summary>
        /// Restart collection action
        /// </summary>
        event Action<CollectionId> RestartCollectionAction;

        /// <summary>
        /// Remove from a collection action
        /// </summary>
        event Action<System.Collections.Generic.IList<ManagementCvdInfo>, CollectionId> RemoveFromACollectionAction;

        /// <summary>
        /// Assign base image to collection
        /// </summary>
        event Action<CollectionId> AssignBIToCollectionAction;

        /// <summary>
        /// Set driver library to collection
        /// </summary>
        event Action<CollectionId> SetDriverLibraryToCollection;

        /// <summary>
        /// Assign layer to assign layer to collection
        /// </summary>
        event Action<CollectionId> AssignLayerToCollectionAction;

        /// <summary>
        /// Enforce base image to collection
        /// </summary>
        event Action<CollectionId> EnforceBIToCollectionAction;

        /// <summary>
        /// Assign Policy to collection
        /// </summary>
        event Action<CollectionId> AssignPolicyToCollectionAction;

        /// <summary>
        /// Remove collection
        /// </summary>
        event Action<CollectionId> RemoveCollectionAction;

        /// <summary>
        /// Compare collection
        /// </summary>
        event Action<CollectionId> CompareCollectionAction;  
      
        /// <summary>
        /// Collection ProgramFileInventory action
        /// </summary>
        event Action<CollectionId> CollectionProgramFileInventoryAction;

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
        /// Override RebuildTree for collection
        /// </summary>
        void RebuildCollectionTree(System.Collections.Generic.IList<CollectionInfo> collections);
    }
}
