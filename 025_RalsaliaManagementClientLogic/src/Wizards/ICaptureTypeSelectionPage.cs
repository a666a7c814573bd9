namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page on which the capture type is chosen.
    /// </summary>
    public interface ICaptureTypeSelectionPage : IWizardPage
    {
    }
}
