/*
 * Adapts the assign-base-image wizard to Windows OS migration: it adds a machine-name page and an
 * app-layer page, limits CVDs and base images by OS compatibility, and calls the migrate API
 * instead of assign. It overrides base-class hooks for the CVD filter, validation, chosen app
 * layers, the operation itself, the summary and the CVD selection presenter, while the order of
 * pages comes from the base wizard. App layers are loaded once per base-image OS version and kept
 * in the selection control. Changing the app layers or the machine name clears earlier validation
 * results. Close runs the base Close, then detaches the app-layer and machine-name handlers and
 * closes the machine name presenter.
 */
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class MigrateWizardPresenter : AssignBiWizardPresenter
    {
        /// <summary>
        /// Together with currentOsFilter, this records which OS version the app-layer list was last
        /// built for, so a revisit does not reload it.
        /// </summary>
        private bool appLayersInitialized;
        private int currentOsFilter;
        private readonly ILicenseKeyPresenter appLicenseKeyPresenter;

        public MigrateWizardPresenter(string serverIp, IManagementSnapin managementSnapin, IAssignBiWizard wizard,
             IManagementApi api, IFileServices fileServices, IMachineNamePresenter machineNamePresenter)
            : base(serverIp, managementSnapin, wizard, api, fileServices)
        {
            // Stored in the inherited field, which GetSummary and the validation override read as
            // well.
            this.machineNamePresenter = machineNamePresenter;

            wizard.WindowTitleBaseText = ManagementStrings.WindowsOsMigration();
            wizard.SetPageEnabled<IMachineNamePage>(true);
            machineNamePresenter.SetControl(wizard.MachineNameControl);
            machineNamePresenter.ValidateMachineNamePage += ValidateMachineNamePage;

            wizard.SelectingMachineNamePage += InitMachineNamePage;
            wizard.ShowingBiSelectionPage += InitBiSelectionPage;

            wizard.BiSelectionControl.ShowProgramFilesDiffButton(false);
            wizard.SetPageEnabled<ILayerSelectionPage>(true);
            wizard.ShowingAppLayerSelectionPage += InitAppLayerSelectionPage;
            wizard.AppLayerSelectionControl.PaneValuesChanged += OnAppLayerSelectionChanged;
            wizard.AppLayerSelectionControl.SelectionChanged += AppListViewSelectionChanged;

            // Drives the license-key pane shown with an app layer's properties;
            // AppListViewSelectionChanged feeds it.
            appLicenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIp, api, snapin,
                                                                                 wizard.AppLicenseKeyControl, null);
            appLicenseKeyPresenter.SetMode(true, false);
        }

        protected override void InitCvdListView()
        {
            // Each forbidden OS becomes a not-equal condition, joined with And; for forbidden {A,
            // B} only CVDs with OS other than both A and B remain.
            IList<OSVersion> forbiddenOsesForMigration = OsVersionUtils.OsNotSupportsMigration();

            var filter = FilterHelper.GetFiltersForOses(ElementProperties.CVD_OS_VERSION, QueryFilterOperator.Neq, forbiddenOsesForMigration);

            cvdsSelectionPresenter.InitCvdListFilters(FilterHelper.GetFiltersControlRows(FilterExpressions.And(filter)));
        }

        private void ValidateMachineNamePage(bool valid)
        {
            WizardStatus status = valid
                                      ? WizardStatus.OK
                                      : WizardStatus.Error;
            wizard.ValidatePage(status, wizard.GetPage<IMachineNamePage>(), ManagementStrings.SelectMachineName());
            // A machine-name change makes earlier validation results stale.
            ClearValidationsList();
        }

        protected override void InitAssignmentValidationPage(List<PvdId> selectedPvdIds, ImageIdentifier biIdentifier, IList<CollectionId> collectionIds)
        {
            // Read when validation runs, so the app layers validated match those the summary lists
            // and GetChosenAppLayers returns.
            IList<ImageIdentifier> appLayers = wizard.AppLayerSelectionControl.AddedApps.Select(x => x.BiIdentifier).ToList();

            // The domain info from the machine-name page is sent along, so the server validates
            // the names that will be applied.
            DomainInfo domainInfo = machineNamePresenter.GetDomainInfo();
            validationPageSupport.Validate(selectedPvdIds, collectionIds, pvds => api.ValidateMigration(pvds, biIdentifier,
                                                                                                        appLayers,
                                                                                                        domainInfo));
        }

        private void InitMachineNamePage()
        {
            // The page starts in Error and turns OK only once the machine name presenter reports a
            // valid name through ValidateMachineNamePage.
            wizard.ValidatePage(WizardStatus.Error, wizard.GetPage<IMachineNamePage>(), ManagementStrings.SelectMachineName());
            machineNamePresenter.InitNamesForMultiCvd(wizard.GetCvdsSelectionControl().Values);
        }

        protected override IList<ImageIdentifier> GetChosenAppLayers()
        {
            return wizard.AppLayerSelectionControl.AddedApps.Select(x => x.BiIdentifier).ToList();
        }

        protected override string AssignBiOperationDescription()
        {
            return ManagementStrings.Migration();
        }

        protected override TaskInfo PerformAssignBi(IList<PvdId> list, List<PvdId> blocked, ImageIdentifier biIdentifier,
                                           IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly, DomainInfo domainInfo)
        {
            return api.Migrate(list, blocked, biIdentifier, appLayerIdentifiers, domainInfo, downloadOnly);
        }

        protected override ICvdsSelectionPresenter CreateCvdsSelectionPresenter()
        {
            return ClientEnvironment.CreateMigrateCvdsSelectionPresenter(serverIP, snapin, wizard.GetCvdsSelectionControl());
        }

        private void InitBiSelectionPage()
        {
            // Collects the distinct OS versions of the selected CVDs, then the union of base-image
            // OSes disallowed for any of them; for CVDs on X and Y, with {P} disallowed for X and
            // {P, Q} for Y, the result is {P, Q}.
            OSVersion[] cvdOsesSelected =
                GetSelectedPvds().Select(cvd => (OSVersion)cvd.OsVersion).Distinct().ToArray();

            IList<OSVersion> allDisallowedOses =
                cvdOsesSelected.SelectMany(GetDisallowedBiOses).Distinct().ToList();

            // When every possible OS is disallowed, no filter is applied and the base image list
            // is left as it was.
            if (allDisallowedOses.Count() < PossibleOsCount)
            {
                var availableBaseImageFilter = FilterExpressions.And(
                    FilterHelper.GetFiltersForOses(ElementProperties.BASE_IMAGE_MACHINE_OS_VERSION, QueryFilterOperator.Neq,
                                                   allDisallowedOses.Distinct().ToList()));
                FiltersControlRows newFilter = FilterHelper.GetFiltersControlRows(availableBaseImageFilter);
                ((SimpleBiListPresenter)baseImageListPresenter).UserFilter = newFilter;
                baseImageListView.InitFilterControl(newFilter);
                ((SimpleBiListPresenter)baseImageListPresenter).RebuildView();
            }
        }

        private static IList<OSVersion> GetDisallowedBiOses(OSVersion version)
        {
            return ClientEnvironment.OsFlowUtils.GetDisallowedAppliedOsForDevice(OsFlow.Migration, version);
        }

        protected override void InitAppLayerSelectionPage()
        {
            // The app layers must match the OS of the first selected base image.
            int osVersion = baseImageListView.GetSelectedDomainObjects()[0].OsVersion;

            // Reloads only on the first visit or when that OS changed, so going back and forth
            // keeps the apps the user already added.
            if (!appLayersInitialized ||
                currentOsFilter != osVersion)
            {
                IList<BaseImageInfo> allAppLayers = api.GetAllEligibleAppLayers();
                var filteredAppLayers = new List<BaseImageInfo>(allAppLayers.Where(x => x.OsVersion == osVersion));

                // Each loaded layer has its local assigned-CVD count reset to zero before it is
                // shown.
                SetLocallyAssignedBiValues(filteredAppLayers);

                // The second list is empty, so no app layer starts out added.
                wizard.AppLayerSelectionControl.Init(filteredAppLayers, new List<BaseImageInfo>());
                wizard.AppLayerSelectionControl.ShowProgramFilesDiffButton(false);
                currentOsFilter = osVersion;
                appLayersInitialized = true;
            }
        }

        private void SetLocallyAssignedBiValues(IEnumerable<BaseImageInfo> allAppLayers)
        {
            foreach (BaseImageInfo biInfo in allAppLayers)
            {
                biInfo.NumOfLocalAssignedCvdsField = 0;
            }
        }

        private void OnAppLayerSelectionChanged()
        {
            ClearValidationsList();
        }

        private void AppListViewSelectionChanged(BaseImageInfo imageInfo)
        {
            // These locals are shared by both callbacks; when imageInfo is null no calls run and
            // both stay null.
            MachineInventory inventory = null;
            IList<LicenseKey> licenseKeys = null;

            ASyncInvoke(() =>
            {
                if (imageInfo != null)
                {
                    inventory = api.GetBIMachineInventory(imageInfo.BiIdentifier);
                    licenseKeys = api.GetBILicenseKeys(imageInfo.BiIdentifier);
                }
            }, () =>
            {
                wizard.SetAppPropertiesControlDetails(imageInfo, inventory);
                appLicenseKeyPresenter.SetLicenseKeys(licenseKeys);
            }, exception =>
            {
                // On failure the inventory is passed as null and the license keys are cleared.
                wizard.SetBiPropertiesControlDetails(imageInfo, null);
                appLicenseKeyPresenter.SetLicenseKeys(null);
            });
        }

        protected override string GetSummary(string biString, string cvdsString)
        {
            string appsString = "";

            foreach (BaseImageInfo appInfo in wizard.AppLayerSelectionControl.AddedApps)
            {
                // Each added app becomes one tab-indented line; an app named Tools with ID 12 and
                // version 3 gives "\t'Tools' (ID: 12, Version: 3)\n".
                appsString += "\t" + "'" + appInfo.Name + "' (ID: " + appInfo.BiIdentifier.ID + ", Version: " +
                              appInfo.BiIdentifier.Version + ")" + "\n";
            }

            string machineInfoSummary = machineNamePresenter.GetDomainInfoSummary();

            // DownloadOnly picks the download-only wording; both texts take the same CVD, base
            // image, app and machine details.
            string summaryText = wizard.DownloadOnly
                                     ? ManagementStrings.YouAreAboutToDownloadOnlyMigrationWithDetails(cvdsString, biString,
                                                                                                     appsString,
                                                                                                  machineInfoSummary)                              
                                     : ManagementStrings.YouAreAboutToMigrateWithDetails(cvdsString, biString, appsString,
                                                                                      machineInfoSummary);
            return summaryText;
        }

        public override void Close()
        {
            // The base Close runs before the migration-specific handlers are removed.
            base.Close();
            wizard.AppLayerSelectionControl.PaneValuesChanged -= OnAppLayerSelectionChanged;
            wizard.AppLayerSelectionControl.SelectionChanged -= AppListViewSelectionChanged;
            wizard.SelectingMachineNamePage -= InitMachineNamePage;
            machineNamePresenter.ValidateMachineNamePage -= ValidateMachineNamePage;
            machineNamePresenter.Close();
            wizard.ShowingAppLayerSelectionPage -= InitAppLayerSelectionPage;
        }
    }
}
