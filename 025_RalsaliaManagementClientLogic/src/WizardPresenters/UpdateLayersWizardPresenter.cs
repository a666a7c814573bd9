/*
 * Runs a wizard that adds and removes app layers on a set of CVDs and then commits the change as
 * one server task. The CVDs come either from the CVD selection page or, after SetCvds or
 * SetCollections, from lists passed in while that page is disabled; the layers come from the app
 * layer selection control's added and removed lists. Changing the layer selection re-enables the
 * Next button and sets a flag so the validation page asks the server again on its next showing.
 * The validation results then split the CVDs into allowed and blocked lists, which both the
 * summary text and CommitWizard use. The Reference subclass keeps this flow but swaps the CVD
 * selection presenter and the server call that commits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    /// <summary>
    /// A wizard presenter that updates the App Layers of the selected CVDs
    /// </summary>
    public class UpdateLayersWizardPresenter : AppLayerWizardPresenterBase, IUpdateLayersWizardPresenter
    {
        protected readonly IManagementSnapin managementSnapin;

        protected readonly IUpdateLayersWizard wizard;
        private readonly IFileServices fileServices;

        private readonly IValidationPagePresenter validationPresenter;
        protected readonly IValidationPageSupport validationPageSupport;
        private readonly ICvdsSelectionPresenter cvdsSelectionPresenter;
        /// <summary>
        /// Set by the constructor and by any layer selection change, and cleared after a validation
        /// run, so revisiting the validation page with an unchanged selection reuses the earlier
        /// results.
        /// </summary>
        private bool shouldRunValidations;
        /// <summary>
        /// Becomes true once SetCvds or SetCollections is called; from then on the selection
        /// getters read originalCvds and originalCollectionIds instead of the CVD selection
        /// presenter.
        /// </summary>
        private bool wizardInvokedByRightClick = false;
        private IList<ManagementCvdInfo> originalCvds;
        private IList<CollectionId> originalCollectionIds;
        private readonly ILicenseKeyPresenter licenseKeyPresenter;

        public UpdateLayersWizardPresenter(string serverIp, IManagementSnapin managementSnapin, IUpdateLayersWizard wizard, IManagementApi api, IFileServices fileServices)
            : base(serverIp, managementSnapin, api, wizard)
        {
            this.managementSnapin = managementSnapin;
            this.wizard = wizard;
            this.fileServices = fileServices;
            // The validation presenter has to exist before the validation support object, because
            // it is passed into it.
            validationPresenter = ClientEnvironment.CreateValidationPagePresenter(Snapin, serverIp, wizard.AssignValidationPage, wizard.AssignValidationControl);
            validationPageSupport = ClientEnvironment.CreateValidationPageSupport(serverIp, snapin, api, validationPresenter);
            SetUiStrings();
           
            // The factory is virtual and the Reference override reads wizard.CvdsSelectionControl,
            // so the wizard field must already be assigned at this point.
            cvdsSelectionPresenter = CreateCvdsSelectionPresenter();
            // The diff buttons stay hidden until the layer selection actually differs from the
            // current assignment.
            wizard.CvdsSelectionControl.ShowProgramFilesDiffButton(false);
            wizard.AppLayerSelectionControl.ShowProgramFilesDiffButton(false);

            cvdsSelectionPresenter.ValuesChanged += CvdsSelectionPresenterValuesChanged;
            wizard.AppLayerSelectionControl.PaneValuesChanged += OnAppLayerSelectionChanged();
            wizard.AppLayerSelectionControl.SelectionChanged += BaseImageListViewSelectionChanged;
            wizard.AppLayerSelectionControl.ExportProgramFilesDiffClick += WizardAppLayersExportProgramFilesDiffClick;

            wizard.ShowingBiAssignmentValidationPage += InitAssignmentValidationPage;
            wizard.ShowingSummaryPage += InitSummaryPage;
            wizard.ShowingAppLayerSelectionPage += InitAppLayerSelectionPage;
            wizard.ShowingCvdsSelectionPage += InitCvdsSelectionPage;

            wizard.Closing += OnClose;

            originalCvds = new List<ManagementCvdInfo>();
            originalCollectionIds = new List<CollectionId>();
            effectiveCvdIds = new List<PvdId>();
            licenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIp, api, snapin, wizard.LicenseKeyControl, null);

            licenseKeyPresenter.SetMode(true, false);
            shouldRunValidations = true;
            shouldRequeryAppLayers = true;
        }

        private void DetermineCvdsSelectionPageNextButtonState()
        {
            IWizardPage page = wizard.GetPage<ICVDSelectionPage>();
            // Next is enabled only while at least one CVD or collection is selected in the
            // presenter.
            page.NextButtonEnabled = cvdsSelectionPresenter.Empty == false;
        }

        private void CvdsSelectionPresenterValuesChanged()
        {
            // A different CVD set can make the listed layers stale, so they are marked for a fresh
            // query.
            shouldRequeryAppLayers = true;
            DetermineCvdsSelectionPageNextButtonState();
        }

        protected void ClearValidationsList()
        {
            validationPageSupport.Clear();
        }

        private static void InitCvdsSelectionPage()
        {
        }

        private void DecideOnNextButtonEnabledOnAppLayerSelectionPage()
        {
            var addedImages = GetAddedAppLayersIds();
            var removedImages = GetRemovedAppLayersIds();

            // With no layers added and none removed there is nothing to commit, so Next and the
            // program files diff button stay disabled.
            var enabled = addedImages.Any() || removedImages.Any();
            wizard.AppLayerSelectionPage.NextButtonEnabled = enabled;

            wizard.AppLayerSelectionControl.ShowProgramFilesDiffButton(enabled);
            wizard.AppLayerSelectionControl.ProgramFilesDiffButtonEnable = enabled;
        }

        private void InitAssignmentValidationPage()
        {
            var addedLayerIdentifiers = GetAddedAppLayersIds();
            var removedLayerIdentifiers = GetRemovedAppLayersIds();
            // The first showing, and any showing after a layer change, validates from scratch;
            // otherwise the earlier results are kept and the presenter is only told validation is
            // finished.
            if (shouldRunValidations)
            {
                validationPageSupport.Clear();
                // Validation runs against effectiveCvdIds, not against GetSelectedPvdIds.
                InitAssignmentValidationPage(effectiveCvdIds, addedLayerIdentifiers, removedLayerIdentifiers);
                shouldRunValidations = false;
            }
            else
            {
                validationPresenter.FinishValidating();
            }
        }

        private void InitAssignmentValidationPage(IList<PvdId> selectedPvdIds, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers)
        {
            // No collection ids are passed, so only the listed CVDs are checked against the added
            // and removed layer identifiers.
            validationPageSupport.Validate(selectedPvdIds, new List<CollectionId>(),
                                           pvds => api.ValidateLayersAssignment(pvds, null, addedLayerIdentifiers, removedLayerIdentifiers));
        }

        private void InitSummaryPage()
        {
            string addedAppsString = "";
            // Each app becomes one tab-indented line, for example a tab, then 'Name' (ID: 7,
            // Version: 2), then a newline.
            foreach (BaseImageInfo app in wizard.AppLayerSelectionControl.AddedApps)
            {
                addedAppsString += "\t'" + app.Name + "' (ID: " + app.BiIdentifier.ID + ", Version: " + app.BiIdentifier.Version + ")\n";
            }
            string removedAppsString = "";
            foreach (BaseImageInfo app in wizard.AppLayerSelectionControl.RemovedApps)
            {
                removedAppsString += "\t'" + app.Name + "' (ID: " + app.BiIdentifier.ID + ", Version: " + app.BiIdentifier.Version + ")\n";
            }
            // The CVD count comes from every CVD the validation covered, minus those whose check
            // did not pass.
            IList<PvdId> selectedCvds = validationPageSupport.AllPvdIds;

            List<PvdId> allowedPvds;
            List<PvdId> blockedPvds;
            GetAssignmentCvdLists(selectedCvds, out allowedPvds, out blockedPvds);
            // The noun is pluralised by count, so 1 gives "1 CVD" and 3 give "3 CVDs".
            string cvdsString = allowedPvds.Count + " CVD" + (allowedPvds.Count == 1 ? "" : "s");
            string summary = GetSummary(addedAppsString, removedAppsString, cvdsString);
            wizard.Summary = summary;
        }

        /// <summary>
        /// Virtual so that a subclass can word the summary differently while keeping the same three
        /// text pieces.
        /// </summary>
        protected virtual string GetSummary(string addedString, string removedString, string cvdsString)
        {
            return ManagementStrings.YouAreAboutToModifyTheAppLayersXandYtoN(addedString, removedString, cvdsString);
        }

        /// <summary>
        /// Detaches the wizard and control handlers attached in the constructor, then closes the
        /// child presenter and control before the base presenter.
        /// </summary>
        public override void Close()
        {
            wizard.CloseAnimations();
            wizard.ShowingBiAssignmentValidationPage -= InitAssignmentValidationPage;
            wizard.ShowingSummaryPage -= InitSummaryPage;
            wizard.ShowingAppLayerSelectionPage -= InitAppLayerSelectionPage;
            wizard.ShowingCvdsSelectionPage -= InitCvdsSelectionPage;
            wizard.Closing -= OnClose;
            cvdsSelectionPresenter.ValuesChanged -= CvdsSelectionPresenterValuesChanged;
            wizard.AppLayerSelectionControl.ExportProgramFilesDiffClick -= WizardAppLayersExportProgramFilesDiffClick;
            wizard.AppLayerSelectionControl.PaneValuesChanged -= OnAppLayerSelectionChanged();
            wizard.AppLayerSelectionControl.SelectionChanged -= BaseImageListViewSelectionChanged;

            cvdsSelectionPresenter.Close();
            wizard.AppLayerSelectionControl.Close();
            base.Close();
        }

        private void SetUiStrings()
        {
            wizard.WindowTitleBaseText = ManagementStrings.UpdateAppLayers();
            wizard.SelectionPageCaption = ManagementStrings.SelectAppLayer();
            wizard.SelectionPageDescription = ManagementStrings.SelectAppLayer();
        }

        protected virtual ICvdsSelectionPresenter CreateCvdsSelectionPresenter()
        {
            return ClientEnvironment.CreateAssignAppLayersCvdsSelectionPresenter(serverIP, snapin, wizard.CvdsSelectionControl);
        }

        private void OnClose(object sender, CancelEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns a fresh delegate on every call; it refreshes the Next button state and marks the
        /// validations as stale.
        /// </summary>
        private Action OnAppLayerSelectionChanged()
        {
            return () =>
            {
                DecideOnNextButtonEnabledOnAppLayerSelectionPage();
                shouldRunValidations = true;
            };
        }
        
        private void DetermineShowBaseImageCvdCountWarning(BaseImageInfo imageInfo)
        {
            if (imageInfo == null)
            {
                wizard.BaseImageCvdCountWarning = string.Empty;
                return;
            }

            bool isMulti = IsMultiSelection();
            // The warning appears only when the chosen layer is on no CVD yet and the change would
            // reach more than one CVD. For example, a layer with NumOfCvds 0 and two selected CVDs
            // shows it, while the same layer with one CVD selected clears it.
            wizard.BaseImageCvdCountWarning = imageInfo.NumOfCvds == 0 && isMulti
                                              ? ManagementStrings.RecommendDeployingTheLayerAtMinimumToASingleCvd()
                                              : string.Empty;
        }

        private void WizardAppLayersExportProgramFilesDiffClick()
        {
            IList<PvdId> selectedPvdIds = GetSelectedPvdIds();
            IList<CollectionId> collectionIds = GetSelectedCollectionsIds();

            IList<ImageIdentifier> addedAppLayers = GetAddedAppLayersIds();
            IList<ImageIdentifier> removedAppLayers = GetRemovedAppLayersIds();

            // The server call runs asynchronously and its result is handed straight to
            // fileServices.OpenHtmlFile.
            ASyncInvoke(() => api.ProgramFileCVDDiff(null, addedAppLayers, removedAppLayers, selectedPvdIds, collectionIds, false, false), data => fileServices.OpenHtmlFile(data));
        }
        
        private bool IsMultiSelection()
        {
            var selectedCvdIds = GetSelectedPvdIds();
            // More than one directly selected CVD always counts as multiple, whatever the
            // collections contain.
            if (selectedCvdIds.Count > 1)
            {
                return true;
            }
            
            IList<CollectionId> collections;
            if (wizardInvokedByRightClick)
            {
                collections = GetSelectedCollectionsIds();
                // In right-click mode any preset collection counts as multiple, without looking at
                // how many CVDs it holds.
                return collections.Count > 0;
            }
            else
            {
                var collectionInfos = cvdsSelectionPresenter.Collections;
                long collectionCvdsCount = GetCvdCount(collectionInfos);
                bool includesDynamic = IncludeDynamic(collectionInfos);
                // A collection with a negative CVD count, which IncludeDynamic reports as dynamic,
                // always counts as multiple. Otherwise the totals are added: one CVD plus
                // collections of 3 and 0 CVDs gives 4, which is more than 1.
                return includesDynamic || selectedCvdIds.Count + collectionCvdsCount > 1;
            }
        }

        private static long GetCvdCount(IEnumerable<CollectionInfo> collections)
        {
            long count = 0;
            foreach (CollectionInfo collection in collections)
            {
                // Negative counts are skipped so that dynamic collections do not lower the total.
                if (collection.NumOfCVDs > 0) count += collection.NumOfCVDs;
            }
            return count;
        }

        private static bool IncludeDynamic(IEnumerable<CollectionInfo> collections)
        {
            foreach (CollectionInfo collection in collections)
            {
                if (collection.NumOfCVDs < 0) return true;
            }
            return false;
        }

        private void BaseImageListViewSelectionChanged(BaseImageInfo imageInfo)
        {
            DetermineShowBaseImageCvdCountWarning(imageInfo);
            ShowBiInfo(imageInfo);
        }

        private void ShowBiInfo(BaseImageInfo info)
        {
            MachineInventory inventory = null;
            IList<LicenseKey> licenseKeys = null;
            ASyncInvoke(() =>
            {
                // With no image selected, no server calls are made and the completion callback
                // clears the details with null inventory and keys.
                if (info != null)
                {
                    inventory = api.GetBIMachineInventory(info.BiIdentifier);
                    licenseKeys = api.GetBILicenseKeys(info.BiIdentifier);
                }
            },
            () =>
            {
                wizard.SetAppPropertiesControlDetails(info, inventory);
                licenseKeyPresenter.SetLicenseKeys(licenseKeys);
            }, (exception) =>
                {
                    // If either server call throws, the properties and license key panes are
                    // cleared instead of keeping data from the previously selected image.
                    wizard.SetAppPropertiesControlDetails(info, null);
                    licenseKeyPresenter.SetLicenseKeys(null);
                });
        }

        protected override void CommitWizard()
        {
            // The added and removed lists and the allowed and blocked CVDs are read once, before
            // the asynchronous task starts.
            var addedApps = wizard.AppLayerSelectionControl.AddedApps;
            var removedApps = wizard.AppLayerSelectionControl.RemovedApps;
            IList<PvdId> selectedCvds = validationPageSupport.AllPvdIds;
            List<PvdId> okList, blocked;
            GetAssignmentCvdLists(selectedCvds, out okList, out blocked);


            ASyncInvoke(InProgressAction(() => PerformAssignAppLayers(
                okList,
                blocked,
                addedApps.Select(info => info.BiIdentifier).ToList(),
                removedApps.Select(info => info.BiIdentifier).ToList()), AssignBiOperationDescription()),
                        () =>
                        {
                            wizard.Close();
                            OnAfterWizard();
                        },
                        (Exception e) =>
                        {
                            wizard.Close();
                            OnAfterWizard();
                            HandleKnownException(e);
                        });
        }

        private void GetAssignmentCvdLists(IEnumerable<PvdId> selectedPvdIds, out List<PvdId> okList, out List<PvdId> blocked)
        {
            // Starts with every selected CVD allowed and moves out each one whose result is
            // neither Passed nor Ignored. For example, with A, B and C selected, B failed and C
            // ignored, the allowed list is A and C and the blocked list is B.
            okList = new List<PvdId>(selectedPvdIds);
            blocked = new List<PvdId>();
            foreach (AssignmentCompatibilityValidationResult validationResult in validationPageSupport.ValidationResult)
            {
                if (validationResult.Status != AssignmentCompatibilityValidationResult.ValidationCode.Passed && validationResult.Status != AssignmentCompatibilityValidationResult.ValidationCode.Ignored)
                {
                    blocked.Add(new PvdId(validationResult.ElementId));
                    // The removal depends on PvdId equality; if the id is not in the list, Remove
                    // does nothing, but it is still added to blocked.
                    okList.Remove(new PvdId(validationResult.ElementId));
                }
            }
        }

        protected virtual string AssignBiOperationDescription()
        {
            return ManagementStrings.UpdateAppLayers();
        }

        #region MODEL DELEGATION

        /// <summary>
        /// Virtual so that the Reference subclass can commit through a different server call with
        /// the same arguments.
        /// </summary>
        protected virtual TaskInfo PerformAssignAppLayers(IList<PvdId> list, IList<PvdId> blocked, IList<ImageIdentifier> addedLayers,
                                                          IList<ImageIdentifier> removedLayers)
        {
            return api.UpdateAppLayers(list, blocked, addedLayers, removedLayers);
        }

        #endregion

        #region OVERRIDE

        protected override IList<CollectionId> GetSelectedCollectionsIds()
        {
            // Collections come from the selection presenter unless SetCollections or SetCvds has
            // switched the wizard to right-click mode.
            return !wizardInvokedByRightClick ? ToCollectionIds(cvdsSelectionPresenter.Collections) : originalCollectionIds;
        }

        protected override List<PvdId> GetSelectedPvdIds()
        {
            IList<ManagementCvdInfo> selectedCvdIds = !wizardInvokedByRightClick ? cvdsSelectionPresenter.Cvds : originalCvds;

            return ToPvdIds(selectedCvdIds);
        }

        private IList<ImageIdentifier> GetAddedAppLayersIds()
        {
            return wizard.AppLayerSelectionControl.AddedApps.Select(info => info.BiIdentifier).ToList();
        }

        private IList<ImageIdentifier> GetRemovedAppLayersIds()
        {
            return wizard.AppLayerSelectionControl.RemovedApps.Select(info => info.BiIdentifier).ToList();
        }
        

        private static List<PvdId> ToPvdIds(ICollection<ManagementCvdInfo> managementCvdInfos)
        {
            // The list is sized to the input count up front, and the order of the input is kept.
            var list = new List<PvdId>(managementCvdInfos.Count);
            list.AddRange(managementCvdInfos.Select(cvdInfo => cvdInfo.PvdId));
            return list;
        }

        private static IList<CollectionId> ToCollectionIds(ICollection<CollectionInfo> collections)
        {
            var list = new List<CollectionId>(collections.Count);
            list.AddRange(collections.Select(collectionInfo => collectionInfo.CollectionId));
            return list;
        }

        #endregion

        #region IUpdateLayersWizardPresenter Members

        public void SetCvds(IList<ManagementCvdInfo> cvds)
        {
            wizardInvokedByRightClick = true;
            originalCvds = cvds;
            // Disabling the CVD page stops the user from changing the preset CVDs. If only SetCvds
            // is called, the collection list stays the empty list created in the constructor.
            wizard.SetPageEnabled<ICVDSelectionPage>(false);
        }

        public void SetCollections(IList<CollectionId> collectionIds)
        {
            wizardInvokedByRightClick = true;
            originalCollectionIds = collectionIds;
            wizard.SetPageEnabled<ICVDSelectionPage>(false);
        }

        #endregion
    }

    /// <summary>
    /// Runs the same wizard flow, but offers CVDs through the reference selection presenter and
    /// commits the layer change with ModifyLayersToReference instead of UpdateAppLayers.
    /// </summary>
    public class UpdateLayersWizardPresenterReference : UpdateLayersWizardPresenter
    {
        public UpdateLayersWizardPresenterReference(string serverIp, IManagementSnapin managementSnapin, IUpdateLayersWizard wizard, IManagementApi api, IFileServices fileServices) : base(serverIp, managementSnapin, wizard, api, fileServices)
        {
        }

        protected override TaskInfo PerformAssignAppLayers(IList<PvdId> list, IList<PvdId> blocked, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers)
        {
            return api.ModifyLayersToReference(list, blocked,  addedLayers, removedLayers);    
        }

        protected override ICvdsSelectionPresenter CreateCvdsSelectionPresenter()
        {            
            // This override is called from the base constructor, before any field of this subclass
            // could be set, so it reads only the inherited serverIP, snapin and wizard.
            return ClientEnvironment.CreateAssignAppLayersReferenceCvdsSelectionPresenter(serverIP, snapin, wizard.CvdsSelectionControl);
        }
    }
}
