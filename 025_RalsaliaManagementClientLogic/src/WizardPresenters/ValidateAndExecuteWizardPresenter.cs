/*
 * Runs a validate-then-execute flow for an action on CVDs and collections; derived presenters
 * supply the action, the progress text, the validation method and the summary texts as delegates.
 * Show stores the IDs and starts validation. When validation flags nothing, the action runs at
 * once on all CVDs. Otherwise the wizard is shown, and CommitWizard runs the action on the OK and
 * blocked lists that the validation support computed. The wizard's page events keep the validation
 * and summary pages in step with that support object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class ValidateAndExecuteWizardPresenter : BaseWizardPresenter, IValidateAndExecuteWizardPresenter
    {
        protected readonly IBICompatibilityValidationWizard validationWizard;

        protected readonly IManagementApi api;
        private readonly IValidationPageSupport validationPageSupport;
        /// <summary>
        /// Called with the CVDs that can proceed and with the blocked ones; the direct path passes
        /// an empty second list.
        /// </summary>
        private readonly Action<IList<PvdId>, IList<PvdId>> executeMethod;
        private readonly String executeString;
        private readonly GeneralValidationMethod validationMethod;
        private readonly Func<int, string> summaryMessageForN;
        private readonly Func<string, string> summaryMessageForSingle;
        private readonly Action afterCommitAction;

        protected IList<PvdId> pvdIds;
        protected IList<CollectionId> collectionsIds;

        protected ValidateAndExecuteWizardPresenter(string serverIp, IManagementSnapin snapin,
                                                    IBICompatibilityValidationWizard validationWizard,
                                                    IManagementApi api,
                                                    Action<IList<PvdId>, IList<PvdId>> executeMethod,
                                                    string executeString,
                                                    GeneralValidationMethod validationMethod,
                                                    Func<int, string> summaryMessageForN, Func<string, string> summaryMessageForSingle,
                                                    Action afterCommitAction)
            : base(serverIp, snapin, validationWizard)
        {
            this.validationWizard = validationWizard;
            this.afterCommitAction = afterCommitAction;
            this.summaryMessageForSingle = summaryMessageForSingle;
            this.summaryMessageForN = summaryMessageForN;
            this.validationMethod = validationMethod;
            this.executeMethod = executeMethod;
            this.executeString = executeString;
            this.api = api;

            // The enforce-type page is turned off for every wizard built on this presenter.
            validationWizard.SetPageEnabled<IEnforceTypeControlPage>(false);

            // ReSharper disable once ImplicitlyCapturedClosure
            var validationPagePresenter = ClientEnvironment.CreateValidationPagePresenter(Snapin, serverIp, validationWizard.AssignValidationPage, validationWizard.AssignValidationControl);
            validationPageSupport = ClientEnvironment.CreateValidationPageSupport(serverIp, Snapin, api, validationPagePresenter);
            // Showing the validation page runs the validation again with the stored IDs, and
            // showing the summary page recomputes the summary text.
            validationWizard.ShowingValidationPage += InitValidationPage;
            validationWizard.ShowingSummaryPage += InitSummaryPage;
        }

        public void Show(IList<PvdId> pvdIds, IList<CollectionId> collectionsIds, global::Management.ClientCommon.Windows.IManagementWindow parent)
        {
            // Without a parent, the wizard's owner is left unchanged.
            if (parent != null)
            {
                ClientEnvironment.SetWindowOwner(validationWizard, parent);
            }
            this.pvdIds = pvdIds;
            this.collectionsIds = collectionsIds;

            // The IDs must be stored before this call, because validation reads them.
            InitValidationPage();
        }

        protected override void CommitWizard()
        {
            List<PvdId> okList, blocked;
            validationPageSupport.GetAssignmentCvdLists(out okList, out blocked);

            // Runs through ASyncInvoke. On both success and failure the wizard is closed and
            // OnAfterWizard runs, and on failure the exception then goes to HandleKnownException;
            // afterCommitAction is not used on this path.
            ASyncInvoke(InProgressAction(() =>
            {
                executeMethod.Invoke(okList, blocked);
            },
            executeString),
                () =>
                {
                    validationWizard.Close();
                    OnAfterWizard();
                },
                (e) =>
                {
                    validationWizard.Close();
                    OnAfterWizard();
                    HandleKnownException(e);
                }
                );
        }

        protected virtual void InitValidationPage()
        {
            // The handler is attached before Validate starts, so it is in place when validation
            // reports back.
            validationPageSupport.AfterValidation += () =>
            {
                // An empty result means nothing was flagged, so the action runs on all IDs,
                // followed by afterCommitAction. Otherwise the parameterless Show is invoked
                // through snapin.DoInvoke, and execution waits for CommitWizard.
                if (validationPageSupport.ValidationResult.Count == 0)
                {
                    ASyncInvoke(InProgressAction(() =>
                    {
                        executeMethod.Invoke(validationPageSupport.AllPvdIds,
                                             new List<PvdId>());

                    }, executeString),
                        afterCommitAction);
                }
                else
                {
                    snapin.DoInvoke((Action)(() => Show()));
                }
            };

            validationPageSupport.Validate(pvdIds, collectionsIds, validationMethod);
        }

        protected virtual void InitSummaryPage()
        {
            List<PvdId> cvdsOk, cvdsToMigrate;
            validationPageSupport.GetAssignmentCvdLists(out cvdsOk, out cvdsToMigrate);
            // Counts the CVDs outside the second list; for example, 5 CVDs with 2 in that list
            // give 3, which selects summaryMessageForN(3), while a count of 1 or less selects the
            // single message with an empty string.
            var cvdsNotAssigned = validationPageSupport.AllPvdIds.Count - cvdsToMigrate.Count;
            if (cvdsNotAssigned > 1)
            {
                validationWizard.Summary = summaryMessageForN(cvdsNotAssigned);
            }
            else
            {
                validationWizard.Summary = summaryMessageForSingle("");
            }
        }

        public override void Close()
        {
            // Animations are stopped before the base closes the wizard.
            validationWizard.CloseAnimations();
            base.Close();
        }
    }
}
