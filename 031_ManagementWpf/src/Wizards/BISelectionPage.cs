/*
 * Adds no members, relying wholly on WizardPage to serve as an IBISelectionPage.
 */
namespace Management.Wpf.Wizards
{
    public class BISelectionPage : WizardPage, Management.ClientCommon.Wizards.IBISelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public BISelectionPage()
        {
        }
    }
}
