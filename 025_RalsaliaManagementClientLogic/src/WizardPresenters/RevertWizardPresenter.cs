/*
 * Drives a wizard that reverts a CVD to one of its stored snapshots. The constructor fills the
 * snapshot list and hooks page previews, and picking a snapshot then sets the page status, the
 * base-image difference indicator, whether system-only restore may be chosen and whether the
 * machine-name page is enabled. Previewing the validation page runs ValidateRevert in the
 * background and sorts the result into blocking and non-blocking problems, which set the page
 * status and the allowDecrypted flag. CommitWizard reads the selection again and calls RevertCvd
 * asynchronously with that flag, and Close detaches the machine-name handler.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;

using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Management.Wpf;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

#endregion

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class RevertWizardPresenter : BaseWizardPresenter, IRevertWizardPresenter
    {
        #region Constructor

        /// <summary>
        /// lastSystemOnly starts true and is the value restored when the system-only option is
        /// re-enabled. A user choice saved by an earlier forced disable replaces it.
        /// </summary>
        public RevertWizardPresenter(string serverIP, IManagementSnapin snapin, IRevertWizard wizard,
            IManagementApi managementApi, ManagementCvdInfo cvd, TimeZoneInfo timezoneInfo,
            IList<ExtendedArchiveInfo> archives, IMachineNamePresenter machineNamePresenter)
            : base(serverIP, snapin, wizard)
        {
            this.wizard = wizard;
            this.wizard.PreviewPage += OnPreviewPage;

            this.managementApi = managementApi;
            this.cvd = cvd;
            this.archives = archives;
            this.machineNamePresenter = machineNamePresenter;

            machineNameArchive = null;
            lastSystemOnly = true;
            // The same time zone is given to TimeZoneConverter and to the snapshot list.
            TimeZoneConverter.TimeZoneInfo = timezoneInfo;

            InitSnapshotPage(timezoneInfo);
            machineNamePresenter.SetControl(wizard.MachineNameControl);
            machineNamePresenter.ValidateMachineNamePage += ValidateMachineNamePage;
        }

        #endregion

        #region private members

        private readonly IRevertWizard wizard;
        private readonly IManagementApi managementApi;
        private readonly ManagementCvdInfo cvd;
        private readonly ICollection<ExtendedArchiveInfo> archives;
        private readonly IMachineNamePresenter machineNamePresenter;
        /// <summary>
        /// Snapshot whose names were last loaded into the machine-name presenter, null until the
        /// machine-name page is first previewed.
        /// </summary>
        private ExtendedArchiveInfo machineNameArchive;

        /// <summary>
        /// Set from the latest validation result and passed to RevertCvd on commit.
        /// </summary>
        private bool allowDecrypted;
        /// <summary>
        /// Holds the user's system-only choice while the option is forced off for a snapshot with a
        /// different OS.
        /// </summary>
        private bool lastSystemOnly;

        /// <summary>
        /// Callback from the machine-name presenter that maps its result onto the machine-name page
        /// status.
        /// </summary>
        private void ValidateMachineNamePage(bool valid)
        {
            var okOrErrorStatus = valid ? WizardStatus.OK : WizardStatus.Error;
            wizard.ValidatePage(okOrErrorStatus, wizard.GetPage<IMachineNamePage>(), ManagementStrings.SelectMachineName());
        }

        /// <summary>
        /// Pages other than these three need no preparation on preview.
        /// </summary>
        private void OnPreviewPage(IWizardPage page)
        {
            if (page.Is<IMachineNamePage>())
            {
                InitMachineNamePage(page);
            }
            else if (page.Is<IAssignmentValidationPage>())
            {
                InitValidationPage();
            }
            else if (page.Is<ISummaryPage>())
            {
                InitSummaryPage();
            }
        }

        private void InitSummaryPage()
        {
            // The snapshot time is shown in local time, and the domain summary line is appended
            // only when domain credentials are required.
            wizard.Summary = ManagementStrings.RevertCvdToSnapshotFrom(cvd.Name, wizard.SnaphotListControl.SelectedSnapshot.ArchiveTime.ToLocalTime());
            if (AreDomainCredentialsRequired())
            {
                wizard.Summary += Environment.NewLine + machineNamePresenter.GetDomainInfoSummary();
            }
        }

        /// <summary>
        /// Marks the page Loading and clears old problems before the background call, so stale
        /// results are not shown while ValidateRevert runs.
        /// </summary>
        private void InitValidationPage()
        {
            var page = wizard.GetPage<IAssignmentValidationPage>();
            wizard.ValidatePage(WizardStatus.Loading, page, ManagementStrings.RunningValidationsDots());

            var archiveInfo = wizard.SnaphotListControl.SelectedSnapshot;
            // The selection and the system-only flag are copied into locals captured by the
            // lambda, so UI changes after this point do not alter the running validation.
            var systemOnly = wizard.SnaphotListControl.SystemOnly;

            wizard.RestoreValidationControl.Clear();

            Func<AssignmentAndDriveCompatibilityValidationResult> backgroundMethod;
            DomainInfo domainInfo = null;

            // Domain info is sent only for a snapshot with a different OS or a CVD in migration,
            // and is null otherwise.
            if (AreDomainCredentialsRequired())
            {
                domainInfo = machineNamePresenter.GetDomainInfo();
            }

            backgroundMethod = () => managementApi.ValidateRevert(archiveInfo, cvd.ContainerId, systemOnly, domainInfo);

            ASyncInvoke(backgroundMethod, (Action<AssignmentAndDriveCompatibilityValidationResult>)
                (res =>
                {
                    SetAssignmentValidationPageValues(res, page);
                }));
        }

        /// <summary>
        /// The status text depends on the outcome: a mismatch message when any problem is blocking,
        /// the revert validation description otherwise.
        /// </summary>
        private void SetAssignmentValidationPageValues(AssignmentAndDriveCompatibilityValidationResult validationResult,
            IWizardPage page)
        {
            var driveValidateResult = validationResult.DriveCompatibilityValidationResult;
            wizard.RestoreValidationControl.SetDriveValues(driveValidateResult.SourceByteCount,
                driveValidateResult.SourceDrives, driveValidateResult.TargetDrives);

            IList<ValidationProblem> blockingProblems = new List<ValidationProblem>();
            IList<ValidationProblem> nonBlockingProblems = new List<ValidationProblem>();
            MergeValidationProblems(validationResult, blockingProblems, nonBlockingProblems);

            // allowDecrypted is true when any assignment problem has code BadTokenExpired or
            // NoPassword, blocking or not.
            allowDecrypted = validationResult.AssignmentCompatibilityValidationResult.ValidationProblems.Count(
                x => (x.Code == ValidationProblemCode.BadTokenExpired) || (x.Code == ValidationProblemCode.NoPassword)) > 0;

            wizard.RestoreValidationControl.SetValidationProblems(blockingProblems, nonBlockingProblems);

            if (blockingProblems.Count > 0)
            {
                wizard.ValidatePage(WizardStatus.Error, page, ManagementStrings.CvdAndDeviceMismatchesFound());
            }
            else
            {
                wizard.ValidatePage(WizardStatus.OK, page, ManagementStrings.ValidationPageDescRevert());
            }
        }
        /// Splits the validation problems list into two sublists.
        ///
        /// blockingValidationProblems will receive validation problems which have the Blocking flag set to true
        /// nonBlockingValidationProblems will receive validation problems which have the Blocking flag set to false
        private static void MergeValidationProblems(AssignmentAndDriveCompatibilityValidationResult validationResult,
            IList<ValidationProblem> blockingValidationProblems, IList<ValidationProblem> nonBlockingValidationProblems)
        {
            // Assignment problems are read only when IsValid() is false, and the drive result then
            // adds its single problem when Valid is false.
            var assignmentResult = validationResult.AssignmentCompatibilityValidationResult;
            if (!assignmentResult.IsValid())
            {
                foreach (var validationProblem in assignmentResult.ValidationProblems)
                {
                    if (validationProblem.Blocking)
                    {
                        blockingValidationProblems.Add(validationProblem);
                    }
                    else
                    {
                        nonBlockingValidationProblems.Add(validationProblem);
                    }
                }
            }

            {
                var driveValidateResult = validationResult.DriveCompatibilityValidationResult;
                if (driveValidateResult.Valid == false)
                {
                    var validationProblem = driveValidateResult.ValidationProblem;
                    if (validationProblem.Blocking)
                    {
                        blockingValidationProblems.Add(validationProblem);
                    }
                    else
                    {
                        nonBlockingValidationProblems.Add(validationProblem);
                    }
                }
            }
        }

        /// <summary>
        /// With no archives the snapshot page is left as it is and SnapshotControlSelectionChanged
        /// is not attached to the list.
        /// </summary>
        private void InitSnapshotPage(TimeZoneInfo timezoneInfo)
        {
            if (archives == null || archives.Count == 0)
            {
                return;
            }
            var page = wizard.GetPage<ISnapshotSelectionPage>();
            // Status None until a snapshot is chosen.
            wizard.ValidatePage(WizardStatus.None, page, ManagementStrings.SelectASnapshotToRevertTheCvdTo());

            wizard.SnaphotListControl.InitSnapshotList(archives, timezoneInfo, cvd);
            wizard.SnaphotListControl.SelectionChanged += SnapshotControlSelectionChanged;
        }


        private void InitMachineNamePage(IWizardPage page)
        {
            // Names are reloaded only when the selected snapshot differs from the one last loaded,
            // so returning to this page with the same snapshot does not call InitNamesForRevert
            // again.
            if (!wizard.SnaphotListControl.SelectedSnapshot.Equals(machineNameArchive))
            {
                //to disable save button during update
                wizard.ValidatePage(WizardStatus.Error, page, ManagementStrings.SelectMachineName());
                // The Error status set above stays until the machine-name presenter reports
                // through ValidateMachineNamePage.
                machineNameArchive = wizard.SnaphotListControl.SelectedSnapshot;
                machineNamePresenter.InitNamesForRevert(cvd, machineNameArchive);
            }
        }

        /// <summary>
        /// For a snapshot whose OsVersion differs from the CVD's, the user's choice is saved and
        /// system-only is forced off and disabled. Otherwise the option is re-enabled and the saved
        /// choice restored. The enabled checks make each step run once per transition, so two
        /// different-OS selections in a row do not overwrite the saved value with false.
        /// </summary>
        private void SetRestoreSystemOnlyVisibility(ExtendedArchiveInfo selectedSnapshot)
        {
            if (selectedSnapshot != null && cvd.OsVersion != selectedSnapshot.OsVersion)
            {
                if (wizard.SnaphotListControl.SystemOnlyEnabled)
                {
                    lastSystemOnly = wizard.SnaphotListControl.SystemOnly;
                    wizard.SnaphotListControl.SystemOnly = false;
                    wizard.SnaphotListControl.SystemOnlyEnabled = false;
                }
            }
            else
            {
                if (!wizard.SnaphotListControl.SystemOnlyEnabled)
                {
                    wizard.SnaphotListControl.SystemOnlyEnabled = true;
                    wizard.SnaphotListControl.SystemOnly = lastSystemOnly;
                }
            }
        }

        private void SetMachineNamePageVisibility()
        {
            wizard.SetPageEnabled<IMachineNamePage>(AreDomainCredentialsRequired());
        }

        /// <summary>
        /// Example: a snapshot with the same OS as the CVD and a CVD not in migration gives false;
        /// any OS difference or InMigration gives true; no selection gives false.
        /// </summary>
        private bool AreDomainCredentialsRequired()
        {
            var selectedSnapshot = wizard.SnaphotListControl.SelectedSnapshot;
            if (selectedSnapshot == null)
            {
                return false;
            }

            return IsDifferentOs(cvd, selectedSnapshot) || cvd.InMigration;
        }

        /// <summary>
        /// Both versions are cast through short to OSVersion and compared as values of that enum.
        /// </summary>
        public static bool IsDifferentOs(ManagementCvdInfo cvd, ExtendedArchiveInfo snapshot)
        {
            var currentOs = (OSVersion)(short)cvd.OsVersion;
            var snapshotOs = (OSVersion)(short)snapshot.OsVersion;

            return !currentOs.Equals(snapshotOs);
        }

        private void SnapshotControlSelectionChanged(ExtendedArchiveInfo selectedSnapshot)
        {
            var page = wizard.GetPage<ISnapshotSelectionPage>();
            var desc = ManagementStrings.SelectASnapshotToRevertTheCvdTo();

            if (selectedSnapshot == null)
            {
                wizard.ValidatePage(WizardStatus.Error, page, desc);
            }
            else
            {
                wizard.ValidatePage(WizardStatus.OK, page, desc);
            }

            // The base-image difference indicator shows only when a snapshot is selected, the CVD
            // has an actual base image identifier, and that identifier differs from the snapshot's
            // BaseImage.
            if ((selectedSnapshot == null) || (cvd.ActualBaseImageIdentifier == null))
            {
                wizard.ShowBIDiff(false);
            }
            else
            {
                wizard.ShowBIDiff(!(cvd.ActualBaseImageIdentifier.Equals(selectedSnapshot.BaseImage)));
            }

            SetRestoreSystemOnlyVisibility(selectedSnapshot);
            SetMachineNamePageVisibility();
        }

        /// <summary>
        /// The snapshot, system-only flag and domain info are read again at commit time, while
        /// allowDecrypted comes from the most recent validation run. After RevertCvd returns,
        /// OnAfterWizard runs and the go-to-tasks message is shown.
        /// </summary>
        protected override void CommitWizard()
        {
            var snapshot = wizard.SnaphotListControl.SelectedSnapshot;
            var systemOnly = wizard.SnaphotListControl.SystemOnly;

            DomainInfo domainInfo = null;

            if (AreDomainCredentialsRequired())
            {
                domainInfo = machineNamePresenter.GetDomainInfo();
            }

            ASyncInvoke(
                () => managementApi.RevertCvd(cvd.PvdId, snapshot, domainInfo, systemOnly, allowDecrypted),
                () =>
                {
                    OnAfterWizard();
                    ShowGoToTasksViewMessage(ManagementStrings.RevertCvdToSnapshot());
                });
        }

        /// <summary>
        /// After the base close, the validation animations are stopped and the machine-name
        /// callback is detached before that presenter is closed.
        /// </summary>
        public override void Close()
        {
            base.Close();
            wizard.RestoreValidationControl.CloseAnimations();
            machineNamePresenter.ValidateMachineNamePage -= ValidateMachineNamePage;
            machineNamePresenter.Close();
        }

        #endregion
    }
}
