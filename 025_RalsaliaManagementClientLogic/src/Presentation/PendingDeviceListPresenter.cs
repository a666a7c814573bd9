/*
 * Presents the pending devices list and sends each action the view raises to a wizard, a report
 * window or a management API call. The constructor attaches nine handlers to the view's events,
 * and Close detaches the same nine before calling the base Close, so the two lists must stay in
 * step. Assign and provisioning first confirm any device with a partial identifier, then fetch
 * license info in the background and open either a license window or the wizard. Reject and direct
 * force upload call the API through ASyncInvoke and rebuild the view afterwards, and each rebuild
 * also reports a pending count change.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// Members used here without a declaration, such as serverIP, snapin, Snapin, api, view,
    /// logger, ASyncInvoke and GetContainerIds, are inherited from DeviceListPresenter.
    /// </summary>
    public class PendingDeviceListPresenter : DeviceListPresenter
    {
        /// <summary>
        /// Holds the same api argument that is also passed to the base constructor.
        /// </summary>
        private readonly IManagementApi managementApi;
        private readonly IPendingListView pendingListView;
        /// <summary>
        /// Holds the last rebase wizard opened, so that OnRebaseWizardClose can detach from it;
        /// opening another wizard replaces it.
        /// </summary>
        private IRebaseWizardPresenter rebaseWizardPresenter;
        /// <summary>
        /// Only assigned when the force upload wizard path runs; nothing in this class reads it
        /// back.
        /// </summary>
        private IForceUploadWizardPresenter forceUploadWizardPresenter;

        public PendingDeviceListPresenter(IPendingListView pendingListView
            , IPagingModel<ContainerInfo> pagingModel, IManagementApi api, Timer timer)
            : base(pendingListView, api, pagingModel, timer)
        {
            // Turns on the base setting named for appending and removing items during periodic
            // refresh.
            PeriodicRefreshAppendAndRemoveItems = true;
            managementApi = api;
            // Every subscription below has a matching removal in Close, so add or remove handlers
            // in both places.
            pendingListView.RejectAction += HandleRejectAction;
            pendingListView.AssignNewCvdAction += HandleAssignNewCvdAction;
            pendingListView.RestoreAction += HandleRestoreAction;
            pendingListView.DeviceProvisioningAction += HandleDeviceProvisioningAction;
            pendingListView.OnCaptureAction += HandleCaptureBaseImageAction;
            pendingListView.ForceUploadAction += HandleForceUploadAction;
            pendingListView.ProgramFileDiffAction += ProgramFileDiff;
            pendingListView.OnHardwareRefreshAction += OnRebaseWizard;
            pendingListView.OnDisasterRecoveryAction += DisasterRecovery;
            this.pendingListView = pendingListView;

        }

        /// <summary>
        /// Opens the disaster recovery flow selection dialog with restore turned off. If the dialog
        /// is confirmed, replacing the hard disk opens the restore wizard and any other choice
        /// opens the rebase wizard in DR mode.
        /// </summary>
        private void DisasterRecovery(ContainerInfo container)
        {
            IDisasterRecoveryFlowSelectionWindow view = ClientEnvironment.FormFactory.CreateDisasterRecoveryWindow();
            view.DisableRestore();

            // Comparing with true treats both false and a null dialog result as cancelled, and
            // nothing further happens in either case.
            if (Snapin.ShowDialog(view) == true)
            {
                if (view.IsReplaceHardDiskSelected)
                {
                    IRestoreWizardPresenter restoreWizardPresenter = ClientEnvironment.CreateRestoreWizardPresenter(pendingListView.ViewEnvironment.ServerIP, Snapin,
                                                                                      managementApi, container);
                    restoreWizardPresenter.Show();
                }
                else
                {
                    OnRebaseWizard(container, RebaseWizardMode.DR);
                }
            }
        }

        /// <summary>
        /// Handles the hardware refresh event by opening the rebase wizard in HW mode.
        /// </summary>
        private void OnRebaseWizard(ContainerInfo container)
        {
            OnRebaseWizard(container, RebaseWizardMode.HW);
        }

        private void OnRebaseWizard(ContainerInfo container, RebaseWizardMode mode)
        {
            // Each call creates a new wizard and overwrites the field, so only the newest wizard
            // can be detached later.
            rebaseWizardPresenter = ClientEnvironment.CreateRebaseWizardPresenter(Snapin, managementApi,
                                                                                  pendingListView.ViewEnvironment.ServerIP, container, mode);
            rebaseWizardPresenter.GoToView += OnGoToTaskView;
            rebaseWizardPresenter.AfterWizard += OnRebaseWizardClose;
            rebaseWizardPresenter.Show();
        }

        /// <summary>
        /// Runs when the wizard finishes and detaches both handlers from the wizard stored in the
        /// field. This relies on the field still pointing at the wizard that raised the event.
        /// </summary>
        private void OnRebaseWizardClose()
        {
            rebaseWizardPresenter.AfterWizard -= OnRebaseWizardClose;
            rebaseWizardPresenter.GoToView -= OnGoToTaskView;
        }

        private void OnGoToTaskView(NodeType nodeType)
        {
            pendingListView.ViewEnvironment.GoToNode(nodeType);
        }

        public override void Close()
        {
            pendingListView.RejectAction -= HandleRejectAction;
            pendingListView.AssignNewCvdAction -= HandleAssignNewCvdAction;
            pendingListView.OnCaptureAction -= HandleCaptureBaseImageAction;
            pendingListView.RestoreAction -= HandleRestoreAction;
            pendingListView.DeviceProvisioningAction -= HandleDeviceProvisioningAction;
            pendingListView.ForceUploadAction -= HandleForceUploadAction;
            pendingListView.ProgramFileDiffAction -= ProgramFileDiff;
            pendingListView.OnHardwareRefreshAction -= OnRebaseWizard;
            pendingListView.OnDisasterRecoveryAction -= DisasterRecovery;
            base.Close();
        }

        /// <summary>
        /// Turns the selected containers into ids and opens a program files diff report for them.
        /// </summary>
        private void ProgramFileDiff(IList<ContainerInfo> containerInfos)
        {
            IList<ContainerId> containerIds = GetContainerIds(containerInfos);
            IReportWindowPresenter reportWindow = ClientEnvironment.CreateDeviceProgramFilesDiff(serverIP, Snapin, containerIds);
            reportWindow.Show();
        }

        /// <summary>
        /// After the base rebuild, notifies the API that the pending count has changed. Every
        /// action below that rebuilds the view therefore also triggers this notification.
        /// </summary>
        public override void RebuildView()
        {
            base.RebuildView();
            managementApi.NotifyPendingCountChange();
        }

        /// <summary>
        /// Any exception while creating or showing the capture wizard is logged and not rethrown.
        /// </summary>
        private void HandleCaptureBaseImageAction(ContainerInfo container)
        {
            try
            {
                ICaptureWizardPresenter captureWizard = ClientEnvironment.CreateCaptureWizardPresenter(serverIP, Snapin,
                                                                                   managementApi, container);
                // Forwards the wizard's navigation requests straight to the view.
                captureWizard.GoToView += pendingListView.GoToView;
                captureWizard.Show();
            }
            catch (Exception ex)
            {
                logger.Error("Encountered error while launching capture base image wizard", ex);
            }
        }

        /// <summary>
        /// Handles the assign action: selection checks first, then an asynchronous license check,
        /// then the list overload of this method.
        /// </summary>
        private void HandleAssignNewCvdAction(IPendingListView source, bool reference)
        {
            IList<ContainerInfo> selectedContainers =
                source.GetSelectedDomainObjects();

            // A null or empty selection ends the action silently.
            if (selectedContainers == null || selectedContainers.Count == 0)
            {
                return;
            }

            // Stops if the user declines to continue with partially identified devices.
            if (!VerifyNoPartialDeviceIdentifier(selectedContainers))
            {
                return;
            }

            LicenseInfo licenseInfo = null;
            // Both lambdas share the captured licenseInfo local: the first assigns it and the
            // second reads it, so the second must run after the first completes.
            ASyncInvoke(
                () => licenseInfo = managementApi.GetLicenseInfo(),
                () =>
                    {
                        if (!IsValidLicense(licenseInfo))
                        {
                            RequestLicenseRenewal(licenseInfo);
                        }
                        else
                        {
                            HandleAssignNewCvdAction(selectedContainers, reference);
                        }
                    });
        }

        /// <summary>
        /// A null license is invalid. Otherwise the license is valid only if its Expiration is
        /// strictly later than the current UTC time, so an expiration equal to now counts as
        /// expired.
        /// </summary>
        private bool IsValidLicense(LicenseInfo licenseInfo)
        {
            if (licenseInfo == null)
            {
                return false;
            }

            return licenseInfo.Expiration > DateTime.UtcNow;
        }

        /// <summary>
        /// Passes the license info, which may be null, to the standalone license presenter before
        /// showing it.
        /// </summary>
        private void RequestLicenseRenewal(LicenseInfo licenseInfo)
        {
            IMirageLicenseStandlonePresenter mirageLicenseStandalonePresenter =
                ClientEnvironment.CreateMirageLicenseStandalonePresenter(pendingListView.ViewEnvironment.ServerIP, Snapin, managementApi);

            mirageLicenseStandalonePresenter.LicensePresenter.SetLicenseInfo(licenseInfo);
            mirageLicenseStandalonePresenter.Show();
        }

        /// <summary>
        /// Same flow as the assign action, but it ends in the provisioning wizard.
        /// </summary>
        private void HandleDeviceProvisioningAction(IPendingListView source)
        {
            IList<ContainerInfo> selectedContainers =
                source.GetSelectedDomainObjects();

            if (selectedContainers == null || selectedContainers.Count == 0)
            {
                return;
            }

            if (!VerifyNoPartialDeviceIdentifier(selectedContainers))
            {
                return;
            }

            LicenseInfo licenseInfo = null;
            ASyncInvoke(
                () => licenseInfo = managementApi.GetLicenseInfo(),
                () =>
                    {
                        if (!IsValidLicense(licenseInfo))
                        {
                            RequestLicenseRenewal(licenseInfo);
                        }
                        else
                        {
                            HandleDeviceProvisioningAction(selectedContainers);
                        }
                    });
        }

        /// <summary>
        /// Counts the selected containers that lack a BIOS value or a GUID. It returns true when
        /// there are none; otherwise it returns the user's answer to a confirmation. For example,
        /// if one of three devices lacks a GUID, the message names that device; if two lack one,
        /// the message shows the count 2.
        /// </summary>
        private bool VerifyNoPartialDeviceIdentifier(IEnumerable<ContainerInfo> selectedContainers)
        {
            int partialDevicesCount = 0;
            string partialDeviceName = "";

            foreach (ContainerInfo container in selectedContainers)
            {
                if (string.IsNullOrEmpty(container.MachineBIOS) || string.IsNullOrEmpty(container.MachineGUID))
                {
                    partialDevicesCount++;
                    // When several devices qualify, only the last one's name is kept, and it is
                    // used only when the count is exactly one.
                    partialDeviceName = container.MachineName;
                }
            }

            if (partialDevicesCount == 0)
            {
                return true;
            }

            // A count of zero has already returned, so this condition selects exactly one device.
            string message = partialDevicesCount <= 1 ?
                ManagementStrings.XHasPartialIdentifier(partialDeviceName) :
                ManagementStrings.XofSelectedDevicesHasPartialIdentifier_ForDialog(partialDevicesCount);

            // The confirmation uses the AssignDevice caption for both the assign and the
            // provisioning actions.
            return Snapin.ShowConfirmActionMessage(message, ManagementStrings.AssignDevice());
        }

        private void HandleAssignNewCvdAction(IList<ContainerInfo> selectedContainers, bool reference)
        {
            try
            {
                IAssignNewCvdWizardPresenter assignNewCvdWizard = ClientEnvironment.CreateAssignNewCvdWizardPresenter(serverIP, snapin,
                                              managementApi, reference);
                // Rebuilds the list once the wizard finishes, so devices that were assigned leave
                // the pending view.
                assignNewCvdWizard.AfterWizard += RebuildView;
                assignNewCvdWizard.GoToView += OnGoToTaskView;
                assignNewCvdWizard.Containers = selectedContainers;
                assignNewCvdWizard.Show();
            }
            catch (Exception ex)
            {
                logger.Error("Error will executing assign container", ex);
            }
        }

        /// <summary>
        /// Asks for confirmation, collects the ids of the selected devices, rejects them in the
        /// background and then rebuilds the view.
        /// </summary>
        private void HandleRejectAction(IPendingListView pendingContaniersListView)
        {
            bool result = pendingContaniersListView.ShowConfirmActionMessage(DeviceListViewActions.Reject);
            if (result)
            {
                IList<ContainerInfo> selectedContainers =
                    pendingContaniersListView.GetSelectedDomainObjects();
                IList<ContainerId> ids = GetContainerIds(selectedContainers);

                ASyncInvoke(() => managementApi.RejectContainers(ids), RebuildView);
            }
        }

        private void HandleRestoreAction(IPendingListView pendingContainersListView)
        {
            IList<ContainerInfo> selectedContainers =
                pendingContainersListView.GetSelectedDomainObjects();

            if (selectedContainers == null || selectedContainers.Count == 0)
            {
                return;
            }

            // Only the first selected container is restored, even when several are selected.
            ContainerInfo container = selectedContainers[0];
            IRestoreWizardPresenter restoreWizard = ClientEnvironment.CreateRestoreWizardPresenter(serverIP, snapin,
                                   api, container);
            restoreWizard.AfterWizard += RebuildView;
            restoreWizard.Show();
        }

        /// <summary>
        /// Opens the provisioning wizard for the selected containers and rebuilds the view after it
        /// finishes. Errors are logged in the same way as in the assign overload.
        /// </summary>
        private void HandleDeviceProvisioningAction(IList<ContainerInfo> selectedContainers)
        {
            try
            {
                IDeviceProvisioningWizardPresenter assignNewCvdWizard = ClientEnvironment.CreateDeviceProvisioningWizardPresenter(serverIP, snapin,
                                              managementApi);
                assignNewCvdWizard.AfterWizard += RebuildView;
                assignNewCvdWizard.Containers = selectedContainers;
                assignNewCvdWizard.Show();
            }
            catch (Exception ex)
            {
                logger.Error("Error will executing assign container", ex);
            }
        }

        /// <summary>
        /// Acts on the first selected container only.
        /// </summary>
        private void HandleForceUploadAction(IPendingListView pendingContainersListView)
        {
            ContainerInfo container = pendingContainersListView.GetSelectedDomainObjects()[0];

            // With PendingState 2, the upload is requested directly after a confirmation. Any
            // other state opens the force upload wizard instead.
            if (container.PendingState == 2)
            {
                bool result = pendingContainersListView.ShowConfirmActionMessage(ManagementStrings.ForceUpload_lowerCase());
                if (result)
                {
                    ASyncInvoke(() => api.ForceUpload(container), RebuildView);

                }
            }
            else
            {
                forceUploadWizardPresenter = ClientEnvironment.CreateForceUploadWizardPresenter(serverIP, snapin,
                                              managementApi, container);
                // Navigation requests from the wizard go to the inherited view field.
                forceUploadWizardPresenter.GoToView += view.GoToView;

                forceUploadWizardPresenter.DeviceToForceUpload = container;
                forceUploadWizardPresenter.Show();
            }
        }

        /// <summary>
        /// Answers true to the base class's program files question for device properties in this
        /// list.
        /// </summary>
        protected override bool DevicePropertiesShowProgramFiles()
        {
            return true;
        }
    }
}
