/*
 * Shared presenter logic for restore-style wizards. It wires an IRestoreWizard's closing,
 * page-preview and validation-refresh events to this presenter and hosts a list subview of pending
 * containers. It also turns a combined assignment and drive validation result into blocking and
 * non-blocking problem lists shown on the validation control. Each constructor stores the mode and
 * runs CommonInit, which sets the simple flag, the API and the wizard, before the pending list
 * subview is created. Previews of the pending-selection page are handled here, while other pages,
 * close cleanup, refresh handling and page descriptions are left to the derived class through the
 * abstract members.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
#endregion

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public abstract class RestoreWizardPresenterBase : BaseWizardPresenter
    {

        #region Constructor
        /// <summary>
        /// Non-simple constructor: showContainersPendingAssignment picks which list view type fills
        /// the pending list control. Both variants are bound to ContainerInfo and subscribe
        /// PendingSelectionChanged, so selecting a row revalidates the pending page.
        /// </summary>
        protected RestoreWizardPresenterBase(string serverIP, IManagementSnapin snapin, IRestoreWizard wizard, IManagementApi api,
            bool showContainersPendingAssignment, string title, RebaseWizardMode mode) : base(serverIP, snapin, wizard)
        {
            rebaseWizardMode = mode;
            // CommonInit must run before the subview is created because it assigns the wizard
            // field and calls wizard.Init, here with simple false and showCVDs true.
            CommonInit(wizard,api,false,true,title);

            if (showContainersPendingAssignment)
            {
                pendingDeviceListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePendingDeviceListView, ISimpleDeviceListView, ContainerInfo>(wizard.PendingListViewControl, out pendingDevicesListPresenter, 
                    Snapin, serverIP);
            }
            else
            {
                pendingDeviceListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePendingRestoreDeviceListView, ISimpleDeviceListView, ContainerInfo>(wizard.PendingListViewControl, out pendingDevicesListPresenter, 
                    Snapin, serverIP);
            }

            pendingDeviceListView.SelectionChanged += PendingSelectionChanged;
        }

        /// <summary>
        /// Simple constructor: the container is fixed up front, so GetSelectedContainer returns it
        /// whatever the list selection is. CommonInit gets simple true and showCVDs true.
        /// </summary>
        protected RestoreWizardPresenterBase(string serverIP, IManagementSnapin snapin, IRestoreWizard wizard, ContainerInfo container, IManagementApi api,
            string title, RebaseWizardMode mode) : base(serverIP,snapin, wizard)
        {
            this.container = container;
            rebaseWizardMode = mode;
            CommonInit(wizard, api, true,true, title);
            pendingDeviceListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePendingDeviceListView, ISimpleDeviceListView, ContainerInfo>(wizard.PendingListViewControl, out pendingDevicesListPresenter, 
                Snapin, serverIP);
        }
        /// <summary>
        /// Non-simple constructor that passes showCVDs false to wizard.Init and always uses the
        /// SimplePendingDeviceListView variant.
        /// </summary>
        protected RestoreWizardPresenterBase(string serverIP, IManagementSnapin snapin, IRestoreWizard wizard, IManagementApi api,
            string title, RebaseWizardMode mode) : base(serverIP, snapin, wizard)
        {
            rebaseWizardMode = mode;
            CommonInit(wizard, api,false,false, title);
            pendingDeviceListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePendingDeviceListView, ISimpleDeviceListView, ContainerInfo>(wizard.PendingListViewControl, out pendingDevicesListPresenter, 
                Snapin, serverIP);
            pendingDeviceListView.SelectionChanged += PendingSelectionChanged;
        }
        #endregion

        #region private members
        /// <summary>
        /// Fills the validation control from a finished validation run and sets the page status:
        /// Error if at least one problem is blocking, OK otherwise, with the description supplied
        /// by the derived class. It returns without touching the page when the result or its drive
        /// part is null.
        /// </summary>
        protected void SetAssignmentValidationPageValues(AssignmentAndDriveCompatibilityValidationResult validationResult, IWizardPage page)
        {
            if (validationResult == null || validationResult.DriveCompatibilityValidationResult == null)
            {
                return;
            }

            var driveValidateResult = validationResult.DriveCompatibilityValidationResult;
            wizard.RestoreValidationControl.SetDriveValues(driveValidateResult.SourceByteCount,
                driveValidateResult.SourceDrives, driveValidateResult.TargetDrives);

            IList<ValidationProblem> blockingProblems = new List<ValidationProblem>();
            IList<ValidationProblem> nonBlockingProblems = new List<ValidationProblem>();

            // allowDecrypted becomes true when any assignment problem has code BadTokenExpired or
            // NoPassword, whether that problem is blocking or not, and derived classes can read it
            // afterwards.
            allowDecrypted = validationResult.AssignmentCompatibilityValidationResult.ValidationProblems.Count(
                                    x => (x.Code == ValidationProblemCode.BadTokenExpired) || (x.Code == ValidationProblemCode.NoPassword)) > 0;
            // Both lists are created fresh on each call, so problems from an earlier validation
            // run are not carried into this one.
            GetValidationProblemLists(validationResult, blockingProblems, nonBlockingProblems);

            wizard.RestoreValidationControl.SetValidationProblems(blockingProblems, nonBlockingProblems);

            // Example: one blocking drive problem plus two non-blocking assignment problems gives
            // Error; only non-blocking problems gives OK.
            if (blockingProblems.Count > 0)
            {
                wizard.ValidatePage(WizardStatus.Error, page, GetValidationDesc());
            }
            else
            {
                wizard.ValidatePage(WizardStatus.OK, page, GetValidationDesc());
            }
        }

        /// Splits the validation problems list into two sublists.
        ///
        /// blockingValidationProblems will receive validation problems which have the Blocking flag set to true
        /// nonBlockingValidationProblems will receive validation problems which have the Blocking flag set to false
        private static void GetValidationProblemLists(AssignmentAndDriveCompatibilityValidationResult validationResult,
            ICollection<ValidationProblem> blockingValidationProblems, ICollection<ValidationProblem> nonBlockingValidationProblems)
        {
            // Assignment problems are read only when IsValid() returns false; a valid assignment
            // result adds nothing even if its list has entries.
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
                // The drive result carries a single problem, added after all assignment problems
                // and only when Valid is false.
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
        #endregion

        #region private variables
        /// <summary>
        /// Assigned only by the simple constructor and stays null otherwise.
        /// </summary>
        private readonly ContainerInfo container;
        /// <summary>
        /// True when the wizard works on one fixed container rather than on the list selection.
        /// </summary>
        protected bool simple;
        protected IRestoreWizard wizard;
        protected readonly ISimpleDeviceListView pendingDeviceListView;
        protected readonly IPresenter pendingDevicesListPresenter;
        protected IManagementApi api;

        protected RebaseWizardMode rebaseWizardMode;
        /// <summary>
        /// Overwritten by SetAssignmentValidationPageValues on each validation result.
        /// </summary>
        protected bool allowDecrypted;
        #endregion

        #region private methods
        /// <summary>
        /// In non-simple mode this returns null when nothing is selected, and when several rows are
        /// selected only the first is used.
        /// </summary>
        protected ContainerInfo GetSelectedContainer()
        {
            if (simple)
            {
                return container;
            }

            var  selectedContainerInfo = pendingDeviceListView.GetSelectedDomainObjects();

            if (selectedContainerInfo.Count > 0)
            {
                return selectedContainerInfo[0];
            }

            return null;
        }

        /// <summary>
        /// Revalidates the pending-selection page each time the list selection changes, using the
        /// description from the derived class.
        /// </summary>
        private void PendingSelectionChanged(IListView<ContainerInfo> containerInfos)
        {
            SelectionChangedListPage(wizard.GetPage<IPendingSelectionPage>(), pendingDeviceListView, GetPendingDesc());
        }

        /// <summary>
        /// wizard.Init receives IsBiSelectionPageAllowed as a method group, so a derived class can
        /// turn that page off by overriding it.
        /// </summary>
        private void CommonInit(IRestoreWizard wiz, IManagementApi managementApi,bool simpleValue, bool showCVDs, string title)
        {
            simple = simpleValue;
            api = managementApi;
            wizard = wiz;
            wizard.Closing += OnClose;
            wizard.PreviewPage += PreviewPage;
            wizard.Init(simple, showCVDs,title, IsBiSelectionPageAllowed);
            wizard.RestoreValidationControl.EnableRefresh();
            wizard.RestoreValidationControl.RefreshClicked += OnRefreshClicked;
        }

        protected virtual bool IsBiSelectionPageAllowed()
        {
            return true;
        }

        /// <summary>
        /// Closes the list presenter and removes the wizard, refresh and selection handlers so the
        /// closed wizard no longer calls this presenter. It then stops the validation animations
        /// before the derived class does its own cleanup.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs e)
        {
            if (pendingDevicesListPresenter != null)
            {
                pendingDevicesListPresenter.Close();    
            }

            wizard.Closing -= OnClose;
            wizard.PreviewPage -= PreviewPage;
            wizard.RestoreValidationControl.RefreshClicked -= OnRefreshClicked;

            if (pendingDeviceListView != null)
            {
                pendingDeviceListView.SelectionChanged -= PendingSelectionChanged;
            }

            wizard.RestoreValidationControl.CloseAnimations();
            DoOnClose(sender, e);
        }

        private void InitPendingPage(IWizardPage page)
        {
            InitListPage(page, pendingDeviceListView, GetPendingDesc());
        }

        /// <summary>
        /// Pending-selection pages are prepared here with the shared list view, and all other pages
        /// go to the derived DoPreviewPage.
        /// </summary>
        private void PreviewPage(IWizardPage page)
        {
            if (page.Is<IPendingSelectionPage>())
            {
                InitPendingPage(page);
            }
            else
            {
                DoPreviewPage(page);
            }
        }
        #endregion

        #region abstract methods

        /// <summary>
        /// Derived-class hooks: close cleanup after the shared unsubscription, previews of
        /// non-pending pages, the refresh handler and the page descriptions.
        /// </summary>
        protected abstract void DoOnClose(object sender, CancelEventArgs e);
        protected abstract void DoPreviewPage(IWizardPage page);
        protected abstract void InitAssignmentValidationPage();
        protected abstract void OnRefreshClicked();

        protected abstract string GetPendingDesc();
        protected abstract String GetValidationDesc();
        #endregion
    }
}
