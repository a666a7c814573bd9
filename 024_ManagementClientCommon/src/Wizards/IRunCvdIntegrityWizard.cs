using System;

using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IRunCvdIntegrityWizard        
    /// </summary>
    public interface IRunCvdIntegrityWizard : IWizardWindow, Windows.IManagementWindow
    {
        /// <summary>
        /// Returns a list container, while other wizards return ICvdsSelectionControl from a method
        /// of the same name.
        /// </summary>
        IDataListContainerControl GetCvdsSelectionControl();

        event Action ShowingSummaryPage;

        event Action ReportNameChanged;

        string OptionsPageDescription { set; }

        string Summary { set; }

        string WindowTitleBaseText { get; set; }

        /// <summary>
        /// Must be called before the wizard is shown; showCVD controls the CVD selection step.
        /// </summary>
        void Init(bool showCVD);

        IRunCvdIntegrityOptionsControl GetRunCvdIntegrityOptionsControl();

        /// <summary>
        /// Paired with ReportNameChanged so the presenter can revalidate the name.
        /// </summary>
        string ReportName { get; set; }

    }
}
