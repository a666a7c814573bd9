namespace Ralsalia.Management.ClientLogic.WizardPresenters {
  #region Namespace Imports


    using Management.ClientCommon;

    using Ralsalia.Common.SerializedObjects;
  #endregion

    /// <summary>
    /// Wizard presenter that relies entirely on the validate-and-execute base behaviour.
    /// </summary>
    public class SetDriverLibraryWizardPresenter : ValidateAndExecuteWizardPresenter {
    }


    /// <summary>
    /// Same base behaviour, kept as a separate type.
    /// </summary>
    public class SetDriverLibraryToReferenceWizardPresenter : ValidateAndExecuteWizardPresenter {
    }
}
