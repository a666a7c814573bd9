using Management.ClientCommon.Controls;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IRefCvdCaptureWizard        
    /// </summary>
    public interface IRefCvdCaptureWizard : IBaseCaptureWizard, IWizardWindow, Windows.IManagementWindow
    {
        /// <summary>
        /// Adds the program list to the capture wizard for reference CVD captures.
        /// </summary>
        IProgramListControl ProgramListControl { get; }

    }
}
