using System;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;

namespace Management.Wpf.Wizards
{
    /// <summary>
    /// Tests a layer rules draft: the desktop, the base layer and the app layer (or none) to test
    /// with, their validation and the summary.
    /// </summary>
    public class BiRulesWizard : WizardWindow, IBiRulesWizard
    {
        private Wizard wizard;
        private SummaryPage summaryPage;
        private DataListMiniControl cvdListControl;
        private DataListMiniControl baseImageListControl;
        private BISelectionOrUseCurrentControl layerSelectionControl;
        private BIValidationControl validationControl;
        private BIAssignmentValidationPage validationPage;

        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        /// <summary>
        /// Builds the pages; the presenter calls it before it touches any control.
        /// </summary>
        public void Init()
        {
            cvdListControl = new DataListMiniControl();
            baseImageListControl = new DataListMiniControl();
            layerSelectionControl = new BISelectionOrUseCurrentControl();
            validationControl = new BIValidationControl();
            validationPage = new BIAssignmentValidationPage { Content = validationControl };
            validationPage.Selecting += (sender, e) =>
            {
                if (SelectingBIAssignmentValidationPage != null)
                    SelectingBIAssignmentValidationPage();
            };
            summaryPage = new SummaryPage();
            wizard = new Wizard();
            wizard.Pages.Add(new CVDSelectionPage { Content = cvdListControl });
            wizard.Pages.Add(new BISelectionPage { Content = baseImageListControl });
            wizard.Pages.Add(new LayerSelectionPage { Content = layerSelectionControl });
            wizard.Pages.Add(validationPage);
            wizard.Pages.Add(summaryPage);
            Content = wizard;
            BindWizardCancelFinishActions();
        }

        public string Summary
        {
            set { summaryPage.SummaryText = value; }
        }

        public IDataListContainerControl BaseImageListViewControl
        {
            get { return baseImageListControl; }
        }

        public IDataListContainerControl CvdListViewControl
        {
            get { return cvdListControl; }
        }

        public IDataListContainerControl LayerListViewControl
        {
            get { return layerSelectionControl.BaseImageListViewControl; }
        }

        public IBISelectionOrUseCurrentControl LayerListSelectionControl
        {
            get { return layerSelectionControl; }
        }

        /// <summary>The test runs without an app layer ("no app layer" is chosen).</summary>
        public bool UseNullLayer
        {
            get { return layerSelectionControl.UseCurrentLayerChecked; }
            set { layerSelectionControl.UseCurrentLayerChecked = value; }
        }

        public IAssignValidationControl AssignValidationControl
        {
            get { return validationControl; }
        }

        public IBIAssignmentValidationPage AssignValidationPage
        {
            get { return validationPage; }
        }

        public event Action SelectingBIAssignmentValidationPage;
    }
}
