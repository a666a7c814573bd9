/*
 * Page with an empty constructor only; WizardPage provides what IReviewRecordedAppsPage and
 * IWizardPage require.
 */
namespace Management.Wpf.Wizards
{
    public class ReviewRecordedAppsPage : WizardPage, Management.ClientCommon.Wizards.IReviewRecordedAppsPage, Management.ClientCommon.Wizards.IWizardPage
    {
        public ReviewRecordedAppsPage()
        {
        }
    }
}
