namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that holds the restore options.
    /// </summary>
    public interface IRestoreOptionsPage : IWizardPage
    {
    }
}
