/*
 * Declares nothing of its own; WizardPage supplies what IMachineNamePage and IWizardPage require.
 */
namespace Management.Wpf.Wizards
{
    public class MachineNamePage : WizardPage, Management.ClientCommon.Wizards.IMachineNamePage, Management.ClientCommon.Wizards.IWizardPage
    {
        public MachineNamePage()
        {
        }
    }
}
