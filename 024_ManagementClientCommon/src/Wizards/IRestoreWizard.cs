using System;

using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IRestoreWizard        
    /// </summary>
    public interface IRestoreWizard : IWizardWindow, Windows.IManagementWindow
    {
        IDataListContainerControl PendingListViewControl { get; }

        string Summary { get; set; }

        IRestoreValidationControl RestoreValidationControl { get; }

        /// <summary>
        /// enableBiSelectionPage is a callback the wizard calls to decide whether the base image
        /// page is available.
        /// </summary>
        void Init(bool simple, bool showCVD, String title, Func<bool> enableBiSelectionPage);

    }
}
