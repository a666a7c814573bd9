/*
 * Page type adding no code; WizardPage supplies what IReferenceCVDSelectionPage and IWizardPage
 * need.
 */
namespace Management.Wpf.Wizards
{
    public class ReferenceCVDSelectionPage : WizardPage, Management.ClientCommon.Wizards.IReferenceCVDSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public ReferenceCVDSelectionPage()
        {
        }
    }
}
