/*
 * Empty page class; any IBaseLayerSelectionPageForReport or IWizardPage member must come from
 * WizardPage.
 */
namespace Management.Wpf.Wizards
{
    public class BaseLayerSelectionPageForReport : WizardPage, Management.ClientCommon.Wizards.IBaseLayerSelectionPageForReport, Management.ClientCommon.Wizards.IWizardPage
    {
        public BaseLayerSelectionPageForReport()
        {
        }
    }
}
