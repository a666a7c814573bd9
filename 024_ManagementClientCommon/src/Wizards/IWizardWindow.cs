using System;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// Interface for using a wizard window
    /// </summary>
    public interface IWizardWindow: IManagementWindow
    {
        /// <summary>
        /// Get a specific page for a wizard
        /// </summary>
        /// <typeparam name="TPageType"></typeparam>
        /// <returns></returns>
        IWizardPage GetPage<TPageType>() where TPageType : IWizardPage;

        /// <summary>
        /// Enable/Disable a specific wizard page
        /// </summary>
        /// <typeparam name="TPageType">The type of the wizard page</typeparam>
        /// <param name="enabled">Whether the wizard page should be enabled</param>
        void SetPageEnabled<TPageType>(Boolean enabled) where TPageType : IWizardPage;

        /// <summary>
        /// Invoked when the validation page needs to show itself.
        /// </summary>
        event PageEventHandler PreviewPage;

        /// <summary>
        /// Raised when the user commits the wizard; it carries no arguments.
        /// </summary>
        event Action Committing;

        /// <summary>
        /// Sets the validation error message, or clears it
        /// </summary>
        /// <param name="status"></param>
        /// <param name="page"></param>
        /// <param name="message"></param>
        void ValidatePage(WizardStatus status, IWizardPage page, String message);
    }
}
