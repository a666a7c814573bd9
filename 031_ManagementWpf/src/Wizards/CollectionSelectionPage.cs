/*
 * Page type with only an empty constructor; ICollectionSelectionPage is satisfied through
 * WizardPage.
 */
namespace Management.Wpf.Wizards
{
    public class CollectionSelectionPage : WizardPage, Management.ClientCommon.Wizards.ICollectionSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public CollectionSelectionPage()
        {
        }
    }
}
