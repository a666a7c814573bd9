using System;

using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;

using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IBiRulesWizard        
    /// </summary>
    public interface IBiRulesWizard : IWizardWindow, Windows.IManagementWindow
    {
        string Summary { set; }

        IDataListContainerControl BaseImageListViewControl { get; }

        IDataListContainerControl CvdListViewControl { get; }

        IDataListContainerControl LayerListViewControl { get; }

        /// <summary>
        /// Pairs with UseNullLayer; when UseNullLayer is true the layer list selection is not used.
        /// </summary>
        IBISelectionOrUseCurrentControl LayerListSelectionControl { get; }

        bool UseNullLayer { get; set; }

        IAssignValidationControl AssignValidationControl { get; }

        IBIAssignmentValidationPage AssignValidationPage { get; }

        /// <summary>
        /// Raised when the user moves to the validation page, so validation can run before it
        /// shows.
        /// </summary>
        event Action SelectingBIAssignmentValidationPage;

        /// <summary>
        /// Must be called before the wizard is shown.
        /// </summary>
        void Init();

    }
}
