/*
 * Device provisioning wizard contract with list controls for pending items, policies and base
 * images. It also exposes volume, app layer, license key, machine name and assignment validation
 * controls. Page changes reach the presenter through parameterless events. The presenter sends
 * back loading indicators, the summary and pending list errors through set-only properties. Base
 * image and app layer details are filled by two methods that take the same BaseImageInfo and
 * MachineInventory pair.
 */
using System;

using Management.ClientCommon.Controls;

using Windows = Management.ClientCommon.Windows;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IDeviceProvisioningWizard        
    /// </summary>
    public interface IDeviceProvisioningWizard : IWizardWindow, Windows.IManagementWindow
    {
        bool? DialogResult { get; }

        IDataListContainerControl PendingListViewControl { get; }

        string PendingListViewErrorMessage { set; }

        IDataListContainerControl PolicyListViewControl { get; }

        IDataListContainerControl BiListViewControl { get; }

        IListSelectionControl VolumeSelectionControl { get; }

        IAppLayerSelectionControl AppLayerSelectionControl { get; }

        /// <summary>
        /// These are separate set-only flags for the base image and app layer property loading
        /// indicators.
        /// </summary>
        bool BaseImagePropertiesLoadingVisible { set; }
        
        bool AppLayerPropertiesLoadingVisible { set; }

        void SetBiPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory);

        void SetAppLayerPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory);
        
        void CloseAnimations();

        void Init();

        ILicenseKeyControl LicenseKeyControl { get; }

        IMachineNameControl MachineNameControl { get; }

        event Action SelectingMachineNamePage;

        IBIAssignmentValidationPage AssignValidationPage { get; }

        IAssignValidationControl AssignValidationControl { get; }

        event Action ShowingBiSelectionPage;

        event Action SelectingBiAssignmentValidationPage;

        event Action ShowingSummaryPage;

        event Action ShowingAppLayerSelectionPage;

        string Summary { set; }

    }
}
