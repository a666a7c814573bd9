/*
 * Adds no members; WizardPage supplies what ISnapshotSelectionPage and IWizardPage require of this
 * page.
 */
namespace Management.Wpf.Wizards
{
    public class SnapshotSelectionPage : WizardPage, Management.ClientCommon.Wizards.ISnapshotSelectionPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public SnapshotSelectionPage()
        {
        }
    }
}
