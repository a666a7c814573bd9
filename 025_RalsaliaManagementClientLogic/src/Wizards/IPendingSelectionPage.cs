namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the pending devices are chosen.
    /// </summary>
    public interface IPendingSelectionPage : IWizardPage
    {
    }
}
