/*
 * Wizard page adding no code of its own; WizardPage supplies whatever
 * IAppLayerSelectionPageForReport needs.
 */
namespace Management.Wpf.Wizards
{
    public class AppLayerSelectionPageForReport : WizardPage, Management.ClientCommon.Wizards.IAppLayerSelectionPageForReport, Management.ClientCommon.Wizards.IWizardPage
    {
        public AppLayerSelectionPageForReport()
        {
        }
    }
}
