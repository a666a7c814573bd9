/*
 * Runs a wizard that moves one device (deviceToForceUpload) onto a destination CVD picked from a
 * list subview, then asks the management API to force the upload there. The constructor wires the
 * wizard and list events, and the list presenter's transitioning flag holds the selection page at
 * Loading while the list reloads. Previewing the validation page starts an asynchronous server
 * check that fills the restore validation control, and the summary page reads the selected CVD.
 * DeviceToForceUpload must be set before those pages or the commit run, since they read its
 * ContainerId. OnClose detaches the six handlers the constructor attaches, on whichever list
 * instances are current.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class ForceUploadWizardPresenter : BaseWizardPresenter, IForceUploadWizardPresenter
    {
        private readonly IForceUploadWizard wizard;
        private readonly IManagementApi managementApi;
        private ISimpleCVDListView cvdListView;
        private IPresenter cvdsPresenter;
        /// <summary>
        /// True while the list presenter reports a transition; ListSelectionChanged ignores
        /// selection events while it is set, and ListTransitioning re-runs the selection check once
        /// it clears.
        /// </summary>
        private bool wizardTransitioning;
        /// <summary>
        /// Null until the write-only DeviceToForceUpload property is set; the validation page, the
        /// summary page and the commit all dereference it.
        /// </summary>
        private ContainerInfo deviceToForceUpload;

        public ForceUploadWizardPresenter(string serverIP, IManagementSnapin snapin, IForceUploadWizard wizard,
                                          IManagementApi managementApi)
            : base(serverIP, snapin, wizard)
        {
            this.wizard = wizard;
            this.managementApi = managementApi;

            // Init runs before any subscription and before CvdListViewControl is used to host the
            // subview.
            wizard.Init();
            wizard.CvdListContentChangeRequest += UpdateCvdListContent;
            wizard.Closing += OnClose;
            wizard.PreviewPage += DoPreviewPage;
            // The first list is the non-archive variant; the out parameter fills cvdsPresenter,
            // which the handlers below rely on.
            cvdListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleCvdListView, ISimpleCVDListView,
                ManagementCvdInfo>(wizard.CvdListViewControl, out cvdsPresenter, snapin, serverIP);
            cvdsPresenter.Transitioning += OnCvdListPresenterTransitioning;
            cvdListView.SelectionChanged += OnCvdListViewSelectionChanged;

            // The summary text is built both here and through DoPreviewPage, so either event path
            // fills it.
            wizard.ShowingSummaryPage += InitSummaryPage;
        }

        public ContainerInfo DeviceToForceUpload
        {
            set { deviceToForceUpload = value; }
        }

        private void OnClose(object sender, CancelEventArgs e)
        {
            wizard.CloseAnimations();
            // The list presenter is closed before its events are detached.
            cvdsPresenter.Close();

            // These may be the instances created by UpdateCvdListContent rather than the ones from
            // the constructor, since that method replaces both fields.
            cvdListView.SelectionChanged -= OnCvdListViewSelectionChanged;
            cvdsPresenter.Transitioning -= OnCvdListPresenterTransitioning;
            wizard.ShowingSummaryPage -= InitSummaryPage;
            wizard.CvdListContentChangeRequest -= UpdateCvdListContent;
            wizard.Closing -= OnClose;
            wizard.PreviewPage -= DoPreviewPage;
        }

        private void OnCvdListViewSelectionChanged(IListView<ManagementCvdInfo> cvdInfo)
        {
            ListSelectionChanged(wizard.GetPage<ICVDSelectionPage>());
        }

        /// <summary>
        /// Rebuilds the list view and its presenter in place when the archive option is toggled.
        /// The new instances replace the fields, and the selection and transitioning handlers are
        /// moved from the old instances to the new ones.
        /// </summary>
        private void UpdateCvdListContent(bool showArchiveIncluded)
        {
            // Handlers are removed before the fields are overwritten; otherwise the discarded view
            // and presenter would keep calling into this presenter.
            cvdListView.SelectionChanged -= OnCvdListViewSelectionChanged;
            cvdsPresenter.Transitioning -= OnCvdListPresenterTransitioning;
            if (showArchiveIncluded)
            {
                cvdListView =
                    ClientEnvironment.InitSubviewStrategy().InitSubView
                    <SimpleAssignedAndArchivedCvdsListView, ISimpleCVDListView,
                        ManagementCvdInfo>(wizard.CvdListViewControl, out cvdsPresenter,
                                           snapin, serverIP);
            }
            else
            {
                cvdListView =
                    ClientEnvironment.InitSubviewStrategy().
                    InitSubView<SimpleCvdListView, ISimpleCVDListView,
                        ManagementCvdInfo>(wizard.CvdListViewControl, out cvdsPresenter, snapin,
                                           serverIP);
            }
            cvdsPresenter.Transitioning += OnCvdListPresenterTransitioning;
            cvdListView.SelectionChanged += OnCvdListViewSelectionChanged;
        }


        /// <summary>
        /// Only the validation and summary pages need work before they are shown; other pages pass
        /// through unchanged.
        /// </summary>
        protected void DoPreviewPage(IWizardPage page)
        {
            if (page.Is<IAssignmentValidationPage>())
            {
                InitAssignmentValidationPage();
            }
            else if (page.Is<ISummaryPage>())
            {
                InitSummaryPage();
            }
        }

        private void ListSelectionChanged(IWizardPage page)
        {
            if (wizardTransitioning)
            {
                return;
            }

            if (page.Is<ICVDSelectionPage>())
            {
                SelectionChangedListPage(page, cvdListView, ManagementStrings.SelectDetanationCvd());
            }
        }

        private void OnCvdListPresenterTransitioning(bool transitioning)
        {
            ListTransitioning(transitioning, wizard.GetPage<ICVDSelectionPage>());
        }

        private void ListTransitioning(bool transitioning, IWizardPage page)
        {
            wizardTransitioning = transitioning;
            // For example, transitioning true marks the page Loading with the select-destination
            // text; false sets None and then re-checks the current selection.
            wizard.ValidatePage(transitioning ? WizardStatus.Loading : WizardStatus.None,
                                page, DefaultDescription(page));

            if (!transitioning)
            {
                ListSelectionChanged(page);
            }
        }

        private string DefaultDescription(IWizardPage page)
        {
            if (page.Is<ICVDSelectionPage>())
            {
                return ManagementStrings.SelectDetanationCvd();
            }
            else
            {
                // Pages other than the CVD selection page get an empty description.
                return "";
            }
        }

        private ManagementCvdInfo GetSelectedCvd()
        {
            // Only the first selected CVD is used; any further selected items are ignored.
            return cvdListView.GetSelectedDomainObjects()[0];
        }

        private void InitAssignmentValidationPage()
        {
            ManagementCvdInfo destenationCvd = GetSelectedCvd();
            IWizardPage page = wizard.GetPage<IAssignmentValidationPage>();

            // The page is reset and the control cleared before the call, so results from an
            // earlier preview are not shown while the new check runs.
            wizard.ValidatePage(WizardStatus.None, page, GetValidationDesc());
            wizard.RestoreValidationControl.Clear();

            // The destination CVD is read before the asynchronous call, so the check uses the
            // selection as it was when the page was previewed.
            ASyncInvoke(() =>
                managementApi.ValidateForceUploadPendingAssignmentDevice(deviceToForceUpload.ContainerId, destenationCvd.PvdId), (AssignmentAndDriveCompatibilityValidationResult res) =>
                {
                    SetAssignmentValidationPageValues(res, page); });
        }

        protected void SetAssignmentValidationPageValues(AssignmentAndDriveCompatibilityValidationResult validationResult,
                                                         IWizardPage page)
        {
            // The page is marked Error first and stays so when the result or its drive part is
            // null, because of the early return; only a full pass ends in OK.
            wizard.ValidatePage(WizardStatus.Error, page, GetValidationDesc());

            if (validationResult == null
                || validationResult.DriveCompatibilityValidationResult == null)
            {
                return;
            }

            DriveCompatibilityValidationResult driveValidation = validationResult.DriveCompatibilityValidationResult;
            wizard.RestoreValidationControl.SetDriveValues(driveValidation.SourceByteCount, driveValidation.SourceDrives,
                                                    driveValidation.TargetDrives);

            // Only non-blocking problems are collected, and an empty list is passed for blocking
            // ones, so the page still reaches OK when non-blocking problems are shown.
            IList<ValidationProblem> nonBlockingValidationProblems = new List<ValidationProblem>();
            GetValidationProblemLists(validationResult, nonBlockingValidationProblems);

            wizard.RestoreValidationControl.SetValidationProblems(
                new List<ValidationProblem>(), nonBlockingValidationProblems);

            wizard.ValidatePage(WizardStatus.OK, page, GetValidationDesc());
        }

        private void GetValidationProblemLists(AssignmentAndDriveCompatibilityValidationResult validationResult, ICollection<ValidationProblem> nonBlockingValidationProblems)
        {
            AssignmentCompatibilityValidationResult assignmentValidation = validationResult.AssignmentCompatibilityValidationResult;
            if (!assignmentValidation.IsValid())
            {
                // Blocking assignment problems are skipped here and never reach the control.
                foreach (var vp in assignmentValidation.ValidationProblems)
                {
                    if (!vp.Blocking)
                    {
                        nonBlockingValidationProblems.Add(vp);
                    }
                }
            }

            DriveCompatibilityValidationResult driveValidationResult = validationResult.DriveCompatibilityValidationResult;
            if (!driveValidationResult.Valid)
            {
                // Drive compatibility carries a single problem rather than a list, added only when
                // the drive result is invalid and the problem is non-blocking.
                var driveValidationProblem = driveValidationResult.ValidationProblem;

                if (!driveValidationProblem.Blocking)
                {
                    nonBlockingValidationProblems.Add(driveValidationProblem);
                }
            }
        }

        private string GetValidationDesc()
        {
            return ManagementStrings.ValidationPageDescRebase();
        }

        private void InitSummaryPage()
        {
            var selectedCvd = GetSelectedCvd();
            // The text combines the device's container id with the chosen CVD's name.
            wizard.Summary = ManagementStrings.DeviceWillBeReconnected(deviceToForceUpload.ContainerId.Id, selectedCvd.Name);
        }

        protected override void CommitWizard()
        {
            ManagementCvdInfo selectedCvd = GetSelectedCvd();
            // On success the wizard closes; failures go to HandleKnownException and the wizard
            // stays open.
            ASyncInvoke(() => managementApi.ForceUploadPendingAssignmentDevice(deviceToForceUpload.ContainerId,
                                                                               selectedCvd.PvdId),
                        () => wizard.Close(),
                        HandleKnownException);
        }
    }
}
