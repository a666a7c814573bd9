using System;

using Management.ClientCommon.Controls;


namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IBICompatibilityValidationWizard        
    /// </summary>
    public interface IBICompatibilityValidationWizard : IWizardWindow, Windows.IManagementWindow
    {
        IAssignValidationControl AssignValidationControl { get; }
        
        /// <summary>
        /// Both the control and the page that hosts it are exposed, so validation can update
        /// either.
        /// </summary>
        IBIAssignmentValidationPage AssignValidationPage { get; }

        IEnforceTypeControl EnforceTypeControl { get; }

        string Summary { set; }
        
        event Action ShowingValidationPage;

        event Action ShowingSummaryPage;

        /// <summary>
        /// Raised when the user asks for the Program Files difference to be exported; the presenter
        /// handles the output.
        /// </summary>
        event Action ExportProgramFilesDiffClick;

        void CloseAnimations();
    }
}
