namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// The wizard page that runs the layer capture.
    /// </summary>
    public interface ICapturePage : IWizardPage
    {
    }
}
