using Management.ClientCommon.Controls;


namespace Management.ClientCommon.Wizards
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IProgramFileDiffWizardBase        
    /// </summary>
    public interface IProgramFileDiffWizardBase : IAppLayerWizard, IWizardWindow, Windows.IManagementWindow
    {
        /// <summary>
        /// A user choice between selecting a base layer and keeping the current one.
        /// </summary>
        IBISelectionOrUseCurrentControl BaseLayerSelectionControl { get; }

        /// <summary>
        /// WindowTitleBaseText is also declared on other wizard contracts; one property on the
        /// implementing class satisfies all of them.
        /// </summary>
        string WindowTitleBaseText { get; set; }

        ILicenseKeyControl LicenseKeyControl { get; }

    }
}
