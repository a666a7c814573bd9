namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that lists the recorded applications for review.
    /// </summary>
    public interface IReviewRecordedAppsPage : IWizardPage
    {
    }
}
