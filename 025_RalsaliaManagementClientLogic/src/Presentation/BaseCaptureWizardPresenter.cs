/*
 * Drives the shared pages of a layer-capture wizard: assignment validation, license keys, capture
 * settings and summary, then the final capture call. Derived presenters supply the container id,
 * the summary intro and the capture layer control, and they call the Init methods as pages are
 * shown. Server calls go through ASyncInvoke. Its first lambda does the api work, and its second
 * applies the result to the wizard. The license key page reloads only while
 * licenseKeysNeedToBeReloaded is set; the flag starts true and is cleared after each load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.WizardPresenters;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public abstract class BaseCaptureWizardPresenter: BaseWizardPresenter
    {
        protected readonly IManagementApi api;
        protected readonly IBaseCaptureWizard wizard;
        private readonly IDeviceWakeupAndWaitPresenter deviceWakeupAndWaitPresenter;
        protected readonly LayerType layerType;

        /// <summary>
        /// Derived presenters assign this. InitCapturePage treats null as "nothing chosen yet", but
        /// the summary, name check and capture methods read it without a null check.
        /// </summary>
        protected ICaptureLayerControl captureLayerControl;

        /// <summary>
        /// InitAssignmentValidationPage stores this so the refresh button can rerun validation for
        /// the same container.
        /// </summary>
        private ContainerId currentContainerId;

        /// <summary>
        /// Starts true so the first visit loads keys. SetLicenseKeyPageValues clears it and
        /// NeedToReloadLicenseKeys sets it again, so moving back and forth does not refetch keys or
        /// reset the key control.
        /// </summary>
        private bool licenseKeysNeedToBeReloaded;
        private ILicenseKeyPresenter keyPresenter;

        protected BaseCaptureWizardPresenter(string serverIp, IManagementSnapin snapin, IBaseCaptureWizard wizard,
            IManagementApi api, LayerType layerType)
            : base(serverIp, snapin, wizard)
        {
            this.api = api;
            this.wizard = wizard;
            this.layerType = layerType;

            deviceWakeupAndWaitPresenter = ClientEnvironment.CreateDeviceWakeupAndWaitPresenter(serverIp, snapin, api);

            licenseKeysNeedToBeReloaded = true;
        }

        /// <summary>
        /// Must run before the license key page loads, because SetLicenseKeyPageValues calls
        /// keyPresenter.InitPresenter and Close unsubscribes from keyPresenter.
        /// </summary>
        protected void InitLicenseKeyPresenter()
        {
            keyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIP, api, snapin, wizard.LicenseKeyControl, null);
            keyPresenter.KeysValidation += KeyPresenterKeysValidation;
        }

        /// <summary>
        /// Maps the key presenter's pass/fail result onto the license key page status, so invalid
        /// keys show that page as Error.
        /// </summary>
        private void KeyPresenterKeysValidation(bool ok)
        {
            wizard.ValidatePage(
                ok ? WizardStatus.OK : WizardStatus.Error,
                wizard.GetPage<ILicenseKeyPage>(), ManagementStrings.LicenseKeyDesc());
        }

        /// <summary>
        /// Shows the wakeup-and-wait dialog, then reruns capture validation for the container used
        /// last.
        /// </summary>
        protected void OnRefreshClicked()
        {
            deviceWakeupAndWaitPresenter.Show(wizard);
            InitAssignmentValidationPage(wizard.GetPage<IAssignmentValidationPage>(), currentContainerId);
        }

        /// <summary>
        /// Loads the base images the api lists for the derived class's container. It passes them to
        /// the capture control together with this presenter's layer type.
        /// </summary>
        protected void InitCaptureControl()
        {
            var containerId = GetContainerId();
            ASyncInvoke(() => api.ListHighestVersionBaseImagesForBIID(containerId),
                bis => captureLayerControl.Init(bis, null, layerType));
        }

        protected void CaptureLayerControlValidateOkButton()
        {
            InitCapturePage(wizard.GetPage<ICapturePage>());
        }

        protected void CaptureLayerControlOnLayerNameChanged(string name)
        {
            VerifyCapturePageBiName();
        }

        /// <summary>
        /// The page is marked Loading and old problems are cleared before the async check, so stale
        /// results are not shown while ValidateCapture runs.
        /// </summary>
        protected void InitAssignmentValidationPage(IWizardPage page, ContainerId containerId)
        {
            deviceWakeupAndWaitPresenter.SetContainerId(containerId);
            currentContainerId = containerId;

            wizard.ValidatePage(WizardStatus.Loading, page, ManagementStrings.Validations());

            wizard.CompatibilityValidationControl.Clear();
            ASyncInvoke(() => api.ValidateCapture(containerId, layerType),
                res => SetAssignmentValidationPageValues(res, page));
        }

        /// <summary>
        /// Splits the problems into blocking and non-blocking lists. A single blocking problem
        /// marks the page Error, while non-blocking ones are only displayed. For example, two
        /// non-blocking problems and no blocking ones give OK.
        /// </summary>
        protected void SetAssignmentValidationPageValues(AssignmentCompatibilityValidationResult validationResult,
            IWizardPage page)
        {
            var blockingList = validationResult.ValidationProblems.Where(x => x.Blocking).ToList();
            wizard.CompatibilityValidationControl.SetValidationProblems(
                blockingList,
                validationResult.ValidationProblems.Where(x => !x.Blocking).ToList());

            wizard.ValidatePage(
                blockingList.Count > 0 ? WizardStatus.Error : WizardStatus.OK, page,
                ManagementStrings.Validations());
        }

        protected abstract ContainerId GetContainerId();

        /// <summary>
        /// keys comes back null when the characteristics carry no office license data. A null or
        /// empty result disables the license page instead of showing it empty, and the reload flag
        /// is cleared in either case.
        /// </summary>
        private void SetLicenseKeyPageValues(ContainerCharacteristics characteristics,
            IEnumerable<LicenseKey> previousLicenseKeys,
            IWizardPage page)
        {
            var keys = LiceneKeyDefaultHelper.GetKeys(GetCharacteristicKeys(characteristics), previousLicenseKeys);
            if (keys != null && keys.Count > 0)
            {
                wizard.LicenseKeyControl.SetLicenseKeys(keys);
                wizard.ValidatePage(WizardStatus.OK, page, ManagementStrings.LicenseKeyDesc());
                keyPresenter.InitPresenter();
            }
            else
            {
                wizard.SetPageEnabled<ILicenseKeyPage>(false);
            }
            licenseKeysNeedToBeReloaded = false;
        }

        /// <summary>
        /// Returns null rather than an empty list when there is no office license data, which makes
        /// GetKeys return null too.
        /// </summary>
        private static IEnumerable<string> GetCharacteristicKeys(ContainerCharacteristics chars)
        {
            if (chars.ValidationData == null || chars.ValidationData.OfficeLicense == null)
            {
                return null;
            }
            return chars.ValidationData.OfficeLicense.Select(
                officeLicenseStat => officeLicenseStat.Name).ToList();
        }

        protected void NeedToReloadLicenseKeys()
        {
            licenseKeysNeedToBeReloaded = true;
            wizard.SetPageEnabled<ILicenseKeyPage>(true);
        }

        /// <summary>
        /// Does nothing unless a reload was requested. The first lambda fills the two locals and
        /// the second reads them, so both are declared outside the lambdas.
        /// </summary>
        protected void InitLicenseKeyPage(IWizardPage page, ContainerId containerId)
        {
            if (!licenseKeysNeedToBeReloaded)
            {
                return;
            }

            ContainerCharacteristics containerCharacteristics = null;
            IList<LicenseKey> previousLicenseKeys = null;

            // Read before the async call so the version is taken as it stands now. When it is
            // null, no earlier keys are fetched and each key starts with only its name.
            var previousBiVersion = wizard.CaptureLayerControl.PreviousLayerVersion;

            wizard.ValidatePage(WizardStatus.Loading, page, ManagementStrings.LicenseKeyDesc());
            ASyncInvoke(() =>
            {
                containerCharacteristics = api.GetContainerCharacteristics(containerId);
                if (previousBiVersion != null)
                {
                    previousLicenseKeys = api.GetBILicenseKeys(previousBiVersion);
                }
            }, () => SetLicenseKeyPageValues(containerCharacteristics, previousLicenseKeys, page));
        }

        /// <summary>
        /// Status is None when there is no capture control yet or when its OK button is disabled;
        /// only an enabled OK button gives OK. The commit error is cleared on each entry.
        /// </summary>
        protected void InitCapturePage(IWizardPage page)
        {
            var status = captureLayerControl == null
                ? WizardStatus.None
                : captureLayerControl.OkButtonEnabled()
                    ? WizardStatus.OK
                    : WizardStatus.None;

            wizard.ShowCommitError("");

            wizard.ValidatePage(
                status, page, ManagementStrings.PleaseChooseWhetherToCreateANewLayerOrUpdateAnExistingLayer());
        }

        protected abstract void InitSummaryIntro();

        /// <summary>
        /// The derived class writes the intro first. Then a blank line, a line with the layer name
        /// and a line with the layer version are appended, each with a label taken from
        /// ManagementStrings.
        /// </summary>
        protected void InitSummaryPage()
        {
            InitSummaryIntro();

            wizard.Summary += Environment.NewLine;
            wizard.Summary += Environment.NewLine;
            wizard.Summary += ManagementStrings.LayerName() + ": " + captureLayerControl.LayerName;
            wizard.Summary += Environment.NewLine;
            wizard.Summary += ManagementStrings.LayerVersion() + ": " + captureLayerControl.LayerVersion;
        }


        /// <summary>
        /// Name and mode are read before the async call. Updating an existing layer skips the
        /// lookup and clears the duplicate flag. A new layer counts as a duplicate when the api
        /// lists at least one version under that name: one existing version named "X" sets
        /// LayerNameDuplicate and shows the layer-exists message.
        /// </summary>
        protected void VerifyCapturePageBiName()
        {
            var layerName = captureLayerControl.LayerName;
            bool creatingNewLayer = captureLayerControl.NewLayer;
            ASyncInvoke(
                () =>
                (!creatingNewLayer)
                    ? null
                    : api.GetBIVersionsByName(layerName),
                biList =>
                    {
                        if (creatingNewLayer && biList != null && biList.Count != 0)
                        {
                            wizard.LayerNameDuplicate = true;
                            wizard.ShowCommitError(ManagementStrings.LayerExists(layerName));
                        }
                        else
                        {

                            wizard.LayerNameDuplicate = false;
                            wizard.ShowCommitError("");
                        }
                    }
                );
        }

        /// <summary>
        /// Collects the layer settings from the capture control and the license keys, then starts
        /// the capture. ImageVersion.Parse runs before any api work. The local layerType comes from
        /// the control, not from the constructor field, and it chooses between base and app
        /// capture.
        /// </summary>
        protected void HandleCaptureExistingCvd(PvdId pvdId, bool invokedFromTasks)
        {
            var layerName = captureLayerControl.LayerName;
            var layerVersion = captureLayerControl.LayerVersion;
            var layerDescription = captureLayerControl.LayerDescription;
            var biid = captureLayerControl.BIID;
            var imageVersion = ImageVersion.Parse(layerVersion);
            var layerType = captureLayerControl.LayerType;

            var keys = wizard.LicenseKeyControl.GetAllLicenseKeys();

            if (layerType == LayerType.Base)
            {
                ASyncInvoke(
                    () => api.CaptureBaseLayer(pvdId, biid, imageVersion, layerName, layerDescription, keys),
                    () => ShowGoToTasksViewMessage(ManagementStrings.CaptureBaseLayer()));
            }
            else
            {
                ASyncInvoke(
                    () => api.FinishCaptureAppLayer(pvdId, biid, imageVersion, layerName, layerDescription, keys),
                    () =>
                    {
                        // An app capture started from the tasks view only rebuilds that view. From
                        // anywhere else, the user is pointed to the tasks view.
                        if (invokedFromTasks)
                        {
                            RebuildView();
                        }
                        else
                        {
                            ShowGoToTasksViewMessage(ManagementStrings.CaptureAppLayer());
                        }
                    });
            }
        }

        /// <summary>
        /// After base cleanup, detaches the validation handler added in InitLicenseKeyPresenter and
        /// stops the validation control's animations.
        /// </summary>
        public override void Close()
        {
            base.Close();
            keyPresenter.KeysValidation -= KeyPresenterKeysValidation;
            wizard.CompatibilityValidationControl.CloseAnimations();
        }
    }
}
