/*
 * Page type holding only an empty constructor; WizardPage's members serve as the
 * IPendingSelectionPage implementation.
 */
namespace Management.Wpf.Wizards
{
    public class PendingSelectionPage : WizardPage, Management.ClientCommon.Wizards.IPendingSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public PendingSelectionPage()
        {
        }
    }
}
