namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that holds the CVD integrity check options.
    /// </summary>
    public interface IRunCvdIntegrityOptionsPage : IWizardPage
    {
    }
}
