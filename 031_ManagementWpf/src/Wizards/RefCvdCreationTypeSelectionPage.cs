/*
 * Empty page class; any IRefCvdCreationTypeSelectionPage or IWizardPage member it has comes from
 * WizardPage.
 */
namespace Management.Wpf.Wizards
{
    public class RefCvdCreationTypeSelectionPage : WizardPage, Management.ClientCommon.Wizards.IRefCvdCreationTypeSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public RefCvdCreationTypeSelectionPage()
        {
        }
    }
}
