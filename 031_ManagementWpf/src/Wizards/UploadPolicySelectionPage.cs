/*
 * Page with only an empty constructor; WizardPage provides the IUploadPolicySelectionPage and
 * IWizardPage members.
 */
namespace Management.Wpf.Wizards
{
    public class UploadPolicySelectionPage : WizardPage, Management.ClientCommon.Wizards.IUploadPolicySelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public UploadPolicySelectionPage()
        {
        }
    }
}
