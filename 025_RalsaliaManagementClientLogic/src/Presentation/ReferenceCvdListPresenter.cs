/*
 * Extends the CVD list presenter for reference CVDs. It adds the view's base-layer capture and
 * app-layer finalize actions, and overrides the base hooks to supply reference-specific wizards,
 * history window, policy assignment and archiving. Both capture actions first ask the server which
 * task is running on the CVD, and open the capture wizard only when the checks pass. The
 * constructor hooks the two capture events and Close unhooks them before the base close.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using System.Windows.Forms;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ReferenceCvdListPresenter : CvdListPresenter
    {
        private readonly IReferenceCvdListView cvdListView;

        public ReferenceCvdListPresenter(IReferenceCvdListView view, IManagementApi api, IPagingModel<ManagementCvdInfo> pagingModel, Timer timer, IFileServices fileServices)
            : base(view, api, pagingModel, timer, fileServices)
        {
            cvdListView = view;
            cvdListView.CaptureBaseAction += CaptureBaseLayer;
            cvdListView.FinalizeCaptureAppAction += FinishAppLayerCapture;
        }

        public override void Close()
        {
            cvdListView.CaptureBaseAction -= CaptureBaseLayer;
            cvdListView.FinalizeCaptureAppAction -= FinishAppLayerCapture;
            base.Close();
        }

        /// <summary>
        /// Opens the base-layer capture wizard only when the server returns WorkTasks.Reserved as
        /// the CVD's running task; any other value is shown as a task already in progress.
        /// </summary>
        private void CaptureBaseLayer(ManagementCvdInfo selectedCvd)
        {
            ASyncInvoke(
                () => api.GetRunningCvdTask(selectedCvd.PvdId),
                task =>
                {
                    if (task != WorkTasks.Reserved)
                        cvdListView.ShowErrorTasksInProgress(ManagementStrings.CaptureBaseLayer(), task);
                    else
                        ShowCaptureWizard(selectedCvd, LayerType.Base);
                });
        }

        private void FinishAppLayerCapture(ManagementCvdInfo selectedCvd)
        {
            // Both locals are overwritten by the first delegate before the continuation reads
            // them; Reserved and false are only their starting values.
            var task = WorkTasks.Reserved;
            var couldReferenceCvdBeFinalized = false;

            ASyncInvoke(
                () =>
                {
                    task = api.GetRunningCvdTask(selectedCvd.PvdId);
                    couldReferenceCvdBeFinalized = api.ValidateCvdCouldBeFinalized(selectedCvd.PvdId);
                },
                () =>
                {
                    // Checks run in order. A running task other than Reserved or
                    // CaptureAppLayerTask gives a task-in-progress error. Next, a server answer
                    // that the CVD cannot be finalized gives an error text built from a fault
                    // code. Only when both checks pass does the app-layer wizard open. Example:
                    // CaptureAppLayerTask with finalizable true opens the wizard.
                    if (task != WorkTasks.Reserved && task != WorkTasks.CaptureAppLayerTask)
                        cvdListView.ShowErrorTasksInProgress(ManagementStrings.CurrentAppLayer(), task);
                    else if (!couldReferenceCvdBeFinalized)
                        cvdListView.ShowErrorMessage(ManagementStrings.CapturingLayer(), GetStringFromCodeOnRemovedCvd(selectedCvd));
                    else
                        ShowCaptureWizard(selectedCvd, LayerType.App);
                });
        }

        /// <summary>
        /// Builds a fault exception that is never thrown, only to get its description text from
        /// GetExceptionDescription, with the CVD's ID turned into a string as the fault's argument.
        /// </summary>
        private string GetStringFromCodeOnRemovedCvd(ManagementCvdInfo selectedCvd)
        {
            return ManagementServerFaultCode.GetExceptionDescription(new FaultException<ManagementServerFaultCode>(
                                                                 new ManagementServerFaultCode((ServerEventMajorCode)20138,
                                                                             (ServerEventMinorCode)20119,
                                                                             selectedCvd.PvdId + "")));
        }


        protected override IValidateAndExecuteWizardPresenter SetDriverLibraryWizardPresenter(Action onEnforced)
        {
            // Reference variant of the driver library wizard; onEnforced is passed through
            // unchanged to the created presenter.
            return ClientEnvironment.CreateSetDriverLibraryForReferenceWizardPresenter(Snapin, view.ViewEnvironment.ServerIP, api, onEnforced);
        }

        protected override IValidateAndExecuteWizardPresenter GetEnforceWindowPresenter(Action onEnforced)
        {
            return ClientEnvironment.CreateEnforceBIToReferencePresenter(Snapin, view.ViewEnvironment.ServerIP, api, onEnforced);
        }

        /// <summary>
        /// Assigns the policy through the reference-specific API call, sending only the policy's
        /// identifier.
        /// </summary>
        protected override void AssignPolicy(IList<PvdId> ids, PolicyInfo policy)
        {
            api.AssignPolicyToReference(ids, policy.PolicyIdentifier);
        }

        /// <summary>
        /// The wizard gets the selected CVDs, and its AfterWizard event triggers RebuildView so the
        /// list shows the result.
        /// </summary>
        protected override void InternalAssignBi(IList<ManagementCvdInfo> selectedItems)
        {
            var presenter = ClientEnvironment.CreateAssignBIWizardPresenterReference(Snapin, cvdListView.ViewEnvironment.ServerIP, api);
            presenter.SetCvds(selectedItems);
            presenter.AfterWizard += RebuildView;
            presenter.Show();
        }

        protected override void InternalModifyAppLayers(IList<ManagementCvdInfo> selectedItems)
        {
            // Same pattern as InternalAssignBi: the selected CVDs go to the reference-specific
            // wizard, and the list is rebuilt after the wizard.
            var presenter = ClientEnvironment.CreateModifyLayersWizardPresenterReference(Snapin, view.ViewEnvironment.ServerIP, api);
            presenter.SetCvds(selectedItems);
            presenter.AfterWizard += RebuildView;
            presenter.Show();
        }

        private void ShowCaptureWizard(ManagementCvdInfo selectedCvd, LayerType layerType)
        {
            var captureWizard = ClientEnvironment.FormFactory.CreateRefCvdCaptureWizard();
            var presenter = ClientEnvironment.CreateRefCvdCaptureWizardPresenter(serverIP, snapin, captureWizard, api, selectedCvd,
                                                                layerType, false);
            // Forwards the wizard's GoToView requests to the view's GoToView handler.
            presenter.GoToView += view.GoToView;
            presenter.Show();
        }

        protected override ICvdHistoryWindowPresenter CreateCvdHistoryPresenter(ManagementCvdInfo selectedCvd)
        {
            // Requests the history window with reference set to true.
            return ClientEnvironment.CreateCvdHistoryPresenter(Snapin, serverIP, api, selectedCvd, reference: true);
        }

        protected override TaskInfo ArchiveCvd(IList<PvdId> pvdIds)
        {
            // Archives through the reference-specific API call and hands the server's TaskInfo
            // back to the base class.
            return api.ArchiveReferenceCvd(pvdIds);
        }
    }
}
