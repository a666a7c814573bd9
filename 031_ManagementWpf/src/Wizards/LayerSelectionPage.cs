/*
 * Adds no members; inherited WizardPage members fulfil the ILayerSelectionPage and IWizardPage
 * contracts.
 */
namespace Management.Wpf.Wizards
{
    public class LayerSelectionPage : WizardPage, Management.ClientCommon.Wizards.ILayerSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public LayerSelectionPage()
        {
        }
    }
}
