/*
 * Presenter for CVD lists that handles removing CVDs, showing their properties and history, and
 * moving them to another volume. Each command comes in as a view event, and the four handlers are
 * attached in the constructor and detached in Close. Commands that change data run the server call
 * through ASyncInvoke and then rebuild the list and go to the task view. Subclasses customise it
 * by overriding the history presenter factory, the driver-library wizard hook and the
 * show-all-properties flag.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class BaseCvdListPresenter : SimpleListPresenter<ManagementCvdInfo>
    {
        protected readonly ICVDListViewBase view;
        private readonly IManagementApi api;

        public BaseCvdListPresenter(ICVDListViewBase listView, IManagementApi api, IPagingModel<ManagementCvdInfo> pagingModel, Timer timer)
            : base(listView, pagingModel, timer)
        {
            this.api = api;
            view = listView;
            view.RemoveAction += RemovePvd;
            view.ShowPropertiesAction += ShowProperties;
            view.ViewHistoryAction += ViewCvdHistory;
            view.MoveVolumeAction += MoveVolume;
        }

        public override void Close()
        {
            view.RemoveAction -= RemovePvd;
            view.ShowPropertiesAction -= ShowProperties;
            view.ViewHistoryAction -= ViewCvdHistory;
            view.MoveVolumeAction -= MoveVolume;
            base.Close();
        }

        private void ViewCvdHistory(IList<ManagementCvdInfo> selectedCvds)
        {
            // A null or empty selection does nothing, and with several selected CVDs only the
            // first one's history is shown.
            if (selectedCvds == null || selectedCvds.Count == 0)
            {
                return;
            }

            ICvdHistoryWindowPresenter presenter = CreateCvdHistoryPresenter(selectedCvds[0]);
            // RebuildView is passed as the callback so the list can be refreshed after the history
            // window acts.
            presenter.Show(RebuildView);
        }

        protected virtual ICvdHistoryWindowPresenter CreateCvdHistoryPresenter(ManagementCvdInfo selectedCvd)
        {
            return ClientEnvironment.CreateCvdHistoryPresenter(Snapin, serverIP, api, selectedCvd, false);
        }

        protected virtual void ShowProperties(ManagementCvdInfo cvd)
        {
            // With the base hook this is null, so the properties window gets no driver-library
            // wizard unless a subclass supplies one.
            IValidateAndExecuteWizardPresenter setDriverLibraryWizardPresenter = SetDriverLibraryWizardPresenter(RebuildView);
            ICVDPropertiesWindowPresenter presenter = ClientEnvironment.CreateCVDPropertiesWindowPresenter(serverIP, snapin, api, cvd, ShowAllProperties(), setDriverLibraryWizardPresenter);
            presenter.Show(RebuildView);
        }

        protected virtual IValidateAndExecuteWizardPresenter SetDriverLibraryWizardPresenter(Action onEnforced)
        {
            return null;
        }

        protected virtual bool ShowAllProperties()
        {
            return true;
        }

        private void RemovePvd(IList<ManagementCvdInfo> selected)
        {
            // One confirmation covers the whole selection, and declining it cancels the removal
            // with no server call.
            if (!view.ShowConfirmActionMessage())
            {
                return;
            }

            // The removals are made on a copy because removing items from the list being iterated
            // would break the foreach loop.
            IList<ManagementCvdInfo> cvdInfosToRemove = new List<ManagementCvdInfo>(selected);
            foreach (ManagementCvdInfo cvdInfo in selected)
            {
                // Manually or automatically suspended images are skipped with an error dialog for each one, and
                // the rest are still removed.
                if (cvdInfo.ContainerState == (int)ContainerMode.ManuallySuspended || cvdInfo.ContainerState == (int)ContainerMode.AutoSuspended)
                {
                    cvdInfosToRemove.Remove(cvdInfo);
                    Snapin.ShowErrorDialog(
                        ManagementStrings.CvdCannotBeRemovedWhileTheAssignedDeviceIsSuspended(
                            cvdInfo.PvdId), ManagementStrings.RemoveError());
                }
                else
                {
                    CheckRestoreInProgress(cvdInfo, cvdInfosToRemove);
                }
            }

            // When every selected CVD was skipped or declined, no request is sent and the list is
            // not rebuilt.
            if (cvdInfosToRemove.Count != 0)
            {
                ASyncInvoke(() => api.RemovePvdsInfos(cvdInfosToRemove),
                            () => RebuildAndGoToTask(ManagementStrings.DeleteCvd()));
            }
        }

        private void CheckRestoreInProgress(ManagementCvdInfo cvdInfo, ICollection<ManagementCvdInfo> cvdInfosToRemove)
        {
            // A CVD with no status is left in the removal list without any prompt.
            ContainerServiceStatusInfo status = cvdInfo.Status;
            if (status == null)
            {
                return;
            }

            // Only the three restore-related states trigger a prompt, and any other state keeps
            // the CVD queued for removal.
            switch (status.State)
            {
                case (int)DesktopState.Restore_Initializing:
                case (int)DesktopState.Streaming:
                case (int)DesktopState.Restore:
                    if (!Snapin.ShowConfirmActionMessage(ManagementStrings.TheDeviceAssociatedWithCvdIsBeingRestored(cvdInfo.PvdId),
                        ManagementStrings.DeleteCvd()))
                    {
                        // Declining the prompt drops only this CVD, and the rest of the selection
                        // is still removed.
                        cvdInfosToRemove.Remove(cvdInfo);
                    }
                    break;
            }
        }

        private void MoveVolume(IList<ManagementCvdInfo> cvds)
        {
            var moveVolumeFormPresenter = ClientEnvironment.CreateVolumeSelectionListPresenter(Snapin, view.ViewEnvironment.ServerIP, null);
            moveVolumeFormPresenter.SetDescription(ManagementStrings.MoveCvdsToADifferentVolume());
            // If the dialog is cancelled, the presenter is closed here because the async callbacks
            // below never run.
            if (!moveVolumeFormPresenter.ShowDialog())
            {
                moveVolumeFormPresenter.Close();
                return;
            }

            VolumeWithCvdCount volumeWithCvdCount = moveVolumeFormPresenter.SelectedObject;
            // A null selection is sent as volume id -1.
            var id = volumeWithCvdCount == null ? -1 : volumeWithCvdCount.Id;
            ASyncInvoke(
                () => api.MoveCVDVolume(GetPvdIds(cvds), id),
                () =>
                {
                    moveVolumeFormPresenter.Close();
                    RebuildAndGoToTask(ManagementStrings.MoveCvdToADifferentVolume());
                },
                e =>
                {
                    // The dialog is closed on failure as well as on success, then the error is
                    // rethrown to the caller.
                    moveVolumeFormPresenter.Close();
                    throw e;
                });
        }

        /// <summary>
        /// Builds one PvdId per CVD, in the same order as the input list, and an empty input gives
        /// an empty list.
        /// </summary>
        protected static List<PvdId> GetPvdIds(IList<ManagementCvdInfo> cvds)
        {
            var res = new List<PvdId>();
            foreach (ManagementCvdInfo cvd in cvds)
            {
                res.Add(cvd.PvdId);
            }
            return res;
        }

        /// <summary>
        /// Same as GetPvdIds but collects each CVD's ContainerId.
        /// </summary>
        protected static List<ContainerId> GetPvdContainerIds(IList<ManagementCvdInfo> cvds)
        {
            var res = new List<ContainerId>();
            foreach (ManagementCvdInfo cvd in cvds)
            {
                res.Add(cvd.ContainerId);
            }
            return res;
        }
    }
}
