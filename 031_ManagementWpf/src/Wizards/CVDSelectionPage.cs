/*
 * Declares no members; WizardPage provides everything the ICVDSelectionPage contract requires.
 */
namespace Management.Wpf.Wizards
{
    public class CVDSelectionPage : WizardPage, Management.ClientCommon.Wizards.ICVDSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public CVDSelectionPage()
        {
        }
    }
}
