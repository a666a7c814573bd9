/*
 * Page type contributing no code; WizardPage supplies what IFilterPendingSelectionPage and
 * IWizardPage need.
 */
namespace Management.Wpf.Wizards
{
    public class FilterPendingSelectionPage : WizardPage, Management.ClientCommon.Wizards.IFilterPendingSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public FilterPendingSelectionPage()
        {
        }
    }
}
