using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// ICreateReferenceCvdFromBIWizard        
    /// </summary>
    public interface ICreateReferenceCvdFromBIWizard : IWizardWindow, Windows.IManagementWindow
    {
        /// <summary>
        /// Null until the wizard closes with a result.
        /// </summary>
        bool? DialogResult { get; }

        string Summary { get; set; }

        IDataListContainerControl PendingListViewControl { get; }

        IDataListContainerControl PolicyListViewControl { get; }

        /// <summary>
        /// Runs the compatibility check before the reference CVD is created.
        /// </summary>
        ICompatibilityValidationControl CompatibilityValidationControl { get; }

        void Init();
    }
}
