namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that sums up the choices before the wizard runs.
    /// </summary>
    public interface ISummaryPage : IWizardPage
    {
    }
}
