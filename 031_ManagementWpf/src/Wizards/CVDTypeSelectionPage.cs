/*
 * Page type whose body holds only an empty constructor; WizardPage carries ICVDTypeSelectionPage.
 */
namespace Management.Wpf.Wizards
{
    public class CVDTypeSelectionPage : WizardPage, Management.ClientCommon.Wizards.ICVDTypeSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public CVDTypeSelectionPage()
        {
        }
    }
}
