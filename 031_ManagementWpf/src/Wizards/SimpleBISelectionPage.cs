/*
 * Page type contributing no code; WizardPage satisfies what ISimpleBISelectionPage and IWizardPage
 * need.
 */
namespace Management.Wpf.Wizards
{
    public class SimpleBISelectionPage : WizardPage, Management.ClientCommon.Wizards.ISimpleBISelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public SimpleBISelectionPage()
        {
        }
    }
}
