/*
 * Drives the list of all collections, keeping a collection tree and a paged list in step and
 * mapping each command raised by the view to a server call or to the presenter assistant. The
 * view's Initialize event and every RebuildView reload all collections asynchronously and redraw
 * the tree; RebuildView then also refreshes the paged list through the base class. Adding and
 * editing open a dialog with an embedded device-list presenter held in activeCvdListPresenter. The
 * commit handler reads the name, the description and, when relevant, the filter from that
 * presenter and sends them to the server; on success it closes the embedded presenter, the dialog
 * and the commit subscription, and on a management-server fault it shows the error in the dialog.
 * Close detaches every handler and then drops the view.
 */
using System.Collections.Generic;
using System.Linq;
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
    /// Shows collections as a paged list of CollectionInfo and, alongside it, as a tree rebuilt
    /// from the full collection list.
    /// </summary>
    public class CollectionListPresenter : SimpleListPresenter<CollectionInfo>
    {
        private readonly CollectionListHelper collectionListHelper;
        private readonly ICollectionPresenterAssistant presenterAssistant;
        /// <summary>
        /// Obtained from the snapin for serverIP in the constructor, after the base constructor has
        /// set both.
        /// </summary>
        private readonly IManagementApi api;
        /// <summary>
        /// Not readonly because Close clears it after detaching the handlers.
        /// </summary>
        private ICollectionListView view;
        /// <summary>
        /// Device-list presenter embedded in whichever add or edit dialog is open; one field serves
        /// both dialogs, and it is null when no dialog holds one or the edited collection has no
        /// filter.
        /// </summary>
        private IPresenter activeCvdListPresenter;

        public CollectionListPresenter(ICollectionListView collListView,
                                       ICollectionPresenterAssistant presenterAssistant,
                                       IPagingModel<CollectionInfo> pagingModel,
                                       Timer timer)
            : base(collListView, pagingModel, timer)
        {
            api = snapin.ManagementApi(serverIP);
            view = collListView;
            
            this.presenterAssistant = presenterAssistant;
            // Each subscription here has a matching removal in Close.
            view.Initialize += Initialize;
            view.AddCollectionAction += AddNewCollection;
            view.RemoveAction += RemoveCollection;
            view.EditAction += ShowUpdateCollectionInfo;
            view.AssignBIToCollectionAction += AssignBiToCollection;
            view.AssignLayerToCollectionAction += AssignLayerToCollection;
            view.EnforceBIToCollectionAction += EnforceBiToCollection;
            view.SetDriverLibraryToCollection += SetDriverLibraryToCollection;
            view.AssignPolicyToCollectionAction += AssignPolicyToCollection;
            view.AllowNetOperationsAction += AllowNetOperAction;
            view.WakeupAction += WakeupAction;
            view.RestartAction += RestartAction;
            view.ProgramFileDiffAction += ProgramFileDiff;
            view.ProgramFileInventoryAction += ProgramFileInventory;

            collectionListHelper = new CollectionListHelper(serverIP, snapin);
        }

        public override void Close()
        {
            view.Initialize -= Initialize;
            view.AddCollectionAction -= AddNewCollection;
            view.RemoveAction -= RemoveCollection;
            view.EditAction -= ShowUpdateCollectionInfo;
            view.AssignBIToCollectionAction -= AssignBiToCollection;
            view.AssignLayerToCollectionAction -= AssignLayerToCollection;
            view.SetDriverLibraryToCollection -= SetDriverLibraryToCollection;
            view.EnforceBIToCollectionAction -= EnforceBiToCollection;
            view.AssignPolicyToCollectionAction -= AssignPolicyToCollection;
            view.AllowNetOperationsAction -= AllowNetOperAction;
            view.WakeupAction -= WakeupAction;
            view.RestartAction -= RestartAction;
            view.ProgramFileDiffAction -= ProgramFileDiff;
            view.ProgramFileInventoryAction -= ProgramFileInventory;

            base.Close();
            // Cleared after the base close, so the presenter no longer holds the view.
            view = null;
        }

        private void ProgramFileInventory(CollectionInfo collectionInfo)
        {
            presenterAssistant.ProgramFileInventoryReport(collectionInfo.CollectionId);
        }

        private void ProgramFileDiff(CollectionInfo collectionInfo)
        {
            presenterAssistant.ProgramFileDiff(collectionInfo.CollectionId);
        }

        private void Initialize()
        {
            UpdateCollectionTree();
        }

        /// <summary>
        /// Reloading the tree here means every action below that passes RebuildView as its callback
        /// refreshes both the tree and the paged list.
        /// </summary>
        public override void RebuildView()
        {
            UpdateCollectionTree();
            base.RebuildView();
        }

        private void UpdateCollectionTree()
        {
            // The background work stores the result in this local and the completion callback
            // reads it, so the tree is redrawn only after the list has been fetched.
            IList<CollectionInfo> collections = null;
            
            ASyncInvoke(() => collections = api.ListAllCollections(), () => view.RebuildCollectionTree(collections));
        }

        private void RemoveCollection()
        {
            bool confirmed = view.ShowConfirmDeleteMessage();
            if (!confirmed)
            {
                return;
            }

            // The view is cast to its list interface to read the selected rows, and the selection
            // is read after the user confirms.
            var selected = ((IListView<CollectionInfo>) view).GetSelectedDomainObjects();
            // The list passed to the callback is ignored; the view is rebuilt from the server
            // instead.
            ASyncInvoke(() => api.RemoveCollections(selected), (IList<CollectionInfo> obj) => RebuildView());
        }

        private void ShowUpdateCollectionInfo(CollectionInfo collection)
        {
            // Uses the CollectionInfo already held by the list rather than a fresh copy from the
            // server.
            IAddCollectionWindow collectionInfoWindow = view.CreateEditCollectionWindow(collection);
            
            // Only a collection with a filter gets an embedded presenter; otherwise the field is
            // reset so a presenter left from an earlier dialog is not read on commit.
            activeCvdListPresenter = collection.Filter != null
                                         ? collectionListHelper.InitCollectionPresenter(collection, collectionInfoWindow)
                                         : null;
            collectionInfoWindow.OnCommit += OnUpdateCollectionInfoClick;
            Snapin.ShowDialog(collectionInfoWindow);
        }

        private void OnUpdateCollectionInfoClick(IAddCollectionWindow editCollectionInfoWindow)
        {
            string collectionName = editCollectionInfoWindow.CollectionName;
            string collectionDescription = editCollectionInfoWindow.CollectionDescription;
            CollectionId collectionId = editCollectionInfoWindow.CollectionId;
            
            // Casts to the concrete presenter type to read its user filter; with no embedded
            // presenter the filter sent is null.
            FilterExpression filter = activeCvdListPresenter != null
                                          ? ((SimpleCVDListPresenter) activeCvdListPresenter).UserFilter.GetQueryExpression()
                                          : null;

            // The window is copied to a local so the success callback can unsubscribe from it and
            // drop the reference.
            IAddCollectionWindow window = editCollectionInfoWindow;
            ASyncInvoke(() =>api.UpdateCollectionInfo(collectionId, collectionName, collectionDescription, filter), () =>
            {
                // The success callback runs only after the server accepted the update, so a
                // rejected update leaves the dialog open.
                editCollectionInfoWindow.Close();
                // On success the embedded presenter is closed and the commit handler removed, so a
                // dialog that is shown again does not call the handler twice.
                if (activeCvdListPresenter != null)
                {
                    activeCvdListPresenter.Close();
                    activeCvdListPresenter = null;
                }
                window.OnCommit -= OnUpdateCollectionInfoClick;
                window = null;
                RebuildView();
            }, e =>
            {
                // Only FaultException carrying a ManagementServerFaultCode is reported in the
                // dialog; any other exception is rethrown.
                if (!(e is FaultException<ManagementServerFaultCode>))
                {
                    throw e;
                }

                string errorMessage = GetErrString(e);
                
                // The dialog and its commit subscription stay in place, so the user can correct
                // the input and commit again.
                editCollectionInfoWindow.ErrorMessage = errorMessage ?? string.Empty;
            }, delegate
            {
            });
        }

        private void AddNewCollection()
        {
            IAddCollectionWindow addCollectionWindow = view.CreateAddCollectionWindow();
            
            // Embeds a device-list view in the add dialog and returns its presenter through
            // activeCvdListPresenter, which supplies the filter at commit.
            ClientEnvironment.InitSubviewStrategy()
                .InitSubView<SimpleCvdListView, ISimpleCVDListView, ManagementCvdInfo>(addCollectionWindow.CVDListControl,
                                                                                       out activeCvdListPresenter, Snapin,
                                                                                       serverIP);
            // The handler is removed only after a successful add, so a failed commit can be
            // retried from the same dialog.
            addCollectionWindow.OnCommit += OnAddNewCollectionCommit;

            Snapin.ShowDialog(addCollectionWindow);
        }

        private void OnAddNewCollectionCommit(IAddCollectionWindow addCollectionWindow)
        {
            string name = addCollectionWindow.CollectionName;
            string description = addCollectionWindow.CollectionDescription;
            // Only a dynamic collection takes its filter from the embedded presenter; a static one
            // is created with a null filter.
            FilterExpression filter = addCollectionWindow.DynamicCollection
                                          ? ((ISimpleCVDListPresenter) activeCvdListPresenter).UserFilter.GetQueryExpression()
                                          : null;

            // Local reference that the success callback uses to unsubscribe from the dialog and
            // then clear.
            IAddCollectionWindow window = addCollectionWindow;
            ASyncInvoke(() => api.AddCollection(name,description,filter), () =>
            {
                // On success the embedded presenter is closed, the add dialog is closed and the
                // commit handler removed; on failure the dialog stays open for another try.
                if (activeCvdListPresenter != null)
                {
                    activeCvdListPresenter.Close();
                    activeCvdListPresenter = null;
                }
                addCollectionWindow.Close();
                window.OnCommit -= OnAddNewCollectionCommit;
                window = null;
                RebuildView();
            }, e =>
            {
                if (!(e is FaultException<ManagementServerFaultCode>))
                {
                    throw e;
                }

                string errorMessage = GetErrString(e);

                addCollectionWindow.ErrorMessage = errorMessage ?? string.Empty;
            }, delegate
            {
            });
        }

        /// <summary>
        /// Each multi-select action turns the selected collections into ids and passes RebuildView
        /// as the completion callback; RestartAction passes no callback.
        /// </summary>
        private void SetDriverLibraryToCollection(IList<CollectionInfo> collections)
        {
            presenterAssistant.SetDriverLibraryToCollection(GetCollectionIds(collections), RebuildView);
        }

        private void EnforceBiToCollection(IList<CollectionInfo> collections)
        {
            presenterAssistant.EnforceBiToCollection(GetCollectionIds(collections), RebuildView);
        }

        private void AssignBiToCollection(IList<CollectionInfo> collections)
        {
            presenterAssistant.AssignBiToCollection(GetCollectionIds(collections), RebuildView, false);
        }

        private void AssignLayerToCollection(IList<CollectionInfo> collections)
        {
            presenterAssistant.UpdateAppLayersOnCollection(GetCollectionIds(collections), RebuildView);
        }

        private void AssignPolicyToCollection(IList<CollectionInfo> collections)
        {
            presenterAssistant.AssignPolicyToCollection(GetCollectionIds(collections), RebuildView);
        }

        private void AllowNetOperAction(IList<CollectionInfo> collections, bool allow)
        {
            presenterAssistant.AllowNetworkOperations(GetCollectionIds(collections), allow, RebuildView);
        }

        private void WakeupAction(IList<CollectionInfo> collections)
        {
            presenterAssistant.WakeupCollectionsAndMarkUploadNow(GetCollectionIds(collections), RebuildView);
        }

        private void RestartAction(IList<CollectionInfo> collectionInfos)
        {
            presenterAssistant.RestartCollections(GetCollectionIds(collectionInfos));
        }

        #region Helpers
        /// <summary>
        /// Keeps the input order; an empty selection gives an empty list, while a null argument
        /// makes Select throw ArgumentNullException.
        /// </summary>
        private static IList<CollectionId> GetCollectionIds(IEnumerable<CollectionInfo> collections)
        {
            return collections.Select(coll => coll.CollectionId).ToList();
        }
        #endregion
       }
}
