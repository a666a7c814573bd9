using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;

namespace Management.Wpf.Wizards
{
    /// <summary>
    /// Captures a layer from an existing reference desktop: review of its recorded applications
    /// (app layers only), the layer details, licence keys, validation and summary.
    /// </summary>
    public class RefCvdCaptureWizard : WizardWindow, IRefCvdCaptureWizard
    {
        private Wizard wizard;
        private CapturePage capturePage;
        private SummaryPage summaryPage;
        private ProgramsListControl programsListControl;
        private CaptureLayerControl captureLayerControl;
        private LicenseKeyControl licenseKeyControl;
        private CompatibilityValidationControl validationControl;

        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        /// <summary>
        /// Builds the pages; the presenter calls it before it touches any control.
        /// </summary>
        public void Init()
        {
            programsListControl = new ProgramsListControl();
            captureLayerControl = new CaptureLayerControl();
            licenseKeyControl = new LicenseKeyControl();
            validationControl = new CompatibilityValidationControl();
            capturePage = new CapturePage { Content = captureLayerControl };
            summaryPage = new SummaryPage();
            wizard = new Wizard();
            wizard.Pages.Add(new ReviewRecordedAppsPage { Content = programsListControl });
            wizard.Pages.Add(capturePage);
            wizard.Pages.Add(new LicenseKeyPage { Content = licenseKeyControl });
            wizard.Pages.Add(new AssignmentValidationPage { Content = validationControl });
            wizard.Pages.Add(summaryPage);
            Content = wizard;
            BindWizardCancelFinishActions();
        }

        public IProgramListControl ProgramListControl
        {
            get { return programsListControl; }
        }

        public ICompatibilityValidationControl CompatibilityValidationControl
        {
            get { return validationControl; }
        }

        public ILicenseKeyControl LicenseKeyControl
        {
            get { return licenseKeyControl; }
        }

        public ICaptureLayerControl CaptureLayerControl
        {
            get { return captureLayerControl; }
        }

        public string Summary
        {
            get { return summaryPage.SummaryText; }
            set { summaryPage.SummaryText = value; }
        }

        /// <summary>
        /// Same rule as the capture wizard: Next is enabled only without an error and when the
        /// layer details allow it.
        /// </summary>
        public void ShowCommitError(string error)
        {
            captureLayerControl.WarningLine.Text = error;
            capturePage.NextButtonEnabled = captureLayerControl.OkButtonEnabled() && string.IsNullOrEmpty(error);
        }

        public void SetTitle(string title)
        {
            wizard.WindowTitleBaseText = title;
            capturePage.Caption = title;
        }

        public bool LayerNameDuplicate { get; set; }
    }
}
