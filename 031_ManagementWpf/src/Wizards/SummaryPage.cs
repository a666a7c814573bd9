/*
 * Unlike its siblings, derives from SummaryWizardPageBase, which supplies everything ISummaryPage
 * requires.
 */
namespace Management.Wpf.Wizards
{
    public class SummaryPage : SummaryWizardPageBase, Management.ClientCommon.Wizards.ISummaryPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public SummaryPage()
        {
        }
    }
}
