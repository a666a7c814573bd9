/*
 * Presents the devices of one collection and turns the collection-level commands raised by its
 * view into server calls. The constructor subscribes a handler to each view event, and Close
 * removes the same set before calling the base close. Most commands wrap the single collection id
 * in a one-element array or list and hand it to the presenter assistant, with RebuildView as the
 * completion callback. Removing the collection and removing devices from it first ask for
 * confirmation and then call the API asynchronously. Editing fetches the current collection and
 * opens an edit window, embedding a device-list presenter when the collection has a filter; on
 * commit it saves the name, description and filter, then reloads all collections to redraw the
 * tree.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// Extends the device list presenter with actions on the shown collection, identified by the
    /// view's CollectionId or by the id passed with each event.
    /// </summary>
    public class CollectionCvdListPresenter : CvdListPresenter
    {
        /// <summary>
        /// Same object as the base view, kept with its collection-specific type so the extra events
        /// and dialogs are reachable without casting.
        /// </summary>
        private readonly ICollectionCvdListView collview;
        private readonly CollectionListHelper collectionListHelper;
        /// <summary>
        /// Device-list presenter embedded in the edit window; set on each edit and read on commit
        /// to obtain the user's filter, or null when the collection has no filter.
        /// </summary>
        private IPresenter cvdPresenter;
        private readonly ICollectionPresenterAssistant presenterAssistant;

        public CollectionCvdListPresenter(ICollectionCvdListView view,
            ICollectionPresenterAssistant presenterAssistant,
            IManagementApi api,
            IPagingModel<ManagementCvdInfo> pagingModel,
            Timer timer,
            IFileServices fileServices)
            : base(view, api, pagingModel, timer, fileServices)
        {
            // Every handler attached here has a matching removal in Close; a handler left attached
            // keeps this presenter referenced from the view.
            collview = view;
            collview.EditAction += EditCollection;
            collview.AssignBIToCollectionAction += AssignBIToCollection;
            collview.AssignLayerToCollectionAction += AssignLayerToCollection;
            collview.SetDriverLibraryToCollection += SetDriverLibraryToCollection;
            collview.EnforceBIToCollectionAction += EnforceBIToCollection;
            collview.AssignPolicyToCollectionAction += AssignPolicyToCollection;
            collview.RemoveCollectionAction += RemoveCollection;
            collview.RemoveFromACollectionAction += RemoveFromACollection;
            collview.CompareCollectionAction += ProgramFileDiff;
            collview.CollectionProgramFileInventoryAction += ProgramFileInventory;
            collview.AllowNetOperationsAction += AllowNetOperAction;
            collview.WakeupCollectionAction += WakeupCollectionAction;
            collview.RestartCollectionAction += RestartCollectionAction;

            // serverIP and snapin come from the base class, so the helper is built only after the
            // base constructor has set them.
            collectionListHelper = new CollectionListHelper(serverIP, snapin);
            this.presenterAssistant = presenterAssistant;
        }

        public override void Close()
        {
            collview.EditAction -= EditCollection;
            collview.AssignBIToCollectionAction -= AssignBIToCollection;
            collview.AssignLayerToCollectionAction -= AssignLayerToCollection;
            collview.SetDriverLibraryToCollection -= SetDriverLibraryToCollection;
            collview.EnforceBIToCollectionAction -= EnforceBIToCollection;
            collview.AssignPolicyToCollectionAction -= AssignPolicyToCollection;
            collview.RemoveCollectionAction -= RemoveCollection;
            collview.RemoveFromACollectionAction -= RemoveFromACollection;
            collview.CompareCollectionAction -= ProgramFileDiff;
            collview.CollectionProgramFileInventoryAction -= ProgramFileInventory;
            collview.AllowNetOperationsAction -= AllowNetOperAction;
            collview.WakeupCollectionAction -= WakeupCollectionAction;
            collview.RestartCollectionAction -= RestartCollectionAction;
            // The base close runs last, so the collection-specific handlers are already detached
            // when the base releases its own resources.
            base.Close();
        }

        private void RemoveCollection(CollectionId collectionId)
        {
            // A cancelled confirmation returns before any server call.
            bool confirmed = collview.ShowConfirmDeleteCollectionMessage();
            if (!confirmed)
            {
                return;
            }

            // RemoveCollections takes CollectionInfo objects, so a shell object carrying only the
            // id is enough to name the collection to delete.
            var collectionList = new List<CollectionInfo>
                                     {
                                         new CollectionInfo() {CollectionId = collectionId}
                                     };

            // On success the list is rebuilt and the current tree node removed, because the shown
            // collection no longer exists.
            ASyncInvoke(() => api.RemoveCollections(collectionList), () =>
            {
                RebuildView();
                collview.RemoveNodeFromTree();
            });
        }

        private void SetDriverLibraryToCollection(CollectionId collectionId)
        {
            // The id goes in a one-element array because the assistant works on sets of
            // collections; RebuildView runs when the assistant finishes.
            presenterAssistant.SetDriverLibraryToCollection(new [] { collectionId }, RebuildView);
        }

        private void EnforceBIToCollection(CollectionId collectionId)
        {
            presenterAssistant.EnforceBiToCollection(new[] { collectionId }, RebuildView);
        }

        private void AssignBIToCollection(CollectionId collectionId)
        {
            // The third argument is false here, the same value the collection list presenter
            // passes.
            presenterAssistant.AssignBiToCollection(new[] { collectionId }, RebuildView, false);
        }

        private void AssignLayerToCollection(CollectionId collectionId)
        {
            presenterAssistant.UpdateAppLayersOnCollection(new[] { collectionId }, RebuildView);
        }

        public void AssignPolicyToCollection(CollectionId collectionId)
        {
            presenterAssistant.AssignPolicyToCollection(new[] { collectionId }, RebuildView);
        }

        private void RemoveFromACollection(IList<ManagementCvdInfo> selectedCvds, CollectionId collectionId)
        {
            // The ids are taken before the confirmation prompt, so the selection is used as it was
            // when the action was raised.
            List<PvdId> ids = GetPvdIds(selectedCvds);
            bool confirmed = collview.ShowConfirmRemoveFromCollectionMessage();
            if (!confirmed)
            {
                return;
            }

            ASyncInvoke(() => api.RemoveCVDsFromCollection(collectionId, ids), RebuildView);
        }

        private void EditCollection()
        {
            // Fetches a fresh copy of the collection, so the edit window opens with the server's
            // current name, description and filter.
            ASyncInvoke(() => api.GetCollections(new List<CollectionId> { collview.CollectionId }),
                        ShowUpdateCollectionInfo);
        }

        private void ShowUpdateCollectionInfo(IList<CollectionInfo> collections)
        {
            // No window opens if the server returned no collection for the id.
            if (collections == null || collections.Count == 0)
            {
                return;
            }
            var collectionInfo = collections[0];
            var collectionInfoWindow = collview.CreateEditCollectionWindow(collectionInfo);
            // Only a collection with a filter gets an embedded device-list presenter; otherwise
            // the field is reset so a presenter from an earlier edit is not read on commit.
            if (collectionInfo.Filter != null)
            {
                cvdPresenter = collectionListHelper.InitCollectionPresenter(collectionInfo, collectionInfoWindow);
            }
            else
            {
                cvdPresenter = null;
            }
            collectionInfoWindow.OnCommit += OnUpdateCollectionInfoClick;
            Snapin.ShowDialog(collectionInfoWindow);
        }

        private void OnUpdateCollectionInfoClick(IAddCollectionWindow editCollectionWindow)
        {
            string collectionName = editCollectionWindow.CollectionName;
            string collectionDescription = editCollectionWindow.CollectionDescription;
            CollectionId collectionId = editCollectionWindow.CollectionId;
            // With no embedded presenter a null filter is sent, so a collection without a filter
            // is saved without one.
            FilterExpression filter = cvdPresenter != null ? ((ISimpleCVDListPresenter)cvdPresenter).UserFilter.GetQueryExpression() : null;

            // The update and the full listing run together in one background call, so the tree is
            // redrawn from the state after the update.
            ASyncInvoke(() =>
            {
                api.UpdateCollectionInfo(collectionId, collectionName, collectionDescription, filter);
                return api.ListAllCollections();
            }, (IList<CollectionInfo> collections) =>
            {
                // The window closes only on success; on a management-server fault it stays open
                // with the error text so the user can retry.
                editCollectionWindow.Close();
                collview.RebuildCollectionTree(collections);
            }, e =>
            {
                // Only FaultException carrying a ManagementServerFaultCode is shown in the window;
                // any other exception is rethrown.
                if (!(e is FaultException<ManagementServerFaultCode>))
                {
                    throw e;
                }

                string errorMessage = GetErrString(e);
                // A null message becomes an empty string, so the window's error text is always
                // assigned a string.
                editCollectionWindow.ErrorMessage = errorMessage ?? string.Empty;
            });
        }

        public void ProgramFileDiff(CollectionId collectionId)
        {
            presenterAssistant.ProgramFileDiff(collectionId);
        }

        public void ProgramFileInventory(CollectionId collectionId)
        {
            presenterAssistant.ProgramFileInventoryReport(collectionId);
        }

        private void AllowNetOperAction(CollectionId collectionId, bool allow)
        {
            presenterAssistant.AllowNetworkOperations(new List<CollectionId>() { collectionId }, allow, RebuildView);
        }

        private void WakeupCollectionAction(CollectionId collectionId)
        {
            presenterAssistant.WakeupCollectionsAndMarkUploadNow(new List<CollectionId>() { collectionId }, RebuildView);
        }

        private void RestartCollectionAction(CollectionId collectionID)
        {
            // Unlike the other assistant calls in this class, restart passes no RebuildView
            // callback.
            presenterAssistant.RestartCollections(new List<CollectionId>() { collectionID });
        }
    }
}
