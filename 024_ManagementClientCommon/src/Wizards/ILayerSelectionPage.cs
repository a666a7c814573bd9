namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the app layers are chosen.
    /// </summary>
    public interface ILayerSelectionPage : IWizardPage
    {
    }
}
