/*
 * Empty page class, exposed as ICaptureTypeSelectionPage, with all members inherited from
 * WizardPage.
 */
namespace Management.Wpf.Wizards
{
    public class CaptureTypeSelectionPage : WizardPage, Management.ClientCommon.Wizards.ICaptureTypeSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public CaptureTypeSelectionPage()
        {
        }
    }
}
