/*
 * Drives a wizard that assigns a pending device (container) to an existing CVD, in
 * device-replacement or hardware-migration mode, optionally keeping, replacing or dropping its
 * base layer and adding or removing app layers. Each constructor builds the shared views and
 * presenters first; it then optionally preselects a container or a CVD and filters the other list
 * down to compatible OS versions. DoPreviewPage sends each page to an Init method that fills the
 * page from the current selections. Selection events keep page status and the Next button in step.
 * Validation and commit calls run through ASyncInvoke on values read from the controls beforehand.
 * DoOnClose detaches every handler that InitPresenters attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    /// <summary>
    /// IWizardPresenter implementation for the 'Rebase' wizard
    /// </summary>
    public class RebaseWizardPresenter : RestoreWizardPresenterBase, IRebaseWizardPresenter
    {
        /// <summary>
        /// Static logger shared by all instances; used here only to trace the base-layer filter
        /// applied in SetBiFilter.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (RebaseWizardPresenter));
        private IMachineNamePresenter machineNamePresenter;
        /// <summary>
        /// Set only by the hardware-migration constructor. When non-null, GetSelectedCvd returns it
        /// instead of reading the CVD list, so the CVD is fixed for the wizard's lifetime.
        /// </summary>
        private readonly ManagementCvdInfo cvd;
        private IRebaseWizard rebaseWizard;
        /// <summary>
        /// List of base layers on the BI selection page. Its selection is read for validation,
        /// commit, summary and the program-files diff.
        /// </summary>
        private ISimpleBIListView baseLayerListView;		
        private ISimpleCVDListView cvdListView;

        /// <summary>
        /// Same presenter as the one behind baseLayerListView, cast to the BI list interface so
        /// InitLayerPage can push filters into it.
        /// </summary>
        private ISimpleBiListPresenter baseImagesListPresenter;
        private IDeviceWakeupAndWaitPresenter deviceWakeupAndWaitPresenter;
        private IPresenter cvdsPresenter;
        /// <summary>
        /// True when the BI page must be rebuilt for the current CVD. Set on init and on every CVD
        /// selection change, and cleared by InitLayerPage once it has rebuilt the page.
        /// </summary>
        private bool resetBiPage;
        /// <summary>
        /// Set true in InitPresenters and cleared after the first app-layer query, so the platform
        /// is queried once per wizard even though the page can be shown many times.
        /// </summary>
        private bool shouldRequeryAppLayers;
        private ILicenseKeyPresenter licenseKeyPresenter;

        // Cannot choose "use current" option if the target device doesn't have any BIs (can only assign B-less) 
        private bool noActualBaseLayer;

        /// <summary>
        /// Opens the HTML result produced by the program-files diff export.
        /// </summary>
        private IFileServices fileServices;

        /// <summary>
        /// No container or CVD is preselected here, so neither list gets an OS filter at
        /// construction; the title follows the mode.
        /// </summary>
        public RebaseWizardPresenter(string serverIp, IManagementSnapin snapin, IRebaseWizard wizard, IManagementApi api, IMachineNamePresenter machineNamePresenter, RebaseWizardMode mode, IFileServices fileServices) :
            base(serverIp, snapin, wizard, api, true, GetTitle(mode), mode)
        {
            CommonInit(snapin, wizard, api, machineNamePresenter, fileServices);
        }

        /// <summary>
        /// Starts from a chosen pending device (container), which the base class holds.
        /// </summary>
        public RebaseWizardPresenter(String serverIp, IManagementSnapin snapin, IRebaseWizard wizard, IManagementApi api, IMachineNamePresenter machineNamePresenter, ContainerInfo container, RebaseWizardMode mode, IFileServices fileServices) :
            base(serverIp, snapin, wizard, container, api, GetTitle(mode), mode)
        {
            CommonInit(snapin, wizard, api, machineNamePresenter, fileServices);
            // Must run after CommonInit, because it uses cvdsPresenter and cvdListView, which
            // InitPresenters creates.
            SetPendingCvdsFilterIfNeeded();
        }		

        /// <summary>
        /// Starts from a fixed CVD and always runs in HW mode with the hardware-migration title.
        /// </summary>
        public RebaseWizardPresenter(String serverIp, IManagementSnapin snapin, IRebaseWizard wizard, IManagementApi api, IMachineNamePresenter machineNamePresenter, ManagementCvdInfo cvd, IFileServices fileServices) :
            base(serverIp, snapin, wizard, api, ManagementStrings.HardwareMigration(), RebaseWizardMode.HW)
        {
            // Assigned before the pending-device filter runs, because
            // SetPendingDevicesFilterIfNeeded reads the CVD through GetSelectedCvd.
            this.cvd = cvd;
            CommonInit(snapin, wizard, api, machineNamePresenter, fileServices);
            SetPendingDevicesFilterIfNeeded();
        }

        /// <summary>
        /// HW gets the hardware-migration title; every other mode gets the device-replacement
        /// title.
        /// </summary>
        private static String GetTitle(RebaseWizardMode mode)
        {
            return mode.Equals(RebaseWizardMode.HW) ? ManagementStrings.HardwareMigration() : ManagementStrings.DeviceReplacement();
        }

        /// <summary>
        /// Shared by all three constructors: wires the views and presenters, then creates the
        /// wake-up presenter that the validation page uses for the selected container.
        /// </summary>
        private void CommonInit(IManagementSnapin snapin, IRebaseWizard wizard, IManagementApi api, IMachineNamePresenter machineNamePresenter, IFileServices fileServices)
        {
            Init(serverIP, wizard, machineNamePresenter, fileServices);
            deviceWakeupAndWaitPresenter = ClientEnvironment.CreateDeviceWakeupAndWaitPresenter(serverIP, snapin, api);
        }

        /// <summary>
        /// Sets resetBiPage so the first visit to the BI page builds it, then creates and wires the
        /// sub-presenters.
        /// </summary>
        private void Init(String ip, IRebaseWizard wiz, IMachineNamePresenter mNamePresenter, IFileServices fileServices)
        {
            this.fileServices = fileServices;
            resetBiPage = true;
            rebaseWizard = wiz;
            machineNamePresenter = mNamePresenter;
            InitPresenters(ip);
        }

        /// <summary>
        /// Runs from the ShowingAppLayerSelectionPage event and from DoPreviewPage, so it is
        /// reached more than once per visit; the flag keeps the query to one.
        /// </summary>
        private void InitAppLayerSelectionPage()
        {
            // Query the platform for application layers upon first showing the application layer selection page
            if (shouldRequeryAppLayers)
            {
                IList<BaseImageInfo> allAvailableAppLayersList = new List<BaseImageInfo>(api.GetAllEligibleAppLayers());
                // Throws if no CVD is selected, because GetSelectedCvd returns null then.
                IList<BaseImageInfo> existingAppLayersList = new List<BaseImageInfo>(api.GetAppLayers(GetSelectedCvd().PvdId));
                foreach (BaseImageInfo info in existingAppLayersList)
                {
                    info.NumOfCvds = 1; // App layers that are applied onto an assigned CVD always contain exactly 1 device
                }
                // Except removes the layers already on the CVD using BaseImageInfo equality, and
                // also drops duplicates. If the platform lists layers A, B, C and the CVD has B,
                // the "available" side gets A and C.
                IList<BaseImageInfo> appLayersList = allAvailableAppLayersList.Except(existingAppLayersList).ToList();
                rebaseWizard.AppLayerSelectionControl.Init(appLayersList, existingAppLayersList);
                shouldRequeryAppLayers = false;
            }

            // Next on this page is always enabled, because adding or removing no app layers is a
            // valid choice.
            if (rebaseWizard.AppLayerSelectionPage != null)
            {
                rebaseWizard.AppLayerSelectionPage.NextButtonEnabled = true;
            }
        }
        /// <summary>
        /// Closes the sub-presenters and detaches each handler in the same groups InitPresenters
        /// attached them, so closed controls no longer call back into this presenter.
        /// </summary>
        protected override void DoOnClose(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            rebaseWizard.CloseAnimations();

            cvdsPresenter.Close();
            baseImagesListPresenter.Close();

            cvdListView.SelectionChanged -= CvdListViewSelectionChanged;
            baseLayerListView.SelectionChanged -= BaseLayerListViewSelectionChanged;
            rebaseWizard.BaseLayerTypeSelectionChanged -= BaseLayerTypeSelectionChanged;

            machineNamePresenter.ValidateMachineNamePage -= ValidateMachineNamePage;
            machineNamePresenter.Close();

            rebaseWizard.ShowingAppLayerSelectionPage -= InitAppLayerSelectionPage;
            rebaseWizard.AppLayerSelectionControl.ExportProgramFilesDiffClick -= ExportProgramFilesDiffClick;
            rebaseWizard.AppLayerSelectionControl.SelectionChanged -= BaseImageListViewSelectionChanged;
            rebaseWizard.AppLayerSelectionControl.Close();
        }

        /// <summary>
        /// Builds the same layer choice the commit would send and asks the server for a
        /// program-files diff of the selected CVD; the result is opened as an HTML file.
        /// </summary>
        private void ExportProgramFilesDiffClick()
        {
            BaseImageInfo baseLayer = GetSelectedBi(baseLayerListView);
            bool leaveCurrentBaseLayer = rebaseWizard.BISelectionOrUseCurrentControl.UseCurrentLayerChecked;
            IList<PvdId> selectedPvdIds = new List<PvdId> { GetSelectedCvd().PvdId };
            IList<ImageIdentifier> addedAppLayers = GetAddedAppLayersIds();
            IList<ImageIdentifier> removedAppLayers = GetRemovedAppLayersIds();
            // A null base-layer ID means "keep the current base layer"; this is sent when the user
            // ticked "use current" or left the base list empty. The collection list is always
            // empty and both trailing flags are false.
            ASyncInvoke(() => api.ProgramFileCVDDiff(baseLayer == null || leaveCurrentBaseLayer ? null : baseLayer.BiIdentifier, addedAppLayers, removedAppLayers, selectedPvdIds, new List<CollectionId>(), false, false),
                        fileServices.OpenHtmlFile);
        }
        private void BaseImageListViewSelectionChanged(BaseImageInfo imageInfo)
        {
            ShowBIInfo(imageInfo);
        }

        /// <summary>
        /// Shows the properties and license keys of the selected app layer. Inventory and keys are
        /// read in the background and applied to the controls afterwards.
        /// </summary>
        private void ShowBIInfo(BaseImageInfo info)
        {
            MachineInventory inventory = null;
            IList<LicenseKey> licenseKeys = null;
            ASyncInvoke(
                () =>
                {
                    // A cleared selection makes no server calls, so both controls receive null
                    // data.
                    if (info != null)
                    {
                        inventory = api.GetBIMachineInventory(info.BiIdentifier);
                        licenseKeys = api.GetBILicenseKeys(info.BiIdentifier);
                    }
                }, 
                () =>
                {
                    rebaseWizard.SetBIPropertiesControlDetails(info, inventory);
					licenseKeyPresenter.SetLicenseKeys(licenseKeys);
                },
                ex =>
                {
                    rebaseWizard.SetBIPropertiesControlDetails(info, null);
					licenseKeyPresenter.SetLicenseKeys(null);
                }
                );
        }

        /// <summary>
        /// Wires the machine-name page, the app-layer control, the license-key control and the two
        /// list sub-views. This has to finish before any constructor code touches cvdListView or
        /// the presenters.
        /// </summary>
        private void InitPresenters(String serverIp)
        {
            
            machineNamePresenter.SetControl(rebaseWizard.MachineNameControl);
            machineNamePresenter.ValidateMachineNamePage += ValidateMachineNamePage;
            rebaseWizard.AppLayerSelectionControl.ShowProgramFilesDiffButton(true);
            rebaseWizard.AppLayerSelectionControl.ProgramFilesDiffButtonEnable = true;
            rebaseWizard.AppLayerSelectionControl.SelectionChanged += BaseImageListViewSelectionChanged;
            rebaseWizard.AppLayerSelectionControl.ExportProgramFilesDiffClick += ExportProgramFilesDiffClick;
            rebaseWizard.ShowingAppLayerSelectionPage += InitAppLayerSelectionPage;
            shouldRequeryAppLayers = true;
            licenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIP, api, snapin, rebaseWizard.LicenseKeyControl, null);
			// Mode flags are passed as given to the license-key presenter; this presenter only
			// feeds it keys through SetLicenseKeys.
			licenseKeyPresenter.SetMode(true, false);

            // cvdsPresenter is returned through the out parameter. SetPendingCvdsFilterIfNeeded
            // and DoOnClose depend on it being set here.
            cvdListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleDataOnlyCvdListView, ISimpleCVDListView, ManagementCvdInfo>(
                rebaseWizard.CvdListViewControl, out cvdsPresenter, Snapin, serverIp);
            IPresenter biListPresenter;
            baseLayerListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleBiListView, ISimpleBIListView, BaseImageInfo>(
                rebaseWizard.BISelectionOrUseCurrentControl.BaseImageListViewControl, out biListPresenter, Snapin, serverIp);
            // The cast assumes the BI sub-view's presenter implements ISimpleBiListPresenter; if
            // it does not, the cast throws here.
            baseImagesListPresenter = (ISimpleBiListPresenter) biListPresenter;
     
            cvdListView.SelectionChanged += CvdListViewSelectionChanged;
            baseLayerListView.SelectionChanged += BaseLayerListViewSelectionChanged;
           
            rebaseWizard.BaseLayerTypeSelectionChanged += BaseLayerTypeSelectionChanged;
        }

        /// <summary>
        /// A change in the selected base layer and a change between use-current, remove and select
        /// both re-check the BI page status.
        /// </summary>
        private void BaseLayerListViewSelectionChanged(IListView<BaseImageInfo> biListView)
        {
            MaintainBaseLayerPageButtons();
        }

        private void BaseLayerTypeSelectionChanged(IWizardPage page)
        {
            MaintainBaseLayerPageButtons();
        }

        /// <summary>
        /// A new CVD can carry a different base layer and OS, so the BI page is marked for rebuild
        /// and the pending-device list is filtered again for the new OS.
        /// </summary>
        private void CvdListViewSelectionChanged(IListView<ManagementCvdInfo> pvdListView)
        {
            resetBiPage = true;
            SetPendingDevicesFilterIfNeeded();
            SelectionChangedListPage(rebaseWizard.GetPage<ICVDSelectionPage>(), cvdListView, GetCvdDesc());
        }

        /// <summary>
        /// Limits pending devices to those whose OS can take the selected CVD's OS in a rebase.
        /// Does nothing when no CVD is selected yet.
        /// </summary>
        private void SetPendingDevicesFilterIfNeeded()
        {
            ManagementCvdInfo selectedCvd = GetSelectedCvd();
            if (selectedCvd == null)
            {
                return;
            }

            // Filter out pending devices that can't take the OS of the selected CVD: 
            IOsFlowUtils osFlowUtils = ClientEnvironment.OsFlowUtils;
            int selectedOsVersion = selectedCvd.OsVersion;
            ISimpleDeviceListPresenter presenter = (ISimpleDeviceListPresenter) pendingDevicesListPresenter;
            // OsVersion is stored as int and cast to OSVersion to ask which device OS versions are
            // disallowed for that applied OS.
            FiltersControlRows filters = FilterOutDeviceOs(osFlowUtils.GetDisallowedDevicesForAppliedOs(OsFlow.Rebase, (OSVersion) selectedOsVersion));
            // The same filter goes to the presenter as its user filter and to the view's filter
            // control, so the shown rows and the filter UI match before RebuildView redraws.
            presenter.UserFilter = filters;
            pendingDeviceListView.InitFilterControl(filters);
            presenter.RebuildView();
        }

        /// <summary>
        /// Mirror of SetPendingDevicesFilterIfNeeded for the container-first flow: only CVDs whose
        /// OS the selected device can take remain listed.
        /// </summary>
        private void SetPendingCvdsFilterIfNeeded()
        {
            ContainerInfo selectedContainer = GetSelectedContainer();
            if (selectedContainer == null)
            {
                return;
            }
            
            // Filter out CVDs whose OS can't be applied to the selected pending device: 
            IOsFlowUtils osFlowUtils = ClientEnvironment.OsFlowUtils; 
            int selectedOsVersion = selectedContainer.OsVersion;
            ISimpleCVDListPresenter presenter = (ISimpleCVDListPresenter) cvdsPresenter; 
            FiltersControlRows filters = FilterOutCvdOs(osFlowUtils.GetDisallowedAppliedOsForDevice(OsFlow.Rebase, (OSVersion) selectedOsVersion));
            presenter.UserFilter = filters;
            cvdListView.InitFilterControl(filters);
            presenter.RebuildView();
        }

        private static FiltersControlRows FilterOutDeviceOs(List<OSVersion> filteredOses)
        {
            return FilterOutOses(ElementProperties.CONTAINER_OS_VERSION, filteredOses);
        }

        private static FiltersControlRows FilterOutCvdOs(List<OSVersion> filteredOses)
        {
            return FilterOutOses(ElementProperties.CVD_OS_VERSION, filteredOses);
        }

        /// <summary>
        /// Turns each disallowed OS into a "property not equal to OS" condition and ANDs them, so
        /// an item is kept only when its OS differs from every disallowed one. For disallowed [X,
        /// Y] the filter reads OS != X AND OS != Y.
        /// </summary>
        private static FiltersControlRows FilterOutOses(ElementProperties filterProperty, List<OSVersion> filteredOses)
        {
            FilterDescription[] filterDescriptions = FilterHelper.GetFiltersForOses(filterProperty, QueryFilterOperator.Neq, filteredOses);
            return FilterHelper.GetFiltersControlRows(FilterExpressions.And(filterDescriptions));
        }

        /// <summary>
        /// Container, CVD and domain info are read from the controls here, before the chosen path
        /// starts its background call.
        /// </summary>
        protected override void CommitWizard()
        {
            ContainerInfo selectedContainer = GetSelectedContainer();
            ManagementCvdInfo selectedCvd = GetSelectedCvd();
            DomainInfo domainInfo = machineNamePresenter.GetDomainInfo();
            // Only BILess uses the BiLessRebase call. Every other option goes through the
            // assign-to-existing path.
            if (ChosenRestoreOption.Equals(RestoreOption.BILess))
            {
                CommitBiLessRebase(selectedContainer, selectedCvd, domainInfo);
            }
            else
            {
                CommitAssignToExisting(selectedContainer, selectedCvd, domainInfo);
            }
        }

        /// <summary>
        /// Runs BiLessRebase in the background with a fixed false flag. The success callback is a
        /// no-op; the final callback shows the go-to-tasks message only when a task came back.
        /// </summary>
        private void CommitBiLessRebase(ContainerInfo selectedContainer, ManagementCvdInfo selectedCvd,
              DomainInfo domainInfo)
        {
            TaskInfo task = null;
            ASyncInvoke(() => { task = api.BiLessRebase(selectedContainer.ContainerId, selectedCvd.PvdId, domainInfo, false); },
                        ActionUtils.DoNothing,
                        HandleKnownException,
                        () =>
                        {
                            if (task != null)
                            {
                                ShowGoToTasksViewMessage(ManagementStrings.Restore());
                            }
                        });
        }

        /// <summary>
        /// Everything BackgroundCommit needs from the UI is read here first: base-layer choice,
        /// use-current flag, restore option and app-layer lists. The background action then works
        /// only from these captured values.
        /// </summary>
        private void CommitAssignToExisting(ContainerInfo selectedContainer, ManagementCvdInfo selectedCvd, DomainInfo domainInfo)
        {
            BaseImageInfo baseLayer = GetSelectedBi(baseLayerListView);
            bool leaveCurrentBaseLayer = rebaseWizard.BISelectionOrUseCurrentControl.UseCurrentLayerChecked;

            TaskInfo task = null;
            var chosenRestoreOption = ChosenRestoreOption;
            var addedApps = GetAddedApps();
            var removedApps = GetRemovedApps();
            ASyncInvoke(
                () =>
                {
                    BackgroundCommit(selectedCvd, leaveCurrentBaseLayer, baseLayer, addedApps, removedApps, selectedContainer, domainInfo, chosenRestoreOption, out task);
                },
                ActionUtils.DoNothing,
                HandleKnownException,
                () =>
                {
                    if (task != null)
                    {
                        ShowGoToTasksViewMessage(ManagementStrings.AssignDevice());
                    }
                });
        }

        /// <summary>
        /// Returns the first selected item, or null when the view reports no selection or a null
        /// list.
        /// </summary>
        private static BaseImageInfo GetSelectedBi(IListView<BaseImageInfo> view)
        {
            IList<BaseImageInfo> items = view.GetSelectedDomainObjects();
            if (items == null || items.Count == 0)
            {
                return null;
            }
            return items[0];
        }

        /// <summary>
        /// Picks the reference-CVD or plain-CVD assign call from selectedCvd.Reference. Apart from
        /// that choice, both calls get the same arguments.
        /// </summary>
        private void BackgroundCommit(ManagementCvdInfo selectedCvd, Boolean leaveCurrentBaseLayer, BaseImageInfo bi, IList<BaseImageInfo> addedApps,
            IList<BaseImageInfo> removedApps, ContainerInfo selectedContainer, DomainInfo domainInfo, RestoreOption option, out TaskInfo task)
        {
            // BILessUOnly ignores any base or app layer choice. It sends a null base layer, empty app
            // lists and a true flag.
            if (option.Equals(RestoreOption.BILessUOnly))
            {
                task = selectedCvd.Reference ?
                    api.AssignContainerToAnExistingReferenceCvd(selectedContainer.ContainerId, selectedCvd.PvdId, null,
                                                      new List<ImageIdentifier>(), new List<ImageIdentifier>(),
                                                      domainInfo, true, allowDecrypted) :
                    api.AssignContainerToAnExistingCvd(selectedContainer.ContainerId, selectedCvd.PvdId, null,
                                                      new List<ImageIdentifier>(), new List<ImageIdentifier>(),
                                                      domainInfo, true, allowDecrypted);
            }
            else
            {
                // A null base-layer ID keeps the CVD's current base layer. Otherwise bi must be
                // non-null, because its identifier is read directly.
                var baseLayerId = leaveCurrentBaseLayer ? null : bi.BiIdentifier;
                // Null app lists become empty ID lists, so the server always receives a list.
                var addedAppLayers = addedApps == null ? new List<ImageIdentifier>() : addedApps.Select(x => x.BiIdentifier).ToList();
                var removedAppLayers = removedApps == null ? new List<ImageIdentifier>() : removedApps.Select(x => x.BiIdentifier).ToList();
                task = selectedCvd.Reference ?
                    api.AssignContainerToAnExistingReferenceCvd(selectedContainer.ContainerId, selectedCvd.PvdId, baseLayerId, addedAppLayers, removedAppLayers, domainInfo, 
                                                                option.Equals(RestoreOption.BILessUOnly), allowDecrypted) :
                    api.AssignContainerToAnExistingCvd(selectedContainer.ContainerId, selectedCvd.PvdId, baseLayerId, addedAppLayers, removedAppLayers, domainInfo, 
                                                                option.Equals(RestoreOption.BILessUOnly), allowDecrypted);

            }
        }

        /// <summary>
        /// A fixed CVD from the hardware-migration constructor takes priority. Otherwise the first
        /// selected row is used, and the result is null when nothing is selected.
        /// </summary>
        private ManagementCvdInfo GetSelectedCvd()
        {
            if (cvd != null)
            {
                return cvd;
            }

            IList<ManagementCvdInfo> items = cvdListView.GetSelectedDomainObjects();
            if (items != null && items.Count > 0)
            {
                return items[0];
            }
            return null;
        }

        /// <summary>
        /// With no CVD chosen yet the page is allowed. Once one is chosen, the page is allowed only
        /// when its OS supports a base image.
        /// </summary>
        protected override Boolean IsBiSelectionPageAllowed()
        {
            var selectedCvd = GetSelectedCvd();

            return selectedCvd == null || OsVersionUtils.SupportsBaseImage((OSVersion) selectedCvd.OsVersion);            
        }

        /// <summary>
        /// Only HW mode gets the hardware-migration text; DR and any other mode get the
        /// device-replacement text.
        /// </summary>
        private String GetCvdDesc()
        {
            return rebaseWizardMode != RebaseWizardMode.HW ?
                ManagementStrings.PleaseSelectACvdToDR() : 
                ManagementStrings.PleaseSelectACvdToHW();
        }

        protected override String GetPendingDesc()
        {
            return rebaseWizardMode != RebaseWizardMode.HW ?
                ManagementStrings.PleaseSelectADeviceDRNewDevice() :
                ManagementStrings.PleaseSelectADeviceHW();
        }

        protected override string GetValidationDesc()
        {
            return ManagementStrings.ValidationPageDescRebase();
        }

        /// <summary>
        /// Re-checks the base-layer page against its own control, list and page, with the "select a
        /// base layer" message.
        /// </summary>
        private void MaintainBaseLayerPageButtons()
        {
           MaintainLayerPageButtons(rebaseWizard.BISelectionOrUseCurrentControl, baseLayerListView,
                    rebaseWizard.GetPage<IBISelectionPage>(), ManagementStrings.PleaseSelectABaseLayer());            
        }

        private void MaintainLayerPageButtons(IBISelectionOrUseCurrentControl layerSelectionControl,
            ISimpleBIListView listView, IWizardPage page, String message)
        {
            // The warning shows when the CVD has no base layer and the user has not chosen to keep
            // the current one.
            layerSelectionControl.WarningTextEnabled = noActualBaseLayer && !layerSelectionControl.UseCurrentLayerChecked;
            IList<BaseImageInfo> biInfos = listView.GetSelectedDomainObjects();
            var baseImageReady = biInfos != null && biInfos.Count > 0 && biInfos[0] != null;
            // The page is OK when the user keeps the current layer, removes it, or has a non-null
            // layer selected. With none of these (for example select-from-list with an empty
            // selection) it is Error and the message is shown.
            WizardStatus wizStatus = layerSelectionControl.UseCurrentLayerChecked || layerSelectionControl.RemoveLayerChecked || baseImageReady ? WizardStatus.OK : WizardStatus.Error;            
            // The app-layer page is disabled only when "use current" is ticked and the CVD has no
            // actual base layer.
            rebaseWizard.SetPageEnabled<ILayerSelectionPage>(!layerSelectionControl.UseCurrentLayerChecked ||
                !noActualBaseLayer); // selected CVD has no base layer to maintain
            rebaseWizard.ValidatePage(wizStatus, page, message);
        }

        /// <summary>
        /// Runs page setup before each page appears. Pages not listed here get no extra setup.
        /// </summary>
        protected override void DoPreviewPage(IWizardPage page)
        {
            if (page.Is<ICVDSelectionPage>())
            {
                InitCvdPage(page);
            }
            else if (page.Is<IRestoreOptionsPage>())
            {
                InitRestoreOptionsPage(page);
            }
            else if (page.Is<IBISelectionPage>())
            {
                InitBIPage();
            }
            else if (page.Is<ILayerSelectionPage>())
            {
                InitAppLayerSelectionPage();
            }
            else if (page.Is<IMachineNamePage>())
            {
                InitMachineNamePage(page);
            }
            else if (page.Is<IAssignmentValidationPage>())
            {
                InitAssignmentValidationPage();
            }
            else if (page.Is<ISummaryPage>())
            {
                InitSummaryPage();
            }
        }

        /// <summary>
        /// Starts validation for the chosen option. The page shows Loading and an empty result list
        /// until the background call hands its result to SetAssignmentValidationPageValues.
        /// </summary>
        protected override void InitAssignmentValidationPage()
        {
            IWizardPage page = wizard.GetPage<IAssignmentValidationPage>();
            var selectedContainer = GetSelectedContainer();
            if (selectedContainer != null)
            {
                // Points the wake-up presenter at the chosen device, so a later Refresh wakes the
                // right machine.
                deviceWakeupAndWaitPresenter.SetContainerId(selectedContainer.ContainerId);
            }

            wizard.ValidatePage(WizardStatus.Loading, page,
                                                GetValidationDesc());
            wizard.RestoreValidationControl.Clear();
            ManagementCvdInfo selectedCvd = GetSelectedCvd();
            BaseImageInfo bi = GetSelectedBi(baseLayerListView);
            var leaveCurrBI = rebaseWizard.BISelectionOrUseCurrentControl.UseCurrentLayerChecked;
            var restoreOption = ChosenRestoreOption;
            DomainInfo domainInfo = machineNamePresenter.GetDomainInfo();

            // Only the two BI-less options offer Refresh, which wakes the device and validates
            // again.
            if (ChosenRestoreOption.Equals(RestoreOption.BILess) || ChosenRestoreOption.Equals(RestoreOption.BILessUOnly))
            {
                wizard.RestoreValidationControl.EnableRefresh();
            }

            // App-layer choices count only once the app-layer control has been initialized;
            // otherwise both ID lists are empty.
            var addedApps = rebaseWizard.AppLayerSelectionControl.IsInit() ? GetAddedApps() : null;
            var removedApps = rebaseWizard.AppLayerSelectionControl.IsInit() ? GetRemovedApps() : null;
            var addedLayerIds = addedApps != null ? addedApps.Select(x => x.BiIdentifier).ToList() : new List<ImageIdentifier>();
            var removedLayerIds = removedApps != null ? removedApps.Select(x => x.BiIdentifier).ToList() : new List<ImageIdentifier>();
            ASyncInvoke(() =>
            {
                // Computed before the option checks, so bi is dereferenced whenever "use current"
                // is unticked, even for options that ignore it.
                var baseImageId = leaveCurrBI ? null : bi.BiIdentifier;
                // BILess and CrossOsRevert have their own validation calls. Any other
                // option falls through to the U-only validation.
                if (restoreOption.Equals(RestoreOption.BILess))
                {
                    return api.ValidateBiLessRebase(selectedContainer.ContainerId, selectedCvd.PvdId, domainInfo);
                }
                if(restoreOption.Equals(RestoreOption.CrossOsRevert))
                {
                    return api.ValidateRebase(selectedContainer.ContainerId, selectedCvd.PvdId, baseImageId, addedLayerIds, removedLayerIds, domainInfo);
                }
                return api.ValidateBiLessRebaseUOnly(selectedContainer.ContainerId, selectedCvd.PvdId, domainInfo);
            },
            res => SetAssignmentValidationPageValues(res, page));
        }

        /// <summary>
        /// Wakes the selected device through the wake-and-wait presenter, then re-runs the whole
        /// validation with the current selections.
        /// </summary>
        protected override void OnRefreshClicked()
        {
            deviceWakeupAndWaitPresenter.Show(wizard);
            InitAssignmentValidationPage();
        }

        /// <summary>
        /// Builds the summary as a blank line, a title naming the CVD and the device, optional
        /// layer lines, another blank line and the domain summary.
        /// </summary>
        private void InitSummaryPage()
        {
            rebaseWizard.Summary = Environment.NewLine; 
            rebaseWizard.Summary += GetSummaryTitle(GetSelectedCvd().Name, GetSelectedContainer().MachineName) + Environment.NewLine;

            // Base and app layer lines appear only for CrossOsRevert, the only option where those
            // choices are sent.
            if (ChosenRestoreOption.Equals(RestoreOption.CrossOsRevert))
            {
                if (!rebaseWizard.BISelectionOrUseCurrentControl.UseCurrentLayerChecked)
                {
                    // Uses the first selected base layer, so this line needs a base layer selected
                    // whenever "use current" is unticked.
                    rebaseWizard.Summary += Environment.NewLine + ManagementStrings.UseBaseLayer() + ShortenString(baseLayerListView.GetSelectedDomainObjects()[0].Name);
                }
                rebaseWizard.Summary += Environment.NewLine + InitSummaryPageLayers();
            }

            rebaseWizard.Summary += Environment.NewLine;
            rebaseWizard.Summary += machineNamePresenter.GetDomainInfoSummary();
        }

        /// <summary>
        /// Lists each added and removed app layer as a tab, the quoted name, then ID and version. A
        /// layer named L with ID 7 and version 2 gives: tab 'L' (ID: 7, Version: 2) and a newline.
        /// If nothing was added or removed, only a newline is returned.
        /// </summary>
        private String InitSummaryPageLayers()
        {
            String added = "";
            String removed = "";
            foreach (BaseImageInfo iter in GetAddedApps())
            {
                added += "\t'" + iter.Name + "' (ID: " + iter.BiIdentifier.ID + ", Version: " + iter.BiIdentifier.Version + ")\n";
            }

            foreach (BaseImageInfo iter in GetRemovedApps())
            {
                removed += "\t'" + iter.Name + "' (ID: " + iter.BiIdentifier.ID + ", Version: " + iter.BiIdentifier.Version + ")\n";
            }
            if (String.IsNullOrEmpty(added) && String.IsNullOrEmpty(removed))
            {
                return Environment.NewLine;
            }
            return GetSummary(added, removed) + Environment.NewLine;
        }

        /// <summary>
        /// Returns an empty list when the app-layer control was never initialized, i.e. the
        /// app-layer page was not shown; otherwise it returns the control's added list.
        /// </summary>
        private IList<BaseImageInfo> GetAddedApps()
        {
            if (!rebaseWizard.AppLayerSelectionControl.IsInit())
            {
                return new List<BaseImageInfo>();
            }
            return rebaseWizard.AppLayerSelectionControl.AddedApps;
        }

        /// <summary>
        /// Same rule as GetAddedApps, for layers the user chose to remove.
        /// </summary>
        private IList<BaseImageInfo> GetRemovedApps()
        {
            if (!rebaseWizard.AppLayerSelectionControl.IsInit())
            {
                return new List<BaseImageInfo>();
            }
            return rebaseWizard.AppLayerSelectionControl.RemovedApps;
        }

        /// <summary>
        /// Virtual, so a subclass can change the app-layer summary wording; here both strings go
        /// straight into the standard text.
        /// </summary>
        protected virtual String GetSummary(String addedString, String removedString)
        {
            return ManagementStrings.YouAreAboutToModifyTheAppLayersXandY(addedString, removedString);
        }

        /// <summary>
        /// Overwrite and BILess have their own titles. Every other option, CrossOsRevert included,
        /// gets the BILessUOnly title.
        /// </summary>
        private string GetSummaryTitle(string name, string machineName)
        {
            // Each restore option has a device-restore and a hardware text. Any mode other than
            // DR uses the hardware text.
            if (ChosenRestoreOption.Equals(RestoreOption.Overwrite))
            {
                return rebaseWizardMode == RebaseWizardMode.DR ?
                    ManagementStrings.OverwriteSummaryDR(name, machineName) :
                    ManagementStrings.OverwriteSummaryHW(name, machineName);
            }
            else if (ChosenRestoreOption.Equals(RestoreOption.BILess))
            {
                return rebaseWizardMode == RebaseWizardMode.DR ?
                    ManagementStrings.BiLessSummaryDR(name, machineName) :
                    ManagementStrings.BiLessSummaryHW(name, machineName);
            }
            else
            {
                return rebaseWizardMode == RebaseWizardMode.DR ?
                    ManagementStrings.BiLessUOnlySummaryDR(name, machineName) :
                    ManagementStrings.BiLessUOnlySummaryHW(name, machineName);
            }
        }

        /// <summary>
        /// Read from the control on every access, so two reads can differ if the user goes back and
        /// changes the option.
        /// </summary>
        protected RestoreOption ChosenRestoreOption
        {
            get { return rebaseWizard.RestoreOptionsControl.RestoreOption; }
        }

        /// <summary>
        /// Sets up the base-layer page, then re-checks its buttons so the page status matches the
        /// current selection.
        /// </summary>
        private void InitBIPage()
        {
            IBISelectionOrUseCurrentControl layerSelectionControl = rebaseWizard.BISelectionOrUseCurrentControl;
            String useCurrentString = ManagementStrings.MaintainCurrentBaseLayer();
            const String removeString = null;
            String selectString = ManagementStrings.SelectBaseLayerFromList();
            // A pending base image takes priority over the actual one. A CVD with pending "P" and
            // actual "A" shows and filters by P; with no pending value it falls back to A.
            Func<ManagementCvdInfo, string> biName = cvd1 => !String.IsNullOrEmpty(cvd1.PendingBaseImage) ? cvd1.PendingBaseImage : cvd1.ActualBaseImage;
            Func<ManagementCvdInfo, ImageIdentifier> biId = cvd1 => !String.IsNullOrEmpty(cvd1.PendingBaseImage) ? cvd1.PendingBaseImageIdentifier : cvd1.ActualBaseImageIdentifier;
            InitLayerPage(ref resetBiPage, layerSelectionControl, useCurrentString, removeString, selectString,
                LayerType.Base, biName, biId, baseImagesListPresenter);

            MaintainBaseLayerPageButtons();
        }

        /// <summary>
        /// Does nothing unless resetPage is set. It then sets the option texts, enables the list
        /// only when "use current" is unticked, and filters the list. Because resetPage is passed
        /// by ref, the caller's field is cleared at the end.
        /// </summary>
        private void InitLayerPage(ref bool resetPage, IBISelectionOrUseCurrentControl layerSelectionControl,
            String useCurrentText, String removeLayerText, String selectFromListText, LayerType layerType, Func<ManagementCvdInfo, string> getCvdLayer,
            Func<ManagementCvdInfo, ImageIdentifier> getCvdLayerIdentifier, ISimpleBiListPresenter listPresenter)
        {
            if (resetPage)
            {
                layerSelectionControl.UseCurrentLayerText = useCurrentText;
                layerSelectionControl.RemoveLayerText = removeLayerText;
                layerSelectionControl.SelectLayerFromListText = selectFromListText;
                layerSelectionControl.BaseImageListViewControl.IsEnabled = !layerSelectionControl.UseCurrentLayerChecked;

                // Display current base layer on 'Use Current Base Layer' option
                ManagementCvdInfo selectedCvd = GetSelectedCvd();
                FilterExpression biFilter = null;
                if (selectedCvd != null)
                {
                    var biVersion = getCvdLayer(selectedCvd);
                    // An empty layer name from the selector marks the CVD as having no base layer;
                    // MaintainLayerPageButtons and the app-layer page read this flag.
                    noActualBaseLayer = String.IsNullOrEmpty(biVersion);
                    // Appends the current layer in parentheses: "text (L)" for a layer named L, or
                    // the "none" string when there is no layer.
                    layerSelectionControl.UseCurrentLayerText += " (";
                    layerSelectionControl.UseCurrentLayerText += noActualBaseLayer ? ManagementStrings.none() : biVersion;
                    layerSelectionControl.UseCurrentLayerText += ")";
                   
                    if (noActualBaseLayer)
                    {
                        layerSelectionControl.RemoveLayerText = null; // don't allow to remove last layer (CVD must always at least have a B layer)
                    }

                    var baseImageId = getCvdLayerIdentifier(selectedCvd);
                    if (baseImageId != null) // RD base images don't have an ID
                    {
                        biFilter = CreateFilter(baseImageId);
                    }
                }
                // Called even with no CVD selected, so the list is still limited to the given
                // layer type.
                SetBiFilter(layerType, biFilter, listPresenter);

                resetPage = false;
            }
        }

        /// <summary>
        /// Always keeps only layers of the given type. When biFilter is set, it is added as a
        /// second condition of the same AND.
        /// </summary>
        private static void SetBiFilter(LayerType type, FilterExpression biFilter, ISimpleBiListPresenter presenter)
        {
            FilterExpression filter = FilterExpressions.And(
                new FilterDescription(ElementProperties.BASE_IMAGE_LAYER_TYPE,
                                      QueryFilterOperator.Eq,
                                      (int) type));

            if (biFilter != null)
            {
                filter.FilterExpressions.Add(biFilter);
            }

            logger.DebugFormat("Setting filter: {0}", filter);
            presenter.SetFilter(filter);
        }

        /// <summary>
        /// Builds "ID equals" and "version equals" conditions for the given layer and joins them
        /// with Nand.
        /// </summary>
        private static FilterExpression CreateFilter(IDVersionIdentifier baseImageId)
        {
            FilterDescription idFilter = new FilterDescription(ElementProperties.BASE_IMAGE_ID,
                                                               QueryFilterOperator.Eq,
                                                               baseImageId.ID);
            FilterDescription versionFilter = new FilterDescription(ElementProperties.BASE_IMAGE_VERSION,
                                                                    QueryFilterOperator.Eq,
                                                                    baseImageId.Version);
            return FilterExpressions.Nand(idFilter, versionFilter);
        }
        /// <summary>
        /// The description follows the wizard mode (see GetCvdDesc).
        /// </summary>
        private void InitCvdPage(IWizardPage page)
        {
            InitListPage(page, cvdListView, GetCvdDesc());
        }

        /// <summary>
        /// The page starts in Error. The machine-name presenter then raises ValidateMachineNamePage
        /// once it has judged the names it was given.
        /// </summary>
        private void InitMachineNamePage(IWizardPage page)
        {
            rebaseWizard.ValidatePage(WizardStatus.Error, page, ManagementStrings.SelectMachineNameRebase());
            // Throws if no container is selected, because MachineName is read directly from
            // GetSelectedContainer.
            machineNamePresenter.InitNames(GetSelectedCvd(), GetSelectedContainer().MachineName, rebaseWizardMode, ChosenRestoreOption);            
        }

        /// <summary>
        /// Caption and description follow the mode: HW shows migration wording, any other mode
        /// shows restore wording.
        /// </summary>
        private void InitRestoreOptionsPage(IWizardPage page)
        {
            String pageDesc = rebaseWizardMode.Equals(RebaseWizardMode.HW) ?
                ManagementStrings.SelectTargetOptionsHW() : ManagementStrings.SelectTargetOptionsDR();

            String relevantCaption = rebaseWizardMode.Equals(RebaseWizardMode.HW) ?
                ManagementStrings.MigrationOptions() : ManagementStrings.RestoreOptions();

            IWizardPage restorePage = rebaseWizard.GetPage<IRestoreOptionsPage>();

            restorePage.Caption = relevantCaption;

            rebaseWizard.RestoreOptionsControl.Init(GetSelectedCvd(), GetSelectedContainer(), relevantCaption, rebaseWizardMode);
            rebaseWizard.ValidatePage(WizardStatus.OK, page, pageDesc);

            // The page is marked OK, but Next stays off when the options control reports all
            // options disabled, so the user cannot move forward with no usable option.
            if (rebaseWizard.RestoreOptionsControl.AllDisabled)
            {
                restorePage.NextButtonEnabled = false;
            }
            else
            {
                restorePage.NextButtonEnabled = true;
            }
        }

        /// <summary>
        /// Maps the presenter's verdict to page status and also clears the validation list, so the
        /// validation page starts empty after a name change.
        /// </summary>
        private void ValidateMachineNamePage(Boolean valid)
        {
            WizardStatus status = valid ? WizardStatus.OK : WizardStatus.Error;

            rebaseWizard.ValidatePage(status, rebaseWizard.GetPage<IMachineNamePage>(), ManagementStrings.SelectMachineNameRebase());
            ClearValidationsList();
        }

        private void ClearValidationsList()
        {
            wizard.RestoreValidationControl.Clear();
        }
        /// <summary>
        /// Sets the wizard window caption directly, independent of the mode-based title passed to
        /// the base class.
        /// </summary>
        public void SetCaption(string caption)
        {
            rebaseWizard.Caption = caption;
        }

        /// <summary>
        /// Identifiers of the added app layers; an empty list when the app-layer page was never
        /// initialized.
        /// </summary>
        private IList<ImageIdentifier> GetAddedAppLayersIds()
        {
            return GetAddedApps().Select(info => info.BiIdentifier).ToList();
        }

        /// <summary>
        /// Identifiers of the removed app layers, empty under the same rule as
        /// GetAddedAppLayersIds.
        /// </summary>
        private IList<ImageIdentifier> GetRemovedAppLayersIds()
        {
            return GetRemovedApps().Select(info => info.BiIdentifier).ToList();
        }
    }
} 
