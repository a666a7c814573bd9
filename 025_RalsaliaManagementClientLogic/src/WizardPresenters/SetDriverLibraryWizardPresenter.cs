/*
 * Sets up two validate-then-execute wizards for applying a driver library. All their behaviour is
 * supplied to ValidateAndExecuteWizardPresenter through its constructor. Both pass the same title,
 * validation call and message builders and differ only in the execute callback.
 */
namespace Ralsalia.Management.ClientLogic.WizardPresenters {
  #region Namespace Imports


    using System;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Wizards;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
  #endregion

    public class SetDriverLibraryWizardPresenter : ValidateAndExecuteWizardPresenter {
        /// <summary>
        /// The execute callback receives two arguments and forwards only the first to
        /// api.SetDriverLibrary, dropping the second. The two message members are passed as method
        /// groups for the base class to call, in their plural and single-CVD forms.
        /// </summary>
        public SetDriverLibraryWizardPresenter(string serverIp, IManagementSnapin snapin, IBICompatibilityValidationWizard wizard,
                                               IManagementApi api, Action afterCommitAction)
            : base(serverIp, snapin, wizard, api, (ok, blocked) => api.SetDriverLibrary(ok), ManagementStrings.ApplyDriverLibrary(),
                   api.ValidateSetDriverLibrary, ManagementStrings.YouAreAboutToApplyDriverLibraryOnNCvds,
                   ManagementStrings.YouAreAboutToApplyDriverLibraryOnCvdN, afterCommitAction) {
        }
    }


    /// <summary>
    /// Same wiring as the class above, except that the execute step calls
    /// api.SetDriverLibraryForReference; validation still uses ValidateSetDriverLibrary.
    /// </summary>
    public class SetDriverLibraryToReferenceWizardPresenter : ValidateAndExecuteWizardPresenter {
        public SetDriverLibraryToReferenceWizardPresenter(string serverIp, IManagementSnapin snapin, IBICompatibilityValidationWizard wizard,
                                                          IManagementApi api, Action afterCommitAction)
            : base(serverIp, snapin, wizard, api, (ok, blocked) => api.SetDriverLibraryForReference(ok), ManagementStrings.ApplyDriverLibrary(),
                   api.ValidateSetDriverLibrary, ManagementStrings.YouAreAboutToApplyDriverLibraryOnNCvds,
                   ManagementStrings.YouAreAboutToApplyDriverLibraryOnCvdN, afterCommitAction) {
        }
    }
}
