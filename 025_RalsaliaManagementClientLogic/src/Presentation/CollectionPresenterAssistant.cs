using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// Presenter-side helper for collection actions: each entry point either gates on the
    /// collections being non-empty or runs its server call directly, always through ASyncInvoke so
    /// the UI thread is not blocked.
    /// </summary>
    public class CollectionPresenterAssistant : AbstractPresenter, ICollectionPresenterAssistant
    {
        #region ICollectionAssitantView

        /// <summary>
        /// Represents CollectionPresenterAssistant dependency in View
        /// </summary>
        public interface ICollectionAssitantView
        {
            void ShowEmptyCollectionMessage();
            bool ShowConfirmEnforceBICollectionMessage();
            bool ShowConfirmRestartMessage();
        }

        #endregion ICollectionAssitantView

        #region Members

        /// <summary>
        /// Current view
        /// </summary>
        private readonly ICollectionAssitantView view;
        private readonly IFileServices fileServices;

        #endregion Members

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CollectionPresenterAssistant"/> class.
        /// </summary>
        /// <param name="serverIP">The server IP.</param>
        /// <param name="snapin">The snapin.</param>
        /// <param name="view">The view.</param>
        public CollectionPresenterAssistant(String serverIP, IManagementSnapin snapin, ICollectionAssitantView view, IFileServices fileServices)
            : base(serverIP, snapin)
        {
            this.view = view;
            this.fileServices = fileServices;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Enforces the bi to collection.
        /// </summary>
        /// <param name="collectionIds">The collection ids.</param>
        /// <param name="onEnforced">The on enforced handler.</param>
        public void EnforceBiToCollection(IList<CollectionId> collectionIds, Action onEnforced)
        {
            // The wizard is opened only after the server confirms at least one element, so it
            // never starts for an empty selection.
            VerifyNonEmptyCollections(collectionIds, () =>
            {
                var enforceBiWizardPresenter = ClientEnvironment.CreateEnforceBIPresenter(Snapin, serverIP, snapin.ManagementApi(serverIP), onEnforced);

                // An empty desktop list is passed so the wizard targets only the given
                // collections.
                enforceBiWizardPresenter.Show(new List<PvdId>(), collectionIds, null);
            });
        }

        /// <summary>
        /// Sets the driver library to collection.
        /// </summary>
        /// <param name="collectionIds">The collection ids.</param>
        /// <param name="onSetDriverLibrary">The on set driver library handler.</param>
        public void SetDriverLibraryToCollection(IList<CollectionId> collectionIds, Action onSetDriverLibrary)
        {
            VerifyNonEmptyCollections(collectionIds, () =>
            {
                //warning message
                var result = Snapin.ShowConfirmActionMessage(ManagementStrings.YouAreAboutToApplyDriverLIbraryToAllCvdsInTheCollection(), ManagementStrings.ApplyDriverLibrary());

                // A declined confirmation ends the action silently; the wizard is never created
                // and onSetDriverLibrary is never called.
                if (result)
                {
                    //set driver library wizard
                    var setDriverLibraryWizardPresenter = ClientEnvironment.CreateSetDriverLibraryWizardPresenter(Snapin, serverIP, snapin.ManagementApi(serverIP), onSetDriverLibrary);

                    setDriverLibraryWizardPresenter.Show(new List<PvdId>(), collectionIds, null);
                }
            });
        }

        /// <summary>
        /// Gets the pvd ids.
        /// </summary>
        /// <param name="cvds">The CVDS.</param>
        /// <returns></returns>
        protected static List<PvdId> GetPvdIds(IList<ManagementCvdInfo> cvds)
        {
            return cvds.Select(pvd => pvd.PvdId).ToList();
        }

        /// <summary>
        /// This function checks if a collection is empty or not and if it is empty, will show error message box.
        /// </summary>
        /// <param name="collectionId">Collection id to check</param>
        /// <param name="onVerifyComplete">Action if collection is not empty (and no error occured)</param>
        public void VerifyNonEmptyCollection(CollectionId collectionId, Action onVerifyComplete)
        {
            // Wraps the single id in a list so one rule decides emptiness for single and multiple
            // selections.
            VerifyNonEmptyCollections(new List<CollectionId> { collectionId }, onVerifyComplete);
        }

        /// <summary>
        /// This function checks if a collection is empty or not and if it is empty, will show error message box.
        /// </summary>
        /// <param name="collectionIds">List of collection ids to check</param>
        /// <param name="onVerifyComplete">Action if collection is not empty (and no error occured)</param>
        public void VerifyNonEmptyCollections(IList<CollectionId> collectionIds, Action onVerifyComplete)
        {
            var api = snapin.ManagementApi(serverIP);

            // Written by the background action and read by the completion callback; the callback
            // reads it only after the count has finished.
            var elements = 0;
            // The element count is summed across all collections, so a selection counts as empty
            // only when every collection is empty; one non-empty collection is enough to pass.
            ASyncInvoke(InProgressAction(() =>
                elements = collectionIds.Sum(collectionId => api.CountCollectionElements(collectionId)),
                ManagementStrings.ValidatingCollection()),
                () =>
                {
                    // An empty result shows the view's message and stops, so the continuation
                    // never runs and no wizard or server action follows.
                    if (elements == 0)
                    {
                        view.ShowEmptyCollectionMessage();
                        return;
                    }
                    onVerifyComplete();
                });
        }

        /// <summary>
        /// Programs the file report.
        /// </summary>
        /// <param name="collectionId">The collection id.</param>
        public void ProgramFileInventoryReport(CollectionId collectionId)
        {
            VerifyNonEmptyCollection(collectionId, () =>
            {
                var api = snapin.ManagementApi(serverIP);
                ASyncInvoke(
                    () =>
                        api.CVDProgramFileInventoryReport(new List<PvdId>(),
                            new List<CollectionId> { collectionId }),
                    data =>
                    {
                        fileServices.OpenHtmlFile(data);
                    });
            });
        }

        /// <summary>
        /// Assigns the policy to collection.
        /// </summary>
        /// <param name="collectionIds">The collection ids.</param>
        /// <param name="onValidAssign">The valid assign handler.</param>
        public void AssignPolicyToCollection(IList<CollectionId> collectionIds, Action onValidAssign)
        {
            VerifyNonEmptyCollections(collectionIds, () =>
                                                         {
                var assignPolicyPresenter = ClientEnvironment.CreateAssignPolicyWindowPresenter(Snapin, serverIP, null, false);
                var dlgResult = assignPolicyPresenter.ShowDialog();
                // A dialog result of false means the user cancelled, so the window is closed and
                // no policy is assigned.
                if (dlgResult == false)
                {
                    assignPolicyPresenter.Close();
                    return;
                }
                var policy = assignPolicyPresenter.SelectedObject;
                // Image-management-only policies need a second confirmation; declining returns
                // before any server call.
                if (policy.ImageManagementOnly)
                {
                    var confirmResult = snapin.ShowConfirmActionMessage(ManagementStrings.YouAreGoingToAssignCvdPolicyForImageManagementOnly(), ManagementStrings.AssignCvdPolicy());
                    if (confirmResult == false)
                    {
                        // The policy window is left as it is on this path; only the cancel,
                        // success and failure paths close it.
                        return;
                    }
                }
                var api = snapin.ManagementApi(serverIP);

                ASyncInvoke(InProgressAction(() =>
                                             {
                    // Assignments are made one collection at a time; if one fails partway, the
                    // earlier ones are already applied and the rest are skipped.
                    foreach (var id in collectionIds)
                    {
                        api.AssignCollectionPolicy(id, policy.PolicyIdentifier);
                    }
                }, ManagementStrings.AssignToACollection(ManagementStrings.CvdPolicy())),
                () => 
                {
                    // onValidAssign runs before the window closes.
                    onValidAssign();
                    assignPolicyPresenter.Close();
                },
                e =>
                {
                    assignPolicyPresenter.Close();
                    // Only server fault exceptions are shown as an info dialog; any other
                    // exception is rethrown after the window is closed.
                    var faultError = e as FaultException<ManagementServerFaultCode>;
                    if (faultError != null)
                    {
                        Snapin.ShowInfoDialog(GetErrString(e), ManagementStrings.AssignToACollection(ManagementStrings.CvdPolicy()));
                        return;
                    }
                    throw e;
                });
            });
        }

        /// <summary>
        /// Assigns the bi to collection.
        /// </summary>
        /// <param name="collectionIds">The collection ids.</param>
        /// <param name="onAssignComplete">The on assign complete.</param>
        /// <param name="isLayer">if set to <c>true</c> [is layer].</param>
        public void AssignBiToCollection(IList<CollectionId> collectionIds, Action onAssignComplete, bool isLayer)
        {
            VerifyNonEmptyCollections(collectionIds, () =>
            {
                var api = snapin.ManagementApi(serverIP);
                var assignBIPresenter = ClientEnvironment.CreateAssignBIWizardPresenter(Snapin, serverIP, api);
                // The completion handler is attached before Show, so it is in place before the
                // wizard can finish.
                assignBIPresenter.AfterWizard += onAssignComplete;
                assignBIPresenter.SetCollections(collectionIds);
                assignBIPresenter.Show();
            });
        }

        /// <summary>
        /// Updates the app layers on collection.
        /// </summary>
        /// <param name="collectionIds">The collection ids.</param>
        /// <param name="onAssignComplete">The on assign complete.</param>
        public void UpdateAppLayersOnCollection(IList<CollectionId> collectionIds, Action onAssignComplete)
        {
            VerifyNonEmptyCollections(collectionIds, () =>
                                                         {
                var api = snapin.ManagementApi(serverIP);
                var updateLayersPresenter = ClientEnvironment.CreateModifyLayersWizardPresenter(Snapin, serverIP, api);
                // The collections are set before Show so the wizard opens already scoped to them.
                updateLayersPresenter.SetCollections(collectionIds);
                updateLayersPresenter.AfterWizard += onAssignComplete;
                updateLayersPresenter.Show();
            });
        }

        /// <summary>
        /// Programs the file diff.
        /// </summary>
        /// <param name="collectionId">The collection id.</param>
        public void ProgramFileDiff(CollectionId collectionId)
        {
            VerifyNonEmptyCollection(collectionId, () =>
            {
                var presenter = ClientEnvironment.CreateCollectionProgramFilesDiff(serverIP, Snapin, new List<CollectionId> { collectionId });
                presenter.Show();
            });
        }

        /// <summary>
        /// Wakeups the collections and mark upload now.
        /// </summary>
        /// <param name="ids">The ids.</param>
        /// <param name="onAssignComplete">The on assign complete.</param>
        public void WakeupCollectionsAndMarkUploadNow(IList<CollectionId> ids, Action onAssignComplete)
        {
            var api = snapin.ManagementApi(serverIP);
            // Waking skips the emptiness check and always passes true with the ids;
            // onAssignComplete runs when the call completes.
            ASyncInvoke(InProgressAction(() => api.WakeupContainer(ids, true), ManagementStrings.SyncDevice()), onAssignComplete);     
        }

        /// <summary>
        /// Restarts the collections.
        /// </summary>
        /// <param name="collectionIds">The collection ids.</param>
        public void RestartCollections(IList<CollectionId> collectionIds)
        {
            // Restart relies only on the user's confirmation, with no emptiness check; the empty
            // completion callback means nothing is refreshed afterwards.
            var confirm = view.ShowConfirmRestartMessage();
            if (!confirm)
            {
                return;
            }
            var api = snapin.ManagementApi(serverIP);
            ASyncInvoke(InProgressAction(() => api.RestartCollection(collectionIds), ManagementStrings.RestartDevice()), () => { });
        }

        /// <summary>
        /// Allows the network operations.
        /// </summary>
        /// <param name="ids">The ids.</param>
        /// <param name="allow">if set to <c>true</c> [allow].</param>
        /// <param name="onAssignComplete">The on assign complete.</param>
        public void AllowNetworkOperations(IList<CollectionId> ids, bool allow, Action onAssignComplete)
        {
            var api = snapin.ManagementApi(serverIP);
            // The progress text follows allow: resume when true, suspend when false.
            var message = allow ? ManagementStrings.ResumeNetworkOperations() : ManagementStrings.SuspendNetworkOperations();
            ASyncInvoke(InProgressAction(() => api.AllowNetworkOperations(ids, allow), message), onAssignComplete);
        }

        #endregion Methods
    }
}
