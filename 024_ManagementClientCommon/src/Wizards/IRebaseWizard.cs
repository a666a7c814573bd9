/*
 * Rebase wizard contract that extends the restore wizard, so it also carries the pending list,
 * summary, restore validation control and Init. It adds CVD list, base layer, app layer page,
 * machine name, restore options and license key controls, plus a set-only caption.
 * BaseLayerTypeSelectionChanged passes an IWizardPage to its handlers, while
 * ShowingAppLayerSelectionPage takes no arguments.
 */
using System;

using Management.ClientCommon.Controls;

using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IRebaseWizard        
    /// </summary>
    public interface IRebaseWizard : IRestoreWizard, IWizardWindow, Windows.IManagementWindow
    {
        IDataListContainerControl CvdListViewControl { get; }

        IBISelectionOrUseCurrentControl BISelectionOrUseCurrentControl { get; }
        
        ILayerSelectionPage AppLayerSelectionPage { get; }

        IAppLayerSelectionControl AppLayerSelectionControl { get; }

        IMachineNameControl MachineNameControl { get; }

        IRestoreOptionsControl RestoreOptionsControl { get; }

        void SetBIPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory);

        String Caption { set; }

        event PageEventHandler BaseLayerTypeSelectionChanged;

        event Action ShowingAppLayerSelectionPage;

        void CloseAnimations();

        ILicenseKeyControl LicenseKeyControl { get; }

    }
}
