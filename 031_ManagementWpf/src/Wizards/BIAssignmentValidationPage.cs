/*
 * Page with an empty body; IBIAssignmentValidationPage and IWizardPage are fulfilled through
 * inherited WizardPage.
 */
namespace Management.Wpf.Wizards
{
    public class BIAssignmentValidationPage : WizardPage, Management.ClientCommon.Wizards.IBIAssignmentValidationPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public BIAssignmentValidationPage()
        {
        }
    }
}
