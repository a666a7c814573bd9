namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the CVDs are chosen.
    /// </summary>
    public interface ICVDSelectionPage : IWizardPage
    {
    }
}
