/*
 * Wizard window contract for assigning a base image. It builds on the app layer wizard, so it also
 * exposes that page's event, selection control and details method. The presenter learns of page
 * changes through the parameterless Showing and Selecting events. It reads user input through the
 * control properties and pushes text and flags back through the set-only properties. The CVD
 * selection control is fetched by a method rather than a property.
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
    /// IAssignBiWizard        
    /// </summary>
    public interface IAssignBiWizard : IAppLayerWizard, IWizardWindow, Windows.IManagementWindow
    {
        event Action ShowingSummaryPage;
        event Action ShowingBiSelectionPage;
        event Action SelectingBiAssignmentValidationPage;
        event Action SelectingMachineNamePage;

        IBiSelectionControl BiSelectionControl { get; }

        IDataListContainerControl BiListViewControl { get; }

        ICvdsSelectionControl GetCvdsSelectionControl();

        IAssignValidationControl AssignValidationControl { get; }

        IBIAssignmentValidationPage AssignValidationPage { get; }

        IMachineNameControl MachineNameControl { get; }

        ILicenseKeyControl LicenseKeyControl { get; }

        /// <summary>
        /// This is a separate control from LicenseKeyControl although of the same type, so the two
        /// can be read and filled independently.
        /// </summary>
        ILicenseKeyControl AppLicenseKeyControl { get; }

        bool BaseImagePropertiesLoadingVisible { set; }

        void SetBiPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory);

        string BaseImageCvdCountWarning { set; }

        string SelectionPageCaption { set; }

        string SelectionPageDescription { set; }

        string SelectionListHeader { set; }

        string SelectionProperties { set; }

        string Summary { set; }

        string WindowTitleBaseText { get; set; }

        void CloseAnimations();

        bool DownloadOnly { get; }
    }
}
