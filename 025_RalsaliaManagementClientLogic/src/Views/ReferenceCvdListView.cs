/*
 * Lists reference CVDs through a paging model built on the server's reference-CVD query, and adds
 * two single-selection commands: capture a base layer and finalize an application-layer capture.
 * Both commands are created only when the user holds the CaptureLayer permission. Their enabled
 * state is recomputed on every selection change. Choosing either command raises its event with the
 * first selected CVD. After the base class updates its own actions, any of them that is present is
 * switched off whenever a selected CVD is recording a layer. The interface methods at the end show
 * error and confirmation dialogs through SnapIn.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Management.ClientCommon;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class ReferenceCvdListView : CVDListView, IReferenceCvdListView
    {
        /// <summary>
        /// Stays null when the user lacks the CaptureLayer permission, which is why every use
        /// checks for null first.
        /// </summary>
        private IClientAction captureBaseAction;
        private Action<ManagementCvdInfo> captureBaseActionEvent;

        private IClientAction finalizeCaptureAppAction;
        private Action<ManagementCvdInfo> finalizeCaptureAppActionEvent;

        /// <summary>
        /// Builds the paging model that fetches, compares, identifies and copies ManagementCvdInfo
        /// rows for the reference-CVD query. It hands that model, the management API for the same
        /// server, a Timer and the file services to the presenter it returns.
        /// </summary>
        protected override AbstractPresenter InitView()
        {
            DefaultSortBy = new IdColumn().SortProperty;

            var cvdPagingModel = new PagingModel<ManagementCvdInfo, PvdId>(
                SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateReferenceCvdsQuery(),
                PageProperties,
                new ManagementCvdInfoIdentityComparer(),
                new ManagementCvdInfoContentComparer(this),
                new ManagementCvdIdentityExtractor(),
                new ReflectionObjectCopier<ManagementCvdInfo>());

            return
                new ReferenceCvdListPresenter(
                    this,
                    SnapIn.ManagementApi(ViewEnvironment.ServerIP),
                    cvdPagingModel,
                    new Timer(), ClientEnvironment.GetFileServices());
        }

        /// <summary>
        /// Returning false adds no collection-level actions to the group.
        /// </summary>
        protected override bool AddCollectionActions(IClientActionGroup actionGroup)
        {
            return false;
        }

        protected override void EnableCollectionAction(IList<ManagementCvdInfo> enabled)
        {
            //nothing to do
        }

        /// <summary>
        /// The base initialization runs first. The two commands then go in at positions 0 and 1
        /// with a separator at 2, ahead of the other selection actions, and both start disabled
        /// until a selection qualifies.
        /// </summary>
        public override global::Management.ClientCommon.Presenters.IPresenter OnInitialize()
        {
            var result = base.OnInitialize();

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.CaptureLayer))
            {
                captureBaseAction = AddListViewItemContextMenuAndToolbarAction(0, String.Format("{0}...", ManagementStrings.CaptureBaseLayer()), OnCaptureBaseAction, ToolbarIcon.Capture);
                captureBaseAction.Enabled = false;

                finalizeCaptureAppAction = AddListViewItemContextMenuAndToolbarAction(1, String.Format("{0}...", ManagementStrings.FinalizeAppLayerCapture()), OnFinalizeCaptureAppAction, ToolbarIcon.FinishAppCapture);
                finalizeCaptureAppAction.Enabled = false;

                AddSelectionActionSeparator(2);
            }

            return result;
        }

        /// <summary>
        /// Passes the flag through unchanged, so this view contributes no revert action of its own.
        /// </summary>
        protected override bool AddRevertAction(bool actionsAdded)
        {
            return actionsAdded;
        }

        protected override void InitMenuActions()
        {
            // Hands the base overload the permission kinds that govern this view's inherited menu
            // actions.
            InitMenuActions(UserActions.AssignPolicyToReference, UserActions.AssignBaseImageToReference, UserActions.DeleteReferenceCvd, UserActions.ArchiveReferenceCvd, UserActions.AssignPolicy);
        }

        public event Action<ManagementCvdInfo> CaptureBaseAction
        {
            add { ThreadsafeEvents.AddThreadsafe(ref captureBaseActionEvent, value); }
            remove { ThreadsafeEvents.RemoveThreadsafe(ref captureBaseActionEvent, value); }
        }

        /// <summary>
        /// Indexes element 0 directly. This relies on the action being enabled only when exactly
        /// one CVD is selected.
        /// </summary>
        private void OnCaptureBaseAction()
        {
            if (captureBaseActionEvent != null)
                captureBaseActionEvent(GetSelectedDomainObjects()[0]);
        }

        public event Action<ManagementCvdInfo> FinalizeCaptureAppAction
        {
            add { ThreadsafeEvents.AddThreadsafe(ref finalizeCaptureAppActionEvent, value); }
            remove { ThreadsafeEvents.RemoveThreadsafe(ref finalizeCaptureAppActionEvent, value); }
        }

        private void OnFinalizeCaptureAppAction()
        {
            if (finalizeCaptureAppActionEvent != null)
                finalizeCaptureAppActionEvent(GetSelectedDomainObjects()[0]);
        }

        /// <summary>
        /// The base call comes first. UpdateAppLayerConcurrentActions only narrows flags with
        /// &amp;=, so it keeps whatever the base step decided and adds the recording check on top.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();

            if (captureBaseAction != null)
            {
                // Selecting one idle CVD enables capture. Selecting one recording CVD, two CVDs,
                // or nothing disables it.
                captureBaseAction.Enabled = ( (GetSelectedDomainObjects().Count == 1) && (!GetSelectedDomainObjects()[0].InRecording) );
            }

            if (finalizeCaptureAppAction != null)
            {
                finalizeCaptureAppAction.Enabled = CouldFinalizeActionBeEnabled();
            }

            UpdateAppLayerConcurrentActions();
        }

        private bool CouldFinalizeActionBeEnabled()
        {
            // Finalizing needs exactly one selected machine that is recording, has a container,
            // and whose container is manually suspended; a null ContainerId disables it before the state is
            // read.
            return (GetSelectedDomainObjects().Count == 1) &&
                   (GetSelectedDomainObjects()[0].ContainerId != null) &&
                   (GetSelectedDomainObjects()[0].InRecording) && 
                   (GetSelectedDomainObjects()[0].ContainerState == (int)ContainerMode.ManuallySuspended);
        }

        /// <summary>
        /// Each inherited action that was created stays enabled only if the base logic enabled it
        /// and no selected CVD is recording. For example, a true flag becomes false when one of
        /// three selected CVDs has InRecording set.
        /// </summary>
        private void UpdateAppLayerConcurrentActions()
        {
            bool noInRecordingCvdsSelected = IsNoLayerRecording();

            // In case the selected cvd is recording new application layer do not allow for some actions
            if (wakeupAction != null)
                wakeupAction.Enabled &= noInRecordingCvdsSelected;

            if (runCvdIntegrityAction != null)
                runCvdIntegrityAction.Enabled &= noInRecordingCvdsSelected;

            if (assignPolicyAction != null)
                assignPolicyAction.Enabled &= noInRecordingCvdsSelected;

            if (assignBIAction != null)
                assignBIAction.Enabled &= noInRecordingCvdsSelected;

            if (updateLayersAction != null)
                updateLayersAction.Enabled &= noInRecordingCvdsSelected;

            if (revertToSnapshotAction != null)
                revertToSnapshotAction.Enabled &= noInRecordingCvdsSelected;

            if (setDriverLibraryAction != null)
                setDriverLibraryAction.Enabled &= noInRecordingCvdsSelected;

            if (enforceAction != null)
                enforceAction.Enabled &= noInRecordingCvdsSelected;

            if (archiveCvdAction != null)
                archiveCvdAction.Enabled &= noInRecordingCvdsSelected;

            if (moveToVolumeAction != null)
                moveToVolumeAction.Enabled &= noInRecordingCvdsSelected;
        }

        /// <summary>
        /// Returns true for an empty selection, because the loop never finds a recording CVD.
        /// </summary>
        private bool IsNoLayerRecording()
        {
            foreach (var cvd in GetSelectedDomainObjects())
            {
                if (cvd.InRecording)
                    return false;
            }

            return true;
        }

        #region IReferenceCvdListView

        public void ShowErrorMessage(string caption, string msg)
        {
            SnapIn.ShowErrorDialog(msg, caption);
        }

        /// <summary>
        /// Both layer-capture task kinds share one message, remove tasks get their own, and every
        /// other task kind falls to a generic in-progress message.
        /// </summary>
        public void ShowErrorTasksInProgress(string caption, WorkTasks type)
        {
            string msg;
            switch (type)
            {
                case WorkTasks.RemoveCvdTask:
                    msg = ManagementStrings.CvdRemovalIsInProgress();
                    break;
                case WorkTasks.CaptureAppLayerTask:
                case WorkTasks.CaptureBiTask:
                    msg = ManagementStrings.LayerCaptureIsAlreadyInProgress();
                    break;
                default:
                    msg = ManagementStrings.CvdHasTasksInProgress();
                    break;
            }

            ShowErrorMessage(caption, msg);
        }

        /// <summary>
        /// The return value is the user's answer to the confirmation dialog.
        /// </summary>
        public bool ShowConfirmStartAppLayeringAssignmentsInProgress()
        {
            return SnapIn.ShowConfirmActionMessage(ManagementStrings.CvdsHaveAssignmentsInProgress(),
                                                   ManagementStrings.StartAppLayerCapture());
        }
        #endregion

    }
}
