/*
 * Drives a wizard that assigns one base layer to a set of CVDs and collections, then submits the
 * assignment as a background task. The constructor builds the sub-presenters and wires view
 * events. Changes to the base layer or CVD selection clear earlier validation results and
 * recompute the warning text and Next button state. Entering the validation page validates the
 * selected PVDs against the chosen base image. The summary and the commit both split those results
 * into ok and blocked lists. SetCvds and SetCollections switch the selection source from the CVD
 * selection presenter to fixed lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class AssignBiWizardPresenter : AppLayerWizardPresenterBase, IAssignBIWizardPresenter
    {
        protected readonly IManagementSnapin managementSnapin;
        protected readonly IAssignBiWizard wizard;
        readonly IFileServices fileServices;
        protected ISimpleBIListView baseImageListView;
        protected IPresenter baseImageListPresenter;
        protected IMachineNamePresenter machineNamePresenter;
        readonly IValidationPagePresenter validationPresenter;
        protected readonly IValidationPageSupport validationPageSupport;
        /// <summary>
        /// Starts true and is switched off by SetCvds or SetCollections; after that, selections are
        /// read from originalCvds and originalCollectionIds instead of the CVD selection presenter.
        /// </summary>
        private bool useCvdsSelectionPresenter = true;
        protected readonly ICvdsSelectionPresenter cvdsSelectionPresenter;
        /// <summary>
        /// Both original lists start empty in the constructor, so calling only one of SetCvds or
        /// SetCollections leaves the other source as an empty list rather than null.
        /// </summary>
        IList<ManagementCvdInfo> originalCvds;
        IList<CollectionId> originalCollectionIds;
        readonly ILicenseKeyPresenter licenseKeyPresenter;

        public AssignBiWizardPresenter(string serverIp, IManagementSnapin managementSnapin, IAssignBiWizard wizard, IManagementApi api, IFileServices fileServices)
            : base(serverIp, managementSnapin, api, wizard)
        {
            this.managementSnapin = managementSnapin;
            this.wizard = wizard;
            this.fileServices = fileServices;

            // The validation page presenter is created first because the validation page support
            // built on the next line takes it as an argument.
            validationPresenter = ClientEnvironment.CreateValidationPagePresenter(Snapin, serverIp, wizard.AssignValidationPage,
                                                                                  wizard.AssignValidationControl);
            validationPageSupport = ClientEnvironment.CreateValidationPageSupport(serverIp, snapin, api, validationPresenter);

            // InitBiListView assigns baseImageListView, so it must run before the SelectionChanged
            // subscription on the next line.
            InitBiListView();
            baseImageListView.SelectionChanged += BaseImageListViewSelectionChanged;
            wizard.SelectingBiAssignmentValidationPage += InitAssignmentValidationPage;
            wizard.ShowingSummaryPage += InitSummaryPage;
            wizard.Closing += OnClose;

            SetUiStrings();

            // CreateCvdsSelectionPresenter is virtual and is called from this constructor, so an
            // override runs before any derived constructor body; wizard is already assigned at
            // this point, which the overrides rely on.
            cvdsSelectionPresenter = CreateCvdsSelectionPresenter();
            cvdsSelectionPresenter.ShowProgramFilesDiffButton(false);
            // InitCvdListView reads cvdsSelectionPresenter, so it has to follow the creation
            // above.
            InitCvdListView();
            wizard.BiSelectionControl.ShowProgramFilesDiffButton(true);

            cvdsSelectionPresenter.ValuesChanged += CvdsSelectionPresenterValuesChanged;
            wizard.BiSelectionControl.ExportProgramFilesDiffClick += WizardCvdsSelectionExportProgramFilesDiffClick;

            originalCvds = new List<ManagementCvdInfo>();
            originalCollectionIds = new List<CollectionId>();

            licenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIp, api, snapin, wizard.LicenseKeyControl, null);
            licenseKeyPresenter.SetMode(true, false);
        }

        protected virtual void InitCvdListView()
        {
            // Builds one not-equal filter on the CVD OS version for each OS returned by
            // GetBadBiSupportOses and joins them with And, so only CVDs that match none of those
            // OSes stay in the list.
            var filters = FilterHelper.GetFiltersForOses(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Neq,
                                                   OsVersionUtils.GetBadBiSupportOses());
            cvdsSelectionPresenter.InitCvdListFilters(FilterHelper.GetFiltersControlRows(FilterExpressions.And(filters)));
        }

        /// <summary>
        /// Removes each of the six handlers the constructor attached, then lets the base class
        /// finish closing.
        /// </summary>
        public override void Close()
        {
            wizard.CloseAnimations();
            baseImageListView.SelectionChanged -= BaseImageListViewSelectionChanged;
            wizard.SelectingBiAssignmentValidationPage -= InitAssignmentValidationPage;
            wizard.ShowingSummaryPage -= InitSummaryPage;
            wizard.Closing -= OnClose;
            cvdsSelectionPresenter.ValuesChanged -= CvdsSelectionPresenterValuesChanged;
            wizard.BiSelectionControl.ExportProgramFilesDiffClick -= WizardCvdsSelectionExportProgramFilesDiffClick;
            base.Close();
        }

        private void SetUiStrings()
        {
            wizard.WindowTitleBaseText = ManagementStrings.AssignBaseLayer();
            wizard.SelectionPageCaption = ManagementStrings.SelectBaseLayer();
            wizard.SelectionPageDescription = ManagementStrings.SelectBaseLayer();
            wizard.SelectionListHeader = ManagementStrings.BaseLayerList();
            wizard.SelectionProperties = ManagementStrings.SelectedBaseLayerProperties();
        }

        protected virtual ICvdsSelectionPresenter CreateCvdsSelectionPresenter()
        {
            return ClientEnvironment.CreateCvdsSelectionPresenter(serverIP, snapin, wizard.GetCvdsSelectionControl());
        }

        void InitBiListView()
        {
            baseImageListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleBiListView, ISimpleBIListView, BaseImageInfo>(wizard.BiListViewControl,
                out baseImageListPresenter, managementSnapin, serverIP);
            ((ISimpleBiListPresenter)baseImageListPresenter).SetLayerType(LayerType.Base);
        }

        /// <summary>
        /// Runs on the wizard's Closing event and closes both sub-presenters; it leaves the cancel
        /// flag untouched.
        /// </summary>
        void OnClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            wizard.CloseAnimations();
            baseImageListPresenter.Close();
            cvdsSelectionPresenter.Close();
        }

        /// <summary>
        /// Indexes [0] of the base layer selection; the base layer page enables Next only while a
        /// selection exists, which keeps this index valid.
        /// </summary>
        void InitAssignmentValidationPage()
        {
            List<PvdId> selectedPvdIds = GetSelectedPvdIds();
            IList<CollectionId> selectedCollectionIds = GetSelectedCollectionsIds();
            ImageIdentifier biIdentifier = baseImageListView.GetSelectedDomainObjects()[0].BiIdentifier;
            InitAssignmentValidationPage(selectedPvdIds, biIdentifier, selectedCollectionIds);
        }

        protected virtual void InitAssignmentValidationPage(List<PvdId> selectedPvdIds, ImageIdentifier biIdentifier, IList<CollectionId> collectionIds)
        {
            // The server call is passed as a delegate, so validationPageSupport decides which PVDs
            // it is invoked with.
            validationPageSupport.Validate(selectedPvdIds, collectionIds, pvds => api.ValidateBIAssignment(pvds, biIdentifier));
        }

        void WizardCvdsSelectionExportProgramFilesDiffClick()
        {
            ImageIdentifier baseImageIdentifier = baseImageListView.GetSelectedDomainObjects()[0].BiIdentifier;
            IList<PvdId> selectedPvdIds = GetSelectedPvdIds();
            IList<CollectionId> collectionIds = GetSelectedCollectionsIds();
            // Both image identifier lists are passed empty; the returned data is opened as an HTML
            // file once the background call completes.
            ASyncInvoke(() => api.ProgramFileCVDDiff(baseImageIdentifier, new List<ImageIdentifier>(), new List<ImageIdentifier>(), selectedPvdIds
                    , collectionIds, false, false), data => fileServices.OpenHtmlFile(data));
        }

        void InitSummaryPage()
        {
            BaseImageInfo selectedBaseImage = baseImageListView.GetSelectedDomainObjects()[0];

            // For a layer named "Win10" with ID 5 and version 2, this produces "'Win10' (ID: 5,
            // Version: 2)".
            string basImageString = string.Format("'{0}' (ID: {1}, Version: {2})", selectedBaseImage.Name,
                 selectedBaseImage.BiIdentifier.ID, selectedBaseImage.BiIdentifier.Version);

            // Uses the PVD set held by the validation support rather than re-reading the current
            // selection, so the count matches what was validated.
            IList<PvdId> allPvdIds = validationPageSupport.AllPvdIds;

            List<PvdId> okList;
            List<PvdId> notOkList;
            GetAssignmentCvdLists(allPvdIds, out okList, out notOkList);

            // With one ok CVD this gives " 1 CVD"; with three it gives "3 CVDs". Blocked CVDs are
            // not counted.
            string cvdsString = okList.Count == 1 ? " 1 CVD" : string.Concat((object)okList.Count, " CVDs");

            string summary = GetSummary(basImageString, cvdsString);

            wizard.Summary = summary;
        }

        protected virtual string GetSummary(string biString, string cvdsString)
        {
            return ManagementStrings.YouAreAboutToAssignTheBaseLayerNtoM(biString, cvdsString);
        }

        void DetermineCvdsSelectionPageNextButtonState()
        {
            IWizardPage cvdsSelectionPage = wizard.GetPage<ICVDSelectionPage>();
            // Next on the CVD page stays disabled while the selection presenter reports that it is
            // empty.
            cvdsSelectionPage.NextButtonEnabled = !cvdsSelectionPresenter.Empty;
        }

        void CvdsSelectionPresenterValuesChanged()
        {
            // Any change to the CVD selection invalidates earlier validation results, so they are
            // cleared before the warning and button state are recomputed.
            ClearValidationsList();
            DetermineShowBaseImageCvdCountWarning();
            DetermineCvdsSelectionPageNextButtonState();
        }

        protected void ClearValidationsList()
        {
            validationPageSupport.Clear();
        }

        void DetermineShowBaseImageCvdCountWarning()
        {
            var selected = baseImageListView.GetSelectedDomainObjects();
            if (selected.Count == 0)
            {
                wizard.BaseImageCvdCountWarning = string.Empty;
                return;
            }
            var info = selected[0];
            bool multiCvds = IsMultiSelection();
            // The warning appears only when the chosen layer is on no CVDs yet and the target
            // counts as several CVDs. For example, a layer with NumOfCvds 0 and two selected CVDs
            // shows it; the same layer with one CVD does not.
            wizard.BaseImageCvdCountWarning = info.NumOfCvds == 0 && multiCvds
                ? ManagementStrings.RecommendDeployingTheLayerAtMinimumToASingleCvd()
                : string.Empty;
        }

        /// <summary>
        /// Returns true for more than one directly selected CVD. In fixed-list mode, any collection
        /// counts as multiple. Otherwise, a dynamic collection counts as multiple, or else the
        /// direct and collection CVD counts are added: one CVD plus an empty collection gives 1
        /// (false), and one CVD plus a collection of 2 gives 3 (true).
        /// </summary>
        bool IsMultiSelection()
        {
            IList<PvdId> cvdIds = GetSelectedPvdIds();
            if (cvdIds.Count > 1) return true;

            if (!useCvdsSelectionPresenter)
            {
                var collectionIds = GetSelectedCollectionsIds();
                return collectionIds.Count > 0;
            }

            var collections = cvdsSelectionPresenter.Collections;
            var cvdCountInCollections = GetCvdCount(collections);
            var includeDynamics = IncludeDynamic(collections);
            return (includeDynamics || (cvdIds.Count + cvdCountInCollections > 1));
        }

        /// <summary>
        /// Negative counts are skipped here; IncludeDynamic treats them as dynamic collections.
        /// </summary>
        static long GetCvdCount(IList<CollectionInfo> collections)
        {
            long totalCvds = 0;
            foreach (CollectionInfo collection in collections)
            {
                if (collection.NumOfCVDs > 0)
                {
                    totalCvds += collection.NumOfCVDs;
                }
            }

            return totalCvds;
        }

        /// <summary>
        /// Returns true at the first collection whose NumOfCVDs is negative.
        /// </summary>
        static bool IncludeDynamic(IList<CollectionInfo> collections)
        {
            foreach (CollectionInfo collection in collections)
            {
                if (collection.NumOfCVDs < 0)
                {
                    return true;
                }
            }

            return false;
        }

        void BaseImageListViewSelectionChanged(IListView<BaseImageInfo> source)
        {
            ClearValidationsList();
            var biSelectionPage = wizard.GetPage<IBISelectionPage>();
            var selectedBaseImages = baseImageListView.GetSelectedDomainObjects();
            DetermineShowBaseImageCvdCountWarning();
            var enabled = selectedBaseImages.Any();
            biSelectionPage.NextButtonEnabled = enabled;
            wizard.BiSelectionControl.ProgramFilesDiffButtonEnable = enabled;
            // Passes null when nothing is selected, which makes ShowBiInfo skip the server calls
            // and clear the properties pane.
            ShowBiInfo(enabled ? selectedBaseImages[0] : null);
        }

        /// <summary>
        /// Disables the CVD selection page and switches GetSelectedPvdIds to this fixed list.
        /// </summary>
        public void SetCvds(IList<ManagementCvdInfo> cvds)
        {
            useCvdsSelectionPresenter = false;
            wizard.SetPageEnabled<ICVDSelectionPage>(false);
            originalCvds = cvds;
        }

        public void SetCollections(IList<CollectionId> collectionIds)
        {
            useCvdsSelectionPresenter = false;
            wizard.SetPageEnabled<ICVDSelectionPage>(false);
            originalCollectionIds = collectionIds;
        }

        /// <summary>
        /// Shows the loading indicator and fetches the inventory and license keys in the
        /// background. Both the success and the failure callback hide the indicator again. On
        /// failure, the details are shown without inventory and with no license keys.
        /// </summary>
        void ShowBiInfo(BaseImageInfo info)
        {
            wizard.BaseImagePropertiesLoadingVisible = true;
            MachineInventory inventory = null;
            IList<LicenseKey> licenseKeys = null;
            // inventory and licenseKeys are captured locals: the background action writes them and
            // the completion callback reads them. Both stay null when info is null.
            ASyncInvoke(() =>
            {
                if (info != null)
                {
                    inventory = api.GetBIMachineInventory(info.BiIdentifier);
                    licenseKeys = api.GetBILicenseKeys(info.BiIdentifier);
                }
            }, () =>
            {
                wizard.SetBiPropertiesControlDetails(info, inventory);
                licenseKeyPresenter.SetLicenseKeys(licenseKeys);
                wizard.BaseImagePropertiesLoadingVisible = false;
            }, exception =>
            {
                wizard.SetBiPropertiesControlDetails(info, null);
                licenseKeyPresenter.SetLicenseKeys(null);
                wizard.BaseImagePropertiesLoadingVisible = false;
            });
        }

        /// <summary>
        /// Reads every input on the calling thread before starting the background task. That
        /// includes DownloadOnly and the domain info, which is null when there is no machine name
        /// presenter. The wizard closes and OnAfterWizard runs on both success and failure; a
        /// failure is also passed to HandleKnownException.
        /// </summary>
        protected override void CommitWizard()
        {
            IList<BaseImageInfo> selectedImages = baseImageListView.GetSelectedDomainObjects();
            IList<PvdId> allPvdIds = validationPageSupport.AllPvdIds;

            var selectedBaseImage = selectedImages[0];
            bool downloadOnly = wizard.DownloadOnly;
            List<PvdId> okList;
            List<PvdId> blocked;
            GetAssignmentCvdLists(allPvdIds, out okList, out blocked);
            DomainInfo domainInfo = machineNamePresenter != null ? machineNamePresenter.GetDomainInfo() : null;

            // The base class returns an empty list; overrides can supply layers for
            // PerformAssignBi.
            IList<ImageIdentifier> appLayers = GetChosenAppLayers();

            ASyncInvoke(InProgressAction(
                () => PerformAssignBi(okList, blocked, selectedBaseImage.BiIdentifier, appLayers, downloadOnly, domainInfo), AssignBiOperationDescription()), () =>
            {
                wizard.Close();
                OnAfterWizard();
            }, e =>
            {
                wizard.Close();
                OnAfterWizard();
                HandleKnownException(e);
            });
        }

        protected virtual IList<ImageIdentifier> GetChosenAppLayers()
        {
            return new List<ImageIdentifier>();
        }

        /// <summary>
        /// Every validation result that has neither passed nor been forced blocks its CVD. It is moved from the ok
        /// list to the blocked list, and both lists go to the server.
        /// </summary>
        void GetAssignmentCvdLists(IEnumerable<PvdId> selectedPvdIds, out List<PvdId> okList, out List<PvdId> blocked)
        {
            okList = new List<PvdId>(selectedPvdIds);
            blocked = new List<PvdId>();
            // With PVDs 1, 2 and 3, and a result for element 2 whose status is neither Passed nor
            // Ignored, the ok list ends as {1, 3} and the blocked list as {2}.
            foreach (var result in validationPageSupport.ValidationResult)
            {
                if (result.Status != AssignmentCompatibilityValidationResult.ValidationCode.Passed && result.Status != AssignmentCompatibilityValidationResult.ValidationCode.Ignored)
                {
                    blocked.Add(new PvdId(result.ElementId));
                    okList.Remove(new PvdId(result.ElementId));
                }
            }
        }

        protected virtual string AssignBiOperationDescription()
        {
            return ManagementStrings.AssignBaseLayer();
        }

        /// <summary>
        /// The base implementation sends only the ok list, the blocked list and the image
        /// identifier; the app layers, download-only flag and domain info are ignored here.
        /// </summary>
        protected virtual TaskInfo PerformAssignBi(IList<PvdId> list, List<PvdId> blocked, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly, DomainInfo domainInfo)
        {
            return api.AssignBaseImage(list, blocked, biIdentifier);
        }

        protected override IList<CollectionId> GetSelectedCollectionsIds()
        {
            // In fixed-list mode, the list given to SetCollections is returned as-is, or the empty
            // default list if SetCollections was never called.
            if (!useCvdsSelectionPresenter)
            {
                return originalCollectionIds;
            }
            
            IList<CollectionInfo> collections = cvdsSelectionPresenter.Collections;
            return ToCollectionIds(collections);
        }

        protected override List<PvdId> GetSelectedPvdIds()
        {
            if (!useCvdsSelectionPresenter)
            {
                return ToPvdIds(originalCvds);
            }

            IList<ManagementCvdInfo> cvds = cvdsSelectionPresenter.Cvds;
            return ToPvdIds(cvds);
        }

        /// <summary>
        /// Unlike GetSelectedPvdIds, this always reads the selection presenter, even after SetCvds.
        /// </summary>
        protected IList<ManagementCvdInfo> GetSelectedPvds()
        {
            return cvdsSelectionPresenter.Cvds;
        }

        /// <summary>
        /// Keeps the input order and presizes the list to the input count.
        /// </summary>
        static List<PvdId> ToPvdIds(ICollection<ManagementCvdInfo> managementCvdInfos)
        {
            var notOkPvds = new List<PvdId>(managementCvdInfos.Count);

            notOkPvds.AddRange(managementCvdInfos.Select(cvdInfo => cvdInfo.PvdId));

            return notOkPvds;
        }

        static IList<CollectionId> ToCollectionIds(ICollection<CollectionInfo> collections)
        {
            var collectionIds = new List<CollectionId>(collections.Count);

            collectionIds.AddRange(collections.Select(collectionInfo => collectionInfo.CollectionId));

            return collectionIds;
        }
    }
}
