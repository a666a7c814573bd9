/*
 * Update layers wizard contract that extends the app layer wizard with CVD selection, assignment
 * validation and app layer page access. Parameterless events announce the CVD selection,
 * assignment validation and summary pages. The presenter writes the page caption, description,
 * summary and base image CVD count warning through set-only properties.
 */
using System;

using Management.ClientCommon.Controls;


namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IUpdateLayersWizard        
    /// </summary>
    public interface IUpdateLayersWizard : IAppLayerWizard, IWizardWindow, Windows.IManagementWindow
    {
        ICvdsSelectionControl CvdsSelectionControl { get; }

        IAssignValidationControl AssignValidationControl { get; }

        IBIAssignmentValidationPage AssignValidationPage { get; }

        ILayerSelectionPage AppLayerSelectionPage { get; }

        string BaseImageCvdCountWarning { set; }

        event Action ShowingSummaryPage;

        event Action ShowingBiAssignmentValidationPage;

        event Action ShowingCvdsSelectionPage;

        string SelectionPageCaption { set; }

        string SelectionPageDescription { set; }

        string Summary { set; }

        string WindowTitleBaseText { get; set; }

        void CloseAnimations();

        ILicenseKeyControl LicenseKeyControl { get; }
    }
}
