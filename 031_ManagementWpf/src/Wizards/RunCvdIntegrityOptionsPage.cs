/*
 * Empty page class whose IRunCvdIntegrityOptionsPage and IWizardPage members all come from
 * WizardPage.
 */
namespace Management.Wpf.Wizards
{
    public class RunCvdIntegrityOptionsPage : WizardPage, Management.ClientCommon.Wizards.IRunCvdIntegrityOptionsPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public RunCvdIntegrityOptionsPage()
        {
        }
    }
}
