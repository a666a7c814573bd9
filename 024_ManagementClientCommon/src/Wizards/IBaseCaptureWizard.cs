using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IBaseCaptureWizard        
    /// </summary>
    public interface IBaseCaptureWizard : IWizardWindow, Windows.IManagementWindow
    {
        /// <summary>
        /// Shared by the capture wizards that inherit this interface.
        /// </summary>
        ICompatibilityValidationControl CompatibilityValidationControl { get; }

        ILicenseKeyControl LicenseKeyControl { get; }

        ICaptureLayerControl CaptureLayerControl { get; }
        
        string Summary { get; set; }

        void Init();

        /// <summary>
        /// Shows an error raised while committing; the wizard stays open.
        /// </summary>
        void ShowCommitError(string error);

        void SetTitle(string title);

        /// <summary>
        /// Set by the presenter when the capture layer name already exists, and read back before
        /// commit.
        /// </summary>
        bool LayerNameDuplicate { get; set; }
    }
}
