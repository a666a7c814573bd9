/*
 * Wizard window contract for assigning a new CVD. It combines pending, filter, base image and
 * policy list controls with validation, volume, base image and app layer selection controls. The
 * presenter reacts to the declared events, reads and writes the UseNoBI and UseForAppLayerCapture
 * choices, and toggles availability through the set-only enable flags. It does not extend the app
 * layer wizard contract, so it declares its own app layer selection event and control.
 */
using System;

using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IAssignNewCvdWizard        
    /// </summary>
    public interface IAssignNewCvdWizard : IWizardWindow, Windows.IManagementWindow
    {
        /// <summary>
        /// Unlike the parameterless Action events below, this one passes an IWizardPage to its
        /// handlers.
        /// </summary>
        event PageEventHandler BITypeSelectionChanged;
        event Action CreateRefCvdTypeSelectionChanged;
        event Action SelectingBIAssignmentValidationPage;
        event Action ShowingAppLayerSelectionPage;

        void Init();

        bool? DialogResult { get; }

        bool UseNoBI { get; set; }
        
        bool UseForAppLayerCapture { get; set; }

        string Summary { get; set; }

        string PendingListViewErrorMessage { set; }

        IDataListContainerControl PendingListViewControl { get; }

        IDataListContainerControl FilterPendingListControl { get; }

        IDataListContainerControl BaseImageListViewControl { get; }

        IDataListContainerControl PolicyListViewControl { get; }

        bool BIListEnable { set; }

        bool AppLayerCaptureEnable { set; }

        void CloseAnimations();

        void SetBIPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory);

        IAssignValidationControl AssignValidationControl { get; }

        ICompatibilityValidationControl AppLayerCaptureValidationControl { get; }

        IBIAssignmentValidationPage AssignValidationPage { get; }

        IListSelectionControl VolumeSelectionControl { get; }

        IBISelectionOrUseCurrentControl BISelectionOrUseCurrentControl { get; }

        IAppLayerSelectionControl AppLayerSelectionControl { get; }

        ILicenseKeyControl LicenseKeyControl { get; }
    }
}
