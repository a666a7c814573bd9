/*
 * Runs a device provisioning wizard. The constructor builds list subviews for pending devices,
 * upload policies, volumes, base images and app layers, plus license key, machine name and
 * validation presenters, and wires their events to the wizard pages. When a page is shown, its
 * content is loaded: base images are filtered by the OSes the selected devices disallow, and app
 * layers by the chosen base image's OS. Selection changes set each page's status through
 * wizard.ValidatePage. A transitioning flag suppresses selection handling while a list loads.
 * CommitWizard splits the validated devices into ok and blocked lists and calls the provisioning
 * API asynchronously; OnClose closes the sub-presenters and detaches every handler the constructor
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using OperationContext = System.ServiceModel.OperationContext;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
	/// <summary>
	/// Presenter for the provisioning wizard. Devices come from the pending list by default, or
	/// from a list supplied through Containers.
	/// </summary>
	public class DeviceProvisioningWizardPresenter : BaseWizardPresenter, IDeviceProvisioningWizardPresenter
	{
		private readonly IDeviceProvisioningWizard wizard;

		private readonly ISimpleDeviceListView pendingDeviceListView;
		private readonly IPresenter pendingDevicesPresenter;
		private readonly ISimplePolicyListView policiesListView;
		private readonly IPresenter policiesPresenter;
		private readonly IListSelectionPresenter<VolumeWithCvdCount> volumeListSelectionPresenter;
		private readonly IManagementApi managementApi;

		/// <summary>
		/// Set by ListTransitioning. While it is true, ListSelectionChanged returns at once, so a
		/// list that is still loading cannot overwrite the Loading status of its page.
		/// </summary>
		private bool wizardTransitioning;
        /// <summary>
        /// Cleared only by the Containers setter. It chooses where GetSelectedDevicesSoFar reads
        /// devices from and whether the summary shows a volume line.
        /// </summary>
        private bool nonContextMenuInitiatedWizard = true;

		protected ISimpleBIListView baseImageListView;
		protected IPresenter baseImageListPresenter;
		private readonly ILicenseKeyPresenter licenseKeyPresenter;
		/// <summary>
		/// Stays false until InitAppLayerSelectionPage first runs. Until then GetAddedAppLayersIds
		/// returns an empty list instead of reading the control.
		/// </summary>
		private bool appLayersInitialized;
		private readonly IFileServices fileServices;
		protected IMachineNamePresenter machineNamePresenter;
		private readonly IValidationPagePresenter validationPresenter;
		protected readonly IValidationPageSupport validationPageSupport;

		/// <summary>
		/// Null unless Containers was assigned. GetSelectedDeviceIds tests this field for null
		/// rather than testing the flag.
		/// </summary>
		private IList<ContainerInfo> containers;

		public DeviceProvisioningWizardPresenter(String serverIp, IManagementSnapin snapin,
			IDeviceProvisioningWizard wizard,  IManagementApi managementApi, IMachineNamePresenter machineNamePresenter, IFileServices fileServices)
			: base(serverIp, snapin, wizard)
		{
			this.wizard = wizard;
		    this.managementApi = managementApi;
			this.machineNamePresenter = machineNamePresenter;
			wizard.PreviewPage += PreviewPage;
			wizard.Init();
			this.fileServices = fileServices;

			// The out argument fills pendingDevicesPresenter. The cast on the next line applies
			// the disconnected-device filter to that presenter.
			pendingDeviceListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePendingDeviceListView, ISimpleDeviceListView, ContainerInfo>(wizard.PendingListViewControl,
				out pendingDevicesPresenter, Snapin, serverIp);
			((ISimpleDeviceListPresenter) pendingDevicesPresenter).SetApplicationFilter(GetContainerFilter());
			pendingDevicesPresenter.Transitioning += OnPendingDevicesListPresenterTransitioning;
			pendingDeviceListView.SelectionChanged += OnPendingDeviceListViewSelectionChanged;

			policiesListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePolicyListView, ISimplePolicyListView, PolicyInfo>(wizard.PolicyListViewControl,
				out policiesPresenter, Snapin, serverIp);
			policiesPresenter.Transitioning += OnPoliciesListPresenterTransitioning;
			policiesListView.SelectionChanged += OnPoliciesListViewSelectionChanged;

			// Commit and the summary read SelectedObject from this presenter. When it is null,
			// commit passes -1 and the summary shows Automatic.
			volumeListSelectionPresenter = ClientEnvironment.CreateVolumeListSelectionPresenter(snapin, serverIp, wizard.VolumeSelectionControl);
			volumeListSelectionPresenter.Transitioning += OnVolumeListPresenterTransitioning;
			volumeListSelectionPresenter.SelectionChanged += OnVolumeListViewListSelectionChanged;

			// Must run before the SelectionChanged subscription two lines down, because it is what
			// assigns baseImageListView.
			InitBiListView();
			wizard.ShowingBiSelectionPage += InitBiSelectionPage;
			baseImageListView.SelectionChanged += BaseImageListViewSelectionChanged;

			wizard.AppLayerSelectionControl.PaneValuesChanged += OnAppLayerSelectionChanged;
			wizard.AppLayerSelectionControl.SelectionChanged += ShowAppLayersInfo;
			wizard.AppLayerSelectionControl.ExportProgramFilesDiffClick += WizardAppLayersExportProgramFilesDiffClick;
			wizard.ShowingAppLayerSelectionPage += InitAppLayerSelectionPage;

			licenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIp, managementApi, snapin,
				wizard.LicenseKeyControl, null);
			licenseKeyPresenter.SetMode(true, false);

			// The control is attached before the validity callback is subscribed.
			// InitMachineNamePage later fills in names for the selected devices.
			machineNamePresenter.SetControl(wizard.MachineNameControl);
			machineNamePresenter.ValidateMachineNamePage += ValidateMachineNamePage;
			wizard.SelectingMachineNamePage += InitMachineNamePage;

			validationPresenter = ClientEnvironment.CreateValidationPagePresenter(Snapin, serverIp,
				wizard.AssignValidationPage, wizard.AssignValidationControl);
			// The support object keeps validation results and AllDeviceIds.
			// InitAssignmentValidationPage, the summary and CommitWizard all read them, so
			// anything that calls Clear forces a new validation.
			validationPageSupport = ClientEnvironment.CreateValidationPageSupport(serverIp, snapin, managementApi,
				validationPresenter);
			wizard.SelectingBiAssignmentValidationPage += InitAssignmentValidationPage;

			wizard.ShowingSummaryPage += InitSummaryPage;

			// OnClose reverses these subscriptions and detaches itself last.
			wizard.Closing += OnClose;
		}

		/// <summary>
		/// Disconnected devices are left out of the pending list, so they cannot be provisioned from
		/// this wizard.
		/// </summary>
		private static FilterExpression GetContainerFilter()
		{
		    // Hide disconnected container
		    FilterExpression containerFilter = FilterExpressions.Nor(
		        new FilterDescription(ElementProperties.CONTAINER_CONNECTION_STATE, QueryFilterOperator.Eq,
		            (int) ContainerState.Disconnected)
		        );

		    return containerFilter;
		}

		/// <summary>
		/// Returns the pending list selection unless Containers was set, in which case it returns
		/// the supplied list.
		/// </summary>
		private IList<ContainerInfo> GetSelectedDevicesSoFar()
		{
		    if (nonContextMenuInitiatedWizard)
		    {
		        return pendingDeviceListView.GetSelectedDomainObjects();
		    }
		    return containers;
		}

		#region Private methods

	    /// <summary>
	    /// Provisions exactly the devices that were validated, taken from AllDeviceIds, not the
	    /// current list selection. GetSelectedBi and GetSelectedPolicyId index element 0, so both
	    /// need a selection.
	    /// </summary>
	    protected override void CommitWizard()
		{
			ImageIdentifier selectedBi = GetSelectedBi();
			DomainInfo domainInfo = GetDomainInfo();
			IList<ImageIdentifier> appLayers = GetAddedAppLayersIds();
			PolicyIdentifier uploadPolicyId = GetSelectedPolicyId();
			IList<ContainerId> deviceIds = validationPageSupport.AllDeviceIds;
			VolumeWithCvdCount volume = volumeListSelectionPresenter.SelectedObject;
		    List<ContainerId> okList;
            List<ContainerId> blocked; 
            GetAssignmentDeviceLists(deviceIds, out okList, out blocked);
			// The lambda captures values read beforehand. On success and on failure alike the
			// wizard closes and OnAfterWizard runs; a failure also goes to HandleKnownException.
			ASyncInvoke(InProgressAction(
                    () => PerformDeviceProvisioning(okList, blocked, selectedBi, appLayers, uploadPolicyId, domainInfo,
                        volume != null ? volume.Id : -1), ManagementStrings.DeviceProvisioning()),
                        () => 
				{
					wizard.Close();
					OnAfterWizard();
				}
					,delegate(Exception e)
				{
					wizard.Close();
					OnAfterWizard();
					HandleKnownException(e);
				});
		}

        protected TaskInfo PerformDeviceProvisioning(IList<ContainerId> ids, List<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId)
		{
            return managementApi.DeviceProvisioning(ids, blocked, biIdentifier, appLayers, policyIdentifier, domainInfo, volumeId, false);
		}

		private void OnPendingDeviceListViewSelectionChanged(IListView<ContainerInfo> pendingListView)
		{
			ListSelectionChanged(wizard.GetPage<IPendingSelectionPage>());
		}

		/// <summary>
		/// Write-only switch to a caller-supplied device set. The pending selection page is
		/// disabled and the volume page is enabled.
		/// </summary>
		public IList<ContainerInfo> Containers
		{
			set
			{
				nonContextMenuInitiatedWizard = false;
				containers = value;
				wizard.SetPageEnabled<IPendingSelectionPage>(false);
				wizard.SetPageEnabled<IVolumeSelectionPage>(true);

			}
		}

		/// <summary>
		/// Manage the view pending list and policy list selection. Used when there is only 1 element in the list or 
		/// when the user selects / unselects pending or policy elements.
		/// </summary>
		private void ListSelectionChanged(IWizardPage page)
		{
			if (wizardTransitioning)
			{
				return;
			}

			// The partial-identifier message is updated before the page status is set from the
			// current selection.
			if (page.Is<IPendingSelectionPage>())
			{
				VerifyNoPartialDeviceIdentifier();
				SelectionChangedListPage(page, pendingDeviceListView, DefaultDescription(page));
			}
			else if (page.Is<IUploadPolicySelectionPage>())
			{
                SelectionChangedListPage(page, policiesListView, ManagementStrings.PleaseSelectACvdPolicy());
			}
			else if (page.Is<IVolumeSelectionPage>())
			{
				VolumeSelectionChanged(page);
			}
			else
			{
				// Other pages are marked OK; DefaultDescription returns an empty string for them.
				wizard.ValidatePage(WizardStatus.OK, page, DefaultDescription(page));
			}
		}

		/// <summary>
		/// Counts selected devices that lack either a BIOS or a GUID value. For example, 3 selected
		/// with one missing its GUID gives a message for 1, and 0 sets the message to an empty
		/// string. Only the message changes, never the page status.
		/// </summary>
		private void VerifyNoPartialDeviceIdentifier()
		{
			IEnumerable<ContainerInfo> selectedDeviceInfos = pendingDeviceListView.GetSelectedDomainObjects();
			int partialDevices = selectedDeviceInfos.Count(containerInfo => string.IsNullOrEmpty(containerInfo.MachineBIOS) ||
				string.IsNullOrEmpty(containerInfo.MachineGUID));
			wizard.PendingListViewErrorMessage = partialDevices == 0 ? "" : ManagementStrings.XofSelectedDevicesHasPartialIdentifier_ForWizard(partialDevices);
		}

		private void OnClose(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Close the presenters
			pendingDevicesPresenter.Close();
			policiesPresenter.Close();
			volumeListSelectionPresenter.Close();

			// Unsubscribe all events
			pendingDeviceListView.SelectionChanged -= OnPendingDeviceListViewSelectionChanged;
			wizard.PreviewPage -= PreviewPage;
			pendingDevicesPresenter.Transitioning -= OnPendingDevicesListPresenterTransitioning;
			policiesPresenter.Transitioning -= OnPoliciesListPresenterTransitioning;
			policiesListView.SelectionChanged -= OnPoliciesListViewSelectionChanged;
			volumeListSelectionPresenter.Transitioning -= OnVolumeListPresenterTransitioning;
			volumeListSelectionPresenter.SelectionChanged -= OnVolumeListViewListSelectionChanged;

			wizard.AppLayerSelectionControl.PaneValuesChanged -= OnAppLayerSelectionChanged;
			wizard.AppLayerSelectionControl.SelectionChanged -= ShowAppLayersInfo;
			wizard.AppLayerSelectionControl.ExportProgramFilesDiffClick -= WizardAppLayersExportProgramFilesDiffClick;
			wizard.ShowingAppLayerSelectionPage -= InitAppLayerSelectionPage;

			// BI
			baseImageListView.SelectionChanged -= BaseImageListViewSelectionChanged;
			baseImageListPresenter.Close();

			// Machine Name
			machineNamePresenter.ValidateMachineNamePage -= ValidateMachineNamePage;
			wizard.SelectingMachineNamePage -= InitMachineNamePage;
			machineNamePresenter.Close();

			// Validation Page
			wizard.SelectingBiAssignmentValidationPage -= InitAssignmentValidationPage;

			// Summary page
			wizard.ShowingSummaryPage -= InitSummaryPage;

			wizard.Closing -= OnClose;
		}

		/// <summary>
		/// The diff button is shown and enabled only when at least one layer has been added. Any
		/// change clears the validation results, which depend on the layer set.
		/// </summary>
		private void OnAppLayerSelectionChanged()
		{
			bool hasApplayers = GetAddedAppLayersIds().Any();
			wizard.AppLayerSelectionControl.ShowProgramFilesDiffButton(hasApplayers);
			wizard.AppLayerSelectionControl.ProgramFilesDiffButtonEnable = hasApplayers;

			ResetValidationPage();
		}

        private void ResetValidationPage()
        {
            validationPageSupport.Clear();
        }

		/// <summary>
		/// Uses the current device selection, the selected base image and the added layers. The
		/// returned bytes are opened as an HTML file.
		/// </summary>
		private void WizardAppLayersExportProgramFilesDiffClick()
		{
			IList<ContainerId> deviceIds = GetIds(GetSelectedDevicesSoFar());
			ImageIdentifier biIdentifier = GetSelectedBi();
			IList<ImageIdentifier> addedAppLayers = GetAddedAppLayersIds();

			ASyncInvoke(() => managementApi.ProgramFileDeviceDiff(biIdentifier, addedAppLayers, null, deviceIds),
				delegate(byte[] data)
				{
					fileServices.OpenHtmlFile(data);
				}
			);
		}

		/// <summary>
		/// Only the policy, pending and assignment validation pages are prepared here. The
		/// validation page is also prepared through SelectingBiAssignmentValidationPage.
		/// </summary>
		private void PreviewPage(IWizardPage page)
		{
			if (page.Is<IUploadPolicySelectionPage>())
			{
				InitPolicyPage(page);
			}
			else if (page.Is<IPendingSelectionPage>())
			{
				InitPendingPage(page);
			}
			else if (page.Is<IAssignmentValidationPage>())
			{
				InitAssignmentValidationPage();
			}
		}

		private void InitPendingPage(IWizardPage page)
		{
			InitListPage(page, pendingDeviceListView, DefaultDescription(page));
		}

		private void InitPolicyPage(IWizardPage page)
		{
			InitListPage(page, policiesListView, DefaultDescription(page));
		}

		private void OnPendingDevicesListPresenterTransitioning(bool transitioning)
		{
			ListTransitioning(transitioning, wizard.GetPage<IPendingSelectionPage>());
		}

		private void OnPoliciesListPresenterTransitioning(bool transitioning)
		{
			ListTransitioning(transitioning, wizard.GetPage<IUploadPolicySelectionPage>());
		}

		private void OnVolumeListPresenterTransitioning(bool transitioning)
		{
			ListTransitioning(transitioning, wizard.GetPage<IVolumeSelectionPage>());
		}

		private void OnPoliciesListViewSelectionChanged(IListView<PolicyInfo> policyListView)
		{
			ListSelectionChanged(wizard.GetPage<IUploadPolicySelectionPage>());
		}

		/// <summary>
		/// One flag is shared by all three lists. When loading finishes the page goes back to OK,
		/// and ListSelectionChanged then runs again so the status matches the current selection.
		/// </summary>
		private void ListTransitioning(bool transitioning, IWizardPage page)
		{
            wizardTransitioning = transitioning;
			wizard.ValidatePage(transitioning ? WizardStatus.Loading : WizardStatus.OK, page,
				DefaultDescription(page));
			if (!transitioning)
			{
				ListSelectionChanged(page);
			}
		}

		/// <summary>
		/// Returns an empty string for any page other than policy, pending or volume.
		/// </summary>
		private static String DefaultDescription(IWizardPage page)
		{
			if (page.Is<IUploadPolicySelectionPage>())
			{
                return ManagementStrings.PleaseSelectACvdPolicy();
			}
			if (page.Is<IPendingSelectionPage>())
			{
                return ManagementStrings.PleaseSelectForProvisioning();
			}

			if (page.Is<IVolumeSelectionPage>())
			{
				return ManagementStrings.PleaseSelectAVolume();
			}
			return "";
		}

		// App Layer selection page
		private void
			InitAppLayerSelectionPage()
		{
			IList<BaseImageInfo> selectedBaseImages = baseImageListView.GetSelectedDomainObjects();
			int currentOsVersion = selectedBaseImages[0].OsVersion;

			if (currentOsFilter != currentOsVersion || !appLayersInitialized)
			{
				IList<BaseImageInfo> filteredBaseImages =
					new List<BaseImageInfo>(managementApi.GetAllEligibleAppLayers().Where(x => x.OsVersion == currentOsVersion));
				// Sets the local assigned-count field to 0 on every fetched layer before the list
				// is displayed.
				SetLocallyAssignedBiValues(filteredBaseImages);

				// Starts with no added layers, and the diff button stays hidden until
				// OnAppLayerSelectionChanged finds one.
				wizard.AppLayerSelectionControl.Init(filteredBaseImages, new List<BaseImageInfo>());
				wizard.AppLayerSelectionControl.ShowProgramFilesDiffButton(false);

				currentOsFilter = currentOsVersion;
				appLayersInitialized = true;
			}
		}

		private void SetLocallyAssignedBiValues(IEnumerable<BaseImageInfo> allAppLayers)
		{
			foreach (BaseImageInfo info in allAppLayers)
			{
				info.NumOfLocalAssignedCvdsField = 0;
			}
		}

		private static IList<OSVersion> GetDisallowedBiOses(OSVersion version)
		{
			return ClientEnvironment.OsFlowUtils.GetDisallowedAppliedOsForDevice(OsFlow.DeviceProvisioning, version);
		}

		/// <summary>
		/// For each selected device, looks up the OSes disallowed for that device's OS, merges the
		/// results and removes duplicates.
		/// </summary>
		private IList<OSVersion> GetDisallowedOSesBySelectedDevices()
		{
			return GetSelectedDevicesSoFar().Select(device => (OSVersion) device.OsVersion).SelectMany(GetDisallowedBiOses).Distinct().ToList();
		}

		/// <summary>
		/// A subset test, not equality: it is true when every element of first is also in second.
		/// For example, first {A} and second {A, B} gives true. Intersect removes duplicates, and
		/// first is already distinct, so the counts compare correctly.
		/// </summary>
		private bool CompareOSVersionList(IList<OSVersion> first, IList<OSVersion> second)
		{
			return first.Intersect(second).Count() == first.Count();
		}

	    /// <summary>
	    /// The disallowed-OS list that the base image filter was last built from.
	    /// </summary>
	    private IList<OSVersion> currentOSList;
		/// <summary>
		/// The OS of the base image that the app layers were last loaded for. It starts at 0.
		/// </summary>
		private int currentOsFilter;

	    // BI selection page

		private void InitBiSelectionPage()
		{
			IList<OSVersion> disallowedOSes = GetDisallowedOSesBySelectedDevices();

		    if (baseImageListView.GetSelectedDomainObjects().Count > 0 && CompareOSVersionList(disallowedOSes, currentOSList))
		    {
		        return;
		    }
		    currentOSList = disallowedOSes;

		    if (disallowedOSes.Count() < BaseWizardPresenter.PossibleOsCount)
			{
			    FilterExpression filterExpression = FilterExpressions.And(
			        FilterHelper.GetFiltersForOses(ElementProperties.BASE_IMAGE_MACHINE_OS_VERSION, QueryFilterOperator.Neq,
			                                       disallowedOSes.Distinct().ToList()));
			    FiltersControlRows filter = FilterHelper.GetFiltersControlRows(filterExpression);

				((SimpleBiListPresenter) baseImageListPresenter).UserFilter = filter;
				baseImageListView.InitFilterControl(filter);
				baseImageListPresenter.RebuildView();
			}

			// Runs on every showing that gets past the early return; the view was created without
			// being shown.
			baseImageListView.OnShow();
		}

		/// <summary>
		/// The view is created without being shown and is restricted to base layers;
		/// InitBiSelectionPage shows it later.
		/// </summary>
		private void InitBiListView()
		{
			baseImageListView = ClientEnvironment.InitSubviewStrategy().InitSubViewNoShow<SimpleBiListView, ISimpleBIListView, BaseImageInfo>(wizard.BiListViewControl,
				out baseImageListPresenter, Snapin, serverIP);
			((ISimpleBiListPresenter) baseImageListPresenter).SetLayerType(LayerType.Base);
		}

		/// <summary>
		/// Every change of base image clears the validation results. Next is enabled only while a
		/// base image is selected, and the properties shown are those of the first selection.
		/// </summary>
		private void BaseImageListViewSelectionChanged(IListView<BaseImageInfo> source)
		{
		    ClearValidationsList();

			IWizardPage selectBiPage = wizard.GetPage<IBISelectionPage>();
			IList<BaseImageInfo> selectedInfo = baseImageListView.GetSelectedDomainObjects();
			if (selectedInfo.Count > 0)
			{
				selectBiPage.NextButtonEnabled = true;
				ShowBiInfo(selectedInfo[0]);
			}
			else
			{
				selectBiPage.NextButtonEnabled = false;
				ShowBiInfo(null);
			}
		}


		/// <summary>
		/// The inventory and license keys are fetched in the background only when info is not null;
		/// for null both stay null and the control is cleared. On failure the control gets a null
		/// inventory and null keys. The loading indicator is switched off on both paths.
		/// </summary>
		private void ShowBiInfo(BaseImageInfo info)
		{
			wizard.BaseImagePropertiesLoadingVisible = true;
			MachineInventory inventory = null;
			IList<LicenseKey> licenseKeys = null;
			ASyncInvoke(() =>
			{
				if (info != null)
				{
					inventory = managementApi.GetBIMachineInventory(info.BiIdentifier);
					licenseKeys = managementApi.GetBILicenseKeys(info.BiIdentifier);
				}
			},
			() =>
			{
				wizard.SetBiPropertiesControlDetails(info, inventory);
				licenseKeyPresenter.SetLicenseKeys(licenseKeys);
				wizard.BaseImagePropertiesLoadingVisible = false;
			},
			delegate(Exception exception)
			{
				wizard.SetBiPropertiesControlDetails(info, null);
				licenseKeyPresenter.SetLicenseKeys(null);
				wizard.BaseImagePropertiesLoadingVisible = false;
			});
		}

		/// <summary>
		/// Same flow as ShowBiInfo, but it fills the app layer properties. The license key
		/// presenter is shared, so it shows the keys of whichever item loaded last.
		/// </summary>
		private void ShowAppLayersInfo(BaseImageInfo info)
		{
			wizard.AppLayerPropertiesLoadingVisible = true;
			MachineInventory inventory = null;
			IList<LicenseKey> licenseKeys = null;
			ASyncInvoke(() =>
			{
				if (info != null)
				{
					inventory = managementApi.GetBIMachineInventory(info.BiIdentifier);
					licenseKeys = managementApi.GetBILicenseKeys(info.BiIdentifier);
				}
			},
			() =>
			{
				wizard.SetAppLayerPropertiesControlDetails(info, inventory);
				licenseKeyPresenter.SetLicenseKeys(licenseKeys);
				wizard.AppLayerPropertiesLoadingVisible = false;
			},
			delegate(Exception exception)
			{
				wizard.SetAppLayerPropertiesControlDetails(info, null);
				licenseKeyPresenter.SetLicenseKeys(null);
				wizard.AppLayerPropertiesLoadingVisible = false;
			});
		}

		// Machine Name selection page

		private void ValidateMachineNamePage(bool valid)
		{
			WizardStatus pageStatus = valid ? WizardStatus.OK : WizardStatus.Error;
			IWizardPage machineNamePage = wizard.GetPage<IMachineNamePage>();
			wizard.ValidatePage(pageStatus, machineNamePage, ManagementStrings.SelectMachineName());
			ClearValidationsList();
		}

		/// <summary>
		/// The page starts as Error until the presenter reports the names are valid. Names are
		/// filled in only when a policy is selected.
		/// </summary>
		private void InitMachineNamePage()
		{
			IWizardPage machineNamePage = wizard.GetPage<IMachineNamePage>();
			wizard.ValidatePage(WizardStatus.Error, machineNamePage, ManagementStrings.SelectMachineName());

			if (policiesListView.GetSelectedDomainObjects().Count == 0)
			{
				return;
			}

			machineNamePresenter.InitNamesForProvisioning(GetSelectedDevicesSoFar());
		}

		// Validation page

		private void InitAssignmentValidationPage()
		{
			// Validate receives a callback that runs the server-side provisioning validation on
			// these selections.
			List<ContainerId> selectedDeviceIds = GetSelectedDeviceIds();
			ImageIdentifier targetBase = GetSelectedBi();
			DomainInfo domainInfo = GetDomainInfo();
            IList<ImageIdentifier> appLayers = GetAddedAppLayersIds();

            validationPageSupport.Validate(selectedDeviceIds, targetBase, appLayers, domainInfo,
                (sd, bi, als, di) => managementApi.ValidateDeviceProvisioning(sd, bi, appLayers, di));
		}

        protected void ClearValidationsList()
        {
            validationPageSupport.Clear();
        }

		/// <summary>
		/// A non-null supplied container list takes priority over the pending list selection.
		/// </summary>
		private List<ContainerId> GetSelectedDeviceIds()
		{
		    if (containers != null)
		    {
		        return GetIds(containers);
		    }
            return GetIds(pendingDeviceListView.GetSelectedDomainObjects());
		}

		private PolicyIdentifier GetSelectedPolicyId()
		{
			// Indexes element 0 and so needs at least one selected policy.
			return policiesListView.GetSelectedDomainObjects()[0].PolicyIdentifier;
		}

		private ImageIdentifier GetSelectedBi()
		{
			return baseImageListView.GetSelectedDomainObjects()[0].BiIdentifier;
		}

		private IList<ImageIdentifier> GetAddedAppLayersIds()
		{
			if (!appLayersInitialized)
			{
				return new List<ImageIdentifier>();
			}
			// Maps the added layers to their identifiers.
			return wizard.AppLayerSelectionControl.AddedApps.Select(info => info.BiIdentifier).ToList();
		}

		private DomainInfo GetDomainInfo()
		{
			return machineNamePresenter.GetDomainInfo();
		}

		// Summary page

		private void InitSummaryPage()
		{
			BaseImageInfo selectedBaseImage = baseImageListView.GetSelectedDomainObjects()[0];

			String summaryBiText = "'" + selectedBaseImage.Name + "' (ID: " + selectedBaseImage.BiIdentifier.ID + ", Version: " +
				selectedBaseImage.BiIdentifier.Version + ")";

            IList<ContainerId> deviceIds = validationPageSupport.AllDeviceIds;
            List<ContainerId> okList, blocked;
            GetAssignmentDeviceLists(deviceIds, out okList, out blocked);

		    var numberOfDevices = okList.Count == 1 ? " 1 Device" : okList.Count + " Devices";

			String summaryText = ManagementStrings.YouAreAboutToDoDeviceProvisioning(summaryBiText, numberOfDevices);
			if (!nonContextMenuInitiatedWizard)
			{
				summaryText += SummaryPageVolume();
			}
			wizard.Summary = summaryText;
		}

		/// <summary>
		/// Adds two blank lines and the volume label, followed by the shortened volume name or
		/// Automatic when no volume is selected. Automatic corresponds to the -1 that commit sends.
		/// </summary>
		private String SummaryPageVolume()
		{
			VolumeWithCvdCount volume = volumeListSelectionPresenter.SelectedObject;
			if (volume != null)
			{
                return Environment.NewLine + Environment.NewLine + ManagementStrings.VolumeWithColon() + ShortenString(volume.Name);
			}
            return Environment.NewLine + Environment.NewLine + ManagementStrings.VolumeWithColon() + ManagementStrings.Automatic();
		}

        /// <summary>
        /// Starts from every validated device and moves each one whose validation result has neither
        /// passed nor been forced into the blocked list. Results whose ElementId matches no selected device are
        /// still added to blocked, and Remove on okList just does nothing for them.
        /// </summary>
        private void GetAssignmentDeviceLists(IEnumerable<ContainerId> selectedDeviceIds, out List<ContainerId> okList,
            out List<ContainerId> blockedList)
        {
            // Starts as a copy, so the caller's sequence is not changed.
            okList = new List<ContainerId>(selectedDeviceIds);
            blockedList = new List<ContainerId>();

            foreach (AssignmentCompatibilityValidationResult result in validationPageSupport.ValidationResult)
            {
                if (result.Status != AssignmentCompatibilityValidationResult.ValidationCode.Passed && result.Status != AssignmentCompatibilityValidationResult.ValidationCode.Ignored)
                {
                    blockedList.Add(new ContainerId(result.ElementId));
                    okList.Remove(new ContainerId(result.ElementId));
                }
            }
        }

        private void OnVolumeListViewListSelectionChanged()
		{
			ListSelectionChanged(wizard.GetPage<IVolumeSelectionPage>());
		}

		private void VolumeSelectionChanged(IWizardPage volumeSelectionPage)
		{
            String volumeMessage = ManagementStrings.PleaseSelectAVolume();
			// The status comes only from IsValidState, and the prompt text is the same for OK and
			// Error.
			WizardStatus volumeStatus = volumeListSelectionPresenter.IsValidState ? WizardStatus.OK : WizardStatus.Error;
			wizard.ValidatePage(volumeStatus, volumeSelectionPage, volumeMessage);
		}

		#endregion
	}
}
