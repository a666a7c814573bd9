namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the base layer is chosen.
    /// </summary>
    public interface IBISelectionPage : IWizardPage
    {
    }
}
