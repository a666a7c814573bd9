using System;

using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// Interface for using a wizard
    /// </summary>
    public interface IWizard
    {
        /// <summary>
        /// Get the first page of the wizard.
        /// </summary>
        /// <returns></returns>
        IWizardPage GetFirstPage();

        /// <summary>
        /// Invoke Enable/Disable on a specific page.
        /// </summary>
        /// <typeparam name="TPageType">The type of the page</typeparam>
        /// <param name="enabled">Whether the page should be enabled, otherwise should be disabled</param>
        void SetPageEnabled<TPageType>(Boolean enabled) where TPageType : IWizardPage;

        /// <summary>
        /// Get a specific wizard page using a type.
        /// </summary>
        /// <typeparam name="TPageType"></typeparam>
        /// <returns></returns>
        IWizardPage GetPage<TPageType>() where TPageType : IWizardPage;

        /// <summary>
        /// Re-applies the state of the current page, for example after a SetPageEnabled call.
        /// </summary>
        void UpdateSelectedPage();

        /// <summary>
        /// OnCancel and OnFinish pass the sender as an object argument.
        /// </summary>
        event Action<object> OnCancel;

        event Action<object> OnFinish;

        /// <summary>
        /// Raised with the page about to be previewed.
        /// </summary>
        event PageEventHandler Preview;

        /// <summary>
        /// Gets and sets the window base text
        /// </summary>
        String WindowTitleBaseText
        {
            get;
            set;
        }

        /// <summary>
        /// page selects which page shows the status and message; WizardStatus.None clears it.
        /// </summary>
        void ValidatePage(WizardStatus status, IWizardPage page, String message);
    }

    #region Aux Nested Class

    /// <summary>
    /// Handler for wizard page events.
    /// </summary>
    /// <param name="page"></param>
    public delegate void PageEventHandler(IWizardPage page);

    #endregion
}
