using System;

using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IForceUploadWizard        
    /// </summary>
    public interface IForceUploadWizard : IWizardWindow, Windows.IManagementWindow
    {
        /// <summary>
        /// Write-only caption for the wizard window.
        /// </summary>
        string Caption { set; }

        /// <summary>
        /// Must be called before the wizard is shown.
        /// </summary>
        void Init();

        IDataListContainerControl CvdListViewControl { get; }

        IRestoreValidationControl RestoreValidationControl { get; }

        event Action ShowingSummaryPage;

        /// <summary>
        /// The bool argument tells the presenter which content the CVD list should be refilled
        /// with.
        /// </summary>
        event Action<bool> CvdListContentChangeRequest;

        string Summary { get; set; }

        /// <summary>
        /// Stops any loading animations that are still running.
        /// </summary>
        void CloseAnimations();
    }
}
