/*
 * Empty page class; everything behind IEnforceTypeControlPage and IWizardPage is inherited from
 * WizardPage.
 */
namespace Management.Wpf.Wizards
{
    public class EnforceTypeControlPage : WizardPage, Management.ClientCommon.Wizards.IEnforceTypeControlPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public EnforceTypeControlPage()
        {
        }
    }
}
