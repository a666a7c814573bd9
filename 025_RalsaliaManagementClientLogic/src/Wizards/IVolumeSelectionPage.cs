namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the volume is chosen.
    /// </summary>
    public interface IVolumeSelectionPage : IWizardPage
    {
    }
}
