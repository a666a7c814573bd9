/*
 * Runs the wizard that moves CVDs onto a chosen base or app layer version. SetLayer must be called
 * before Show, because Show reads the stored layer to fetch other versions and the CVD count in
 * the background. If other versions exist and the user agrees to proceed, the wizard opens and
 * validation starts. The validation and summary pages read the CVD lists that the validation
 * support collects. CommitWizard then sends those lists to the API call that matches the layer
 * type, and sends the reference CVD lists too when reference CVDs are included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.WizardPresenters;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class LayerUpgradePresenter : BaseWizardPresenter, ILayerUpgradePresenter
    {
        readonly IManagementApi api;
        /// <summary>
        /// Set by SetLayer and read by every later step, so it must be assigned before Show.
        /// </summary>
        BaseImageInfo baseImageToUpgradeTo;
        /// <summary>
        /// When false, reference CVD lists are never fetched or submitted, and the summary adds a
        /// no-permission note.
        /// </summary>
        bool includeReferenceCvds;

        readonly IBICompatibilityValidationWizard biCompatibilityVerificationWindow;
        readonly IValidationPageSupport validationPageSupport;

        
        /// <summary>
        /// Written by the background step in Show and read in ConfirmActionAndShowWizard to decide
        /// whether to prompt.
        /// </summary>
        int numberOfCvdsUsingThisBaseImage;

        public LayerUpgradePresenter(string serverIp, 
            IManagementApi managementApi, 
            IManagementSnapin snapin, 
            IBICompatibilityValidationWizard wizard)
            : base(serverIp, 
            snapin,
            wizard)
        {
            api = managementApi;
            biCompatibilityVerificationWindow = wizard;

            // The validation page presenter is given the wizard's own assign callbacks, and the
            // validation support wraps it so its results can later be read back with
            // GetAssignmentCvdLists.
            var ValidationPagePresenter = ClientEnvironment.CreateValidationPagePresenter(Snapin, serverIp, biCompatibilityVerificationWindow.AssignValidationPage, biCompatibilityVerificationWindow.AssignValidationControl);
            validationPageSupport = ClientEnvironment.CreateValidationPageSupport(serverIp, Snapin, api, ValidationPagePresenter);
            biCompatibilityVerificationWindow.ShowingValidationPage += InitValidationPage;
            biCompatibilityVerificationWindow.ShowingSummaryPage += InitSummaryPage;
        }

        public override void Close()
        {
            // Animations are stopped before the page events are detached and the base presenter
            // closes.
            biCompatibilityVerificationWindow.CloseAnimations();
            biCompatibilityVerificationWindow.ShowingValidationPage -= InitValidationPage;
            biCompatibilityVerificationWindow.ShowingSummaryPage -= InitSummaryPage;
            base.Close();
        }

        /// <summary>
        /// The validator callback ignores its layer arguments and always checks the CVDs against
        /// the stored layer identifier.
        /// </summary>
        protected virtual void InitValidationPage()
        {
            ASyncInvoke(ActionUtils.DoNothing, () =>
                validationPageSupport.ValidateBaseImageUpgrade(
                    baseImageToUpgradeTo.BiIdentifier,
                    includeReferenceCvds,
                    (pvds, bi, di) => api.ValidateBIAssignment(pvds, baseImageToUpgradeTo.BiIdentifier)));
        }

        /// <summary>
        /// Builds the summary text from the stored layer and the validation results. For example,
        /// one OK CVD produces " 1 CVD" and three produce "3 CVDs". The message wording depends on
        /// whether the layer is an app layer.
        /// </summary>
        protected virtual void InitSummaryPage()
        {
            var upgradeBiStr = string.Format("'{0}' (ID: {1}, Version: {2})", baseImageToUpgradeTo.Name, baseImageToUpgradeTo.BiIdentifier.ID, baseImageToUpgradeTo.BiIdentifier.Version);
            List<PvdId> okList, blocked;
            validationPageSupport.GetAssignmentCvdLists(out okList, out blocked);
            var cvdsCountStr = okList.Count == 1 ? " 1 CVD" : (okList.Count + " CVDs");
            
            var msg = baseImageToUpgradeTo.LayerType == LayerType.App ? ManagementStrings.YouAreAboutToAssignTheAppLayersNtoM(upgradeBiStr, cvdsCountStr) : ManagementStrings.YouAreAboutToAssignTheBaseLayerNtoM(upgradeBiStr, cvdsCountStr);

            var noPermissionToReferenceMsg = baseImageToUpgradeTo.LayerType == LayerType.App ? ManagementStrings.YouDoNotHavePermissionsToAssignAppLayerToReferenceCvds() : ManagementStrings.YouDoNotHavePermissionsToAssignBaseLayerToReferenceCvds();
            // When reference CVDs are excluded, the no-permission note is added on a new line
            // after the main message.
            var assignReferenceStr = includeReferenceCvds == false ? System.Environment.NewLine + noPermissionToReferenceMsg : "";

            biCompatibilityVerificationWindow.Summary =  msg + assignReferenceStr;
        }

        
        /// <summary>
        /// This returns true as soon as the background work is queued. Whether the wizard is
        /// actually shown is decided later in ConfirmActionAndShowWizard.
        /// </summary>
        public override bool Show()
        {
            IList<BaseImageInfo> biVersions = null;
            ASyncInvoke(() =>
            {
                biVersions = api.GetBIVersions(baseImageToUpgradeTo.BiIdentifier.ID, baseImageToUpgradeTo.BiIdentifier.Version);
                numberOfCvdsUsingThisBaseImage = api.CountBaseImagePvds(baseImageToUpgradeTo.Id);
            }, () => ConfirmActionAndShowWizard(biVersions));

            return true;
        }

        void ConfirmActionAndShowWizard(IList<BaseImageInfo> previousBiVersions)
        {
            // An empty list ends the flow with a "no updates required" dialog, and the wizard is
            // never shown.
            if (previousBiVersions.Count == 0) // No greater/different version is available for update
            {
                Snapin.ShowErrorDialog(ManagementStrings.NoUpdatesRequired(), ManagementStrings.UpdateCvds());
                return;
            }

            var isUserConfirmed = GetUserConfirmation(numberOfCvdsUsingThisBaseImage, previousBiVersions);
            if (isUserConfirmed)
            {
                // Capturing base.Show shows the wizard dialog itself. Calling this class's Show
                // here would restart the version fetch.
                Func<bool> baseShow = base.Show;
                ASyncInvoke(() =>
                {
                    snapin.DoAsynchronousInvoke(baseShow);
                    InitValidationPage();
                }, ActionUtils.DoNothing);
            }
        }

        /// <summary>
        /// A result of true lets the wizard open, and so does a confirmed prompt. A declined prompt
        /// returns false and the wizard is not shown.
        /// </summary>
        bool GetUserConfirmation(int baseImageUsedBySomeCvd, IEnumerable<BaseImageInfo> previousBiVersions)
        {
            // A prompt appears only when the current layer has no CVDs and the other versions
            // together have none either. For example, counts of 0 and 0 prompt, while 1 and 0 or
            // 0 and 2 do not.
            if (baseImageUsedBySomeCvd > 0)
            {
                return true; // Confirmation is not required since BI is in used and assignment of a new version should be allowed
            }

            // Adds up the CVD counts across all the other versions returned by the server.
            var numberOfOtherCvdsReferencingUpdatedLayer = previousBiVersions.Sum(previousBiVersion => previousBiVersion.NumOfCvds);
            if (numberOfOtherCvdsReferencingUpdatedLayer >= 1)
            {
                return true; // Confirmation is not required since BI is in used (by at least a single CVD) and assignment of a new version should be allowed
            }

            return Snapin.ShowConfirmActionMessage(ManagementStrings.RecommendDeployingTheLayerAtMinimumToASingleCvdDoYouWishToContinue(), ManagementStrings.UpdateBaseLayer());
        }


        /// <summary>
        /// Stores the target layer and the reference flag that Show, the pages and CommitWizard all
        /// rely on.
        /// </summary>
        public void SetLayer(BaseImageInfo baseImage, bool includeReference)
        {
            this.baseImageToUpgradeTo = baseImage;
            this.includeReferenceCvds = includeReference;
        }

        protected override void CommitWizard()
        {
            // The two reference lists stay null unless reference CVDs are included.
            List<PvdId> okList, blocked, referenceOkListForUpgrade = null, referenceBlockedForUpgrade = null;

            validationPageSupport.GetAssignmentCvdLists(out okList, out blocked);

            if (includeReferenceCvds)
            {
                validationPageSupport.GetAssignmentReferenceCvdListsForUpgrade(
                    out referenceOkListForUpgrade, out referenceBlockedForUpgrade);
            }

            ASyncInvoke(InProgressAction(() =>
                {
                    // Each API call is skipped when its OK list is empty. For example, if no
                    // ordinary CVD passed validation but reference CVDs did, only the reference
                    // call runs.
                    if (okList.Count > 0)
                    {
                        if (baseImageToUpgradeTo.LayerType == LayerType.Base)
                        {
                            api.AssignBaseImage(okList, blocked, baseImageToUpgradeTo.BiIdentifier);
                        }
                        else
                        {
                            api.UpgradeToThisAppLayer(okList, blocked, baseImageToUpgradeTo.BiIdentifier);
                        }
                    }

                    // The null check covers the case where the reference lists were never
                    // requested.
                    if (referenceOkListForUpgrade != null && includeReferenceCvds && referenceOkListForUpgrade.Count > 0)
                    {
                        if (baseImageToUpgradeTo.LayerType == LayerType.Base)
                        {
                            api.AssignBaseImageToReference(referenceOkListForUpgrade, referenceBlockedForUpgrade, baseImageToUpgradeTo.BiIdentifier);
                        }
                        else
                        {
                            api.UpgradeToThisAppLayerReferenceCvds(referenceOkListForUpgrade, referenceBlockedForUpgrade, baseImageToUpgradeTo.BiIdentifier);
                        }
                    }
                },
                ManagementStrings.UpdateCvds()),
                OnAfterWizard);
        }
    }
}
