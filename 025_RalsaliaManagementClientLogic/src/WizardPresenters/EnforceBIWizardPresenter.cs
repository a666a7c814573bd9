/*
 * Runs a validate-then-execute wizard that enforces layers on a set of desktops and collections.
 * Show stores the ids and opens the wizard asynchronously. Each time the validation page appears,
 * the ids are validated through the validation page support object, and the summary and commit
 * later read the resulting ok and blocked lists from that same object. Commit calls
 * PerformEnforce, which the Reference subclass overrides to call a different API method, and then
 * closes the wizard and runs the onEnforced callback. A program-files diff button requests an HTML
 * report and opens it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Ralsalia.Management.Common;
using Ralsalia.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public partial class EnforceBIWizardPresenter : BaseWizardPresenter, IValidateAndExecuteWizardPresenter
    {
        private readonly IFileServices fileServices;
        private readonly Action onEnforced;
        private readonly IValidationPageSupport validationPageSupport;
        protected readonly IBICompatibilityValidationWizard validationWizard;
        protected readonly IManagementApi api;
        private readonly string executeString;
        /// <summary>
        /// Set by Show and read by validation and the diff report; both remain null until Show
        /// runs.
        /// </summary>
        protected IList<PvdId> pvdIds;
        protected IList<CollectionId> collectionsIds;

        /// <summary>
        /// Builds a validation page presenter over the wizard's assign-validation page and control,
        /// and wraps it in the support object that holds the validation results. It then subscribes
        /// the four wizard events that Close detaches.
        /// </summary>
        public EnforceBIWizardPresenter(string serverIp, IManagementSnapin snapin,
                                        IBICompatibilityValidationWizard enforceBIWindow,
                                        IManagementApi api, IFileServices fileServices, Action onEnforced)
            : base(serverIp, snapin, enforceBIWindow)
        {
            validationWizard = enforceBIWindow;

            executeString = ManagementStrings.EnforceAllLayers();
            this.api = api;
            IValidationPagePresenter validationPagePresenter =
                ClientEnvironment.CreateValidationPagePresenter(Snapin, serverIp, validationWizard.AssignValidationPage,
                                                                validationWizard.AssignValidationControl);
            validationPageSupport = ClientEnvironment.CreateValidationPageSupport(serverIp, Snapin, api, validationPagePresenter);
            
            this.fileServices = fileServices;
            this.onEnforced = onEnforced;
            validationWizard.ShowingValidationPage += InitValidationPage;
            validationWizard.ShowingSummaryPage += InitSummaryPage;
            validationWizard.Closing += OnClose;
            validationWizard.ExportProgramFilesDiffClick += WizardProgramFilesDiffClick;
        }

        /// <summary>
        /// The owner is set only when a parent is given. The ids are stored before the asynchronous
        /// Show is queued, so the validation page sees them.
        /// </summary>
        public void Show(IList<PvdId> pvdIds, IList<CollectionId> collectionsIds, IManagementWindow parent)
        {
            if (parent != null)
            {
                ClientEnvironment.SetWindowOwner(validationWizard, parent);
            }
            this.pvdIds = pvdIds;
            this.collectionsIds = collectionsIds;
            snapin.DoAsynchronousInvoke(new Action(() => Show()));
        }

        /// <summary>
        /// The ok and blocked lists and the MCleanup value are read on entry and captured by the
        /// lambda. Success and failure both run AfterCommitWizard, and on failure the exception is
        /// then passed to HandleKnownException.
        /// </summary>
        protected override void CommitWizard()
        {
            List<PvdId> okList;
            List<PvdId> blocked;
            validationPageSupport.GetAssignmentCvdLists(out okList, out blocked);
            var mCleanup = validationWizard.EnforceTypeControl.MCleanup;
              
            ASyncInvoke(InProgressAction(() => PerformEnforce(okList, blocked, mCleanup), executeString),
                        AfterCommitWizard, (Exception e) =>
                                               {
                                                   AfterCommitWizard();
                                                   HandleKnownException(e);
                                               });
        }

        /// <summary>
        /// Override point; the base version passes both lists and the cleanup flag to
        /// EnforceAllLayers.
        /// </summary>
        protected virtual TaskInfo PerformEnforce(IList<PvdId> okList, IList<PvdId> blocked, bool mCleanup)
        {
            return api.EnforceAllLayers(okList, blocked, mCleanup);
        }

        /// <summary>
        /// Closes the wizard, then invokes onEnforced, which has to be non-null, then runs
        /// OnAfterWizard.
        /// </summary>
        private void AfterCommitWizard()
        {
            validationWizard.Close();
            onEnforced();
            OnAfterWizard();
        }

        /// <summary>
        /// Validates the chosen desktops and collections for enforcement each time the validation
        /// page is shown.
        /// </summary>
        protected virtual void InitValidationPage()
        {
            validationPageSupport.Validate(pvdIds, collectionsIds, api.ValidateBIEnforcement);
        }

        /// <summary>
        /// Counts the desktops to be enforced as all validated ids minus the blocked ones. Example:
        /// 5 ids with 2 blocked gives 3 and the plural message; a count of 1 or less selects the
        /// single-desktop message.
        /// </summary>
        protected virtual void InitSummaryPage()
        {
            List<PvdId> okList, blocked;
            validationPageSupport.GetAssignmentCvdLists(out okList, out blocked);
            int mainCvdCount = validationPageSupport.AllPvdIds.Count - blocked.Count;
            validationWizard.Summary = mainCvdCount > 1
                                           ? ManagementStrings.YouAreAboutToEnforceAllLayersOnNCvds(mainCvdCount)
                                           : ManagementStrings.YouAreAboutToEnforceAllLayersOnCvdN(string.Empty);
        }

        /// <summary>
        /// Detaches the four handlers the constructor attached, stops animations, then runs the
        /// base Close. OnClose forwards the wizard's Closing event here.
        /// </summary>
        public override void Close()
        {
            validationWizard.ShowingValidationPage -= InitValidationPage;
            validationWizard.ShowingSummaryPage -= InitSummaryPage;
            validationWizard.Closing -= OnClose;
            validationWizard.ExportProgramFilesDiffClick -= WizardProgramFilesDiffClick;
            validationWizard.CloseAnimations();
            base.Close();
        }

        private void OnClose(object sender, CancelEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads MCleanup when the button is clicked and sends the stored ids with two empty image
        /// lists. The returned bytes are opened as an HTML file.
        /// </summary>
        private void WizardProgramFilesDiffClick()
        {
            var cleanup = validationWizard.EnforceTypeControl.MCleanup;
            ASyncInvoke(() => api.ProgramFileCVDDiff(null, 
                                                     new List<ImageIdentifier>(), 
                                                     new List<ImageIdentifier>(),
                                                     pvdIds,
                                                     collectionsIds,
                                                     true,
                                                     cleanup),
                        (byte[] data) =>
                        {
                            fileServices.OpenHtmlFile(data);
                        });
        }
    }

    /// <summary>
    /// Same wizard flow, but it enforces the layers on reference machines.
    /// </summary>
    public class EnforceBIWizardPresenterReference : EnforceBIWizardPresenter
    {
        public EnforceBIWizardPresenterReference(string serverIp, IManagementSnapin snapin,
                                                 IBICompatibilityValidationWizard enforceBIWindow,
                                                 IManagementApi api, IFileServices fileServices, Action onEnforced)
            : base(serverIp, snapin, enforceBIWindow, api, fileServices, onEnforced)
        {
        }

        /// <summary>
        /// Calls EnforceBIToReference instead; its arguments place mCleanup before the blocked
        /// list.
        /// </summary>
        protected override TaskInfo PerformEnforce(IList<PvdId> okList, IList<PvdId> blocked, bool mCleanup)
        {
            return api.EnforceBIToReference(okList, mCleanup, blocked);
        }
    }
}
