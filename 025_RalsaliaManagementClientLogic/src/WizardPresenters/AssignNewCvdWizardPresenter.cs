/*
 * Runs a multi-page wizard that assigns devices to a new Cvd, or to a new reference Cvd, or starts
 * an app layer capture on one device. The constructor builds list views and presenters for pending
 * devices, policies, base layers and volumes. It routes their loading and selection events into
 * per-page status updates through wizard.ValidatePage, and enables pages from the reference and
 * filterOnly flags. PreviewPage records the previous and current page and prepares each page as it
 * appears. The device set comes from the Containers setter, else from a background fetch of every
 * filter-matched device, else from the list selection. Background validation results later drop
 * blocked devices from the summary and from the server call made by CommitWizard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    /// <summary>
    /// Server calls run through ASyncInvoke with a background delegate, a continuation and
    /// sometimes an error handler, so selections are read into locals before each call.
    /// </summary>
    public class AssignNewCvdWizardPresenter : BaseWizardPresenter, IAssignNewCvdWizardPresenter
    {
        private readonly IManagementApi managementApi;
        private readonly IFileServices fileServices;
        /// <summary>
        /// Chooses the device filter and policy list type at construction, the summary headings,
        /// and the assignment call made at commit.
        /// </summary>
        private readonly bool reference;
        /// <summary>
        /// When set, the wizard uses the filter page and acts on every device matching the filter,
        /// not on explicitly selected rows.
        /// </summary>
        private readonly bool filterOnly;
        private readonly IAssignNewCvdWizard wizard;
        private readonly ISimpleDeviceListView pendingDeviceListView;
        private readonly ISimplePolicyListView policiesListView;
        private readonly ISimpleBIListView baseImageListView;
        private readonly ISimpleDeviceListPresenter pendingDevicesPresenter;
        private readonly IPresenter baseImagesPresenter;
        private readonly IPresenter policiesPresenter;
        private readonly IValidationPagePresenter validationPresenter;
        private readonly IListSelectionPresenter<VolumeWithCvdCount> volumeListSelectionPresenter;
        private readonly IDeviceWakeupAndWaitPresenter deviceWakeupAndWaitPresenter;
        private readonly IValidationPageSupport validationPageSupport;
        /// <summary>
        /// Replaced by each background validation and emptied by ResetValidationPage; the summary
        /// and the commit use it to drop devices that did not pass.
        /// </summary>
        private IList<AssignmentCompatibilityValidationResult> validationResults = new List<AssignmentCompatibilityValidationResult>();
        /// <summary>
        /// False means the next visit to the base layer validation page fetches results again
        /// instead of reusing them.
        /// </summary>
        private bool validationPageInitialized;
        private readonly ILicenseKeyPresenter licenseKeyPresenter;
        /// <summary>
        /// Devices supplied through the Containers setter; when non-null they take precedence over
        /// every list or filter selection.
        /// </summary>
        private IList<ContainerInfo> containers;
        private IList<ContainerInfo> filterSelectedContainers;
        /// <summary>
        /// True only after a background fetch of filter-matched devices succeeded;
        /// GetSelectedDevices then returns filterSelectedContainers.
        /// </summary>
        private bool haveFilterSelectedContainers;
        /// <summary>
        /// True while that fetch runs; set and cleared under filterUpdateLock so the validation
        /// page can defer its initialization until the devices are known.
        /// </summary>
        private bool gettingFilterSelectedContainers;
        private readonly object filterUpdateLock = new object();

        /// <summary>
        /// Stays false until the app layer page is first shown, so GetAddedAppLayersIds returns an
        /// empty list before then.
        /// </summary>
        private bool appLayersInitialized;
        /// <summary>
        /// Set when the validation page was requested during a device fetch;
        /// EnableWizardContinuation then completes the deferred initialization.
        /// </summary>
        private bool needToFinishValidationPageInit;

        /// <summary>
        /// One flag shared by all four lists; while any list reports loading, selection changes are
        /// ignored.
        /// </summary>
        private bool wizardTransitioning;
        private readonly Random nGen = new Random();
        /// <summary>
        /// startGuid and endGuid form a guard pair: they are equal except while the capture
        /// validation continuation is running its body.
        /// </summary>
        private int startGuid;
        private int endGuid;
        private IWizardPage currentPage;
        /// <summary>
        /// Holds the page shown before currentPage, so UpdateActualContainersIfNeeded can tell
        /// whether the user just left the filter page.
        /// </summary>
        private IWizardPage previousPage;

        public AssignNewCvdWizardPresenter(string serverIp, IManagementSnapin snapin, bool reference, bool filterOnly, IAssignNewCvdWizard wizard,
            IManagementApi managementApi, IFileServices fileServices) : base(serverIp, snapin, wizard)
        {
            this.reference = reference;
            this.filterOnly = filterOnly;
            this.wizard = wizard;
            this.managementApi = managementApi;
            this.fileServices = fileServices;
            startGuid = nGen.Next();
            endGuid = startGuid;
            deviceWakeupAndWaitPresenter = ClientEnvironment.CreateDeviceWakeupAndWaitPresenter(serverIP, snapin, managementApi);
            // PreviewPage is attached before wizard.Init(), so pages shown during initialization
            // are already tracked.
            wizard.PreviewPage += PreviewPage;
            wizard.Init();

            IPresenter pendingDevicesPresenter;
            // In filterOnly mode the device list lives on the filter page control; otherwise it
            // lives on the regular pending-device page control.
            IDataListContainerControl wizardPendingListViewControl = filterOnly ? wizard.FilterPendingListControl : wizard.PendingListViewControl;
            // InitSubView creates the view inside the given control and hands back its presenter
            // through the out parameter.
            pendingDeviceListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePendingDeviceListView, ISimpleDeviceListView, ContainerInfo>(wizardPendingListViewControl, out pendingDevicesPresenter, Snapin, serverIp);
            this.pendingDevicesPresenter = (ISimpleDeviceListPresenter)pendingDevicesPresenter;
            // Reference mode limits devices to connected ones with base layer support and uses the
            // data-only policy list; the other mode only excludes OSes without centralization
            // support.
            if (reference)
            {
                this.pendingDevicesPresenter.SetApplicationFilter(GetPotentialRefDevicesFilter());
                policiesListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleDataOnlyPolicyListView, ISimplePolicyListView, PolicyInfo>(wizard.PolicyListViewControl, out policiesPresenter, snapin, serverIp);
            }
            else
            {
                this.pendingDevicesPresenter.SetApplicationFilter(GetPotentionalRegularDevicesFilter());
                policiesListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePolicyListView, ISimplePolicyListView, PolicyInfo>(wizard.PolicyListViewControl, out policiesPresenter, snapin, serverIp);
            }
            baseImageListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleBiListView, ISimpleBIListView, BaseImageInfo>(wizard.BaseImageListViewControl, out baseImagesPresenter, snapin, serverIp);
            volumeListSelectionPresenter = ClientEnvironment.CreateVolumeListSelectionPresenter(snapin, serverIp, wizard.VolumeSelectionControl);

            this.pendingDevicesPresenter.Transitioning += OnPendingDevicesListPresenterTransitioning;
            baseImagesPresenter.Transitioning += OnBaseImageListPresenterTransitioning;
            policiesPresenter.Transitioning += OnPoliciesListPresenterTransitioning;
            volumeListSelectionPresenter.Transitioning += OnVolumeListPresenterTransitioning;
            // In filterOnly mode the Next button follows the filtered list contents, and the
            // filter controls are shown from the start.
            if (filterOnly)
            {
                wizardPendingListViewControl.ListViewSourceChanged += OnFilterOnlyFilterUpdated;
                wizardPendingListViewControl.ShowFilters();
            }
            pendingDeviceListView.SelectionChanged += OnPendingDeviceListViewSelectionChanged;
            policiesListView.SelectionChanged += OnPolicyListViewListSelectionChanged;
            baseImageListView.SelectionChanged += OnBaseImageListViewListSelectionChanged;
            volumeListSelectionPresenter.SelectionChanged += OnVolumeListViewListSelectionChanged;

            wizard.BITypeSelectionChanged += UseBiSelectionChanged;
            wizard.AppLayerSelectionControl.PaneValuesChanged += OnAppLayerSelectionChanged;
            wizard.AppLayerSelectionControl.SelectionChanged += AppListViewSelectionChanged;
            wizard.AppLayerSelectionControl.ExportProgramFilesDiffClick += WizardAppLayersExportProgramFilesDiffClick;
            wizard.ShowingAppLayerSelectionPage += InitAppLayerSelectionPage;

            // Exactly one of the two device pages is enabled; the Containers setter can later
            // disable both.
            wizard.SetPageEnabled<IFilterPendingSelectionPage>(filterOnly);
            wizard.SetPageEnabled<IPendingSelectionPage>(!filterOnly);
            wizard.CreateRefCvdTypeSelectionChanged += CreateRefCvdTypeSelectionChanged;
            wizard.SetPageEnabled<IRefCvdCreationTypeSelectionPage>(reference);
            // OnClose detaches the sub-list, page and app layer handlers when the wizard closes.
            wizard.Closing += OnClose;
            wizard.SelectingBIAssignmentValidationPage += InitAssignmentValidationPage;

            ((ISimpleBiListPresenter)baseImagesPresenter).SetLayerType(LayerType.Base);
            //Start with "program files diff" button disabled (to ease view implementation - otherwise I would have to deal with
            //initial invalid state/pane values change event).
            wizard.AppLayerSelectionControl.ShowProgramFilesDiffButton(false);

            licenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIp, managementApi, snapin, wizard.LicenseKeyControl, null);
            // Sets the license key presenter's mode with two flags before any keys are loaded into
            // it.
            licenseKeyPresenter.SetMode(true, false);

            validationPresenter = ClientEnvironment.CreateValidationPagePresenter(Snapin, serverIp, wizard.AssignValidationPage, wizard.AssignValidationControl);
            validationPageInitialized = false;
            validationPageSupport = ClientEnvironment.CreateValidationPageSupport(serverIp, snapin, managementApi, validationPresenter);
        }

        /// <summary>
        /// Builds a filter that excludes each OS version listed as badly supported for
        /// centralization. For example, with two such versions A and B, Nor(os == A, os == B) keeps
        /// only devices whose OS is neither.
        /// </summary>
        private FilterExpression GetPotentionalRegularDevicesFilter()
        {
            var filteredOses = OsVersionUtils.GetBadCentralizationSupportOses();
            FilterDescription[] osFilters = filteredOses.Select(filteredOs => new FilterDescription(ElementProperties.CONTAINER_OS_VERSION, Ralsalia.Common.Filter.QueryFilterOperator.Eq, (int)filteredOs)).ToArray();
            FilterExpression notOsFilters = FilterExpressions.Nor(osFilters);
            return FilterExpressions.And(new FilterDescription[0], new[] { notOsFilters });
        }

        /// <summary>
        /// Next stays disabled while the filtered list is empty, so the wizard cannot continue with
        /// zero matched devices.
        /// </summary>
        private void OnFilterOnlyFilterUpdated()
        {
            wizard.GetPage<IFilterPendingSelectionPage>().NextButtonEnabled = pendingDeviceListView.DomainObjects.Count > 0;
        }

        /// <summary>
        /// Keeps devices whose composite connection state equals Connected, whose state is not
        /// Disconnected, and whose OS is not in the bad base layer support list; And requires all
        /// three.
        /// </summary>
        private static FilterExpression GetPotentialRefDevicesFilter()
        {
            var filteredOses = OsVersionUtils.GetBadBiSupportOses();
            FilterDescription[] osFilters = filteredOses.Select(filteredOs => new FilterDescription(ElementProperties.CONTAINER_OS_VERSION, Ralsalia.Common.Filter.QueryFilterOperator.Eq, (int)filteredOs)).ToArray();
            FilterExpression notOsFilters = FilterExpressions.Nor(osFilters);
            FilterExpression running = FilterExpressions.And(new FilterDescription(ElementProperties.CONTAINER_CONNECTION_STATE, Ralsalia.Common.Filter.QueryFilterOperator.Eq, ContainerCompositeState.Connected));
            FilterExpression notDisconnectedFilter = FilterExpressions.Nor(new FilterDescription(ElementProperties.CONTAINER_CONNECTION_STATE, Ralsalia.Common.Filter.QueryFilterOperator.Eq, (int)ContainerState.Disconnected));
            return FilterExpressions.And(new FilterDescription[0], new[] { running, notDisconnectedFilter, notOsFilters });
        }

        /// <summary>
        /// Each of the four transitioning handlers maps its list presenter to the page that shows
        /// it and delegates to ListTransitioning.
        /// </summary>
        private void OnBaseImageListPresenterTransitioning(bool transitioning)
        {
            ListTransitioning(transitioning, wizard.GetPage<IBISelectionPage>());
        }

        private void OnPoliciesListPresenterTransitioning(bool transitioning)
        {
            ListTransitioning(transitioning, wizard.GetPage<IUploadPolicySelectionPage>());
        }

        private void OnVolumeListPresenterTransitioning(bool transitioning)
        {
            ListTransitioning(transitioning, wizard.GetPage<IVolumeSelectionPage>());
        }

        private void OnPendingDevicesListPresenterTransitioning(bool transitioning)
        {
            ListTransitioning(transitioning, wizard.GetPage<IPendingSelectionPage>());
        }

        /// <summary>
        /// Each selection handler re-evaluates the page holding the list through
        /// ListSelectionChanged.
        /// </summary>
        private void OnPendingDeviceListViewSelectionChanged(IListView<ContainerInfo> pendingListView)
        {
            ListSelectionChanged(wizard.GetPage<IPendingSelectionPage>());
        }

        private void OnPolicyListViewListSelectionChanged(IListView<PolicyInfo> policyInfoListView)
        {
            ListSelectionChanged(wizard.GetPage<IUploadPolicySelectionPage>());
        }

        private void OnBaseImageListViewListSelectionChanged(IListView<BaseImageInfo> baseImageInfoListView)
        {
            ListSelectionChanged(wizard.GetPage<IBISelectionPage>());
            // Validation depends on the chosen base layer, so a new base layer selection discards
            // earlier results.
            ResetValidationPage();
        }

        private void OnVolumeListViewListSelectionChanged()
        {
            ListSelectionChanged(wizard.GetPage<IVolumeSelectionPage>());
        }

        /// <summary>
        /// Only in filterOnly mode, and only right after leaving the filter page, does this fetch
        /// all filter-matched devices in the background.
        /// </summary>
        private void UpdateActualContainersIfNeeded()
        {
            bool treatContainersAsSelected = previousPage != null && previousPage.Is<IFilterPendingSelectionPage>();
            if (!filterOnly || !treatContainersAsSelected)
            {
                return;
            }
            lock (filterUpdateLock)
            {
                // Both flags are set under the lock before the fetch starts, so a concurrent
                // InitAssignmentValidationPage sees the fetch as running and defers.
                gettingFilterSelectedContainers = true;
                haveFilterSelectedContainers = false;
            }
            ResetValidationPage();
            // UpdateFilteredDevices runs in the background and EnableWizardContinuation runs
            // afterward.
            ASyncInvoke(UpdateFilteredDevices, EnableWizardContinuation);
        }

        private void UpdateFilteredDevices()
        {
            // GetAllFilteredContainers fills filterSelectedContainers through its out parameter
            // and returns whether it succeeded.
            haveFilterSelectedContainers = pendingDevicesPresenter.GetAllFilteredContainers(out filterSelectedContainers);
        }

        /// <summary>
        /// The check of needToFinishValidationPageInit and the clearing of the fetch flag happen
        /// under the same lock that InitAssignmentValidationPage uses to decide whether to defer.
        /// </summary>
        private void EnableWizardContinuation()
        {
            lock (filterUpdateLock)
            {
                gettingFilterSelectedContainers = false;
                if (needToFinishValidationPageInit)
                {
                    FinishInitAssignmentValidationPage();
                }
            }
        }

        /// <summary>
        /// Runs when the base layer validation page is being selected. If results are still
        /// current, it adds an empty batch for zero devices and finishes without contacting the
        /// server. Otherwise it initializes now, or defers until the device fetch ends.
        /// </summary>
        private void InitAssignmentValidationPage()
        {
            if (validationPageInitialized)
            {
                validationPresenter.AddValidations(0, new List<AssignmentCompatibilityValidationResult>());
                validationPresenter.FinishValidating();
            }
            else
            {
                lock (filterUpdateLock)
                {
                    if (gettingFilterSelectedContainers)
                    {
                        needToFinishValidationPageInit = true;
                        return;
                    }
                }
                FinishInitAssignmentValidationPage();
            }
        }

        /// <summary>
        /// Reads the devices, base layer and added app layers on the calling thread, then validates
        /// in the background and fills the validation page in the continuation.
        /// </summary>
        private void FinishInitAssignmentValidationPage()
        {
            needToFinishValidationPageInit = false;
            validationPageInitialized = true;
            // By this point any filter fetch has ended, so GetSelectedDevices does not throw for
            // unready devices.
            List<ContainerId> selectedDevicesIds = GetIds(GetSelectedDevices());
            ImageIdentifier biIdentifier = GetSelectedBaseLayerIdentifier();
            IList<ImageIdentifier> addedAppLayers = GetAddedAppLayersIds();
            ASyncInvoke(() =>
                            {
                                // With no base layer, meaning "use current layer" is checked, the
                                // background step does nothing and the continuation shows the
                                // existing validationResults.
                                if (biIdentifier == null)
                                    return;
                                // ValidationFetcher receives the device ids and a delegate that
                                // asks the server to validate a given set of ids against the base
                                // layer and added app layers.
                                validationResults = ValidationFetcher.ValidateAssignment(selectedDevicesIds, containerIds => managementApi.ValidateBIAssignmentForDevice(containerIds, biIdentifier, addedAppLayers));
                            }, () =>
                                {
                                    validationPresenter.ClearValidations();
                                    validationPresenter.AddValidations(selectedDevicesIds.Count, validationResults);
                                    validationPresenter.FinishValidating();
                                });
        }

        /// <summary>
        /// Validates that an app layer capture can start on the first selected device. The page is
        /// marked Error first, so it cannot advance before a result arrives.
        /// </summary>
        protected void InitAppLayerCaptureValidationPage(IWizardPage page)
        {
            ContainerInfo deviceInfo = GetSelectedDeviceForAppLayerCapture();
            deviceWakeupAndWaitPresenter.SetContainerId(deviceInfo.ContainerId);
            wizard.ValidatePage(WizardStatus.Error, page, ManagementStrings.Validations());
            wizard.AppLayerCaptureValidationControl.Clear();
            // The background step does nothing; the work happens in the continuation, which then
            // runs the wake-up dialog and the server check.
            ASyncInvoke(ActionUtils.DoNothing, () =>
                                                    {
                                                        // While Show(wizard) is still running, startGuid
                                                        // differs from endGuid, so another continuation
                                                        // reaching this check skips the whole body.
                                                        if (startGuid == endGuid)
                                                        {
                                                            startGuid = nGen.Next();
                                                            deviceWakeupAndWaitPresenter.Show(wizard);
                                                            endGuid = startGuid;
                                                            // This server check runs in the continuation itself,
                                                            // after the wake-up dialog returns.
                                                            AssignmentCompatibilityValidationResult validationResult = managementApi.ValidateStartAppLayerCapture(deviceInfo.ContainerId);
                                                            SetAssignmentValidationPageValues(validationResult, page);
                                                        }
                                                    }
                );
        }

        /// <summary>
        /// Splits problems into blocking and non-blocking ones. For example, three problems with
        /// one blocking are all shown, and the page status becomes Error because the blocking count
        /// is above zero.
        /// </summary>
        protected void SetAssignmentValidationPageValues(AssignmentCompatibilityValidationResult validationResult, IWizardPage page)
        {
            var blockingValidations = validationResult.ValidationProblems.Where(x => x.Blocking).ToList();
            wizard.AppLayerCaptureValidationControl.SetValidationProblems(blockingValidations, validationResult.ValidationProblems.Where(x => !x.Blocking).ToList());
            wizard.ValidatePage(blockingValidations.Count > 0 ? WizardStatus.Error : WizardStatus.OK, page, ManagementStrings.Validations());
        }

        /// <summary>
        /// Preset containers win. Then the filter fetch is used if it is running or has succeeded.
        /// Otherwise the device list selection is returned.
        /// </summary>
        private IList<ContainerInfo> GetSelectedDevices()
        {
            if (containers != null)
            {
                return containers;
            }
            if (gettingFilterSelectedContainers || haveFilterSelectedContainers)
            {
                if (!haveFilterSelectedContainers)
                {
                    // A fetch still in flight means the device set is unknown, so callers get an
                    // exception rather than a partial list.
                    throw new InvalidOperationException("Devices are not yet ready");
                }
                return filterSelectedContainers;
            }
            return pendingDeviceListView.GetSelectedDomainObjects();
        }

        /// <summary>
        /// Uses the first preset container or the first selected row, ignoring filter-fetched
        /// devices; it expects at least one device.
        /// </summary>
        private ContainerInfo GetSelectedDeviceForAppLayerCapture()
        {
            if (containers != null)
            {
                return containers[0];
            }
            else
            {
                return pendingDeviceListView.GetSelectedDomainObjects()[0];
            }
        }

        /// <summary>
        /// Closes the four sub-presenters and animations, then detaches event handlers so the
        /// closed wizard no longer calls into this presenter. The cancel argument is left
        /// untouched.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs e)
        {
            pendingDevicesPresenter.Close();
            baseImagesPresenter.Close();
            policiesPresenter.Close();
            volumeListSelectionPresenter.Close();
            wizard.CloseAnimations();
            wizard.AppLayerSelectionControl.PaneValuesChanged -= OnAppLayerSelectionChanged;
            wizard.AppLayerSelectionControl.SelectionChanged -= AppListViewSelectionChanged;
            wizard.AppLayerSelectionControl.ExportProgramFilesDiffClick -= WizardAppLayersExportProgramFilesDiffClick;
            wizard.ShowingAppLayerSelectionPage -= InitAppLayerSelectionPage;
            pendingDevicesPresenter.Transitioning -= OnPendingDevicesListPresenterTransitioning;
            baseImagesPresenter.Transitioning -= OnBaseImageListPresenterTransitioning;
            policiesPresenter.Transitioning -= OnPoliciesListPresenterTransitioning;
            volumeListSelectionPresenter.Transitioning -= OnVolumeListPresenterTransitioning;
            wizard.BITypeSelectionChanged -= UseBiSelectionChanged;
            wizard.CreateRefCvdTypeSelectionChanged -= CreateRefCvdTypeSelectionChanged;
            wizard.Closing -= OnClose;
            wizard.SelectingBIAssignmentValidationPage -= InitAssignmentValidationPage;

            pendingDeviceListView.SelectionChanged -= OnPendingDeviceListViewSelectionChanged;
            policiesListView.SelectionChanged -= OnPolicyListViewListSelectionChanged;
            baseImageListView.SelectionChanged -= OnBaseImageListViewListSelectionChanged;
            volumeListSelectionPresenter.SelectionChanged -= OnVolumeListViewListSelectionChanged;
        }

        /// <summary>
        /// The program files diff button is shown and enabled only when at least one app layer has
        /// been added. Added layers are validation input, so earlier results are discarded.
        /// </summary>
        private void OnAppLayerSelectionChanged()
        {
            bool addedApps = GetAddedAppLayersIds().Any();
            wizard.AppLayerSelectionControl.ShowProgramFilesDiffButton(addedApps);
            wizard.AppLayerSelectionControl.ProgramFilesDiffButtonEnable = addedApps;
            ResetValidationPage();
        }

        /// <summary>
        /// Loads machine inventory and license keys for the highlighted layer in the background. A
        /// null layer leaves both null. On any failure, details are shown without inventory and
        /// license keys are cleared.
        /// </summary>
        private void AppListViewSelectionChanged(BaseImageInfo imageInfo)
        {
            MachineInventory inventory = null;
            IList<LicenseKey> licenseKeys = null;
            ASyncInvoke(() =>
            {
                if (imageInfo != null)
                {
                    inventory = managementApi.GetBIMachineInventory(imageInfo.BiIdentifier);
                    licenseKeys = managementApi.GetBILicenseKeys(imageInfo.BiIdentifier);
                }
            }, () =>
            {
                wizard.SetBIPropertiesControlDetails(imageInfo, inventory);
                licenseKeyPresenter.SetLicenseKeys(licenseKeys);
            },
            exception => /*Problem in getting inventory/license keys*/
            {
                wizard.SetBIPropertiesControlDetails(imageInfo, null);
                licenseKeyPresenter.SetLicenseKeys(null);
            });
        }

        /// <summary>
        /// Captures devices, base layer and added layers, asks the server for a program files diff
        /// in the background, and passes the result to fileServices.OpenHtmlFile.
        /// </summary>
        private void WizardAppLayersExportProgramFilesDiffClick()
        {
            IList<ContainerId> deviceIds = GetIds(GetSelectedDevices());
            ImageIdentifier biIdentifier = GetSelectedBaseLayerIdentifier();
            IList<ImageIdentifier> addedAppLayers = GetAddedAppLayersIds();
            ASyncInvoke(() => managementApi.ProgramFileDeviceDiff(biIdentifier, addedAppLayers, null, deviceIds)
                , fileServices.OpenHtmlFile);
        }

        /// <summary>
        /// Returns the identifiers of layers added on the app layer page, or an empty list if that
        /// page was never shown.
        /// </summary>
        private IList<ImageIdentifier> GetAddedAppLayersIds()
        {
            if (!appLayersInitialized)
            {
                return new List<ImageIdentifier>();
            }
            return wizard.AppLayerSelectionControl.AddedApps.Select(info => info.BiIdentifier).ToList();
        }

        /// <summary>
        /// Loads eligible app layers from the server once, synchronously on first display, and
        /// starts with no layers added; later visits keep the user's choices.
        /// </summary>
        private void InitAppLayerSelectionPage()
        {
            if (!appLayersInitialized)
            {
                IList<BaseImageInfo> availableApps = new List<BaseImageInfo>(managementApi.GetAllEligibleAppLayers());
                wizard.AppLayerSelectionControl.Init(availableApps, new List<BaseImageInfo>());
                appLayersInitialized = true;
            }
        }

        /// <summary>
        /// A reloading list sets its page to Loading. When loading ends, the status goes to None
        /// and the selection is re-evaluated, because the flag is now false.
        /// </summary>
        private void ListTransitioning(bool transitioning, IWizardPage page)
        {
            wizardTransitioning = transitioning;
            wizard.ValidatePage(transitioning ? WizardStatus.Loading : WizardStatus.None, page, DefaultDescription(page));
            if (!transitioning)
            {
                ListSelectionChanged(page);
            }
        }

        /// <summary>
        /// When every preset device has an OS without base layer support, the base layer page is
        /// disabled. An empty preset list also satisfies All, so the page is disabled then as well.
        /// </summary>
        private void DisableBiSelectionPageOnRedundantCase()
        {
            if (containers == null)
            {
                return;
            }
            // OsVersion is narrowed to short before it is cast to OSVersion for the support check.
            if (containers.All(device => !OsVersionUtils.SupportsBaseImage((OSVersion)((short)device.OsVersion))))
            {
                wizard.SetPageEnabled<IBISelectionPage>(false);
            }
        }

        /// <summary>
        /// Presets the device set, which disables both device pages and may disable the base layer
        /// page.
        /// </summary>
        public IList<ContainerInfo> Containers
        {
            set
            {
                containers = value;
                wizard.SetPageEnabled<IPendingSelectionPage>(false);
                wizard.SetPageEnabled<IFilterPendingSelectionPage>(false);
                DisableBiSelectionPageOnRedundantCase();
            }
        }

        /// <summary>
        /// Capture-only mode hides the creation type page and applies the same page enabling a type
        /// change would.
        /// </summary>
        public bool AppLayerCaptureOnly
        {
            set
            {
                wizard.UseForAppLayerCapture = value;
                wizard.SetPageEnabled<IRefCvdCreationTypeSelectionPage>(!value);
                CreateRefCvdTypeSelectionChanged();
            }
        }

        /// <summary>
        /// Commits nothing if no policy is selected. Otherwise it reads every selection on the
        /// calling thread and makes one server call in the background, shown with an in-progress
        /// message.
        /// </summary>
        protected override void CommitWizard()
        {
            if (policiesListView.GetSelectedDomainObjects().Count == 0)
                return;
            bool useForAppLayerCapture = wizard.UseForAppLayerCapture;
            PolicyIdentifier policyIdentifier = policiesListView.GetSelectedDomainObjects()[0].PolicyIdentifier;
            ImageIdentifier biIdentifier = GetSelectedBaseLayerIdentifier();
            IList<ImageIdentifier> addedAppLayers = GetAddedAppLayersIds();
            // Capture acts on the first device only; assignment uses the selected devices minus
            // those that failed validation.
            IList<ContainerId> filteredContainers = useForAppLayerCapture ? new ContainerId[] { GetSelectedDeviceForAppLayerCapture().ContainerId } : GetFilteredContainersList();
            VolumeWithCvdCount volume = volumeListSelectionPresenter.SelectedObject;
            // -1 is sent when no volume is selected; the summary shows this case as automatic.
            int volumeId = volume != null ? volume.Id : -1;
            ASyncInvoke(InProgressAction(() =>
                                             {
                                                 if (useForAppLayerCapture)
                                                 {
                                                     managementApi.StartCaptureAppLayer(filteredContainers[0], policyIdentifier, volumeId);
                                                 }
                                                 else if (reference)
                                                 {
                                                     managementApi.AssignContainerToNewReferenceCvd(filteredContainers, policyIdentifier, biIdentifier, addedAppLayers, volumeId);
                                                 }
                                                 else
                                                 {
                                                     managementApi.AssignContainerToNewCvd(filteredContainers, policyIdentifier, biIdentifier, addedAppLayers, volumeId);
                                                 }
                                             }, ManagementStrings.CentralizeEndpoint()), () =>
                                                 {
                                                     OnAfterWizard();
                                                     if (useForAppLayerCapture)
                                                     {
                                                         ShowGoToTasksViewMessage(ManagementStrings.CaptureAppLayer());
                                                     }
                                                 }, e =>
                                                 {
                                                     // On failure the wizard closes before OnAfterWizard
                                                     // and the exception handling run.
                                                     wizard.Close();
                                                     OnAfterWizard();
                                                     HandleKnownException(e);
                                                 }
                );
        }

        /// <summary>
        /// Copies the selected devices and drops one device per result whose status is neither
        /// Passed nor Ignored, matching by ContainerId built from ElementId. For example, devices
        /// A, B, C with results A Passed and B Failed leave the ids of A and C.
        /// </summary>
        private IList<ContainerId> GetFilteredContainersList()
        {
            IList<ContainerInfo> filteredContainers = new List<ContainerInfo>(GetSelectedDevices());
            foreach (AssignmentCompatibilityValidationResult validationResult in validationResults)
            {
                if (validationResult.Status != AssignmentCompatibilityValidationResult.ValidationCode.Passed && validationResult.Status != AssignmentCompatibilityValidationResult.ValidationCode.Ignored)
                {
                    for (int i = 0; i < filteredContainers.Count; i++)
                    {
                        if (filteredContainers[i].ContainerId.Equals(new ContainerId(validationResult.ElementId)))
                        {
                            filteredContainers.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            return GetIds(filteredContainers);
        }

        /// <summary>
        /// Ignored while a list is loading. Device pages also check for partial identifiers, known
        /// pages apply their own rule, and any other page is set to OK.
        /// </summary>
        private void ListSelectionChanged(IWizardPage page)
        {
            if (wizardTransitioning)
            {
                return;
            }
            if (page.Is<IFilterPendingSelectionPage>())
            {
                VerifyNoPartialDeviceIdentifier();
                SelectionChangedListPage(page, pendingDeviceListView, ManagementStrings.PleaseSelectPendingDeviceForTheNewReferenceCVD());
            }
            else if (page.Is<IPendingSelectionPage>())
            {
                VerifyNoPartialDeviceIdentifier();
                SelectionChangedListPage(page, pendingDeviceListView, ManagementStrings.PleaseSelectPendingDeviceForTheNewReferenceCVD());
            }
            else if (page.Is<IUploadPolicySelectionPage>())
            {
                UploadPolicySelectionChanged(page);
            }
            else if (page.Is<IBISelectionPage>())
            {
                BiSelectionChanged(page);
            }
            else if (page.Is<IVolumeSelectionPage>())
            {
                VolumeSelectionChanged(page);
            }
            else
            {
                wizard.ValidatePage(WizardStatus.OK, page, DefaultDescription(page));
            }
        }

        /// <summary>
        /// Counts selected devices with an empty BIOS or GUID value. For example, 2 of 5 such
        /// devices set a message reporting 2, while 0 clears the message to an empty string.
        /// </summary>
        private void VerifyNoPartialDeviceIdentifier()
        {
            IEnumerable<ContainerInfo> pendingDevices = pendingDeviceListView.GetSelectedDomainObjects();
            int countWithPartialIdentifier = pendingDevices.Count(containerInfo => (string.IsNullOrEmpty(((IContainerIdentifier)containerInfo).MachineBIOS) || string.IsNullOrEmpty(((IContainerIdentifier)containerInfo).MachineGUID)));
            wizard.PendingListViewErrorMessage = countWithPartialIdentifier == 0
                ? "" : ManagementStrings.XofSelectedDevicesHasPartialIdentifier_ForWizard(countWithPartialIdentifier);
        }

        private void VolumeSelectionChanged(IWizardPage volumeSelectionPage)
        {
            string msg = ManagementStrings.PleaseSelectAVolume();
            // The volume presenter's own validity decides the status; the message is shown with
            // either status.
            WizardStatus wizardStatus = volumeListSelectionPresenter.IsValidState ? WizardStatus.OK : WizardStatus.Error;
            wizard.ValidatePage(wizardStatus, volumeSelectionPage, msg);
        }

        /// <summary>
        /// Error only when a base layer is required (UseNoBI false) and none is selected. Any
        /// change here also discards earlier validation results.
        /// </summary>
        private void BiSelectionChanged(IWizardPage biSelectionPage)
        {
            string msg = ManagementStrings.PleaseSelectABaseLayer();
            WizardStatus wizardStatus;
            if (!wizard.UseNoBI && (baseImageListView.GetSelectedDomainObjects().Count == 0))
            {
                wizardStatus = WizardStatus.Error;
            }
            else
            {
                wizardStatus = WizardStatus.OK;
            }
            ResetValidationPage();
            wizard.ValidatePage(wizardStatus, biSelectionPage, msg);
        }

        private  void UploadPolicySelectionChanged(IWizardPage policySelectionPage)
        {
            WizardStatus wizardStatus = policiesListView.GetSelectedDomainObjects().Count == 0 ? WizardStatus.Error : WizardStatus.OK;
            string msg = ManagementStrings.PleaseSelectACvdPolicy();
            wizard.ValidatePage(wizardStatus, policySelectionPage, msg);
        }

        /// <summary>
        /// Gives the prompt used while a list loads; pages without a list prompt get an empty
        /// string.
        /// </summary>
        private static string DefaultDescription(IWizardPage page)
        {
            if (page.Is<IUploadPolicySelectionPage>())
            {
                return ManagementStrings.PleaseSelectACvdPolicy();
            }
            if (page.Is<IVolumeSelectionPage>())
            {
                return ManagementStrings.PleaseSelectAVolume();
            }
            if (page.Is<IBISelectionPage>())
            {
                return ManagementStrings.PleaseSelectABaseLayer();
            }
            return "";
        }

        /// <summary>
        /// Records the previous page before the current one, then dispatches to the page's
        /// initializer.
        /// </summary>
        private void PreviewPage(IWizardPage page)
        {
            previousPage = currentPage;
            currentPage = page;
            if (page.Is<IUploadPolicySelectionPage>())
            {
                InitPolicyPage(page);
            }
            else if (page.Is<IRefCvdCreationTypeSelectionPage>())
            {
                InitRefCvdCreationTypeSelectionPage();
            }
            else if (page.Is<IPendingSelectionPage>())
            {
                InitPendingDevicesPage(page);
            }
            else if (page.Is<IFilterPendingSelectionPage>())
            {
                InitFilterPendingDevicesPage();
            }
            else if (page.Is<IBISelectionPage>())
            {
                InitBiPage(page);
            }
            else if (page.Is<IVolumeSelectionPage>())
            {
                InitVolumePage(page);
            }
            else if (page.Is<IAssignmentValidationPage>())
            {
                // This page type shows the capture validation; the base layer assignment
                // validation page is driven by the SelectingBIAssignmentValidationPage event
                // instead.
                InitAppLayerCaptureValidationPage(page);
            }
            else if (page.Is<ISummaryPage>())
            {
                InitSummaryPage();
            }
        }

        private void InitVolumePage(IWizardPage page)
        {
            VolumeSelectionChanged(page);
        }

        /// <summary>
        /// Returning to the filter page cancels any running fetch of filter-matched devices, since
        /// the filter may change.
        /// </summary>
        private void InitFilterPendingDevicesPage()
        {
            if (pendingDevicesPresenter != null)
            {
                pendingDevicesPresenter.CancelGetAllFilteredContainers();
            }
        }

        private void InitPendingDevicesPage(IWizardPage page)
        {
            InitListPage(page, pendingDeviceListView, ManagementStrings.PleaseSelectPendingDeviceForTheNewReferenceCVD());
        }

        /// <summary>
        /// The device fetch, if needed, starts before the policy list page is prepared.
        /// </summary>
        private void InitPolicyPage(IWizardPage page)
        {
            UpdateActualContainersIfNeeded();
            InitListPage(page, policiesListView, ManagementStrings.PleaseSelectACvdPolicy());
        }

        private void InitRefCvdCreationTypeSelectionPage()
        {
            // May throw if a filter device fetch is still running, because GetSelectedDevices
            // refuses an unknown device set.
            IList<ContainerInfo> selectedDevices = GetSelectedDevices();
            // Capture is offered only for exactly one device, and only while it is connected.
            wizard.AppLayerCaptureEnable = (selectedDevices.Count == 1 && selectedDevices[0].Attributes == (long)ContainerState.Connected);
        }

        /// <summary>
        /// Sets the two choice labels, enables the list only when a base layer is used, and marks
        /// the page OK if no base layer is used or one is selected.
        /// </summary>
        private void InitBiPage(IWizardPage page)
        {
            wizard.BISelectionOrUseCurrentControl.UseCurrentLayerText = ManagementStrings.DontUseBaseLayer();
            wizard.BISelectionOrUseCurrentControl.SelectLayerFromListText = ManagementStrings.SelectBaseLayerFromList();
            wizard.BIListEnable = !wizard.UseNoBI;
            wizard.ValidatePage(wizard.UseNoBI || baseImageListView.GetSelectedDomainObjects().Count > 0 ? WizardStatus.OK : WizardStatus.Error, page, ManagementStrings.PleaseSelectABaseLayer());
        }

        /// <summary>
        /// Marks validation as stale and empties stored results, so the summary and commit keep all
        /// devices until validation runs again.
        /// </summary>
        private void ResetValidationPage()
        {
            validationPageInitialized = false;
            validationPageSupport.Clear();
            validationResults.Clear();
            wizard.AppLayerCaptureValidationControl.Clear();
        }

        /// <summary>
        /// Concatenates header, policy, base layer and volume sections; each later section begins
        /// with its own blank lines.
        /// </summary>
        private void InitSummaryPage()
        {
            wizard.Summary = SummaryPageHeader() +
                   SummaryPagePolicy() +
                   SummaryPageBis() +
                   SummaryPageVolume();
        }

        /// <summary>
        /// Devices that failed validation are removed first. With more than 10 remaining, only a
        /// count line is returned. For example, 11 devices give the count message, while 10 are
        /// listed one by one.
        /// </summary>
        private string SummaryPageHeader()
        {        
            IList<ContainerInfo> selectedDevices = FilterBlockedDevices(GetSelectedDevices(), validationResults);
            bool manyDevices = selectedDevices.Count > 10;
            if (manyDevices)
            {
                if (!reference)
                {
                    return ManagementStrings.MultipleDevicesActivatedAndAssignedToANewCvd(selectedDevices.Count);
                }
                return ManagementStrings.MultipleDevicesActivatedAndAssignedToANewReferenceCvd(selectedDevices.Count);
            }
            StringBuilder s = new StringBuilder();
            if (reference)
            {
                if (wizard.UseForAppLayerCapture)
                {
                    s.AppendLine(ManagementStrings.FollowingDevicesActivatedAndAssignedToANewReferenceCvdForAppCapture());
                } 
                else
                {
                    s.AppendLine(ManagementStrings.FollowingDevicesActivatedAndAssignedToANewReferenceCvd());
                }
            }
            else
            {
                s.AppendLine(ManagementStrings.FollowingDevicesActivatedAndAssignedToANewCvd());
            }
            s.AppendLine();
            string containersString = ToString(selectedDevices);
            s.Append(ManagementStrings.DevicesWithColon()).Append(containersString);
            return s.ToString();
        }

        /// <summary>
        /// Expects a selected policy; the wizard cannot reach this page otherwise, since the policy
        /// page is Error with nothing selected.
        /// </summary>
        private string SummaryPagePolicy()
        {
            return Environment.NewLine + Environment.NewLine + ManagementStrings.CvdPolicyWithColon() + ShortenString(policiesListView.GetSelectedDomainObjects()[0].Name);
        }

        /// <summary>
        /// Omitted when no base layer is used or for capture. Otherwise it names the base layer and
        /// lists each added layer with its name, ID and Version on its own tab-indented line.
        /// </summary>
        private string SummaryPageBis()
        {
            if (wizard.UseNoBI || wizard.UseForAppLayerCapture)
            {
                return string.Empty;
            }
            var builder = new StringBuilder();
            builder.AppendLine().AppendLine().Append(ManagementStrings.BaseLayerWithColon()).Append(ShortenString(baseImageListView.GetSelectedDomainObjects()[0].Name));

            if (wizard.AppLayerSelectionControl.AddedApps.Any())
            {
                builder.AppendLine();
                builder.Append(ManagementStrings.AddedLayersWithColon());
                foreach (BaseImageInfo appInfo in wizard.AppLayerSelectionControl.AddedApps)
                {
                    builder.AppendLine();
                    builder.Append("\t'").Append(appInfo.Name).Append("' (ID: ").Append(appInfo.BiIdentifier.ID).Append(", Version: ")
                        .Append(appInfo.BiIdentifier.Version).Append(")");
                }
            }
            return builder.ToString();
        }

        private string SummaryPageVolume()
        {
            VolumeWithCvdCount volume = volumeListSelectionPresenter.SelectedObject;
            return Environment.NewLine + Environment.NewLine + ManagementStrings.VolumeWithColon() 
                + (volume != null ? ShortenString(volume.Name) : ManagementStrings.Automatic());
        }

        /// <summary>
        /// Same removal rule as GetFilteredContainersList, but returns the remaining ContainerInfo
        /// objects for display.
        /// </summary>
        private static IList<ContainerInfo> FilterBlockedDevices(IEnumerable<ContainerInfo> containerInfos, IEnumerable<AssignmentCompatibilityValidationResult> validations)
        {
            IList<ContainerInfo> updatedContainerInfos = new List<ContainerInfo>(containerInfos);
            foreach (AssignmentCompatibilityValidationResult validationResult in validations)
            {
                if (validationResult.Status != AssignmentCompatibilityValidationResult.ValidationCode.Passed && validationResult.Status != AssignmentCompatibilityValidationResult.ValidationCode.Ignored)
                {
                    for (int i = 0; i < updatedContainerInfos.Count; i++)
                    {
                        if (updatedContainerInfos[i].ContainerId.Equals(new ContainerId(validationResult.ElementId)))
                        {
                            updatedContainerInfos.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            return updatedContainerInfos;
        }

        /// <summary>
        /// Choosing "no base layer" disables the layer selection page and accepts the page.
        /// Otherwise the page is OK only if a base layer is selected, and None if none is.
        /// </summary>
        private void UseBiSelectionChanged(IWizardPage page)
        {
            wizard.BIListEnable = !wizard.UseNoBI;
            ResetValidationPage();
            string newMessage = ManagementStrings.PleaseSelectABaseLayer();
            if (wizard.UseNoBI)
            {
                wizard.ValidatePage(WizardStatus.OK, page, newMessage);
                wizard.SetPageEnabled<ILayerSelectionPage>(false);
            }
            else
            {
                wizard.SetPageEnabled<ILayerSelectionPage>(true);
                if (baseImageListView.GetSelectedDomainObjects().Count > 0)
                {
                    wizard.ValidatePage(WizardStatus.OK, page, newMessage);
                }
                else
                {
                    wizard.ValidatePage(WizardStatus.None, page, newMessage);
                }
            }
        }

        /// <summary>
        /// Capture skips base and app layer selection. The layer page is also skipped when no base
        /// layer is used. The validation pages are then switched to match.
        /// </summary>
        private void CreateRefCvdTypeSelectionChanged()
        {
            bool isForAppLayerCapture = wizard.UseForAppLayerCapture;
            wizard.SetPageEnabled<IBISelectionPage>(!isForAppLayerCapture);
            wizard.SetPageEnabled<ILayerSelectionPage>(!isForAppLayerCapture && !wizard.UseNoBI);
            EnableValidationPageIfNeeded();
        }

        /// <summary>
        /// Exactly one validation page is enabled: the capture check for capture, the base layer
        /// assignment check otherwise.
        /// </summary>
        private void EnableValidationPageIfNeeded()
        {
            ResetValidationPage();
            wizard.SetPageEnabled<IBIAssignmentValidationPage>(!wizard.UseForAppLayerCapture);
            wizard.SetPageEnabled<IAssignmentValidationPage>(wizard.UseForAppLayerCapture);
        }

        private ImageIdentifier GetSelectedBaseLayerIdentifier()
        {
            return GetSelectedLayerIdentifier(wizard.BISelectionOrUseCurrentControl, baseImageListView);
        }

        /// <summary>
        /// Returns null when "use current layer" is checked. Otherwise it takes the first selected
        /// row and expects at least one.
        /// </summary>
        private static ImageIdentifier GetSelectedLayerIdentifier(IBISelectionOrUseCurrentControl biSelectionOrUseCurrentControl, IListView<BaseImageInfo> layerListView1)
        {
            BaseImageInfo layerSelected = biSelectionOrUseCurrentControl.UseCurrentLayerChecked ? null : layerListView1.GetSelectedDomainObjects()[0];
            return layerSelected != null ? layerSelected.BiIdentifier : null;
        }
    }
}
