using System;
using System.Windows;
using Management.ClientCommon.Wizards;

namespace Management.Wpf.Wizards
{
    /// <summary>
    /// Base window of the wizards: hands the presenter's IWizardWindow calls to the Wizard control
    /// that each wizard declares in its XAML.
    /// </summary>
    public abstract class WizardWindow : Window, IWizardWindow
    {
        private bool bound;

        protected WizardWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 700;
            Height = 550;
        }

        protected abstract IWizard Wizard { get; }

        public event PageEventHandler PreviewPage;

        public event Action Committing;

        public IWizardPage GetPage<TPageType>() where TPageType : IWizardPage
        {
            return Wizard.GetPage<TPageType>();
        }

        public void SetPageEnabled<TPageType>(bool enabled) where TPageType : IWizardPage
        {
            Wizard.SetPageEnabled<TPageType>(enabled);
        }

        public void ValidatePage(WizardStatus status, IWizardPage page, string message)
        {
            Wizard.ValidatePage(status, page, message);
        }

        /// <summary>
        /// Cancel closes the window; Finish raises Committing, then closes the window with a true
        /// result unless the presenter closed it already; each page shown is handed to PreviewPage.
        /// Binding twice has no further effect.
        /// </summary>
        protected void BindWizardCancelFinishActions()
        {
            if (bound)
                return;
            bound = true;

            Wizard.OnCancel += sender => Close();
            Wizard.OnFinish += sender =>
            {
                var committing = Committing;
                if (committing != null)
                    committing();
                if (IsVisible)
                    DialogResult = true;
            };
            Wizard.Preview += page =>
            {
                var preview = PreviewPage;
                if (preview != null)
                    preview(page);
            };
        }
    }
}
