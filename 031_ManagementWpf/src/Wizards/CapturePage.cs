/*
 * Adds nothing beyond WizardPage; its inherited members satisfy the ICapturePage contract.
 */
namespace Management.Wpf.Wizards
{
    public class CapturePage : WizardPage, Management.ClientCommon.Wizards.ICapturePage, Management.ClientCommon.Wizards.IWizardPage
    {
        public CapturePage()
        {
        }
    }
}
