/*
 * Hosts a wizard whose pages validate BI assignments, optionally choose an enforce type, and show
 * a summary, and exposes those controls through an interface. The constructor sets the validation
 * page description and disables the enforce-type page unless enforcement is requested.
 * Initialization sets the window title, binds cancel and finish, and forwards the enforce
 * control's export click. Page-selecting handlers raise events so callers can fill pages before
 * they appear.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Microsoft.Win32;

namespace Management.Wpf.Wizards
{
    public partial class BiCompatibilityValidationWizard : IBICompatibilityValidationWizard
    {
        private readonly string _titleBase;

        public BiCompatibilityValidationWizard(string titleBase, string desc)
            : this(titleBase, desc, false)
        {
        }

        /// <summary>
        /// Passing false disables the enforce-type page; EnforceWizard passes true to keep it.
        /// </summary>
        protected BiCompatibilityValidationWizard(string titleBase, string desc, bool isEnforce)
        {
            _titleBase = titleBase;
            // The named controls exist only after InitializeComponent, so the page setup below
            // must follow it.
            InitializeComponent();

            biAssignmentValidationPage.Description = desc;
            if (!isEnforce)
            {
                wizard.SetPageEnabled<IEnforceTypeControlPage>(false);
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            Wizard.WindowTitleBaseText = _titleBase;
            BindWizardCancelFinishActions();

            enforceTypeControl.ExportProgramFilesDiffClick += ProgramFilesDiffClick;
            LoadingHelper.LoadGifsFromResource(biValidationControl.pictureBoxLoadingNormal);
        }

        /// <summary>
        /// Call this when the wizard closes. The loading images must not be used after disposal,
        /// and unsubscribing stops export clicks from reaching this wizard.
        /// </summary>
        public void CloseAnimations()
        {
            biValidationControl.pictureBoxLoadingNormal.Dispose();
            biValidationControl.loadingFilteredPictureHost.Dispose();
            enforceTypeControl.ExportProgramFilesDiffClick -= ProgramFilesDiffClick;
        }

        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        public IAssignValidationControl AssignValidationControl
        {
            get { return biValidationControl; }
        }

        public IBIAssignmentValidationPage AssignValidationPage
        {
            get { return biAssignmentValidationPage; }
        }

        public IEnforceTypeControl EnforceTypeControl
        {
            get { return enforceTypeControl; }
        }

        public string Summary
        {
            set { summaryPage.SummaryText = value; }
        }

        public event Action ExportProgramFilesDiffClick;
        public event Action ShowingValidationPage;
        public event Action ShowingSummaryPage;

        private void SummaryPageSelecting(object arg1, WizardEventArgs arg2)
        {
            if (ShowingSummaryPage != null)
            {
                ShowingSummaryPage();
            }
        }

        private void BiAssignmentValidationPageSelecting(object arg1, WizardEventArgs arg2)
        {
            // The loading images are set visible before subscribers run, so work they start shows
            // the animation.
            LoadingHelper.SetGifsVisibility(biValidationControl);
            if (ShowingValidationPage != null)
            {
                ShowingValidationPage();
            }
        }

        private void ProgramFilesDiffClick()
        {
            // Copying the handler to a local stops a handler removed between the null check and
            // the call from causing a null reference.
            var h = ExportProgramFilesDiffClick;
            if (h != null)
            {
                h();
            }
        }
    }
}
