/*
 * Declares no members, so WizardPage carries the IRestoreOptionsPage and IWizardPage contracts.
 */
namespace Management.Wpf.Wizards
{
    public class RestoreOptionsPage : WizardPage, Management.ClientCommon.Wizards.IRestoreOptionsPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public RestoreOptionsPage()
        {
        }
    }
}
