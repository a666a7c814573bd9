/*
 * Page type whose empty constructor leaves everything, including IAssignmentValidationPage
 * members, to WizardPage.
 */
namespace Management.Wpf.Wizards
{
    public class AssignmentValidationPage : WizardPage, Management.ClientCommon.Wizards.IAssignmentValidationPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public AssignmentValidationPage()
        {
        }
    }
}
